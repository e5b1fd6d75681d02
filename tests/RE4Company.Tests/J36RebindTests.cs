using System.IO;
using System.Linq;
using RE4Company.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J36: mod controls are rebound from the game's own keybind panel.</summary>
public class J36RebindTests
{
    /// <summary>The game's key slot: a title, and the option button with its key text and "waiting" marker.</summary>
    static GameObject Slot(string name, float y)
    {
        var slot = new GameObject(name, typeof(RectTransform));
        slot.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, y);
        new GameObject("Title", typeof(TextMeshProUGUI)).transform.SetParent(slot.transform, false);
        var option = new GameObject("Option", typeof(SettingsOption), typeof(Button));
        option.transform.SetParent(slot.transform, false);
        var settings = option.GetComponent<SettingsOption>();
        settings.currentlyUsedKeyText = new GameObject("Key", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        settings.currentlyUsedKeyText.transform.SetParent(option.transform, false);
        settings.waitingForInput = new GameObject("Waiting");
        settings.waitingForInput.transform.SetParent(option.transform, false);
        settings.waitingForInput.SetActive(false);
        return slot;
    }

    /// <summary>The settings menu opened on the keybind page, as the game builds it.</summary>
    static KepRemapPanel OpenPanel()
    {
        IngamePlayerSettings.Instance = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        var panel = new GameObject("KeybindsPanel").AddComponent<KepRemapPanel>();
        panel.keyRemapContainer = new GameObject("Container").transform;
        panel.keyRemapContainer.SetParent(panel.transform, false);
        panel.keyRemapSlotPrefab = Slot("KeySlotPrefab", 0);
        panel.keyRemapSlotPrefab.GetComponent<RectTransform>().sizeDelta = new Vector2(300, 40);
        panel.LoadKeybindsUI();
        return panel;
    }

    static SettingsOption Row(KepRemapPanel panel, string id) =>
        panel.keySlots.Single(g => g.name == "RE4 binding " + id).GetComponentInChildren<SettingsOption>(true);

    static void Tab(KepRemapPanel panel, string label) =>
        panel.keySlots.First(g => g.GetComponentInChildren<TextMeshProUGUI>()?.text.StartsWith(label) == true).GetComponent<Button>().onClick.Invoke();

    static string ClientFile(GameHost host) => File.ReadAllText(Path.Combine(host.Root, "BepInEx", "config", "re4gameplay.client.cfg"));

    [Fact]
    public void KickIsReboundFromTheKeybindPanelAndSaved()
    {
        var host = GameHost.Start();
        try
        {
            var panel = OpenPanel();
            Assert.Equal(new[] { "Move", "Look", "Sprint", "Interact", "Discard", "OpenMenu", "Crouch", "Jump", "ActivateItem", "RE4: Outfit mode (ship)" },
                panel.keySlots.Take(10).Select(g => g.GetComponentInChildren<TextMeshProUGUI>(true).text));   // the game's rows, then the plug-in's
            Assert.Equal(18, panel.keySlots.Count(g => g.name.StartsWith("RE4 binding ")));
            Tab(panel, "RE4 controls");
            Assert.Equal("RE4 controls 1/2", panel.keySlots.Select(g => g.GetComponentInChildren<TextMeshProUGUI>()?.text).First(t => t?.StartsWith("RE4 controls") == true));
            var inventory = Row(panel, "Inventory");         // staged with Kick, saved below
            inventory.StartRebindKey();
            host.Frame();
            host.Frame("I");
            Assert.Equal("I", inventory.currentlyUsedKeyText.text);
            var voice = Row(panel, "Voice");                 // nine rows a page, as many as the game's
            Assert.False(voice.gameObject.activeInHierarchy);
            Tab(panel, ">");
            Assert.True(voice.gameObject.activeInHierarchy);
            Tab(panel, "<");
            var kick = Row(panel, "Kick");
            Assert.True(kick.gameObject.activeInHierarchy);
            Assert.Equal("RE4: Kick / break free", kick.transform.parent.GetComponentInChildren<TextMeshProUGUI>().text);
            Assert.Equal("Q", kick.currentlyUsedKeyText.text);

            kick.StartRebindKey();
            Assert.True(kick.waitingForInput.activeSelf);
            host.Frame();
            host.Frame("K");
            Assert.False(kick.waitingForInput.activeSelf);
            Assert.Equal("K", kick.currentlyUsedKeyText.text);
            Assert.Contains("Kick = Q", ClientFile(host));

            IngamePlayerSettings.Instance.SaveChangedSettings();
            Assert.Contains("Kick = K", ClientFile(host));
            Assert.Equal("K", ModBindings.Label("Kick"));
            host.Frames(2);                                  // Assign mutes bindings for the next frame
            host.Frame("Tab"); host.Frames(30);
            Assert.False(Controller.Instance.CaseOpen);
            host.Frame("I"); host.Frames(30);
            Assert.True(Controller.Instance.CaseOpen);
        }
        finally { host.Quit(); IngamePlayerSettings.Instance = null!; }
    }

    [Fact]
    public void EscapeCancelsCaptureWithoutClosingTheMenuAndStagedEditsCanBeDropped()
    {
        var host = GameHost.Start();
        try
        {
            var panel = OpenPanel();
            var menu = host.Player.quickMenuManager = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
            menu.OpenQuickMenu();
            Tab(panel, "RE4 controls");
            var aim = Row(panel, "Aim");
            aim.StartRebindKey();
            host.Frame();
            host.Frame("Escape");
            menu.CloseQuickMenu();
            Assert.True(menu.isMenuOpen);
            Assert.Equal("RMB", aim.currentlyUsedKeyText.text);
            host.Frame("Escape");
            menu.CloseQuickMenu();
            Assert.False(menu.isMenuOpen);

            // Modifiers join the key; Discard drops the staged edit, Reset stages every default.
            aim.StartRebindKey();
            host.Frame();
            host.Frame("LeftCtrl", "R");
            Assert.Equal("Ctrl+R", aim.currentlyUsedKeyText.text);
            IngamePlayerSettings.Instance.DiscardChangedSettings();
            Assert.Equal("RMB", aim.currentlyUsedKeyText.text);
            ModBindings.Assign("Kick", "Backspace");
            IngamePlayerSettings.Instance.ResetAllKeybinds();
            Assert.Equal("Q", Row(panel, "Kick").currentlyUsedKeyText.text);
            Assert.Contains("Kick = Backspace", ClientFile(host));
            IngamePlayerSettings.Instance.SaveChangedSettings();
            Assert.Contains("Kick = Q", ClientFile(host));
        }
        finally { host.Quit(); IngamePlayerSettings.Instance = null!; }
    }
}
