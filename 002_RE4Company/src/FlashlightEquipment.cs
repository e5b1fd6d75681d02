using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company
{
    public static class FlashlightEquipment
    {
        /// <summary>
        /// Maps a native object id to an unscaled-time deadline. An entry means a nativedrop
        /// command is outstanding for that item.
        /// </summary>
        private static readonly Dictionary<ulong, float> dropping
            = new Dictionary<ulong, float>();

        // Without a lease unrelated native bits self-clear, while a flashlight can
        // remain carried indefinitely. Keep exactly one bounded command in flight.
        public static bool PendingDrop(ulong id)
        {
            if (!dropping.TryGetValue(id, out var until)) return false;
            // Before the deadline the drop still counts as pending. After it, a light that is
            // still carried gets the command again, and one that is no longer carried is
            // forgotten.
            if (Time.unscaledTime < until) return true;
            var item = NativeInventory.Resolve(id);
            var owner = item?.playerHeldBy;
            if (owner != null && NativeInventory.IsCarried(owner, item))
            {
                // The lease is renewed before resending, so at most one command per item goes out
                // every 5 seconds.
                dropping[id] = Time.unscaledTime + 5;
                Session.Instance.Deliver(owner.actualClientId,
                    new Packet { Op = "nativedrop", Client = id });
                return true;
            }
            dropping.Remove(id);
            return false;
        }

        public static bool Eligible(GrabbableObject item) =>
            FlashlightAdapters.Find(item) != null;

        public static bool Equip(ulong client, Loadout state, CaseItem incoming)
        {
            var player = Session.FindPlayer(client);
            var item = NativeInventory.Resolve(incoming.NativeId);
            // Rejects a player in a grab animation, a non-native or non-flashlight item, an item
            // another client owns, an item not actually carried, and a repeat equip of the light
            // already in the slot.
            if (player == null || player.isGrabbingObjectAnimation ||
                !incoming.IsNative || !Eligible(item) ||
                item.OwnerClientId != client || !NativeInventory.IsCarried(player, item) ||
                state.Flashlight?.NativeId == incoming.NativeId)
                return false;

            var outgoing = state.Flashlight;
            // The incoming light leaves the case before the outgoing one is placed. If Place
            // refuses the outgoing light, it is dropped instead of vanishing.
            state.Items.Remove(incoming);
            state.Flashlight = incoming;
            if (outgoing != null)
            {
                if (state.Place(outgoing)) state.Items.Add(outgoing);
                else Drop(client, outgoing);
            }
            // Holster only when the equipped light is the one in hand. A light carried in another
            // slot stays where it is.
            if (player.currentlyHeldObjectServer == item)
                NativeInventory.HostHolster(client);
            MercenaryLights.Sync(client, state);
            return true;
        }

        // nativedrop means a shop/order/dispatch failed after the leader already
        // chose equip. Restore the old case location there; ordinary equip/unequip
        // duplicate checks must not turn a real back-full cancellation into a drop.
        public static bool Remove(ulong client, Loadout state, bool drop)
        {
            var item = state.Flashlight;
            if (item == null) return false;
            // A stow that cannot be placed becomes a drop, so the light always ends up either in
            // the case or on the ground.
            if (!drop && !state.Place(item)) drop = true;
            state.Flashlight = null;
            if (drop) Drop(client, item);
            else state.Items.Add(item);
            MercenaryLights.Sync(client, state);
            return true;
        }

        private static void Drop(ulong client, CaseItem item)
        {
            // Five-second lease in unscaled time. If the item is still carried when it expires,
            // PendingDrop resends the command.
            dropping[item.NativeId] = Time.unscaledTime + 5;
            Session.Instance.Deliver(client,
                new Packet { Op = "nativedrop", Client = item.NativeId });
        }

        public static void Released(PlayerControllerB player, GrabbableObject item)
        {
            // Any committed release ends the lease, whoever performed it.
            dropping.Remove(item.NetworkObjectId);
            // Server path: NGO commits the physical release; remove the logical
            // flashlight too or the player silently regains it on Apply.
            if (Session.Host && Session.Instance.Players.TryGetValue(
                    player.actualClientId, out var state) &&
                state.Flashlight?.NativeId == item.NetworkObjectId)
            {
                state.Flashlight = null;
                MercenaryLights.Sync(player.actualClientId, state);
                Session.Instance.Reply(player.actualClientId, "", 0, 0);
            }
            // Our own instant-loss path has already removed Controller.State.
            else if (player == Controller.Player &&
                     Controller.Instance.State.Flashlight?.NativeId == item.NetworkObjectId)
                Controller.Instance.State.Flashlight = null;
        }

        /// <summary>
        /// Clears only the leases. Loadout state is left untouched.
        /// </summary>
        public static void Clear() => dropping.Clear();
    }
}
