/*
 * Smoke tests that run the whole game through GameHost frames to touch every weapon, item kind and
 * character body, then scan the host log for load errors. The weapon test registers one add-on
 * weapon, lands a tough enemy, stocks the host loadout with every weapon and supply, and for each
 * weapon equips, fires one round, reloads and moves, expecting one accepted shot each; it then
 * checks that each built-in kind resolves to a GameApi item. The character test wears each
 * built-in character, picks up items, is wounded and killed, then rescues Ashley under three seeds
 * and lets a crawler hit her.
 */
using System.Linq;
using RE4Company.Example;
using ResidentEvil.API;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace RE4Company.Tests;

/// <summary>The files the jobs load without a fallback ship as placeholders.</summary>
public class AssetPlaceholderTests
{
    [Fact]
    public void EveryWeaponIsHeldFiredAndReloadedOnFootAndEveryBuiltInKindIsFound()
    {
        // The registry is static, so earlier tests' content is cleared before the add-on weapon is
        // registered.
        GameApi.ResetForTests();
        // Registered before the host starts, so this add-on weapon can be part of the weapon list
        // the loop walks.
        GameApi.RegisterWeapon(GameApi.RegisterModule("smg", "SMG", "1"), new WeaponDefinition(
            new ItemDefinition("smg:smg", "SMG", 3, 2, 1), WeaponTemplate.Tmp, capacity: 30, damage: 10f, interval: .1f, reloadSeconds: 1.5f));
        var host = GameHost.Start();
        TMP_Settings.defaultFontAsset = ScriptableObject.CreateInstance<TMP_FontAsset>();   // scopes need the game's font
        GraphicsSettings.currentRenderPipeline = new HDRenderPipelineAsset();
        try
        {
            // An enemy with 100000 HP survives one shot from every weapon in the loop.
            J05Level.Land(host, 5, 100000);
            var state = J05Level.Host;
            // A 40 by 40 case leaves room for every weapon and supply added next, since the Add
            // results are not checked here.
            state.CaseWidth = state.CaseHeight = 40;
            // Index 0 is skipped because the starting loadout already holds it; add-on entries are
            // stored under their add-on item id, others under their name, and each gets one loaded
            // round so exactly one shot fires.
            for (int i = 1; i < WeaponSpec.All.Length; i++) { state.Add(WeaponSpec.All[i].Addon?.Item.Id ?? WeaponSpec.All[i].Name, 1); state.Loaded[i] = 1; }
            // Five of each supply lets every weapon reload after its single shot.
            foreach (var ammo in WeaponSpec.Supplies) state.Add(ammo, 5);
            // The reply copies the host's authoritative loadout into the controller's state before
            // any weapon is equipped.
            Session.Instance.Reply(0);
            host.Frames(3);
            for (int i = 0; i < WeaponSpec.All.Length; i++)
            {
                // Each index is equipped in turn, the handgun at index 0 included.
                Session.Request("equip", i);
                // Five aimed frames come before the shot, so the fire request is not sent on the
                // same frame as the aim.
                J05Level.Hold(host, 5, "MouseRight");
                // Fire is pressed for one frame only, giving one shot per weapon.
                host.Frame("MouseRight", "MouseLeft");
                J05Level.Hold(host, 30, "MouseRight");
                // The reload is pressed while still aiming.
                host.Frame("MouseRight", "R");
                // Walk, sprint and turn the view with the weapon held.
                J05Level.Hold(host, 20, "W"); J05Level.Hold(host, 20, "W", "LeftShift"); J05Level.Hold(host, 10, "Look:60,0");
                // LeftCtrl is pressed twice, 20 frames apart, before the 160-frame wait.
                host.Frame("LeftCtrl"); host.Frames(20); host.Frame("LeftCtrl"); host.Frames(160);   // the slowest reload ends
            }
            // The plug-in must still report an ACTIVE status after the whole loop.
            Assert.StartsWith("ACTIVE", Plugin.StartupStatus);
            // One accepted shot per weapon, matching the single loaded round and the single click
            // each.
            Assert.Equal(WeaponSpec.All.Length, host.Log.Count(l => l.Contains("Shot accepted")));
            // No error line and no failed audio playback during any weapon's cycle.
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error") || l.Contains("Audio playback failed"));

            // Gathers every built-in kind: the first BuiltinCount weapon names, supplies, Rockets,
            // knives, gems, foods, every non-empty kind among the 256 pickup codes and a fixed
            // list of extras; Distinct drops the repeats.
            var kinds = WeaponSpec.All.Take(WeaponSpec.BuiltinCount).Select(w => w.Name).Concat(WeaponSpec.Supplies).Append("Rockets")
                .Concat(KnifeRules.All.Select(k => k.Name)).Concat(GemRules.All.Select(g => g.Kind)).Concat(OriginalPickupRules.Foods)
                .Concat(Enumerable.Range(0, 256).Select(OriginalPickupRules.Kind).Where(k => k.Length > 0))
                .Concat(new[] { "Blue herb", "First aid spray", ThermalScopes.Kind, "Hand grenade", "Incendiary grenade", "Flash grenade", "Pesetas" }).Distinct();
            // Each kind must map through AddonBridge.Id to a registered item; the kind is the
            // failure message, so a missing one is named.
            Assert.All(kinds, kind => Assert.True(GameApi.FindItem(AddonBridge.Id(kind)) != null, kind));
        }
        finally
        {
            // Clears the static round manager, registry, font asset and render pipeline that this
            // test set.
            J05Level.Quit(host); GameApi.ResetForTests();
            TMP_Settings.defaultFontAsset = null!; GraphicsSettings.currentRenderPipeline = null!;
        }
    }

    /// <summary>A log line for a body, costume or sound file that is not shipped.</summary>
    static bool Unshipped(string line) => line.Contains("Audio playback failed") || line.StartsWith("[Error") ||
        line.Contains("Missing original RE4 mesh") && (PlayableCharacters.All.Any(c => line.EndsWith("/" + c.Key + ".r4m")) || line.Contains("/ashley_"));

    [Fact]
    public void EveryCharacterIsShownWoundedAndKilledInItsBodyAndAshleyWearsEachCostumeOnHerRig()
    {
        // Only built-in characters, those with no add-on, are checked.
        foreach (var character in PlayableCharacters.All.Where(c => c.Addon == null))
        {
            // A fresh host per character keeps each log separate for the Unshipped scan.
            var host = GameHost.Start();
            J14DropTests.BuildShipFloor(host);
            try
            {
                // Two frames after taking the suit give the rig time to appear.
                host.TakeSuit(character.SuitId); host.Frames(2);
                // The rig must be named after the character and sit at the scene root, not under
                // another object.
                Assert.Contains(Object.FindObjectsOfType<Re4Rig>(), r => r.name == "Original RE4 " + character.Name && r.transform.parent == null);
                // Money, ammo and a healing item are each spawned half a unit up, one unit ahead.
                foreach (var kind in new[] { "Pesetas", "Handgun ammo", "First aid spray" })
                {
                    GameApi.SpawnPickup(AddonBridge.Id(kind), 1, new Position(0, .5f, 1));
                    // Sixty frames let the pickup settle before E is pressed twice, 20 frames
                    // apart.
                    host.Frames(60); host.Frame("E"); host.Frames(20); host.Frame("E");
                }
                host.Frame("Tab"); host.Frames(30); host.Frame("Escape"); host.Frames(35);
                // Ten damage wounds the player and, 70 frames later, 100 more kills them.
                host.Frame("B"); host.Frame(); host.Player.DamagePlayer(10); host.Frames(70); host.Player.DamagePlayer(100); host.Frame();
                // The dead body carries a child named for the character, which must hold a rig.
                var body = host.Player.deadBody.transform.Find("RE4 suit body: " + character.Name);
                Assert.NotNull(body.GetComponentInChildren<Re4Rig>());
            }
            finally { J05Level.Quit(host); }
            // Checked after Quit so shutdown lines count too; a missing-mesh line counts only for
            // a character's .r4m file or an ashley_ file, because && binds tighter than ||.
            Assert.DoesNotContain(host.Log, Unshipped);
        }
        foreach (int seed in new[] { 1, 2, 3 })   // the rescue roll gives her knight, casual and normal costume
        {
            // The plug-in is loaded and the scene built by hand here instead of through
            // GameHost.Start.
            var host = new GameHost();
            host.LoadPlugin(); host.BuildScene();
            try
            {
                // The seed sets the rescue roll, and with it the costume she wears.
                var manager = J25AshleyThreatTests.Rescue(host, seed);
                // The crawler stands four units to her right, facing left toward her.
                J24Facility.Enemy<CrawlerAI>(manager, AshleyCompanion.Position + new Vector3(4, 0, 0), Vector3.left);
                J24Facility.Run(host, 120);
                // Health below 400 shows the crawler reached and hurt her.
                Assert.True(AshleyCompanion.State.Health < 400);
                Assert.NotNull(GameObject.Find("RE4 Ashley companion").GetComponentInChildren<Re4Rig>());
            }
            finally { host.Quit(); }
            Assert.DoesNotContain(host.Log, Unshipped);
        }
    }
}
