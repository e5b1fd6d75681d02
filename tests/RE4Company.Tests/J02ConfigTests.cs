/*
 * Checks the startup migration of the legacy config file: each test writes files into a fresh
 * host's BepInEx/config folder before the plug-in loads, then reads back the host and client
 * files, the backup folder and the plug-in's live values. The first test also plays frames to
 * prove that a migrated key binding is the one honoured in game.
 */
using System.IO;
using RE4Company.Example;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J2: the legacy config is split into host and client files at startup, once.</summary>
public class J02ConfigTests
{
    /// <summary>
    /// The config folder under this host's own root, so tests never share files.
    /// </summary>
    static string Dir(GameHost host) => Path.Combine(host.Root, "BepInEx", "config");

    /// <summary>
    /// Files are written before LoadPlugin because the migration runs once, at startup.
    /// </summary>
    static GameHost WithFiles(params (string name, string text)[] files)
    {
        var host = new GameHost();
        Directory.CreateDirectory(Dir(host));
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(Dir(host), name), text);
        return host;
    }

    [Fact]
    public void LegacyValuesMoveIntoSplitFilesAndTakeEffect()
    {
        // Four legacy values in three sections: one for the host file, one that is dropped, one
        // for the client file and one that gets clamped.
        var host = WithFiles(("re4company.overhaul.cfg",
            "[Exploration]\nHiddenTreasures = 7\nSupplyCrates = 4\n\n[Controls]\nOutfitMode = F7\n\n[Flashlight]\nIntensity = 5000\n"));
        try
        {
            host.LoadPlugin();
            Assert.StartsWith("ACTIVE", Plugin.StartupStatus);
            string hostFile = File.ReadAllText(Path.Combine(Dir(host), "re4gameplay.host.cfg"));
            string clientFile = File.ReadAllText(Path.Combine(Dir(host), "re4gameplay.client.cfg"));
            // HiddenTreasures goes to the host file only and OutfitMode to the client file only.
            Assert.Contains("HiddenTreasures = 7", hostFile);
            // SupplyCrates is not carried over, and RareWeaponChance is not written at all.
            Assert.DoesNotContain("SupplyCrates", hostFile);
            Assert.DoesNotContain("RareWeaponChance", hostFile);
            Assert.DoesNotContain("OutfitMode", hostFile);
            Assert.Contains("OutfitMode = F7", clientFile);
            Assert.DoesNotContain("HiddenTreasures", clientFile);
            // The plug-in's own range for the beam clamps an impossible legacy value.
            Assert.Equal(1000f, MercenaryLightSettings.Intensity.Value);
            // The legacy file is deleted after the split.
            Assert.False(File.Exists(Path.Combine(Dir(host), "re4company.overhaul.cfg")));
            // Exactly one timestamped-style .legacy copy lands in RE4ConfigBackups and keeps the
            // original text.
            var backups = Directory.GetFiles(Path.Combine(host.Root, "BepInEx", "RE4ConfigBackups"), "re4company.overhaul.cfg.*.legacy");
            Assert.Contains("OutfitMode = F7", File.ReadAllText(Assert.Single(backups)));

            // The migrated binding is the one the game now answers to.
            host.BuildScene();
            host.Frames(2);
            // The plain suit is worn because outfit mode only toggles with a vanilla suit.
            host.TakeSuit();
            host.Frames(2);
            // F6, the usual outfit key, no longer switches the mode after migration.
            host.Frame("F6");
            host.Frame();
            Assert.NotEqual("RE4 mode — current outfit", Controller.Instance.Notice);
            // F7, the migrated binding, does.
            host.Frame("F7");
            host.Frame();
            Assert.Equal("RE4 mode — current outfit", Controller.Instance.Notice);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void OnlyMissingFilesTakeLegacyValuesAndCommentOnlyLegacyIsDroppedWithoutBackup()
    {
        // The host file already exists, so its HiddenTreasures 2 wins over the legacy 9; the
        // missing client file takes the legacy FirstPersonCamera.
        var host = WithFiles(("re4gameplay.host.cfg", "[Exploration]\nHiddenTreasures = 2\n"),
            ("re4company.overhaul.cfg", "[Exploration]\nHiddenTreasures = 9\n\n[Camera]\nFirstPersonCamera = true\n"));
        try
        {
            host.LoadPlugin();
            Assert.Equal(2, Plugin.HiddenTreasures.Value);
            Assert.True(Plugin.FirstPersonCamera.Value);
            Assert.False(File.Exists(Path.Combine(Dir(host), "re4company.overhaul.cfg")));
            // Later value changes save the client file at once.
            Plugin.FirstPersonCamera.Value = false;
            // The change is on disk right away, without any quit or explicit save.
            Assert.Contains("FirstPersonCamera = false", File.ReadAllText(Path.Combine(Dir(host), "re4gameplay.client.cfg")));
        }
        finally { host.Quit(); }

        // A legacy file holding only comments has nothing to migrate.
        host = WithFiles(("re4company.overhaul.cfg", "## Settings file was created by plugin RE4 Gameplay\n# nothing set\n"));
        try
        {
            host.LoadPlugin();
            Assert.False(File.Exists(Path.Combine(Dir(host), "re4company.overhaul.cfg")));
            // It is deleted without any backup folder being created.
            Assert.False(Directory.Exists(Path.Combine(host.Root, "BepInEx", "RE4ConfigBackups")));
            // With nothing migrated, HiddenTreasures keeps its default of 3.
            Assert.Equal(3, Plugin.HiddenTreasures.Value);
        }
        finally { host.Quit(); }
    }
}
