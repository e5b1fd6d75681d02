/*
 * Runs the mod's gameplay traffic between the host and its peers over two named Netcode messaging
 * channels. Tick attaches to a listening NetworkManager, registers the handlers, runs the hello
 * handshake and sends the local pose; on the host it also resolves queued melee swings, grenade
 * throws and reload timers. A client's Request is framed and sent to the host, and OnRequest
 * passes it to Process, which changes that client's Loadout in Players. The host answers with
 * Reply, Deliver or Broadcast, and each receiver runs Apply. On the host these paths call Process
 * and Apply directly without serializing. Oversized snapshots travel as numbered parts that
 * receivers reassemble, and Detach clears every per-session structure when the network changes.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using ResidentEvil.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace RE4Company;

/// <summary>
/// Has one live instance, published through Instance. The static Request, Host and Connected
/// helpers read it, so a Session must be constructed before they are used.
/// </summary>
public sealed class Session {
    /// <summary>
    /// Set by the constructor, so the most recently constructed Session is the one that the static
    /// helpers use.
    /// </summary>
    public static Session Instance;
    /// <summary>
    /// Reads the global NetworkManager rather than the attached one. Host-only branches can
    /// therefore still run in a frame where Tick has not yet attached the manager.
    /// </summary>
    public static bool Host { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost; } }
    /// <summary>
    /// Yields an empty sequence when no network is attached, so callers can enumerate it without a
    /// null check.
    /// </summary>
    internal IEnumerable<ulong> ApiPeers { get { return network?.ConnectedClientsIds ?? Array.Empty<ulong>(); } }
    /// <summary>
    /// True only while Tick keeps a listening manager attached. Request checks it before
    /// dereferencing Instance.network.
    /// </summary>
    public static bool Connected { get { return Instance != null && Instance.network != null; } }
    /// <summary>
    /// Both sides must register exactly these names. Peers registered under other names receive
    /// nothing on these channels.
    /// </summary>
    const string RequestChannel = "re4company.overhaul.request.v2", ReplyChannel = "re4company.overhaul.reply.v2";
    /// <summary>
    /// The manager whose handlers are currently registered, or null when there is none or it has
    /// stopped listening.
    /// </summary>
    NetworkManager network;
    /// <summary>
    /// Host-side grenade wind-ups, with at most one per client. An entry also blocks combat, equip
    /// and drop requests in Process until the throw finishes or is cancelled.
    /// </summary>
    readonly Dictionary<ulong, GrenadeAction> grenadeActions = new();
    /// <summary>
    /// The host's authoritative loadout per client id. Process creates an entry lazily from
    /// MercSaves.RestorePlayer on the client's first throttled request.
    /// </summary>
    public readonly Dictionary<ulong, Loadout> Players = new();
    /// <summary>
    /// Per-client deadlines. nextAction paces fire, knife, kick, reload and throws, nextMessage is
    /// the general 25 ms request gate, and reloading holds each reload's finish time; these three
    /// use Time.time. nextHello and nextLever use unscaled time.
    /// </summary>
    readonly Dictionary<ulong, float> nextAction = new(), nextMessage = new(), reloading = new(), nextHello = new(), nextLever = new();
    /// <summary>
    /// Start time of each sender's current one-second rate-limit window, used by AllowInbound.
    /// </summary>
    readonly Dictionary<ulong, float> inboundWindow = new();
    /// <summary>
    /// reloadWeapon is the weapon index being reloaded and always changes together with the
    /// reloading entry for the same client. inboundCount counts messages in the current window.
    /// </summary>
    readonly Dictionary<ulong, int> reloadWeapon = new(), inboundCount = new();
    /// <summary>
    /// Melee swings waiting for their hit moment. Tick resolves them once At has passed.
    /// </summary>
    readonly List<MeleeAction> melee = new();
    readonly SessionHandshake handshake = new();
    readonly Dictionary<ulong, float> nextPose = new();
    /// <summary>
    /// A pair is added on the first accepted shot of that weapon by that client, so the log line is
    /// written only once per pair.
    /// </summary>
    readonly HashSet<(ulong client, int weapon)> reportedShots = new();
    /// <summary>
    /// Client-side reassembly buffers, one for worldpart packets and one for replypart packets, so
    /// the two kinds of parts never mix.
    /// </summary>
    readonly WorldChunkBuffer worldChunks = new(), replyChunks = new();
    /// <summary>
    /// The Time.time before which no new local pose is sent. Detach resets it to 0 so the first
    /// pose after reattaching goes out at once.
    /// </summary>
    float poseAt;
    /// <summary>
    /// Found with a scene search on the first leverpose and then reused until Detach clears it.
    /// </summary>
    StartMatchLever cachedLever;
    /// <summary>
    /// A serialized payload above this size is either split into parts or dropped. Read rejects
    /// lengths above 62,000, so a frame sent at this size stays within what receivers accept.
    /// </summary>
    const int MaxWireBytes = 56_000;
    /// <summary>
    /// Each counter is incremented once per chunked snapshot and sent in the Client field of every
    /// part. Receivers can therefore tell the parts of different snapshots apart.
    /// </summary>
    ulong worldRevision, replyRevision;
    public Session() { Instance = this; }
    /// <summary>
    /// Polls for network changes, then does per-frame work. Everything after the attach check
    /// requires an attached network, and the melee and reload sections run only on the host.
    /// </summary>
    public void Tick() {
        var manager = NetworkManager.Singleton;
        // A manager that exists but has stopped listening counts as absent, so shutting down
        // detaches the session.
        if (manager != null && !manager.IsListening) manager = null;
        // Any switch of manager, including to or from null, tears down the old session state
        // before the new manager is adopted.
        if (manager != network) {
            Detach();
            network = manager;
            if (network != null) {
                Plugin.Log(network.IsHost ? "RE4 host network attached." : "RE4 client network attached.");
                // Handlers are registered on the new manager only. Detach has already unregistered
                // them from the old one.
                network.CustomMessagingManager.RegisterNamedMessageHandler(RequestChannel, OnRequest);
                network.CustomMessagingManager.RegisterNamedMessageHandler(ReplyChannel, OnReply);
                // Restarting the handshake makes the hello exchange run again on the new
                // connection.
                handshake.Reset();
            }
        }
        if (network == null) return;
        GameplaySettings.Tick(this);
        if (Controller.Instance != null && Controller.Player != null) {
            var manifest = ResidentEvil.API.GameApi.Manifest;
            // TryBegin decides when a hello is due and supplies a nonce. The nonce travels in
            // Index and the manifest in Text, and the host echoes the nonce back in helloack.
            if (handshake.TryBegin(Time.unscaledTime, manifest, out var nonce))
                Request("hello", nonce, default, manifest);
        }
        var player = Controller.Player;
        // Poses are sent at most every 0.15 s of game time and only when the local player has a
        // camera.
        if (player != null && player.gameplayCamera != null && Time.time >= poseAt) {
            poseAt = Time.time + 0.15f;
            var controller = Controller.Instance;
            // Flag bits: 1 means an armed Leon who is not in an overlay and not on a ladder, 2
            // means aiming, and 4 means climbing a ladder. An armed, aiming Leon on the ground
            // sends 3. The host masks the value to 7 and clears bit 1 while a grenade is selected.
            Request("pose", ((controller.Armed && LeonSuit.IsLeon(player) && !controller.InputOverlay && !player.isClimbingLadder) ? 1 : 0) | (controller.Aiming ? 2 : 0) | (player.isClimbingLadder ? 4 : 0), player.gameplayCamera.transform.forward);
        }
        if (Host) TickGrenadeActions();
        if (Host) MercHealth.HostTick();
        if (Host) {
            // Due actions are copied to an array first because the loop removes them from melee as
            // it goes.
            var due = melee.Where(a => Time.time >= a.At).ToArray();
            for (var d = 0; d < due.Length; d++) {
                var action = due[d];
                melee.Remove(action);
                var attacker = FindPlayer(action.Client);
                // A swing is dropped silently when the attacker is gone, dead or blocked. A
                // special-interact animation allows it only while NativeMelee is attached, which
                // matches the gate in Process.
                if (attacker == null || attacker.isPlayerDead || NativeInteractions.For(attacker).BlocksCombat || attacker.inSpecialInteractAnimation && NativeMelee.Attached(attacker) == null) continue;
                Players.TryGetValue(action.Client, out var state);
                // The knife is found by the case id recorded when the swing began. Kicks need no
                // knife.
                var knife = state == null ? null : state.Items.FirstOrDefault(i => i.CaseId == action.KnifeId && KnifeRules.Is(i));
                if (!action.Kick && !KnifeRules.Usable(knife)) continue;
                // If the active knife changed between the swing and its hit moment, the swing is
                // cancelled.
                if (!action.Kick && KnifeRules.Active(state)?.CaseId != action.KnifeId) continue;
                // Knife swings try a medallion ray of 2.2 units first, then a crate. Only when
                // neither hits does Director.Melee run. Kicks go straight to Director.Melee.
                var hitMedallion = !action.Kick && Medallions.Ray(action.Client, Controller.CombatOrigin(attacker), action.Direction, 2.2f);
                var hitContainer = !action.Kick && !hitMedallion && Director.Instance.CrateKnife(attacker, action.Direction);
                var hit = hitMedallion || hitContainer || Director.Instance.Melee(action.Client, attacker, action.Direction, action.Kick);
                // Only when SuccessfulHit reports true are broken knives removed and the updated
                // state sent back to the swinger.
                if (hit && !action.Kick && KnifeRules.SuccessfulHit(knife, hitContainer)) {
                    KnifeRules.RemoveBroken(state, knife);
                    Reply(action.Client);
                }
                else if (!hit) Reply(action.Client, action.Kick ? "Stagger an enemy, then approach and press Q" : "Knife missed");
            }
        }
        if (Host) {
            // Keys are copied because finished reloads are removed inside the loop.
            foreach (var client in reloading.Keys.ToArray()) if (Time.time >= reloading[client]) {
                if (Players.TryGetValue(client, out var state)) {
                    var holder = FindPlayer(client);
                    // The magazine is filled only if the holder is still alive. The timer is
                    // cleared either way.
                    if (holder != null && !holder.isPlayerDead) {
                        var weapon = reloadWeapon[client];
                        state.Reload(weapon);
                        // Tells every peer the new magazine count so the shooter's presentation
                        // matches the host.
                        Broadcast(new Packet { Op = "weaponammo", Client = client, Index = weapon, Loaded = state.Loaded[weapon] });
                    }
                }
                // Clearing both dictionaries together keeps reloading and reloadWeapon in step.
                // The Reply sends the refreshed loadout to the reloader.
                reloading.Remove(client); reloadWeapon.Remove(client); Reply(client);
            }
        }
    }
    /// <summary>
    /// Drops in-flight timers and queued actions but keeps every loadout in Players.
    /// </summary>
    internal void ResetTransientCombatState() { reloading.Clear(); reloadWeapon.Clear(); grenadeActions.Clear(); melee.Clear(); }
    /// <summary>
    /// Removes every per-client entry for a departing peer. The loadout is read before its Players
    /// entry is removed, so its medallions can be preserved and its pending native items forgotten.
    /// </summary>
    internal void ForgetPeer(ulong client) {
        Players.TryGetValue(client, out var state);
        if (state != null) MercSaves.PreserveMedallions(client, state);
        Players.Remove(client); nextAction.Remove(client); nextMessage.Remove(client);
        reloading.Remove(client); reloadWeapon.Remove(client); nextPose.Remove(client);
        nextHello.Remove(client); nextLever.Remove(client);
        inboundWindow.Remove(client); inboundCount.Remove(client);
        grenadeActions.Remove(client);
        melee.RemoveAll(a => a.Client == client);
        reportedShots.RemoveWhere(s => s.client == client);
        if (state != null) foreach (var item in state.NativeItems()) MercSaves.ForgetPending(item);
    }
    /// <summary>
    /// Tears the session down completely: unregisters both channels, resets every subsystem, and
    /// empties all per-client tables. It runs whenever Tick sees a manager change, and from
    /// Dispose.
    /// </summary>
    void Detach() {
        AddonBridge.ClearConnection();
        NativeFlinch.Clear();
        // Unregistering needs the old manager reference, so this step must come before network is
        // set to null.
        if (network != null) {
            network.CustomMessagingManager?.UnregisterNamedMessageHandler(RequestChannel);
            network.CustomMessagingManager?.UnregisterNamedMessageHandler(ReplyChannel);
        }
        network = null;
        handshake.Reset();
        cachedLever = null;
        AshleyCompanion.Clear();
        worldChunks.Clear();
        // Both revision counters restart at 0, together with the buffers that track them.
        worldRevision = 0;
        replyChunks.Clear();
        replyRevision = 0;
        Medallions.Clear();
        MercTraversal.Clear();
        MineVisuals.Clear();
        ArsenalCombat.ClearMines();
        FlashlightCoilRange.Clear();
        MercenaryLights.Clear();
        FlashlightEquipment.Clear();
        InteractionSelection.Clear();
        SharedStorage.Clear();
        GameplaySettings.Clear();
        NativeEnemyDrops.Clear();
        NativeGrabRecovery.Clear();
        CompanyScrapHandoff.Clear();
        grenadeActions.Clear();
        Players.Clear(); nextAction.Clear(); nextMessage.Clear(); nextHello.Clear(); nextLever.Clear(); inboundWindow.Clear(); inboundCount.Clear(); reloading.Clear(); reloadWeapon.Clear(); reportedShots.Clear(); nextPose.Clear(); Presentation.Clear(); MaskedBreakFree.Clear();
        MercSuitBodies.Clear();
        OutfitMode.Clear();
        CursorGuard.Clear();
        DamageScale.Clear();
        PresentationFeedback.Clear();
        LeonVoice.Clear();
        CharacterGrunts.Clear();
        CentipedeRecovery.Clear(); CaseKeys.Clear(); MerchantWorld.Clear(); ShipMusic.Dispose(); MenuCamera.Clear();
        QuickSlots.Clear();
        MercSaves.Clear();
        PickupReveal.Clear();
        NativeShipMap.Clear();
        StorageFurniture.Clear();
        NativeHudMask.Clear();
        Director.Instance?.Clear();
        Controller.Instance?.ResetSession();
        NativeMenus.Instance?.ResetSession();
        Plugin.ClearReportedErrors();
        melee.Clear(); poseAt = 0;
    }
    /// <summary>
    /// Returns the first controlled player script with this client id, or null when StartOfRound or
    /// its list is missing or nothing matches. Callers treat null as the player being gone.
    /// </summary>
    public static PlayerControllerB FindPlayer(ulong client) => StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(p => p != null && p.actualClientId == client && p.isPlayerControlled);
    /// <summary>
    /// The local entry point for every action. On the host the packet goes straight to Process
    /// under the local client id, without serializing; a client sends it to id 0, the server.
    /// </summary>
    public static void Request(string op, int index = 0, Vector3 point = default, string text = "") {
        if (!Connected) {
            // Without a connection the request is dropped and the player is told to host a lobby.
            Controller.Instance?.Toast("Host a lobby with RE4 Gameplay installed to start.");
            return;
        }
        var packet = new Packet { Op = op, Index = index, Point = point, Text = text };
        if (Host) Instance.Process(Instance.network.LocalClientId, packet);
        else Instance.Send(RequestChannel, 0, packet);
    }
    /// <summary>
    /// Frames an already-built payload as an int length followed by the bytes. The writer gets 8
    /// spare bytes for the prefix. The host skips targets that are neither itself nor a connected
    /// client, and the fragmented delivery mode lets Netcode split large frames.
    /// </summary>
    void SendRaw(string channel, ulong target, byte[] payload) {
        if (network == null) return;
        if (Host && target != network.LocalClientId && !network.ConnectedClientsIds.Contains(target)) return;
        using var data = new FastBufferWriter(payload.Length + 8, Allocator.Temp, -1);
        int length = payload.Length;
        data.WriteValueSafe(in length);
        data.WriteBytesSafe(payload);
        network.CustomMessagingManager.SendNamedMessage(channel, target, data, NetworkDelivery.ReliableFragmentedSequenced);
    }
    /// <summary>
    /// Serializes the packet to UTF-8 JSON unless Broadcast passes pre-built bytes. Payloads up to
    /// MaxWireBytes go out directly.
    /// </summary>
    void Send(string channel, ulong target, Packet packet, byte[] prebuilt = null) {
        if (network == null) return;
        if (Host && target != network.LocalClientId && !network.ConnectedClientsIds.Contains(target)) return;
        var payload = prebuilt ?? Encoding.UTF8.GetBytes(UiDataJson.Write(packet));
        if (payload.Length > MaxWireBytes) {
            // Only host replies carrying world, state, heal, reload, storage or mines may be
            // split. Any other oversized packet is logged and dropped.
            if (Host && channel == ReplyChannel && packet.Op is "world" or "state" or "heal"
                    or "reload" or "storage" or "mines") {
                var wire = SnapshotWire.Encode(payload);
                var world = packet.Op == "world";
                // This is ceiling division. If ChunkSize were 1000, a 2500-character wire would
                // give (2500+999)/1000 = 3 parts, and the last part would hold 500 characters.
                var chunks = (wire.Length + WorldChunkBuffer.ChunkSize - 1)
                    / WorldChunkBuffer.ChunkSize;
                // An over-limit snapshot is not sent at all, so receivers never get a partial set.
                if (chunks > WorldChunkBuffer.MaximumChunks) {
                    Plugin.Log("RE4 snapshot exceeds the transport safety limit");
                    return;
                }
                // World snapshots and other replies keep separate revision counters, matching the
                // separate buffers on the receiving side.
                var revision = world ? ++worldRevision : ++replyRevision;
                var op = world ? "worldpart" : "replypart";
                // Each part goes back through Send as a worldpart or replypart packet. It carries
                // the revision in Client, the part index in Index, the total count in Amount and a
                // substring of the wire in Text.
                for (var i = 0; i < chunks; i++)
                    Send(channel, target, new Packet {
                        Op = op, Client = revision, Index = i, Amount = chunks,
                        Text = wire.Substring(i * WorldChunkBuffer.ChunkSize,
                            Math.Min(WorldChunkBuffer.ChunkSize, wire.Length - i * WorldChunkBuffer.ChunkSize))
                    });
                return;
            }
            Plugin.Log($"Dropped oversized RE4 packet ({payload.Length} bytes, op={packet.Op})");
            return;
        }
        SendRaw(channel, target, payload);
    }
    /// <summary>
    /// Unframes and parses one packet. It throws when more than 64,000 bytes remain, when the
    /// length is not between 1 and 62,000, or when that many bytes cannot be read. A null Op or
    /// Text becomes empty, so later comparisons and Length calls work.
    /// </summary>
    static Packet Read(FastBufferReader reader) {
        if (reader.Length - reader.Position > 64_000) throw new InvalidOperationException("Oversized packet");
        reader.ReadValueSafe(out int length);
        if (length <= 0 || length > 62_000 || !reader.TryBeginRead(length)) throw new InvalidOperationException("Invalid packet length");
        var bytes = new byte[length];
        reader.ReadBytes(ref bytes, length);
        var packet = UiDataJson.Read<Packet>(Encoding.UTF8.GetString(bytes), "network packet");
        packet.Op ??= ""; packet.Text ??= "";
        return packet;
    }
    /// <summary>
    /// Per-sender fixed window: the first message after a window lapses starts a new one-second
    /// window with a count of 1. For example, if 80 messages arrive within 0.6 s, the 81st is
    /// refused, and a message 1.0 s after the window started opens a fresh window.
    /// </summary>
    bool AllowInbound(ulong sender) {
        var now = Time.unscaledTime;
        if (!inboundWindow.TryGetValue(sender, out var start) || now - start >= 1f) { inboundWindow[sender] = now; inboundCount[sender] = 1; return true; }
        return ++inboundCount[sender] <= 80;
    }
    void OnRequest(ulong sender, FastBufferReader reader) {
        // Only the host processes requests, and the rate limit runs before any parsing.
        if (!Host || !AllowInbound(sender)) return;
        // Errors from parsing or processing are logged here and not rethrown, so one malformed
        // request does not stop the handler.
        try { Process(sender, Read(reader)); }
        catch (Exception error) { Plugin.Log("Rejected malformed RE4 request: " + error.Message); }
    }
    void OnReply(ulong sender, FastBufferReader reader) {
        // Replies are accepted only when they come from the server's client id.
        if (sender != NetworkManager.ServerClientId) return;
        try { Apply(Read(reader)); } catch (Exception error) { Plugin.Error(error); }
    }
    /// <summary>
    /// Sends the client its full loadout. The op is heal when heal is positive, otherwise reload
    /// when reload is positive, otherwise state. It does nothing for a client without a Players
    /// entry.
    /// </summary>
    public void Reply(ulong client, string text = "", int heal = 0, float reload = 0) {
        if (!Players.TryGetValue(client, out var state)) return;
        KnifeRules.EnsureStarter(state);
        // The text "state" is sent as empty. Reload seconds travel as milliseconds in Index: 2.35
        // becomes 2350, and Apply divides by 1000 again.
        var packet = new Packet { Op = heal > 0 ? "heal" : reload > 0 ? "reload" : "state", State = state, Text = text == "state" ? "" : text, Amount = heal, Index = (int)(reload * 1000) };
        Deliver(client, packet);
        AddonBridge.Updated(client);
    }
    /// <summary>
    /// Sends to one client, or applies directly when the target is the local client.
    /// </summary>
    public void Deliver(ulong client, Packet packet) {
        if (network == null) return;
        // A peer not yet ready for add-ons is not sent packets that name an add-on weapon. The
        // index is in Amount for pose and in Index for shot, anim and weaponammo. The peer also
        // misses leonsuit packets with an index of 9 or more.
        if (!AddonBridge.PeerReady(client) &&
            (packet.Op == "pose" && packet.Amount >= WeaponSpec.BuiltinCount ||
             packet.Op is "shot" or "anim" or "weaponammo" && packet.Index >= WeaponSpec.BuiltinCount ||
             packet.Op == "leonsuit" && packet.Index >= 9)) return;
        if (client == network.LocalClientId) Apply(packet);
        else Send(ReplyChannel, client, packet);
    }
    /// <summary>
    /// Host-only fan-out to every connected client. The same add-on readiness filter is applied to
    /// each peer separately.
    /// </summary>
    public void Broadcast(Packet packet) {
        if (!Host || network == null) return;
        byte[] raw = null;
        foreach (var client in network.ConnectedClientsIds) {
            if (!AddonBridge.PeerReady(client) &&
                (packet.Op == "pose" && packet.Amount >= WeaponSpec.BuiltinCount ||
                 packet.Op is "shot" or "anim" or "weaponammo" && packet.Index >= WeaponSpec.BuiltinCount ||
                 packet.Op == "leonsuit" && packet.Index >= 9)) continue;
            if (client == network.LocalClientId) Apply(packet);
            else {
                // The JSON is built at most once, on the first remote peer, and the same bytes are
                // reused for every later peer.
                raw ??= Encoding.UTF8.GetBytes(UiDataJson.Write(packet));
                Send(ReplyChannel, client, packet, raw);
            }
        }
    }
    /// <summary>
    /// Receiver-side dispatcher. Ashley, chunk, world, mines, settings, medallion and storage ops
    /// are handled before the Controller is required. Every later op needs Controller.Instance and
    /// is ignored without it.
    /// </summary>
    void Apply(Packet p) {
        if (p.Op == "ashleygamevoice") { AshleyCompanion.GameplayVoice(p.Text, p.Index); return; }
        if (p.Op == "ashleyturret") { AshleyCompanion.AcceptTurret(p.Client, p.Index == 1); return; }
        if (p.Op == "ashley") { AshleyCompanion.Accept(p.Text); return; }
        if (p.Op == "ashleycue") { AshleyCompanion.CarryVoice(p.Index); return; }
        if (p.Op == "ashleyvoice") { AshleyCompanion.Voice(p.Client, p.Index); return; }
        if (p.Op == "ashleyhurt") { AshleyCompanion.HurtVoice(p.Index == 1, p.Amount); return; }
        // The host never reassembles world parts. Accept returns the joined wire only when the
        // last missing part arrives, and only a decoded world packet with a World payload is
        // applied.
        if (p.Op == "worldpart") {
            if (!Host) {
                var wire = worldChunks.Accept(p.Client, p.Index, p.Amount, p.Text, Time.unscaledTime);
                if (wire != null) {
                    var world = UiDataJson.Read<Packet>(SnapshotWire.Decode(wire), "world snapshot");
                    if (world.Op == "world" && world.World != null) Apply(world);
                }
            }
            return;
        }
        // After decoding, only state, heal, reload, storage and mines replies are applied.
        // Anything else in a chunked reply is dropped.
        if (p.Op == "replypart") {
            if (Host) return;
            var wire = replyChunks.Accept(p.Client, p.Index, p.Amount, p.Text, Time.unscaledTime);
            if (wire == null) return;
            var reply = UiDataJson.Read<Packet>(SnapshotWire.Decode(wire), "reply snapshot");
            // Nulls are defaulted as in Read, because this packet skipped Read.
            reply.Op ??= ""; reply.Text ??= "";
            if (reply.Op is "state" or "heal" or "reload" or "storage" or "mines")
                Apply(reply);
            return;
        }
        if (p.Op == "addoncompat") { AddonBridge.AcceptCompatibility(p.Index == 1); return; }
        if (p.Op == "addonreply") { AddonBridge.AcceptReply(p.Text); return; }
        if (p.Op == "world" && p.World != null) {
            // A complete world packet makes any half-received chunked world obsolete.
            worldChunks.DiscardPending();
            if (Director.Instance != null) {
                Director.Instance.Accept(p.World);
                // The handshake counts the world as received only when a Director existed to
                // accept it.
                handshake.WorldReceived();
            }
            return;
        }
        if (p.Op == "mines") { MineVisuals.Accept(p.Mines); return; }
        if (p.Op == "settings") { if (p.Settings != null) GameplaySettings.Accept(p.Settings); return; }
        if (p.Op == "medallionreward") { NativeMenus.MedallionReward(p.Text); return; }
        if (p.Op == "storage") { if (p.Storage != null) SharedStorage.Accept(p.Storage); return; }
        var controller = Controller.Instance;
        if (controller == null) return;
        // The acknowledgement carries the nonce that the client sent in its hello.
        if (p.Op == "helloack") { handshake.Acknowledge(p.Index); return; }
        // A direct full reply makes any pending chunked reply obsolete.
        if (p.Op is "state" or "heal" or "reload" or "storage") replyChunks.DiscardPending();
        if (p.State != null) {
            // Locked non-native flashlights are stripped from every received state. The host does
            // the same in Process.
            p.State.Items.RemoveAll(i => !i.IsNative && i.Kind == "Flashlight" && i.Locked);
            // After the flashlight strip the weapon slots are normalized. The state is then
            // adopted, and StateRevision is bumped so readers can detect the change.
            p.State.EnsureWeaponSlots();
            controller.State = p.State;
            controller.StateRevision++;
            handshake.StateReceived();
            Presentation.Grenade(Controller.Player?.actualClientId ?? 0, controller.State.Grenade);
            // Selecting a grenade, or losing the current weapon, forces the local player out of
            // armed and aiming.
            if (controller.State.Grenade.Length > 0) controller.Armed = false;
            if (!controller.State.Owns(controller.State.Weapon)) { controller.Armed = false; controller.Aiming = false; }
        }
        // On clients the add-on bridge is told about the new state here; on the host, Reply
        // already does that.
        if (p.State != null && !Host && Controller.Player is PlayerControllerB updatedPeer)
            AddonBridge.Updated(updatedPeer.actualClientId);
        // These ops carry data rather than a message in Text, so their Text is never shown as a
        // toast.
        if (p.Op != "flashequipment" && p.Op != "anim" && p.Op != "pose" && p.Op != "mixed" && p.Op != "treasuremixed" && p.Op != "grenadeselect" && p.Op != "maskedrelease" && p.Op != "nativeflinch" && p.Op != "trail" && p.Op != "beamfx" && p.Op != "restorecarry" && !string.IsNullOrEmpty(p.Text)) controller.Toast(p.Text);
        if (p.Op == "discover") PickupReveal.Enqueue(p.Text, p.Amount, p.Client, p.Index == 1);
        // Health is capped at MaximumHealth; for example, 60 health plus 50 with a maximum of 100
        // gives 100. The new value is then reported through DamagePlayerServerRpc with zero
        // damage.
        if (p.Op == "heal" && Controller.Player != null && !Controller.Player.isPlayerDead) {
            var healed = Controller.Player;
            healed.health = Mathf.Min(controller.State.MaximumHealth, healed.health + p.Amount);
            healed.MakeCriticallyInjured(false);
            HUDManager.Instance?.UpdateHealthUI(healed.health, false);
            healed.DamagePlayerServerRpc(0, healed.health);
            ItemAudio.Play(6, false);
        }
        if (p.Op == "maskedrelease") MaskedBreakFree.Release(p.Client, p.Text);
        // The reload timer comes from Index in milliseconds. The weapon's add-on reload sound is
        // tried first, and the built-in wave plays only if no add-on sound played.
        if (p.Op == "reload" && Controller.Player != null && !Controller.Player.isPlayerDead && controller.State.Weapon >= 0 && controller.State.Weapon < WeaponSpec.All.Length) {
            controller.ReloadUntil = Time.time + p.Index / 1000f;
            var reloaded = WeaponSpec.All[controller.State.Weapon];
            if (!AddonContent.Sound(controller.State.Weapon, WeaponSound.Reload, Controller.Player.transform.position, true))
                Assets.Play(reloaded.MotionBank, reloaded.ReloadWave, Controller.Player.transform.position, .7f, true);
        }
        // Every receiver updates the presentation. Only the owning client changes its own state,
        // and a non-empty grenade also disarms it.
        if (p.Op == "grenadeselect") {
            Presentation.Grenade(p.Client, p.Text);
            if (p.Client == Controller.Player?.actualClientId) {
                controller.State.Grenade = p.Text; controller.StateRevision++;
                if (p.Text.Length > 0) { controller.ManualUnequipped = false; controller.Armed = false; controller.Aiming = false; }
            }
        }
        if (p.Op == "flashequipment")
            MercenaryLights.Receive(p.Client, p.Text.Length == 0 ? null : UiDataJson.Read<CaseItem>(p.Text, "flashlight equipment"), p.Index == 1);
        // Index carries the pose flags, Amount the weapon index, Loaded the magazine count and
        // Text the selected grenade kind.
        if (p.Op == "pose") { Presentation.Grenade(p.Client, p.Text); Presentation.Set(p.Client, p.Index, p.Amount, p.Point); Presentation.Ammo(p.Client, p.Amount, p.Loaded); }
        if (p.Op == "leonsuit") {
            var body = FindPlayer(p.Client);
            // The suit is switched only for a valid character index whose SuitId is not negative.
            if (body != null && p.Index >= 0 && p.Index < PlayableCharacters.All.Length && PlayableCharacters.All[p.Index].SuitId >= 0) {
                UnlockableSuit.SwitchSuitForPlayer(body, PlayableCharacters.All[p.Index].SuitId, false);
                NativeInventory.Ensure(body);
            }
        }
        // Amount is a suit id to switch to, or -1 for none. The change is detected before the
        // switch, so a new suit or a flipped mode both count as changed. Only unlockables of type
        // 0 are switched.
        if (p.Op == "outfitmode") {
            var body = FindPlayer(p.Client);
            bool changed = OutfitMode.Enabled(p.Client) != (p.Index == 1);
            if (body != null && p.Amount >= 0 && body.currentSuitID != p.Amount) changed = true;
            if (body != null && p.Amount >= 0) {
                var suits = StartOfRound.Instance?.unlockablesList?.unlockables;
                if (suits != null && p.Amount < suits.Count && suits[p.Amount].unlockableType == 0)
                    UnlockableSuit.SwitchSuitForPlayer(body, p.Amount, false);
            }
            OutfitMode.Set(p.Client, p.Index == 1 && (body == null || OutfitMode.CanUseSuit(body.currentSuitID)));
            if (body != null && LeonSuit.IsLeon(body)) NativeInventory.Ensure(body);
            // Camera, menu and arming are reset only for the local player, and only when something
            // actually changed.
            if (body != null && body == Controller.Player && changed) {
                if (Controller.Instance.MenuOpen) Controller.Instance.FinishMenuClose();
                Controller.Instance.Aiming = false;
                OriginalCamera.Reset();
                if (p.Index == 1) Controller.Instance.Armed = Controller.Instance.State.Owns(Controller.Instance.State.Weapon);
                else if (!LeonSuit.IsLeon(body)) Controller.Instance.Armed = false;
                Controller.Instance.Toast(p.Index == 1 ? "RE4 mode — current outfit" : "Current-outfit RE4 mode disabled");
            }
        }
        if (p.Op == "consumekey") CaseKeys.Consume(p.Index, p.Client);
        // Text holds the carried item's network object id in decimal, and Index holds its slot.
        if (p.Op == "restorecarry" && ulong.TryParse(p.Text, out var networkId)) NativeInventory.QueueRestore(p.Client, p.Index, networkId);
        // Amount 1 marks an equip as opposed to a drop. Only then does the local player mark the
        // held object as equipped.
        if (p.Op == "nativeslot") {
            NativeInventory.Select(p.Client, p.Index);
            if (p.Client == Controller.Player?.actualClientId && p.Amount == 1) {
                Controller.Instance.ManualUnequipped = false;
                var held = Controller.Player?.currentlyHeldObjectServer;
                if (held != null) NativeInventory.MarkEquipped(held.NetworkObjectId);
            }
        }
        if (p.Op == "nativedrop") NativeInventory.Drop(p.Client);
        if (p.Op == "dropresult") NativeMenus.Instance?.DropResult(p.Text);
        if (p.Op == "disarm") { controller.Armed = false; controller.Aiming = false; }
        if (p.Op == "mixed") NativeMenus.Instance?.Combined(p.Text);
        if (p.Op == "treasuremixed") NativeMenus.Instance?.TreasureCombined(p.Text);
        if (p.Op == "moveok") NativeMenus.Instance?.PlacementResult(p.Index == 1);
        if (p.Op == "actionvoice") CharacterGrunts.Play(p.Client, p.Index);
        if (p.Op == "arm") { controller.ManualUnequipped = false; controller.Armed = true; controller.Aiming = false; }
        if (p.Op == "stow") {
            controller.ManualUnequipped = true;
            controller.Armed = false;
            controller.Aiming = false;
        }
        if (p.Op == "storagelock") SharedStorage.Reserve(p.Client, p.Index == 1);
        if (p.Op == "storagedeposit") NativeInventory.Drop(p.Client);
        if (p.Op == "storageequip") SharedStorage.RequestEquip(p.Client);
        if (p.Op == "pocketpickup" || p.Op == "nativepicked") StatusHud.PickupFailure("");
        if (p.Op == "nativepicked" && Controller.Player?.currentlyHeldObjectServer != null)
            NativeHandoff.Picked();
        if (p.Op == "pickupfailed") {
            StatusHud.PickupFailure(p.Text);
            UiAudio.Play("error");
        }
        // Picking something up while unarmed records a manual unequip.
        if (p.Op == "pocketpickup" && !controller.Armed) controller.ManualUnequipped = true;
        if (p.Op == "pickupfx") ItemAudio.Play(p.Index, true);
        // Index 0 plays the error sound, 2 the combine sound, and any other value the success
        // sound.
        if (p.Op == "uisound") UiAudio.Play(p.Index == 0 ? "error" : p.Index == 2 ? "combine" : "success");
        if (p.Op == "merchantvoice") MerchantWorld.Speak(p.Index);
        if (p.Op == "merchantstream") MerchantDialogue.Stream(p.Index);
        if (p.Op == "voice") LeonVoice.Play(p.Client, p.Index);
        if (p.Op == "weaponammo") Presentation.Ammo(p.Client, p.Index, p.Loaded);
        if (p.Op == "anim") {
            // The knife index is clamped into KnifeRules.All, so an out-of-range value falls back
            // to the first or last knife.
            if (p.Text == "knife") Presentation.Get(p.Client).KnifeKind = KnifeRules.All[Math.Clamp(p.Index, 0, KnifeRules.All.Length - 1)].Name;
            // The kick impulse is felt only by the kicker. With no local player ulong.MaxValue is
            // compared, which matches no client.
            if (p.Text == "kick" && p.Client == (Controller.Player?.actualClientId ?? ulong.MaxValue))
                PresentationFeedback.Impulse(.6f);
            if (p.Text == "reload") {
                var reloader = Presentation.Get(p.Client);
                Presentation.Weapon(reloader, p.Index); reloader.Loaded = p.Loaded; reloader.ReloadWasEmpty = p.Loaded == 0;
            }
            // Amount is the animation length in milliseconds; 850 becomes 0.85 s.
            Presentation.Act(p.Client, p.Text, p.Amount / 1000f);
        }
        if (p.Op == "shot") {
            // The weapon index is clamped only to pick the sound. Shots by the local client play
            // at full volume and add recoil; other shots play at 0.85.
            var actor = Presentation.Get(p.Client); Presentation.Weapon(actor, p.Index); actor.Loaded = p.Loaded; Presentation.Act(p.Client, "shot", .2f);
            bool local = network != null && p.Client == network.LocalClientId;
            var weapon = WeaponSpec.All[Mathf.Clamp(p.Index, 0, WeaponSpec.All.Length - 1)];
            if (!AddonContent.Sound(p.Index, WeaponSound.Shot, p.Point, local))
                Assets.Play(weapon.Sound, weapon.ShotSound, p.Point, local ? 1 : .85f, local);
            if (network != null && p.Client == network.LocalClientId) controller.Recoil = 1;
        }
        // Text holds the direction as a JSON Vector3, and Amount 1 is passed on as the trail's
        // flag.
        if (p.Op == "trail") WeaponEffects.Trail(p.Point, UiDataJson.Read<Vector3>(p.Text, "projectile direction"), p.Amount == 1);
        if (p.Op == "flashfx") WeaponEffects.Flash(p.Point);
        if (p.Op == "blastfx") WeaponEffects.Explosion(p.Point);
        if (p.Op == "beamfx") WeaponEffects.Beam(p.Point, UiDataJson.Read<Vector3>(p.Text, "energy direction"));
        if (p.Op == "hit") { controller.HitUntil = Time.time + .18f; PresentationFeedback.Impulse(.3f); }
        // For these ops Client holds a spawned network object id, not a player id.
        if (p.Op == "nativeknifeobject" && network != null && network.SpawnManager.SpawnedObjects.TryGetValue(p.Client, out var knifeObject))
            NativeKnifeObjects.Apply(knifeObject, p.Point);
        // The enemy is looked up by network object id. For nativehit, Amount is the damage; for
        // nativestun it is the stun length in milliseconds. Dead enemies are ignored.
        if ((p.Op == "nativehit" || p.Op == "nativestun" || p.Op == "nativeflinch") && network != null && network.SpawnManager.SpawnedObjects.TryGetValue(p.Client, out var enemyObject)) {
            var enemy = enemyObject.GetComponent<EnemyAI>();
            if (enemy != null && !enemy.isEnemyDead) {
                if (p.Op == "nativeflinch") NativeFlinch.Receive(enemy, p);
                else if (p.Op == "nativehit") enemy.HitEnemyOnLocalClient(p.Amount, p.Point, Controller.Player, true);
                else { enemy.SetEnemyStunned(true, p.Amount / 1000f, Controller.Player); Director.Instance.ReceiveNativeStagger(enemy, p.Amount / 1000f); }
            }
        }
    }
    /// <summary>
    /// One host-side throw: which item and kind, when the wind-up began (At), whether the grenade
    /// has left the hand (Released), and whether more of the kind remained at the start (Spare).
    /// </summary>
    sealed class GrenadeAction {
        public string CaseId = "", Kind = "";
        public Vector3 Direction;
        public float At;
        public bool Released, Spare;
    }
    /// <summary>
    /// A swing waiting for its hit moment At, with the knife's case id recorded at swing time. The
    /// id is empty for kicks.
    /// </summary>
    sealed class MeleeAction { public ulong Client; public Vector3 Direction; public bool Kick; public float At; public string KnifeId = ""; }
    /// <summary>
    /// A player may throw only while alive, off ladders, out of the terminal, unblocked and not
    /// restrained (Held below 0). The round must also be outside the ship phase, with the ship not
    /// leaving.
    /// </summary>
    static bool CanThrowGrenade(PlayerControllerB p) =>
        !p.isPlayerDead && !p.isClimbingLadder && !p.inTerminalMenu &&
        !NativeInteractions.For(p).BlocksCombat && !NativeInteractions.For(p).BlocksActions &&
        MercRestraints.Held(p.actualClientId) < 0f && StartOfRound.Instance != null &&
        !StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.shipIsLeaving;
    /// <summary>
    /// Changes the host's selection and tells every peer. An empty kind clears the selection.
    /// </summary>
    void SetGrenade(ulong client, Loadout state, string kind) {
        state.Grenade = kind;
        Broadcast(new Packet { Op = "grenadeselect", Client = client, Text = kind });
    }
    /// <summary>
    /// Starts an authoritative wind-up, ignoring a second one for the same client. With spares left
    /// it plays grenade for 1000 ms and locks actions for 1 s; for the last grenade it plays
    /// grenadelast for 500 ms and locks for 0.5 s.
    /// </summary>
    void BeginGrenade(ulong client, Loadout state, CaseItem item, Vector3 direction) {
        if (grenadeActions.ContainsKey(client)) return;
        var spare = state.Count(item.Kind) > 1;
        Presentation.Get(client).Direction = direction;
        grenadeActions[client] = new GrenadeAction { CaseId = item.CaseId, Kind = item.Kind, Direction = direction, At = Time.time, Spare = spare };
        nextAction[client] = Time.time + (spare ? 1f : .5f);
        Broadcast(new Packet { Op = "anim", Client = client, Text = spare ? "grenade" : "grenadelast", Amount = spare ? 1000 : 500 });
    }
    /// <summary>
    /// Advances each wind-up on a 30-per-second frame clock; 0.4 s elapsed is 12 frames. The throw
    /// is cancelled and a cancel animation broadcast if the thrower or loadout is gone, is not
    /// Leon, or may no longer throw.
    /// </summary>
    void TickGrenadeActions() {
        foreach (var entry in grenadeActions.ToArray()) {
            var action = entry.Value;
            var thrower = FindPlayer(entry.Key);
            Players.TryGetValue(entry.Key, out var state);
            if (thrower == null || state == null || !LeonSuit.IsLeon(thrower) || !CanThrowGrenade(thrower)) {
                grenadeActions.Remove(entry.Key);
                Broadcast(new Packet { Op = "anim", Client = entry.Key, Text = "cancel", Amount = 0 });
                continue;
            }
            var frames = (Time.time - action.At) * 30f;
            // At the release frame the grenade is thrown once. If the item has vanished or the
            // throw fails, the action is cancelled instead.
            if (!action.Released && frames >= OriginalGrenadeRules.ReleaseFrame) {
                var item = state.Items.FirstOrDefault(i => i.CaseId == action.CaseId && !i.IsNative && i.Kind == action.Kind && i.Count > 0);
                // The host's own player aims with its live camera. Other throwers use the
                // direction stored in their presentation, which BeginGrenade sets.
                var aim = thrower == Controller.Player ? thrower.gameplayCamera.transform.forward : Presentation.Get(entry.Key).Direction;
                if (item == null || !Director.Instance.ThrowGrenade(thrower, action.Kind, aim)) {
                    grenadeActions.Remove(entry.Key);
                    Broadcast(new Packet { Op = "anim", Client = entry.Key, Text = "cancel", Amount = 0 });
                    continue;
                }
                action.Released = true;
                // Decrementing before the comparison means that spending the last grenade of a
                // stack removes the item.
                if (--item.Count == 0) state.Items.Remove(item);
                Reply(entry.Key);
            }
            // The end frame depends on whether spares remained. After it, the selection is cleared
            // if no grenades of the kind are left.
            if (frames >= (action.Spare ? OriginalGrenadeRules.RepeatEndFrame : OriginalGrenadeRules.LastEndFrame)) {
                grenadeActions.Remove(entry.Key);
                if (state.Count(action.Kind) == 0) SetGrenade(entry.Key, state, "");
                Reply(entry.Key);
            }
        }
        // Clears stale selections: a selected kind with none left, or a holder who is missing or
        // no longer Leon. Clients in a wind-up are left alone.
        foreach (var peer in Players) {
            if (peer.Value.Grenade.Length == 0 || grenadeActions.ContainsKey(peer.Key)) continue;
            if (peer.Value.Count(peer.Value.Grenade) != 0) {
                var holder = FindPlayer(peer.Key);
                if (holder is not null && LeonSuit.IsLeon(holder)) continue;
            }
            SetGrenade(peer.Key, peer.Value, "");
        }
    }
    /// <summary>
    /// Host-authoritative request handler. Ashley, lever, pose, merchant, treasure, crate, hurt,
    /// voice, escape and case-key ops return before the general throttle and before a loadout is
    /// created. Then come hello, a blocking gate, inventory ops, merchant trades, reload and
    /// finally fire, knife and kick.
    /// </summary>
    void Process(ulong client, Packet request) {
        var player = FindPlayer(client);
        // Requests from a client with no controlled player are ignored.
        if (player == null) return;
        if (request.Op == "ashleycommand") {
            if (string.IsNullOrEmpty(request.Text)) AshleyCompanion.Command(player, request.Point);
            else AshleyCompanion.CommandFromView(player, request.Point, UiDataJson.Read<Vector3>(request.Text, "Ashley command view"));
            return;
        }
        // Resolve the lever once and avoid repeated scene searches for every peer.
        if (request.Op == "leverpose") {
            // Lever poses are limited to one per 0.25 s of unscaled time per client. They are
            // broadcast only for a Leon within 4 units of the lever: Index 1 plays leverpull for
            // 1200 ms, otherwise lever for 650 ms.
            if (nextLever.TryGetValue(client, out var leverReadyAt) &&
                Time.unscaledTime < leverReadyAt) return;
            nextLever[client] = Time.unscaledTime + .25f;
            if (cachedLever == null) cachedLever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            if (LeonSuit.IsLeon(player) && cachedLever != null &&
                Vector3.Distance(player.transform.position, cachedLever.transform.position) < 4f)
                Broadcast(new Packet { Op = "anim", Client = client,
                    Text = request.Index == 1 ? "leverpull" : "lever",
                    Amount = request.Index == 1 ? 1200 : 650 });
            return;
        }
        if (request.Op == "pose") {
            // Limited to one per 0.1 s per client. Non-finite directions and directions shorter
            // than about 0.1 units are dropped.
            if (nextPose.TryGetValue(client, out var poseTime) && Time.time < poseTime) return;
            nextPose[client] = Time.time + .1f;
            if (!Finite(request.Point) || request.Point.sqrMagnitude < .01f) return;
            // Dead players broadcast no flags. Only the three known bits survive, and a selected
            // grenade clears the armed bit.
            int flags = player.isPlayerDead ? 0 : request.Index & 7;
            Players.TryGetValue(client, out var poseState);
            if (poseState != null && poseState.Grenade.Length > 0) flags &= ~1;
            // The weapon index travels in Amount. Loaded is 0 while a grenade is selected, and the
            // direction is normalized before it is broadcast.
            Broadcast(new Packet { Op = "pose", Client = client, Index = flags, Amount = poseState != null ? poseState.Weapon : 0, Loaded = poseState != null && poseState.Grenade.Length == 0 ? poseState.Loaded[poseState.Weapon] : 0, Text = poseState?.Grenade ?? "", Point = request.Point.normalized });
            return;
        }
        if (request.Op == "merchanttab") { MerchantWorld.HostTab(client, player, request.Index); return; }
        if (request.Op == "merchantopen" || request.Op == "merchantclose") {
            MerchantWorld.HostMenu(client, player, request.Op == "merchantopen");
            return;
        }
        if (request.Op == "treasurehit") {
            if (!player.isPlayerDead && !player.inTerminalMenu) Director.Instance.HitTreasure(request.Index, player);
            return;
        }
        if (request.Op == "cratehit") {
            if (!player.isPlayerDead && !player.inTerminalMenu) Director.Instance.BreakNearCrate(player, request.Index);
            return;
        }
        if (request.Op == "hurt") { MercDamageReactions.Host(client, player, request.Index); return; }
        if (request.Op == "voice") { LeonVoice.Host(client, player, request.Index); return; }
        if (request.Op == "maskedescape") { MaskedBreakFree.Press(client, request.Text); return; }
        if (request.Op == "casekey") {
            if (!player.isPlayerDead && !player.inTerminalMenu) CaseKeys.Unlock(client, player, request.Text, request.Index);
            return;
        }
        // The handshake must never be dropped behind normal action throttling.
        if (request.Op != "hello" && !InventoryActions.ThrottleExempt(request.Op) && nextMessage.TryGetValue(client, out var nextAllowed) && Time.time < nextAllowed) return;
        // Every request that passes sets the next allowed time 25 ms ahead.
        nextMessage[client] = Time.time + .025f;
        if (!Players.TryGetValue(client, out var state)) { state = MercSaves.RestorePlayer(client, player); Players.Add(client, state); }
        // Locked non-native flashlights are stripped from the host's copy on every request, as
        // Apply does on receivers.
        state.Items.RemoveAll(i => !i.IsNative && i.Kind == "Flashlight" && i.Locked);
        if (request.Op == "hello") {
            // A hello is answered at most once per second. It sends Ashley, add-on, light,
            // settings, storage, loadout and world data, then carried items and outfits, and
            // finally helloack with the echoed nonce.
            if (nextHello.TryGetValue(client, out var helloReadyAt) && Time.unscaledTime < helloReadyAt) return;
            nextHello[client] = Time.unscaledTime + 1f;
            AshleyCompanion.Send(client);
            AshleyCompanion.SendTurrets(client);
            AddonBridge.Hello(client, request.Text);
            foreach (var peer in Players)
                MercenaryLights.Sync(peer.Key, peer.Value, client);
            Deliver(client, new Packet { Op = "settings", Settings = GameplaySettings.Local });
            SharedStorage.Send(client);
            Reply(client);
            Director.Instance.SendWorld(client);
            // Late-joining peers receive the network id of every carried item
            // and resolve it on their own side.
            foreach (var owner in StartOfRound.Instance.allPlayerScripts
                     .Where(p => p != null && p.isPlayerControlled && LeonSuit.IsLeon(p))) {
                foreach (var (carried, slot) in NativeInventory.Carried(owner))
                    Deliver(client, new Packet {
                        Op = "restorecarry", Client = owner.actualClientId, Index = slot,
                        Text = carried.NetworkObjectId.ToString()
                    });
            }
            // Announce every controlled player's outfit mode or character suit.
            foreach (var owner in StartOfRound.Instance.allPlayerScripts
                     .Where(p => p != null && p.isPlayerControlled)) {
                if (OutfitMode.Enabled(owner))
                    Deliver(client, new Packet {
                        Op = "outfitmode", Client = owner.actualClientId,
                        Index = 1, Amount = -1
                    });
                else if (LeonSuit.IsLeon(owner))
                    Deliver(client, new Packet {
                        Op = "leonsuit", Client = owner.actualClientId,
                        Index = PlayableCharacters.For(owner).Kind
                    });
            }
            Deliver(client, new Packet { Op = "helloack", Index = request.Index }); return;
        }
        // Dead, terminal and restrained players are refused everything. A wind-up or BlocksCombat
        // refuses only the combat ops, while BlocksActions also refuses equipment ops. A
        // special-interact animation refuses everything except knife and kick while NativeMelee is
        // attached.
        if (player.isPlayerDead || player.inTerminalMenu || MercRestraints.Held(client) >= 0f ||
            grenadeActions.ContainsKey(client) &&
            (request.Op is "fire" or "knife" or "kick" or "reload") ||
            NativeInteractions.For(player).BlocksCombat &&
            (request.Op is "fire" or "knife" or "kick" or "reload") ||
            NativeInteractions.For(player).BlocksActions && (request.Op is "fire" or "knife" or "kick" or "reload" or "equip" or "nativeequip" or "unequip" or "outfitmode" or "nativeholster" or "grenadeequip" or "throwgrenade") ||
            player.inSpecialInteractAnimation && !((request.Op == "knife" || request.Op == "kick") && NativeMelee.Attached(player) != null)) return;
        if (request.Op == "outfitmode") {
            // Only a suit that supports outfit mode can toggle it.
            if (!OutfitMode.CanUseSuit(player.currentSuitID)) return;
            // Outside the places that CanToggle allows, the player is told to return to the ship
            // and nothing changes.
            if (!OutfitMode.CanToggle(player.isInHangarShipRoom, player.isInsideFactory)) { Reply(client, "Return to the ship to change RE4 outfit mode"); return; }
            if (player.isTypingChat || player.isClimbingLadder || player.inAnimationWithEnemy ||
                player.inSpecialMenu || KickAction.Active(player)) return;
            bool enabled = request.Index == 1;
            // Amount -1 tells receivers not to switch suits. Enabling the mode also holsters the
            // native item.
            Broadcast(new Packet { Op = "outfitmode", Client = client, Index = enabled ? 1 : 0, Amount = -1 });
            if (enabled) NativeInventory.HostHolster(client);
            Reply(client); return;
        }
        // During a wind-up, equipment changes and drops are refused.
        if (grenadeActions.ContainsKey(client) &&
            request.Op is "equip" or "nativeequip" or "unequip" or "drop" or "grenadeequip") return;
        // Any op beginning with flashlight needs a Leon whose actions are not blocked.
        if (request.Op.StartsWith("flashlight", StringComparison.Ordinal) &&
            (!LeonSuit.IsLeon(player) || NativeInteractions.For(player).BlocksActions)) return;
        if (request.Op == "flashlight") { state.FlashlightEnabled = !state.FlashlightEnabled; MercenaryLights.Sync(client, state); Reply(client); return; }
        if (request.Op == "flashlightplace") {
            // Point encodes the target cell: integer x and y, with z 0 or 1 as the rotation. For
            // example, (3, 2, 1) asks for cell 3,2 rotated. Fractional or non-finite values fail
            // without calling PlaceFlashlight.
            bool placed = Finite(request.Point) && request.Point.x == Mathf.Floor(request.Point.x) &&
                request.Point.y == Mathf.Floor(request.Point.y) && (request.Point.z == 0 || request.Point.z == 1) &&
                InventoryActions.PlaceFlashlight(state, request.Text,
                    (int)request.Point.x, (int)request.Point.y, request.Point.z == 1);
            if (placed) MercenaryLights.Sync(client, state);
            // The loadout is resent even on failure, so the client's optimistic layout is
            // corrected. moveok reports the result.
            Reply(client); Deliver(client, new Packet { Op = "moveok", Index = placed ? 1 : 0 }); return;
        }
        if (request.Op is "flashlightunequip" or "flashlightdrop") {
            FlashlightEquipment.Remove(client, state, request.Op == "flashlightdrop");
            Reply(client); return;
        }
        if (request.Op == "flashlightequip") {
            var item = state.Items.FirstOrDefault(i => i.CaseId == request.Text);
            if (item == null || !FlashlightEquipment.Equip(client, state, item))
                Deliver(client, new Packet { Op = "pickupfailed", Text = "This item has no supported flashlight adapter or is not owned by you" });
            Reply(client); return;
        }
        // Add-on use is refused while reloading or in the terminal. AddonBridge.Process returns
        // true when it has handled the request.
        if (request.Op == "addonuse" && (reloading.ContainsKey(client) || player.inTerminalMenu || player.inSpecialInteractAnimation)) return;
        if (AddonBridge.Process(client, player, state, request)) return;
        if (request.Op == "treasurecombine") {
            // Text is two case ids joined by a bar. Any other number of parts fails.
            var ids = request.Text.Split('|');
            var combined = ids.Length == 2 && TreasureCombinations.Combine(state, ids[0], ids[1]);
            Reply(client, combined ? "Treasure combined" : "These treasures cannot be combined");
            if (combined) Deliver(client, new Packet { Op = "treasuremixed", Text = TreasureCombinations.Result(ids[0], ids[1]) });
            Deliver(client, new Packet { Op = "uisound", Index = combined ? 2 : 0 });
            return;
        }
        if (request.Op == "autosort") {
            var sorted = CaseSort.Apply(state);
            Reply(client, sorted
                ? CaseSort.KeptLayout ? "Existing layout kept — no better packing found" : "Case sorted"
                : "Items cannot fit in this case; layout unchanged");
            Deliver(client, new Packet { Op = "uisound", Index = sorted ? 1 : 0 });
            return;
        }
        if (request.Op == "grenadeequip") {
            var grenade = state.Items.FirstOrDefault(i => i.CaseId == request.Text && !i.IsNative && i.Count > 0);
            // Selecting a grenade needs a positive count of a throwable kind, a Leon and no reload
            // running. It holsters the native item and disarms the weapon.
            if (grenade != null && CampaignConsumables.Throwable(grenade.Kind) && LeonSuit.IsLeon(player) && !reloading.ContainsKey(client)) {
                SetGrenade(client, state, grenade.Kind);
                NativeInventory.HostHolster(client);
                Deliver(client, new Packet { Op = "disarm" });
                Reply(client);
            }
            return;
        }
        // Add-on weapons can be equipped only when every peer is add-on ready.
        if (request.Op == "equip" && request.Index >= WeaponSpec.BuiltinCount && !AddonBridge.AllReady) return;
        if (request.Op == "equip") {
            // Equipping clears any grenade and holsters the native item before arming. Without
            // ownership, or during a reload, the current state is simply resent.
            if (state.Owns(request.Index) && !reloading.ContainsKey(client)) {
                SetGrenade(client, state, "");
                state.Weapon = request.Index;
                NativeInventory.HostHolster(client);
                Reply(client); Deliver(client, new Packet { Op = "arm" });
            } else Reply(client);
            return;
        }
        if (request.Op is "storageput" or "storageget") {
            if (!reloading.ContainsKey(client) && !grenadeActions.ContainsKey(client))
                SharedStorage.Handle(client, player, state, request);
            return;
        }
        if (request.Op == "nativepicked") {
            // Handled only when one of the player's carried native items is actually held by them.
            if (NativeInventory.Carried(player).Any(i => i.Item1 != null && i.Item1.playerHeldBy == player)) {
                SetGrenade(client, state, "");
                Deliver(client, new Packet { Op = "nativepicked" }); Reply(client);
            }
            return;
        }
        if (request.Op == "nativeholster") {
            NativeInventory.HostHolster(client); return;
        }
        if (request.Op == "unequip") {
            var item = state.Items.FirstOrDefault(i => i.CaseId == request.Text);
            // A native item counts as held when the server-held object has its NativeId. A case
            // item counts as held when it is the selected grenade kind or the owned current
            // weapon.
            bool isHeld = item != null && (item.IsNative ? player.currentlyHeldObjectServer != null &&
                player.currentlyHeldObjectServer.NetworkObjectId == item.NativeId : item.Kind == state.Grenade || item.Kind == WeaponSpec.All[state.Weapon].Name && state.Owns(state.Weapon));
            if (isHeld && !reloading.ContainsKey(client)) {
                SetGrenade(client, state, "");
                NativeInventory.HostHolster(client);
                Deliver(client, new Packet { Op = "stow" });
            }
            else if (isHeld) Deliver(client, new Packet { Op = "dropresult", Text = "Wait for the reload to finish before unequipping" });
            Reply(client);
            return;
        }
        if (request.Op == "nativeequip" || request.Op == "nativedrop") {
            var selected = request.Index;
            // A non-empty Text is a native network id that replaces Index as the item selector. If
            // it does not parse, the request is dropped.
            if (request.Text.Length > 0) {
                if (!ulong.TryParse(request.Text, out var nativeId)) return;
                selected = state.Items.FindIndex(i => i.IsNative && i.NativeId == nativeId);
            }
            if (selected < 0 || selected >= state.Items.Count) return;
            var item = state.Items[selected];
            // Only unlocked native items that this player really holds can be equipped or dropped.
            if (!item.IsNative || item.Locked) return;
            var grabbable = NativeInventory.Resolve(item.NativeId);
            if (grabbable == null || grabbable.playerHeldBy != player) return;
            // Record the item's real quick-slot; 50 marks the item-only slot.
            var logicalSlot = Array.IndexOf(player.ItemSlots, grabbable);
            if (logicalSlot < 0 && player.ItemOnlySlot == grabbable) logicalSlot = 50;
            if (logicalSlot < 0) return;
            item.NativeSlot = logicalSlot;
            // Native items that fit a flashlight adapter are equipped as flashlights instead of
            // being selected.
            if (request.Op == "nativeequip" && FlashlightEquipment.Eligible(grabbable)) {
                FlashlightEquipment.Equip(client, state, item);
                Reply(client);
                return;
            }
            if (request.Op == "nativeequip") {
                SetGrenade(client, state, "");
                // Amount 1 marks an equip. A drop sends the slot without that mark, then tells the
                // owner to drop, with the NativeId in Client.
                Broadcast(new Packet { Op = "nativeslot", Client = client, Index = item.NativeSlot, Amount = 1 });
            }
            else {
                Broadcast(new Packet { Op = "nativeslot", Client = client, Index = item.NativeSlot });
                Deliver(client, new Packet { Op = "nativedrop", Client = item.NativeId });
            }
            return;
        }
        // Finds the item by case id, or by Index when Text is empty. Only a Leon may drop, and a
        // reload running on the affected weapon blocks the drop. A successful drop clears an empty
        // grenade selection and disarms a lost weapon; the loadout, result text and sound always
        // follow.
        if (request.Op == "drop") { var index = request.Text.Length > 0 ? state.Items.FindIndex(i => i.CaseId == request.Text) : request.Index; string result = "Switch to an RE4 character before dropping RE4 items"; bool reloadBlocksDrop = reloading.ContainsKey(client) && reloadWeapon.TryGetValue(client, out int reloadWeaponIndex) && InventoryActions.ReloadBlocksDrop(state, index, reloadWeaponIndex); bool dropped = false; if (reloadBlocksDrop) result = "Wait for this weapon to finish reloading"; else if (LeonSuit.IsLeon(player)) dropped = Director.Instance.Drop(player, state, index, out result); if (dropped && state.Grenade.Length > 0 && state.Count(state.Grenade) == 0) SetGrenade(client, state, ""); if (dropped && !state.Owns(state.Weapon)) Deliver(client, new Packet { Op = "disarm" }); Reply(client); Deliver(client, new Packet { Op = "dropresult", Text = dropped ? "" : result }); Deliver(client, new Packet { Op = "uisound", Index = dropped ? 1 : 0 }); return; }
        // A positive Index targets a specific pickup, and anything else is passed as -1.
        if (request.Op == "pickup") { Director.Instance.Pickup(client, player, state, request.Index > 0 ? request.Index : -1); return; }
        if (request.Op == "move") {
            // Explicit operations let the client keep optimistic inventory edits
            // while the authoritative host applies an equivalent transaction.
            var fields = request.Text.Split(':');
            var operation = fields[0];
            bool placement = operation == "place" || operation == "combineplace";
            var index = fields.Length == 2 ? state.Items.FindIndex(i => i.CaseId == fields[1]) : request.Index;
            // A bad index resends the loadout, and placements also receive a failed moveok.
            if (index < 0 || index >= state.Items.Count) { Reply(client); if (placement) Deliver(client, new Packet { Op = "moveok", Index = 0 }); return; }
            var item = state.Items[index];
            bool rotated = operation == "rotate" ? !item.Rotated : placement ? request.Point.z == 1 : item.Rotated;
            var x = operation == "rotate" ? item.X : (int)request.Point.x;
            var y = operation == "rotate" ? item.Y : (int)request.Point.y;
            // Only the place operation passes true as MoveOrSwap's last argument; combineplace
            // does not.
            var success = Finite(request.Point) && InventoryActions.MoveOrSwap(state, item, x, y, rotated, operation == "place");
            Reply(client);
            if (placement) Deliver(client, new Packet { Op = "moveok", Index = success ? 1 : 0 });
            else if (!success) Deliver(client, new Packet { Op = "uisound", Index = 0 });
            return;
        }
        if (request.Op == "throwgrenade") {
            // Prediction is cosmetic; the host starts an authoritative wind-up.
            if (!LeonSuit.IsLeon(player) || NativeInteractions.For(player).BlocksCombat ||
                NativeInteractions.For(player).BlocksActions ||
                !Finite(request.Point) || request.Point.sqrMagnitude < .5f || reloading.ContainsKey(client)) return;
            if (nextAction.TryGetValue(client, out var minimumNextAction) && Time.time < minimumNextAction) return;
            var grenade = state.Items.FirstOrDefault(i => i.CaseId == request.Text && !i.IsNative && !i.Locked && i.Count > 0);
            if (grenade == null || !CampaignConsumables.Throwable(grenade.Kind)) return;
            // The grenade must match the selected kind, and CanThrowGrenade must pass. Otherwise
            // the player gets an error message and sound.
            if (state.Grenade != grenade.Kind || !CanThrowGrenade(player)) {
                Reply(client, "Cannot throw a grenade here");
                Deliver(client, new Packet { Op = "uisound", Index = 0 });
                return;
            }
            BeginGrenade(client, state, grenade, request.Point.normalized);
            return;
        }
        if (request.Op == "scopedetach") {
            var ok = !reloading.ContainsKey(client) && ThermalScopes.Detach(state, request.Text);
            Reply(client, ok ? "Infrared scope removed" : "Cannot remove scope: case space is required");
            Deliver(client, new Packet { Op = "uisound", Index = ok ? 2 : 0 });
            return;
        }
        if (request.Op == "mix") {
            var ids = request.Text.Split('|');
            // Scope combination is tried first, and Mix runs only if it fails. Both are skipped
            // during a reload.
            var combined = !reloading.ContainsKey(client) && ids.Length == 2 &&
                (ThermalScopes.Combine(state, ids[0], ids[1]) ||
                    state.Mix(ids[0], ids[1]));
            Reply(client, combined ? "Items combined" : "These selected items cannot be combined");
            Deliver(client, new Packet { Op = "uisound", Index = combined ? 2 : 0 });
            // Report whichever selected item remains in the case.
            if (combined) Deliver(client, new Packet { Op = "mixed",
                    Text = state.Items.Any(i => i.CaseId == ids[0]) ? ids[0] : ids[1] });
            return;
        }
        if (request.Op == "useblue") {
            var used = InventoryActions.UseBlue(state, request.Text,
                GameplaySettings.Current.NonRE4Content);
            // The toast shows SaleUpgrades times 5 percent, so 3 upgrades reads +15%.
            Reply(client, used ? "Merchant sale bonus: +" + (state.SaleUpgrades * 5) + "%" : "Blue Herb unavailable or sale bonus already at maximum");
            Deliver(client, new Packet { Op = "uisound", Index = used ? 1 : 0 });
            return;
        }
        if (request.Op == "useherb") {
            // UseHerb receives the player's current health, so it can refuse, and it reports the
            // item and heal amount.
            if (!InventoryActions.UseHerb(state, request.Text, out var item, out var heal, player.health)) {
                Reply(client, "Cannot use this item: check health and herb mixture");
                Deliver(client, new Packet { Op = "uisound", Index = 0 });
                return;
            }
            // The host processes another client's inventory but does not run that
            // client's movement script, so it applies the bounded heal as well.
            if (heal > 0 && client != network.LocalClientId) player.health = Mathf.Min(state.MaximumHealth, player.health + heal);
            // A positive heal makes Reply send a heal packet, which applies the heal on the
            // client.
            Reply(client, "Used " + ItemNames.Display(item), heal);
            return;
        }
        // Changing knives is ignored during a swing cooldown, but the loadout is still resent.
        if (request.Op == "knifeequip") { if (!(nextAction.TryGetValue(client, out var swing) && Time.time < swing)) KnifeRules.Select(state, request.Text); Reply(client); return; }
        if (request.Op == "splitammo") { var split = InventoryActions.SplitAmmo(state, request.Text, request.Index); Reply(client, split ? "Ammo split" : "Cannot split ammo: check amount and free case space"); Deliver(client, new Packet { Op = "uisound", Index = split ? 1 : 0 }); return; }
        // Uses the best healing item: mixed herbs, then green herb, then spray, then any other
        // native-healing kind. Full health is refused first. As with useherb, the host also raises
        // a remote player's health directly.
        if (request.Op == "heal") { if (player.health >= state.MaximumHealth) { Reply(client, "Health is full"); Deliver(client, new Packet { Op = "uisound", Index = 0 }); return; } int Priority(CaseItem i) => i.Kind == "Mixed herbs" ? 0 : i.Kind == "Green herb" ? 1 : i.Kind == "First aid spray" ? 2 : 3; var item = state.Items.Where(i => !i.IsNative && !i.Locked && OriginalPickupRules.NativeHealing(i.Kind) > 0).OrderBy(Priority).FirstOrDefault(); if (item == null || !InventoryActions.UseHerb(state, item.CaseId, out var kind, out var heal, player.health)) { Reply(client, "No healing items"); return; } if (heal > 0 && client != network.LocalClientId) player.health = Mathf.Min(state.MaximumHealth, player.health + heal); Reply(client, "Used " + ItemNames.Display(kind), heal); return; }
        // Trades are possible only next to the Merchant.
        if (request.Op is "buyknife" or "knifetune" or "buy" or "power" or "capacity" or "speed" or "reloadupgrade" or "exclusive" or "case" or "sell" or "sellammo" or "refill" or "vest" or "buyherb" or "buyspray" or "sellfood" or "buyscope") { if (!MerchantWorld.CanTrade(player)) { Reply(client, "Interact with the Merchant at the Company"); return; } Merchant(client, state, request); return; }
        // While a reload runs, no reload, fire, knife or kick request is accepted.
        if (reloading.ContainsKey(client)) return;
        var weapon = state.Weapon;
        // Reload and fire need the current weapon to be owned; knife and kick do not.
        if ((request.Op == "reload" || request.Op == "fire") && !state.Owns(weapon)) return;
        // A selected add-on weapon is unusable until every peer is ready.
        if (weapon >= WeaponSpec.BuiltinCount && !AddonBridge.AllReady) return;
        var spec = WeaponSpec.All[weapon];
        if (request.Op == "reload") {
            bool manualReload = request.Index == 1;
            // An automatic reload (Index not 1) needs the player to be aiming. No reload runs with
            // a grenade selected or with unlimited ammo.
            if (!manualReload && !Presentation.Get(client).Aiming ||
                state.Grenade.Length > 0 || state.Unlimited(weapon)) return;
            if (nextAction.TryGetValue(client, out var reloadMinimum) && Time.time < reloadMinimum) return;
            if (state.Loaded[weapon] >= state.Capacity(weapon) || state.UnlockedCount(spec.Ammo) == 0) { Reply(client, "No reload needed or no reserve ammo"); return; }
            // The finish time starts the reload that Tick completes. The reload reply carries the
            // duration for the client's timer.
            reloading[client] = Time.time + state.ReloadTime(weapon); reloadWeapon[client] = weapon; Reply(client, "Reloading", 0, state.ReloadTime(weapon));
            // Others see the reload animation with its length in milliseconds.
            Broadcast(new Packet { Op = "anim", Client = client, Text = "reload", Index = weapon, Loaded = state.Loaded[weapon], Amount = (int)(state.ReloadTime(weapon) * 1000) });
            return;
        }
        // Only fire, knife and kick reach the combat code below.
        if (request.Op != "fire" && request.Op != "knife" && request.Op != "kick") return;
        if (nextAction.TryGetValue(client, out var nextTime) && Time.time < nextTime) return;
        if (!Finite(request.Point)) return;
        var origin = Controller.CombatOrigin(player);
        // The aim is the direction from the host-side combat origin to the requested point. Points
        // within about 0.03 units of the origin are rejected.
        var direction = request.Point - origin; if (direction.sqrMagnitude < .001f) return; direction.Normalize();
        if (request.Op == "fire") {
            // Mine launchers are refused while ArsenalCombat reports too many active mines.
            if (spec.Mode == "mine" && !ArsenalCombat.CanLaunchMine) {
                Reply(client, "Too many active mines");
                return;
            }
            // An empty magazine locks actions for 0.25 s, so repeated clicks are not processed
            // each frame.
            if (state.Loaded[weapon] <= 0 && !state.Unlimited(weapon)) { Reply(client, "Empty — press R to reload"); nextAction[client] = Time.time + .25f; return; }
            if (!state.Unlimited(weapon)) state.Loaded[weapon]--;
            nextAction[client] = Time.time + state.Interval(weapon);
            var firstShot = reportedShots.Add((client, weapon));
            if (firstShot) Plugin.Log($"Shot accepted: {spec.Name}, sound {spec.Sound}_{spec.ShotSound:000}, magazine {state.Loaded[weapon]}.");
            Broadcast(new Packet { Op = "shot", Index = weapon, Point = origin, Client = client, Loaded = state.Loaded[weapon] });
            WeaponShot shot = null;
            // The loop runs Pellets × Burst times. With 1 pellet and a burst of 3, a new
            // WeaponShot starts at pellets 0, 1 and 2, and pellets 1 and 2 each spend another
            // round or stop when empty. With 6 pellets and a burst of 1, all six share one shot.
            for (var pellet = 0; pellet < spec.Pellets * spec.Burst; pellet++) {
                // Burst rounds are a separate trigger event even when the
                // primary pellet count is greater than one.
                if (shot == null || (spec.Burst > 1 && pellet % spec.Pellets == 0)) {
                    // Later shots in a burst inherit the first shot's ReactionId.
                    var reaction = shot == null ? 0 : shot.ReactionId;
                    // Exclusive weapons fire at power level 6 instead of their purchased level.
                    shot = WeaponShots.Create(weapon, state.HasExclusive(weapon) ? 6 :
                        state.PowerLevel[weapon], origin);
                    if (reaction != 0) shot.ReactionId = reaction;
                    shot.Exclusive = state.HasExclusive(weapon);
                    shot.NativePower = state.PowerExact(weapon);
                    shot.NativeInterval = state.Interval(weapon);
                    shot.BlastRadius = state.BlastRadius(weapon);
                    if (spec.Addon != null) {
                        shot.ReferenceWeapon = spec.ReferenceIndex;
                        // Add-on weapons scale against their reference weapon: an exact power of
                        // 30 against a reference Power of 20 gives 1.5. Max keeps the divisor at
                        // least 1.
                        shot.ReferenceDamageScale = (float)(state.PowerExact(weapon) /
                            Math.Max(1, WeaponSpec.All[spec.ReferenceIndex].Power));
                    }
                }
                // The shot is made current only for this pellet's Fire call.
                using var shotScope = WeaponShots.Use(shot);
                if (pellet > 0 && spec.Burst > 1 && pellet % spec.Pellets == 0) {
                    if (!state.Unlimited(weapon) && state.Loaded[weapon] <= 0) break;
                    if (!state.Unlimited(weapon)) state.Loaded[weapon]--;
                }
                // Each pellet deviates by a random offset inside a sphere of radius Spread before
                // it is normalized.
                var dir = (direction + UnityEngine.Random.insideUnitSphere * spec.Spread).normalized;
                if (ArsenalCombat.Fire(client, player, origin, dir, spec, state.Power(weapon)))
                    Deliver(client, new Packet { Op = "hit" });
            }
            // Arrow and bolt weapons that run empty with reserve ammo start an automatic reload
            // lasting spec.Interval.
            if ((spec.Mode == "arrow" || spec.Mode == "bolt") && state.Loaded[weapon] == 0 && state.Count(spec.Ammo) > 0) { reloading[client] = Time.time + spec.Interval; reloadWeapon[client] = weapon; }
            // Weapon index 3 makes noise with a range of 35 and every other weapon 55.
            RoundManager.Instance?.PlayAudibleNoise(origin, weapon == 3 ? 35 : 55, 1, 0, player.isInHangarShipRoom);
        }
        else {
            var kick = request.Op == "kick";
            if (kick && !KickAction.CanOffer(player)) return;
            var knife = KnifeRules.Active(state);
            if (!kick && !KnifeRules.Usable(knife)) { Reply(client, "No usable knife — repair it at the Merchant"); return; }
            // A kick locks actions for 1.2 s, a knife for its own interval.
            nextAction[client] = Time.time + (kick ? 1.2f : KnifeRules.Interval(knife));
            // The knife's index in KnifeRules.All travels in Index, and the animation length in
            // milliseconds in Amount; a kick plays for 850 ms.
            Broadcast(new Packet { Op = "anim", Client = client, Text = kick ? "kick" : "knife",
                Index = kick ? 0 : Array.FindIndex(KnifeRules.All, k => k.Name == knife.Kind),
                Amount = kick ? 850 : (int)(KnifeRules.Duration(knife) * 1000) });
            CharacterGrunts.Action(client, player, kick);
            // A kick lands 0.3 s later. A knife lands at 0.22 × interval / 0.7 seconds, so an
            // interval of 0.7 gives 0.22 s and 1.4 gives 0.44 s.
            melee.Add(new MeleeAction { Client = client, Direction = direction, Kick = kick, KnifeId = kick ? "" : knife.CaseId, At = Time.time + (kick ? .3f : .22f * KnifeRules.Interval(knife) / .7f) });
        }
        // A non-infinite rocket that has fired its last round is removed from the case, and the
        // owner is disarmed.
        if (request.Op == "fire" && spec.Mode == "rocket" && !spec.Infinite && state.Loaded[weapon] == 0) { state.Items.RemoveAll(i => !i.IsNative && i.Kind == spec.Name); Deliver(client, new Packet { Op = "disarm" }); }
        Reply(client);
    }
    static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
    /// <summary>
    /// Runs one trade. The price is quoted up front, except that knife ops requote it, and pesetas
    /// are recorded before the trade. The quote, outcome and old balance then choose the Merchant's
    /// spoken line.
    /// </summary>
    void Merchant(ulong client, Loadout s, Packet r) {
        int before = s.Pesetas;
        int quoted = MerchantDialogueRules.Cost(s, r.Op, r.Index,
            GameplaySettings.Current.NonRE4Content,
            NativeDropRules.SprayAvailable(s.SprayPurchasedDay, MerchantStock.Day));
        var success = false;
        if (r.Op == "knifetune") {
            var tuned = s.Items.FirstOrDefault(i => i.CaseId == r.Text && KnifeRules.Is(i));
            quoted = tuned == null ? -1 : KnifeRules.Quote(s, tuned, r.Index);
            success = KnifeRules.Purchase(s, r.Text, r.Index);
        }
        if (r.Op == "buyknife" && r.Index >= 0 && r.Index < KnifeRules.All.Length) { var purchased = KnifeRules.All[r.Index].Name; quoted = MedallionRules.KnifePrice(s, purchased); success = MedallionRules.BuyKnife(s, purchased); }
        if (r.Op is "buy" or "power" or "exclusive" or "speed" or "reloadupgrade" or "capacity") {
            // Add-on weapon trades need both this peer and every peer to be add-on ready.
            if (r.Index >= WeaponSpec.BuiltinCount && r.Index < WeaponSpec.All.Length &&
                (!AddonBridge.PeerReady(client) || !AddonBridge.AllReady)) {
                Reply(client, "Add-on catalog mismatch");
                Deliver(client, new Packet { Op = "uisound", Index = 0 });
                return;
            }
        }
        if (r.Op == "buy") {
            if (r.Index >= 0 && r.Index < WeaponSpec.All.Length) success = MedallionRules.BuyWeapon(s, r.Index);
            else if (r.Index >= 1000 && r.Index < 1000 + WeaponSpec.Supplies.Length) {
                var supply = WeaponSpec.Supplies[r.Index - 1000];
                if (ShopRules.SupplyAvailable(s, supply))
                    success = s.Purchase(supply, ShopRules.SupplyPrice(supply),
                        ShopRules.SupplyCount(supply));
            }
        }
        if (r.Op == "buyscope") success = s.Purchase(ThermalScopes.Kind, ThermalScopes.Price, 1);
        // The spray can be bought once per Merchant day; the purchase records the day.
        if (r.Op == "buyspray" && NativeDropRules.SprayAvailable(
                s.SprayPurchasedDay, MerchantStock.Day) &&
            s.Purchase("First aid spray", 5000, 1)) { s.SprayPurchasedDay = MerchantStock.Day; success = true; }
        if (r.Op == "buyherb") success = MedallionRules.BuyHerb(s, r.Index,
            GameplaySettings.Current.NonRE4Content);
        if (r.Op == "sellfood" && r.Index >= 0 && r.Index < FoodSaleRules.Kinds.Length) {
            var food = FoodSaleRules.Kinds[r.Index];
            int value = ContentRules.SalePrice(FoodSaleRules.Price(food), s.SaleUpgrades,
                GameplaySettings.Current.NonRE4Content);
            // Food is consumed only when CanCredit allows the sale value to be added.
            if (s.Count(food) > 0 && ContentRules.CanCredit(s.Pesetas, value) && s.Consume(food, 1)) {
                s.Pesetas += value; success = true;
            }
        }
        if (r.Op == "vest" && !s.TacticalVest && s.Pesetas >= ShopRules.TacticalVestPrice) { s.Pesetas -= ShopRules.TacticalVestPrice; s.TacticalVest = true; success = true; }
        if (r.Op == "refill" && ShopRules.CanRefillRocket(s, r.Index) && s.Pesetas >= ShopRules.RocketRefillPrice) { s.Pesetas -= ShopRules.RocketRefillPrice; s.Loaded[r.Index]++; success = true; }
        if (r.Op == "power" && r.Index >= 0 && r.Index < WeaponSpec.All.Length) success = s.Upgrade(r.Index, false);
        if (r.Op == "exclusive" && r.Index >= 0 && r.Index < WeaponSpec.All.Length) success = s.BuyExclusive(r.Index);
        if (r.Op == "speed" && r.Index >= 0 && r.Index < WeaponSpec.All.Length) success = s.UpgradeStat(r.Index, 1);
        if (r.Op == "reloadupgrade" && r.Index >= 0 && r.Index < WeaponSpec.All.Length) success = s.UpgradeStat(r.Index, 2);
        if (r.Op == "capacity" && r.Index >= 0 && r.Index < WeaponSpec.All.Length) success = s.Upgrade(r.Index, true);
        // Case upgrades go in three steps: below width 12 to 12×7, below 14 to 14×8, and otherwise
        // to 15×8. The price depends on the current width, and width 15 cannot be upgraded.
        if (r.Op == "case" && s.CaseWidth < 15 && s.Pesetas >= ShopRules.CasePrice(s.CaseWidth)) { s.Pesetas -= ShopRules.CasePrice(s.CaseWidth); if (s.CaseWidth < 12) { s.CaseWidth = 12; s.CaseHeight = 7; } else if (s.CaseWidth < 14) { s.CaseWidth = 14; s.CaseHeight = 8; } else { s.CaseWidth = 15; s.CaseHeight = 8; } success = true; }
        if (r.Op == "sellammo" && r.Index >= 0 && r.Index < ShopRules.SellAmmo.Length)
                success = ShopRules.SellAllAmmo(s, ShopRules.SellAmmo[r.Index],
                    GameplaySettings.Current.NonRE4Content);
        if (r.Op == "sell" && r.Index >= 0 && r.Index < GemRules.All.Length) {
            var gem = GemRules.All[r.Index];
            int value = ContentRules.SalePrice(gem.Value, s.SaleUpgrades,
                GameplaySettings.Current.NonRE4Content);
            if (ContentRules.CanCredit(s.Pesetas, value) && s.Consume(gem.Kind, 1)) {
                s.Pesetas += value;
                success = true;
            }
        }
        // A negative result means no spoken line is sent.
        if (MerchantDialogueRules.Result(success, quoted, before) is var line && line >= 0)
            Deliver(client, new Packet { Op = "merchantstream", Index = line });
        Reply(client, success ? "Thank you!" : "Insufficient pesetas, case space, or already owned/maxed");
        Deliver(client, new Packet { Op = "uisound", Index = success ? 1 : 0 });
    }
    public void Dispose() => Detach();

    /// <summary>
    /// After a storage change, an emptied grenade selection is cleared and a weapon no longer owned
    /// is stowed.
    /// </summary>
    internal void StorageSelectionChanged(ulong client, Loadout state) {
        if (state.Grenade.Length > 0 && state.Count(state.Grenade) == 0) SetGrenade(client, state, "");
        if (!state.Owns(state.Weapon)) Deliver(client, new Packet { Op = "stow" });
    }
    /// <summary>
    /// Picking up a native item clears the grenade selection and tells the client.
    /// </summary>
    internal void NativePicked(ulong client, Loadout state) {
        SetGrenade(client, state, "");
        Deliver(client, new Packet { Op = "nativepicked" });
    }
}
