/*
 * Adds mod key bindings to the game's keybind panel as extra pages of cloned slot rows, and
 * captures keys for them. Edits stay pending until the game's settings are saved, discarded or
 * reset. The Harmony patches route these panel events into NativeBindings: load and unload, rebind
 * start, label refresh, save, discard, reset, cancel and quick-menu close. During a capture, Begin
 * stores the row and disables its buttons. Tick then polls ModBindings.Capture from the next frame
 * on and writes the key into pending. It also shows the game's unapplied-changes text. All state
 * is static and shared across panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RE4Company;

/// <summary>
/// Added to each cloned row. Finding it in the parent chain is how the patches tell mod rows from
/// the game's own rows.
/// </summary>
public sealed class NativeBindingRow : MonoBehaviour { public SettingsOption Option; public string Id = ""; }

public static class NativeBindings
{
    private static readonly Dictionary<KepRemapPanel, View> views = new();
    /// <summary>
    /// Holds edits not yet committed; Label reads through it.
    /// </summary>
    private static readonly BindingEdits pending = new();
    private static NativeBindingRow capture;
    /// <summary>
    /// after is the first frame that may read a key, so the click that started capture is not taken
    /// as the binding. cancelledAt is the frame in which capture was cancelled by key, or -1.
    /// </summary>
    private static int after, cancelledAt = -1;
    /// <summary>
    /// Records each button's interactable state before Begin disables it, so Cancel can restore it.
    /// </summary>
    private static readonly Dictionary<Button, bool> buttons = new();
    private static readonly System.Reflection.MethodInfo setChangesNotAppliedTextVisible = HarmonyLib.AccessTools.Method(typeof(IngamePlayerSettings), "SetChangesNotAppliedTextVisible");

    public static bool Capturing => capture != null;
    /// <summary>
    /// Asks pending for the id's value, passing the current label as the fallback. It then shortens
    /// names, e.g. "Digit5" becomes "5" and "MouseLeft" becomes "LMB".
    /// </summary>
    private static string Label(string id) => pending.Value(id, ModBindings.Label(id)).Replace("Digit", "").Replace("MouseLeft", "LMB").Replace("MouseRight", "RMB");
    public static void Refresh(SettingsOption option)
    {
        NativeBindingRow row = option.GetComponentInParent<NativeBindingRow>();
        // Options outside a mod row are left alone.
        if (row == null) return;
        if (option.currentlyUsedKeyText != null) option.currentlyUsedKeyText.text = Label(row.Id);
    }
    private static void Mark() => setChangesNotAppliedTextVisible.Invoke(IngamePlayerSettings.Instance, new object[] { true });
    /// <summary>
    /// Ending any earlier capture first restores that row's buttons before new ones are recorded.
    /// The game's own rebind is also cancelled so only one capture runs at once.
    /// </summary>
    public static void Begin(NativeBindingRow row)
    {
        Cancel();
        IngamePlayerSettings.Instance?.CancelRebind(null);
        capture = row; after = Time.frameCount + 1;
        // Clears the selection so no UI element stays selected while the key is read.
        EventSystem.current?.SetSelectedGameObject(null);
        foreach (Button b in row.GetComponentsInChildren<Button>(true)) { buttons[b] = b.interactable; b.interactable = false; }
        if (row.Option.waitingForInput != null) row.Option.waitingForInput.SetActive(true);
        if (row.Option.currentlyUsedKeyText != null) row.Option.currentlyUsedKeyText.enabled = false;
    }
    public static void Cancel()
    {
        // With no active capture, Cancel only restores recorded buttons and clears the map.
        if (capture != null)
        {
            if (capture.Option.waitingForInput != null) capture.Option.waitingForInput.SetActive(false);
            if (capture.Option.currentlyUsedKeyText != null) capture.Option.currentlyUsedKeyText.enabled = true;
        }
        foreach (var pair in buttons) if (pair.Key != null) pair.Key.interactable = pair.Value;
        buttons.Clear(); capture = null;
    }
    public static void Tick()
    {
        if (capture == null) return;
        // Capture ends if the window loses focus or the row is hidden.
        if (!Application.isFocused || !capture.gameObject.activeInHierarchy) { Cancel(); return; }
        if (Time.frameCount <= after) return;
        string key = ModBindings.Capture();
        // A null key means nothing was pressed yet, so polling continues next frame.
        if (key == null) return;
        // The row is kept before Cancel because Cancel nulls capture.
        NativeBindingRow row = capture;
        // The frame is recorded so CloseAllowed can swallow an Escape from this same frame.
        if (key == "Cancel") cancelledAt = Time.frameCount;
        Cancel();
        if (key != "Cancel") { pending.Set(row.Id, key); Mark(); }
        Refresh(row.Option);
    }
    public static bool CloseAllowed()
    {
        // Prefix for CloseQuickMenu, where false skips the close. Escape pressed while capturing,
        // or in the frame a capture was cancelled, only ends the capture and keeps the menu open.
        if (Keyboard.current?.escapeKey.wasPressedThisFrame == true && (Capturing || cancelledAt == Time.frameCount)) { cancelledAt = Time.frameCount; Cancel(); return false; }
        if (Capturing) Cancel();
        return true;
    }
    public static void Save() { Cancel(); pending.Commit(ModBindings.Assign); RefreshAll(); }
    public static void Discard() { Cancel(); pending.Clear(); RefreshAll(); }
    /// <summary>
    /// Defaults are queued as pending edits rather than applied, so they take effect on Save.
    /// </summary>
    public static void Reset() { Cancel(); pending.Reset(ModBindings.All.Select(b => new KeyValuePair<string, string>(b.Id, b.Default))); Mark(); RefreshAll(); }
    private static void RefreshAll()
    {
        foreach (View view in views.Values)
            foreach (NativeBindingRow row in view.Rows)
                if (row != null) Refresh(row.Option);
    }
    /// <summary>
    /// Page 0 shows the game's original slots. Page n shows mod rows, Capacity per page.
    /// </summary>
    private sealed class View { public KepRemapPanel Panel; public GameObject[] Original = Array.Empty<GameObject>(); public int Page, Capacity; public TextMeshProUGUI PageLabel; public readonly List<NativeBindingRow> Rows = new(); public readonly List<RectTransform> Tabs = new(); }
    public static void Load(KepRemapPanel panel)
    {
        // Any earlier view for this panel is dropped first. Load returns without a view if the
        // prefab or container is missing or there are no mod bindings.
        Unload(panel);
        if (panel.keyRemapSlotPrefab == null || panel.keyRemapContainer == null || ModBindings.All.Count == 0) return;
        View view = new() { Panel = panel, Original = panel.keySlots.Where(g => g != null).ToArray() };
        // Only non-gamepad-only native slots are used; their positions become the layout for mod
        // rows.
        GameObject[] source = view.Original.Where(g => { SettingsOption o = g.GetComponentInChildren<SettingsOption>(true); return (object)o != null && !o.gamepadOnlyRebinding; }).ToArray();
        SettingsOption[] options = source.Select(g => g.GetComponentInChildren<SettingsOption>(true)).ToArray();
        if (options.Length == 0) return;
        Vector2[] points = source.Select(g => g.GetComponent<RectTransform>().anchoredPosition).ToArray();
        RectTransform layout = source[0].GetComponent<RectTransform>();
        // Capacity is the number of slot positions, clamped to 1–12. For example, with 9
        // positions, 20 bindings give pages of 9, 9 and 2.
        view.Capacity = Math.Max(1, Math.Min(12, points.Length));
        views[panel] = view;
        for (int i = 0; i < ModBindings.All.Count; i++)
        {
            GameObject copy = UnityEngine.Object.Instantiate(panel.keyRemapSlotPrefab, panel.keyRemapContainer);
            copy.name = "RE4 binding " + ModBindings.All[i].Id;
            NativeBindingRow row = copy.AddComponent<NativeBindingRow>();
            row.Id = ModBindings.All[i].Id;
            row.Option = copy.GetComponentInChildren<SettingsOption>(true);
            // A clone without a SettingsOption is destroyed and skipped, so Rows may be shorter
            // than ModBindings.All.
            if (row.Option == null) { UnityEngine.Object.Destroy(copy); continue; }
            TextMeshProUGUI title = copy.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t != row.Option.currentlyUsedKeyText);
            if (title != null) title.text = "RE4: " + ModBindings.All[i].Label;
            RectTransform layoutRect = copy.GetComponent<RectTransform>();
            // Row i takes position i % Capacity, so each page reuses the native slots' spots.
            layoutRect.anchoredPosition = points[i % view.Capacity];
            view.Rows.Add(row); panel.keySlots.Add(copy);
            Refresh(row.Option);
            if (row.Option.currentlyUsedKeyText != null) row.Option.currentlyUsedKeyText.enabled = true;
            if (row.Option.waitingForInput != null) row.Option.waitingForInput.SetActive(false);
            // Rows start hidden; Page decides visibility.
            copy.SetActive(false);
        }
        TMP_FontAsset font = options[0].currentlyUsedKeyText.font;
        ColorBlock colors = panel.keyRemapSlotPrefab.GetComponentInChildren<Button>(true)?.colors ?? ColorBlock.defaultColorBlock;
        // Tabs sit 48 above the highest slot. left is the leftmost slot's left edge: at x 100,
        // width 400 and pivot 0.5, left is −100.
        float top = points.Max(p => p.y) + 48f, left = points.Min(p => p.x) - layout.rect.width * layout.pivot.x;
        Tab("Game controls", 0, 165, () => Page(view, 0));
        Tab("RE4 controls", 175, 200, () => Page(view, 1));
        Tab("<", 385, 42, () => Page(view, Math.Max(1, view.Page - 1)));
        // ">" is capped at the page count, ceil(Rows/Capacity). With 20 rows and capacity 9 that
        // is 3, and from page 0 it goes to page 1. "<" never goes below page 1.
        Tab(">", 435, 42, () => Page(view, Math.Min((view.Rows.Count + view.Capacity - 1) / view.Capacity, Math.Max(1, view.Page + 1))));
        Page(view, 0);

        void Tab(string name, float x, float width, System.Action action)
        {
            GameObject button = new("RE4 keybinding tab", typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(panel.keyRemapContainer, false);
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchorMin = layout.anchorMin; rect.anchorMax = layout.anchorMax; rect.pivot = layout.pivot;
            // x is measured from left and adjusted for the pivot, so the tab's left edge sits at
            // left + x.
            rect.anchoredPosition = new Vector2(left + x + width * layout.pivot.x, top);
            rect.sizeDelta = new Vector2(width, 34);
            Image image = button.GetComponent<Image>(); image.color = new Color(0.1f, 0.1f, 0.1f, 0.85f);
            Button b = button.GetComponent<Button>(); b.targetGraphic = image; b.colors = colors; b.onClick.AddListener(() => action());
            GameObject text = new("Label", typeof(RectTransform), typeof(TextMeshProUGUI)); TextMeshProUGUI label = text.GetComponent<TextMeshProUGUI>();
            label.transform.SetParent(button.transform, false); label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero; label.font = font; label.text = name;
            label.fontSize = 18; label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false;
            // This tab's label also serves as the page indicator that Page updates.
            if (name == "RE4 controls") view.PageLabel = label;
            view.Tabs.Add(rect); panel.keySlots.Add(button);
        }
    }
    private static void Page(View view, int page)
    {
        // Any capture, mod or game, is cancelled before the rows it belongs to can be hidden.
        Cancel(); IngamePlayerSettings.Instance?.CancelRebind(null); view.Page = page;
        foreach (GameObject g in view.Original) if (g != null) g.SetActive(page == 0);
        for (int i = 0; i < view.Rows.Count; i++)
            if (view.Rows[i] != null) view.Rows[i].gameObject.SetActive(page > 0 && i / view.Capacity == page - 1);
        // The label reads, for example, "RE4 controls 2/3" on mod pages and plain "RE4 controls"
        // on page 0.
        if (view.PageLabel != null) view.PageLabel.text = page == 0 ? "RE4 controls" : "RE4 controls " + page + "/" + ((view.Rows.Count + view.Capacity - 1) / view.Capacity);
    }
    public static void Unload(KepRemapPanel panel) { if (!views.TryGetValue(panel, out View view)) return; Cancel(); views.Remove(panel); }
    public static void Clear() { Cancel(); pending.Clear(); views.Clear(); }
}

[HarmonyLib.HarmonyPatch(typeof(KepRemapPanel), "LoadKeybindsUI")]
internal static class Re4NativeBindingsLoad { [HarmonyLib.HarmonyPostfix] private static void After(KepRemapPanel __instance) => NativeBindings.Load(__instance); }
[HarmonyLib.HarmonyPatch(typeof(KepRemapPanel), "UnloadKeybindsUI")]
internal static class Re4NativeBindingsUnload { [HarmonyLib.HarmonyPrefix] private static void Before(KepRemapPanel __instance) => NativeBindings.Unload(__instance); }
/// <summary>
/// Returning false for mod rows skips the game's rebinding, and Begin captures the key instead.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(SettingsOption), "StartRebindKey")]
internal static class Re4NativeBindingStart { [HarmonyLib.HarmonyPrefix] private static bool Before(SettingsOption __instance) { NativeBindingRow row = __instance.GetComponentInParent<NativeBindingRow>(); if (row == null) return true; NativeBindings.Begin(row); return false; } }
/// <summary>
/// Mod rows get their label from Refresh instead of the game's binding lookup.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(SettingsOption), "SetBindingToCurrentSetting")]
internal static class Re4NativeBindingLabel { [HarmonyLib.HarmonyPrefix] private static bool Before(SettingsOption __instance) { if (__instance.GetComponentInParent<NativeBindingRow>() == null) return true; NativeBindings.Refresh(__instance); return false; } }
[HarmonyLib.HarmonyPatch(typeof(IngamePlayerSettings), "SaveChangedSettings")]
internal static class Re4NativeBindingSave { [HarmonyLib.HarmonyPostfix] private static void After() => NativeBindings.Save(); }
[HarmonyLib.HarmonyPatch(typeof(IngamePlayerSettings), "DiscardChangedSettings")]
internal static class Re4NativeBindingDiscard { [HarmonyLib.HarmonyPostfix] private static void After() => NativeBindings.Discard(); }
[HarmonyLib.HarmonyPatch(typeof(IngamePlayerSettings), "ResetAllKeybinds")]
internal static class Re4NativeBindingReset { [HarmonyLib.HarmonyPostfix] private static void After() => NativeBindings.Reset(); }
[HarmonyLib.HarmonyPatch(typeof(IngamePlayerSettings), "CancelRebind")]
internal static class Re4NativeBindingCancel { [HarmonyLib.HarmonyPostfix] private static void After() => NativeBindings.Cancel(); }
[HarmonyLib.HarmonyPatch(typeof(QuickMenuManager), "CloseQuickMenu")]
internal static class Re4NativeBindingEscape { [HarmonyLib.HarmonyPrefix] private static bool Before() => NativeBindings.CloseAllowed(); }
