/*
 * Handles how the companion reacts to enemies: which ones she watches, where her gaze points, when
 * and where she flees, how enemy hits and explosions damage her, and the paired animations in
 * which an enemy holds or throws her. UpdateGaze writes the shared gaze vector, which Watches and
 * AvoidEnemies then read. CoilTick freezes a SpringManAI's agent while she watches it and stores
 * its earlier isStopped value in watchedCoils, and ClearEnemies puts those values back. EnemyPose
 * and EnemySourceReaction write the State.Pair* fields, TickEnemyPose plays them forward each
 * frame and places the root through PairTransform, and a held stage always ends as a VillageDrop.
 * Most public entry points do nothing unless this peer is Session.Host.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace RE4Company;

public static partial class AshleyCompanion
{
    /// <summary>
    /// Resets all threat tracking; brackenLookAt goes back to -1, which UpdateGaze treats as "not
    /// staring at a bracken yet".
    /// </summary>
    static void ClearEnemies()
    {
        // A frozen coil gets its stored isStopped value back only if its agent can still take it;
        // the whole map is cleared in every case.
        foreach (var paused in watchedCoils)
            if (paused.Key != null && paused.Key.agent != null && paused.Key.agent.enabled && paused.Key.agent.isOnNavMesh)
                paused.Key.agent.isStopped = paused.Value;
        watchedCoils.Clear();
        contactAt.Clear();
        evadeUntil = evadeReviewAt = 0f;
        gaze = Vector3.forward;
        brackenLookAt = -1f;
        brackenIgnoreUntil = 0f;
        ladder = null;
        ladderScanAt = 0f;
    }
    /// <summary>
    /// Living enemies on the same side of the inside/outside split as her, within 35 m (squared
    /// distance under 1225). If there is no RoundManager, the result is empty.
    /// </summary>
    static IEnumerable<EnemyAI> NearbyEnemies()
        => RoundManager.Instance?.SpawnedEnemies?.Where(e => e != null && !e.isEnemyDead && e.isOutside != State.Inside && (e.transform.position - Position).sqrMagnitude < 35f * 35f)
            ?? Enumerable.Empty<EnemyAI>();
    /// <summary>
    /// Casts a ray from her head height (1.9 m) to the enemy's eye, or to 1.5 m above its root. The
    /// host compares against the local gaze, and other peers use the synced State.Look.
    /// </summary>
    public static bool Watches(EnemyAI enemy)
    {
        if (!Vulnerable || State.Captured || State.Mode == AshleyMode.Hurt || enemy == null || enemy.isEnemyDead || enemy.isOutside == State.Inside) return false;
        var from = Position + Vector3.up * 1.9f;
        var to = (enemy.eye != null ? enemy.eye.position : enemy.transform.position + Vector3.up * 1.5f);
        var delta = to - from;
        return AshleyRules.Visible(delta.magnitude, Vector3.Dot(delta.normalized, Session.Host ? gaze : State.Look.normalized), Clear(from, to));
    }
    static void UpdateGaze(PlayerControllerB leader)
    {
        // Nearest coil that is in front of her root (dot above 0.25, roughly within 75° of
        // forward) with a clear line to it.
        var creature = NearbyEnemies().OfType<SpringManAI>()
            .Where(c => Vector3.Dot(hostRoot.transform.forward, (c.transform.position - Position).normalized) > 0.25f && Clear(Position + Vector3.up * 1.9f, c.transform.position + Vector3.up * 1.5f))
            .OrderBy(c => (c.transform.position - Position).sqrMagnitude).FirstOrDefault();
        // Where to look, in order of priority: a visible coil, then the leader, then a point 3 m
        // straight ahead.
        var target = creature != null ? creature.transform.position + Vector3.up * 1.5f
            : leader != null ? leader.transform.position + Vector3.up * 1.5f
            : Position + hostRoot.transform.forward * 3f + Vector3.up * 1.9f;
        var bracken = NearbyEnemies().OfType<FlowermanAI>()
            .Where(b => Vector3.Dot(hostRoot.transform.forward, (b.transform.position - Position).normalized) > 0.25f && Clear(Position + Vector3.up * 1.9f, b.transform.position + Vector3.up * 1.6f))
            .OrderBy(b => (b.transform.position - Position).sqrMagnitude).FirstOrDefault();
        // A bracken only draws her eye when no coil does. She stares at it for up to 0.6 s, then
        // looks away for SafeDrop seconds. Example: the stare starts at t=10, and at t=10.7
        // brackenIgnoreUntil becomes 10.7+SafeDrop, so the block below turns her gaze 3 m to the
        // far side in that same frame.
        if (creature == null && bracken != null)
        {
            if (Time.time >= brackenIgnoreUntil)
            {
                if (brackenLookAt < 0f) brackenLookAt = Time.time;
                target = bracken.transform.position + Vector3.up * 1.5f;
                if (Time.time - brackenLookAt > 0.6f) { brackenIgnoreUntil = Time.time + SafeDrop; brackenLookAt = -1f; }
            }
            if (Time.time < brackenIgnoreUntil)
                target = Position + (Position - bracken.transform.position).normalized * 3f + Vector3.up * 1.7f;
        }
        else brackenLookAt = -1f;
        // The direction to the target is expressed in root space. Yaw is atan2(x,z) clamped to
        // ±70°, and pitch is asin(y) clamped to ±35°. y is clamped first so rounding cannot push
        // Asin out of its domain. Example: a target directly to her right gives local (1,0,0), yaw
        // 90°, clamped to 70°.
        var local = hostRoot.transform.InverseTransformDirection((target - (Position + Vector3.up * 1.9f)).normalized);
        float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -70f, 70f);
        float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, -35f, 35f);
        // Pitch is negated because a positive Euler x rotation tilts forward downward.
        gaze = hostRoot.transform.rotation * Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
        State.Look = gaze;
    }
    static bool Dangerous(EnemyAI enemy) => enemy is ForestGiantAI || enemy is CrawlerAI || enemy is JesterAI || enemy is MouthDogAI;
    /// <summary>
    /// Returns whether the caller should move to goal, and may overwrite goal with a flee point.
    /// Coils she is watching are left out. An enemy counts as noticed if it is within 1.5 m,
    /// slightly in front of her gaze (dot above 0.05), or active. Dangerous kinds sort first, then
    /// nearer ones.
    /// </summary>
    static bool AvoidEnemies(ref Vector3 goal)
    {
        var enemies = NearbyEnemies()
            .Where(e => e is not SpringManAI || !Watches(e))
            .Where(e =>
            {
                float range = Vector3.Distance(e.transform.position, Position);
                bool active = NativeTracking(e) || e.targetPlayer != null || e.currentBehaviourStateIndex > 0;
                bool aware = range < 1.5f || Vector3.Dot(gaze, (e.transform.position - Position).normalized) > 0.05f || active;
                return AshleyLocomotionRules.Flee(Dangerous(e), aware, range, active)
                    && Clear(Position + Vector3.up * 1.2f, e.transform.position + Vector3.up);
            })
            .OrderByDescending(Dangerous)
            .ThenBy(e => (e.transform.position - Position).sqrMagnitude)
            .ToArray();
        var nearest = enemies.FirstOrDefault();
        // With no threat left she keeps heading to an unexpired evade point more than 0.5 m away.
        // While Waiting after an evade, her wait point moves to where she now stands.
        if (nearest == null)
        {
            if (Time.time < evadeUntil && Vector3.Distance(Position, evadeGoal) > .5f) { goal = evadeGoal; return true; }
            if (State.Mode == AshleyMode.Waiting && evadeUntil > 0f) { waitPoint = goal = Position; evadeUntil = 0f; }
            return false;
        }
        // An idle MouthDogAI still lets a flee point be chosen, but the method then reports no
        // movement.
        bool drive = nearest is not MouthDogAI || NativeTracking(nearest) || nearest.currentBehaviourStateIndex > 0;
        // Before evadeReviewAt, the previous flee point is kept as long as it is farther from
        // every enemy than she currently is, so no new point is sampled.
        if (Time.time < evadeReviewAt && Vector3.Distance(Position, evadeGoal) > .5f
            && enemies.All(e => Vector3.Distance(evadeGoal, e.transform.position) > Vector3.Distance(Position, e.transform.position)))
        {
            goal = evadeGoal;
            return drive;
        }
        float nearestDistance = Vector3.Distance(nearest.transform.position, Position);
        // The away direction is flattened. If the enemy is within 0.1 m of her, her root's
        // backward direction is used instead.
        var away = Position - nearest.transform.position; away.y = 0f;
        if (away.sqrMagnitude < .01f) away = -hostRoot.transform.forward; away = away.normalized;
        var chosen = goal;
        float bestScore = float.NegativeInfinity;
        bool found = false;
        // Try substantial steps first: a 3 m first sample can be blocked by an enemy standing nearby.
        foreach (float step in new[] { 6f, 3f })
        foreach (float angle in new[] { 0f, 35f, -35f, 70f, -70f })
        {
            // Candidate points are 6 m and 3 m out, at 0°, ±35° and ±70° from the away direction.
            // Each is snapped to the navmesh within 1 m and must have room for her body and a
            // complete path.
            if (!NavMesh.SamplePosition(Position + Quaternion.Euler(0f, angle, 0f) * away * step, out var hit, 1f, NavMesh.AllAreas)
                || !BodyClear(hit.position, BodyHeight, 0f) || !NavMesh.CalculatePath(Position, hit.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete)
                continue;
            bool exposed = false;
            // Only the first two corners after the start are checked. A corner is rejected if it
            // heads back toward the enemy (dot below -0.15), or if it passes within min(2.5,
            // current distance - 0.2) of any enemy. Example: with an enemy 2 m away, every corner
            // must stay at least 1.8 m from it.
            foreach (var corner in path.corners.Skip(1).Take(2))
            {
                var cornerAway = corner - Position; cornerAway.y = 0f;
                if (Vector3.Dot(cornerAway.normalized, away) < -.15f
                    || enemies.Any(e => Vector3.Distance(corner, e.transform.position) < Mathf.Min(2.5f, Vector3.Distance(Position, e.transform.position) - .2f))) { exposed = true; break; }
            }
            if (exposed) continue;
            float distance = Vector3.Distance(hit.position, nearest.transform.position);
            // The end point must be at least min(4 m, current distance) from every enemy.
            if (enemies.Any(e => Vector3.Distance(hit.position, e.transform.position) < Mathf.Min(4f, Vector3.Distance(Position, e.transform.position)))) continue;
            // Example score: nearest enemy 7 m from the point, the main threat 7 m from it, 10 m
            // off the original goal, gives 7 + 1.4 - 1.2 = 7.2.
            float score = enemies.Min(e => Vector3.Distance(hit.position, e.transform.position)) + .2f * distance - Vector3.Distance(hit.position, goal) * .12f;
            // A point must gain more than 0.5 m of distance from the main threat. Because the
            // comparison is strict, a tie keeps the earlier candidate, which favours the 6 m step
            // and the straight-away angle.
            if (distance <= nearestDistance + .5f || score <= bestScore) continue;
            bestScore = score; chosen = hit.position; found = true;
        }
        if (found)
        {
            // The flee point holds for 1 s and is re-checked after 0.6 s, and routeAt is zeroed.
            evadeGoal = chosen; goal = evadeGoal; evadeUntil = Time.time + 1f; evadeReviewAt = Time.time + .6f; routeAt = 0f;
        }
        return found && drive;
    }
    /// <summary>
    /// An enemy can target her only on the host, outside the ship phase, and while the ship is not
    /// leaving. While she is captured, only her capturer can target her.
    /// </summary>
    public static bool CanTarget(EnemyAI enemy)
        => Session.Host && Vulnerable && enemy != null && !enemy.isEnemyDead && enemy.isOutside != State.Inside
            && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.shipIsLeaving
            && (!State.Captured || capturer == enemy);
    /// <summary>
    /// width is the largest angle off the enemy's forward direction, so 60 gives a 120° cone. The
    /// aim point is 1 m above her root.
    /// </summary>
    public static bool SeesAshley(EnemyAI enemy, float width = 60f, float range = 30f)
    {
        if (!CanTarget(enemy)) return false;
        var eye = enemy.eye != null ? enemy.eye.position : enemy.transform.position + Vector3.up * 1.6f;
        var delta = Position + Vector3.up - eye;
        var forward = enemy.eye != null ? enemy.eye.forward : enemy.transform.forward;
        return delta.magnitude <= range && Vector3.Angle(forward, delta) <= width && Clear(eye, Position + Vector3.up);
    }
    /// <summary>
    /// Each enemy has its own cooldown in contactAt, with a minimum of 0.1 s, so repeat 0 still
    /// allows at most one hit per 0.1 s.
    /// </summary>
    public static bool DamageFrom(EnemyAI enemy, int amount, float repeat = 1f)
    {
        if (!CanTarget(enemy) || !Clear(enemy.transform.position + Vector3.up, Position + Vector3.up)
            || contactAt.TryGetValue(enemy, out float next) && Time.time < next) return false;
        contactAt[enemy] = Time.time + Mathf.Max(0.1f, repeat);
        Damage(amount);
        return true;
    }
    /// <summary>
    /// Only the coil's owner freezes it. On the first watched tick its previous isStopped value is
    /// saved and the animation-stop RPC is sent once. If it is no longer watched, or this peer is
    /// not its owner, the saved value is put back.
    /// </summary>
    internal static void CoilTick(SpringManAI coil)
    {
        if (coil == null || coil.agent == null || !coil.agent.enabled || !coil.agent.isOnNavMesh) return;
        if (coil.IsOwner && Watches(coil))
        {
            if (!watchedCoils.ContainsKey(coil)) { watchedCoils[coil] = coil.agent.isStopped; coil.SetAnimationStopServerRpc(); }
            coil.agent.isStopped = true;
        }
        else if (watchedCoils.TryGetValue(coil, out bool wasStopped)) { watchedCoils.Remove(coil); coil.agent.isStopped = wasStopped; }
    }
    /// <summary>
    /// damageUntil works as a window during which she cannot be hit.
    /// </summary>
    public static bool EnemyHittable()
        => Vulnerable && !State.Captured && Time.time >= damageUntil;
    public static bool EnemyCatchable()
        => Vulnerable && !State.Captured && State.PairStage == 0 && !recovering
            && State.Mode switch { AshleyMode.Hurt or AshleyMode.Climbing => false, _ => !State.Traversing && !State.RootMotion && Time.time >= standUntil && Time.time >= damageUntil };
    /// <summary>
    /// legacyAmount only opens the gate; the damage sent is always a native 780.
    /// </summary>
    public static bool EnemyReaction(EnemyAI enemy, int legacyAmount)
        => legacyAmount > 0 && EnemySourceReaction(enemy, 780);
    /// <summary>
    /// Runs only if DamageNative succeeds. It then starts a RegeneratorHit or RegeneratorFatal
    /// pair, anchored where she stands. Capture lasts for the clip's duration plus 0.5 s, damage
    /// immunity lasts for the clip's duration, and the nav agent is turned off while the pose
    /// places her.
    /// </summary>
    public static bool EnemySourceReaction(EnemyAI enemy, int nativeDamage)
    {
        if (!Session.Host || !Vulnerable || enemy == null || enemy.isEnemyDead || nativeDamage <= 0 || Time.time < damageUntil
            || !DamageNative(AshleyHealth.RankDamage(nativeDamage), 2f))
            return false;
        PairResolver();
        State.RootMotion = false;
        // She is held only while alive. A lethal hit plays RegeneratorFatal instead of RegeneratorHit.
        State.PairStage = State.Health > 0 ? AshleyPairStage.RegeneratorHit : AshleyPairStage.RegeneratorFatal;
        State.PairStarted = EnemyNow;
        State.PairEnemy = ulong.MaxValue;
        State.PairAdjustment = Position;
        State.PairYaw = State.Yaw;
        State.Captured = State.Health > 0;
        capturer = enemy;
        captureUntil = Time.time + (float)AshleyPairMotion.Duration(State.PairStage) + .5f;
        hurtUntil = damageUntil = Time.time + (float)AshleyPairMotion.Duration(State.PairStage);
        if (agent != null) agent.enabled = false;
        Broadcast();
        return true;
    }
    /// <summary>
    /// kind 0 ranks 300 native damage, and kinds 1 and 2 rank 9999. Any other kind is rejected.
    /// </summary>
    public static bool EnemyContact(EnemyAI enemy, int kind)
    {
        if (!Session.Host || !EnemyHittable() || enemy == null || enemy.isEnemyDead || kind < 0 || kind > 2) return false;
        return DamageNative(AshleyHealth.RankDamage(kind == 0 ? 300 : 9999), 2f);
    }
    static void ClearEnemyPose()
    {
        State.PairStage = AshleyPairStage.None;
        State.PairEnemy = ulong.MaxValue;
        State.Captured = false;
        capturer = null;
        recovering = false;
        State.RootMotion = false;
    }
    /// <summary>
    /// PairTransform passes this same value as a literal.
    /// </summary>
    public static float EnemyCaptureScale() => 1.3600353f;
    /// <summary>
    /// Uses server time when it is available, so pair timelines that start from State.PairStarted
    /// line up across peers.
    /// </summary>
    static double EnemyNow => NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.timeAsDouble;
    /// <summary>
    /// Sets the clip resolver only if none is assigned yet.
    /// </summary>
    static void PairResolver()
    {
        AshleyPairMotion.Resolve ??= OriginalMotion.Clip;
    }
    /// <summary>
    /// Rejects modes that are undefined or None, and any non-finite timing or placement. A held
    /// stage can start only when she is catchable, and while she is captured a second enemy cannot
    /// take her. started_now detects a new pose by a change of stage, start time or enemy; a new
    /// held pose makes her drop her carried item and clears the collect, ladder and stand state.
    /// captureUntil is set only 0.5 s ahead, so the enemy must keep calling or TickEnemyPose will
    /// release her.
    /// </summary>
    public static bool EnemyPose(EnemyAI enemy, int mode, double started, Vector3 adjustment, float yaw)
    {
        if (!Session.Host || !Vulnerable || enemy == null || enemy.isEnemyDead || hostRoot == null) return false;
        if (!System.Enum.IsDefined(typeof(AshleyPairStage), mode) || mode == (int)AshleyPairStage.None
            || double.IsNaN(started) || double.IsInfinity(started) || !Finite(adjustment) || !float.IsFinite(yaw)) return false;
        var stage = (AshleyPairStage)mode;
        if (AshleyPairMotion.Held(stage) && State.PairStage == AshleyPairStage.None && !EnemyCatchable()) return false;
        if (capturer != null && capturer != enemy && State.Captured) return false;
        PairResolver();
        bool started_now = State.PairStage != stage || State.PairStarted != started || State.PairEnemy != enemy.NetworkObjectId;
        if (started_now && AshleyPairMotion.Held(stage)) { ReleaseCarried(); collect = null; ladder = null; standUntil = 0f; }
        capturer = enemy; captureUntil = Time.time + .5f;
        State.Captured = true; State.RootMotion = false;
        State.PairStage = stage; State.PairStarted = started; State.PairEnemy = enemy.NetworkObjectId;
        State.PairAdjustment = adjustment; State.PairYaw = yaw;
        recovering = false;
        Stop();
        if (agent != null) agent.enabled = false;
        ApplyPairRoot();
        if (started_now) Broadcast();
        return true;
    }
    /// <summary>
    /// Outputs default to her current position and yaw. A held stage is placed relative to the
    /// capturer's network object and fails if that object is not spawned. Other stages are placed
    /// relative to the world anchor PairAdjustment, rotated by PairYaw.
    /// </summary>
    static bool PairTransform(out Vector3 point, out float heading)
    {
        point = State.Position; heading = State.Yaw;
        if (State.PairStage == AshleyPairStage.None) return false;
        PairResolver();
        var pose = AshleyPairMotion.Pose(State.PairStage, EnemyNow - State.PairStarted,
            1.3600353f, new System.Numerics.Vector3(State.PairAdjustment.x, State.PairAdjustment.y, State.PairAdjustment.z), State.PairYaw);
        var local = new Vector3(pose.Item1.X, pose.Item1.Y, pose.Item1.Z);
        if (AshleyPairMotion.Held(State.PairStage))
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(State.PairEnemy, out var enemyObject)
                || enemyObject == null) return false;
            point = enemyObject.transform.TransformPoint(local);
            heading = enemyObject.transform.eulerAngles.y + pose.Item2;
        }
        else
        {
            point = State.PairAdjustment + Quaternion.Euler(0f, State.PairYaw, 0f) * local;
            heading = pose.Item2;
        }
        return true;
    }
    static void ApplyPairRoot()
    {
        if (hostRoot == null || !PairTransform(out var target, out float heading)) return;
        hostRoot.transform.position = target; hostRoot.transform.rotation = Quaternion.Euler(0f, heading, 0f);
        State.Position = target; State.Yaw = heading;
    }
    /// <summary>
    /// Returns true while a pair pose controls her this frame. A held pose is released if the
    /// capturer is gone or dead, or if captureUntil has passed.
    /// </summary>
    static bool TickEnemyPose()
    {
        if (State.PairStage == AshleyPairStage.None) return false;
        PairResolver();
        var held = AshleyPairMotion.Held(State.PairStage);
        if (held && (capturer == null || capturer.isEnemyDead || Time.time >= captureUntil))
        {
            ReleaseEnemyPose();
            held = false;
        }
        if (State.PairStage == AshleyPairStage.None) return false;
        ApplyPairRoot();
        if (held) { Publish(); return true; }
        if (EnemyNow - State.PairStarted < AshleyPairMotion.Duration(State.PairStage)) { Publish(); return true; }
        // When a timed stage ends, she is grounded and her wait point moves to where she is. If
        // she is alive after a VillageDrop she plays get_up, which lasts (MaxFrame+1)/30 s; for
        // example, MaxFrame 59 gives 2 s.
        var finished = State.PairStage;
        State.PairStage = AshleyPairStage.None;
        State.PairEnemy = ulong.MaxValue;
        State.Captured = false;
        capturer = null;
        waitPoint = Position;
        GroundAfterEnemy();
        if (finished == AshleyPairStage.VillageDrop && State.Health > 0)
        {
            recovering = true; recoverAt = Time.time;
            recoverUntil = recoverAt + (OriginalMotion.Clip($"ashley_{costumes[State.Costume]}_get_up").MaxFrame + 1) / 30f;
            SetMotion("get_up");
            StartBodyMotion();
        }
        else if (State.Health > 0) State.Mode = AshleyRules.ResumeMode(State);
        Broadcast(); return true;
    }
    /// <summary>
    /// Changes a held pose into a VillageDrop anchored at her current position and yaw. send false
    /// skips the broadcast.
    /// </summary>
    static void ReleaseEnemyPose(bool send = true)
    {
        if (!AshleyPairMotion.Held(State.PairStage))
            return;
        var support = Position;
        float supportYaw = hostRoot != null ? hostRoot.transform.eulerAngles.y : State.Yaw;
        State.PairStage = AshleyPairStage.VillageDrop;
        State.PairStarted = EnemyNow;
        State.PairAdjustment = support;
        State.PairYaw = supportYaw;
        State.PairEnemy = ulong.MaxValue;
        State.Captured = false;
        capturer = null;
        Stop();
        if (agent != null) agent.enabled = false;
        if (send) Broadcast();
    }
    public static void EnemyVoice(EnemyAI enemy, int cue)
    {
        // Only her current capturer can trigger a cue while she is captured, and only cues 0 to 3
        // are accepted.
        if (!Session.Host || enemy == null || capturer != enemy || !State.Captured || cue < 0 || cue > 3) return;
        Session.Instance.Broadcast(new Packet { Op = "ashleycue", Index = cue });
    }
    public static Vector3 EnemyLeader()
    {
        var leader = Session.FindPlayer(State.Leader);
        // If the leader cannot be found, her own position is returned.
        return leader != null ? leader.transform.position : Position;
    }
    static void GroundAfterEnemy()
    {
        if (hostRoot == null) return;
        // Casts from 1 m above her down 4 m, so it reaches 3 m below her root. Only surfaces whose
        // normal y is above 0.6 (about 53° of slope or less) are accepted, and she is placed 1 cm
        // above the hit.
        if (Physics.Raycast(Position + Vector3.up, Vector3.down, out var ground, 4f, Controller.WorldMask, QueryTriggerInteraction.Ignore)
            && ground.normal.y > .6f)
        {
            StepBody(ground.point + Vector3.up * .01f);
            State.Position = Position;
        }
        routeAt = 0f;
    }
    public static void Explosion(Vector3 point, float killRange, float damageRange, int damage)
    {
        if (!Session.Host || !Vulnerable) return;
        // The point measured is on her own vertical line, at the explosion's height clamped to
        // 0.28–1.77 m above her root. Example: a blast at her feet 3 m away gives about 3.01 -
        // 0.28 = 2.73.
        var target = Position + Vector3.up * Mathf.Clamp(point.y - Position.y, .28f, 1.77f);
        float distance = Mathf.Max(0f, Vector3.Distance(point, target) - .28f);
        if (distance > Mathf.Max(killRange, damageRange) || !Clear(point + Vector3.up * .05f, Position + Vector3.up)) return;
        // A kill zeroes damageUntil first so that the lethal Damage call is not blocked by the
        // immunity window.
        if (killRange > 0f && distance < killRange) { damageUntil = 0f; Damage(int.MaxValue); return; }
        if (distance < damageRange && damage > 0) Damage(damage);
    }
    static void ClearLadderState()
    {
        ladder = null;
        ladderFrom = ladderTo = ladderLanding = ladderStartLanding = ladderProgress = Vector3.zero;
        ladderAt = ladderScanAt = ladderBlockedAt = 0f;
        ladderStage = 0;
        ladderUp = ladderRetreating = false;
        afterLadder = AshleyMode.Waiting;
    }
    /// <summary>
    /// Going up, the clip is "ladder_"+phase. Going down, "up" maps to "ladder_down" and any other
    /// phase maps to "ladder_down_"+phase, so "start" gives "ladder_down_start".
    /// </summary>
    static string LadderClip(string phase) => "ladder_" + (ladderUp ? phase : phase == "up" ? "down" : "down_" + phase);
    /// <summary>
    /// Restores the mode saved in afterLadder and delays the next ladder scan by 1 s.
    /// </summary>
    static void FinishLadder()
    {
        ladder = null;
        State.Mode = afterLadder;
        routeAt = 0f;
        State.Position = Position;
        ladderScanAt = Time.time + 1f;
        ResumeNavigation();
    }
}
