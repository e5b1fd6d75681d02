/*
 * Drives the host-side body of the companion and the enemies reacting to her. TryLadder runs a
 * staged ladder climb, and the shared ladder* fields carry its progress between calls.
 * NativeEnemyTick gives each enemy with an attack profile a NativeFocus entry in nativeFocus,
 * saving its own navigation state, taking ownership and steering it to Ashley's last seen
 * position. ReleaseFocus restores that saved state. NativeGroundTick moves the body from a
 * NavMeshAgent: it steps small off-mesh links by hand, refuses large ones, and uses body progress
 * to force a reroute or to stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace RE4Company;

public static partial class AshleyCompanion
{
    /// <summary>
    /// Returns true while a ladder controls the body for this call. An active climb advances one
    /// stage step. Otherwise a throttled scan may start a new climb.
    /// </summary>
    static bool TryLadder(Vector3 goal)
    {
        // A Climbing mode with no ladder is left by restoring the mode saved at climb start.
        // routeAt is zeroed so routing runs again at once.
        if (State.Mode == AshleyMode.Climbing && !ladder) { State.Mode = afterLadder; routeAt = 0f; }
        if (ladder)
        {
            // The agent stays disabled for the whole climb so it cannot move the body while
            // StepBody positions it directly.
            if (agent) agent.enabled = false;
            if (ladderStage == 0)
            {
                // Moves at most 0.12 per call, not per second. Stage 1 begins once the body is
                // within 0.06 of the rail start.
                StepBody(Vector3.MoveTowards(Position, ladderFrom, 0.12f));
                if (Vector3.Distance(Position, ladderFrom) < 0.06f)
                {
                    // Both timers restart here: ladderAt times the enter clip and ladderBlockedAt
                    // times the stall check.
                    ladderStage = 1; ladderAt = ladderBlockedAt = Time.time;
                    SetMotion(LadderClip("enter"));
                }
            }
            else if (ladderStage == 1)
            {
                // Wait until the enter clip has played through.
                if (Time.time - ladderAt >= (OriginalMotion.Clip("ashley_" + costumes[State.Costume] + "_" + LadderClip("enter")).MaxFrame + 1) / 30f)
                {
                    // The wait is (MaxFrame + 1) / 30 seconds, so a clip with MaxFrame 44 holds
                    // stage 1 for 1.5 s.
                    ladderStage = 2; ladderAt = ladderBlockedAt = Time.time;
                    SetMotion(ladderUp ? "ladder_up" : "ladder_down");
                }
            }
            else if (ladderStage == 2)
            {
                // Move along the rail; a vertical rail is climbed as a straight column.
                var (xAbove, yAbove, zAbove) = AshleyLocomotionRules.Column(
                    ladderFrom.x, ladderFrom.z, Position.y, ladderTo.y,
                    Mathf.Min(1f, 0.12f / Mathf.Max(0.001f, Mathf.Abs(ladderTo.y - Position.y))));
                // A rail whose ends differ by more than 0.01 in x plus z is followed straight
                // toward ladderTo. Otherwise Column gets 0.12 over the remaining height, capped at
                // 1, and the 0.001 floor avoids dividing by zero. With 2 m left the fraction is
                // 0.06; with 0.05 m left it is 1.
                StepBody(Mathf.Abs(ladderTo.x - ladderFrom.x) + Mathf.Abs(ladderTo.z - ladderFrom.z) > 0.01f ? Vector3.MoveTowards(Position, ladderTo, 0.12f) : new(xAbove, yAbove, zAbove));
                // The climb ends on height alone, within 0.035, and then the exit clip starts.
                if (Mathf.Abs(Position.y - ladderTo.y) < 0.035f)
                {
                    ladderStage = 3; ladderAt = ladderBlockedAt = Time.time;
                    SetMotion(LadderClip("exit"));
                }
            }
            else
            {
                StepBody(Vector3.MoveTowards(Position, ladderLanding, 0.12f));
                // The climb finishes only when both hold: the body is within 0.06 of the landing,
                // and the exit clip's (MaxFrame + 1) / 30 seconds have passed.
                if (Vector3.Distance(Position, ladderLanding) < 0.06f && Time.time - ladderAt >= (OriginalMotion.Clip("ashley_" + costumes[State.Costume] + "_" + LadderClip("exit")).MaxFrame + 1) / 30f) FinishLadder();
            }
            // Any move over 0.005 since the last recorded point counts as progress and restarts
            // the 4 s stall timer.
            if (Vector3.Distance(Position, ladderProgress) > 0.005f) { ladderProgress = Position; ladderBlockedAt = Time.time; }
            // Only the moving stages 0 and 2 are checked for stalls; the clip stages 1 and 3 are
            // not.
            if (ladder && (ladderStage == 0 || ladderStage == 2) && Time.time - ladderBlockedAt > 4f)
            {
                // A stall mid-rail, at least 0.1 vertically from the start, reverses the climb
                // once per climb. The body heads back to ladderFrom and lands where it stood
                // before climbing, turned 180 degrees. Any other stall ends the climb.
                if (ladderStage == 2 && !ladderRetreating && Mathf.Abs(Position.y - ladderFrom.y) >= 0.1f)
                {
                    // Stuck mid-rail: climb back to the start instead.
                    ladderRetreating = true; ladderTo = ladderFrom;
                    ladderLanding = ladderStartLanding; ladderUp = !ladderUp;
                    hostRoot.transform.rotation *= Quaternion.Euler(0f, 180f, 0f);
                    State.Yaw = hostRoot.transform.eulerAngles.y;
                    SetMotion(ladderUp ? "ladder_up" : "ladder_down");
                    ladderBlockedAt = Time.time;
                }
                else FinishLadder();
            }
            State.Position = Position;
            return true;
        }
        // A scan runs at most every 0.75 s, only when the goal is at least MaxClimb above or
        // below, and not while Cowering or Waiting.
        if (Time.time < ladderScanAt || Mathf.Abs(goal.y - Position.y) < MaxClimb || State.Mode is AshleyMode.Cowering or AshleyMode.Waiting) return false;
        ladderScanAt = Time.time + 0.75f;
        // Candidates are ladder triggers that are interactable, not in use and have both endpoint
        // transforms.
        foreach (var t in UnityEngine.Object.FindObjectsOfType<InteractTrigger>().Where(t => t.isLadder && t.interactable && !t.usingLadder && t.bottomOfLadderPosition && t.topOfLadderPosition))
        {
            bool up = goal.y > Position.y;
            Vector3 bottom = t.bottomOfLadderPosition.position, top = t.topOfLadderPosition.position;
            Vector3 near = up ? bottom : top, far = up ? top : bottom;
            // Rejects a ladder if its near end is over 1.3 away or its far end is no closer in
            // height to the goal than the body is now. It is also rejected if the far end has no
            // navmesh point within 1.5 that lies within 0.5 vertically and fits a standing body.
            // Example: body at y 0, goal at y 5, top at y 4.8 gives 0.2 < 5, so that check passes.
            if (Vector3.Distance(Position, near) > 1.3f || Mathf.Abs(far.y - goal.y) >= Mathf.Abs(Position.y - goal.y) || !NavMesh.SamplePosition(far, out var land, 1.5f, NavMesh.AllAreas) || Mathf.Abs(land.position.y - far.y) > 0.5f || !BodyClear(land.position, AshleyLocomotionRules.StandingHeight, 0f)) continue;
            Vector3 rail = t.transform.up;
            // A trigger tilted more than 60 degrees from vertical (|up.y| < 0.5) is climbed as a
            // vertical rail.
            if (Mathf.Abs(rail.y) < 0.5f) rail = Vector3.up;
            // Finds the point on the rail line through bottom at the near end's height. With rail
            // (0, 0.8, 0.6) and a far end 4 above bottom, end is bottom + (0, 4, 3).
            Vector3 start = bottom + rail * ((near.y - bottom.y) / rail.y);
            Vector3 end = bottom + rail * ((far.y - bottom.y) / rail.y);
            ladder = t;
            // ladder is set before the clearance checks and set back to null when the rail start
            // is blocked or cannot be reached by a sweep from the body.
            if (!BodyClear(start, AshleyLocomotionRules.StandingHeight, 0f) || !CanSweep(Position, start - Position, AshleyLocomotionRules.StandingHeight)) { ladder = null; continue; }
            ladderRetreating = false;
            // ladderStartLanding keeps the pre-climb position as the landing for a retreat.
            Stop(); PauseGroundNavigation(); ladderStartLanding = Position;
            // afterLadder keeps the current mode so it can be restored when the climb ends.
            ladderFrom = start; ladderTo = end; ladderLanding = land.position; ladderUp = up; ladderStage = 0; ladderAt = ladderBlockedAt = Time.time; ladderProgress = Position; afterLadder = State.Mode; State.Mode = AshleyMode.Climbing; State.Crouching = false;
            ResizeBody();
            var rotation = t.ladderPlayerPositionNode ? t.ladderPlayerPositionNode.rotation : t.transform.rotation;
            // Faces the ladder's player node, or the trigger itself, turned by a yaw offset that
            // depends on the climb direction.
            hostRoot.transform.rotation = rotation * Quaternion.Euler(0f, AshleyLadderRules.YawOffset(up), 0f);
            State.Yaw = hostRoot.transform.eulerAngles.y;
            SetMotion(LadderClip("enter"));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Bees count as hostile in any behaviour state but 0, or when their hive, read through
    /// reflection, lies within 4 of Ashley. If beeHive is null, only the state decides.
    /// </summary>
    static bool DefendingHive(RedLocustBees bees) => bees.currentBehaviourStateIndex != 0 || (beeHive?.GetValue(bees) as GrabbableObject is { } hive && Vector3.Distance(hive.transform.position, Position) < 4f);
    /// <summary>
    /// Reads the aiming and reloading flags through reflection; a missing field or a non-bool value
    /// counts as false.
    /// </summary>
    static bool GunBusy(NutcrackerEnemyAI enemy) => (nutcrackerAiming?.GetValue(enemy) as bool? ?? false) || (nutcrackerReloading?.GetValue(enemy) as bool? ?? false);

    /// <summary>Registers an enemy type for host-only native attention. Return true when the enemy
    /// is hidden or harmless and should not target Ashley.</summary>
    public static void RegisterEnemyAdapter(Type enemyType, Func<EnemyAI, bool> adapter)
    {
        // Adapters are keyed by exact type, and NativeEnemyTick looks them up by enemy.GetType(),
        // so a subclass needs its own registration. Registering a type again replaces its adapter.
        if (!typeof(EnemyAI).IsAssignableFrom(enemyType)) throw new ArgumentException("Expected EnemyAI", nameof(enemyType));
        customEnemies[enemyType] = adapter ?? throw new ArgumentNullException(nameof(adapter));
    }

    public static void UnregisterEnemyAdapter(Type enemyType) => customEnemies.Remove(enemyType);
    static bool NativeProfile(EnemyAI enemy, out NativeAttack attack)
    {
        // Types not listed fall to default, whose Damage is 0. So do listed types whose state
        // guard fails, such as a Jester outside state 2 or a cave dweller in state 0. A Damage of
        // 0 means no profile.
        attack = enemy switch
        {
            CrawlerAI => new(40, 1.2f, 0.65f, 30f, 7f),
            SandSpiderAI => new(90, 1.1f, 1f, 15f, 4.25f),
            BlobAI => new(35, 0.9f, 1f, 20f, 1.5f),
            PufferAI => new(20, 1.1f, 1f, 12f, 4f),
            HoarderBugAI h when enemy.currentBehaviourStateIndex == 2 => new(30, 1f, 1f, 18f, 6f),
            FlowermanAI f => new(100, 1.15f, 2f, 25f, f.isInAngerMode ? 6 : 3),
            SpringManAI => new(90, 1.1f, 0.2f, 30f, 12f),
            MouthDogAI => new(100, 1.35f, 2f, 22f, 8f),
            ForestGiantAI => new(100, 2f, 3f, 40f, 5f),
            MaskedPlayerEnemy => new(100, 1.1f, 3f, 20f, 4f),
            JesterAI j when enemy.currentBehaviourStateIndex == 2 => new(100, 1.1f, 1f, 40f, 8f),
            ButlerEnemyAI b when enemy.currentBehaviourStateIndex == 2 => new(10, 1.1f, 0.5f, 20f, 6f),
            CentipedeAI => new(10, 1.3f, 2f, 12f, 4f),
            BaboonBirdAI h when enemy.currentBehaviourStateIndex == 2 => new(20, 1.2f, 0.5f, 25f, 6f),
            // Puma is a native-focus enemy in every behaviour state.
            PumaAI => new(7, 1.4f, 0.5f, 25f, 8f),
            CadaverBloomAI => new(30, 1.2f, 0.8f, 20f, 5f),
            LassoManAI => new(40, 1.1f, 0.5f, 25f, 6f),
            BushWolfEnemy => new(100, 1.5f, 2f, 25f, 7f),
            ClaySurgeonAI => new(100, 1.2f, 1f, 25f, 5f),
            NutcrackerEnemyAI => new(100, 1.1f, 1f, 25f, 4f),
            CaveDwellerAI c when enemy.currentBehaviourStateIndex != 0 => new(100, 1.3f, 2f, 30f, 6f),
            RedLocustBees r when DefendingHive(r) => new(10, 1.4f, 0.5f, 20f, 7f),
            ButlerBeesEnemyAI => new(10, 1.4f, 0.5f, 25f, 7f),
            _ => default
        };
        return attack.Damage > 0;
    }

    /// <summary>
    /// Runs on the host only, once per call. It drops dead or destroyed entries, then for each live
    /// enemy decides whether to start, keep or release focus on Ashley. It then steers and attacks.
    /// </summary>
    static void NativeEnemyTick()
    {
        if (!Session.Host) return;
        // ToArray copies the keys first so removal does not change the dictionary during
        // enumeration.
        foreach (var enemy in nativeFocus.Keys.Where(e => !e || e.isEnemyDead).ToArray()) nativeFocus.Remove(enemy);
        foreach (var enemy in (RoundManager.Instance?.SpawnedEnemies ?? []))
        {
            if (!enemy || enemy.isEnemyDead) continue;
            if (customEnemies.TryGetValue(enemy.GetType(), out var custom))
            {
                bool harmless = false;
                // An adapter that throws is logged and harmless stays false, so the enemy falls
                // through to its native profile.
                try { harmless = custom(enemy); }
                catch (Exception ex) { Plugin.Log("Ashley custom enemy adapter failed for " + enemy.GetType().Name + ": " + ex.Message); }
                if (harmless) { if (nativeFocus.TryGetValue(enemy, out var resetFocus)) ReleaseFocus(enemy, resetFocus); continue; }
            }
            if (!NativeProfile(enemy, out var attack)) { if (nativeFocus.TryGetValue(enemy, out var stale)) ReleaseFocus(enemy, stale); continue; }
            // The entry is created before the targeting checks, so released enemies keep an idle
            // entry until they die or are destroyed.
            if (!nativeFocus.TryGetValue(enemy, out var focus)) nativeFocus[enemy] = focus = new NativeFocus();
            if (!CanTarget(enemy) || enemy.inSpecialAnimation || !enemy.agent || !enemy.ventAnimationFinished || enemy.stunNormalizedTimer > 0f || enemy.stunnedIndefinitely > 0) { ReleaseFocus(enemy, focus); continue; }
            float distance = Vector3.Distance(Position, enemy.transform.position);
            var target = enemy.targetPlayer;
            // A live, controlled player nearer to the enemy than Ashley is keeps the enemy on its
            // own target.
            if (target && !target.isPlayerDead && target.isPlayerControlled && Vector3.Distance(target.transform.position, enemy.transform.position) < distance) { ReleaseFocus(enemy, focus); continue; }
            // Dogs detect by sound: Ashley must be audibly moving or speaking, within range, with
            // a clear line between points one unit up. Other enemies use SeesAshley with a 70
            // degree view and the profile range.
            bool seen = enemy is MouthDogAI ? AshleyLocomotionRules.HearMovement(State.Crouching, State.Speed) || Time.time < voiceBusyUntil ? distance < attack.Range && Clear(Position + Vector3.up, enemy.transform.position + Vector3.up) : false : SeesAshley(enemy, 70f, attack.Range);
            if (seen) { focus.Seen = Position; focus.At = Time.time; }
            // Once tracking, focus lasts up to 6 s without a new sighting, and the enemy heads to
            // the last seen position.
            if (!seen && (!focus.Tracking || Time.time - focus.At > 6f)) { ReleaseFocus(enemy, focus); continue; }
            if (!focus.Tracking)
            {
                // These saved values are what ReleaseFocus writes back.
                focus.Tracking = true; focus.Speed = enemy.agent.speed; focus.Moving = enemy.moveTowardsDestination; focus.TargetMoving = enemy.movingTowardsTargetPlayer; focus.Destination = enemy.destination;
                // Only the owner stops its own search.
                if (enemy.IsOwner && enemy.currentSearch != null) enemy.StopSearch(enemy.currentSearch, true);
            }
            // A non-owner only asks for ownership and is evaluated again on a later tick.
            if (!enemy.IsOwner) { enemy.ChangeOwnershipOfEnemy(NetworkManager.Singleton.LocalClientId); continue; }
            // Reached only by the owner; a non-owner has just requested ownership and is skipped
            // until a later tick.
            if (!enemy.agent.enabled) enemy.agent.enabled = true;
            if (!enemy.agent.isOnNavMesh)
            {
                ReleaseFocus(enemy, focus);
                continue;
            }
            // Normalize destination and target state together so the owner
            // pursues Ashley instead of its old mark.
            ApplyNativeFocus(enemy);
            // While a coil is watched, CoilTick handles it and the route, aim and damage steps are
            // skipped this tick. For other enemies the route to the last seen point is rebuilt at
            // most every 0.35 s and applied only if complete. Their speed is raised to the profile
            // speed but not lowered.
            if (enemy is SpringManAI coil && (Watches(coil) || PlayersWatch(coil))) { CoilTick(coil); continue; }
            // Refresh a complete route toward the last position Ashley was seen.
            if (Time.time >= focus.RouteAt) { focus.RouteAt = Time.time + 0.35f; if (NavMesh.SamplePosition(focus.Seen, out var routeHit, 2f, enemy.agent.areaMask) && enemy.agent.CalculatePath(routeHit.position, path) && path.status == NavMeshPathStatus.PathComplete) { enemy.agent.isStopped = false; enemy.agent.speed = Mathf.Max(enemy.agent.speed, attack.Speed); enemy.agent.SetPath(path); } }
            // The nutcracker aims only when Ashley is seen within 15, its gun is idle, and its
            // reflected fire timer exceeds 1.5.
            if (enemy is NutcrackerEnemyAI nutcracker && seen && distance < 15f && nutcracker.gun && !GunBusy(nutcracker) && nutcrackerFired?.GetValue(nutcracker) is float fired && fired > 1.5f) nutcracker.AimGunServerRpc(Position + Vector3.up);
            // Reach is the larger of the profile reach and agent radius (capped at 1.8) plus 0.37.
            // A radius of 0.5 gives 0.87, so a profile reach of 1.1 wins.
            float reach = Mathf.Max(attack.Reach, Mathf.Min(1.8f, enemy.agent?.radius ?? 0.4f) + 0.27f + 0.1f);
            // A tracking dog keeps dealing damage in reach even while it cannot hear Ashley.
            if (distance <= reach && (seen || (enemy is MouthDogAI && focus.Tracking))) DamageFrom(enemy, attack.Damage, attack.Repeat);
        }
    }

    static void ReleaseFocus(EnemyAI enemy, NativeFocus focus)
    {
        // Calling it again has no effect. Tracking is cleared on every client, but only the owner
        // restores the saved navigation fields.
        if (!focus.Tracking) return;
        focus.Tracking = false;
        if (!enemy.IsOwner) return;
        enemy.moveTowardsDestination = focus.Moving; enemy.movingTowardsTargetPlayer = focus.TargetMoving; enemy.destination = focus.Destination;
        // Do not reset every fully released agent each tick. Some enemy classes
        // drive owner-side animation/state from `hasPath`, so an unconditional
        // clear can sever their native animation while they are valid but idle.
        if (enemy.agent && enemy.agent.enabled && enemy.agent.isOnNavMesh) { enemy.agent.speed = focus.Speed; enemy.agent.ResetPath(); }
    }

    /// <summary>
    /// True only while the enemy is targetable, not in a special animation, still has a profile and
    /// holds an active focus.
    /// </summary>
    public static bool NativeTracking(EnemyAI enemy) => CanTarget(enemy) && !enemy.inSpecialAnimation && NativeProfile(enemy, out _) && nativeFocus.TryGetValue(enemy, out var focus) && focus.Tracking;
    /// <summary>
    /// While tracking, ownership is accepted only for the local client; otherwise any client
    /// passes.
    /// </summary>
    public static bool NativeOwnership(EnemyAI enemy, ulong client) => !NativeTracking(enemy) || client == NetworkManager.Singleton.LocalClientId;
    /// <summary>
    /// Replaces the enemy's destination with Ashley's last seen position while tracking.
    /// </summary>
    public static Vector3 NativeDestination(EnemyAI enemy, Vector3 original) => NativeTracking(enemy) ? nativeFocus[enemy].Seen : original;

    /// <summary>
    /// Tests line of sight to two heights, 0.6 and 1.5 above the coil, so one hidden height does
    /// not hide it.
    /// </summary>
    static bool PlayersWatch(SpringManAI coil) => StartOfRound.Instance.allPlayerScripts.Any(p => p && p.isPlayerControlled && !p.isPlayerDead && (p.HasLineOfSightToPosition(coil.transform.position + Vector3.up * .6f, 68f, 60) || p.HasLineOfSightToPosition(coil.transform.position + Vector3.up * 1.5f, 68f, 60)));

    public static void ApplyNativeFocus(EnemyAI enemy)
    {
        // Applies only to a tracking owner with an active, on-mesh agent that is not stunned.
        if (!NativeTracking(enemy) || !enemy.IsOwner || !enemy.agent || !enemy.agent.enabled || !enemy.agent.isOnNavMesh || enemy.stunNormalizedTimer > 0f || enemy.stunnedIndefinitely > 0) return;
        var focus = nativeFocus[enemy];
        enemy.movingTowardsTargetPlayer = false; enemy.moveTowardsDestination = true; enemy.destination = focus.Seen;
        bool watched = enemy is SpringManAI coil && (Watches(coil) || PlayersWatch(coil));
        // The agent halts while a coil is watched or a nutcracker's gun is busy.
        enemy.agent.isStopped = watched || (enemy is NutcrackerEnemyAI nutcracker && GunBusy(nutcracker));
        // Speed is left alone while a watched coil is halted.
        if (!watched) enemy.agent.speed = Mathf.Max(enemy.agent.speed, NativeProfile(enemy, out var attack) ? attack.Speed : focus.Speed);
    }

    static void ClearNativeFocus()
    {
        // Destroyed keys are skipped and then removed by Clear along with the rest.
        foreach (var pair in nativeFocus) if (pair.Key) ReleaseFocus(pair.Key, pair.Value);
        nativeFocus.Clear();
    }

    public static void NativeShotgun(Vector3 origin, Vector3 direction)
    {
        // Only the host applies shotgun hits, and only while Ashley is vulnerable and the
        // direction is not near zero.
        if (!Session.Host || !Vulnerable || direction.sqrMagnitude < .01f) return;
        Vector3 target = Position + Vector3.up, toTarget = target - origin;
        float range = toTarget.magnitude;
        // A hit needs range under 30, an angle under 30 degrees from the shot and a clear line to
        // one unit above Ashley.
        if (range >= 30f || Vector3.Angle(direction, toTarget) >= 30f || !Clear(origin, target)) return;
        // Damage falls off with range: under 15 gives 100, under 23 gives 40, and up to 30 gives
        // 20. A shot at 18 passes 40 to FromLethalDamage.
        DamageNative(AshleyHealth.FromLethalDamage(range < 15f ? 100 : range < 23f ? 40 : 20), .2f);
    }

    /// <summary>
    /// True while the agent is active on the mesh, no ship path is running and no direct-movement
    /// window is open.
    /// </summary>
    static bool NavMeshDriven => agent && agent.enabled && agent.isOnNavMesh && !ShipPathActive && Time.time >= directUntil;

    static void ResetNavigationProgress()
    {
        progressValid = false;
        progressAt = progressRepathAt = 0f;
    }

    static bool SmallGroundLink()
    {
        if (!agent || !agent.isOnOffMeshLink) return false;
        var link = agent.currentOffMeshLinkData;
        var delta = link.endPos - link.startPos;
        float height = delta.y;
        delta.y = 0f;
        // A link is small if it rises or drops at most 0.35 and spans at most 0.6 across. A 0.3
        // step over 0.5 qualifies.
        return link.valid && Mathf.Abs(height) <= 0.35f && delta.magnitude <= 0.6f;
    }

    static bool StopUnsafeLink()
    {
        if (!agent || !agent.isOnOffMeshLink || SmallGroundLink()) return false;
        // The rejected link's endpoints are stored before the agent is disabled.
        rejectedLink = true;
        rejectedLinkStart = agent.currentOffMeshLinkData.startPos;
        rejectedLinkEnd = agent.currentOffMeshLinkData.endPos;
        agent.enabled = false;
        // Any link that is not small is refused: the agent is disabled, movement stops for one
        // second, and the same goal is kept for the next route.
        agent.updatePosition = true;
        // Keep the original goal, but block it for a second before routing again.
        blockedNavUntil = Time.unscaledTime + 1f;
        blockedNavGoal = navGoal;
        // Both route timers wait until the block expires.
        routeAt = forceRouteAt = blockedNavUntil;
        State.Speed = 0f;
        State.Position = Position;
        SetMotion(State.Crouching ? "crouch" : "idle");
        return true;
    }

    static void NativeGroundTick()
    {
        if (!agent || !hostRoot) return;
        // Vertical speed is zeroed because the agent, not falling, owns height here.
        fallSpeed = 0f;
        // While following or collecting, a link larger than a small step is
        // handed to the traversal system toward the leader.
        if (agent.isOnOffMeshLink && !SmallGroundLink() && State.Mode is AshleyMode.Following or AshleyMode.Collecting)
        {
            var end = agent.currentOffMeshLinkData.endPos;
            var player = Session.FindPlayer(State.Leader);
            // If traversal toward the leader does not start, the link is refused by StopUnsafeLink
            // below.
            if (player && BeginTraversal(end, player.transform.position)) return;
        }
        // Any other large link is refused, in every mode.
        if (StopUnsafeLink()) return;
        float dt = Mathf.Min(Time.deltaTime, .05f);
        Vector3 velocity = agent.velocity;
        if (agent.isOnOffMeshLink)
        {
            // On a link, a stopped agent reports zero speed and does nothing else this tick.
            if (agent.isStopped) { State.Speed = 0f; return; }
            // Step the body along the link manually, at most to the exact endpoint.
            Vector3 before = Position;
            // updatePosition is turned off so the agent does not also move the body while it is
            // stepped by hand.
            agent.updatePosition = false;
            // The endpoint is raised by baseOffset to match the body's height above the mesh.
            Vector3 end = agent.currentOffMeshLinkData.endPos + Vector3.up * agent.baseOffset;
            StepBody(Vector3.MoveTowards(Position, end, agent.speed * Mathf.Min(Time.deltaTime, .05f)));
            Vector3 rest = Position - end; float height = Mathf.Abs(rest.y); rest.y = 0f;
            // On links, speed comes from the body's own displacement, with dt capped at 0.05.
            velocity = dt > 0f ? (Position - before) / dt : Vector3.zero;
            // The link is finished within 0.04 horizontally and 0.25 vertically, and progress
            // tracking restarts.
            if (rest.magnitude < .04f && height < .25f) { agent.CompleteOffMeshLink(); agent.updatePosition = true; ResetNavigationProgress(); }
        }
        AvoidPlayers();
        velocity.y = 0f;
        State.Speed = agent.isStopped ? 0f : velocity.magnitude;
        if (velocity.sqrMagnitude > .000001f)
        {
            // A coil that is watching Ashley is faced instead of the travel direction. Turning
            // runs at up to 360 degrees per second.
            var pursuer = NearbyEnemies().OfType<SpringManAI>().FirstOrDefault(Watches);
            Vector3 facing = pursuer ? pursuer.transform.position - Position : velocity;
            facing.y = 0f;
            if (facing.sqrMagnitude > .000001f) hostRoot.transform.rotation = Quaternion.RotateTowards(hostRoot.transform.rotation, Quaternion.LookRotation(facing), 360f * dt);
        }
        // Detect a prolonged lack of progress using the host body position,
        // not agent.velocity.
        if (agent.isStopped || !agent.hasPath || agent.pathPending) ResetNavigationProgress();
        else if (!progressValid || Vector3.Distance(Position, progressPosition) > .12f)
        {
            // The progress anchor moves once the body is more than 0.12 from it. Being stopped,
            // pathless or waiting on a path clears the anchor.
            progressValid = true; progressPosition = Position; progressAt = Time.unscaledTime; progressRepathAt = 0f;
        }
        else if (Time.unscaledTime - progressAt > 4f)
        {
            // After 4 s without progress, the goal is blocked for one second and movement stops.
            blockedNavGoal = navGoal; blockedNavUntil = Time.unscaledTime + 1f;
            if (agent.isOnOffMeshLink) { agent.enabled = false; agent.updatePosition = true; }
            Stop(); ResetNavigationProgress(); SetMotion(State.Crouching ? "crouch" : "idle");
        }
        else if (Time.unscaledTime - progressAt > 2f && progressRepathAt == 0f)
        {
            // Force an immediate reroute and try a nearby door.
            routeAt = forceRouteAt = 0f;
            // After 2 s a single forced reroute and door attempt run, because progressRepathAt is
            // nonzero until progress resets.
            progressRepathAt = Time.unscaledTime;
            OpenNearbyDoor(navGoal);
        }
        State.Position = Position;
        State.Yaw = hostRoot.transform.eulerAngles.y;
    }
}
