/*
 * Exercises the static GameApi registry of the add-on API: which module ids are accepted, that
 * content ids belong to the one registered module instance and stay unique across kinds, the
 * weapon and character caps, definition checks, the manifest string, command dispatch with reply
 * routing, and the priority order of combat adapters. Every test starts and ends with
 * GameApi.ResetForTests because the registry is process-wide, and the assembly attribute that
 * turns off test parallelization keeps other classes from using it at the same time.
 */
using System;
using System.Collections.Generic;
using ResidentEvil.API;
using Xunit;

namespace RE4Company.Tests;

/// <summary>Registration, command and combat-adapter rules of the add-on API (J39, J41, J42).</summary>
public class AddonApiTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the registry is cleared before each test and
    /// again on Dispose after it.
    /// </summary>
    public AddonApiTests() => GameApi.ResetForTests();
    public void Dispose() => GameApi.ResetForTests();

    /// <summary>
    /// The id doubles as the display name; the stack argument becomes the StackLimit that the
    /// ownership test reads back.
    /// </summary>
    private static ItemDefinition Item(string id, int stack = 1) => new(id, id, 1, 1, stack);
    /// <summary>
    /// Positional values are capacity 10, damage 5, interval 0.3 and reload 1.5 s, in the order the
    /// named arguments show elsewhere; the item keeps stack 1, since a stack of 2 is rejected for
    /// weapons.
    /// </summary>
    private static WeaponDefinition Weapon(string id) => new(Item(id), WeaponTemplate.Handgun, 10, 5f, .3f, 1.5f);

    [Fact]
    public void ModuleIdsAreValidatedAndUnique()
    {
        // The id re4 is refused even with a valid shape.
        Assert.Throws<ArgumentException>(() => GameApi.RegisterModule("re4", "Reserved", "1"));
        // The test does not separate whether the uppercase letters or the colon cause the
        // rejection.
        Assert.Throws<ArgumentException>(() => GameApi.RegisterModule("Bad:Id", "Bad", "1"));
        GameApi.RegisterModule("zombies", "Zombies", "1.0");
        // A second registration of an id throws even when name and version differ.
        Assert.Throws<ArgumentException>(() => GameApi.RegisterModule("zombies", "Again", "1.0"));
    }

    [Fact]
    public void ContentMustBeOwnedByItsRegisteredModule()
    {
        var module = GameApi.RegisterModule("zombies", "Zombies", "1.0");
        GameApi.RegisterItem(module, Item("zombies:bandage", 5));
        // The part before the colon must equal the module's id.
        Assert.Throws<ArgumentException>(() => GameApi.RegisterItem(module, Item("other:bandage")));
        // Re-registering an existing item id throws.
        Assert.Throws<ArgumentException>(() => GameApi.RegisterItem(module, Item("zombies:bandage")));
        // Weapons and items share one id space: a weapon cannot take an id an item already holds.
        Assert.Throws<ArgumentException>(() => GameApi.RegisterWeapon(module, Weapon("zombies:bandage")));
        // A look-alike module with the same id is not the registered instance.
        Assert.Throws<ArgumentException>(() => GameApi.RegisterItem(new ModuleInfo("zombies", "Fake", "1"), Item("zombies:tape")));
        // The lookup returns the registered definition, with its stack limit of 5 intact.
        Assert.True(GameApi.TryGetCustomItem("zombies:bandage", out var found) && found.StackLimit == 5);
    }

    [Fact]
    public void WeaponAndCharacterLimitsHold()
    {
        var module = GameApi.RegisterModule("arsenal", "Arsenal", "1");
        // Ids gun0 through gun127 fill the cap of 128 weapons.
        for (int i = 0; i < 128; i++) GameApi.RegisterWeapon(module, Weapon("arsenal:gun" + i));
        // The cap is a state error, so it throws InvalidOperationException rather than
        // ArgumentException.
        Assert.Throws<InvalidOperationException>(() => GameApi.RegisterWeapon(module, Weapon("arsenal:gun128")));
        // Characters are capped at 64: hero0 through hero63 fit and hero64 is refused.
        for (int i = 0; i < 64; i++) GameApi.RegisterCharacter(module, new CharacterDefinition("arsenal:hero" + i, "Hero", CharacterTemplate.Ada));
        Assert.Throws<InvalidOperationException>(() => GameApi.RegisterCharacter(module, new CharacterDefinition("arsenal:hero64", "Hero", CharacterTemplate.Ada)));
        // The refused weapon was not added: the count stays at exactly the cap.
        Assert.Equal(128, GameApi.Weapons.Count);
    }

    [Fact]
    public void InvalidWeaponDefinitionsAreRejected()
    {
        // A weapon whose item stacks beyond 1 is rejected, as is a capacity of 0 below.
        Assert.Throws<ArgumentException>(() => new WeaponDefinition(Item("a:b", 2), WeaponTemplate.Rifle, 10, 5f, .3f, 1f));
        Assert.Throws<ArgumentException>(() => new WeaponDefinition(Item("a:b"), WeaponTemplate.Rifle, 0, 5f, .3f, 1f));
        Assert.Throws<ArgumentException>(() => new WeaponUpgradeStep(WeaponUpgrade.Capacity, 2.5f, 100));
        Assert.Throws<ArgumentException>(() => new WeaponDefinition(Item("a:b"), WeaponTemplate.Rifle, 10, 5f, .3f, 1f,
            upgrades: new[] { new WeaponUpgradeStep(WeaponUpgrade.FiringSpeed, .01f, 1) }));
    }

    [Fact]
    public void ManifestChangesWhenContentRegisters()
    {
        // Captured before any registration so both later snapshots can be compared with it.
        string empty = GameApi.Manifest;
        var module = GameApi.RegisterModule("zombies", "Zombies", "1.0");
        string withModule = GameApi.Manifest;
        GameApi.RegisterItem(module, Item("zombies:bandage"));
        Assert.NotEqual(empty, withModule);
        // Registering the module alone changes the manifest, and adding an item changes it again.
        Assert.NotEqual(withModule, GameApi.Manifest);
    }

    [Fact]
    public void CommandsDispatchToTheirModuleAndRepliesMatchByCorrelation()
    {
        var a = GameApi.RegisterModule("alpha", "A", "1");
        var b = GameApi.RegisterModule("beta", "B", "1");
        // The handler receives the context's payload, here x, so the reply message is pong:x.
        GameApi.RegisterCommand(a, "ping", c => Result.Ok("pong:" + c.Payload));
        // A command name may be registered only once per module.
        Assert.Throws<ArgumentException>(() => GameApi.RegisterCommand(a, "ping", c => Result.Ok()));
        // The same name under another module is accepted, so names are scoped per module.
        GameApi.RegisterCommand(b, "ping", c => throw new InvalidOperationException("boom"));
        var player = new PlayerSnapshot(0, true, false, "re4:leon", 100, 100, 0, 10, 6, "", Array.Empty<ItemSnapshot>(), new object());
        Assert.Equal("pong:x", GameApi.RunCommand("alpha", "ping", new CommandContext(player, "x", "r")).Message);
        // A throwing handler does not propagate; RunCommand returns a failure with a fixed message
        // instead.
        Assert.Equal("Add-on command failed", GameApi.RunCommand("beta", "ping", new CommandContext(player, "x", "r")).Message);
        // An unknown command gives an unsuccessful result rather than an exception.
        Assert.False(GameApi.RunCommand("alpha", "missing", new CommandContext(player, "", "r")).Success);

        var alphaReplies = new List<CommandReply>(); var betaReplies = new List<CommandReply>();
        GameApi.SubscribeCommandReplies(a, alphaReplies.Add);
        GameApi.SubscribeCommandReplies(b, betaReplies.Add);
        // With no backend the send fails at once, and only the sender's subscribers hear it.
        string correlation = GameApi.SendCommand(a, "ping", "x");
        // The correlation id returned to the sender is 32 characters long.
        Assert.Equal(32, correlation.Length);
        // The reply is already in the list when SendCommand returns, so it is delivered
        // synchronously.
        var reply = Assert.Single(alphaReplies);
        Assert.Equal(correlation, reply.Correlation);
        // This is the failure message used while no gameplay backend is present.
        Assert.Equal("RE4 Gameplay is not ready", reply.Result.Message);
        Assert.Empty(betaReplies);
    }

    /// <summary>
    /// Wraps a delegate so each test adapter can record its call and choose to handle, pass or
    /// throw.
    /// </summary>
    private sealed class Adapter(Func<DamageContext, bool> handle) : ICombatAdapter { public bool TryHandle(DamageContext c) => handle(c); }

    [Fact]
    public void CombatAdaptersRunByPriorityAndSurviveFaults()
    {
        var a = GameApi.RegisterModule("alpha", "A", "1");
        var b = GameApi.RegisterModule("beta", "B", "1");
        var order = new List<string>();
        // Priorities are 1, 5 and 3; higher runs first.
        GameApi.RegisterCombatAdapter(a, new Adapter(_ => { order.Add("low"); return true; }), 1);
        // This adapter throws, yet dispatch moves on to the next one instead of failing.
        GameApi.RegisterCombatAdapter(b, new Adapter(_ => { order.Add("high"); throw new Exception("x"); }), 5);
        // Registration returns a handle whose disposal removes the adapter; mid returns false, so
        // low still runs and handles the damage.
        using var pass = GameApi.RegisterCombatAdapter(b, new Adapter(_ => { order.Add("mid"); return false; }), 3);
        var context = new DamageContext(0, 1, new object(), "", "gun", 10, 0, false, 1, new Position(0, 0, 1), new Position(0, 0, 0));
        Assert.True(GameApi.TryDamage(context));
        // Order is high (5), mid (3), low (1), independent of registration order.
        Assert.Equal(new[] { "high", "mid", "low" }, order);
        // Disposing the handle removes mid for the next dispatch; the using declaration disposes
        // it once more at the end of the test.
        pass.Dispose(); order.Clear();
        Assert.True(GameApi.TryDamage(context));
        // With mid gone only high and low run, and low still handles, so TryDamage stays true.
        Assert.Equal(new[] { "high", "low" }, order);
    }
}
