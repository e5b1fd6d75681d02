/*
 * Tests the plug-in's lifecycle against a simulated game host. One test starts it, runs frames
 * (one of them with F6), quits, and checks that its Harmony patches and player-loop entries are
 * gone. Another writes a malformed item catalog and expects startup to fail, apply no patches and
 * draw its status. A third checks that patching the assembly hooks each listed game method.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using RE4Company.Example;
using UnityEngine.LowLevel;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J1: the plug-in starts as the loader starts it, runs frames and shuts down.</summary>
public class StartupTests
{
    /// <summary>
    /// Looks only one level below the top-level systems, treating a null subsystem list as empty,
    /// for a system whose type is nested in LoopBridge.
    /// </summary>
    static bool LoopHoldsPlugin() => PlayerLoop.GetCurrentPlayerLoop().subSystemList
        .SelectMany(s => s.subSystemList ?? Array.Empty<PlayerLoopSystem>()).Any(s => s.type.DeclaringType == typeof(LoopBridge));

    [Fact]
    public void StartsFromTheHostRunsFramesAndShutsDown()
    {
        var host = GameHost.Start();
        Assert.StartsWith("ACTIVE", Plugin.StartupStatus);
        Assert.Contains(host.Log, l => l.Contains("applied Harmony methods, including player and round frame hooks."));
        Assert.Contains(host.Log, l => l.Contains("RE4 host network attached."));
        Assert.True(LeonSuit.IsLeon(host.Player));
        // An empty reason means nothing is blocking the mode after startup.
        Assert.Equal("", Controller.Instance.BlockReason);
        host.TakeSuit();
        host.Frames(2);
        host.Frame("F6");
        host.Frames(2);
        // The notice is read two frames after the F6 frame, not on it.
        Assert.Equal("RE4 mode — current outfit", Controller.Instance.Notice);
        Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
        Assert.True(LoopHoldsPlugin());
        host.Quit();
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m)!.Owners.Contains(Plugin.Id));
        Assert.False(LoopHoldsPlugin());
    }

    [Fact]
    public void UnreadableItemCatalogLeavesTheModeInactive()
    {
        var host = new GameHost();
        var dir = Path.Combine(host.Root, "plugin");
        Directory.CreateDirectory(Path.Combine(dir, "assets"));
        // Malformed JSON is placed where the plug-in reads its catalog before the load, so startup
        // has to fail.
        File.WriteAllText(Path.Combine(dir, "assets", "items.json"), "{ not json");
        host.LoadPlugin(Path.Combine(dir, "RE4Company.dll"));
        Assert.False(Plugin.Active);
        Assert.StartsWith("STARTUP FAILED", Plugin.StartupStatus);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m)!.Owners.Contains(Plugin.Id));
        host.Frame();
        Assert.Contains(Plugin.StartupStatus, UnityEngine.GUI.Drawn);   // the status box
        host.Quit();
    }

    [Fact]
    public void EveryPatchAppliesWithTheRequiredHooks()
    {
        var harmony = new Harmony(Plugin.Id);
        // Harmony patches are process-wide, so the finally step removes them to keep them from
        // leaking into the other tests' checks that no Plugin.Id patches remain.
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
            var patched = harmony.GetPatchedMethods().ToArray();
            foreach (var (type, name) in new[] { (typeof(PlayerControllerB), "Update"), (typeof(PlayerControllerB), "LateUpdate"),
                (typeof(StartOfRound), "Update"), (typeof(QuickMenuManager), "OpenQuickMenu"), (typeof(GameNetworkManager), "SaveGame"),
                (typeof(GameNetworkManager), "ResetSavedGameValues"), (typeof(StartOfRound), "LoadShipGrabbableItems") })
                Assert.Contains(AccessTools.Method(type, name), patched);
        }
        finally { harmony.UnpatchAll(Plugin.Id); }
    }
}
