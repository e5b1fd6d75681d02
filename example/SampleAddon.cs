using System.Collections.Generic;
using ResidentEvil.API;

namespace RE4Company.Example;

/// <summary>
/// A short add-on, as another plug-in would write it: it registers its content, a command and an
/// event subscription with the API before the session starts.
/// </summary>
public static class SampleAddon
{
    public static readonly List<ApiEventKind> Events = new();

    public static ModuleInfo Register()
    {
        var module = GameApi.RegisterModule("sample", "Sample add-on", "1.0.0");
        GameApi.RegisterItem(module, new ItemDefinition("sample:bandage", "Bandage", 1, 1, 5, "Restores 20 health.",
            purchasePrice: 1000, sellPrice: 300, use: context => new ItemUseResult(true, "Bandage applied", 1, 20)));
        GameApi.RegisterWeapon(module, new WeaponDefinition(
            new ItemDefinition("sample:pistol", "Sample pistol", 3, 2, 1, purchasePrice: 9000), WeaponTemplate.Handgun,
            capacity: 12, damage: 30f, interval: .3f, reloadSeconds: 1.5f));
        GameApi.RegisterCharacter(module, new CharacterDefinition("sample:rookie", "Rookie", CharacterTemplate.Leon));
        GameApi.RegisterCommand(module, "greet", context =>
            Result.Ok("Hello " + context.Player.CharacterId + ", " + context.Payload));
        GameApi.Subscribe(module, e => Events.Add(e.Kind));
        return module;
    }
}
