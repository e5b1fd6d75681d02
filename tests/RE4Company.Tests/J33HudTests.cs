using System.IO;
using System.Linq;
using RE4Company.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RE4Company.Tests;

/// <summary>What J33 needs from the game: its default TMP font and the native HUD graphics the mod hides.</summary>
static class J33Scene
{
    public static HUDManager Hud(GameHost host)
    {
        TMP_Settings.defaultFontAsset = ScriptableObject.CreateInstance<TMP_FontAsset>();
        var hud = HUDManager.Instance = new GameObject("Systems").AddComponent<HUDManager>();
        hud.weightCounter = new GameObject("Weight").AddComponent<TextMeshProUGUI>();
        host.Player.sprintMeterUI = new GameObject("SprintMeter").AddComponent<Image>();
        return hud;
    }

    /// <summary>A node of the original HUD table by its mark, as OriginalUi names its rects.</summary>
    public static GameObject Mark(int mark) => Object.FindObjectsOfType<RectTransform>(true)
        .First(r => r.name.StartsWith($"ID {mark:X2} / ") && r.parent.name == "Original hud_27").gameObject;

    /// <summary>The labels StatusHud hangs under the given parent, in the order it creates them.</summary>
    public static TextMeshProUGUI[] Labels(string parent) => Object.FindObjectsOfType<TextMeshProUGUI>(true)
        .Where(t => t.name == "Label" && t.transform.parent.name == parent).ToArray();

    public static string Prompt => Labels("RE4 original HUD")[0].text;

    /// <summary>A plug-in folder of its own with a copy of the shipped data files, for tests that spoil one.</summary>
    public static string CopyAssets(GameHost host)
    {
        var shipped = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "assets");
        var assets = Path.Combine(host.Root, "plugin", "assets");
        foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(assets, Path.GetRelativePath(shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!); File.Copy(file, copy);
        }
        return assets;
    }

    public static void Quit(GameHost host) { host.Quit(); HUDManager.Instance = null!; TMP_Settings.defaultFontAsset = null!; }
}

/// <summary>J33: the mod HUD, prompts and crosshair.</summary>
public class J33HudTests
{
    [Fact]
    public void J33_HudShowsLifeAmmoAndReloadPromptInsteadOfNativeVitals()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        var hud = J33Scene.Hud(host);
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        try
        {
            host.Frames(3);
            Assert.True(GameObject.Find("RE4 original HUD").activeSelf);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
            // Full health: the three life-meter segments at 90, 0 and -90 degrees.
            Assert.Equal(90, J33Scene.Mark(7).transform.localRotation.eulerAngles.z, 2);
            Assert.Equal(0, J33Scene.Mark(8).transform.localRotation.eulerAngles.z, 2);
            Assert.Equal(270, J33Scene.Mark(9).transform.localRotation.eulerAngles.z, 2);
            // A ten-round magazine: units and tens digits, no hundreds.
            Assert.True(J33Scene.Mark(11).activeSelf && J33Scene.Mark(10).activeSelf);
            Assert.False(J33Scene.Mark(23).activeSelf);
            Assert.False(hud.weightCounter.enabled);
            Assert.False(host.Player.sprintMeterUI.enabled);

            host.Frame("MouseRight"); host.Frame("MouseRight", "MouseLeft"); host.Frame("MouseRight");
            Assert.Equal(9, Controller.Instance!.State.Loaded[0]);
            Assert.Equal("[R]", J33Scene.Labels("ID 40 / unit 64")[1].text);

            // Back in a normal suit: the overlay goes and the native vitals come back.
            host.TakeSuit();
            host.Frames(2);
            Assert.False(GameObject.Find("RE4 original HUD").activeSelf);
            Assert.True(hud.weightCounter.enabled && host.Player.sprintMeterUI.enabled);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
        }
        finally { J33Scene.Quit(host); }
    }

    [Fact]
    public void J33_PromptDotLaserAndLifeColourFollowThePlayer()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        var hud = J33Scene.Hud(host);
        try
        {
            host.Frames(3);
            var door = new GameObject("Door") { tag = "InteractTrigger" };
            door.transform.position = new Vector3(0, 1.6f, 1.2f);
            door.AddComponent<BoxCollider>().size = new Vector3(1, 1, .2f);
            door.AddComponent<InteractTrigger>().interactable = true;
            host.Frame();
            Assert.Equal("[E] Interact", J33Scene.Prompt);
            Assert.True(GameObject.Find("RE4 interaction dot").activeSelf);
            host.Player.cursorTip = new GameObject("Tip").AddComponent<TextMeshProUGUI>();
            host.Player.cursorTip.text = "Open door : [LMB]";
            host.Frame();
            Assert.Equal("Open door : [LMB]", J33Scene.Prompt);

            // Aiming trades the dot for the laser sight, which ends on the door.
            host.Frame("MouseRight"); host.Frame("MouseRight");
            Assert.False(GameObject.Find("RE4 interaction dot").activeSelf);
            var impact = GameObject.Find("RE4 aiming laser").transform.Find("RE4 laser impact");
            Assert.True(impact.gameObject.activeSelf);
            Assert.InRange(impact.position.z, 1.09f, 1.31f);

            // A quarter of the health lights the danger lamp instead of the caution one.
            host.Player.health = 25;
            host.Frame();
            Assert.True(J33Scene.Mark(20).activeSelf);
            Assert.False(J33Scene.Mark(19).activeSelf);

            // A failed equip from the case is explained where the prompt goes, for three seconds.
            Object.DestroyImmediate(door);
            Session.Request("flashlightequip", 0, default, "no-such-item");
            host.Frame();
            Assert.Equal("This item has no supported flashlight adapter or is not owned by you", J33Scene.Prompt);
            host.Frames(185);
            Assert.Equal("", J33Scene.Prompt);

            // With the RE4 HUD turned off the overlay slides away and the native vitals stay.
            Plugin.UseRE4HUD.Value = false;
            host.Frames(20);
            Assert.False(J33Scene.Mark(7).transform.parent.gameObject.activeSelf);
            Assert.True(hud.weightCounter.enabled);
        }
        finally { Plugin.UseRE4HUD.Value = true; J33Scene.Quit(host); }
    }

    [Fact]
    public void J33_HudTableMissingAMarkKeepsTheNativeVitals()
    {
        var host = new GameHost();
        var assets = J33Scene.CopyAssets(host);
        var table = Path.Combine(assets, "ui", "original", "hud_27.json");
        File.WriteAllText(table, File.ReadAllText(table).Replace("\"mark\":254", "\"mark\":253"));
        host.LoadPlugin(Path.Combine(host.Root, "plugin", "RE4Company.dll")); host.BuildScene();
        var hud = J33Scene.Hud(host);
        try
        {
            host.Frames(3);
            Assert.Contains(host.Log, l => l.Contains("status HUD: System.IO.InvalidDataException: UI hud_27 missing mark 254"));
            Assert.Equal("RUNTIME ERROR: status HUD — see log", Plugin.StartupStatus);
            Assert.Null(GameObject.Find("RE4 original HUD"));
            Assert.True(hud.weightCounter.enabled);
        }
        finally { J33Scene.Quit(host); }
    }
}
