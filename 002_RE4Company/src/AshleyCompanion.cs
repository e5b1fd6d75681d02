/*
 * Gives the companion a physical presence: it carries one collectable item on an anchor, drops it
 * again, and moves a kinematic capsule body by sweeps and ground probes. Carrying state is shared
 * through State. The host records each drop with its item, point and an increasing revision, so
 * every peer applies that drop once through TryReleasedCargo and appliedRelease. Movement runs
 * through StepBody, which clips each step against players and enemies, steps up low ledges, slides
 * along walls and snaps to the floor. CreateCollision must run first, since the clearance and
 * sweep helpers report blocked or empty while clearanceShape is null.
 */
using GameNetcodeStuff;
using System;
using System.Linq;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using Random = UnityEngine.Random;

namespace RE4Company;

public static partial class AshleyCompanion {
    /// <summary>
    /// Highest release revision already acted on locally; a State.ReleaseRevision above it means a
    /// drop is still pending.
    /// </summary>
    static int appliedRelease;
    static CapsuleCollider body;
    /// <summary>
    /// Disabled trigger capsule that is switched on only for ComputePenetration tests, then
    /// switched off again.
    /// </summary>
    static CapsuleCollider clearanceShape;
    static float directUntil;
    static Vector3 directGoal;
    static Vector3 navGoal;
    static float directSpeed;
    static float fallSpeed;
    static GameObject hostRoot;
    static NavMeshAgent agent;
    static bool rolled, wasLanded, wasLeaving;
    static bool running, wasInShipPhase = true;
    static float nativeAt, standUntil, rescueAt, tickAt, syncAt, commandAt;
    static float hurtUntil, damageUntil;
    static float routeAt;
    static GrabbableObject collect;
    static float motionAt;
    static Vector3 waitPoint;
    static float doorAt, brackenIgnoreUntil;
    static float evadeUntil, evadeReviewAt;
    static Vector3 evadeGoal;
    static bool recovering;
    static float recoverAt, recoverUntil;
    static InteractTrigger ladder;
    static Vector3 ladderFrom, ladderTo, ladderLanding;
    static float ladderAt, ladderScanAt, ladderBlockedAt;
    static int ladderStage;
    static bool ladderUp, ladderRetreating;
    static Vector3 ladderStartLanding;
    static AshleyMode afterLadder;
    static Vector3 ladderProgress;
    static float blockedNavUntil;
    static Vector3 blockedNavGoal;
    static bool rejectedLink;
    static Vector3 rejectedLinkStart, rejectedLinkEnd;
    static Vector3 progressPosition;
    static float progressAt, progressRepathAt;
    static bool progressValid;
    static Vector3 lastRoutedGoal;
    static float forceRouteAt;
    static bool playerVelocityOverride;
    static CapsuleCollider clientBody;
    static Vector3 lastCrouchPoint;
    static float crouchPhase;
    static bool wasCrouching;
    static GameObject visual;
    static Re4Rig rig;
    static Transform carryAnchor;
    static float receivedAt;
    static GrabbableObject carried;
    static InteractionAudio interactionAudio;
    static AudioData audio;
    static AshleyShipPath shipPath;
    static Vector3 shipPathGoal, shipPathStart, shipPathLiveGoal;
    static float shipPathHeight, shipPathTop, shipPathBottom;
    static float shipPathRetryAt, shipPathProgressAt, shipPathLogAt;
    static float shipPathSpeed;
    static int shipPathIndex;
    static bool shipPathStayOutside;
    static Vector3 shipPathProgress;
    static bool pendingShipRestore;
    static float shipRestoreAt, shipFollowAt;
    static HangarShipDoor shipDoor;
    static int shipRouteStage;
    static bool shipRouteEntering;
    static float shipDoorSearchAt;
    static Vector3 shipRouteFirst, shipRouteSecond;
    static float testUntil;
    static bool locateTest;
    static GameObject testRoot;
    static RectTransform testRect, testMarker;
    static TextMeshProUGUI testLabel, testMarkerLabel;
    /// <summary>
    /// Sits just below ulong.MaxValue, which this code uses as the "no item" marker, so the two
    /// values never collide.
    /// </summary>
    public const ulong TargetIdentity = ulong.MaxValue - 1UL;
    static GameObject targetRoot;
    static PlayerControllerB target;
    static EnemyAI capturer;
    static float captureUntil;
    const float SafeDrop = 2.5f, MaxClimb = 1.4f;
    static Vector3 traversalFrom, traversalTo;
    static float traversalApex;
    static float traversalProgress;
    static float traversalAt, traversalRetryAt, traversalDuration;
    static bool traversalRetreat;
    static Transform turretAnchor;
    static GameplayVoiceData gameplayVoices;
    static float voiceBusyUntil, ambientAt;
    static int voiceVariation;
    static AudioSource ashleyVoice;
    static bool rescueCallPending, rescueCalled;
    /// <summary>
    /// Only scrap or flashlights qualify, and only when spawned, not used up and held by no player
    /// or enemy.
    /// </summary>
    static bool CanCollect(GrabbableObject item) => item != null && item.IsSpawned && item.itemProperties != null
        && (item.itemProperties.isScrap || item is FlashlightItem) && !item.itemUsedUp
        && !item.isHeld && !item.isPocketed && !item.isHeldByEnemy && !item.heldByPlayerOnServer && item.playerHeldBy == null;
    /// <summary>
    /// A different item already carried is dropped first, so at most one item is ever attached.
    /// </summary>
    static void Take(GrabbableObject item) {
        if (State.Item != ulong.MaxValue && State.Item != item.NetworkObjectId) ReleaseCarried();
        State.Item = item.NetworkObjectId;
        ApplyCarry();
        Broadcast();
    }
    /// <summary>
    /// The pending release runs first, so an item just dropped is not re-attached to the anchor in
    /// the same call.
    /// </summary>
    static void ApplyCarry() {
        TryReleasedCargo();
        // While a release of the carried item is still unapplied, the item is left where it is
        // rather than snapped back to the anchor.
        if (State.ReleaseRevision > appliedRelease && carried != null && carried.NetworkObjectId == State.ReleasedItem) return;
        // shownItem records which id is attached; when State.Item changes, the old object is
        // detached before the new one is resolved.
        if (shownItem != State.Item) {
            if (carried != null) Uncarry(carried);
            carried = null;
            shownItem = State.Item;
        }
        if (State.Item == ulong.MaxValue) return;
        carried ??= NativeInventory.Resolve(State.Item);
        if (carried == null || carryAnchor == null) return;
        // Marking it enemy-held and clearing every player-hold flag keeps players' own carry logic
        // from claiming the item.
        carried.isHeldByEnemy = true;
        carried.isHeld = false;
        carried.heldByPlayerOnServer = false;
        carried.playerHeldBy = null;
        carried.parentObject = carryAnchor;
        if (StartOfRound.Instance is var round && round != null) {
            // In the ship the item is parented to the elevator so it moves with the ship;
            // elsewhere it goes to the props container.
            var parent = State.InShip ? round.elevatorTransform : round.propsContainer;
            if (parent != null && carried.transform.parent != parent) carried.transform.SetParent(parent, true);
            EnemyAI.SetItemInElevatorNonPlayer(State.InShip, State.InShip, carried);
            carried.isInFactory = State.Inside;
        }
        carried.EnablePhysics(false);
        carried.EnableItemMeshes(true);
        carried.transform.position = carryAnchor.position;
        carried.transform.rotation = carryAnchor.rotation;
        AshleyFlashlight.Apply(carried, State.Look, State.Yaw);
    }
    internal static bool IsHeldLight(GrabbableObject item) =>
        IsCargo(item) || (carried == item && carryAnchor != null && item.parentObject == carryAnchor && State.ReleaseRevision > appliedRelease);
    /// <summary>
    /// On the ship the point is clamped into the inner room and pushed 0.6 horizontally toward its
    /// centre. Five probes are tried: that point and offsets of 0.5 on each axis. The first probe
    /// with a floor of slope normal.y &gt;= 0.65 inside the bounds gives floor + 0.6. Without one,
    /// the room centre is returned. Off the ship, the point is simply 0.7 above the companion.
    /// </summary>
    static Vector3 CargoDropPosition(bool ship) {
        var round = StartOfRound.Instance;
        var requested = Position + Vector3.up * 0.7f;
        if (ship && round?.shipInnerRoomBounds != null) {
            var bounds = round.shipInnerRoomBounds.bounds;
            requested = bounds.ClosestPoint(requested);
            var towards = bounds.center - requested; towards.y = 0f;
            requested += towards.normalized * 0.6f;
            foreach (var offset in new[] { Vector3.zero, Vector3.right * 0.5f, -Vector3.right * 0.5f, Vector3.forward * 0.5f, -Vector3.forward * 0.5f }) {
                var probe = requested + offset;
                if (!bounds.Contains(probe + Vector3.up * 0.2f)) continue;
                if (Physics.Raycast(probe + Vector3.up, Vector3.down, out var floor, 3f, Controller.WorldMask, QueryTriggerInteraction.Ignore)
                    && floor.normal.y >= 0.65f && bounds.Contains(floor.point + Vector3.up * 0.5f)) return floor.point + Vector3.up * 0.6f;
            }
            return bounds.center;
        }
        return requested;
    }
    /// <summary>
    /// With no point, the current position is used; with no inShip, ship membership is judged by
    /// whether that point lies in the inner room bounds.
    /// </summary>
    static void Uncarry(GrabbableObject item, Vector3? point = null, bool? inShip = null) {
        AshleyFlashlight.Release(item);
        item.parentObject = null;
        item.isHeldByEnemy = false;
        item.isHeld = false;
        item.isPocketed = false;
        item.heldByPlayerOnServer = false;
        item.playerHeldBy = null;
        var round = StartOfRound.Instance;
        var position = point ?? item.transform.position;
        var ship = inShip ?? (round?.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(position));
        if (round != null) {
            item.transform.SetParent(ship ? round.elevatorTransform : round.propsContainer, true);
            item.transform.position = position;
            EnemyAI.SetItemInElevatorNonPlayer(ship, ship, item);
        }
        item.isInFactory = !ship && State.Inside;
        item.EnableItemMeshes(true);
        item.EnablePhysics(true);
        item.hasHitGround = false;
        item.reachedFloorTarget = false;
        // Set after reparenting, because the fall start is a local position under the new parent.
        item.startFallingPosition = item.transform.localPosition;
        item.FallToGround();
    }
    /// <summary>
    /// Cases that need no drop only mark the revision applied. An unresolved item returns without
    /// marking it, so the release is retried on a later call.
    /// </summary>
    static void TryReleasedCargo() {
        if (State.ReleaseRevision <= appliedRelease) return;
        if (State.ReleasedItem == ulong.MaxValue || State.Item == State.ReleasedItem) { appliedRelease = State.ReleaseRevision; return; }
        var item = NativeInventory.Resolve(State.ReleasedItem);
        if (item == null) return;
        if (carryAnchor == null || item.parentObject != carryAnchor) { appliedRelease = State.ReleaseRevision; return; }
        if (item.isHeld || item.heldByPlayerOnServer || item.playerHeldBy != null) { appliedRelease = State.ReleaseRevision; return; }
        var deck = StartOfRound.Instance?.elevatorTransform;
        // A ship drop waits until the elevator exists, because its point is stored in
        // elevator-local space.
        if (State.ReleaseInShip && deck == null) return;
        var point = State.ReleaseInShip ? deck.TransformPoint(State.ReleasePoint) : State.ReleasePoint;
        Uncarry(item, point, State.ReleaseInShip);
        appliedRelease = State.ReleaseRevision;
        if (carried == item) carried = null;
    }
    /// <summary>
    /// Local carry state is cleared before the drop. A non-host just lets the item fall. The host
    /// publishes the item, point and a new revision, then marks that revision applied so its own
    /// TryReleasedCargo does not drop the item twice.
    /// </summary>
    static void ReleaseCarried() {
        var item = carried ?? (State.Item != ulong.MaxValue ? NativeInventory.Resolve(State.Item) : null);
        State.Item = ulong.MaxValue;
        carried = null;
        shownItem = ulong.MaxValue;
        if (item == null) return;
        if (!Session.Host) { Uncarry(item); return; }
        var deck = StartOfRound.Instance?.elevatorTransform;
        var inShip = State.InShip && deck != null;
        var point = CargoDropPosition(inShip);
        State.ReleasedItem = item.NetworkObjectId;
        State.ReleaseInShip = inShip;
        State.ReleasePoint = inShip ? deck.InverseTransformPoint(point) : point;
        State.ReleaseRevision += 1;
        Uncarry(item, point, inShip);
        appliedRelease = State.ReleaseRevision;
        Broadcast();
    }
    /// <summary>
    /// Returns early once body exists, so it is safe to call repeatedly. Layer 19 is used if the
    /// "Enemies" layer name is not found.
    /// </summary>
    static void CreateCollision() {
        if (hostRoot == null || body != null) return;
        var layer = LayerMask.NameToLayer("Enemies");
        hostRoot.layer = layer >= 0 ? layer : 19;
        body = hostRoot.AddComponent<CapsuleCollider>();
        body.radius = 0.265f;
        clearanceShape = hostRoot.AddComponent<CapsuleCollider>();
        clearanceShape.enabled = false;
        clearanceShape.isTrigger = true;
        clearanceShape.radius = 0.265f;
        // Kinematic, gravity-free and rotation-locked, so the colliders take part in contacts
        // while position is set only by code.
        var rigidbody = hostRoot.AddComponent<Rigidbody>();
        rigidbody.isKinematic = true;
        rigidbody.useGravity = false;
        rigidbody.constraints = RigidbodyConstraints.FreezeRotation;
        ResizeBody();
    }
    static bool IgnoreBody(Collider c) => c == null || c.isTrigger ||
        (hostRoot != null && c.transform.IsChildOf(hostRoot.transform)) ||
        (visual != null && c.transform.IsChildOf(visual.transform)) ||
        (ladder != null && c.transform.IsChildOf(ladder.transform));
    static int AshleyBodyMask => Controller.WorldMask | (1 << 28) | (1 << 24);
    static float BodyHeight => State.Crouching ? AshleyLocomotionRules.CrouchingHeight : AshleyLocomotionRules.StandingHeight;
    static void ResizeBody() {
        if (body == null) return;
        body.height = BodyHeight;
        body.center = Vector3.up * (BodyHeight * 0.5f);
        // The blocking body is on only while active, at pair stage zero, not captured and with no
        // ship restore pending.
        body.enabled = Active && State.PairStage == 0 && !State.Captured && !pendingShipRestore;
    }
    /// <summary>
    /// Penetrations pushing mostly upward (direction.y &gt;= 0.65) that are no deeper than 0.15
    /// count as resting on floor; anything else blocks. footClearance lifts the capsule bottom. For
    /// example, height 1.8 with clearance 0.35 gives a 1.45 capsule centred at 1.075, so it spans
    /// 0.35 to 1.8.
    /// </summary>
    static bool BodyClear(Vector3 point, float height, float footClearance = 0f) {
        if (clearanceShape == null) return false;
        clearanceShape.height = height - footClearance;
        clearanceShape.center = Vector3.up * ((height + footClearance) * 0.5f);
        clearanceShape.enabled = true;
        try {
            foreach (var c in Physics.OverlapCapsule(point + Vector3.up * (0.265f + footClearance),
                point + Vector3.up * (height - 0.265f), 0.265f, AshleyBodyMask, QueryTriggerInteraction.Ignore)) {
                if (IgnoreBody(c)) continue;
                if (!Physics.ComputePenetration(clearanceShape, point, Quaternion.identity, c,
                    c.transform.position, c.transform.rotation, out var direction, out var distance)) continue;
                if (direction.y < 0.65f || distance > 0.15f) return false;
            }
            return true;
        } finally { clearanceShape.enabled = false; }
    }
    /// <summary>
    /// Hits at distance zero are initial overlaps with no useful normal, so the real depenetration
    /// direction is computed. Overlaps pushing upward, or not opposing the step, are ignored;
    /// otherwise that direction becomes the normal. Only hits with walkable-steep normals (y &lt;
    /// 0.65) are yielded. Enumeration is lazy, so each zero-distance hit toggles clearanceShape
    /// during iteration.
    /// </summary>
    static IEnumerable<RaycastHit> BlockingHits(Vector3 from, Vector3 step, float height, float extra = 0f, float footClearance = 0f) {
        if (clearanceShape == null || step.sqrMagnitude < 0.000001f) yield break;
        foreach (var hit in Physics.CapsuleCastAll(from + Vector3.up * (0.265f + footClearance),
            from + Vector3.up * (height - 0.265f), 0.265f, step.normalized, step.magnitude + extra,
            AshleyBodyMask, QueryTriggerInteraction.Ignore)) {
            if (IgnoreBody(hit.collider)) continue;
            var block = hit;
            if (block.distance <= 0.00001f) {
                clearanceShape.height = height - footClearance;
                clearanceShape.center = Vector3.up * ((height + footClearance) * 0.5f);
                clearanceShape.enabled = true;
                bool overlapping;
                Vector3 direction;
                try {
                    overlapping = Physics.ComputePenetration(clearanceShape, from, Quaternion.identity, block.collider,
                        block.collider.transform.position, block.collider.transform.rotation, out direction, out _);
                } finally { clearanceShape.enabled = false; }
                if (overlapping) {
                    if (direction.y >= 0.65f || Vector3.Dot(step.normalized, direction) >= -0.00001f) continue;
                    block.normal = direction;
                }
            }
            if (block.normal.y < 0.65f) yield return block;
        }
    }
    static bool CanSweep(Vector3 from, Vector3 step, float height) =>
        !BlockingHits(from, step, height).Any();
    /// <summary>
    /// Keeps the highest walkable hit (normal.y &gt;= 0.65) within the span, skipping the
    /// companion's own, visual and ladder colliders.
    /// </summary>
    static bool GroundRay(Vector3 point, float above, float below, out RaycastHit floor) {
        floor = default;
        foreach (var hit in Physics.RaycastAll(point + Vector3.up * above, Vector3.down, above + below, AshleyBodyMask, QueryTriggerInteraction.Ignore)) {
            if (IgnoreBody(hit.collider) || hit.normal.y < 0.65f) continue;
            if (floor.collider == null || hit.point.y > floor.point.y) floor = hit;
        }
        return floor.collider != null;
    }
    /// <summary>
    /// Clearance is also tested 0.45 ahead toward the goal. When goal equals Position, the zero
    /// normalized vector puts the probe at Position. A 0.35 foot clearance is used while the nav
    /// agent drives on the NavMesh outside a direct-move window. Crouching is never set while
    /// climbing.
    /// </summary>
    static void UpdatePosture(Vector3 goal, bool fleeing = false) {
        var lateral = goal - Position;
        lateral.y = 0f;
        var probe = Position + lateral.normalized * 0.45f;
        UpdateQuiet();
        var footClearance = !ShipPathActive && agent != null && agent.enabled &&
            agent.isOnNavMesh && Time.time >= directUntil ? 0.35f : 0f;
        State.Crouching = State.Mode != AshleyMode.Climbing && AshleyLocomotionRules.Crouch(
            State.Quiet && !fleeing, !BodyClear(Position, AshleyLocomotionRules.StandingHeight, footClearance), !BodyClear(probe, AshleyLocomotionRules.StandingHeight, footClearance),
            BodyClear(probe, AshleyLocomotionRules.CrouchingHeight, footClearance));
        ResizeBody();
    }
    static void UpdateQuiet() =>
        State.Quiet = NearbyEnemies().OfType<MouthDogAI>().Any(e => AshleyLocomotionRules.Quiet(
            !e.isEnemyDead, e.isOutside != State.Inside, Vector3.Distance(e.transform.position, Position)));
    /// <summary>
    /// When the agent does not move the transform itself, its simulated position is fed the body
    /// position less baseOffset, so the agent stays in step.
    /// </summary>
    static void SyncNavigation() {
        if (agent != null && agent.enabled && agent.isOnNavMesh && !agent.updatePosition) agent.nextPosition = Position - Vector3.up * agent.baseOffset;
    }
    /// <summary>
    /// Returns the fraction (0 to 1) of step allowed before touching a live player or nearby enemy;
    /// the capturer is left out. Actors entirely above or below the swept height range are skipped.
    /// A vertical move into an actor's footprint from below or above stops completely. Actor radius
    /// is capped at 1.8 and padded by 0.025.
    /// </summary>
    static float ActorLimit(Vector3 step, Vector3? origin = null) {
        var position = origin ?? Position;
        var limit = 1f;
        var height = BodyHeight;
        void Clip(Vector3 feet, float radius, float actorHeight) {
            if (feet.y >= Mathf.Max(position.y, position.y + step.y) + height || feet.y + actorHeight <= Mathf.Min(position.y, position.y + step.y)) return;
            var delta = position - feet;
            if (Mathf.Abs(step.y) > 0.001f && delta.x * delta.x + delta.z * delta.z < (radius + AshleyLocomotionRules.Radius) * (radius + AshleyLocomotionRules.Radius)) {
                var level = position.y + step.y;
                if (level + height > feet.y && level < feet.y + actorHeight && ((step.y > 0f && position.y + height <= feet.y + 0.1f) || (step.y < 0f && position.y >= feet.y + actorHeight - 0.1f))) { limit = 0f; return; }
            }
            limit = Mathf.Min(limit, AshleyLocomotionRules.ActorFraction(delta.x, delta.z, step.x, step.z, Mathf.Min(1.8f, radius) + AshleyLocomotionRules.Radius + 0.025f));
        }
        foreach (var player in StartOfRound.Instance?.allPlayerScripts ?? Array.Empty<PlayerControllerB>())
            if (player != null && player.isPlayerControlled && !player.isPlayerDead) Clip(player.transform.position, player.thisController?.radius ?? 0.3f, player.thisController?.height ?? 2f);
        foreach (var enemy in NearbyEnemies())
            if (enemy != capturer) Clip(enemy.transform.position, enemy.agent?.radius ?? 0.4f, enemy.agent?.height ?? 2f);
        return limit;
    }
    /// <summary>
    /// The sphere's bottom level is start minus hit distance minus radius. With above 0.62, that is
    /// point.y + 0.62 - distance - 0.265. Steep sphere hits count only when a walkable ray hit
    /// exists. Without any sphere hit, the ray hit is raised by 0.265 * (1/normal.y - 1), the gap a
    /// sphere of that radius leaves above a slope. That is 0 on flat ground and about 0.066 at
    /// normal.y 0.8.
    /// </summary>
    static bool ProbeFeet(Vector3 point, float above, float below, out RaycastHit floor) {
        floor = default;
        var riseRay = GroundRay(point, above, below, out var anyRay);
        foreach (var hit in Physics.SphereCastAll(point + Vector3.up * above, 0.265f, Vector3.down, above + below - 0.265f, AshleyBodyMask, QueryTriggerInteraction.Ignore)) {
            if (IgnoreBody(hit.collider) || hit.normal.y <= 0.1f || hit.distance <= 0.00001f || (hit.normal.y < 0.65f && !riseRay)) continue;
            var level = point.y + above - hit.distance - 0.265f;
            if (level > point.y + above - 0.265f + 0.001f || level < point.y - below - 0.001f) continue;
            if (floor.collider == null || level > floor.point.y) { floor = hit; floor.point = new Vector3(hit.point.x, level, hit.point.z); }
        }
        if (floor.collider == null && riseRay) {
            floor = anyRay;
            floor.point = floor.point + Vector3.up * (0.265f * (1f / anyRay.normal.y - 1f));
        }
        return floor.collider != null;
    }
    /// <summary>
    /// Support means a floor within 0.4 above and 0.08 below that is no more than 0.025 above the
    /// point.
    /// </summary>
    static bool SupportFloor(Vector3 point, out RaycastHit floor) =>
        ProbeFeet(point, 0.4f, 0.08f, out floor) && floor.point.y <= point.y + 0.025f;
    /// <summary>
    /// Returns true only if the body moved more than a millimetre. The step is first clipped by
    /// ActorLimit.
    /// </summary>
    static bool StepBody(Vector3 desired, bool ground = true) {
        if (hostRoot == null) return false;
        var from = Position;
        var step = desired - from;
        var horizontal = step.magnitude;
        if (horizontal < 0.00001f) return false;
        var horizontalLimit = ActorLimit(step);
        step *= horizontalLimit;
        horizontal = step.magnitude;
        // Step-up: the body rises up to 0.35, or less if a ceiling hit comes sooner, sweeps
        // across, then probes for a landing. The landing is kept only if it is 0 to 0.36 higher
        // and clear.
        if (ground && !CanSweep(from, step, BodyHeight)) {
            var rise = 0.35f;
            foreach (var blocker in BlockingHits(from, Vector3.up * rise, BodyHeight).OrderBy(h => h.distance)) {
                rise = Mathf.Max(0f, blocker.distance - 0.005f);
                break;
            }
            var lift = Vector3.up * rise;
            var raised = from + lift;
            var over = raised + step;
            if (CanSweep(from, lift, BodyHeight) && CanSweep(raised, step, BodyHeight) &&
                ProbeFeet(over, 0.28f, 0.4f, out var landing)) {
                over.y = landing.point.y + 0.01f;
                if (over.y > from.y + 0.0001f && over.y <= from.y + 0.36f &&
                    ActorLimit(over - from) >= 0.99f && BodyClear(over, BodyHeight)) {
                    hostRoot.transform.position = over;
                    SyncNavigation();
                    return true;
                }
            }
        }
        if (horizontal > 0.00001f) {
            // Only the nearest blocker is handled: the body stops just short of it, by min(0.005,
            // 10% of the step). For example, a 1.0 step meeting a wall at 0.6 keeps 0.595. The
            // remainder slides along the wall's plane if that sweep is also clear.
            foreach (var blocker in BlockingHits(from, step, BodyHeight).OrderBy(h => h.distance)) {
                var safe = step / horizontal * Mathf.Max(0f, blocker.distance - Mathf.Min(0.005f, horizontal * 0.1f));
                var slide = Vector3.ProjectOnPlane(step - safe, blocker.normal);
                slide *= ActorLimit(slide, from + safe);
                step = safe + (CanSweep(from + safe, slide, BodyHeight) ? slide : Vector3.zero);
                break;
            }
        }
        var desiredPosition = from + step;
        if (ground) {
            // With no floor under the target, the move is kept at the same height only when
            // ShipDrop accepts it. Floors more than 0.35 up or down reject the move.
            if (!GroundRay(desiredPosition, 0.45f, 0.52f, out var floor)) {
                if (!ShipDrop(desiredPosition, out floor)) return false;
                desiredPosition.y = from.y;
            } else {
                if (ProbeFeet(desiredPosition, 0.62f, 0.52f, out var supported)) floor = supported;
                else floor.point += Vector3.up * (0.265f * (1f / floor.normal.y - 1f));
                if (floor.point.y < from.y - 0.35f || floor.point.y > from.y + 0.35f) return false;
                desiredPosition.y = floor.point.y + 0.01f;
            }
        }
        if (ActorLimit(desiredPosition - from) < 0.99f ||
            !BodyClear(desiredPosition, BodyHeight)) return false;
        var clearance = Vector3.up * (desiredPosition.y - from.y);
        // A rise is re-swept straight up at the target column, so stepping onto a ledge cannot
        // push the head through an overhang.
        if (ground && clearance.y > 0f && !CanSweep(new Vector3(desiredPosition.x, from.y, desiredPosition.z), clearance, BodyHeight)) return false;
        hostRoot.transform.position = desiredPosition;
        SyncNavigation();
        return (desiredPosition - from).sqrMagnitude > 0.000001f;
    }
    /// <summary>
    /// Settles the body onto a floor 0.001 to 0.35 below, resetting fallSpeed. Larger gaps are left
    /// as they are.
    /// </summary>
    static void RecoverFooting() {
        if (!ProbeFeet(Position, 0.62f, 0.08f, out var floor)) return;
        var drop = floor.point.y + 0.01f - Position.y;
        if (drop <= 0.001f || drop > 0.35f) return;
        var lower = Vector3.up * drop;
        var target = Position + lower;
        if (ActorLimit(lower) >= 0.99f && CanSweep(Position, lower, BodyHeight) &&
            BodyClear(target, BodyHeight)) {
            hostRoot.transform.position = target;
            fallSpeed = 0f;
            SyncNavigation();
        }
    }
}
