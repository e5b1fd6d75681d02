/*
 * Moves the companion on the host and draws her on every machine. Ground travel uses a
 * NavMeshAgent: Move plans routes, and ResumeNavigation puts the agent back on the navmesh after
 * PauseGroundNavigation has switched it off. While the agent is off, a root-motion clip
 * (StartBodyMotion, then TickBodyMotion each tick) or a ship path can move the body instead.
 * AvoidPlayers steers the agent around living players, and TryNavigationLanding searches around a
 * marker for free floor on the navmesh. VisualTick builds the model, eases it toward the shared
 * State, samples the animation and adds head, leg, collider and carry adjustments.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RE4Company
{
    public static partial class AshleyCompanion
    {
        /// <summary>
        /// Stops agent-driven travel and folds any visual ground offset into the real root
        /// position. The root is only moved if the offset is larger than a millimetre and the body
        /// fits at the grounded point. State.Position is then refreshed, so root motion or direct
        /// steering starts from where the model was drawn.
        /// </summary>
        static void PauseGroundNavigation()
        {
            PausePlayerAvoidance();
            if (agent == null)
                return;
            // Taken before the agent is disabled, while Position and the offset still describe the
            // same frame.
            Vector3 grounded = Position + Vector3.up * State.GroundVisualOffset;
            agent.enabled = false;
            if (hostRoot != null && Mathf.Abs(State.GroundVisualOffset) > .001f && BodyClear(grounded, BodyHeight, 0f))
                hostRoot.transform.position = grounded;
            State.GroundVisualOffset = 0f;
            State.Position = Position;
        }
        /// <summary>
        /// Returns true at once if the agent is already live on the navmesh. Otherwise it puts the
        /// agent back only at a nearby, unobstructed navmesh point. Every failed check returns
        /// false without touching the agent, so the caller can fall back to other movement.
        /// </summary>
        static bool ResumeNavigation()
        {
            if (agent == null || hostRoot == null)
                return false;
            if (agent.enabled && agent.isOnNavMesh && (agent.updatePosition || agent.isOnOffMeshLink))
                return true;
            Vector3 start = Position;
            // The search radius is 0.9 m, but the checks below still reject any snap of more than
            // 0.6 m horizontally or vertically.
            if (!NavMesh.SamplePosition(start, out NavMeshHit hit, .9f, agent.areaMask))
                return false;
            Vector3 correction = hit.position - start;
            if (new Vector3(correction.x, 0f, correction.z).magnitude > .6f ||
                Mathf.Abs(correction.y) > .6f ||
                !BodyClear(start, BodyHeight, .35f))
                return false;
            // The landing point must also fit the body with a 0.35 margin. The correction must not
            // push into another actor (ActorLimit of 0.99 or more) or cross any blocking collider.
            if (!BodyClear(hit.position, BodyHeight, .35f) ||
                ActorLimit(correction, start) < .99f ||
                BlockingHits(start, correction, BodyHeight, 0f, .35f).Any())
                return false;
            // The agent is toggled off while baseOffset and updatePosition change. The old offset
            // is kept so a failed warp can be rolled back.
            agent.enabled = false;
            float previousOffset = agent.baseOffset;
            agent.baseOffset = 0f;
            agent.updatePosition = true;
            agent.enabled = true;
            // If the warp fails, the agent, its offset and the root position go back to their
            // previous values, so a failed resume leaves no half-enabled state.
            if (!agent.Warp(hit.position) || !agent.isOnNavMesh)
            {
                agent.enabled = false;
                agent.baseOffset = previousOffset;
                hostRoot.transform.position = start;
                return false;
            }
            // Zeroing the route timers makes the next Move replan at once. A pathSetFrame of -1
            // never equals a real frame, so the stall check in Move is not skipped.
            routeAt = forceRouteAt = 0f;
            pathSetFrame = -1;
            ResetNavigationProgress();
            return true;
        }
        /// <summary>
        /// A complete path is always useful. A partial path is accepted only away from the ship,
        /// and only if its end is more than 0.35 m from here and at least 0.35 m closer to the
        /// goal. Example: 10 m from the goal with the last corner 9 m away gives 9.35 &lt; 10, so
        /// it is accepted.
        /// </summary>
        static bool UsefulPath(Vector3 goal)
        {
            NavMeshPathStatus status = path.status;
            if (status == NavMeshPathStatus.PathComplete)
                return true;
            if (status != NavMeshPathStatus.PathPartial || State.InShip || NearShip(Position) || NearShip(goal))
                return false;
            Vector3[] corners = path.corners;
            if (corners.Length < 2)
                return false;
            Vector3 reached = corners[^1];
            return Vector3.Distance(reached, Position) > .35f &&
                Vector3.Distance(reached, goal) + .35f < Vector3.Distance(Position, goal);
        }
        /// <summary>
        /// Steers the agent toward goal and returns whether a navmesh route is in use. False means
        /// the caller must move her some other way or wait.
        /// </summary>
        static bool Move(Vector3 goal, float speed)
        {
            if (agent == null)
                return false;
            if (Time.unscaledTime < blockedNavUntil)
                return false;
            // A link rejected earlier blocks travel for as long as she is within 1.2 m of its
            // start and the goal lies roughly along the link (flat dot product above 0.25). Moving
            // away from the start clears the flag.
            if (rejectedLink && Vector3.Distance(Position, rejectedLinkStart) < 1.2f)
            {
                Vector3 toGoal = goal - Position, toEnd = rejectedLinkEnd - rejectedLinkStart;
                toGoal.y = toEnd.y = 0f;
                if (Vector3.Dot(toGoal.normalized, toEnd.normalized) > .25f)
                    return false;
            }
            else
                rejectedLink = false;
            navGoal = goal;
            if (!ResumeNavigation())
                return false;
            agent.speed = speed;
            agent.isStopped = false;
            if (agent.isOnOffMeshLink)
                return SmallGroundLink();
            // Replans at most every 0.25 s. It replans only when there is no path, the goal moved
            // more than 0.25 m, or a full second has passed since the last route.
            if (Time.unscaledTime >= routeAt &&
                (!agent.hasPath ||
                    (goal - lastRoutedGoal).sqrMagnitude > .25f * .25f ||
                    Time.unscaledTime >= forceRouteAt))
            {
                routeAt = Time.unscaledTime + .25f;
                if (!NavMesh.SamplePosition(goal, out NavMeshHit sampledGoal, 2f, agent.areaMask) ||
                    !agent.CalculatePath(sampledGoal.position, path) ||
                    !UsefulPath(goal))
                {
                    Stop();
                    return false;
                }
                // The sampled goal is within 0.25 m, but the real goal is over 0.65 m away. The
                // navmesh cannot bring her closer, so navigation is blocked for a second instead
                // of replanning each tick.
                if (Vector3.Distance(Position, sampledGoal.position) < .25f &&
                    Vector3.Distance(Position, goal) > .65f)
                {
                    blockedNavUntil = Time.unscaledTime + 1f;
                    Stop();
                    return false;
                }
                if (!agent.SetPath(path))
                {
                    Stop();
                    return false;
                }
                // Recorded so the stall check below ignores the frame the path was set, when
                // remainingDistance may not yet reflect the new path.
                pathSetFrame = Time.frameCount;
                lastRoutedGoal = goal;
                forceRouteAt = Time.unscaledTime + 1f;
            }
            // She is at the end of the agent's path but still more than 0.65 m from the goal. The
            // route is stuck, so the agent stops and the caller is told to use another method.
            if (Time.frameCount != pathSetFrame && !agent.pathPending && agent.hasPath && agent.remainingDistance < .25f && Vector3.Distance(Position, goal) > .65f)
            {
                Stop();
                return false;
            }
            // A route in progress cancels any pending direct steering so the two movement systems
            // do not fight.
            bool hasRoute = agent.hasPath || agent.pathPending;
            if (hasRoute)
                directUntil = 0f;
            return hasRoute;
        }
        static void ClearPlayerAvoidance() => playerVelocityOverride = false;
        /// <summary>
        /// The agent's velocity is zeroed only if AvoidPlayers had overridden it and the agent can
        /// still take a velocity. Otherwise only the flag is cleared.
        /// </summary>
        static void PausePlayerAvoidance()
        {
            if (playerVelocityOverride && agent != null && agent.enabled && agent.isOnNavMesh)
                agent.velocity = Vector3.zero;
            playerVelocityOverride = false;
        }
        /// <summary>
        /// Returns the smallest fraction of step she can travel before touching a living,
        /// controlled player. A value of 1 means the step is free. A player only counts if their
        /// vertical span overlaps her body height. The reach is the player's controller radius (0.3
        /// if absent) plus 0.29.
        /// </summary>
        static float PlayerClearance(Vector3 step)
        {
            float value = 1f;
            foreach (PlayerControllerB player in StartOfRound.Instance?.allPlayerScripts ?? Array.Empty<PlayerControllerB>())
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                    continue;
                Vector3 offset = Position - player.transform.position;
                if (offset.y >= (player.thisController?.height ?? 2f) || offset.y + BodyHeight <= 0f)
                    continue;
                value = Mathf.Min(value, AshleyLocomotionRules.ActorFraction(offset.x, offset.z, step.x, step.z, (player.thisController?.radius ?? .3f) + .29f));
            }
            return value;
        }
        /// <summary>
        /// Runs only while the agent is moving on the navmesh and not on a link. If the desired
        /// velocity would touch a player within 0.2 s of travel, it tries sidesteps at 65% speed,
        /// rotated 45, -45, 80 and -80 degrees, in that order. The first sidestep that is free of
        /// players for a quarter of its velocity and stays on the navmesh is used. If none works,
        /// she stands still.
        /// </summary>
        static void AvoidPlayers()
        {
            if (agent == null || !agent.enabled || !agent.isOnNavMesh || agent.isStopped || agent.isOnOffMeshLink)
            {
                PausePlayerAvoidance();
                return;
            }
            Vector3 desired = agent.desiredVelocity;
            desired.y = 0f;
            if (desired.sqrMagnitude < .001f || PlayerClearance(desired * .2f) >= .99f)
            {
                PausePlayerAvoidance();
                return;
            }
            // baseOffset is removed so the navmesh raycast starts at navmesh height rather than at
            // the raised agent position.
            Vector3 origin = Position - Vector3.up * agent.baseOffset;
            foreach (float angle in new[] { 45f, -45f, 80f, -80f })
            {
                Vector3 candidate = Quaternion.Euler(0f, angle, 0f) * desired * .65f;
                if (PlayerClearance(candidate * .25f) < .99f || NavMesh.Raycast(origin, origin + candidate * .3f, out _, agent.areaMask))
                    continue;
                agent.velocity = candidate;
                playerVelocityOverride = true;
                return;
            }
            agent.velocity = Vector3.zero;
            playerVelocityOverride = true;
        }
        /// <summary>
        /// Checks whether a player would stand where she lands. It uses the same vertical-overlap
        /// test and reach as PlayerClearance, but for a standing point rather than a step.
        /// </summary>
        static bool LandingPlayerOccupied(Vector3 feet)
        {
            foreach (PlayerControllerB player in StartOfRound.Instance?.allPlayerScripts ?? Array.Empty<PlayerControllerB>())
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                    continue;
                float height = player.thisController?.height ?? 2f;
                Vector3 offset = feet - player.transform.position;
                if (offset.y >= height || offset.y + BodyHeight <= 0f)
                    continue;
                offset.y = 0f;
                if (offset.magnitude < (player.thisController?.radius ?? .3f) + .29f)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Searches for a landing spot near marker. It tries the centre first, then rings at one
        /// third, two thirds and the full radius, with 12 directions 30 degrees apart, for 37
        /// probes in all. The first candidate that passes every check is returned.
        /// </summary>
        static bool TryNavigationLanding(Vector3 marker, float radius, out Vector3 landing)
        {
            landing = default;
            foreach (float radiusScale in new[] { 0f, 1f / 3f, 2f / 3f, 1f })
            {
                int directions = radiusScale == 0f ? 1 : 12;
                for (int direction = 0; direction < directions; direction++)
                {
                    float angle = direction * Mathf.PI / 6f;
                    // Each probe starts 0.8 m above the marker height. The 2.3 m ray therefore
                    // finds floors from 0.8 m above to 1.5 m below the marker.
                    Vector3 probe = marker + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (radius * radiusScale) + Vector3.up * .8f;
                    // Only walkable hits (normal.y of at least 0.65) are kept. They are tried in
                    // order of closeness to the marker's height, so the floor at her own level
                    // wins over floors above or below.
                    IEnumerable<RaycastHit> floorHits = Physics.RaycastAll(probe, Vector3.down, 2.3f, AshleyBodyMask, QueryTriggerInteraction.Ignore)
                        .Where(hit => !IgnoreBody(hit.collider) && hit.normal.y >= .65f)
                        .OrderBy(hit => Mathf.Abs(hit.point.y - marker.y));
                    foreach (RaycastHit hit in floorHits)
                    {
                        Vector3 candidate = hit.point + Vector3.up * .015f;
                        if (!NavMesh.SamplePosition(candidate, out NavMeshHit sampledLanding, .5f, agent?.areaMask ?? NavMesh.AllAreas) ||
                            Mathf.Abs(sampledLanding.position.y - candidate.y) > .45f)
                            continue;
                        Vector3 correction = sampledLanding.position - candidate;
                        correction.y = 0f;
                        // The navmesh point must lie within 0.2 m horizontally and 0.45 m
                        // vertically of the physical floor. The body must fit there and no player
                        // may stand there.
                        if (correction.magnitude > .2f || !BodyClear(candidate, BodyHeight, 0f) || LandingPlayerOccupied(candidate))
                            continue;
                        // The candidate is moved onto the navmesh's x and z and re-grounded. The
                        // new floor must be within 0.15 m of the first hit and still fit the body,
                        // with a clear line at 0.8 m height back to the marker.
                        Vector3 recentered = new Vector3(sampledLanding.position.x, candidate.y, sampledLanding.position.z);
                        if (!GroundRay(recentered, .2f, .2f, out RaycastHit recenteredFloor) || Mathf.Abs(recenteredFloor.point.y - candidate.y) > .15f)
                            continue;
                        recentered.y = recenteredFloor.point.y + .015f;
                        if (!BodyClear(recentered, BodyHeight, 0f) || LandingPlayerOccupied(recentered) ||
                            !Clear(marker + Vector3.up * .8f, recentered + Vector3.up * .8f))
                            continue;
                        landing = recentered;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Adds a walking motion to the legs while the crouch clip plays. The phase advances by the
        /// distance moved, capped at 0.15 m per call, divided by the model scale set in VisualTick.
        /// The second leg runs half a cycle behind the first. On the first crouching frame the step
        /// is 0, because the previous point was not yet recorded while crouching.
        /// </summary>
        static void CrouchVisual()
        {
            if (rig == null || visual == null)
                return;
            if (State.Crouching && State.Motion == "crouch")
            {
                float stepDistance = wasCrouching ? Mathf.Min(.15f, Vector3.Distance(visual.transform.position, lastCrouchPoint)) : 0f;
                crouchPhase = CrouchGait.Advance(crouchPhase, stepDistance / 1.3600353f);
                Vector3 localForward = rig.transform.InverseTransformDirection(visual.transform.forward);
                for (int leg = 0; leg < 2; leg++)
                {
                    Transform? thigh = rig.Bone(leg == 0 ? 18 : 22);
                    Transform? shin = rig.Bone(leg == 0 ? 19 : 23);
                    Transform? foot = rig.Bone(leg == 0 ? 20 : 24);
                    if (thigh == null || shin == null || foot == null)
                        continue;
                    (float forward, float raise) step = CrouchGait.Step(crouchPhase + (leg == 0 ? 0f : Mathf.PI));
                    // Each foot is moved forward and up by the gait step in the rig's space. The
                    // bend hint sits behind the thigh so the knee folds forward.
                    Re4Rig.SolveLimb(thigh, shin, foot, foot.position + rig.transform.TransformVector(localForward * step.forward + Vector3.up * step.raise), thigh.position - rig.transform.forward);
                }
            }
            lastCrouchPoint = visual.transform.position;
            wasCrouching = State.Crouching;
        }
        /// <summary>
        /// Runs only on non-host clients. It gives the model a collider so local physics and
        /// queries can hit her there.
        /// </summary>
        static void UpdateClientBody()
        {
            if (visual == null || Session.Host)
                return;
            // Built once: a capsule plus a kinematic, gravity-free rigidbody with rotation frozen,
            // on the Enemies layer, or the numeric fallback if that layer name is missing.
            if (clientBody == null)
            {
                int layer = LayerMask.NameToLayer("Enemies");
                visual.layer = layer >= 0 ? layer : 19;
                clientBody = visual.AddComponent<CapsuleCollider>();
                clientBody.radius = AshleyLocomotionRules.Radius;
                Rigidbody body = visual.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;
                body.constraints = RigidbodyConstraints.FreezeRotation;
            }
            float height = State.Crouching ? AshleyLocomotionRules.CrouchingHeight : AshleyLocomotionRules.StandingHeight;
            clientBody.height = height;
            // The centre sits at half the height so the capsule's bottom stays at her feet when
            // the height changes with crouching.
            clientBody.center = Vector3.up * (height * .5f);
            clientBody.enabled = Active && !State.Captured && State.PairStage == AshleyPairStage.None;
        }
        /// <summary>
        /// Destroys the model and resets every cache tied to it. The -1 costume and the
        /// ulong.MaxValue item force the next VisualTick to rebuild the model and reattach any
        /// carried item.
        /// </summary>
        static void ClearVisual()
        {
            if (visual != null)
                Object.Destroy(visual);
            visual = null;
            rig = null;
            carryAnchor = null;
            clientBody = null;
            wasCrouching = false;
            crouchPhase = 0f;
            shownCostume = -1;
            shownItem = ulong.MaxValue;
            carried = null;
        }
        /// <summary>
        /// On the host, measures how far the floor sits from the agent position so the model can be
        /// drawn standing on it. The offset is reset every call and kept only if the floor is
        /// within 0.5 m. It is skipped entirely during root motion, pairing or climbing, or when
        /// not driven by the navmesh.
        /// </summary>
        static void UpdateVisualGround()
        {
            if (!Session.Host)
                return;
            State.GroundVisualOffset = 0f;
            if (!Active || !NavMeshDriven || State.RootMotion || State.PairStage != AshleyPairStage.None || State.Mode == AshleyMode.Climbing)
                return;
            if (GroundRay(Position, .6f, .6f, out RaycastHit foot))
            {
                float offset = foot.point.y + .01f - Position.y;
                if (Mathf.Abs(offset) <= .5f)
                    State.GroundVisualOffset = offset;
            }
        }
        /// <summary>
        /// Called every frame on each machine. The model is removed while she is absent, or on the
        /// host while a ship restore is pending. Any carried item is released first.
        /// </summary>
        static void VisualTick()
        {
            if (State.Mode == AshleyMode.Absent || Session.Host && pendingShipRestore)
            {
                if (visual != null)
                {
                    ReleaseCarried();
                    ClearVisual();
                }
                return;
            }
            string costumeName = "ashley_" + costumes[State.Costume];
            // A changed costume rebuilds the whole model, including optional part meshes that are
            // attached only when their file exists.
            if (visual == null || shownCostume != State.Costume)
            {
                ClearVisual();
                visual = new GameObject("RE4 Ashley companion");
                Object.DontDestroyOnLoad(visual);
                GameObject model = Assets.Model(costumeName);
                model.transform.SetParent(visual.transform, false);
                foreach (string part in new[] { "head", "face", "hair", "trim", "right_hand", "left_hand" })
                {
                    string name = costumeName + "_" + part;
                    if (File.Exists(Path.Combine(Plugin.AssetPath, "models", name + ".r4m")))
                        Assets.Attach(model, name);
                }
                model.transform.localScale = Vector3.one * 1.3600353f;
                model.transform.localRotation = Quaternion.Euler(0, 180, 0);
                rig = model.GetComponent<Re4Rig>();
                shownCostume = State.Costume;
                carryAnchor = new GameObject("Ashley one scrap slot").transform;
                // The carry slot hangs from the rig bone when the rig exists, and from the model
                // root otherwise.
                carryAnchor.SetParent(rig?.Bone(10) ?? visual.transform, false);
                carryAnchor.localPosition = new(0f, -.03f, 0f);
                visual.transform.position = State.Position;
                visual.AddComponent<AshleyIdentity>();
            }
            Transform? ship = StartOfRound.Instance?.elevatorTransform;
            Transform? visualParent = State.InShip ? ship : null;
            // Inside the ship the model is parented to it and keeps its world position, so it
            // moves with the ship between updates.
            if (visual.transform.parent != visualParent)
                visual.transform.SetParent(visualParent, true);
            Vector3 target = Position + Vector3.up * State.GroundVisualOffset;
            bool rootMotion = State.RootMotion;
            float yaw = State.Yaw;
            bool pairTransform = PairTransform(out Vector3 pairPoint, out float pairHeading);
            if (pairTransform)
            {
                target = pairPoint;
            }
            // Frame-rate-independent smoothing. At 60 fps, alpha = 1 - e^-0.3 ≈ 0.26 of the
            // remaining gap per frame. A gap over 3 m snaps instead, and pair poses and host root
            // motion always snap.
            float alpha = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 18f);
            visual.transform.position = pairTransform
                ? target
                : rootMotion && Session.Host
                    ? target
                    : Vector3.Distance(visual.transform.position, target) > 3f ? target : Vector3.Lerp(visual.transform.position, target, alpha);
            visual.transform.rotation = Quaternion.Slerp(visual.transform.rotation, Quaternion.Euler(0f, pairTransform ? pairHeading : rootMotion ? yaw : State.Yaw, 0f), pairTransform || rootMotion ? 1f : alpha);
            // Animation age: root motion uses the shared enemy clock. The host uses its own start
            // time. Clients add the unscaled time since the last state arrived to the received
            // age.
            float age = State.RootMotion
                ? (float)(EnemyNow - State.MotionStarted)
                : Session.Host
                    ? Time.time - motionAt
                    : State.MotionAge + Time.unscaledTime - receivedAt;
            string originalMotion = pairTransform ? AshleyPairMotion.Clip(State.PairStage) : costumeName + "_" + State.Motion;
            FcvClip clip = OriginalMotion.Clip(originalMotion);
            // One-shot clips hold their last frame. Other clips loop at 30 frames per second.
            // Example: at 2.5 s, a looping clip with MaxFrame 60 shows frame 75 % 60 = 15. Max(1,
            // …) avoids a modulo by zero.
            bool oneShot = State.Traversing || State.Motion.EndsWith("_enter", StringComparison.Ordinal) || State.Motion.EndsWith("_exit", StringComparison.Ordinal) ||
                State.Motion is "hurt" or "death" or "cower_exit" or "cower_enter" or "get_up";
            float unrooted = oneShot ? Mathf.Min(age * 30f, clip.MaxFrame) : age * 30f % Mathf.Max(1, clip.MaxFrame);
            float frame = pairTransform ? AshleyPairMotion.Frame(State.PairStage, EnemyNow - State.PairStarted) : unrooted;
            rig?.Scene(originalMotion, frame);
            // After the clip is sampled, the head is turned toward State.Look, clamped to ±70
            // degrees of yaw and ±35 degrees of pitch, on top of the animated pose.
            if (AshleyRules.TrackHead(State))
            {
                Transform? head = rig?.Bone(3);
                if (head != null && State.Look.sqrMagnitude > .01f)
                {
                    Vector3 localLook = visual.transform.InverseTransformDirection(State.Look);
                    float yawDelta = Mathf.Clamp(Mathf.Atan2(localLook.x, localLook.z) * Mathf.Rad2Deg, -70f, 70f);
                    float pitchDelta = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(localLook.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, -35f, 35f);
                    head.localRotation *= Quaternion.Euler(pitchDelta, yawDelta, 0f);
                }
            }
            CrouchVisual();
            UpdateClientBody();
            VoiceSilenceTick();
            ApplyCarry();
        }
        /// <summary>
        /// Plays a command sound at the speaking player's position. The last argument is true when
        /// that player is the local one.
        /// </summary>
        public static void Voice(ulong caller, int command)
        {
            LoadAudio();
            PlayerControllerB? speaker = Session.FindPlayer(caller);
            if (speaker != null)
            {
                int wave = command == 2 ? audio.commandWhistle.wave : command == 1 ? 20 : 30;
                Assets.Play("pl00", wave, speaker.transform.position, .4f, speaker == Controller.Player);
            }
        }
        /// <summary>
        /// Cues outside 0 to 3 are ignored. The busy window is set before the lookup, so a cue with
        /// no entry still holds her voice for 1.5 s. The interaction file is read once and cached.
        /// </summary>
        public static void CarryVoice(int cue)
        {
            const float Duration = 1.5f;
            if (cue < 0 || cue > 3)
                return;
            voiceBusyUntil = Time.time + Duration;
            string path = Path.Combine(Plugin.AssetPath, "ashley_interactions.json");
            interactionAudio ??= UiDataJson.Read<InteractionAudio>(File.ReadAllText(path), "Ashley carry voices");
            if (interactionAudio.carryVoices.TryGetValue(cue.ToString(), out AudioCue? carryVoice))
                PlayAshleyVoice("pl01", carryVoice.wave, 35f);
        }

        public static void HurtVoice(bool death, int variation = 0)
            => GameplayVoice(death ? "death" : "hurt", variation);
        /// <summary>
        /// Loads the voice data the first time it is needed and reuses it afterwards.
        /// </summary>
        static void LoadAudio()
        {
            if (audio == null)
                audio = UiDataJson.Read<AudioData>(File.ReadAllText(Path.Combine(Plugin.AssetPath, "ashley.json")), "Ashley voice");
        }

        /// <summary>
        /// ulong.MaxValue in State.Item means she carries nothing. Otherwise the item must be
        /// spawned and match by network id.
        /// </summary>
        public static bool IsCargo(GrabbableObject? item) => item != null && State.Item != ulong.MaxValue && item.IsSpawned && item.NetworkObjectId == State.Item;
        /// <summary>
        /// Records when a state update arrived, which VisualTick uses to extrapolate animation age
        /// on clients.
        /// </summary>
        internal static void Received()
        {
            receivedAt = Time.unscaledTime;
            TryReleasedCargo();
        }
        /// <summary>
        /// Starts a root-motion clip. The anchor position and heading are stored relative to the
        /// ship when she is inside it, so the motion follows the ship if it moves. Pausing
        /// navigation first folds any ground offset into the anchor.
        /// </summary>
        static void StartBodyMotion()
        {
            PauseGroundNavigation();
            State.RootMotion = true;
            State.MotionStarted = EnemyNow;
            Transform? ship = StartOfRound.Instance?.elevatorTransform;
            State.MotionInShip = State.InShip && ship != null;
            State.MotionAnchor = State.MotionInShip ? ship!.InverseTransformPoint(Position) : Position;
            State.MotionHeading = State.MotionInShip ? Mathf.DeltaAngle(ship!.eulerAngles.y, State.Yaw) : State.Yaw;
            if (agent != null)
                agent.enabled = false;
        }
        /// <summary>
        /// Returns where the current root-motion clip places her. The clip frame is its elapsed
        /// time at 30 frames per second, clamped to the range 0 to MaxFrame. The clip's offset is
        /// rotated by the start heading around the anchor. It returns false when no root motion is
        /// running or the ship has gone.
        /// </summary>
        static bool BodyTransform(out Vector3 point, out float heading)
        {
            point = State.Position;
            heading = State.Yaw;
            if (!State.RootMotion)
                return false;
            PairResolver();
            string clipName = "ashley_" + costumes[State.Costume] + "_" + State.Motion;
            float frame = Mathf.Min(OriginalMotion.Clip(clipName).MaxFrame, (float)Math.Max(0d, EnemyNow - State.MotionStarted) * 30f);
            (System.Numerics.Vector3 offset, float targetHeading) = AshleyPairMotion.Reaction(clipName, frame, 1.3600353f, State.MotionHeading);
            Vector3 local = new(offset.X, offset.Y, offset.Z);
            point = State.MotionAnchor + Quaternion.Euler(0f, State.MotionHeading, 0f) * local;
            heading = targetHeading;
            Transform? ship = StartOfRound.Instance?.elevatorTransform;
            if (State.MotionInShip)
            {
                if (ship == null)
                    return false;
                point = ship.TransformPoint(point);
                heading += ship.eulerAngles.y;
            }
            return true;
        }
        /// <summary>
        /// Moves the body toward the clip's target, but records the position actually reached so
        /// collisions are respected. The clip ends after MaxFrame + 1 frames at 30 fps; for
        /// example, MaxFrame 59 ends at 2.0 s. Then she is grounded and the state is broadcast;
        /// otherwise the state is published each tick.
        /// </summary>
        static void TickBodyMotion()
        {
            if (hostRoot == null || !BodyTransform(out Vector3 wanted, out float heading))
                return;
            StepBody(wanted, false);
            Vector3 actual = Position;
            hostRoot.transform.rotation = Quaternion.Euler(0f, heading, 0f);
            State.Position = actual;
            State.Yaw = heading;
            int durationFrames = OriginalMotion.Clip("ashley_" + costumes[State.Costume] + "_" + State.Motion).MaxFrame;
            if (EnemyNow - State.MotionStarted >= (durationFrames + 1) / 30d)
            {
                State.RootMotion = false;
                GroundAfterEnemy();
                Broadcast();
            }
            else Publish();
        }
        static ShipPathPoint PathPoint(Vector3 point) => new(point.x, point.y, point.z);
        static Vector3 WorldPoint(ShipPathPoint point) => new(point.X, point.Y, point.Z);
        /// <summary>
        /// A path that exists and has not failed counts as active, whether ready or still being
        /// built.
        /// </summary>
        static bool ShipPathActive => shipPath is { Status: not ShipPathStatus.Failed };
        /// <summary>
        /// directUntil is cleared only when a path existed, which stops the direct steering that
        /// FollowShipPath queued.
        /// </summary>
        static void ClearShipPath()
        {
            if (shipPath != null)
                directUntil = 0f;
            shipPath = null;
            shipPathIndex = 0;
            shipPathFrame = -1;
        }
        /// <summary>
        /// Also clears the retry time so a new ship path can be requested at once.
        /// </summary>
        static void ResetShipPath()
        {
            ClearShipPath();
            shipPathRetryAt = 0f;
        }
        /// <summary>
        /// Treats a goal as changed if it moved more than 0.75 m vertically. Within 1 m it is never
        /// changed. Otherwise it is compared with the stored goal, flat, from the path's start.
        /// Example: start at the origin, stored (5,0,0), new (5,0,1.5). The new goal is 1.5 m away,
        /// but the dot product of about 0.96 keeps the path.
        /// </summary>
        static bool ShipGoalChanged(Vector3 goal)
        {
            if (Mathf.Abs(goal.y - shipPathGoal.y) > .75f)
                return true;
            if (Vector3.Distance(goal, shipPathGoal) <= 1f)
                return false;
            Vector3 stored = shipPathGoal - shipPathStart, incoming = goal - shipPathStart;
            stored.y = incoming.y = 0f;
            // The path is replaced if the stored leg is under 1 m, if the new goal is more than 1
            // m nearer the start, or if its direction differs by more than about 41 degrees
            // (cosine 0.75).
            return stored.magnitude < 1f || incoming.magnitude < stored.magnitude - 1f || Vector3.Dot(stored.normalized, incoming.normalized) < .75f;
        }
        /// <summary>
        /// Keeps an existing ship path alive. It drops the path if the goal changed or the body
        /// height differs by more than 0.1 m from the height it was planned for. Direct steering is
        /// granted for only 0.2 s, so this must be called every tick.
        /// </summary>
        static bool FollowShipPath(Vector3 goal, float speed)
        {
            if (!ShipPathActive)
                return false;
            if (ShipGoalChanged(goal) || Mathf.Abs(BodyHeight - shipPathHeight) > .1f)
            {
                ClearShipPath();
                return false;
            }
            PauseGroundNavigation();
            shipPathLiveGoal = goal;
            shipPathSpeed = speed;
            directGoal = goal;
            directSpeed = speed;
            directUntil = Time.time + .2f;
            return true;
        }
        /// <summary>
        /// While a ready path still has points left, posture is chosen for the next waypoint rather
        /// than the final goal.
        /// </summary>
        static Vector3 ShipPostureGoal(Vector3 goal)
        {
            if (shipPath == null || shipPath.Status != ShipPathStatus.Ready || shipPathIndex >= shipPath.Points.Count)
                return goal;
            return WorldPoint(shipPath.Points[shipPathIndex]);
        }
        /// <summary>
        /// Ship paths are only started near the ship. The path is advanced once with zero time so
        /// it can begin before following.
        /// </summary>
        static bool StartShipPath(Vector3 goal, float speed)
        {
            if (!NearShip(Position))
                return false;
            AdvanceShipPath(goal, speed, 0f, false);
            return FollowShipPath(goal, speed);
        }
        /// <summary>
        /// Finds walkable floor at a column between the path's top and bottom heights. During the
        /// ship phase the point must be inside the inner room, and when the path must stay outside
        /// it must not be. Bounds are tested 1 m above the floor. The body at the planned height
        /// must fit there.
        /// </summary>
        static ShipPathPoint? ShipFloor(float x, float z)
        {
            if (!Physics.Raycast(new(x, shipPathTop, z), Vector3.down, out RaycastHit hit, shipPathTop - shipPathBottom, AshleyBodyMask, QueryTriggerInteraction.Ignore) || hit.normal.y < .65f)
                return null;
            Vector3 floor = hit.point + Vector3.up * .01f;
            if (StartOfRound.Instance is { shipInnerRoomBounds: { } innerBounds })
            {
                bool inside = innerBounds.bounds.Contains(floor + Vector3.up);
                if (StartOfRound.Instance.inShipPhase && !inside || shipPathStayOutside && inside)
                    return null;
            }
            if (!BodyClear(floor, shipPathHeight, 0f))
                return null;
            return PathPoint(floor);
        }
        /// <summary>
        /// Tests whether the body can pass between two floor points. Drops over 0.35 m and rises
        /// over 0.035 m are split into two legs. A rise lifts 0.015 m above the target before
        /// moving across.
        /// </summary>
        static bool ShipEdge(ShipPathPoint from, ShipPathPoint to)
        {
            Vector3 a = WorldPoint(from), b = WorldPoint(to);
            float height = b.y - a.y;
            if (height < -.35f)
            {
                // Cross at the elevated surface first, then descend only through the empty target column.
                Vector3 edgePoint = new(b.x, a.y, b.z);
                if (!CanSweep(a, edgePoint - a, shipPathHeight) || !BodyClear(edgePoint, shipPathHeight, 0f))
                    return false;
                return ClearDropColumn(edgePoint, b);
            }
            if (height > .035f)
            {
                Vector3 risePoint = a + Vector3.up * (height + .015f);
                return CanSweep(a, risePoint - a, shipPathHeight) && CanSweep(risePoint, b - risePoint, shipPathHeight);
            }
            return CanSweep(a, b - a, shipPathHeight);
        }
        /// <summary>
        /// Casts a body-sized capsule straight down the drop. The capsule runs from 0.3 m above the
        /// feet to 0.27 m below the planned height. Hits within 0.06 m of the end are taken as the
        /// landing floor and allowed. A drop of almost zero length passes at once.
        /// </summary>
        static bool ClearDropColumn(Vector3 from, Vector3 to)
        {
            Vector3 direction = to - from;
            if (direction.magnitude < .001f)
                return true;
            foreach (RaycastHit hit in Physics.CapsuleCastAll(from + Vector3.up * .3f, from + Vector3.up * (shipPathHeight - .27f), .265f, direction.normalized, direction.magnitude, AshleyBodyMask, QueryTriggerInteraction.Ignore))
                if (!IgnoreBody(hit.collider) && hit.distance < direction.magnitude - .06f)
                    return false;
            return true;
        }
    }
}
