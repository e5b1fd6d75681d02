/*
 * Re-equips another carried native item after the local Leon player drops one. The
 * DiscardHeldObject patch captures the held item and slot before the drop and passes them to
 * Queue, which arms a pending handoff. Tick, called repeatedly, waits for the hands to be empty
 * and then requests a native equip of the best remaining item. removed holds the dropped item's
 * id, and ulong.MaxValue means nothing is pending.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company
{
    static class NativeHandoff
    {
        static ulong removed = ulong.MaxValue;
        static string preferred = "";
        static int previousSlot;
        static float next, until;
        /// <summary>
        /// Set by Picked and Queue, cleared by SelectedShortcut and Clear.
        /// </summary>
        public static bool FreeCarry { get; private set; }

        public static void Picked()
        {
            var instance = Controller.Instance;
            QuickSlots.RememberCurrent();
            instance.Armed = false;
            instance.Aiming = false;
            instance.ManualUnequipped = true;
            instance.State.Grenade = "";
            Presentation.Grenade(Controller.Player.actualClientId, "");
            FreeCarry = true;
        }

        public static void SelectedShortcut() => FreeCarry = false;

        /// <summary>
        /// Ignores other players, non-Leon players, null items and a repeat queue for the same
        /// item. The first attempt is allowed after 0.15 s, and the whole handoff expires after 4
        /// s.
        /// </summary>
        public static void Queue(GameNetcodeStuff.PlayerControllerB player, GrabbableObject item, int? sourceSlot = null)
        {
            if (player != Controller.Player || !LeonSuit.IsLeon(player) || item == null || removed == item.NetworkObjectId) return;
            removed = item.NetworkObjectId;
            preferred = QuickSlots.IsShortcutNative(item) ? item.itemProperties.itemName : "";
            previousSlot = sourceSlot ?? player.currentItemSlot;
            next = Time.unscaledTime + .15f;
            until = Time.unscaledTime + 4;
            FreeCarry = true;
            Controller.Instance.ManualUnequipped = true;
        }

        public static void Tick()
        {
            if (removed == ulong.MaxValue) return;
            var player = Controller.Player;
            var instance = Controller.Instance;
            if (!Session.Connected || player == null || !LeonSuit.IsLeon(player) || player.isPlayerDead || Time.unscaledTime > until)
            {
                removed = ulong.MaxValue;
                return;
            }
            // While the dropped item is still held the discard hasn't finished, so Tick keeps
            // waiting; any other held item ends the handoff.
            if (player.currentlyHeldObjectServer != null)
            {
                if (player.currentlyHeldObjectServer.NetworkObjectId != removed) removed = ulong.MaxValue;
                return;
            }
            if (QuickSlots.Busy(player) || QuickSlots.Rearming || instance.InputOverlay || !instance.Ready || Time.unscaledTime < next) return;
            next = Time.unscaledTime + .2f;
            var carried = NativeInventory.Carried(player)
                .Where(v => v.Item1 != null && v.Item1.NetworkObjectId != removed && !v.Item1.itemUsedUp && v.Item1.playerHeldBy == player && !SharedStorage.Contains(v.Item1.NetworkObjectId) && instance.State.Items.Any(i => i.IsNative && i.NativeId == v.Item1.NetworkObjectId));
            // The item named like the dropped one wins when the dropped one was a shortcut item.
            // Ties go to the nearest slot after the previous one, wrapping: with Slots of 4 and
            // previous slot 2, slot 3 scores 1, slot 0 scores 3 and slot 2 scores 5.
            var item = carried
                .OrderByDescending(v => preferred.Length > 0 && v.Item1.itemProperties.itemName == preferred).ThenBy(v => v.Item2 > previousSlot ? v.Item2 - previousSlot : v.Item2 - previousSlot + NativeInventory.Slots + 1).FirstOrDefault().Item1;
            // With no candidate the handoff ends; a found item is requested again every 0.2 s
            // until it is held or time runs out.
            if (item == null)
            {
                removed = ulong.MaxValue;
                return;
            }
            Session.Request("nativeequip", 0, default, item.NetworkObjectId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public static void Clear()
        {
            removed = ulong.MaxValue;
            FreeCarry = false;
            next = until = 0;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DiscardHeldObject))]
    static class NativeDropHandoff
    {
        /// <summary>
        /// Captures the item and slot before DiscardHeldObject clears them, so the postfix can
        /// queue the handoff.
        /// </summary>
        [HarmonyPrefix]
        static void Before(PlayerControllerB __instance, out (GrabbableObject, int) __state) => __state = (__instance.currentlyHeldObjectServer, __instance.currentItemSlot);
        [HarmonyPostfix]
        static void After(PlayerControllerB __instance, (GrabbableObject, int) __state) { if (__state.Item1 != null) NativeHandoff.Queue(__instance, __state.Item1, __state.Item2); }
    }
}
