/*
 * These tests build the game's settings menu out of plain GameObjects: a canvas, an event system,
 * a slot prefab, and Save, Discard and Reset buttons. They then drive it with clicks and key
 * presses, one GameHost frame at a time. OpenPanel must run first, because Row, Tab and the button
 * clicks all read the slots and objects it creates. Key captures are checked on slot labels, on
 * the waiting markers, and in re4gameplay.client.cfg on disk, which changes only on Save or a
 * direct Assign. IngamePlayerSettings.Instance is static, so each test clears it in finally.
 */
using System.IO;
using System.Linq;
using RE4Company.Example;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J36: mod controls are rebound from the game's own keybind panel.</summary>
public class J36RebindTests
{
    /// <summary>A part of the game's menu: a rectangle 36 high, drawn (Image) or written (text).</summary>
    static T Part<T>(string name, Transform parent, float width, float x = 0, float y = 0) where T : Component
    {
        // The GameObject is created with RectTransform and T together, so T's component exists
        // before the size and position are set.
        var part = new GameObject(name, typeof(RectTransform), typeof(T));
        part.transform.SetParent(parent, false);
        // Every part is 36 high and is placed by anchoredPosition relative to its parent.
        var rect = part.GetComponent<RectTransform>(); rect.sizeDelta = new Vector2(width, 36); rect.anchoredPosition = new Vector2(x, y);
        return part.GetComponent<T>();
    }

    /// <summary>A button of the game's menu; its click calls what the game saved on it.</summary>
    static UnityEvent GameButton(string name, Transform parent, float width, float x, float y) => Part<Image>(name, parent, width, x, y).gameObject.AddComponent<Button>().onClick;

    /// <summary>The game's key slot: a title, and the option button with its key text and "waiting" marker; the button starts the option's rebind.</summary>
    static GameObject Slot(string name, Transform parent, float y)
    {
        // The slot is 300 wide: a title on the left at -60, and the option at +100 holding the key
        // text.
        var slot = Part<RectTransform>(name, parent, 300, 0, y).gameObject;
        Part<TextMeshProUGUI>("Title", slot.transform, 180, -60);
        var option = Part<Image>("Option", slot.transform, 100, 100);
        var settings = option.gameObject.AddComponent<SettingsOption>();
        // Clicking the option's button calls StartRebindKey, which begins capturing a key for that
        // slot.
        option.gameObject.AddComponent<Button>().onClick.AddPersistentListener(settings.StartRebindKey);
        settings.currentlyUsedKeyText = Part<TextMeshProUGUI>("Key", option.transform, 100);
        // The waiting marker starts inactive. The tests expect it to turn on while a key is being
        // captured and off once one arrives.
        settings.waitingForInput = new GameObject("Waiting");
        settings.waitingForInput.transform.SetParent(option.transform, false);
        settings.waitingForInput.SetActive(false);
        return slot;
    }

    /// <summary>The settings menu opened on the keybind page, as the game builds it: a screen canvas with its event system, the slot prefab, Save, Discard and Reset.</summary>
    static KepRemapPanel OpenPanel(GameHost host)
    {
        // The event system with the Input System UI module, together with the GraphicRaycaster on
        // the canvas, lets simulated clicks reach the buttons.
        new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
        var canvas = new GameObject("Settings", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster)).transform;
        // The static instance is set here and cleared in each test's finally, so a later test
        // never sees this one.
        var settings = IngamePlayerSettings.Instance = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        var panel = new GameObject("KeybindsPanel").AddComponent<KepRemapPanel>();
        panel.transform.SetParent(canvas, false);
        panel.keyRemapContainer = new GameObject("Container").transform;
        panel.keyRemapContainer.SetParent(panel.transform, false);
        // The prefab has no parent. The panel clones it for each row, and the plug-in's rows are
        // expected among those clones.
        panel.keyRemapSlotPrefab = Slot("KeySlotPrefab", null!, 0);
        panel.keyRemapSlotPrefab.GetComponent<RectTransform>().sizeDelta = new Vector2(300, 40);
        // Each button's click is wired straight to the game's settings method, so Save, Discard
        // and Reset act as in the game.
        GameButton("Save", canvas, 100, -120, -400).AddPersistentListener(settings.SaveChangedSettings);
        GameButton("Discard", canvas, 100, 0, -400).AddPersistentListener(settings.DiscardChangedSettings);
        GameButton("Reset", canvas, 100, 120, -400).AddPersistentListener(settings.ResetAllKeybinds);
        // LoadKeybindsUI builds the slots. The frame after it lets the plug-in add and lay out its
        // own rows.
        panel.LoadKeybindsUI();
        host.Frame();
        return panel;
    }

    /// <summary>
    /// The true flag includes inactive children, so a row on the hidden page can still be found.
    /// </summary>
    static SettingsOption Row(KepRemapPanel panel, string id) =>
        panel.keySlots.Single(g => g.name == "RE4 binding " + id).GetComponentInChildren<SettingsOption>(true);

    /// <summary>
    /// A frame after every click lets the panel react before the test reads it.
    /// </summary>
    static void Click(GameHost host, Component widget) { J12CaseTests.Click(host, widget); host.Frame(); }
    /// <summary>
    /// GameObject.Find sees only active objects, so the named button must be showing.
    /// </summary>
    static void Click(GameHost host, string button) => Click(host, GameObject.Find(button).transform);
    /// <summary>
    /// The first slot whose first text starts with the label is clicked. The ?. handles slots that
    /// have no text.
    /// </summary>
    static void Tab(GameHost host, KepRemapPanel panel, string label) =>
        Click(host, panel.keySlots.First(g => g.GetComponentInChildren<TextMeshProUGUI>()?.text.StartsWith(label) == true).transform);

    /// <summary>
    /// The client config is read straight from disk, showing what has been saved rather than what
    /// is only staged.
    /// </summary>
    static string ClientFile(GameHost host) => File.ReadAllText(Path.Combine(host.Root, "BepInEx", "config", "re4gameplay.client.cfg"));

    [Fact]
    public void KickIsReboundFromTheKeybindPanelAndSaved()
    {
        var host = GameHost.Start();
        try
        {
            var panel = OpenPanel(host);
            // The first nine rows are the game's. The tenth is the plug-in's first, the
            // outfit-mode binding.
            Assert.Equal(new[] { "Move", "Look", "Sprint", "Interact", "Discard", "OpenMenu", "Crouch", "Jump", "ActivateItem", "RE4: Outfit mode (ship)" },
                panel.keySlots.Take(10).Select(g => g.GetComponentInChildren<TextMeshProUGUI>(true).text));   // the game's rows, then the plug-in's
            // The plug-in adds 18 binding rows, which the tab splits over two pages.
            Assert.Equal(18, panel.keySlots.Count(g => g.name.StartsWith("RE4 binding ")));
            Tab(host, panel, "RE4 controls");
            // The tab's label carries the page, here 1 of 2.
            Assert.Equal("RE4 controls 1/2", panel.keySlots.Select(g => g.GetComponentInChildren<TextMeshProUGUI>()?.text).First(t => t?.StartsWith("RE4 controls") == true));
            var inventory = Row(panel, "Inventory");         // staged with Kick, saved below
            Click(host, inventory);
            // The key is pressed in the frame after the click, while the row is waiting for input.
            host.Frame("I");
            Assert.Equal("I", inventory.currentlyUsedKeyText.text);
            var voice = Row(panel, "Voice");                 // nine rows a page, as many as the game's
            Assert.False(voice.gameObject.activeInHierarchy);
            // Clicking ">" turns to the second page and "<" turns back to the first.
            Tab(host, panel, ">");
            Assert.True(voice.gameObject.activeInHierarchy);
            Tab(host, panel, "<");
            var kick = Row(panel, "Kick");
            Assert.True(kick.gameObject.activeInHierarchy);
            Assert.Equal("RE4: Kick / break free", kick.transform.parent.GetComponentInChildren<TextMeshProUGUI>().text);
            Assert.Equal("Q", kick.currentlyUsedKeyText.text);

            Click(host, kick);
            Assert.True(kick.waitingForInput.activeSelf);
            host.Frame("K");
            Assert.False(kick.waitingForInput.activeSelf);
            Assert.Equal("K", kick.currentlyUsedKeyText.text);
            // The new key shows on the row, but the file still holds Q until Save.
            Assert.Contains("Kick = Q", ClientFile(host));

            Click(host, "Save");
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
            var panel = OpenPanel(host);
            // A quick menu is attached so the test can see whether Escape closes it.
            var menu = host.Player.quickMenuManager = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
            host.Frame("Escape"); host.Frame();
            Assert.True(menu.isMenuOpen);
            Tab(host, panel, "RE4 controls");
            var aim = Row(panel, "Aim");
            Click(host, aim);
            // Escape while a key is being captured cancels the capture. The menu stays open and
            // the row keeps RMB.
            host.Frame("Escape"); host.Frame();
            Assert.True(menu.isMenuOpen);
            Assert.Equal("RMB", aim.currentlyUsedKeyText.text);
            host.Frame("Escape");
            Assert.False(menu.isMenuOpen);

            // Modifiers join the key; Discard drops the staged edit, Reset stages every default.
            Click(host, aim);
            // LeftCtrl held with R is captured as the single binding Ctrl+R.
            host.Frame("LeftCtrl", "R");
            Assert.Equal("Ctrl+R", aim.currentlyUsedKeyText.text);
            Click(host, "Discard");
            Assert.Equal("RMB", aim.currentlyUsedKeyText.text);
            // Assign changes the binding outside the panel, and the file shows Backspace at once.
            ModBindings.Assign("Kick", "Backspace");
            // Reset only stages the defaults: the row shows Q while the file keeps Backspace until
            // Save.
            Click(host, "Reset");
            Assert.Equal("Q", Row(panel, "Kick").currentlyUsedKeyText.text);
            Assert.Contains("Kick = Backspace", ClientFile(host));
            Click(host, "Save");
            Assert.Contains("Kick = Q", ClientFile(host));
        }
        finally { host.Quit(); IngamePlayerSettings.Instance = null!; }
    }
}
