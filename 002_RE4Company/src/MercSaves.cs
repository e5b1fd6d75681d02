/*
 * Keeps a per-save-slot checkpoint of each mercenary player's loadout, character choice, ship
 * cargo, shared storage and companion state, stored as one JSON string under a single key in the
 * selected save file. Only the host uses it. EnsureLoaded loads and validates the slot lazily, and
 * RestorePlayer hands back a copy of a player's loadout with its links to world items cut. Tick
 * then rebinds those items to matching spawned objects, or drops them after a timeout. Write
 * rebuilds the data from live sessions after the game saves, and ResetSlot deletes the key when
 * saved values are reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RE4Company
{
    public static class MercSaves
    {
        /// <summary>
        /// The payload stored under this key must report Version 1, or EnsureLoaded rejects it.
        /// </summary>
        public const string Key = "RE4Company.MercState.v1";
        /// <summary>
        /// slot is the save file the checkpoint was loaded from. Once loaded or failed is true,
        /// EnsureLoaded does nothing until Clear. failed also blocks Write, so an unreadable key is
        /// left untouched. next is the earliest unscaled time for the next Tick pass.
        /// </summary>
        private static string slot = ""; private static MercSaveData saved = new MercSaveData(); private static bool loaded, failed; private static float next;
        /// <summary>
        /// identities maps a network client id to its save identity. waiting holds saved native
        /// records, keyed by CaseId, that still need a world object. claimed stops two items
        /// binding the same object. waitingReadySince starts each item's 20 second timeout.
        /// </summary>
        private static readonly Dictionary<ulong, string> identities = new Dictionary<ulong, string>(); private static readonly Dictionary<string, SavedNativeItem> waiting = new Dictionary<string, SavedNativeItem>(); private static readonly HashSet<ulong> claimed = new HashSet<ulong>(); private static readonly Dictionary<string, float> waitingReadySince = new Dictionary<string, float>();
        public static void Clear() { slot=""; saved=new MercSaveData(); loaded=failed=false; identities.Clear(); waiting.Clear(); waitingReadySince.Clear(); claimed.Clear(); next=0; }
        internal static string PlayerIdentity(GameNetcodeStuff.PlayerControllerB player) { return Identity(player); }
        /// <summary>
        /// The host is always "host" whatever its Steam id. Other players without a Steam id are
        /// keyed by the SHA-256 hex of their username, so two such players with the same name share
        /// one record. A null name hashes like an empty one.
        /// </summary>
        private static string Identity(GameNetcodeStuff.PlayerControllerB player)
        {
            if (player.isHostPlayerObject) return "host";
            if (player.playerSteamId != 0UL) return "steam:" + player.playerSteamId;
            using var hash = System.Security.Cryptography.SHA256.Create();
            return "lan:" + BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(player.playerUsername ?? ""))).Replace("-", "");
        }
        public static void EnsureLoaded()
        {
            // These early returns leave loaded false, so a later call tries again once the host
            // and game singletons exist.
            if (loaded || failed || !Session.Host || GameNetworkManager.Instance == null || StartOfRound.Instance == null) return;
            // An empty slot name or a challenge file never sets loaded, so Tick and Write stay
            // inactive for them.
            slot = GameNetworkManager.Instance.currentSaveFileName; if (string.IsNullOrEmpty(slot) || StartOfRound.Instance.isChallengeFile) return;
            try
            {
                // A missing key is not an error: loaded becomes true with empty data.
                if (ES3.KeyExists(Key, slot))
                {
                    saved = UiDataJson.Read<MercSaveData>(ES3.Load<string>(Key, slot), "Merc save slot");
                    // Any schema problem, including more than 64 cargo entries, throws into the
                    // catch. That marks the load failed and keeps the stored key.
                    if (saved.Version != 1 || saved.Players == null || saved.ShipCargo == null || saved.ShipCargo.Count > 64) throw new InvalidOperationException("Unsupported Merc save schema");
                    // Every player record needs its lists and at least four entries in each level
                    // array. A record that fails rejects the whole file.
                    foreach (var s in saved.Players)
                        if (s.Inventory == null || s.Native == null || s.Inventory.Items == null ||
                            s.Inventory.Loaded.Length < 4 || s.Inventory.PowerLevel.Length < 4 || s.Inventory.CapacityLevel.Length < 4)
                            throw new InvalidOperationException("Invalid saved Merc inventory");
                        else s.Inventory.EnsureWeaponSlots();
                    foreach (var loot in saved.ShipCargo) if (loot.Kind == "Rotten egg") loot.Kind = "Brown chicken egg";
                    // Cargo, storage and companion state are restored only when a stored
                    // checkpoint existed.
                    Director.Instance.RestoreShipCargo(saved.ShipCargo); SharedStorage.Restore(saved.Storage); AshleyCompanion.Restore(saved.Ashley);
                    Plugin.Log("Merc checkpoint loaded from selected LC save; " + saved.Players.Count + " player inventories, " + saved.ShipCargo.Count + " ship pickups.");
                }
                loaded = true;
            }
            catch (Exception e) { failed = true; saved = new MercSaveData(); Plugin.Log("Merc save could not be read; preserving the existing save key: " + e.Message); }
        }
        /// <summary>
        /// Returns false with character 0 when there is no record. Outfit mode yields -1. A
        /// CharacterId takes precedence over the numeric Character, and an unknown id falls back to
        /// 0.
        /// </summary>
        public static bool SavedCharacter(GameNetcodeStuff.PlayerControllerB player, out int character)
        {
            EnsureLoaded(); var s = saved.Players.FirstOrDefault(x => x.Identity == Identity(player));
            character = s != null && s.OutfitMode ? -1 : (string.IsNullOrEmpty(s?.CharacterId) ? (s?.Character ?? 0) : (AddonContent.Character(s.CharacterId)?.Kind ?? 0));
            return s != null;
        }
        public static Loadout RestorePlayer(ulong client, GameNetcodeStuff.PlayerControllerB player)
        {
            // The identity is recorded even when no saved record exists, so Write and
            // PreserveMedallions can still attribute this client.
            EnsureLoaded(); string id = Identity(player); identities[client] = id;
            var s = saved.Players.FirstOrDefault(x => x.Identity == id);
            if (s == null) return new Loadout();
            // A character suit is broadcast only when the index is inside PlayableCharacters.All
            // and that entry has a non-negative SuitId.
            if (s.OutfitMode) Session.Instance.Broadcast(new Packet { Op = "outfitmode", Client = client, Index = 1, Amount = OutfitMode.SavedSuit(s.OutfitSuit) });
            else { int ch = string.IsNullOrEmpty(s.CharacterId) ? s.Character : (AddonContent.Character(s.CharacterId)?.Kind ?? 0); if (ch >= 0 && ch < PlayableCharacters.All.Length && PlayableCharacters.All[ch].SuitId >= 0) Session.Instance.Broadcast(new Packet { Op = "leonsuit", Client = client, Index = ch }); }
            // The same file can represent a different save instance. Keep its cost data, but require a
            // fresh native-object match before restoring any items or equipment to hands/backpack.
            var restored = UiDataJson.Read<Loadout>(UiDataJson.Write(s.Inventory), "saved Merc loadout");
            // The JSON round trip gives a separate copy, so these resets never touch saved. Items
            // marked unbound with a saved record are queued. Items without one are never queued,
            // and the next Write drops them because they are neither waiting nor carried.
            foreach (var item in restored.NativeItems())
            {
                item.NativeId = ulong.MaxValue;
                item.NativeSlot = -1;
                var record = s.Native.FirstOrDefault(n => n.CaseId == item.CaseId); if (record != null) waiting[item.CaseId] = record;
            }
            return restored;
        }
        public static bool Pending(string id) { return waiting.ContainsKey(id); }
        public static void Tick()
        {
            if (!Session.Host) return; EnsureLoaded();
            // Work runs at most every half second of unscaled time.
            if (!loaded || Time.unscaledTime < next) return; next = Time.unscaledTime + .5f;
            foreach (var pair in Session.Instance.Players.ToArray())
            {
                var player = Session.FindPlayer(pair.Key); if (player == null || !LeonSuit.IsLeon(player)) continue;
                foreach (var item in pair.Value.NativeItems().Where(i => waiting.ContainsKey(i.CaseId)).ToArray())
                {
                    var record = waiting[item.CaseId];
                    // The timeout clock starts only once the ship map is ready, so loading time
                    // does not count against the 20 seconds.
                    if (!NativeShipMap.Ready) continue;
                    if (!waitingReadySince.ContainsKey(item.CaseId)) waitingReadySince[item.CaseId] = Time.unscaledTime;
                    // If the saved ship index maps to an object, only that object is considered.
                    // Otherwise every GrabbableObject in the scene is scanned.
                    var reserved = NativeShipMap.At(record.ShipIndex);
                    // A candidate must match definition name, item name and scrap value, and must
                    // be free and unclaimed. Non-reserved objects must also lie within 1.5 units
                    // of the saved position. For example, 1.2 units gives 1.44 < 2.25 and passes,
                    // while 1.6 gives 2.56 and fails. The nearest candidate wins.
                    var candidates = (reserved == null ? (IEnumerable<GrabbableObject>)UnityEngine.Object.FindObjectsOfType<GrabbableObject>() : new[] { reserved })
                        .Where(g => g != null && g.IsSpawned && !g.isHeld && !g.heldByPlayerOnServer && !g.itemUsedUp && !claimed.Contains(g.NetworkObjectId) &&
                            g.itemProperties.name == record.Definition && g.itemProperties.itemName == record.Kind && g.scrapValue == record.Scrap)
                        .Where(g => g == reserved || Vector3.SqrMagnitude(g.transform.position - record.WorldPosition) < 2.25f)
                        .OrderBy(g => Vector3.SqrMagnitude(g.transform.position - record.WorldPosition));
                    var match = candidates.FirstOrDefault();
                    if (match == null)
                    {
                        // After 20 seconds without a match, the item is removed from the loadout
                        // and cleared as flashlight, then lights and the client are resynced.
                        if (Time.unscaledTime - waitingReadySince[item.CaseId] >= 20f)
                        {
                            waiting.Remove(item.CaseId); waitingReadySince.Remove(item.CaseId); pair.Value.Items.Remove(item);
                            if (pair.Value.Flashlight == item) pair.Value.Flashlight = null;
                            MercenaryLights.Sync(pair.Key, pair.Value); Session.Instance.Reply(pair.Key);
                        }
                        continue;
                    }
                    NativeInventory.Ensure(player);
                    // With no empty hotbar slot, the item stays waiting for the next pass. The 20
                    // second limit applies only on the no-match path.
                    int empty = Array.FindIndex(player.ItemSlots, i => i == null); if (empty < 0) continue;
                    // The object is claimed and the item bound before anything is broadcast, so
                    // later passes in the same loop skip this object.
                    claimed.Add(match.NetworkObjectId); waiting.Remove(item.CaseId); waitingReadySince.Remove(item.CaseId); item.NativeId = match.NetworkObjectId; item.NativeSlot = empty;
                    match.heldByPlayerOnServer = true;
                    match.NetworkObject.ChangeOwnership(pair.Key);
                    // The object id is sent as invariant-culture text, so clients parse it the
                    // same way under any locale.
                    Session.Instance.Broadcast(new Packet { Op = "restorecarry", Client = pair.Key, Index = empty, Text = match.NetworkObjectId.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                    MercenaryLights.Sync(pair.Key, pair.Value); Session.Instance.Reply(pair.Key);
                }
            }
        }
        /// <summary>
        /// Only medallion progress is copied into the in-memory checkpoint, creating a record if
        /// needed. It reaches the file on the next Write, because Write starts from a clone of
        /// saved.
        /// </summary>
        internal static void PreserveMedallions(ulong client, Loadout state)
        {
            if (!loaded || failed || !identities.TryGetValue(client, out string identity)) return;
            var record = saved.Players.FirstOrDefault(s => s.Identity == identity);
            if (record == null) { record = new SavedMerc { Identity = identity }; saved.Players.Add(record); }
            record.Inventory.Medallions = UiDataJson.Read<MedallionProgress>(UiDataJson.Write(state.Medallions), "departing medallion progress");
        }
        public static void Write()
        {
            // Checkpoints are written only by a connected host while the ship is in its ship
            // phase.
            if (!Session.Host || !Session.Connected || StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase) return;
            // A checkpoint loaded for a different save file is never written into the current one.
            EnsureLoaded(); if (!loaded || failed || GameNetworkManager.Instance.currentSaveFileName != slot) return;
            MercHealth.HostTick();
            try
            {
                // vanilla maps a world object's network id to its index in the game's own ship
                // save.
                var vanilla = NativeShipMap.ReadSaveIndices(slot);
                // Working on a clone keeps records of players not present now. If anything throws,
                // saved is left unchanged.
                var data = UiDataJson.Read<MercSaveData>(UiDataJson.Write(saved), "checkpoint clone");
                foreach (var pair in Session.Instance.Players)
                {
                    var player = Session.FindPlayer(pair.Key); if (player == null) continue;
                    string identity = identities.TryGetValue(pair.Key, out string already) ? already : Identity(player);
                    var clean = UiDataJson.Read<Loadout>(UiDataJson.Write(pair.Value), "checkpoint inventory");
                    // Used-up items and exploded stun grenades do not count as carried.
                    var carried = NativeInventory.Carried(player).Where(c => c.Item1 != null && !c.Item1.itemUsedUp && !(c.Item1 is StunGrenadeItem grenade && grenade.hasExploded)).Select(c => c.Item1.NetworkObjectId).ToHashSet();
                    // A native item survives only if it is still waiting, or if it is carried and
                    // also present in the game's ship save. For example, a held item missing from
                    // vanilla is dropped.
                    clean.Items.RemoveAll(i => i.IsNative && !waiting.ContainsKey(i.CaseId) && (!carried.Contains(i.NativeId) || !vanilla.ContainsKey(i.NativeId)));
                    var current = clean.Flashlight;
                    if (current != null && !waiting.ContainsKey(current.CaseId) && (!carried.Contains(current.NativeId) || !vanilla.ContainsKey(current.NativeId))) clean.Flashlight = null;
                    var suit = PlayableCharacters.Suit(player.currentSuitID);
                    var s = new SavedMerc { Identity = identity, Character = suit?.Kind ?? -1, CharacterId = suit != null ? AddonContent.CharacterId(suit) : "", OutfitMode = OutfitMode.Enabled(player), OutfitSuit = OutfitMode.SuitName(player), Inventory = clean };
                    foreach (var item in clean.NativeItems())
                    {
                        // Reusing the pending record lets an item that was never matched survive
                        // repeated saves.
                        if (waiting.TryGetValue(item.CaseId, out SavedNativeItem pending)) { s.Native.Add(pending); continue; }
                        var native = NativeInventory.Resolve(item.NativeId); if (native == null || native.playerHeldBy != player) continue;
                        // Item data is stored only for items whose definition asks to save a
                        // variable; otherwise it is 0.
                        s.Native.Add(new SavedNativeItem { CaseId = item.CaseId, Definition = native.itemProperties.name, Kind = native.itemProperties.itemName, Scrap = native.scrapValue, ShipIndex = vanilla.TryGetValue(native.NetworkObjectId, out int mapped) ? mapped : -1, Data = native.itemProperties.saveItemVariable ? native.GetItemDataToSave() : 0, WorldPosition = native.transform.position });
                    }
                    // Any earlier record with the same identity is replaced rather than
                    // duplicated.
                    data.Players.RemoveAll(p => p.Identity == identity); data.Players.Add(s);
                }
                data.Ashley = AshleyCompanion.Snapshot();
                data.Storage = SharedStorage.Snapshot(vanilla);
                data.ShipCargo = Director.Instance.World.Loot.Where(l => l.InShip && !l.Preview).ToList();
                // saved is replaced only after the save call returns.
                ES3.Save(Key, UiDataJson.Write(data), slot); saved = data;
                Plugin.Log("Merc checkpoint written: inventories, magazines, upgrades and ship pickups.");
            }
            catch (Exception e) { Plugin.Log("Merc checkpoint write failed: " + e.Message); }
        }
        /// <summary>
        /// Updates only the in-memory checkpoint for a departing remote client, which needs an
        /// identity recorded by RestorePlayer. Native items and the flashlight are dropped, and
        /// client 0 is skipped.
        /// </summary>
        public static void RemoteLeft(ulong client)
        {
            if (!Session.Host || client == 0 || !Session.Instance.Players.TryGetValue(client, out Loadout state)) return;
            var player = StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(p => p != null && p.actualClientId == client);
            if (player == null || !identities.TryGetValue(client, out string identity)) return;
            var clean = UiDataJson.Read<Loadout>(UiDataJson.Write(state), "departing Merc snapshot");
            clean.Items.RemoveAll(i => i.IsNative); clean.Flashlight = null;
            var suit = PlayableCharacters.Suit(player.currentSuitID);
            var s = new SavedMerc { Identity = identity, Character = suit?.Kind ?? -1, CharacterId = suit != null ? AddonContent.CharacterId(suit) : "", OutfitMode = OutfitMode.Enabled(player), OutfitSuit = OutfitMode.SuitName(player), Inventory = clean };
            saved.Players.RemoveAll(p => p.Identity == identity); saved.Players.Add(s);
        }
        /// <summary>
        /// Also frees the claimed object id, so another item may bind it later.
        /// </summary>
        internal static void ForgetPending(CaseItem item) { waiting.Remove(item.CaseId); waitingReadySince.Remove(item.CaseId); claimed.Remove(item.NativeId); }
        internal static void Forget(ulong client) { identities.Remove(client); }
        /// <summary>
        /// If deleting the key fails, nothing in memory is cleared.
        /// </summary>
        public static void ResetSlot()
        {
            var network = GameNetworkManager.Instance;
            if (network == null || !network.isHostingGame || string.IsNullOrEmpty(network.currentSaveFileName)) return;
            try { if (ES3.KeyExists(Key, network.currentSaveFileName)) ES3.DeleteKey(Key, network.currentSaveFileName); }
            catch (Exception e) { Plugin.Log("Merc checkpoint reset failed: " + e.Message); return; }
            // In-memory state is cleared when the reset file is the loaded slot or when running as
            // host.
            if (slot == network.currentSaveFileName || Session.Host)
            {
                Clear(); Medallions.Clear(); AshleyCompanion.Clear();
                if (Session.Host)
                {
                    SharedStorage.Clear(); Session.Instance.ResetTransientCombatState();
                    Session.Instance.Broadcast(new Packet { Op = "storage", Storage = SharedStorage.Data });
                    Director.Instance.RestoreShipCargo(new List<LootFrame>()); Director.Instance.Sync();
                    foreach (ulong client in Session.Instance.Players.Keys.ToArray())
                    {
                        // Every connected player gets an empty loadout, resynced lights and a
                        // disarm packet.
                        var clean = new Loadout(); Session.Instance.Players[client] = clean;
                        MercenaryLights.Sync(client, clean);
                        Session.Instance.Deliver(client, new Packet { Op = "disarm" }); Session.Instance.Reply(client);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Runs after the game's own save, so Write reads the ship save indices of the same slot.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
    internal static class MercCheckpointSave { [HarmonyPostfix] private static void After() { MercSaves.Write(); } }
    [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
    internal static class MercCheckpointReset { [HarmonyPostfix] private static void After() { MercSaves.ResetSlot(); } }
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "LateUpdate")]
    internal static class MercStamina
    {
        /// <summary>
        /// Priority 800 captures the sprint meter before LateUpdate changes it. Priority 0 on the
        /// postfix runs it after other postfixes, so its adjusted value is the last one applied.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(800)]
        private static void Before(GameNetcodeStuff.PlayerControllerB __instance, out float __state) { __state = __instance.sprintMeter; }
        [HarmonyPostfix, HarmonyPriority(0)]
        private static void After(GameNetcodeStuff.PlayerControllerB __instance, float __state)
        {
            // Applies only to the local player while Leon-suited, controlled and alive.
            if (__instance != Controller.Player || !LeonSuit.IsLeon(__instance) || !__instance.isPlayerControlled || __instance.isPlayerDead) return;
            __instance.sprintMeter = ExplorationRules.Stamina(__state, __instance.sprintMeter, true);
            // Exhaustion clears as soon as the adjusted meter is above 0.2.
            if (__instance.sprintMeter > .2f) __instance.isExhausted = false;
        }
    }
}
