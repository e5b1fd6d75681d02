/*
 * Moves and manages the companion in and around the ship. AdvanceShipPath builds a route whose
 * search is spread over frames, walks the body along its waypoints, and drops the route with a
 * retry delay when the search fails, the goal moves or progress stalls. RouteShipDoor swaps a
 * follow goal for two checkpoints on either side of the ship door whenever the body and its goal
 * sit on opposite sides of the inner room bounds. The shared shipRouteStage tells the speed,
 * stopping-distance and direct-movement helpers which leg is active. The host also restores a
 * pending companion onto a clear ship floor, follows a leader inside the ship, pushes the body out
 * of walls, and runs an F8+F9 spawn test with an on-screen banner.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RE4Company
{
    public static partial class AshleyCompanion
    {
        /// <summary>
        /// Returns true while the ship path owns movement this frame, whether still searching or
        /// walking, and false when the caller should move some other way. A new search starts only
        /// near the ship, but an existing path keeps running anywhere.
        /// </summary>
        static bool AdvanceShipPath(Vector3 goal, float speed, float dt, bool airborne = false)
        {
            if (!NearShip(Position) && shipPath == null) return false;
            shipPathLiveGoal = goal;
            if (speed > 0.01f) shipPathSpeed = speed;
            // A path only fits the goal and body height it was built for. Moving the goal or
            // changing height by more than 0.1, such as a crouch toggle, discards it so it is
            // rebuilt below.
            if (shipPath != null && (ShipGoalChanged(goal) || Mathf.Abs(BodyHeight - shipPathHeight) > 0.1f)) ClearShipPath();
            if (shipPath == null)
            {
                // Failures, stalls and completed paths set this cooldown, so a new search is not
                // started every frame.
                if (Time.time < shipPathRetryAt) return false;
                var bounds = StartOfRound.Instance?.shipInnerRoomBounds;
                // Containment is tested one unit above each point so floor-level points count as
                // inside. The flag is set only when the body is inside the room and the goal is
                // outside it.
                shipPathStayOutside = bounds != null && bounds.bounds.Contains(Position + Vector3.up) && !bounds.bounds.Contains(goal + Vector3.up);
                shipPathStart = shipPathProgress = Position;
                shipPathGoal = goal;
                // Floor height comes from the door's outside point, else the room bounds centre,
                // else the body. Example: body y 1 and door y 0 give top 1.5 and bottom -2.2.
                float floorY = shipDoor?.outsideDoorPoint ? shipDoor.outsideDoorPoint.position.y
                    : bounds == null ? Position.y : bounds.bounds.center.y;
                shipPathTop = Mathf.Max(Position.y + 0.5f, floorY + 0.5f);
                shipPathBottom = Position.y - 3f - 0.2f;
                shipPathHeight = BodyHeight;
                shipPathIndex = 0;
                shipPathProgressAt = Time.time;
                shipPath = new AshleyShipPath(PathPoint(Position), PathPoint(goal), ShipFloor,
                    (from, to) => ShipEdge(from, to));
            }
            // The frame check lets the search advance at most once per frame, even if this method
            // is called several times in one frame.
            if (shipPath.Status == ShipPathStatus.Waiting && shipPathFrame != Time.frameCount)
            {
                shipPathFrame = Time.frameCount;
                shipPath.Advance(20);
                // The stall timer restarts when the path becomes ready, so time spent searching
                // never counts as being blocked.
                if (shipPath.Status == ShipPathStatus.Ready)
                {
                    shipPathProgressAt = Time.time;
                    shipPathProgress = Position;
                    ShipPathReport(string.Format("ready: {0} waypoints, {1} cells, from {2} towards {3}", shipPath.Points.Count, shipPath.Expanded, shipPathStart, shipPathGoal));
                }
            }
            // While the search is unfinished, true is returned so the caller holds still instead
            // of choosing another movement.
            if (shipPath.Status == ShipPathStatus.Waiting) return true;
            // A failed search is logged and cleared, and no new search may start for one second.
            if (shipPath.Status == ShipPathStatus.Failed)
            {
                ShipPathReport(string.Format("no clear route: {0} towards {1}", Position, goal));
                ClearShipPath();
                shipPathRetryAt = Time.time + 1f;
                return false;
            }
            // A waypoint counts as reached within 0.14 horizontally and 0.25 vertically. Reached
            // waypoints are skipped in the same call until one still needs walking.
            while (shipPathIndex < shipPath.Points.Count)
            {
                var waypoint = WorldPoint(shipPath.Points[shipPathIndex]);
                Vector3 waypointStep = waypoint - Position;
                waypointStep.y = 0f;
                if (waypointStep.magnitude < 0.14f && Mathf.Abs(waypoint.y - Position.y) < 0.25f)
                {
                    shipPathIndex++;
                    continue;
                }
                // The step is speed times dt, capped at the remaining horizontal distance so the
                // waypoint is never overshot. Example: speed 1.36 and dt 0.02 give a 0.027 step.
                if (dt > 0f && waypointStep.magnitude > 0.01f)
                    StepBody(Position + waypointStep.normalized * Mathf.Min(shipPathSpeed * dt, waypointStep.magnitude), !airborne);
                // Moving more than 0.08 from the last progress point resets the stall clock. After
                // 1.2 seconds without such movement, the path is dropped and a retry allowed after
                // 0.3 seconds, though this frame still returns true.
                if (Vector3.Distance(Position, shipPathProgress) > 0.08f)
                {
                    shipPathProgress = Position;
                    shipPathProgressAt = Time.time;
                }
                if (Time.time - shipPathProgressAt > 1.2f)
                {
                    ShipPathReport(string.Format("blocked at {0}, next waypoint {1}", Position, waypoint));
                    ClearShipPath();
                    shipPathRetryAt = Time.time + 0.3f;
                }
                return true;
            }
            // Every waypoint is consumed, so the path is cleared and false returned, with a short
            // 0.15 second cooldown before a new search.
            ClearShipPath();
            shipPathRetryAt = Time.time + 0.15f;
            return false;
        }

        /// <summary>
        /// Logs at most one message per 10 seconds of unscaled time, and messages in between are
        /// dropped.
        /// </summary>
        static void ShipPathReport(string message)
        {
            if (Time.unscaledTime < shipPathLogAt) return;
            shipPathLogAt = Time.unscaledTime + 10f;
            Plugin.Log("Ashley ship path " + message);
        }

        /// <summary>
        /// Reports a landing floor only when the next waypoint lies more than 0.32 below the body.
        /// It casts down 3.5 from 0.45 above the point and keeps walkable hits (normal y at least
        /// 0.65) no more than 3 below the body.
        /// </summary>
        static bool ShipDrop(Vector3 point, out RaycastHit floor)
        {
            floor = default;
            if (shipPath == null || shipPath.Status != ShipPathStatus.Ready || shipPathIndex >= shipPath.Points.Count) return false;
            if (WorldPoint(shipPath.Points[shipPathIndex]).y >= Position.y - 0.32f) return false;
            var hits = Physics.RaycastAll(point + Vector3.up * 0.45f, Vector3.down, 3.5f, AshleyBodyMask,
                QueryTriggerInteraction.Ignore).Where(h => !IgnoreBody(h.collider) && h.normal.y >= 0.65f &&
                Position.y - h.point.y <= 3f);
            foreach (var hit in hits)
                if (!floor.collider || hit.distance < floor.distance) floor = hit;
            return floor.collider;
        }

        /// <summary>
        /// Zeroing both timers lets the next restore attempt and follow tick run at once.
        /// </summary>
        static void ClearShipRestore()
        {
            pendingShipRestore = false;
            shipRestoreAt = shipFollowAt = 0f;
        }

        /// <summary>
        /// Returns true when no restore is pending, on any machine. A non-host with a pending
        /// restore gets false. The host retries at most every 0.25 unscaled seconds until a floor
        /// is found.
        /// </summary>
        static bool TryRestoreShip()
        {
            if (!Session.Host || !pendingShipRestore) return !pendingShipRestore;
            if (Time.unscaledTime < shipRestoreAt) return false;
            shipRestoreAt = Time.unscaledTime + 0.25f;
            var round = StartOfRound.Instance;
            Transform elevator = round?.elevatorTransform;
            Collider inner = round?.shipInnerRoomBounds;
            if (!elevator || !inner) return false;
            Vector3 center = inner.bounds.center;
            // Seven probe offsets: the bounds centre, 0.6 to either side, 0.8 ahead and behind,
            // and the two forward diagonals.
            Vector3[] offsets = { Vector3.zero, elevator.right * 0.6f, -elevator.right * 0.6f,
                elevator.forward * 0.8f, -elevator.forward * 0.8f, elevator.forward * 0.8f + elevator.right * 0.6f,
                elevator.forward * 0.8f - elevator.right * 0.6f };
            foreach (Vector3 offset in offsets)
            {
                // Each probe casts down the full bounds height plus one unit. Walkable hits are
                // tried lowest first.
                var floors = Physics.RaycastAll(center + offset, Vector3.down,
                    inner.bounds.size.y + 1f, Controller.WorldMask, QueryTriggerInteraction.Ignore).Where(h => h.normal.y >= 0.65f);
                foreach (var floor in floors.OrderBy(h => h.point.y))
                {
                    var point = floor.point + Vector3.up * 0.01f;
                    // A candidate is rejected when within 0.7 of a living controlled player, when
                    // one unit above it is outside the room bounds, or when a capsule from 0.35 to
                    // 1.7 above it overlaps the world.
                    if (round.allPlayerScripts?.Any(p => p && p.isPlayerControlled && !p.isPlayerDead &&
                            Vector3.Distance(p.transform.position, point) < 0.7f) == true) continue;
                    if (!inner.bounds.Contains(point + Vector3.up)) continue;
                    if (Physics.CheckCapsule(point + Vector3.up * 0.35f, point + Vector3.up * 1.7f,
                            AshleyLocomotionRules.Radius, Controller.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                    // The point snaps to a nearby navmesh position within 0.6 only if that
                    // position is within 0.2 vertically and passes the same bounds and capsule
                    // checks; otherwise the raycast point stays.
                    if (NavMesh.SamplePosition(point, out var nav, 0.6f, NavMesh.AllAreas) &&
                        Mathf.Abs(nav.position.y - point.y) < 0.2f && inner.bounds.Contains(nav.position + Vector3.up) &&
                        !Physics.CheckCapsule(nav.position + Vector3.up * 0.35f, nav.position + Vector3.up * 1.7f,
                            AshleyLocomotionRules.Radius, Controller.WorldMask, QueryTriggerInteraction.Ignore)) point = nav.position;
                    CreateHost(point);
                    // The agent is turned off and the root parented to the elevator, keeping its
                    // world position so the ship carries her. Only the elevator's yaw is copied,
                    // keeping her upright.
                    if (agent) agent.enabled = false;
                    hostRoot.transform.SetParent(elevator, true);
                    hostRoot.transform.rotation = Quaternion.Euler(0, elevator.eulerAngles.y, 0);
                    State.Yaw = elevator.eulerAngles.y;
                    State.Position = Position;
                    State.InShip = true;
                    State.Inside = false;
                    // A restored companion waits in the ship with no leader. The pending flag is
                    // cleared here, so later calls return true at once.
                    State.Mode = AshleyMode.Waiting;
                    State.FollowRequested = false;
                    State.Leader = AshleyRules.NoLeader;
                    waitPoint = Position;
                    pendingShipRestore = false;
                    motion = "";
                    SetMotion(AshleyHealth.Wounded(State.NativeHealth) ? "idle_hurt" : "idle");
                    Plugin.Log(string.Format("Ashley restored on a clear ship floor at {0}, inside bounds {1}.", Position, inner.bounds.Contains(Position + Vector3.up)));
                    // The full restored state is sent only after every field above is set.
                    Broadcast();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ship-local position is recorded only when she is in the ship and the elevator exists,
        /// and zero otherwise. Nothing runs while a restore is pending.
        /// </summary>
        static void RefreshShipFrame()
        {
            if (!Session.Host || !hostRoot || pendingShipRestore) return;
            Transform elevator = StartOfRound.Instance?.elevatorTransform;
            State.Position = Position;
            State.ShipPositionValid = State.InShip && elevator;
            State.ShipLocalPosition = State.ShipPositionValid ? elevator.InverseTransformPoint(Position) : Vector3.zero;
        }

        static void TickShipFollow()
        {
            if (agent)
                agent.enabled = false;

            var round = StartOfRound.Instance;
            // While the ship is leaving, or is neither in orbit nor landed, she just stands idle.
            if (round && (round.shipIsLeaving || (!round.inShipPhase && !round.shipHasLanded)))
            {
                Stop();
                SetMotion(AshleyHealth.Wounded(State.NativeHealth) ? "idle_hurt" : "idle");
                return;
            }
            // Following is throttled to ten ticks per unscaled second. Ticks are also skipped
            // during root motion or any pair stage.
            if (Time.unscaledTime < shipFollowAt) return;
            shipFollowAt = Time.unscaledTime + 0.1f;
            if (State.RootMotion || State.PairStage != AshleyPairStage.None) return;
            PlayerControllerB player = Session.FindPlayer(State.Leader);
            var innerRoom = StartOfRound.Instance?.shipInnerRoomBounds;
            // A dead, uncontrolled or missing leader ends following, and she waits where she
            // stands.
            if (State.FollowRequested && (!player || player.isPlayerDead || !player.isPlayerControlled))
            {
                State.FollowRequested = false;
                State.Leader = AshleyRules.NoLeader;
                State.Mode = AshleyMode.Waiting;
                waitPoint = Position;
            }
            // She follows only while the leader, checked one unit up, is inside the ship's inner
            // room.
            bool following = State.FollowRequested && player && !player.isPlayerDead && innerRoom &&
                innerRoom.bounds.Contains(player.transform.position + Vector3.up);
            if (following)
            {
                UpdatePosture(player.transform.position);
                Vector3 goal = FollowGoal(player);
                float distance;
                // In orbit, the goal is clamped into the room bounds and pulled 0.3 horizontally
                // toward the centre, keeping it off the walls. On the ground, RouteShipDoor may
                // replace it with a door checkpoint.
                if (round && round.inShipPhase)
                {
                    goal = innerRoom.bounds.ClosestPoint(goal + Vector3.up) - Vector3.up;
                    Vector3 toCenter = innerRoom.bounds.center - goal;
                    toCenter.y = 0f;
                    goal += toCenter.normalized * 0.3f;
                }
                else RouteShipDoor(ref goal);
                distance = Vector3.Distance(Position, goal);
                // Follow speed for the distance is raised by ShipApproachSpeed during door
                // routing, then adjusted for crouching.
                float speed = AshleyLocomotionRules.Speed(ShipApproachSpeed((float)AshleyRules.FollowSpeed(distance, false, 1.3600353f),
                    distance), false, State.Crouching, 1.3600353f);
                // She walks only beyond the stopping distance and when ShipStep succeeds.
                // Otherwise control falls through to the idle branch below.
                if (distance > ShipStoppingDistance && ShipStep(goal, speed))
                {
                    SetMotion(State.Crouching ? "crouch" : AshleyHealth.Wounded(State.NativeHealth) ? "walk_hurt" : "walk");
                    UpdateGaze(player);
                    State.Yaw = hostRoot.transform.eulerAngles.y;
                    return;
                }
            }
            UpdatePosture(Position);
            Stop();
            SetMotion(State.Crouching ? "crouch" : AshleyHealth.Wounded(State.NativeHealth) ? "idle_hurt" : "idle");
            if (player) UpdateGaze(player);
        }

        /// <summary>
        /// Always false while inside the facility. Otherwise true when one unit above the point is
        /// within 4 of the inner room bounds, which includes points inside them.
        /// </summary>
        private static bool NearShip(Vector3 point)
        {
            var room = StartOfRound.Instance?.shipInnerRoomBounds;
            return !State.Inside && room && Vector3.Distance(room.bounds.ClosestPoint(point + Vector3.up),
                point + Vector3.up) < 4f;
        }

        /// <summary>
        /// A full reset that also forgets the door and zeroes the door search timer, so the next
        /// routing call can search at once. The cancel below only resets the stage.
        /// </summary>
        private static void ClearShipRoute()
        {
            ResetShipPath();
            shipDoor = null;
            shipRouteStage = 0;
            shipDoorSearchAt = 0f;
        }

        private static void CancelShipDoorRoute()
        {
            shipRouteStage = 0;
        }

        /// <summary>
        /// Stage 0 means no routing, 1 means heading for the first checkpoint, and 2 means heading
        /// for the second. The goal is replaced with the active checkpoint.
        /// </summary>
        private static void RouteShipDoor(ref Vector3 goal)
        {
            if (State.Mode == AshleyMode.Waiting)
            {
                shipRouteStage = 0;
                return;
            }
            var room = StartOfRound.Instance?.shipInnerRoomBounds;
            if (State.Inside || !room || State.Mode == AshleyMode.Cowering ||
                State.Mode == AshleyMode.Hurt || StartOfRound.Instance?.inShipPhase == true)
            {
                shipRouteStage = 0;
                ClearShipPath();
                return;
            }
            bool destinationInside = room.bounds.Contains(goal + Vector3.up);
            bool agentInside = room.bounds.Contains(Position + Vector3.up);
            // If the goal switches sides of the room during routing, routing restarts from stage
            // 0.
            if (shipRouteStage != 0 && destinationInside != shipRouteEntering) shipRouteStage = 0;
            // Once the body reaches the goal's side, routing moves to stage 2. It ends when the
            // body is no more than 0.1 short of the second checkpoint along the first-to-second
            // direction, or over 2 away horizontally.
            if (shipRouteStage != 0 && agentInside == destinationInside)
            {
                if (shipRouteStage == 1) shipRouteStage = 2;
                Vector3 outward = shipRouteSecond - shipRouteFirst;
                outward.y = 0f;
                Vector3 crossing = Position - shipRouteSecond;
                crossing.y = 0f;
                if (Vector3.Dot(crossing, outward.normalized) >= -0.1f || crossing.magnitude > 2f)
                {
                    shipRouteStage = 0;
                    ClearShipPath();
                    return;
                }
            }
            if (shipRouteStage == 0)
            {
                // Nothing is routed when body and goal share a side, or when neither is near the
                // ship.
                if (agentInside == destinationInside || (!NearShip(Position) && !NearShip(goal))) return;
                // A missing door is looked up at most once every 2 unscaled seconds.
                if (!shipDoor && Time.unscaledTime >= shipDoorSearchAt)
                {
                    shipDoorSearchAt = Time.unscaledTime + 2f;
                    shipDoor = UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
                }
                if (!shipDoor?.outsideDoorPoint) return;
                Vector3 doorway = shipDoor.outsideDoorPoint.position;
                // Horizontal direction from the doorway to the nearest bounds point. If that is
                // degenerate, the direction to the bounds centre is used, and routing gives up if
                // both are.
                Vector3 outward = room.bounds.ClosestPoint(doorway + Vector3.up) - doorway;
                outward.y = 0f;
                if (outward.sqrMagnitude < 0.01f) outward = room.bounds.center - doorway;
                outward.y = 0f;
                if (outward.sqrMagnitude < 0.01f) return;
                outward = outward.normalized;
                // This checkpoint lies 0.65 past the bounds edge along that direction, at door
                // height.
                Vector3 outerCheckpoint = room.bounds.ClosestPoint(doorway + Vector3.up) + outward * 0.65f;
                outerCheckpoint.y = doorway.y;
                // When entering, the door comes first and the other checkpoint second; when
                // leaving, the order is reversed.
                shipRouteEntering = destinationInside;
                shipRouteFirst = destinationInside ? doorway : outerCheckpoint;
                shipRouteSecond = destinationInside ? outerCheckpoint : doorway;
                shipRouteStage = 1;
                ClearShipPath();
            }
            Vector3 checkpoint = shipRouteStage == 1 ? shipRouteFirst : shipRouteSecond;
            Vector3 toCheckpoint = checkpoint - Position;
            toCheckpoint.y = 0f;
            // The first checkpoint counts as reached within 0.25 and the second within 0.35.
            // Reaching the second ends routing, and the goal is left unchanged.
            if (toCheckpoint.magnitude < (shipRouteStage == 1 ? 0.25f : 0.35f))
            {
                if (shipRouteStage == 1)
                {
                    shipRouteStage = 2;
                    checkpoint = shipRouteSecond;
                    ClearShipPath();
                }
                else
                {
                    shipRouteStage = 0;
                    ClearShipPath();
                    return;
                }
            }
            goal = checkpoint;
        }

        /// <summary>
        /// True only on the second leg while the hangar doors are closed.
        /// </summary>
        private static bool ShipDoorBlocked =>
            shipRouteStage == 2 && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed;

        /// <summary>
        /// While routing, speed is floored at the smaller of 1.5 and three times the distance.
        /// Example: distance 0.3 gives at least 0.9.
        /// </summary>
        private static float ShipApproachSpeed(float speed, float distance) =>
            shipRouteStage == 0 ? speed : Mathf.Max(speed, Mathf.Min(1.5f, distance * 3f));

        /// <summary>
        /// The 0.12 routing stop is smaller than both checkpoint reach radii, so she keeps moving
        /// until each checkpoint registers.
        /// </summary>
        private static float ShipStoppingDistance => shipRouteStage == 0 ? 0.42f : 0.12f;

        /// <summary>
        /// Direct movement applies near the ship when she is in the ship, on the second leg, or on
        /// the first leg within 2 of the first checkpoint. The direct goal lasts only 0.2 seconds
        /// and must be renewed.
        /// </summary>
        private static bool ShipDirect(Vector3 goal, float speed)
        {
            if (!NearShip(Position) || (!State.InShip && shipRouteStage != 2 &&
                !(shipRouteStage == 1 && Vector3.Distance(Position, shipRouteFirst) < 2f))) return false;
            PauseGroundNavigation();
            directGoal = goal;
            directSpeed = speed;
            directUntil = Time.time + 0.2f;
            return true;
        }

        private static bool ShipDetour(Vector3 goal, float speed, float dt) =>
            AdvanceShipPath(goal, speed, dt);

        /// <summary>
        /// The overlap capsule uses radius 0.265 and spans the body height. Each overlapping
        /// collider that is not ignored is resolved on its own.
        /// </summary>
        static void ResolveWorldOverlap()
        {
            if (!body || !body.enabled) return;
            var overlaps = Physics.OverlapCapsule(Position + Vector3.up * 0.265f,
                Position + Vector3.up * (BodyHeight - 0.265f),
                0.265f, AshleyBodyMask, QueryTriggerInteraction.Ignore);
            foreach (var blocker in overlaps)
            {
                if (IgnoreBody(blocker)) continue;
                if (!Physics.ComputePenetration(body, Position, Quaternion.identity, blocker,
                    blocker.transform.position, blocker.transform.rotation, out Vector3 direction, out float distance))
                    continue;
                // Negligible penetrations and upward pushes (normal y at least 0.65) are skipped.
                if (distance < 0.001f || direction.y >= 0.65f) continue;
                if (direction.y < -0.5f)
                {
                    // A ceiling is physical evidence that standing no longer fits.
                    if (!State.Crouching && BodyClear(Position, AshleyLocomotionRules.CrouchingHeight, 0f))
                    {
                        State.Crouching = true;
                        ResizeBody();
                        SetMotion("crouch");
                    }
                    continue;
                }
                // Only pushes of 0.3 or less are applied, with a 0.012 margin. They are skipped
                // when ActorLimit scales them below 0.99.
                if (distance > 0.3f) continue;
                Vector3 resolved = Position + direction * (distance + 0.012f);
                if (ActorLimit(direction * (distance + 0.012f)) < 0.99f) continue;
                // The new spot must be clear and have walkable floor within 0.35 below it; it is
                // set 0.01 above that floor and checked again.
                if (BodyClear(resolved, BodyHeight, 0f)
                    && Physics.Raycast(resolved + Vector3.up * 0.45f, Vector3.down, out RaycastHit floor, 0.8f,
                        AshleyBodyMask, QueryTriggerInteraction.Ignore)
                    && floor.normal.y >= 0.65f)
                {
                    resolved.y = floor.point.y + 0.01f;
                    if (!BodyClear(resolved, BodyHeight, 0f)) continue;
                    var round = StartOfRound.Instance;
                    // While the hangar doors are closed, a push that would cross the inner room
                    // boundary is refused.
                    if (round && round.hangarDoorsClosed && round.shipInnerRoomBounds &&
                        round.shipInnerRoomBounds.bounds.Contains(Position + Vector3.up) !=
                        round.shipInnerRoomBounds.bounds.Contains(resolved + Vector3.up)) continue;
                    hostRoot.transform.position = resolved;
                    SyncNavigation();
                    State.Position = resolved;
                }
            }
        }

        /// <summary>
        /// The banner message stays for 45 unscaled seconds. The log line adds position, mode and
        /// costume when locating.
        /// </summary>
        private static void TestMessage(string message, bool locate = false)
        {
            testMessage = message;
            locateTest = locate;
            testUntil = Time.unscaledTime + 45f;
            Plugin.Log("Ashley spawn test: " + message + (locate ? $" Position {Position}, mode {State.Mode}, costume {costumes[State.Costume]}." : ""));
        }

        private static void SpawnShortcut()
        {
            var keyboard = Keyboard.current;
            // Both keys must be held and one must have been pressed this frame, so holding the
            // chord triggers only once.
            if (keyboard == null || !keyboard.f8Key.isPressed || !keyboard.f9Key.isPressed ||
                (!keyboard.f8Key.wasPressedThisFrame && !keyboard.f9Key.wasPressedThisFrame)) return;
            var player = Controller.Player;
            var round = StartOfRound.Instance;
            var dungeon = RoundManager.Instance;
            if (player == null || player.isTypingChat || player.inTerminalMenu || NativeBindings.Capturing) return;
            if (!Session.Host) { TestMessage("F8+F9: only the host can spawn Ashley.", false); return; }
            if (player.isPlayerDead || Controller.Instance.InputOverlay || (player.quickMenuManager?.isMenuOpen ?? false))
            { TestMessage("Close menus and use F8+F9 while alive.", false); return; }
            if (round == null || dungeon == null || !round.shipHasLanded || round.inShipPhase || round.shipIsLeaving || dungeon.dungeonIsGenerating)
            { TestMessage("Land on a moon with a generated facility first.", false); return; }
            if (pendingShipRestore) { TestMessage("Ashley is waiting for a clear floor inside the ship.", false); return; }
            if (Active) { VisualTick(); TestMessage("Ashley already exists. Locator enabled.", true); return; }
            // The seed mixes the tick count with the map seed by XOR.
            bool spawned = TrySpawnRescue(dungeon, new System.Random(Environment.TickCount ^ round.randomMapSeed));
            TestMessage(spawned ? "Ashley spawned inside the facility. Locator enabled."
                : $"No valid interior rescue location: {dungeon.insideAINodes?.Length ?? 0} nodes. See log.", spawned);
        }

        private static void ClearSpawnTest()
        {
            // Destroying the root removes its child UI, and every reference is dropped so
            // CreateSpawnTest can rebuild it.
            if (testRoot != null) UnityEngine.Object.Destroy(testRoot);
            testRoot = null; testMarker = null; testRect = null; testMarkerLabel = null; testLabel = null;
            testUntil = 0f;
            locateTest = false;
            testMessage = "";
        }

        static bool CreateSpawnTest()
        {
            // The default font is used, else the first font found on any scene text. Without a
            // font, false is returned and nothing is created.
            var font = TMPro.TMP_Settings.defaultFontAsset
                ?? UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>()
                .Select(t => t.font).FirstOrDefault(f => f != null);
            if (font == null) return false;
            testRoot = new GameObject("RE4 Ashley temporary test locator", typeof(RectTransform),
                typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
            UnityEngine.Object.DontDestroyOnLoad(testRoot);
            testRect = testRoot.GetComponent<RectTransform>();
            var canvas = testRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // An overlay canvas at sorting order 32760 scales from 640 by 360. Its canvas group
            // blocks no raycasts, so clicks pass through.
            canvas.sortingOrder = 32760;
            var scaler = testRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            var group = testRoot.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            // The banner is 600 by 48, anchored to the top centre and 12 units down. The 210 by 42
            // marker is anchored at the screen centre.
            var banner = UiArt.Image(testRoot.transform, null, 0f, 0f, 600f, 48f, new Color(0f, 0f, 0f, 0.9f)).rectTransform;
            banner.pivot = banner.anchorMin = banner.anchorMax = new Vector2(0.5f, 1f);
            banner.anchoredPosition = new Vector2(0f, -12f);
            testLabel = UiArt.Text(banner, "", 8f, 3f, 584f, 42f, 16, Color.white);
            testLabel.font = font;
            testLabel.alignment = TextAlignmentOptions.Center;
            testLabel.enableAutoSizing = true;
            testLabel.fontSizeMin = 10f;
            testLabel.fontSizeMax = 16f;
            testMarker = UiArt.Image(testRoot.transform, null, 0f, 0f, 210f, 42f, new Color(0f, 0f, 0f, 0.85f)).rectTransform;
            testMarker.pivot = testMarker.anchorMin = testMarker.anchorMax = new Vector2(0.5f, 0.5f);
            testMarkerLabel = UiArt.Text(testMarker, "", 5f, 2f, 200f, 38f, 15, Color.white);
            testMarkerLabel.font = font;
            testMarkerLabel.alignment = TextAlignmentOptions.Center;
            testMarkerLabel.enableAutoSizing = true;
            testMarkerLabel.fontSizeMin = 10f;
            testMarkerLabel.fontSizeMax = 15f;
            Plugin.Log("Ashley test Canvas created by update loop.");
            return true;
        }
    }
}
