/*
 * Maps the scroll wheel onto eight configurable shortcut slots of case items and re-equips a
 * throwable after one is used. Keys are "re4:" or "native:" plus a kind, and QuickSlotRules folds
 * singular and plural throwable names into one group. Input builds a queue from the slot bindings
 * plus any carried weapons, steps through it, and sends session requests through Select and Equip.
 * Harmony prefixes on discard and destroy call Used, which records a pending throwable group. Tick
 * then, over later frames, equips another carried item of that group until the pending state
 * expires or is no longer needed.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace RE4Company;

public static class QuickSlotRules
{
    /// <summary>
    /// Trims and lowercases first, so " Stun Grenades" becomes "Stun grenade"; any other name gives
    /// null.
    /// </summary>
    public static string? ThrowableGroup(string name) => name.Trim().ToLowerInvariant() switch
    {
        "easter egg" or "easter eggs" => "Easter egg",
        "stun grenade" or "stun grenades" => "Stun grenade",
        _ => null
    };

    public static string Normalize(string key)
    {
        if (!key.StartsWith("native:", StringComparison.OrdinalIgnoreCase)) return key;
        // key[7..] drops the seven-character "native:" prefix; non-native keys are returned
        // unchanged.
        return "native:" + (ThrowableGroup(key[7..]) ?? key[7..]);
    }

    public static string Key(CaseItem item) => Normalize((item.IsNative ? "native:" : "re4:") + item.Kind);
    /// <summary>Order assignments by stored item kind, then append carried weapons without any.</summary>
    public static string[] Queue(string[] bindings, CaseItem[] available)
    {
        // Bound keys come first in slot order, skipping keys with no available item and duplicates
        // left after normalizing.
        var ids = available.Select(Key).ToHashSet();
        var result = new List<string>();
        foreach (string binding in bindings.Select(Normalize))
            if (ids.Contains(binding) && !result.Contains(binding)) result.Add(binding);
        // Non-native items whose kind names a WeaponSpec are then appended, so carried weapons
        // stay reachable even when no slot binds them.
        foreach (CaseItem item in available)
            if (!item.IsNative && WeaponSpec.All.Any(w => w.Name == item.Kind))
            {
                string key = Key(item);
                if (!result.Contains(key)) result.Add(key);
            }
        return result.ToArray();
    }
    public static int Next(int current, int direction, bool[] available)
    {
        int count = available.Length;
        if (count == 0) return -1;
        // An out-of-range index is reset so that the first step lands on 0 when going forward or
        // on count−1 when going back.
        if (current < 0 || current >= count) current = direction > 0 ? -1 : 0;
        for (int step = 1; step <= count; step++)
        {
            // C# % keeps the sign of the dividend, hence the second modulo. With count 3, current
            // 0 and a backward step 1, (−1 % 3 + 3) % 3 = 2.
            int candidate = ((current + (direction < 0 ? -step : step)) % count + count) % count;
            if (available[candidate]) return candidate;
        }
        // Each index is tried once, the current one last; -1 means none is available.
        return -1;
    }
}

public static class QuickSlots
{
    /// <summary>
    /// Stays empty until Initialize binds the eight entries, so any lookups made earlier find
    /// nothing.
    /// </summary>
    static ConfigEntry<string>[] slots = Array.Empty<ConfigEntry<string>>();
    public static bool IsShortcutNative(GrabbableObject item) =>
        QuickSlotRules.ThrowableGroup(item.itemProperties.itemName) != null ||
        slots.Any(s => QuickSlotRules.Normalize(s.Value) == "native:" + item.itemProperties.itemName);
    /// <summary>
    /// These delegates read fields of PlayerControllerB by name; Busy uses them.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerControllerB, bool> throwing =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("throwingObject");
    static readonly AccessTools.FieldRef<PlayerControllerB, bool> dropping =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("waitingToDropItem");
    /// <summary>
    /// lastShortcut is where the wheel jumps when the held item is not in the queue, and it starts
    /// on the handgun key.
    /// </summary>
    static string pendingKind = "", lastShortcut = "re4:Handgun";
    static ulong usedId;
    static float rearmAt, expires, nextRequest;

    internal static bool Busy(PlayerControllerB player) => player.activatingItem || throwing(player) || dropping(player);
    public static bool Rearming => pendingKind.Length > 0;
    public static void RememberCurrent()
    {
        var c = Controller.Instance;
        if (c.State.Grenade.Length > 0) { lastShortcut = "re4:" + c.State.Grenade; return; }
        if (c.Armed) lastShortcut = "re4:" + WeaponSpec.All[c.State.Weapon].Name;
    }

    public static void Initialize(ConfigFile config)
    {
        // Slots 1–4 default to the first four WeaponSpec entries and slots 5–8 default to empty.
        slots = Enumerable.Range(0, 8).Select(i => config.Bind("Weapon shortcuts", "Slot" + (i + 1),
            i < 4 ? "re4:" + WeaponSpec.All[i].Name : "",
            "Case item assigned to scroll-wheel position " + (i + 1) + "; use the item's Shortcut command to change it.")).ToArray();
    }
    static string Key(CaseItem item) => QuickSlotRules.Key(item);
    /// <summary>
    /// Shows the text after the first colon through ItemNames, or "Empty" for an unbound slot.
    /// </summary>
    public static string Name(int slot) => slots[slot].Value.Length == 0 ? "Empty" :
        ItemNames.Display(slots[slot].Value[(slots[slot].Value.IndexOf(':') + 1)..]);
    public static int Binding(CaseItem item) => Array.FindIndex(slots, s => QuickSlotRules.Normalize(s.Value) == Key(item));
    public static void Assign(int slot, CaseItem item)
    {
        // Slot numbers outside 0–7 are ignored.
        if (slot < 0 || slot >= 8) return;
        string key = Key(item);
        // Other slots holding the same key are emptied, so an item sits in at most one slot and
        // Binding's FindIndex is unambiguous.
        foreach (ConfigEntry<string> entry in slots)
            if (QuickSlotRules.Normalize(entry.Value) == key) entry.Value = "";
        slots[slot].Value = key;
    }

    static bool Carried(CaseItem item)
    {
        PlayerControllerB? player = Controller.Player;
        GrabbableObject? native = NativeInventory.Resolve(item.NativeId);
        // A native item counts only if it resolves, is held by the local player, is flagged as
        // held and appears in the carried inventory.
        if (player == null || native == null || native.playerHeldBy != player || !native.isHeld ||
            !NativeInventory.Carried(player).Any(carried => carried.Item1 == native)) return false;
        // A stun grenade that has already exploded is not counted as carried.
        return native is not StunGrenadeItem stun || !stun.hasExploded;
    }
    static CaseItem[] Available() => Controller.Instance.State.Items.Where(i => !i.IsNative || Carried(i)).ToArray();
    static CaseItem? Find(string key) => Available().Where(i => Key(i) == key)
        .OrderByDescending(i => i.IsNative && NativeInventory.Resolve(i.NativeId) == Controller.Player?.currentlyHeldObjectServer)
        .FirstOrDefault();

    public static void Input(Keyboard keyboard, Mouse mouse)
    {
        PlayerControllerB? player = Controller.Player;
        // Wheel input is ignored during a reload, with no player, or while the player is using,
        // throwing or dropping an item.
        if (Time.time < Controller.Instance.ReloadUntil || player == null || Busy(player)) return;
        if (ScopeView.ZoomInput()) return;
        int direction = ModBindings.Pressed("PreviousWeapon") ? -1 : ModBindings.Pressed("NextWeapon") ? 1 : 0;
        if (direction == 0) return;
        Controller controller = Controller.Instance;
        // Priority goes grenade, then the armed weapon unless the tool HUD is showing, then the
        // held native item. With nothing held, the key becomes plain "native:", which matches no
        // binding.
        string current = controller.State.Grenade.Length > 0 ? "re4:" + controller.State.Grenade :
            controller.Armed && !NativeInteractions.For(player).ToolHud ? "re4:" + WeaponSpec.All[controller.State.Weapon].Name :
            QuickSlotRules.Normalize("native:" + player.currentlyHeldObjectServer?.itemProperties.itemName);
        string[] bindings = QuickSlotRules.Queue(slots.Select(s => s.Value).ToArray(), Available());
        // In free carry, or when the current item is not in the queue, the wheel first returns to
        // the last shortcut. If that key is not queued either, Next gets index -1 and picks the
        // first or last entry.
        if (NativeHandoff.FreeCarry || Array.IndexOf(bindings, current) < 0)
        {
            if (bindings.Contains(lastShortcut)) { Select(lastShortcut); return; }
        }
        // Every entry is marked available, so Next simply wraps around the queue.
        int next = QuickSlotRules.Next(Array.IndexOf(bindings, current), direction, Enumerable.Repeat(true, bindings.Length).ToArray());
        if (next >= 0) Select(bindings[next]);
    }

    static void Select(string key)
    {
        // A manual selection cancels any pending throwable rearm.
        Clear();
        CaseItem? item = Find(key);
        // Plays the error sound when the key no longer resolves to an available item.
        if (item == null) { UiAudio.Play("error"); return; }
        lastShortcut = key;
        NativeHandoff.SelectedShortcut();
        Equip(item);
    }

    static void Equip(CaseItem item)
    {
        // Each request carries the item's index in State.Items. Native items also send their
        // network id as invariant-culture text, throwables send the case id, and weapons send
        // their WeaponSpec index instead.
        int slot = Controller.Instance.State.Items.IndexOf(item);
        if (slot < 0) return;
        if (item.IsNative)
            Session.Request("nativeequip", slot, default, item.NativeId.ToString(CultureInfo.InvariantCulture));
        else if (CampaignConsumables.Throwable(item.Kind))
            Session.Request("grenadeequip", 0, default, item.CaseId);
        else
        {
            int index = Array.FindIndex(WeaponSpec.All, w => w.Name == item.Kind);
            if (index >= 0) Session.Request("equip", index);
        }
    }
/// <summary>Tracks a used campaign throwable across the synchronous replacement handoff.</summary>
    public static void Used(GrabbableObject item, PlayerControllerB player)
    {
        // Acts only for the living local player in the Leon suit, only for a StunGrenadeItem, and
        // only while no input overlay is open.
        if (player != Controller.Player || !LeonSuit.IsLeon(player) || item is not StunGrenadeItem || Controller.Instance.InputOverlay || player.isPlayerDead) return;
        string? kind = QuickSlotRules.ThrowableGroup(item.itemProperties.itemName); if (kind == null) return;
        // Requests start after .25 seconds, and the pending state expires after 4 seconds.
        pendingKind = kind; usedId = item.NetworkObjectId; rearmAt = Time.unscaledTime + .25f; expires = Time.unscaledTime + 4f; nextRequest = rearmAt;
    }

    public static void Tick()
    {
        if (pendingKind.Length == 0) return;
        PlayerControllerB? player = Controller.Player; Controller c = Controller.Instance;
        // Abandons the rearm on disconnect, death, arming a weapon or timeout.
        if (!Session.Connected || player == null || !LeonSuit.IsLeon(player) || player.isPlayerDead || c.Armed || Time.unscaledTime > expires) { Clear(); return; }
        // While the used item is still in hand, Tick waits. Holding any other item means the
        // player has moved on, so the rearm ends.
        GrabbableObject? held = player.currentlyHeldObjectServer; if (held != null) { if (held.NetworkObjectId != usedId) Clear(); return; }
        if (c.InputOverlay || !c.Ready || Time.unscaledTime < nextRequest || Busy(player)) return;
        string k = "native:" + pendingKind;
        CaseItem? item = Available().FirstOrDefault(i => i.IsNative && i.NativeId != usedId && Key(i) == k);
        // If no matching case item is available yet, Tick keeps waiting only while another
        // unexploded grenade of the same group is carried.
        if (item == null) { if (!NativeInventory.Carried(player).Any(v => v.Item1 is StunGrenadeItem s && !s.hasExploded && v.Item1.NetworkObjectId != usedId && QuickSlotRules.ThrowableGroup(v.Item1.itemProperties.itemName) == pendingKind)) Clear(); return; }
        // Requests are repeated at most every .2 seconds until one of the exit conditions clears
        // the state.
        nextRequest = Time.unscaledTime + .2f; Equip(item);
    }
    /// <summary>
    /// Emptying pendingKind also makes Rearming false.
    /// </summary>
    public static void Clear() { pendingKind = ""; usedId = 0; }
}

/// <summary>
/// Reports the held item as used only when the patched method's first argument is true.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "DiscardHeldObject")]
static class ThrowableThrowPatch { [HarmonyPrefix] static void Before(PlayerControllerB __instance, bool __0) { if (__0 && __instance.currentlyHeldObjectServer != null) QuickSlots.Used(__instance.currentlyHeldObjectServer, __instance); } }
/// <summary>
/// Reports the destroyed item as used and also queues it with NativeHandoff.
/// </summary>
[HarmonyPatch(typeof(GrabbableObject), "DestroyObjectInHand")]
static class ThrowableConsumePatch { [HarmonyPrefix] static void Before(GrabbableObject __instance, PlayerControllerB __0) { QuickSlots.Used(__instance, __0); NativeHandoff.Queue(__0, __instance); } }
