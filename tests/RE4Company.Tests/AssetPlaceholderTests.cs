using System.Linq;
using RE4Company.Example;
using ResidentEvil.API;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace RE4Company.Tests;

/// <summary>Issue 19: the files the jobs load without a fallback ship as placeholders.</summary>
public class AssetPlaceholderTests
{
    [Fact]
    public void EveryWeaponIsHeldFiredAndReloadedOnFootAndEveryBuiltInKindIsFound()
    {
        GameApi.ResetForTests();
        GameApi.RegisterWeapon(GameApi.RegisterModule("smg", "SMG", "1"), new WeaponDefinition(
            new ItemDefinition("smg:smg", "SMG", 3, 2, 1), WeaponTemplate.Tmp, capacity: 30, damage: 10f, interval: .1f, reloadSeconds: 1.5f));
        var host = GameHost.Start();
        TMP_Settings.defaultFontAsset = ScriptableObject.CreateInstance<TMP_FontAsset>();   // scopes need the game's font
        GraphicsSettings.currentRenderPipeline = new HDRenderPipelineAsset();
        try
        {
            J05Level.Land(host, 5, 100000);
            var state = J05Level.Host;
            state.CaseWidth = state.CaseHeight = 40;
            for (int i = 1; i < WeaponSpec.All.Length; i++) { state.Add(WeaponSpec.All[i].Addon?.Item.Id ?? WeaponSpec.All[i].Name, 1); state.Loaded[i] = 1; }
            foreach (var ammo in WeaponSpec.Supplies) state.Add(ammo, 5);
            Session.Instance.Reply(0);
            host.Frames(3);
            for (int i = 0; i < WeaponSpec.All.Length; i++)
            {
                Session.Request("equip", i);
                J05Level.Hold(host, 5, "MouseRight");
                host.Frame("MouseRight", "MouseLeft");
                J05Level.Hold(host, 30, "MouseRight");
                host.Frame("MouseRight", "R");
                J05Level.Hold(host, 20, "W"); J05Level.Hold(host, 20, "W", "LeftShift"); J05Level.Hold(host, 10, "Look:60,0");
                host.Frame("LeftCtrl"); host.Frames(20); host.Frame("LeftCtrl"); host.Frame();
            }
            Assert.StartsWith("ACTIVE", Plugin.StartupStatus);
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));

            var kinds = WeaponSpec.All.Take(WeaponSpec.BuiltinCount).Select(w => w.Name).Concat(WeaponSpec.Supplies).Append("Rockets")
                .Concat(KnifeRules.All.Select(k => k.Name)).Concat(GemRules.All.Select(g => g.Kind)).Concat(OriginalPickupRules.Foods)
                .Concat(Enumerable.Range(0, 256).Select(OriginalPickupRules.Kind).Where(k => k.Length > 0))
                .Concat(new[] { "Blue herb", "First aid spray", ThermalScopes.Kind, "Hand grenade", "Incendiary grenade", "Flash grenade", "Pesetas" }).Distinct();
            Assert.All(kinds, kind => Assert.True(GameApi.FindItem(AddonBridge.Id(kind)) != null, kind));
        }
        finally
        {
            J05Level.Quit(host); GameApi.ResetForTests();
            TMP_Settings.defaultFontAsset = null!; GraphicsSettings.currentRenderPipeline = null!;
        }
    }
}
