/*
 * Keeps a per-player native item inventory in step with the mod's case grid, for players wearing
 * the Leon suit. For those players, Ensure swaps ItemSlots for an expanded array held in a
 * NativeSlotStorage; EmployeeSlots shrinks the array back for other players and parks any overflow
 * items hidden. The instance Tick runs deferred actions, prunes storages and expands or shrinks
 * each player's slots. On the host it also matches case records to what each carrier holds, adding
 * or removing records. Selections and drops made during the local grab animation are queued and
 * replayed later, and RestoreTick puts queued items back into their saved slots for up to 20
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company
{
    public sealed class NativeInventory
    {
        /// <summary>
        /// Set by the constructor so that static members can reach the instance sets; while no
        /// instance exists, MarkEquipped and Released skip those sets through the null-conditional
        /// calls.
        /// </summary>
        private static NativeInventory service;
        /// <summary>
        /// Highest normal slot count that QueueRestore accepts; index 50 stands for ItemOnlySlot
        /// across this class and lies outside this range.
        /// </summary>
        public const int Slots = 48;
        /// <summary>
        /// Keyed by player object, so Tick removes the entries of destroyed players, which compare
        /// equal to null under Unity's equality.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, NativeSlotStorage<GrabbableObject>> slotStorage = new Dictionary<PlayerControllerB, NativeSlotStorage<GrabbableObject>>();
        /// <summary>
        /// Looked up once through Harmony's AccessTools; Select invokes it with the slot and a null
        /// second argument.
        /// </summary>
        private static readonly System.Reflection.MethodInfo switchSlot = AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot");
        private static readonly HashSet<ulong> deferredDrops = new HashSet<ulong>();
        /// <summary>
        /// Client ids whose saved suit the host has already broadcast. HashSet.Add returning false
        /// makes the broadcast happen once per client until ForgetPeer or a disconnect clears it.
        /// </summary>
        private readonly HashSet<ulong> autoSuits = new HashSet<ulong>();
        /// <summary>
        /// Ids already seen as carried by the local player, so NativeHandoff.Picked fires only on
        /// the first tick an item appears. MarkEquipped adds an id early, which keeps Picked from
        /// firing for that item.
        /// </summary>
        private readonly HashSet<ulong> pocketed = new HashSet<ulong>();
        private float nextHost;
        /// <summary>
        /// At most one pending selection. It stores the item seen at queue time, so DeferredTick
        /// can skip the switch if the slot's contents have changed.
        /// </summary>
        private static (PlayerControllerB Player, int Slot, GrabbableObject Item)? deferredSelection;
        public NativeInventory() { service = this; }
        public static void MarkEquipped(ulong id) { service?.pocketed.Add(id); }

        public static GrabbableObject Resolve(ulong id)
        {
            // Returns null unless the id maps to an object that is still spawned, so callers can
            // treat despawned ids like unknown ones.
            var network = NetworkManager.Singleton;
            if (network != null && network.SpawnManager != null
                && network.SpawnManager.SpawnedObjects.TryGetValue(id, out var net)
                && net != null && net.IsSpawned) return net.GetComponent<GrabbableObject>();
            return null;
        }

        public static bool IsCarried(PlayerControllerB p, GrabbableObject item)
            => item != null && NativeCarryRules.Carried(item.IsSpawned, item.itemUsedUp, item.playerHeldBy == p, item.isHeld, item.isPocketed, item.heldByPlayerOnServer);

        public static Item FlashlightDefinition
        {
            get
            {
                var round = StartOfRound.Instance;
                if (round == null) return null;
                return round.allItemsList.itemsList.FirstOrDefault(i => i != null && i.itemName.ToLowerInvariant().Contains("flashlight"));
            }
        }

        public static void Ensure(PlayerControllerB p)
        {
            // Non-Leon players and players with no slot array are left alone. Re-entering when
            // items are parked pulls them back into the expanded array even if it is already
            // expanded.
            if (!LeonSuit.IsLeon(p) || p.ItemSlots == null || p.ItemSlots.Length == 0) return;
            if (!slotStorage.TryGetValue(p, out var state)) slotStorage[p] = state = new NativeSlotStorage<GrabbableObject>();
            if (!state.Expanded || state.Parked.Count > 0) p.ItemSlots = state.Enter(p.ItemSlots);
            if (p == Controller.Player) NativeSlotHud.Expand(p.ItemSlots.Length);
        }

        public static IEnumerable<(GrabbableObject Item, int Slot)> Carried(PlayerControllerB p)
        {
            for (int i = 0; i < p.ItemSlots.Length; i++)
                if (IsCarried(p, p.ItemSlots[i])) yield return (p.ItemSlots[i], i);
            // ItemOnlySlot is reported as slot 50, and parked items under their parked keys, so a
            // caller sees every item the player carries, not only those in ItemSlots.
            if (IsCarried(p, p.ItemOnlySlot)) yield return (p.ItemOnlySlot, 50);
            if (slotStorage.TryGetValue(p, out var parkedState))
                foreach (var parked in parkedState.Parked)
                    if (IsCarried(p, parked.Value)) yield return (parked.Value, parked.Key);
        }

        private static void EmployeeSlots(PlayerControllerB p)
        {
            // Does nothing during a grab animation, so the array is not swapped while the game is
            // placing an item into a slot.
            if (!slotStorage.TryGetValue(p, out var state) || !state.Expanded || p.isGrabbingObjectAnimation) return;
            // A selected index past the original array would point outside the shrunk array. Live
            // controlled players switch to slot 0 through Select, while others get only the field
            // reset.
            if (p.currentItemSlot != 50 && p.currentItemSlot >= state.OriginalCount)
            {
                if (!p.isPlayerDead && p.isPlayerControlled) Select(p.actualClientId, 0); else p.currentItemSlot = 0;
            }
            p.ItemSlots = state.Exit(p.ItemSlots);
            foreach (var parked in state.Parked.Values)
                if (parked != null) { parked.isPocketed = true; parked.EnableItemMeshes(false); }
            // Parked items are left out of the weight. For example, items weighing 1.2 and 1.05
            // give 1 + 0.2 + 0.05 = 1.25, and a total over 10 is clamped to 10.
            p.carryWeight = Mathf.Clamp(1f + p.ItemSlots.Concat(new[] { p.ItemOnlySlot }).Where(i => i != null).Distinct()
                .Sum(i => Mathf.Max(0f, i.itemProperties.weight - 1f)), 1f, 10f);
            if (p == Controller.Player) StartOfRound.Instance?.SendChangedWeightEvent();
        }

        internal static void CleanupSlots(PlayerControllerB p)
        {
            // Puts parked items back into ItemSlots so that none are lost when the storage is
            // dropped.
            if (slotStorage.TryGetValue(p, out var state) && state.Parked.Count > 0) p.ItemSlots = state.Enter(p.ItemSlots);
        }

        internal static void AfterCleanup(PlayerControllerB p) { if (!LeonSuit.IsLeon(p)) EmployeeSlots(p); }

        public static CaseItem Record(GrabbableObject item, int slot)
        {
            // The grid footprint comes from the item's name, two-handed flag and weight. The
            // record counts one unit and keeps the network id and slot to tie it back to the world
            // object.
            var (w, h) = NativeSizing.Size(item.itemProperties.itemName, item.itemProperties.twoHanded, item.itemProperties.weight);
            return new CaseItem(item.itemProperties.itemName, 1)
            {
                IsNative = true, NativeId = item.NetworkObjectId,
                NativeSlot = slot, NativeWidth = w, NativeHeight = h,
            };
        }

        private static bool EligibleSlot(GrabbableObject item, Loadout state) => FlashlightEquipment.Eligible(item);

        /// <summary>Can this native item be carried in the given loadout?</summary>
        public static bool Fits(PlayerControllerB p, GrabbableObject item, Loadout state)
        {
            // Already-recorded items and flashlight-eligible ones count as fitting without a grid
            // check; any other item is tried through Place at slot 0.
            if (state.NativeItems().Any(i => i.NativeId == item.NetworkObjectId) || EligibleSlot(item, state)) return true;
            return state.Place(Record(item, 0));
        }

        /// <summary>Apply deferred drops and a deferred selection only once the local player's
        /// grab animation has finished and nothing blocks actions.</summary>
        private static void DeferredTick()
        {
            var player = Controller.Player;
            // Any state in which the queued actions can no longer apply discards them instead of
            // keeping them for a later session or life.
            if (!Session.Connected || player == null || player.isPlayerDead || !LeonSuit.IsLeon(player)) { deferredSelection = null; deferredDrops.Clear(); return; }
            var policy = NativeInteractions.For(player);
            if (player.isGrabbingObjectAnimation || policy.BlocksActions) return;
            // Iterates a snapshot because Drop can add ids to the set again.
            foreach (var id in deferredDrops.ToArray()) { deferredDrops.Remove(id); Drop(id); }
            if (!(deferredSelection is { } desired)) return;
            deferredSelection = null;
            if (desired.Player != player) return;
            var current = desired.Slot == 50 ? player.ItemOnlySlot : desired.Slot >= 0 && desired.Slot < player.ItemSlots.Length ? player.ItemSlots[desired.Slot] : null;
            // Applies the switch only if the slot still holds the item captured when it was
            // queued, so a slot that changed meanwhile is not selected.
            if (current == desired.Item) Select(player.actualClientId, desired.Slot);
        }

        public static void Select(ulong client, int slot)
        {
            var player = Session.FindPlayer(client);
            if (player == null || slot < 0) return;
            // Expands the slots first, so for a Leon player an index above the original count can
            // pass the bounds check below.
            Ensure(player);
            if (slot != 50 && slot >= player.ItemSlots.Length) return;
            var item = slot == 50 ? player.ItemOnlySlot : player.ItemSlots[slot];
            // The local player's switch is held back during a grab animation, and DeferredTick
            // replays it afterwards.
            if (player == Controller.Player && player.isGrabbingObjectAnimation) { deferredSelection = (player, slot, item); return; }
            if (player == Controller.Player) deferredSelection = null;
            if (player == Controller.Player && item != null) { Controller.Instance.Armed = false; Controller.Instance.Aiming = false; }
            // Selecting the slot that already holds the current object does not call the game's
            // switch again.
            if (player.currentItemSlot == slot && player.currentlyHeldObjectServer == item) return;
            switchSlot.Invoke(player, new object[] { slot, null });
        }

        public static void HostHolster(ulong client)
        {
            var player = Session.FindPlayer(client);
            if (player == null) return;
            Ensure(player);
            // Chooses the first empty slot, then ItemOnlySlot (50) if every slot is full. When
            // both are taken, no packet is sent.
            int slot = Array.FindIndex(player.ItemSlots, i => i == null);
            if (slot < 0 && player.ItemOnlySlot == null) slot = 50;
            if (slot >= 0) Session.Instance.Broadcast(new Packet { Op = "nativeslot", Client = client, Index = slot });
        }
        public void Tick()
        {
            var start = StartOfRound.Instance;
            // Without a round or a connection, all per-session sets and queued actions are
            // cleared.
            if (start == null || !Session.Connected) { autoSuits.Clear(); pocketed.Clear(); deferredSelection = null; deferredDrops.Clear(); return; }
            DeferredTick();
            LeonSuit.Register(start); NativeSlotHud.Tick();
            foreach (var stale in slotStorage.Keys.Where(p => p == null).ToArray()) slotStorage.Remove(stale);
            LeonSuit.EnsureRack(start);
            foreach (var player in start.allPlayerScripts.Where(p => p != null && p.isPlayerControlled))
            {
                if (Session.Host && autoSuits.Add(player.actualClientId))
                {
                    // Uses the saved character, or 0 when none is saved; a negative saved value
                    // sends no packet.
                    int character = MercSaves.SavedCharacter(player, out int saved) ? saved : 0;
                    if (character >= 0) Session.Instance.Broadcast(new Packet { Op = "leonsuit", Client = player.actualClientId, Index = character });
                }
                if (slotStorage.TryGetValue(player, out var parkedState)) parkedState.Prune(item => IsCarried(player, item));
                if (LeonSuit.IsLeon(player)) Ensure(player); else EmployeeSlots(player);
            }
            // Host matching runs at most every 0.15 seconds of unscaled time, not every frame.
            if (Session.Host && Time.unscaledTime >= nextHost)
            {
                nextHost = Time.unscaledTime + 0.15f;
                foreach (var entry in Session.Instance.Players.ToArray())
                {
                    var carrier = Session.FindPlayer(entry.Key);
                    if (carrier == null || !LeonSuit.IsLeon(carrier)) continue;
                    var state = entry.Value;
                    var seen = Carried(carrier).ToArray();
                    bool changed = false;
                    foreach (var old in state.Items.Where(i => i.IsNative).ToArray())
                        if (!MercSaves.Pending(old.CaseId) && !seen.Any(c => c.Item.NetworkObjectId == old.NativeId)) { state.Items.Remove(old); changed = true; }
                    var slotted = state.Flashlight;
                    if (slotted != null && !MercSaves.Pending(slotted.CaseId) && !seen.Any(c => c.Item.NetworkObjectId == slotted.NativeId))
                    {
                        state.Flashlight = null; MercenaryLights.Sync(entry.Key, state, null); changed = true;
                    }
                    foreach (var held in seen)
                    {
                        if (state.NativeItems().Any(i => i.NativeId == held.Item.NetworkObjectId)
                            || FlashlightEquipment.PendingDrop(held.Item.NetworkObjectId)) continue;
                        var record = Record(held.Item, held.Slot);
                        // A flashlight is not equipped while its carrier is still grabbing or
                        // before the carrier's client owns it; a later pass retries.
                        if (FlashlightEquipment.Eligible(held.Item) && (carrier.isGrabbingObjectAnimation || held.Item.OwnerClientId != entry.Key)) continue;
                        // When equip succeeds, the flashlight takes the equipment slot and no grid
                        // placement is tried.
                        if (FlashlightEquipment.Eligible(held.Item) && FlashlightEquipment.Equip(entry.Key, state, record)) { changed = true; continue; }
                        if (state.Place(record))
                        {
                            state.Items.Add(record); changed = true; Session.Instance.NativePicked(entry.Key, state);
                            PickupReveal.Observe(entry.Key, state, record.Kind, 1, record.NativeId, true);
                            ItemAudio.Pickup(entry.Key, record.Kind, held.Item is KeyItem, held.Item is Shovel || held.Item is ShotgunItem);
                        }
                        else Session.Instance.Deliver(entry.Key, new Packet { Op = "nativedrop", Client = held.Item.NetworkObjectId });
                    }
                    // Sends one update per changed player, however many records changed in this
                    // pass.
                    if (changed) Session.Instance.Reply(entry.Key, "", 0, 0);
                }
            }
            var me = Controller.Player;
            // Skipped while the interaction policy defers pocketing or a grab is running, so the
            // set is not updated mid-pickup.
            if (me != null && LeonSuit.IsLeon(me) && !NativeInteractions.For(me).DeferPocket && !me.isGrabbingObjectAnimation)
            {
                var heldNow = Carried(me).ToArray();
                var ids = heldNow.Select(i => i.Item.NetworkObjectId).ToHashSet();
                // Forgetting ids that are no longer carried lets an item picked up again fire
                // Picked once more.
                pocketed.RemoveWhere(id => !ids.Contains(id));
                foreach (var pair in heldNow)
                    if (pocketed.Add(pair.Item.NetworkObjectId) && pair.Item == me.currentlyHeldObjectServer)
                        NativeHandoff.Picked();
            }
        }

        public static void Drop(ulong id)
        {
            var player = Controller.Player; var item = Resolve(id);
            if (player == null || item == null || item.playerHeldBy != player) return;
            // A drop during a grab animation is queued, and DeferredTick runs it once the
            // animation ends.
            if (player.isGrabbingObjectAnimation) { deferredDrops.Add(id); return; }
            int slot = Array.IndexOf(player.ItemSlots, item);
            if (slot < 0 && player.ItemOnlySlot == item) slot = 50;
            if (slot < 0) return;
            // The item is selected first because DiscardHeldObject acts on the held object, not on
            // an id.
            Select(player.actualClientId, slot);
            bool hadParentSync = item.NetworkObject.AutoObjectParentSync;
            // On clients, parent syncing is turned off for the discard and restored in the finally
            // block, even if the discard throws.
            if (!Session.Host) item.NetworkObject.AutoObjectParentSync = false;
            try { player.DiscardHeldObject(false); }
            finally { item.NetworkObject.AutoObjectParentSync = hadParentSync; }
        }

        public static void Released(PlayerControllerB player, GrabbableObject item)
        {
            if (item == null) return;
            FlashlightEquipment.Released(player, item);
            ulong id = item.NetworkObjectId;
            restore.Remove(id);
            service?.pocketed.Remove(id);
            // The released item is pruned even while its flags still say carried.
            if (slotStorage.TryGetValue(player, out var parkedState)) parkedState.Prune(g => g != item && IsCarried(player, g));
            // The host edits the authoritative state and replies only if a record was removed; a
            // client edits only its own local copy.
            if (Session.Host && Session.Instance.Players.TryGetValue(player.actualClientId, out var state))
            { if (state.Items.RemoveAll(i => i.IsNative && i.NativeId == id) > 0) Session.Instance.Reply(player.actualClientId, "", 0, 0); }
            else if (player == Controller.Player && Controller.Instance != null)
                Controller.Instance.State.Items.RemoveAll(i => i.IsNative && i.NativeId == id);
        }

        /// <summary>
        /// Item id to (client, slot, expiry). A newer QueueRestore for the same id overwrites the
        /// older entry.
        /// </summary>
        private static readonly Dictionary<ulong, (ulong Client, int Slot, float Until)> restore = new Dictionary<ulong, (ulong, int, float)>();
        public static void QueueRestore(ulong client, int slot, ulong id)
        {
            // Accepts slots 0 to 47 and 50; anything else is not queued.
            if (slot < 0 || (slot >= NativeInventory.Slots && slot != 50)) return;
            restore[id] = (client, slot, Time.unscaledTime + 20f);
        }

        public static void RestoreTick()
        {
            if (!Session.Connected) { restore.Clear(); return; }
            foreach (var pending in restore.ToArray())
            {
                if (Time.unscaledTime > pending.Value.Until) { restore.Remove(pending.Key); continue; }
                var player = Session.FindPlayer(pending.Value.Client); var item = Resolve(pending.Key);
                // An unresolved player or item stays queued until the 20-second expiry.
                if (player == null || item == null) continue;
                Ensure(player);
                if (Carried(player).Any(c => c.Item == item)) { restore.Remove(pending.Key); continue; }
                // An item held by another player is left alone, and the entry waits or expires.
                if (item.playerHeldBy != null && item.playerHeldBy != player) continue;
                int existing = Array.IndexOf(player.ItemSlots, item);
                // An item already in a slot or in ItemOnlySlot keeps that place; otherwise the
                // queued slot is used.
                int slot = existing >= 0 ? existing : player.ItemOnlySlot == item ? 50 : pending.Value.Slot;
                if (slot == 50)
                {
                    if (player.ItemOnlySlot != null && player.ItemOnlySlot != item) continue;
                    player.ItemOnlySlot = item;
                }
                else
                {
                    // A slot outside the array or taken by another item keeps the entry waiting
                    // instead of overwriting.
                    if (slot >= player.ItemSlots.Length || (player.ItemSlots[slot] != null && player.ItemSlots[slot] != item)) continue;
                    player.ItemSlots[slot] = item;
                }
                item.playerHeldBy = player; item.heldByPlayerOnServer = true; item.isHeld = true;
                item.isPocketed = true; item.isInShipRoom = true; item.isInElevator = true; item.isInFactory = false;
                // The local player uses the local holder and others the server holder, while the
                // transform itself is parented to the elevator with its world pose kept.
                item.parentObject = player == Controller.Player ? player.localItemHolder : player.serverItemHolder;
                bool hadParentSync = item.NetworkObject.AutoObjectParentSync;
                if (!Session.Host) item.NetworkObject.AutoObjectParentSync = false;
                try { item.transform.SetParent(StartOfRound.Instance.elevatorTransform, true); }
                finally { item.NetworkObject.AutoObjectParentSync = hadParentSync; }
                // Physics and meshes are turned off so the restored item stays hidden like any
                // other pocketed one.
                item.EnablePhysics(false); item.EnableItemMeshes(false);
                restore.Remove(pending.Key);
            }
        }

        internal static void ForgetPeer(ulong client, PlayerControllerB player)
        {
            // Forgetting the client lets the host broadcast its suit again if the client rejoins.
            service?.autoSuits.Remove(client);
            foreach (var id in restore.Where(p => p.Value.Client == client).Select(p => p.Key).ToArray()) restore.Remove(id);
            // Slot state is dropped only when the given player still belongs to this client.
            if (player == null || player.actualClientId != client) return;
            if (deferredSelection is { } selection && selection.Player == player) deferredSelection = null;
            if (slotStorage.TryGetValue(player, out var state))
            {
                player.ItemSlots = state.Exit(player.ItemSlots);
                // Items that do not fit the original array go back into the slots before the
                // storage is discarded, so none are left outside ItemSlots.
                if (state.Parked.Count > 0) player.ItemSlots = state.Enter(player.ItemSlots);
                slotStorage.Remove(player);
                // The selected index may point past the array once it is shrunk, so it is reset to
                // 0; slot 50 is kept.
                if (player.currentItemSlot != 50 && player.currentItemSlot >= player.ItemSlots.Length) player.currentItemSlot = 0;
            }
        }

        public void Dispose()
        {
            deferredSelection = null; deferredDrops.Clear();
            restore.Clear();
            // Runs before the storage is cleared so that parked items go back into each player's
            // ItemSlots.
            foreach (var player in slotStorage.Keys.Where(p => p != null).ToArray()) CleanupSlots(player);
            slotStorage.Clear(); NativeSlotHud.Restore(); MercenaryLights.Clear(); FlashlightEquipment.Clear();
        }
    }
}
