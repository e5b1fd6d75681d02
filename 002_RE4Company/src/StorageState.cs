/*
 * Keeps a host-authoritative shared storage of up to 128 entries, each holding either mod
 * equipment or a saved native game item. Clients open the menu near the storage furniture and send
 * storageput or storageget requests. The host's Handle validates each request, moves the item
 * between the player's Loadout and Data, bumps Revision and broadcasts the whole storage. Stored
 * native items remain real networked objects, and Tick hides them, rebinds restored entries to
 * spawned objects and repeats a timed equip request. Snapshot and Restore convert the storage to
 * and from a checkpoint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company
{
    [Serializable]
    public sealed class SharedStorageData
    {
        public int Revision;
        public List<StorageEntry> Items = new List<StorageEntry>();
    }

    [Serializable]
    public sealed class StorageEntry
    {
        /// <summary>
        /// Fresh random id per entry, used by storageget to find the entry.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public StoredEquipment Equipment = new StoredEquipment();
        public SavedNativeItem Native;
        /// <summary>
        /// ulong.MaxValue marks a native entry not yet bound to a spawned object. Restore sets it,
        /// and the host's Tick rebinds the entry.
        /// </summary>
        public ulong NativeId = ulong.MaxValue;
    }

    static class SharedStorage
    {
        public const int Limit = 128;
        public static bool Open;
        public static SharedStorageData Data = new SharedStorageData();
        /// <summary>
        /// Object ids held aside by Reserve. Contains counts them as stored, so Tick's rebinding
        /// will not claim them.
        /// </summary>
        static readonly HashSet<ulong> reserved = new HashSet<ulong>();
        /// <summary>
        /// Native object the local player asked to equip, or ulong.MaxValue when there is none.
        /// equipUntil gives up after 4 s, and equipNext spaces requests 0.2 s apart.
        /// </summary>
        static ulong equip = ulong.MaxValue;
        static float next, equipUntil, equipNext;
        public static void Reserve(ulong id, bool value)
        {
            if (value) reserved.Add(id); else reserved.Remove(id);
            var item = NativeInventory.Resolve(id);
            // The item becomes grabbable only when it is not being reserved and no stored entry is
            // bound to it.
            if (item != null) item.grabbable = !value && !Data.Items.Any(e => e.Native != null && e.NativeId == id);
        }
        public static bool Contains(ulong id) { return reserved.Contains(id) || Data.Items.Any(e => e.Native != null && e.NativeId == id); }
        static bool Allowed(PlayerControllerB p)
        {
            return p != null && p.isPlayerControlled && !p.isPlayerDead && LeonSuit.IsLeon(p) && !p.inTerminalMenu &&
                !p.inAnimationWithEnemy && StorageFurniture.Nearby(p);
        }
        public static void OpenMenu(PlayerControllerB p)
        {
            if (!Allowed(p)) return;
            Open = true;
            Controller.Instance.SetMenu(true, false);
        }
        public static void Close() { Open = false; }
        public static void Accept(SharedStorageData data)
        {
            // The host ignores incoming copies because it owns Data. Clients reject a null list or
            // more than Limit entries and otherwise replace Data wholesale.
            if (Session.Host || data.Items == null || data.Items.Count > Limit) return;
            Data = data;
        }
        public static void Send(ulong client) { Session.Instance.Deliver(client, new Packet { Op = "storage", Storage = Data }); }
        static void Changed()
        {
            // Every change bumps Revision and sends the full storage to all peers, not a delta.
            Data.Revision++;
            Session.Instance.Broadcast(new Packet { Op = "storage", Storage = Data });
        }
        public static void RequestEquip(ulong id)
        {
            equip = id; equipUntil = Time.unscaledTime + 4; equipNext = 0;
        }
        public static void Handle(ulong client, PlayerControllerB player, Loadout state, Packet request)
        {
            // Requests are dropped silently unless this peer is host, the player may use storage
            // and the client is still connected.
            if (!Session.Host || !Allowed(player) || !NetworkManager.Singleton.ConnectedClientsIds.Contains(client)) return;
            if (request.Op == "storageput")
            {
                // Looking the item up by CaseId means a stale request fails with an error instead
                // of moving some other item.
                int index = state.Items.FindIndex(i => i.CaseId == request.Text);
                if (index < 0) { Error(client, "Inventory changed; try again"); return; }
                var source = state.Items[index];
                // Locked items are refused without any message.
                if (source.Locked) return;
                if (source.IsNative) { Error(client, "The Typewriter only stores Resident Evil items"); return; }
                if (!StorageTransactions.Put(state, index, Data.Items, Limit, stored => new StorageEntry { Equipment = stored }, entry => entry.Native == null ? entry.Equipment : null))
                { Error(client, "Storage is full or inventory changed; try again"); return; }
                Session.Instance.StorageSelectionChanged(client, state);
                {
                    Changed();
                    Session.Instance.Reply(client, "");
                    Session.Instance.Deliver(client, new Packet { Op = "uisound", Index = 1 });
                }
                return;
            }
            if (request.Op != "storageget") return;
            var entry = Data.Items.FirstOrDefault(i => i.Id == request.Text);
            if (entry == null) { Error(client, "Another player already took that item"); return; }
            if (entry.Native == null)
            {
                // Entries whose Kind contains a colon need the requesting client's add-ons to be
                // ready.
                if (entry.Equipment.Kind.Contains(":") && !AddonBridge.PeerReady(client)) { Error(client, "Matching add-ons are required for this item"); return; }
                if (!StorageTransactions.Take(state, Data.Items, entry, e => e.Equipment)) { Error(client, "No room in the attache case, or weapon already owned"); return; }
                {
                    Changed();
                    Session.Instance.Reply(client, "");
                    Session.Instance.Deliver(client, new Packet { Op = "uisound", Index = 1 });
                }
                return;
            }
            var storedItem = NativeInventory.Resolve(entry.NativeId);
            // A native entry moves only if its object is loaded and unheld, a slot is free, the
            // case accepts the record and the ownership transfer succeeds. The entry is removed
            // from Data only after all of these checks pass.
            if (storedItem == null || storedItem.isHeld || storedItem.heldByPlayerOnServer) { Error(client, "Waiting for the saved item to load"); return; }
            NativeInventory.Ensure(player);
            int slot = Array.FindIndex(player.ItemSlots, i => i == null);
            if (slot < 0) { Error(client, "No free native item slot"); return; }
            var native = NativeInventory.Record(storedItem, slot);
            if (!state.Place(native)) { Error(client, "No room in the attache case"); return; }
            try { storedItem.NetworkObject.ChangeOwnership(client); }
            catch (Exception) { Error(client, "Could not transfer ownership; item remains stored"); return; }
            state.Items.Add(native);
            Data.Items.Remove(entry);
            storedItem.grabbable = true;
            // Marking the object as held on the server makes Tick's rebinding and hiding passes
            // skip it from now on.
            storedItem.heldByPlayerOnServer = true;
            Session.Instance.Broadcast(new Packet { Op = "restorecarry", Client = client, Index = slot, Text = storedItem.NetworkObjectId.ToString(CultureInfo.InvariantCulture) });
            Session.Instance.Deliver(client, new Packet { Op = "storageequip", Client = storedItem.NetworkObjectId });
            Changed();
            Session.Instance.Reply(client, "");
        }
        static void Error(ulong client, string message)
        {
            // The error sound is index 0, while success paths play index 1.
            Session.Instance.Deliver(client, new Packet { Op = "uisound", Index = 0 });
            Session.Instance.Deliver(client, new Packet { Op = "storageerror", Text = message });
        }
        public static void Tick()
        {
            if (!Session.Connected) return;
            if (NetworkManager.Singleton != null) StorageFurniture.Network(NetworkManager.Singleton);
            if (Open)
            {
                var player = Controller.Player;
                // Closes the menu once the local player moves away or otherwise stops qualifying.
                if (!(player is null) && !Allowed(player)) Controller.Instance.SetMenu(false, false);
            }
            if (equip != ulong.MaxValue)
            {
                var player = Controller.Player;
                // The equip request ends when the player is gone, after 4 s, or once the object is
                // in hand. Until then nativeequip is resent every 0.2 s while the object is among
                // the carried items.
                if (player == null || Time.unscaledTime > equipUntil || player.currentlyHeldObjectServer?.NetworkObjectId == equip) equip = ulong.MaxValue;
                else if (Time.unscaledTime >= equipNext && NativeInventory.Carried(player).Any(i => i.Item1.NetworkObjectId == equip))
                {
                    equipNext = Time.unscaledTime + .2f;
                    Session.Request("nativeequip", 0, default(Vector3), equip.ToString(CultureInfo.InvariantCulture));
                    NativeHandoff.Picked();
                }
            }
            // The work below runs at most every 0.15 s.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .15f;
            if (StorageFurniture.Active != null) StorageFurniture.ConfigurePlacement(StorageFurniture.Active);
            if (Session.Host)
            foreach (var entry in Data.Items.Where(e => e.Native != null && e.NativeId == ulong.MaxValue).ToArray())
            {
                if (!NativeShipMap.Ready) continue;
                var mapped = NativeShipMap.At(entry.Native.ShipIndex);
                var original = (mapped != null ? new[] { mapped } : UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                    .Where(g => g != null && g.IsSpawned && !g.isHeld && !g.heldByPlayerOnServer && !g.itemUsedUp && !Contains(g.NetworkObjectId) &&
                        g.itemProperties.name == entry.Native.Definition && g.itemProperties.itemName == entry.Native.Kind && g.scrapValue == entry.Native.Scrap)
                    .Where(g => g == mapped || (g.transform.position - entry.Native.WorldPosition).sqrMagnitude < 2.25f)
                    .OrderBy(g => (g.transform.position - entry.Native.WorldPosition).sqrMagnitude).FirstOrDefault();
                if (original != null)
                {
                    entry.NativeId = original.NetworkObjectId;
                    Changed();
                }
            }
            var start = StartOfRound.Instance;
            if (start == null) return;
            // Runs on every peer. Each bound, unheld native object is made ungrabbable, has
            // physics and meshes turned off, is flagged as in the ship, and is parked 0.2 above
            // the furniture or at the ship's middle node.
            foreach (var entry in Data.Items.Where(e => e.Native != null))
            {
                var o = NativeInventory.Resolve(entry.NativeId);
                if (o == null || o.isHeld || o.heldByPlayerOnServer) continue;
                o.grabbable = false;
                o.EnablePhysics(false); o.EnableItemMeshes(false);
                o.isInShipRoom = o.isInElevator = true; o.isInFactory = false;
                o.transform.position = StorageFurniture.Active == null ? start.middleOfShipNode.position : StorageFurniture.Position + Vector3.up * .2f;
            }
        }
        public static SharedStorageData Snapshot(Dictionary<ulong, int> indices)
        {
            // The JSON round trip yields a separate copy. Each resolvable native entry then gets
            // its ship index (-1 when missing from indices), its current position and its save
            // data (0 when the item saves none).
            var data = UiDataJson.Read<SharedStorageData>(UiDataJson.Write(Data), "shared storage checkpoint");
            foreach (var entry in data.Items.Where(e => e.Native != null))
            {
                var item = NativeInventory.Resolve(entry.NativeId);
                if (item == null) continue;
                entry.Native.ShipIndex = indices.TryGetValue(entry.NativeId, out var index) ? index : -1;
                entry.Native.WorldPosition = item.transform.position;
                entry.Native.Data = item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0;
            }
            return data;
        }
        public static void Restore(SharedStorageData data)
        {
            // Null or over-limit data is rejected. Every native entry is unbound so the host's
            // Tick rebinds it once the ship map is ready.
            if (data?.Items == null || data.Items.Count > Limit) return;
            Data = data;
            StorageTransactions.Compact(Data.Items, e => e.Native == null ? e.Equipment : null);
            foreach (var item in Data.Items.Where(e => e.Native != null)) item.NativeId = ulong.MaxValue;
        }
        public static void Clear() { Data = new SharedStorageData(); Open = false; reserved.Clear(); equip = ulong.MaxValue; next = 0; }
    }
}
