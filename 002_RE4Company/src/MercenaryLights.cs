/*
 * Drives a shoulder-mounted spotlight for each controlled, living player for whom LeonSuit.IsLeon
 * holds, and reports which flashlight beams are currently lit. Tick runs per frame and keeps one
 * Mount per such client. It resolves the client's equipped item from the received equipment map,
 * or from the local controller state for the local player. It moves that item's own lights to the
 * mount's pose, and switches on two built-in fallback lights when no charged item is available.
 * Shared static maps record original layers, shadow modes and camera culling bits so that Release,
 * ForgetPeer and Clear can restore them. RealRays and RealBeams read the same mounts plus a
 * throttled scan of flashlight items, and MercenaryLightSettings holds the configuration that Tick
 * reads every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace RE4Company
{
    public static class MercenaryLights
    {
        /// <summary>
        /// A light borrowed from an equipped item, with the parent, local pose and culling mask it
        /// had when captured, so Release can put it back as it was.
        /// </summary>
        private sealed class Beam
        {
            public Light Light;
            public Transform Parent;
            public Vector3 Position;
            public Quaternion Rotation;
            /// <summary>
            /// Original culling mask; Tick passes it to MercenaryLightMask.Resolve each frame as
            /// the base, so the computed mask never builds on its own earlier result.
            /// </summary>
            public int Mask;
        }

        /// <summary>
        /// Per-client state. Tick places Root at the player's shoulder each frame, Core and Spill
        /// are the fallback lights, and Item, Adapter and Beams describe the item currently
        /// borrowed.
        /// </summary>
        private sealed class Mount
        {
            public GameObject Root;
            public Light Core;
            public Light Spill;
            public GrabbableObject Item;
            public IMercenaryFlashlightAdapter Adapter;
            public Beam[] Beams = Array.Empty<Beam>();
            /// <summary>
            /// Last battery percentage sent; -1 lies outside the 0 to 100 range Tick produces, so
            /// the first reading always differs and is synced.
            /// </summary>
            public int Battery = -1;
            /// <summary>
            /// Unscaled-time deadlines: SetActive is attempted at most every 0.4 s and a battery
            /// sync at most every 1 s.
            /// </summary>
            public float NextUse;
            public float NextBattery;
        }

        private sealed class Equipment
        {
            /// <summary>
            /// ulong.MaxValue marks an empty slot. A default Equipment, used for clients with no
            /// received state, counts as enabled with nothing equipped, so the fallback lights turn
            /// on for them.
            /// </summary>
            public ulong Id = ulong.MaxValue;
            public bool Enabled = true;
        }

        /// <summary>
        /// Keyed by client id; Receive fills it, and ForgetPeer and Clear remove entries.
        /// </summary>
        private static readonly Dictionary<ulong, Equipment> equipment = new();
        private static readonly Dictionary<ulong, Mount> mounts = new();
        /// <summary>
        /// Original layer and shadow mode, recorded by Mark only the first time it touches each
        /// object, so a second Mark never overwrites the true original with the changed value.
        /// </summary>
        private static readonly Dictionary<GameObject, int> layers = new();
        private static readonly Dictionary<Renderer, ShadowCastingMode> ownShadows = new();
        /// <summary>
        /// Objects last passed to Mark; Tick compares them with the current ones to decide when to
        /// restore and mark again.
        /// </summary>
        private static GameObject lastBody;
        private static GameObject lastWeapon;
        private static GameObject lastView;
        private static GameObject lastNative;
        /// <summary>
        /// Camera whose culling mask Tick forces to include the player layer; cameraHadPlayerLayer
        /// remembers whether the bit was already set, so it is removed later only if Tick added it.
        /// </summary>
        private static Camera litCamera;
        private static bool cameraHadPlayerLayer;
        private static int PlayerLayer
        {
            get
            {
                // NameToLayer returns -1 when no layer has that name, and 3 is used instead.
                int layer = LayerMask.NameToLayer("Player");
                return layer < 0 ? 3 : layer;
            }
        }
        /// <summary>
        /// Cache of FindObjectsOfType refreshed at most every 0.5 s; RealRays and RealBeams share
        /// it and the deadline, so a call to either refreshes it for both.
        /// </summary>
        private static FlashlightItem[] nativeLights = Array.Empty<FlashlightItem>();
        private static float beamSearchAt;

        /// <summary>
        /// Replaces the whole record for the client; a null slot stores ulong.MaxValue.
        /// </summary>
        public static void Receive(ulong client, CaseItem slot, bool enabled)
            => equipment[client] = new Equipment { Id = slot == null ? ulong.MaxValue : slot.NativeId, Enabled = enabled };

        /// <summary>
        /// Text carries the flashlight as JSON, or is empty when nothing is equipped, and Index
        /// encodes enabled as 1 or 0. The packet goes to one peer when target is given, otherwise
        /// to all.
        /// </summary>
        public static void Sync(ulong client, Loadout state, ulong? target = null)
        {
            var packet = new Packet { Op = "flashequipment", Client = client, Text = state.Flashlight == null ? "" : UiDataJson.Write(state.Flashlight), Index = state.FlashlightEnabled ? 1 : 0 };
            if (target.HasValue) Session.Instance.Deliver(target.Value, packet); else Session.Instance.Broadcast(packet);
        }

        public static GrabbableObject LocalItem
        {
            get
            {
                // Null when there is no controller or no flashlight is equipped.
                var flashlight = Controller.Instance?.State.Flashlight;
                return flashlight == null ? null : NativeInventory.Resolve(flashlight.NativeId);
            }
        }

        /// <summary>
        /// Checks run in this order: no resolved item, then the charging window, then the adapter's
        /// charge. A negative charge means no battery is needed, zero or below is depleted,
        /// otherwise a percentage, for example 0.456 gives "46%". A null charge, as when no adapter
        /// is found, reads "Charge unknown".
        /// </summary>
        public static string ChargeLabel
        {
            get
            {
                var item = LocalItem;
                var adapter = FlashlightAdapters.Find(item);
                if (item == null)
                    return Controller.Instance?.State.Flashlight == null ? "Default Flashlight" : "Restoring equipment";
                var charge = adapter?.Charge(item);
                return Time.time < FlashlightCharger.ChargingUntil
                    ? "Charging"
                    : charge.HasValue ? charge.Value < 0f ? "No battery required" : charge.Value <= 0f ? "Depleted" : Mathf.RoundToInt(charge.Value * 100f) + "%" : "Charge unknown";
            }
        }

        /// <summary>
        /// Builds a parentless root with two disabled child spot lights, each given
        /// HDAdditionalLightData for HDRP. Tick sets every other property and places the root in
        /// world space each frame.
        /// </summary>
        private static Mount Create()
        {
            var root = new GameObject("Mercenary shoulder light");
            Light Add(string name)
            {
                var go = new GameObject(name); go.transform.SetParent(root.transform, false);
                var light = go.AddComponent<Light>(); go.AddComponent<HDAdditionalLightData>();
                light.type = LightType.Spot; light.enabled = false; return light;
            }
            return new Mount { Root = root, Core = Add("RE4 focused beam"), Spill = Add("RE4 soft spill") };
        }

        /// <summary>
        /// Returns each borrowed light disabled, with its original mask, parent and local pose.
        /// Switches the item off only while connected and only if the item is spawned and owned
        /// here, then empties the mount's item state. Core and Spill are left as they are.
        /// </summary>
        private static void Release(Mount m)
        {
            foreach (var beam in m.Beams)
                if (beam.Light != null)
                {
                    beam.Light.enabled = false; beam.Light.cullingMask = beam.Mask;
                    beam.Light.transform.SetParent(beam.Parent, false); beam.Light.transform.localPosition = beam.Position; beam.Light.transform.localRotation = beam.Rotation;
                }
            if (Session.Connected && m.Item != null && m.Item.IsSpawned && m.Item.IsOwner && m.Adapter != null)
                m.Adapter.SetActive(m.Item, false);
            m.Item = null; m.Adapter = null; m.Beams = Array.Empty<Beam>();
        }

        /// <summary>
        /// Turns off shadow casting on every renderer under root, inactive ones included. Renderers
        /// without a Collider on the same object also move to the player layer.
        /// </summary>
        private static void Mark(GameObject root, int playerLayer)
        {
            if (root == null) return;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!ownShadows.ContainsKey(r)) ownShadows[r] = r.shadowCastingMode;
                r.shadowCastingMode = ShadowCastingMode.Off;
                if (r.GetComponent<Collider>() == null) { var go = r.gameObject; if (!layers.ContainsKey(go)) layers[go] = go.layer; go.layer = playerLayer; }
            }
        }
        public static void Tick()
        {
            // Tick undoes everything while disconnected, so Clear runs again on each frame until
            // the session connects.
            if (!Session.Connected) { Clear(); return; }
            // Runs before any setting is read, so a reset takes effect in this same frame.
            MercenaryLightSettings.CheckReset();
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) return;
            var local = Controller.Player;
            int playerLayer = PlayerLayer;
            // Whether a particular plugin id is loaded; it only feeds MercenaryLightMask.Resolve.
            bool cullFactory = Chainloader.PluginInfos.ContainsKey("com.fumiko.CullFactory");
            var camera = local != null && LeonSuit.IsLeon(local) && !local.isPlayerDead ? local.gameplayCamera : null;
            // On a camera change, the old camera loses the player-layer bit only if it lacked it
            // before, and the new camera's original state is recorded before it is changed.
            if (camera != litCamera)
            {
                if (litCamera != null && !cameraHadPlayerLayer) litCamera.cullingMask &= ~(1 << playerLayer);
                litCamera = camera; if (camera != null) cameraHadPlayerLayer = (camera.cullingMask & (1 << playerLayer)) != 0;
            }
            // Re-applied every frame so the bit stays set even if something else clears it.
            if (litCamera != null) litCamera.cullingMask |= 1 << playerLayer;
            var nativeObject = local != null ? local.currentlyHeldObjectServer : null;
            var native = nativeObject ? nativeObject.gameObject : null;
            // When any of the four tracked objects changes, all earlier marks are restored first;
            // new marks are applied only when IsLeon holds for the local player.
            if (Avatars.LocalVisualRoot != lastBody || Avatars.LocalWeapon != lastWeapon || FirstPersonViewModel.Weapon != lastView || native != lastNative)
            {
                foreach (var entry in layers) if (entry.Key != null) entry.Key.layer = entry.Value;
                layers.Clear();
                foreach (var entry in ownShadows) if (entry.Key != null) entry.Key.shadowCastingMode = entry.Value;
                ownShadows.Clear(); lastBody = Avatars.LocalVisualRoot; lastWeapon = Avatars.LocalWeapon; lastView = FirstPersonViewModel.Weapon; lastNative = native;
                if (local != null && LeonSuit.IsLeon(local)) { Mark(lastBody, playerLayer); Mark(lastWeapon, playerLayer); Mark(lastView, playerLayer); Mark(lastNative, playerLayer); }
            }
            // Ids handled this frame; mounts for any other id are destroyed at the end of Tick.
            var live = new HashSet<ulong>();
            foreach (var player in players)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || !LeonSuit.IsLeon(player)) continue;
                ulong id = player.actualClientId; live.Add(id);
                // Rebuilds the mount when it is missing or when Unity has destroyed any of its
                // three objects; the stale mount is released before its root is destroyed.
                if (!mounts.TryGetValue(id, out var mount) || mount.Root == null || mount.Core == null || mount.Spill == null)
                {
                    if (mount != null) { Release(mount); if (mount.Root != null) UnityEngine.Object.Destroy(mount.Root); }
                    mounts[id] = mount = Create();
                }
                var equipped = equipment.TryGetValue(id, out var value) ? value : new Equipment();
                // The local player uses controller state directly rather than the last received
                // packet.
                if (player == local && Controller.Instance != null) equipped = new Equipment { Id = Controller.Instance.State.Flashlight == null ? ulong.MaxValue : Controller.Instance.State.Flashlight.NativeId, Enabled = Controller.Instance.State.FlashlightEnabled };
                var item = NativeInventory.Resolve(equipped.Id);
                // An item counts only while this player carries it and this client owns it.
                if (item != null && (!NativeInventory.IsCarried(player, item) || item.OwnerClientId != id)) item = null;
                // Rebuilds the borrowed lights when the item changes, or when the item became null
                // but stale beams remain.
                if (mount.Item != item || (item == null && mount.Beams.Length > 0))
                {
                    Release(mount);
                    mount.Item = item;
                    mount.Adapter = FlashlightAdapters.Find(item);
                    // Captures each light's original parent, pose and mask before Tick starts
                    // moving it.
                    if (item != null && mount.Adapter != null)
                        mount.Beams = mount.Adapter.Beams(item).Where(l => l != null).Select(l => new Beam { Light = l, Parent = l.transform.parent, Position = l.transform.localPosition, Rotation = l.transform.localRotation, Mask = l.cullingMask }).ToArray();
                }
                // A remote direction with sqrMagnitude under 0.1, that is a length under about
                // 0.32, falls back to the body's forward.
                Vector3 forward = player == local ? player.gameplayCamera.transform.forward : Presentation.Get(id).Direction;
                if (forward.sqrMagnitude < .1f) forward = player.transform.forward;
                var source = player == local ? Avatars.LocalLightAnchor : null;
                // Without an anchor the origin is 1.65 above the player's position, then offset
                // 0.22 right and 0.35 forward. For example, a player at the origin facing +z with
                // right +x gives (0.22, 1.65, 0.35).
                Vector3 origin = source != null ? source.position : player.transform.position + Vector3.up * 1.65f;
                origin += player.transform.right * .22f + forward * .35f;
                mount.Root.transform.position = origin;
                // Pitch sway is sin(time × 1.7) × Sway degrees, a cycle of about 3.7 s; Sway 0
                // removes it.
                var target = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(Mathf.Sin(Time.time * 1.7f) * MercenaryLightSettings.Sway.Value, 0, 0);
                // 1 − exp(−Follow × dt) keeps the smoothing independent of frame rate; Follow 16
                // at 60 fps moves about 23% of the way each frame.
                mount.Root.transform.rotation = Quaternion.Slerp(mount.Root.transform.rotation, target, 1f - Mathf.Exp(-MercenaryLightSettings.Follow.Value * Time.deltaTime));
                // Any nonzero charge counts, so a negative "no battery required" charge counts as
                // charged.
                bool charged = item != null && mount.Adapter != null && mount.Adapter.Charge(item) != 0f;
                // A native flashlight that requires a battery but has none is treated as uncharged
                // whatever the adapter reports.
                if (item is FlashlightItem { itemProperties: { requiresBattery: true }, insertedBattery: null }) charged = false;
                bool on = equipped.Enabled && charged && mount.Adapter.CanActivate(item);
                // Only the owner toggles the item, never during the grab animation, at most every
                // 0.4 s, and only when its in-use state differs from the wanted one.
                if (item != null && mount.Adapter != null && item.IsOwner && !player.isGrabbingObjectAnimation && Time.unscaledTime >= mount.NextUse && item.isBeingUsed != on)
                { mount.NextUse = Time.unscaledTime + .4f; mount.Adapter.SetActive(item, on); }
                foreach (var beam in mount.Beams)
                    if (beam.Light != null)
                    {
                        // Borrowed lights snap to the mount's pose every frame instead of
                        // following their own parent.
                        beam.Light.transform.SetPositionAndRotation(mount.Root.transform.position, mount.Root.transform.rotation);
                        beam.Light.cullingMask = MercenaryLightMask.Resolve(beam.Mask, beam.Light.cullingMask, playerLayer, cullFactory);
                        // For native flashlights the helmet-light path is turned off, and the beam
                        // is lit only while it is wanted and the item reports it is in use.
                        if (item is FlashlightItem flashlight) { flashlight.usingPlayerHelmetLight = false; beam.Light.enabled = on && item.isBeingUsed; }
                    }
                if (item is FlashlightItem && player.helmetLight != null) player.helmetLight.enabled = false;
                // Owner-only battery sync at most once a second. The charge is clamped to 0..1 and
                // rounded to a percentage, for example 0.734 gives 73, and the RPC is sent only
                // when that number changes.
                if (item != null && item.IsOwner && item.insertedBattery != null && Time.unscaledTime >= mount.NextBattery)
                {
                    mount.NextBattery = Time.unscaledTime + 1f;
                    int charge = Mathf.RoundToInt(Mathf.Clamp01(item.insertedBattery.charge) * 100f);
                    if (charge != mount.Battery) { mount.Battery = charge; item.SyncBatteryServerRpc(charge); }
                }
                // The fallback lights cover an empty slot as well as a depleted item, whenever the
                // light is enabled.
                bool fallback = equipped.Enabled && !charged; mount.Core.enabled = mount.Spill.enabled = fallback;
                mount.Core.cullingMask = MercenaryLightMask.Resolve(-1, mount.Core.cullingMask, playerLayer, cullFactory); mount.Spill.cullingMask = MercenaryLightMask.Resolve(-1, mount.Spill.cullingMask, playerLayer, cullFactory);
                mount.Core.color = mount.Spill.color = MercenaryLightSettings.Tint;
                // With the defaults: core intensity 120 × 0.75 = 90, spill 90 × 0.16 = 14.4, core
                // range 18, spill range 11.7.
                mount.Core.intensity = MercenaryLightSettings.Intensity.Value * 0.75f; mount.Spill.intensity = mount.Core.intensity * MercenaryLightSettings.Spill.Value;
                mount.Core.range = MercenaryLightSettings.Range.Value; mount.Spill.range = mount.Core.range * .65f;
                // With the default angle 48 the inner angle is 26.4, and the spill angle is
                // min(150, 81.6) = 81.6; only the core may cast shadows.
                mount.Core.spotAngle = MercenaryLightSettings.Angle.Value; mount.Core.innerSpotAngle = mount.Core.spotAngle * .55f;
                mount.Spill.spotAngle = Mathf.Min(150f, mount.Core.spotAngle * 1.7f);
                mount.Core.shadows = MercenaryLightSettings.Shadows.Value ? LightShadows.Soft : LightShadows.None; mount.Spill.shadows = LightShadows.None;
            }
            // The keys are copied to an array first, so removing mounts does not modify the
            // dictionary being enumerated.
            foreach (ulong id in mounts.Keys.Where(id => !live.Contains(id)).ToArray()) { Release(mounts[id]); UnityEngine.Object.Destroy(mounts[id].Root); mounts.Remove(id); }
        }

        /// <summary>
        /// Returns a flat array with 8 floats per lit beam: origin xyz, unit direction xyz, range,
        /// and the cosine of the half spot angle (48 degrees gives cos 24° ≈ 0.914). Lights with
        /// zero range or angle are skipped.
        /// </summary>
        public static float[] RealRays()
        {
            var rays = new List<float>();
            void Add(Light beam, Vector3 origin, Vector3 direction)
            {
                if (beam == null || beam.range <= 0 || beam.spotAngle <= 0) return;
                direction = direction.normalized;
                rays.AddRange(new[] { origin.x, origin.y, origin.z, direction.x, direction.y, direction.z, beam.range, Mathf.Cos(beam.spotAngle * .5f * Mathf.Deg2Rad) });
            }
            foreach (var entry in mounts)
            {
                var mount = entry.Value; var item = mount.Item;
                if (item == null || mount.Adapter == null || !mount.Adapter.CanActivate(item) || mount.Adapter.Charge(item) == 0f) continue;
                bool enabled = equipment.TryGetValue(entry.Key, out var equipped) && equipped.Enabled;
                // As in Tick, the local player's enabled flag comes from controller state rather
                // than the equipment map.
                if (Controller.Player?.actualClientId == entry.Key) enabled = Controller.Instance.State.FlashlightEnabled;
                if (!enabled) continue;
                foreach (var beam in mount.Beams)
                    if (item is FlashlightItem native ? beam.Light == native.flashlightBulb : beam.Light.type == LightType.Spot)
                        Add(beam.Light, mount.Root.transform.position, mount.Root.transform.forward);
            }
            if (Time.unscaledTime >= beamSearchAt) { beamSearchAt = Time.unscaledTime + .5f; nativeLights = UnityEngine.Object.FindObjectsOfType<FlashlightItem>(); }
            foreach (var native in nativeLights)
            {
                // Items for which AshleyFlashlight.Active holds are handled first, with no holder
                // checks, and add a ray only while the interference level is below 2.
                if (native != null && AshleyFlashlight.Active(native) && native.isBeingUsed && native.flashlightBulb != null)
                {
                    var bulb = native.flashlightBulb;
                    if (Mathf.Max(native.flashlightInterferenceLevel, FlashlightItem.globalFlashlightInterferenceLevel) < 2)
                        Add(bulb, bulb.transform.position, bulb.transform.forward);
                    continue;
                }
                // Other flashlights count only when in use and held by a living player for whom
                // IsLeon does not hold, since those players are covered by mounts above.
                if (native == null || !native.isBeingUsed || native.playerHeldBy == null || native.playerHeldBy.isPlayerDead || LeonSuit.IsLeon(native.playerHeldBy)) continue;
                if (FlashlightAdapters.Find(native)?.CanActivate(native) != true) continue;
                // The helmet light stands in for the bulb when the item is flagged to use it.
                var source = native.usingPlayerHelmetLight ? native.playerHeldBy.helmetLight : native.flashlightBulb;
                if (source != null) Add(source, source.transform.position, source.transform.forward);
            }
            return rays.ToArray();
        }

        /// <summary>
        /// Returns the actual Light components that are enabled with positive intensity, gathered
        /// from mounts and from the cached flashlight scan under the same holder rules as RealRays.
        /// </summary>
        public static Light[] RealBeams()
        {
            var lights = new List<Light>();
            foreach (var mount in mounts.Values)
                if (mount.Item != null && mount.Adapter != null && mount.Adapter.Charge(mount.Item) != 0f && mount.Item.isBeingUsed)
                    foreach (var beam in mount.Beams)
                        if (beam.Light != null && beam.Light.enabled && beam.Light.intensity > 0) lights.Add(beam.Light);
            if (Time.unscaledTime >= beamSearchAt) { beamSearchAt = Time.unscaledTime + .5f; nativeLights = UnityEngine.Object.FindObjectsOfType<FlashlightItem>(); }
            foreach (var native in nativeLights)
            {
                if (native != null && AshleyFlashlight.Active(native) && native.isBeingUsed)
                {
                    if (native.flashlightBulb != null && native.flashlightBulb.enabled && native.flashlightBulb.intensity > 0f)
                        lights.Add(native.flashlightBulb);
                    continue;
                }
                if (native == null || !native.isBeingUsed || native.playerHeldBy == null || LeonSuit.IsLeon(native.playerHeldBy) || native.playerHeldBy.isPlayerDead) continue;
                // Here usability is a direct battery check rather than an adapter query.
                bool usable = !native.itemProperties.requiresBattery || (native.insertedBattery != null && native.insertedBattery.charge > 0f);
                if (!usable) continue;
                var source = native.usingPlayerHelmetLight ? native.playerHeldBy.helmetLight : native.flashlightBulb;
                if (source != null && source.enabled && source.intensity > 0f) lights.Add(source);
            }
            // Distinct removes any light reached by more than one of these paths.
            return lights.Distinct().ToArray();
        }

        /// <summary>
        /// Drops the client's equipment and mount; if the player is still listed, the next Tick
        /// creates a new mount with default equipment.
        /// </summary>
        internal static void ForgetPeer(ulong client)
        {
            equipment.Remove(client);
            if (mounts.TryGetValue(client, out var mount)) { mounts.Remove(client); Release(mount); if (mount.Root != null) UnityEngine.Object.Destroy(mount.Root); }
        }

        public static void Clear()
        {
            // Resetting the deadline makes the next RealRays or RealBeams call scan again.
            beamSearchAt = 0f; nativeLights = Array.Empty<FlashlightItem>();
            foreach (var mount in mounts.Values) { Release(mount); if (mount.Root != null) UnityEngine.Object.Destroy(mount.Root); }
            mounts.Clear();
            equipment.Clear();
            foreach (var entry in layers) if (entry.Key != null) entry.Key.layer = entry.Value;
            layers.Clear();
            foreach (var entry in ownShadows) if (entry.Key != null) entry.Key.shadowCastingMode = entry.Value;
            ownShadows.Clear(); lastNative = lastView = lastWeapon = lastBody = null;
            // Removes the camera bit only if Tick added it.
            if (litCamera != null && !cameraHadPlayerLayer) litCamera.cullingMask &= ~(1 << PlayerLayer);
            litCamera = null;
        }
    }

    /// <summary>
    /// Tick and CheckReset read these entries unguarded, so Initialize must run before the first
    /// Tick.
    /// </summary>
    public static class MercenaryLightSettings
    {
        public static BepInEx.Configuration.ConfigEntry<float> Intensity, Range, Angle, Spill, Sway, Follow;
        public static BepInEx.Configuration.ConfigEntry<string> Colour;
        public static BepInEx.Configuration.ConfigEntry<bool> Shadows, ResetDefaults;

        public static void Initialize(BepInEx.Configuration.ConfigFile file)
        {
            // Each numeric entry is bound with an acceptable range that the configuration file
            // enforces.
            Intensity = file.Bind("Flashlight", "Intensity", 120f, new BepInEx.Configuration.ConfigDescription("RE4-style built-in central light before the 0.75 brightness gain. Unity adaptation; not a measured retail photometric value.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 1000f)));
            Range = file.Bind("Flashlight", "Range", 18f, new BepInEx.Configuration.ConfigDescription("Built-in beam range in LC world units.", new BepInEx.Configuration.AcceptableValueRange<float>(2f, 40f)));
            Angle = file.Bind("Flashlight", "Angle", 48f, new BepInEx.Configuration.ConfigDescription("Built-in core cone angle in degrees.", new BepInEx.Configuration.AcceptableValueRange<float>(15f, 100f)));
            Spill = file.Bind("Flashlight", "Spill", .16f, new BepInEx.Configuration.ConfigDescription("Peripheral light intensity relative to the core.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            Sway = file.Bind("Flashlight", "Sway", .35f, new BepInEx.Configuration.ConfigDescription("Subtle beam sway in degrees; zero disables it.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 3f)));
            Follow = file.Bind("Flashlight", "FollowSmoothing", 16f, new BepInEx.Configuration.ConfigDescription("Aim follow response; larger is quicker.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 60f)));
            Colour = file.Bind("Flashlight", "Color", "#FFF1DC", "Built-in warm-neutral beam colour in HTML hex format.");
            Shadows = file.Bind("Flashlight", "Shadows", true, "Built-in core casts environment shadows. Character renderer layers are excluded from this light.");
            ResetDefaults = file.Bind("Flashlight", "RE4Defaults", false, "Set true to reset only the built-in flashlight profile. Automatically returns to false.");
        }
        /// <summary>
        /// Writes the same defaults that Initialize binds and clears the flag last, so a reset
        /// request is handled once.
        /// </summary>
        public static void CheckReset()
        {
            if (!ResetDefaults.Value) return;
            Intensity.Value = 120f; Range.Value = 18f; Angle.Value = 48f; Spill.Value = .16f;
            Sway.Value = .35f; Follow.Value = 16f; Colour.Value = "#FFF1DC"; Shadows.Value = true; ResetDefaults.Value = false;
        }
        /// <summary>
        /// Parsed on every access; an invalid string falls back to the RGB equivalent of the
        /// default hex colour.
        /// </summary>
        public static Color Tint => ColorUtility.TryParseHtmlString(Colour.Value, out var colour) ? colour : new Color(1f, .945f, .863f);
    }
}
