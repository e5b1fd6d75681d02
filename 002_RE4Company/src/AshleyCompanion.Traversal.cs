using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace RE4Company {
    public static partial class AshleyCompanion {
        public static void TickSpawnTest() {
            // The overlay is hidden, not destroyed, once the session disconnects or testUntil has
            // passed.
            if (!Session.Connected || Time.unscaledTime >= testUntil) {
                if (testRoot != null) testRoot.SetActive(false);
                return;
            }
            // CreateSpawnTest builds the overlay lazily; if it fails, nothing is shown this frame
            // and the next tick tries again.
            if (testRoot == null && !CreateSpawnTest()) return;
            testRoot.SetActive(true);
            testLabel.text = testMessage;
            var p = Controller.Player;
            // The marker needs locating switched on, an active companion, a local player with a
            // camera, and no input overlay or quick menu open.
            bool ready = locateTest && Active && p != null && p.gameplayCamera != null
                && !Controller.Instance.InputOverlay
                && !(p.quickMenuManager?.isMenuOpen ?? false);
            testMarker.gameObject.SetActive(ready);
            if (!ready) return;
            var point = Position + Vector3.up;
            var camera = p.gameplayCamera;
            var viewport = camera.WorldToViewportPoint(point);
            var local = camera.transform.InverseTransformPoint(point);
            float w = testRect.rect.width, h = testRect.rect.height;
            // Viewport coordinates run 0..1, so subtracting .5 and scaling by the rect size gives
            // an offset from the centre; viewport x .75 on a 1920-wide rect gives x = 480.
            float x = (viewport.x - .5f) * w, y = (viewport.y - .5f) * h;
            // A point behind the camera projects mirrored, so the marker is pinned to the left or
            // right edge by the sign of the camera-local x and centred vertically.
            if (viewport.z <= 0) {
                x = (local.x >= 0 ? 1 : -1) * (w * .5f - 110);
                y = 0;
            }
            // Margins are 110 px at each side, 26 px at the bottom and 80 px at the top;
            // Mathf.Max(0, …) keeps the bounds from crossing when the rect is very small.
            x = Mathf.Clamp(x, -Mathf.Max(0, w * .5f - 110), Mathf.Max(0, w * .5f - 110));
            y = Mathf.Clamp(y, -Mathf.Max(0, h * .5f - 26), Mathf.Max(0, h * .5f - 80));
            testMarker.anchoredPosition = new Vector2(x, y);
            // F0 rounds the distance to whole metres.
            testMarkerLabel.text = $"ASHLEY — {Vector3.Distance(p.transform.position, Position):F0} m\n" +
                (State.Inside ? "Inside facility" : "Outside facility") + (viewport.z <= 0 ? " — behind you" : "");
        }

        /// <summary>True while an enemy holds Ashley.</summary>
        public static bool IsRestrained() => State.Captured;

        /// <summary>
        /// Only one enemy can grab the shared body, and only if Vulnerable allows it.
        /// The host alone tracks the capture.
        /// </summary>
        public static void EnemyRestraint(EnemyAI enemy, bool held) {
            // Clients never track capture; their Captured flag comes from the host's replicated
            // state.
            if (!Session.Host) return;
            // Only the first enemy to grab, or that same enemy again, can hold her; each held
            // report pushes captureUntil half a second ahead.
            if (held && Vulnerable && (capturer == null || capturer == enemy)) {
                capturer = enemy;
                captureUntil = Time.time + .5f;
                State.Captured = true;
            } else if (!held && capturer == enemy) {
                ReleaseEnemyPose(true);
                // While a paired stage is still running, the capturer and Captured flag stay set
                // even after the pose is released.
                if (State.PairStage == AshleyPairStage.None) {
                    capturer = null;
                    State.Captured = false;
                }
            }
        }

        /// <summary>The only valid hostile player for this shared Ashley body.</summary>
        public static PlayerControllerB EnemyTarget() {
            // Returning null on clients or when she is not vulnerable leaves the enemy with no
            // companion target.
            if (!Session.Host || !Vulnerable) return null;
            // The proxy is built once, survives scene loads, and stays inactive with its
            // controller, camera and animator disabled, so it only carries data for enemy checks.
            if (targetRoot == null) {
                targetRoot = new GameObject("RE4 NPC contact view (not a player)");
                targetRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(targetRoot);
                target = targetRoot.AddComponent<PlayerControllerB>();
                target.enabled = false;
                // Both client ids use TargetIdentity so id-based comparisons find the proxy.
                target.playerClientId = TargetIdentity;
                target.actualClientId = TargetIdentity;
                target.playerUsername = "Ashley";
                // A distinct scan/visibility proxy, not the local player's inventory.
                target.ItemSlots = Array.Empty<GrabbableObject>();
                target.thisController = targetRoot.AddComponent<CharacterController>();
                target.thisController.enabled = false;
                target.thisController.radius = .28f;
                target.thisController.height = AshleyLocomotionRules.StandingHeight;
                target.thisController.center = Vector3.up * 1.025f;
                var eye = new GameObject("Ashley vision");
                eye.transform.SetParent(targetRoot.transform, false);
                // The disabled camera sits 1.9 m up and serves as the proxy's eye for sight
                // checks.
                eye.transform.localPosition = Vector3.up * 1.9f;
                target.gameplayCamera = eye.AddComponent<Camera>();
                target.gameplayCamera.enabled = false;
                target.playerBodyAnimator = targetRoot.AddComponent<Animator>();
                target.playerBodyAnimator.enabled = false;
            }
            // Keep the proxy on Ashley's shared body.
            targetRoot.transform.position = Position;
            targetRoot.transform.rotation = Quaternion.Euler(0, State.Yaw, 0);
            // The look vector is used only when its length exceeds .1; otherwise the eye faces
            // along the body yaw.
            target.gameplayCamera.transform.rotation = State.Look.sqrMagnitude > .01f
                ? Quaternion.LookRotation(State.Look) : targetRoot.transform.rotation;
            // These fields are rewritten on every call so enemy logic sees current health, inside
            // and ship flags, sprinting and ladder state.
            target.isPlayerControlled = true;
            target.isPlayerDead = State.Health <= 0;
            target.health = State.Health;
            target.isInsideFactory = State.Inside;
            target.isInHangarShipRoom = State.InShip;
            target.isSprinting = running && State.Speed > .1f;
            target.isClimbingLadder = State.Mode == AshleyMode.Climbing;
            return target;
        }

        /// <summary>
        /// Reference equality with the proxy; null or any real player gives false.
        /// </summary>
        public static bool IsTarget(PlayerControllerB player) => player != null && player == target;

        /// <summary>Routes enemy damage aimed at the proxy to Ashley.</summary>
        public static bool EnemyDamage(PlayerControllerB player, int amount) {
            // Returning false tells the caller the hit belongs to a real player.
            if (!IsTarget(player)) return false;
            Damage(amount);
            // The proxy mirrors the new health at once so checks later in the same frame see it.
            if (target != null) {
                target.health = State.Health;
                target.isPlayerDead = State.Health <= 0;
            }
            return true;
        }

        public static bool EnemyFatal(PlayerControllerB player) {
            if (!IsTarget(player)) return false;
            // Clearing damageUntil first lets this kill go through Damage whatever value that
            // field held before.
            damageUntil = 0;
            Damage(int.MaxValue);
            if (target != null) {
                target.health = 0;
                target.isPlayerDead = true;
            }
            return true;
        }

        /// <summary>Drops only the transient PlayerControllerB identity without damaging Ashley.</summary>
        static void ClearTarget() {
            // Unity destroys the object at the end of the frame, but the references are dropped
            // now so the next EnemyTarget builds a fresh proxy; capture state is cleared with it.
            if (targetRoot != null) UnityEngine.Object.Destroy(targetRoot);
            targetRoot = null;
            target = null;
            capturer = null;
            captureUntil = 0;
        }

        /// <summary>
        /// Resets traversal bookkeeping without moving the body, changing motion or resuming
        /// navigation, unlike FinishTraversal.
        /// </summary>
        static void ClearTraversal() {
            State.Traversing = false;
            traversalRetryAt = traversalAt = traversalProgress = 0;
            traversalRetreat = false;
            traversalRole = "";
        }

        /// <summary>
        /// A landing must be only a tiny step off a hard floor. This rejects the
        /// edge of fences and waist walls while accepting ordinary rough ground.
        /// </summary>
        static bool TraversalLanding(Vector3 point, out Vector3 feet) {
            feet = default;
            if (!GroundRay(point, 1.7f, 2.8f, out var hit)) return false;
            // Feet sit 1.5 cm above the hit point.
            feet = hit.point + Vector3.up * .015f;
            // The navmesh must lie within .4 m of the feet, and within .4 m vertically; with no
            // agent every area (-1) counts.
            if (!NavMesh.SamplePosition(feet, out var nav, .4f, agent?.areaMask ?? -1) ||
                Mathf.Abs(nav.position.y - feet.y) > .4f) return false;
            if (!BodyClear(feet, BodyHeight, 0f) || LandingPlayerOccupied(feet)) return false;
            // Four probes .24 m out must each find ground within .2 m of the centre height; on a
            // fence top or wall edge at least one probe falls away and the landing is refused.
            Vector3[] probes = { Vector3.right * .24f, -Vector3.right * .24f,
                Vector3.forward * .24f, -Vector3.forward * .24f };
            foreach (var probe in probes)
                if (!GroundRay(feet + probe, .2f, .3f, out var around) ||
                    Mathf.Abs(around.point.y - hit.point.y) > .2f) return false;
            // Any overlapping KillLocalPlayer with justDamage false, trigger colliders included,
            // rejects the landing.
            return !Physics.OverlapCapsule(feet + Vector3.up * .3f,
                feet + Vector3.up * (BodyHeight - .3f), AshleyLocomotionRules.Radius,
                ~0, QueryTriggerInteraction.Collide).Any(c =>
                    c.GetComponentInParent<KillLocalPlayer>() is { justDamage: false });
        }

        static bool TraversalSweep(Vector3 from, Vector3 to) {
            var d = to - from;
            float dist = d.magnitude;
            // A zero-length step counts as passable.
            if (dist < 1e-5f) return true;
            if (!CanSweep(from, d, BodyHeight)) return false;
            // Reject moving into a floor-like face along the arc.
            foreach (var hit in Physics.CapsuleCastAll(from + Vector3.up * .265f,
                from + Vector3.up * (BodyHeight - .265f), .265f,
                d / dist, dist, AshleyBodyMask, QueryTriggerInteraction.Ignore)) {
                // A hit blocks only when it is floor-like (normal.y at least .65, about 49° or
                // flatter), lies within the step and the motion points into its plane.
                if (!IgnoreBody(hit.collider) && hit.normal.y >= .65f &&
                    hit.distance <= dist + 1e-6f &&
                    // A depenetrated start is tolerated only when the body still
                    // moves away from, not deeper into, that hit plane.
                    Vector3.Dot(d, hit.normal) < -1e-5f) return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the same lethal-volume test as TraversalLanding, for points along the arc.
        /// </summary>
        static bool TraversalHazard(Vector3 point) => Physics.OverlapCapsule(
            point + Vector3.up * .3f, point + Vector3.up * (BodyHeight - .3f),
            AshleyLocomotionRules.Radius, ~0, QueryTriggerInteraction.Collide).Any(c =>
                c.GetComponentInParent<KillLocalPlayer>() is { justDamage: false });

        /// <summary>One continuous path: lift, glide, and settle, or step off and fall for a drop.</summary>
        static Vector3 TraversalPoint(float t) {
            // A drop slides horizontally for the first 40% to a point above the landing, 6 cm over
            // the start height, then falls with squared easing; at t = .7 it has covered (.3/.6)²
            // = 25% of the fall.
            t = Mathf.Clamp01(t);
            if (traversalRole == "drop") {
                var ledge = new Vector3(traversalTo.x, traversalFrom.y + .06f, traversalTo.z);
                return t < .4f ? Vector3.Lerp(traversalFrom, ledge, t / .4f)
                    : Vector3.Lerp(ledge, traversalTo, Mathf.Pow((t - .4f) / .6f, 2));
            }
            // Vaults and climbs lift over 0–.3, glide at the apex over .3–.72 and settle over
            // .72–1, each smoothstepped; t = .51 is exactly the middle of the glide.
            var up = new Vector3(traversalFrom.x, traversalApex, traversalFrom.z);
            var down = new Vector3(traversalTo.x, traversalApex, traversalTo.z);
            if (t < .3f) return Vector3.Lerp(traversalFrom, up, Mathf.SmoothStep(0, 1, t / .3f));
            if (t < .72f) return Vector3.Lerp(up, down, Mathf.SmoothStep(0, 1, (t - .3f) / .42f));
            return Vector3.Lerp(down, traversalTo, Mathf.SmoothStep(0, 1, (t - .72f) / .28f));
        }

        /// <summary>Starts a scripted vault, climb or drop toward a validated landing.</summary>
        static bool BeginTraversal(Vector3 candidate, Vector3 goal) {
            // The landing is validated first and its ground-snapped feet replace the raw
            // candidate.
            if (hostRoot == null || agent == null || !TraversalLanding(candidate, out var to)) return false;
            var from = Position + Vector3.up * State.GroundVisualOffset;
            var delta = to - from;
            var horizontalDelta = delta;
            horizontalDelta.y = 0;
            // Keep the hop short and require that it brings Ashley nearer the goal.
            if (horizontalDelta.magnitude < .4f || horizontalDelta.magnitude > 2.6f ||
                delta.y > MaxClimb || delta.y < -2.5f ||
                Vector3.Distance(to, goal) + .25f >= Vector3.Distance(from, goal)) return false;
            // A height change beyond ±.35 m picks drop or climb; anything flatter is a vault.
            var role = delta.y < -.35f ? "drop" : delta.y > .35f ? "climb" : "vault";
            // A vault is attempted only when something actually blocks the body ahead; otherwise
            // ordinary walking applies.
            if (role == "vault" && !BlockingHits(from, horizontalDelta, BodyHeight, 0f, .35f).Any()) return false;
            if (!BodyClear(from, BodyHeight, 0f) || TraversalHazard(from)) return false;
            // The arc rises above both endpoints and clears any obstacle found midway.
            var apex = Mathf.Max(from.y, to.y) + (role == "climb" ? .2f : .65f);
            // For vaults and climbs a ground ray at the midpoint raises the apex to 10 cm over any
            // obstacle found there.
            if (role != "drop" && GroundRay(from + horizontalDelta * .5f, 1.7f, .3f, out var obstacle))
                apex = Mathf.Max(apex, obstacle.point.y + .1f);
            // Too tall an obstacle to clear.
            if (apex - from.y > 1.65f) return false;
            // TraversalPoint reads these fields, so they must be set before the arc is sampled; if
            // the sampling then rejects, they stay set but Traversing stays false.
            traversalFrom = from;
            traversalTo = to;
            traversalApex = apex;
            traversalRole = role;
            var previous = from;
            // Each of 32 samples must fit the body, not be cut short by other actors (ActorLimit
            // at least .99), pass the sweep from the previous sample and avoid hazards.
            for (int i = 1; i <= 32; i++) {
                var point = TraversalPoint(i / 32f);
                if (!BodyClear(point, BodyHeight, 0f) || ActorLimit(point - previous, previous) < .99f ||
                    !TraversalSweep(previous, point)) return false;
                if (TraversalHazard(point)) return false;
                previous = point;
            }
            // From here the move is committed: ground navigation pauses and the body turns toward
            // the horizontal heading.
            Stop();
            PauseGroundNavigation();
            rejectedLink = false;
            hostRoot.transform.rotation = Quaternion.LookRotation(horizontalDelta);
            State.Yaw = hostRoot.transform.eulerAngles.y;
            State.Traversing = true;
            traversalRetreat = false;
            traversalProgress = 0;
            traversalAt = Time.time;
            // Duration comes from the costume's clip at 30 fps, at least .5 s; MaxFrame 44 gives
            // 45/30 = 1.5 s.
            traversalDuration = Mathf.Max(.5f,
                (OriginalMotion.Clip("ashley_" + costumes[State.Costume] + "_" + role).MaxFrame + 1) / 30f);
            SetMotion(role);
            Broadcast();
            return true;
        }

        static bool TryTraversal(Vector3 goal) {
            // An ongoing traversal reports success so the caller does not route normally
            // meanwhile.
            if (State.Traversing) return true;
            // Besides mode and crouch, she must be on the same inside/outside side as her leader;
            // a missing leader compares as unequal and also blocks.
            if (Time.time < traversalRetryAt || State.Mode is not (AshleyMode.Following or AshleyMode.Collecting)
                || State.Crouching || State.Inside != Session.FindPlayer(State.Leader)?.isInsideFactory) return false;
            // The throttle is set before any search, so a failed search is not repeated for .6 s.
            traversalRetryAt = Time.time + .6f;
            var flat = goal - Position;
            flat.y = 0;
            if (flat.magnitude < .6f) return false;
            var dir = flat.normalized;
            var from = Position;
            // Only try a vault when the way ahead is blocked.
            bool navBlocked = agent == null || !agent.enabled || !agent.isOnNavMesh ||
                NavMesh.Raycast(from, from + dir * .9f, out _, agent.areaMask);
            if (!navBlocked && !BlockingHits(from, dir * .8f, BodyHeight, 0f, .35f).Any()) return false;
            // Twelve candidates are tried, straight ahead then ±25°, nearest distance first; the
            // first accepted one starts.
            foreach (var yaw in new float[] { 0, 25, -25 })
                foreach (var distance in new float[] { .8f, 1.25f, 1.8f, 2.4f })
                    if (BeginTraversal(from + Quaternion.Euler(0, yaw, 0) * dir * distance, goal)) return true;
            return false;
        }

        static void FinishTraversal(bool navigation) {
            State.Traversing = false;
            State.Position = Position;
            traversalRole = "";
            // A one-second cooldown stops an immediate new attempt; with navigation false the
            // agent stays paused.
            traversalRetryAt = Time.time + 1;
            routeAt = 0;
            fallSpeed = 0;
            SetMotion("idle");
            if (navigation) ResumeNavigation();
            Broadcast();
        }

        static void TickTraversal() {
            if (!State.Traversing || hostRoot == null) return;
            // The landing phase only waits for its clip to end.
            if (traversalRole == "land") {
                if (Time.time - traversalAt >= traversalDuration) FinishTraversal(true);
                return;
            }
            // The landing is rechecked every tick; if it vanished or shifted more than 15 cm in
            // height, the move reverses along the same arc and never turns forward again.
            if (!traversalRetreat && (!TraversalLanding(traversalTo, out var committed) ||
                Mathf.Abs(committed.y - traversalTo.y) > .15f))
                traversalRetreat = true;
            // Frame time is capped at .05 s so a hitch cannot skip far along the arc; a 16 ms
            // frame on a 1.5 s move adds about .0107.
            float step = Mathf.Min(Time.deltaTime, .05f) / traversalDuration;
            float candidateProgress = Mathf.Clamp01(traversalProgress + (traversalRetreat ? -step : step));
            var to = TraversalPoint(candidateProgress);
            var previous = Position;
            // A step counts only if every check passes and StepBody leaves the body within 5 mm of
            // the target; a negligible move is accepted outright.
            bool accepted = (to - Position).sqrMagnitude < 1e-6f ||
                (BodyClear(to, BodyHeight, 0f) && !TraversalHazard(to) &&
                ActorLimit(to - Position) >= .99f && TraversalSweep(Position, to) && StepBody(to, false)
                && Vector3.Distance(Position, to) < .005f);
            if (accepted) {
                traversalProgress = candidateProgress;
                traversalAt = Time.time;
            } else {
                // A refused step restores the position; 1.5 s without progress forces a retreat
                // and 3 s aborts in place without resuming navigation.
                hostRoot.transform.position = previous;
                if (Time.time - traversalAt > 3f) { FinishTraversal(false); return; }
                else if (Time.time - traversalAt > 1.5f) traversalRetreat = true;
            }
            State.Position = Position;
            // A retreat ends back at the start, while forward progress reaching 1 switches to the
            // landing clip.
            if (traversalRetreat && traversalProgress <= 0) FinishTraversal(true);
            else if (!traversalRetreat && traversalProgress >= 1) {
                traversalRole = "land";
                SetMotion("land");
                traversalAt = Time.time;
                traversalDuration = (OriginalMotion.Clip("ashley_" + costumes[State.Costume] + "_land").MaxFrame + 1) / 30f;
                Broadcast();
            }
        }

        /// <summary>Direct line-of-sight test from a turret to the companion's center.</summary>
        static bool TurretVisible(Turret turret, float divisor) {
            // Turrets never see her between rounds, while the ship leaves, when inactive or when
            // missing aim points.
            if (!Vulnerable || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase ||
                StartOfRound.Instance.shipIsLeaving || !turret.turretActive ||
                turret.centerPoint == null || turret.aimPoint == null) return false;
            var point = Position + Vector3.up; // Eye, not the replicated feet root.
            var origin = turret.centerPoint.position;
            var to = point - origin;
            // Visible means within 30 m, inside rotationRange/divisor of the aim direction, and
            // with no room collider on the line; a larger divisor narrows the cone.
            return to.magnitude <= 30f
                && Vector3.Angle(turret.aimPoint.forward, to) <= turret.rotationRange / divisor
                && !Physics.Linecast(origin, point, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>True when a turret targets a player or Ashley.</summary>
        public static bool TurretHasTarget(Turret turret) => turret.targetPlayerWithRotation != null
            || (npcTurrets.Contains(turret.NetworkObjectId) && Vulnerable);

        /// <summary>Maintains the protected actual target for scan/mode gates.</summary>
        public static void TurretTargetTick(Turret turret) {
            // Only the host decides, and each turret is rechecked at most every .25 s.
            if (!Session.Host || !turret.IsSpawned) return;
            if (turretChecks.TryGetValue(turret, out var next) && Time.time < next) return;
            turretChecks[turret] = Time.time + .25f;
            bool wasNpc = npcTurrets.Contains(turret.NetworkObjectId);
            // An already locked turret keeps her in its full range (divisor 1), while a new lock
            // needs the narrower 1.35 cone, so the lock does not flicker at the edge.
            bool visible = TurretVisible(turret, wasNpc ? 1 : 1.35f);
            // A living player nearer the turret than Ashley keeps its target.
            var player = turret.targetPlayerWithRotation;
            if (player != null && !player.isPlayerDead && Vector3.Distance(player.transform.position,
                turret.centerPoint.position) < Vector3.Distance(Position, turret.centerPoint.position)) {
                visible = false;
            }
            // Berserk never locks onto Ashley.
            if (turret.turretMode == TurretMode.Berserk) visible = false;
            // A packet goes out only when the lock changes; every peer, host included, applies it
            // through AcceptTurret.
            if (wasNpc == visible) return;
            Session.Instance.Broadcast(new Packet { Op = "ashleyturret", Client = turret.NetworkObjectId,
                Index = visible ? 1 : 0 });
        }

        public static void AcceptTurret(ulong id, bool active) {
            // Add and Remove keep the local list of turrets locked onto her in step with the host.
            if (active) npcTurrets.Add(id); else npcTurrets.Remove(id);
        }

        internal static void SendTurrets(ulong client) {
            // Replays every current lock to one client so a late joiner matches the host.
            foreach (var id in npcTurrets)
                Session.Instance.Deliver(client, new Packet { Op = "ashleyturret", Client = id, Index = 1 });
        }

        public static bool SetTurretTarget(Turret turret) {
            // True lets the turret's own player targeting run; false means it now aims at her
            // anchor.
            if (!npcTurrets.Contains(turret.NetworkObjectId) || !Vulnerable) return true;
            if (turretAnchor == null) {
                var anchor = new GameObject("Ashley turret aim (NPC, not a player)");
                UnityEngine.Object.DontDestroyOnLoad(anchor);
                turretAnchor = anchor.transform;
            }
            // The anchor sits one metre above her feet, matching the point used in TurretVisible.
            turretAnchor.position = Position + Vector3.up;
            turret.targetTransform = turretAnchor;
            return false;
        }

        // Applies a firing turret's hit to Ashley when she is the nearer target.
        public static bool TurretShot(Turret turret, float divisor, bool detection, PlayerControllerB actual) {
            // Only the host's real firing pass counts: no detection pass, divisor 3, Firing or
            // Berserk mode, and her inside the narrow cone.
            if (!Session.Host || detection || divisor != 3f ||
                !(turret.turretMode == TurretMode.Firing || turret.turretMode == TurretMode.Berserk)
                || !TurretVisible(turret, 3f)) return false;
            // A living player nearer the turret takes the shot instead.
            if (actual != null && !actual.isPlayerDead &&
                Vector3.Distance(actual.transform.position, turret.centerPoint.position) <
                Vector3.Distance(Position, turret.centerPoint.position)) return false;
            DamageNative(AshleyHealth.FromLethalDamage(50), .2f);
            return true;
        }

        static void ClearTurrets() {
            npcTurrets.Clear();
            turretChecks.Clear();
            if (turretAnchor != null) UnityEngine.Object.Destroy(turretAnchor.gameObject);
            turretAnchor = null;
        }

        static void LoadGameplayVoices() {
            // The table is read from disk on first use and reused afterwards.
            gameplayVoices ??= UiDataJson.Read<GameplayVoiceData>(File.ReadAllText(
                Path.Combine(Plugin.AssetPath, "ashley_audio.json")), "Ashley gameplay voices");
        }

        public static void GameplayVoice(string role, int variation) {
            LoadGameplayVoices();
            string bank = "pl01";
            if (QuietNow()) return;
            if (!gameplayVoices.roles.TryGetValue(role, out var choices) || choices.Length == 0) return;
            // The uint cast keeps the index non-negative; variation 7 with three choices picks
            // index 1.
            int cue = choices[(uint)variation % choices.Length];
            if (!gameplayVoices.cues.TryGetValue(cue.ToString(), out var wave)) return;
            // The rescue call carries up to 120 m; other lines fade out by 35 m.
            PlayAshleyVoice(bank, wave, role == "rescue_call" ? 120 : 35);
        }

        /// <summary>
        /// She stays silent when her Quiet flag is set or any MouthDogAI is within QuietRadius.
        /// </summary>
        static bool QuietNow() => State.Quiet || NearbyEnemies().OfType<MouthDogAI>().Any(e =>
            Vector3.Distance(e.transform.position, Position) <= AshleyLocomotionRules.QuietRadius);

        static void PlayAshleyVoice(string bank, int wave, float range = 35f) {
            if (QuietNow()) return;
            // A single shared 3D source is made once and kept across scenes; a new line replaces
            // any playing one.
            if (ashleyVoice == null) {
                var go = new GameObject("Ashley voice");
                UnityEngine.Object.DontDestroyOnLoad(go);
                ashleyVoice = go.AddComponent<AudioSource>();
                ashleyVoice.playOnAwake = false;
                ashleyVoice.spatialBlend = 1;
                ashleyVoice.spatialize = false;
                ashleyVoice.dopplerLevel = 0;
                // Full volume within 2 meters, fading linearly to the range.
                ashleyVoice.minDistance = 2;
                ashleyVoice.maxDistance = 35f;
                ashleyVoice.rolloffMode = AudioRolloffMode.Linear;
            }
            // The mixer group is borrowed from the local player's item audio once that exists.
            if (ashleyVoice.outputAudioMixerGroup == null && Controller.Player?.itemAudio != null)
                ashleyVoice.outputAudioMixerGroup = Controller.Player.itemAudio.outputAudioMixerGroup;
            ashleyVoice.maxDistance = range;
            ashleyVoice.transform.position = Position;
            ashleyVoice.clip = Assets.Sound(bank, wave);
            ashleyVoice.volume = .2f;
            // voiceBusyUntil marks the end of this clip so new lines wait until it finishes.
            voiceBusyUntil = Time.time + ashleyVoice.clip.length;
            ashleyVoice.Play();
        }

        static void VoiceSilenceTick() {
            if (ashleyVoice != null) {
                // Follow Ashley's presentation so the spatial dialogue moves with the body.
                ashleyVoice.transform.position = Position;
                // A quiet condition cuts speech at once and clears the busy time.
                if (QuietNow()) { ashleyVoice.Stop(); voiceBusyUntil = 0; }
            }
        }

        /// <summary>
        /// Only the host emits; each emit advances voiceVariation, so successive lines cycle
        /// through the choices.
        /// </summary>
        static void EmitVoice(string role) {
            if (!Session.Host || !Active) return;
            // Broadcast a numbered cue so every client picks the same variation.
            Session.Instance.Broadcast(new Packet { Op = "ashleygamevoice", Text = role, Index = voiceVariation++ });
        }

        /// <summary>Calls for rescue once while cowering, when a living player is inside.</summary>
        static bool RescueCall() {
            // The call is one-shot: it needs a pending request, no earlier call, no rescue yet,
            // cowering mode, and some living controlled player inside.
            if (!rescueCallPending || rescueCalled || State.Rescued || State.Mode != AshleyMode.Cowering
                || !(StartOfRound.Instance?.allPlayerScripts?.Any(p =>
                    p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory) ?? false))
                return false;
            // While quiet or speaking, it stays pending and is retried next tick.
            if (QuietNow() || Time.time < voiceBusyUntil) return false;
            rescueCalled = true;
            rescueCallPending = false;
            EmitVoice("rescue_call");
            return true;
        }

        static void VoiceTick() {
            if (!Session.Host || !Active) return;
            if (RescueCall()) return;
            if (QuietNow() || State.Mode is AshleyMode.Hurt or AshleyMode.Dead || State.Captured) return;
            // The last motion is recorded before the busy check, so a transition that happens
            // during speech is consumed without its line.
            bool entered = lastVoiceMotion != State.Motion;
            lastVoiceMotion = State.Motion;
            if (Time.time < voiceBusyUntil) return;
            if (entered && State.Motion == "ladder_down_exit") { EmitVoice("ladder_exit"); return; }
            // Ambient lines are considered at most every 5 s.
            if (Time.time < ambientAt) return;
            ambientAt = Time.time + 5f;
            if (!Vulnerable || State.RootMotion || State.PairStage != AshleyPairStage.None) return;
            // With a visible enemy within 10 m while waiting, she calls for help only when her
            // leader is over 5 m away; a missing leader measures as distance 0.
            if (State.Mode == AshleyMode.Waiting
                    && NearbyEnemies().Any(e => Vector3.Distance(e.transform.position, Position) < 10f &&
                        Clear(Position + Vector3.up, e.transform.position + Vector3.up))) {
                var leader = Session.FindPlayer(State.Leader);
                if (Vector3.Distance(Position, leader?.transform.position ?? Position) > 5f) { EmitVoice("help"); return; }
            }
            // Order sets priority: wounded breathing, then ladder effort, then running breath.
            if (AshleyHealth.Wounded(State.NativeHealth)) { EmitVoice("wounded_breath"); return; }
            if (State.Mode == AshleyMode.Climbing) { EmitVoice("ladder_effort"); return; }
            if (running && State.Speed > .15f) EmitVoice("run_breath");
        }

        static void ClearVoices() {
            // Resets every voice timer and flag, and destroys the shared source so the next line
            // builds a new one.
            rescueCallPending = rescueCalled = false;
            voiceBusyUntil = ambientAt = 0;
            lastVoiceMotion = "";
            voiceVariation = 0;
            if (ashleyVoice != null) UnityEngine.Object.Destroy(ashleyVoice.gameObject);
            ashleyVoice = null;
        }
    }
}
