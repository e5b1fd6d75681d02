/*
 * Runs the companion's authoritative simulation and handles player commands and damage. HostTick
 * first follows the round's phase: it resets her when the ship leaves and rolls a seeded rescue
 * spawn once per landing. It then takes her through traversal, recovery, capture, hurt and
 * cowering before choosing a follow, wait or collect goal and trying a chain of movement
 * strategies. Every path writes into the shared State frame and ends with Publish or Broadcast for
 * syncing. Commands arrive through Input or CommandFromView and pass the same busy-state gates
 * used by Prompt.
 */
using System.Linq;
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace RE4Company
{
  public static partial class AshleyCompanion
  {
    private static void HostTick()
    {
      var sor = StartOfRound.Instance; var rm = RoundManager.Instance;
      if (!sor || !rm) return;
      // While a ship restore is pending and still fails, the whole tick is skipped, so nothing
      // else changes until restoration succeeds.
      if (pendingShipRestore && !TryRestoreShip()) return;
      // The point one unit above Position is tested, so a companion standing on the ship floor
      // still counts as inside the bounds.
      if (hostRoot && !sor.inShipPhase && sor.shipInnerRoomBounds)
        State.InShip = sor.shipInnerRoomBounds.bounds.Contains(Position + Vector3.up);
      bool landed = sor.shipHasLanded && !sor.inShipPhase && !sor.shipIsLeaving;
      // Runs only on the edge from landed to not landed. It aborts traversal, routes, carried
      // items and enemy pairing, applies departure rules and disables the agent before the ship
      // moves.
      if (!landed && wasLanded)
      {
        ClearTraversal();
        ClearShipRoute();
        ReleaseCarried();
        ClearEnemyPose();
        AshleyRules.Depart(State);
        if (Active) SetMotion(AshleyHealth.Wounded(State.NativeHealth) ? "idle_hurt" : "idle");
        Stop();
        if (agent) agent.enabled = false;
        waitPoint = Position;
        Broadcast();
      }
      if (sor.inShipPhase && !wasInShipPhase) ClearShipRoute();
      wasInShipPhase = sor.inShipPhase;
      // wasInShipPhase must be updated on the line above before this block runs, so the route
      // clear fires only on the tick orbit begins.
      if (sor.inShipPhase)
      {
        // A new day resets rescue gameplay; a companion already in the ship
        // keeps its state.
        rolled = false; rescueAt = 0f; spawnFailure = "";
        entrances = System.Array.Empty<EntranceTeleport>();
      }
      // On landing, a rescued companion already in the ship anchors her wait point where she
      // stands.
      if (landed && !wasLanded && State.Rescued && State.InShip) waitPoint = Position;
      wasLanded = landed;
      wasLeaving = sor.shipIsLeaving;

      var elevator = sor.elevatorTransform;

      // The rescue roll waits until the ship has landed, the dungeon is generated, the retry time
      // has passed and a level exists.
      if (!rolled && landed && !rm.dungeonIsGenerating && Time.unscaledTime >= rescueAt && sor.currentLevel)
      {
        // Nothing is attempted until at least one live interior AI node exists; the check repeats
        // on later ticks until then.
        if (rm.insideAINodes?.Any(n => n) == true)
        {
          // If placement fails, this schedules the next attempt 2 seconds later.
          rescueAt = Time.unscaledTime + 2f;
          entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
          // The generator is rebuilt from the map seed on every attempt, so a retry draws the same
          // roll value and node order and never rerolls the chance.
          var random = new System.Random(sor.randomMapSeed ^ 0x415348);
          // Negative power and size values are clamped to zero before they reach the spawn rules.
          double inside = System.Math.Max(0f, rm.currentMaxInsidePower);
          double outside = System.Math.Max(0f, rm.currentMaxOutsidePower);
          double sizing = System.Math.Max(0f, sor.currentLevel.factorySizeMultiplier) * System.Math.Max(0f, rm.mapSizeMultiplier);
          double chance = AshleyRules.SpawnChance(inside, outside, sizing), roll = random.NextDouble();
          // An already active companion or a failed roll marks the day as rolled. A successful
          // roll with failed placement leaves rolled false so placement is retried.
          if (Active || !AshleyRules.RollSpawn(inside, outside, roll, sizing))
          {
            rolled = true;
            Plugin.Log($"Ashley rescue roll: allowances {inside}+{outside}, interior scale {sizing:F2}, chance {chance:P1}, roll {roll:P1}; {(Active ? "already present" : "not selected")}.");
          }
          else if (TrySpawnRescue(rm, random)) rolled = true;
        }
      }

      // Active state without a host root can only be rebuilt while the companion is in the ship;
      // otherwise the tick ends here.
      if (Active && !hostRoot)
      {
        if (!State.InShip) return;
        pendingShipRestore = true;
        if (!TryRestoreShip()) return;
      }
      if (!hostRoot) return;

      // Traversal takes full control of the tick and skips all other behavior.
      if (State.Traversing) { TickTraversal(); Publish(); return; }
      if (State.RootMotion) TickBodyMotion();
      // Enemy pairing detaches her from any parent. A true result from TickEnemyPose ends the
      // tick.
      if (State.PairStage != AshleyPairStage.None)
      {
        hostRoot.transform.SetParent(null, true);
        if (TickEnemyPose()) return;
      }
      if (!Active) return;

      // When not landed, a companion in the ship is parented to the elevator so she moves with it,
      // and she follows via TickShipFollow.
      if (sor.inShipPhase || sor.shipIsLeaving || !sor.shipHasLanded)
      {
        if (State.InShip)
        {
          PauseGroundNavigation();
          hostRoot.transform.SetParent(elevator, true);
          TickShipFollow();
          State.Position = Position;
        }
        if (Time.unscaledTime >= syncAt) Broadcast();
        return;
      }
      // A freestanding Ashley must never ride the ship space outside.
      hostRoot.transform.SetParent(null, true);

      // Behavior below runs at most every 0.1 s of unscaled time. Each step below assumes this 0.1
      // s interval.
      if (Time.unscaledTime < tickAt) return;
      tickAt = Time.unscaledTime + .1f;

      State.Position = Position;
      State.InShip = sor.shipInnerRoomBounds && sor.shipInnerRoomBounds.bounds.Contains(Position + Vector3.up);
      if (Vulnerable) UpdateGaze(Session.FindPlayer(State.Leader));
      // In the ship she keeps a carried flashlight and releases any other item.
      if (State.InShip && State.Item != ulong.MaxValue && NativeInventory.Resolve(State.Item) is not FlashlightItem) ReleaseCarried();

      // During recovery she stays still playing get_up until recoverUntil, then resumes her mode
      // and waits where she is.
      if (recovering)
      {
        Stop();
        if (Time.time < recoverUntil) { SetMotion("get_up"); Publish(); return; }
        recovering = false;
        State.Mode = AshleyRules.ResumeMode(State);
        waitPoint = Position;
      }

      if (State.Captured)
      {
        // Capture ends when the capturer is gone or dead or the capture time has run out;
        // otherwise she cowers in place.
        if (!capturer || capturer.isEnemyDead || Time.time >= captureUntil) { State.Captured = false; capturer = null; }
        else
        {
          Stop();
          SetMotion("cower");
          Publish();
          return;
        }
      }

      if (State.Mode == AshleyMode.Hurt)
      {
        Stop();
        if (Time.time >= hurtUntil)
        {
          State.Mode = AshleyRules.ResumeMode(State);
          waitPoint = Position;
        }
        else { SetMotion("hurt"); Publish(); return; }
      }
      if (State.Mode == AshleyMode.Cowering)
      {
        Stop();
        SetMotion("cower");
        Publish();
        return;
      }
      // standUntil is set by a command given while she cowers, so the cower_exit clip plays out
      // before she moves.
      if (Time.time < standUntil)
      {
        Stop();
        SetMotion("cower_exit");
        Publish();
        return;
      }

      var leader = Session.FindPlayer(State.Leader);
      // A missing or dead leader clears the leader, the follow request and the collection target.
      // waitPoint is only reset if she was not already waiting.
      if (!leader || leader.isPlayerDead)
      {
        State.Leader = AshleyRules.NoLeader;
        State.FollowRequested = false;
        if (State.Mode != AshleyMode.Waiting) { State.Mode = AshleyMode.Waiting; waitPoint = Position; }
        collect = null;
      }

      Vector3 goal = State.Mode == AshleyMode.Waiting ? waitPoint : leader ? FollowGoal(leader) : Position;
      if (State.Mode == AshleyMode.Collecting)
      {
        // Collection falls back to her resumed mode if the target becomes invalid. Within 1.65 m
        // of a visible target she drops any held item and takes it; otherwise she heads for the
        // collection goal.
        if (!CanCollect(collect)) { collect = null; State.Mode = AshleyRules.ResumeMode(State); goal = State.FollowRequested && leader ? FollowGoal(leader) : waitPoint; }
        else if (Vector3.Distance(Position, collect.transform.position) < 1.65f && CollectVisible(collect)) { if (State.Item != ulong.MaxValue) ReleaseCarried(); Take(collect); collect = null; State.Mode = AshleyRules.ResumeMode(State); goal = State.FollowRequested && leader ? FollowGoal(leader) : waitPoint; }
        else goal = CollectionGoal(collect);
      }
      // When the leader is on the other side of the building boundary, the goal becomes an
      // entrance; with no usable entrance she stands idle.
      if (leader && State.Mode != AshleyMode.Waiting && leader.isInsideFactory != State.Inside && !RouteEntrance(leader, out goal))
      {
        Stop(); SetMotion("idle"); Publish(); return;
      }
      // Enemy avoidance applies only once she is rescued and not climbing; a troubled companion
      // abandons any ship-door route.
      bool troubled = State.Rescued && State.Mode != AshleyMode.Climbing && AvoidEnemies(ref goal);
      if (troubled) CancelShipDoorRoute();
      else RouteShipDoor(ref goal);
      UpdatePosture(ShipPostureGoal(goal), troubled);
      // Ladders are still tried while troubled if she is already climbing.
      if ((State.Mode == AshleyMode.Climbing || !troubled) && TryLadder(goal))
      { Publish(); return; }
      if (!troubled && TryTraversal(goal)) { Publish(); return; }
      OpenNearbyDoor(goal);
      float goalDistance = Vector3.Distance(Position, goal);
      // Troubled forces running unless she is crouching; otherwise the previous running value and
      // the leader's sprinting feed AshleyRules.Run.
      running = !State.Crouching && (troubled || AshleyRules.Run(running, leader?.isSprinting == true, goalDistance, 1.3600353f));
      float speed = (float)AshleyRules.FollowSpeed(goalDistance, running, 1.3600353f);
      speed = ShipApproachSpeed(speed, goalDistance);
      speed = AshleyLocomotionRules.Speed(speed, troubled, State.Crouching, 1.3600353f);
      // Speed is zeroed inside the ship stopping distance or while the ship door blocks her.
      if (goalDistance < ShipStoppingDistance || ShipDoorBlocked) speed = 0f;
      // Movement strategies are tried in order and short-circuit on the first that succeeds. If
      // none succeeds, she stops and idles.
      if (speed > 0 && (FollowShipPath(goal, speed) || ShipDirect(goal, speed) || Move(goal, speed) || DirectCrouch(goal, speed) || ShipStep(goal, speed) || StartShipPath(goal, speed)))
        SetMotion(State.Crouching ? "crouch" : shipPath?.Status == ShipPathStatus.Waiting ? "idle" : AshleyHealth.Wounded(State.NativeHealth) ? running ? "run_hurt" : "walk_hurt" : running ? "run" : "walk");
      else
      {
        Stop();
        SetMotion(State.Crouching ? "crouch" : AshleyHealth.Wounded(State.NativeHealth) ? "idle_hurt" : "idle");
      }
      // She takes cover when her leader aims, she is within 0.75 m of her goal, nearly stationary
      // and not crouching.
      if (leader && Presentation.Get(leader.actualClientId).Aiming && goalDistance < .75f && State.Speed < 0.1f && !State.Crouching) SetMotion("cover");
      State.Position = Position;
      State.Yaw = hostRoot.transform.eulerAngles.y;
      Publish();
    }

    /// <summary>
    /// Returns true only after a node passes all three checks. Before creating the host it resets
    /// transient state and replaces the frame, keeping both revision counters.
    /// </summary>
    private static bool TrySpawnRescue(RoundManager manager, System.Random random)
    {
      if (Active || manager.insideAINodes == null) return false;
      entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
      // Candidate starts are entrance points whose isEntranceToBuilding is false, snapped onto the
      // navmesh within 4 m; a spawn node must be reachable from one of them.
      var outsideStarts = entrances.Where(e => e && !e.isEntranceToBuilding && e.entrancePoint).Select(e => e.entrancePoint.position).Where(p => NavMesh.SamplePosition(p, out var hit, 4f, -1)).Select(p => { NavMesh.SamplePosition(p, out var hit, 4f, -1); return hit.position; }).ToList();
      int absent = 0, blocked = 0, stranded = 0;
      NavMeshPath rescuePath = new NavMeshPath();
      // Randomness belongs to the published map seed; scheduling, route
      // rejections and navmesh sample availability must never change it.
      foreach (var node in manager.insideAINodes.Where(n => n).OrderBy(_ => random.Next()))
      {
        // Each rejection reason is counted separately for the failure log.
        if (!NavMesh.SamplePosition(node.transform.position, out var hit, 3f, -1)) { absent++; continue; }
        if (!SpawnClear(hit.position)) { blocked++; continue; }
        if (!outsideStarts.Any(start => NavMesh.CalculatePath(start, hit.position, -1, rescuePath) && rescuePath.status == NavMeshPathStatus.PathComplete)) { stranded++; continue; }
        ReleaseCarried();
        ClearShipRoute();
        ClearEnemyPose();
        standUntil = damageUntil = hurtUntil = 0f;
        collect = null;
        ladder = null;
        motion = "";
        // The costume comes from the same seeded generator, after the node shuffle.
        State = new AshleyFrame { ReleaseRevision = State.ReleaseRevision, Revision = State.Revision, Mode = AshleyMode.Cowering, Costume = random.Next(3), Inside = true, Position = hit.position };
        rescueCallPending = true;
        rescueCalled = false;
        CreateHost(hit.position, true);
        waitPoint = Position;
        State.Position = Position;
        SetMotion("cower");
        VisualTick();
        Broadcast();
        var renderers = visual?.GetComponentsInChildren<Renderer>();
        Plugin.Log($"Ashley rescue spawned: costume {costumes[State.Costume]}, position {Position}, on navmesh {agent?.isOnNavMesh}, renderers {(renderers == null ? 0 : renderers.Length)}, inside nodes {manager.insideAINodes.Length}, node {node.name}, entrance-connected path {rescuePath.status}, native HP {State.NativeHealth}, revision {State.Revision}.");
        spawnFailure = "";
        return true;
      }
      string failure = $"{manager.insideAINodes.Length} nodes, {outsideStarts.Count} mapped interior entrances; rejected {absent} unmapped, {blocked} blocked, {stranded} disconnected. Will retry placement without rerolling chance.";
      // The message is logged only when it changes, so repeated retries with the same outcome stay
      // quiet.
      if (spawnFailure != failure) { spawnFailure = failure; Plugin.Log("Ashley rescue placement pending: " + failure); }
      return false;
    }

    private static void Publish()
    {
      // MotionAge is the time since the current motion began; broadcasting is throttled by syncAt.
      State.MotionAge = Time.time - motionAt;
      if (Time.unscaledTime >= syncAt) Broadcast();
    }

    private static void SetMotion(string name)
    {
      // Repeating the current motion is ignored so its start time is kept; DamageNative clears
      // motion first to force a restart.
      if (motion == name) return;
      motion = name; motionAt = Time.time;
      State.Motion = name; State.MotionAge = 0f;
    }

    private static bool SpawnClear(Vector3 position)
    {
      // Checks a capsule from 0.4 m to 1.7 m above the point with radius 0.28, and requires every
      // controlled player to be at least 4 m away.
      return !Physics.CheckCapsule(position + Vector3.up * .4f, position + Vector3.up * 1.7f, .28f, Controller.WorldMask, QueryTriggerInteraction.Ignore) && !StartOfRound.Instance.allPlayerScripts.Any(p => p && p.isPlayerControlled && Vector3.Distance(position, p.transform.position) < 4f);
    }

    internal static bool Clear(Vector3 from, Vector3 to)
    {
      var delta = to - from;
      // Near-zero spans count as clear, and hits on colliders accepted by IgnoreBody do not block.
      if (delta.sqrMagnitude < .000001f) return true;
      return !Physics.RaycastAll(from, delta.normalized, delta.magnitude, Controller.WorldMask, QueryTriggerInteraction.Ignore).Any(h => !IgnoreBody(h.collider));
    }

    private static void Stop()
    {
      ClearShipPath();
      directUntil = 0f;
      State.Speed = 0;
      if (agent && agent.enabled && agent.isOnNavMesh)
      {
        agent.isStopped = true;
        // On an off-mesh link the agent is disabled instead of reset, and position updates are
        // re-enabled for when it returns.
        if (agent.isOnOffMeshLink)
        {
          agent.enabled = false;
          agent.updatePosition = true;
        }
        else agent.ResetPath();
      }
    }

    private static bool ShipStep(Vector3 goal, float speed)
    {
      var ship = StartOfRound.Instance?.shipInnerRoomBounds;
      // Applies only outdoors when either the goal or her position lies within the ship room
      // bounds.
      if (State.Inside || !ship || (!ship.bounds.Contains(goal + Vector3.up * 0.5f) && !ship.bounds.Contains(Position + Vector3.up * 0.5f)))
        return false;
      // One tick's horizontal step is speed × 0.1 s; at speed 2 that is 0.2 m.
      var delta = Vector3.MoveTowards(Position, goal, speed * 0.1f) - Position;
      delta.y = 0;
      if (delta.sqrMagnitude < 0.0001f) return false;
      // Ground is probed from 0.6 m above the next point down 0.95 m. With no hit or a surface
      // normal's y below 0.65, a ship path is started instead.
      if (!Physics.Raycast(Position + delta + Vector3.up * 0.6f, Vector3.down, out var hit, 0.95f, AshleyBodyMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.65f)
        return StartShipPath(goal, speed);
      if (agent.enabled) agent.enabled = false;
      ResolveWorldOverlap();
      var start = Position;
      bool moved = ShipPathActive ? ShipDetour(goal, speed, 0.1f) : StepBody(hit.point + Vector3.up * 0.01f, true);
      // Progress under 70% of the intended step along its direction triggers a detour; for a 0.2 m
      // step, anything below 0.14 m qualifies.
      if (!moved || Vector3.Dot(Position - start, delta.normalized) < delta.magnitude * 0.7f)
        ShipDetour(goal, speed, 0f);
      if (!moved) return FollowShipPath(goal, speed);
      var actual = Position - start;
      actual.y = 0;
      if (actual.sqrMagnitude > 0.000001f)
        hostRoot.transform.rotation = Quaternion.RotateTowards(hostRoot.transform.rotation, Quaternion.LookRotation(actual), 36f);
      State.Speed = actual.magnitude / 0.1f;
      return true;
    }

    private static bool RouteEntrance(PlayerControllerB leader, out Vector3 goal)
    {
      goal = Position;
      // Picks the entrance pair that minimises squared distance from her to the exit plus from the
      // paired destination to the leader.
      var best = entrances
        .Where(e => e && e.isEntranceToBuilding != State.Inside && e.entrancePoint)
        .Select(e => (exit: e, destination: entrances.FirstOrDefault(other => other && other.entranceId == e.entranceId && other.isEntranceToBuilding != e.isEntranceToBuilding)))
        .Where(e => e.destination?.entrancePoint)
        .OrderBy(e => (e.exit.entrancePoint.position - Position).sqrMagnitude + (e.destination.entrancePoint.position - leader.transform.position).sqrMagnitude)
        .FirstOrDefault();
      if (best.exit == null || best.destination == null) return false;
      goal = best.exit.entrancePoint.position;
      // Farther than 1.5 m from the exit, she simply walks to it.
      if (Vector3.Distance(Position, goal) > 1.5f) return true;
      if (!TryNavigationLanding(best.destination.entrancePoint.position, 1.5f, out var landing))
        return false;
      Stop();
      // If navigation cannot resume at the landing, her old position and base offset are restored
      // and the route fails.
      var oldPosition = Position; float oldOffset = agent.baseOffset;
      agent.enabled = false;
      hostRoot.transform.position = landing;
      if (!ResumeNavigation())
      {
        agent.enabled = false; agent.baseOffset = oldOffset; hostRoot.transform.position = oldPosition; ResumeNavigation();
        return false;
      }
      // Her inside flag is copied from the leader after the teleport.
      State.Inside = leader.isInsideFactory;
      State.Position = Position;
      routeAt = 0f;
      goal = FollowGoal(leader);
      Broadcast();
      return true;
    }
    public static bool Input(PlayerControllerB player)
    {
      if (ConsumedInput) return true;
      // Any busy state on the player or companion, or an unpressed Voice binding, refuses the
      // input.
      if (!player || !player.gameplayCamera || player.isPlayerDead || !player.isPlayerControlled || player.isTypingChat || player.inTerminalMenu || player.inSpecialInteractAnimation || player.inAnimationWithEnemy || player.isClimbingLadder || Controller.Instance.InputOverlay || pendingShipRestore || !Active || State.Captured || State.Traversing || recovering || State.RootMotion || State.PairStage != AshleyPairStage.None || !ModBindings.Pressed("Voice")) return false;
      bool leader = State.Leader == player.actualClientId;
      bool sees = Sees(player, Position + Vector3.up * 1.5f);
      if (!AshleyRules.CanCommand(State.Mode, true, false, State.Inside == player.isInsideFactory, Vector3.Distance(Position, player.transform.position), sees, leader)) return false;
      inputFrame = UnityEngine.Time.frameCount;
      // The player's view direction and origin are sent with the request; CommandFromView later
      // checks the origin.
      Session.Request("ashleycommand", 0, InteractionSelection.View(player).direction, UiDataJson.Write(InteractionSelection.View(player).origin));
      return true;
    }
    public static string Prompt(PlayerControllerB player)
    {
      // An empty string means no prompt. The prompt needs the same side of the boundary, at most 5
      // m distance and a clear view.
      if (pendingShipRestore || !Active || State.Captured || State.Traversing || recovering || State.RootMotion || State.PairStage != AshleyPairStage.None ||
        State.Inside != player.isInsideFactory || Vector3.Distance(Position, player.transform.position) > 5) return "";
      if (!Sees(player, Position + Vector3.up * 1.5f)) return "";
      // "Wait" is offered only when she is already following this player on request.
      return "[" + ModBindings.Label("Voice") + "] " + (State.Leader == player.actualClientId && State.Mode == AshleyMode.Following && State.FollowRequested ? "Wait" : "Follow me");
    }
    private static bool Sees(PlayerControllerB player, Vector3 point)
    {
      var view = InteractionSelection.View(player);
      var ray = point - view.origin;
      return AshleyRules.Visible(ray.magnitude, Vector3.Dot(ray.normalized, view.direction), Clear(view.origin, point), 30);
    }
    public static void Command(PlayerControllerB player, Vector3 direction)
    {
      if (player?.gameplayCamera) CommandFromView(player, direction, player.gameplayCamera.transform.position);
    }
    internal static void CommandFromView(PlayerControllerB player, Vector3 direction, Vector3 origin)
    {
      // Commands are rate-limited by commandAt and need a finite direction with squared length of
      // at least 0.5.
      if (!Session.Host || pendingShipRestore || !Active || State.Captured || State.Traversing || recovering || State.RootMotion || State.PairStage != AshleyPairStage.None || Time.unscaledTime < commandAt || direction.sqrMagnitude < .5f || !Finite(direction) || !player.gameplayCamera) return;
      // A supplied origin is replaced by the camera position if it is non-finite, more than 6 m
      // from the camera, or its view is not clear.
      if (!Finite(origin) || Vector3.Distance(origin, player.gameplayCamera.transform.position) > 6 || !CommandViewClear(player, origin)) origin = player.gameplayCamera.transform.position;
      bool leader = State.Leader == player.actualClientId;
      float dist = Vector3.Distance(Position, player.transform.position);
      bool busy = player.inTerminalMenu || player.inSpecialInteractAnimation || player.inAnimationWithEnemy || player.isClimbingLadder;
      Vector3 eye = Position + Vector3.up * 1.5f;
      var gaze = eye - origin;
      bool sees = AshleyRules.Visible(gaze.magnitude, Vector3.Dot(gaze.normalized, direction.normalized), Clear(origin, eye), 30);
      if (!AshleyRules.CanCommand(State.Mode, !player.isPlayerDead, busy, State.Inside == player.isInsideFactory, dist, sees, leader)) return;
      var item = CommandItem(player, origin, direction);
      if (item)
      {
        // The cooldown is 0.4 / 1.5 ≈ 0.27 s.
        commandAt = Time.unscaledTime + .4f / 1.5f;
        if (leader && CanCollect(item)) { ClearShipRoute(); collect = item; AshleyRules.Order(State, player.actualClientId, true); routeAt = 0; }
        Session.Instance.Broadcast(new Packet { Op = "ashleyvoice", Client = player.actualClientId, Index = 2 });
        Broadcast();
        return;
      }
      ClearShipRoute();
      collect = null;
      // Looking at her while she holds an item makes her release it.
      if (State.Item != ulong.MaxValue && CommandLooksAtAshley(player, origin, direction)) ReleaseCarried();
      if (State.Mode == AshleyMode.Cowering)
        standUntil = Time.time + OriginalMotion.Clip("ashley_" + costumes[State.Costume] + "_cower_exit").MaxFrame / 30f;
      AshleyRules.Order(State, player.actualClientId, false);
      waitPoint = Position; commandAt = Time.unscaledTime + .4f / 1.5f; routeAt = 0;
      var suit = PlayableCharacters.Suit(player.currentSuitID);
      int voice = AshleyRules.CommandVoice(suit != null && suit.Addon is null && suit.Key.StartsWith("leon", StringComparison.Ordinal), State.Mode == AshleyMode.Collecting, State.Mode == AshleyMode.Waiting);
      Session.Instance.Broadcast(new Packet { Op = "ashleyvoice", Client = player.actualClientId, Index = voice });
      Broadcast();
    }

    /// <summary>
    /// Lethal damage is converted to native health, with 0.4 × 5 = 2 s of immunity.
    /// </summary>
    public static void Damage(int amount) => DamageNative(AshleyHealth.FromLethalDamage(amount), .4f * 5);
    private static bool DamageNative(int amount, float immunity)
    {
      // Ignored off the host, when she is not vulnerable, for non-positive amounts, or during
      // immunity.
      if (!Session.Host || !Vulnerable || amount <= 0 || Time.time < damageUntil) return false;
      ClearTraversal();
      AshleyHealth.Hit(State, amount);
      if (target) { target.health = State.Health; target.isPlayerDead = State.Health <= 0; }
      Stop(); ClearShipRoute(); collect = null; ladder = null; standUntil = 0; ReleaseEnemyPose(false); ClearEnemyPose();
      State.Mode = State.Health == 0 ? AshleyMode.Dead : AshleyMode.Hurt;
      string name = State.Health == 0 ? "death" : "hurt";
      // Clearing motion forces SetMotion to restart the clip even if the same name was already
      // playing.
      motion = ""; SetMotion(name); StartBodyMotion();
      // The hurt or death lock lasts the clip's frame count plus one, at 30 frames per second.
      hurtUntil = Time.time + (OriginalMotion.Clip("ashley_" + costumes[State.Costume] + "_" + name).MaxFrame + 1) / 30f;
      damageUntil = Time.time + immunity;
      if (State.Health == 0) ReleaseCarried();
      // The incrementing counter is sent as Amount with each hit.
      Session.Instance.Broadcast(new Packet { Op = "ashleyhurt", Index = State.Health == 0 ? 1 : 0, Amount = voiceVariation++ });
      Broadcast();
      return true;
    }
    private static void OpenNearbyDoor(Vector3 goal)
    {
      // Doors are considered only indoors, not while cowering or waiting, and at most twice per
      // second.
      if (!State.Inside || State.Mode is AshleyMode.Cowering or AshleyMode.Waiting || Time.time < doorAt) return;
      doorAt = Time.time + .5f;
      // Travel direction uses the agent's steering target when it has a path, otherwise the goal.
      var travel = (agent != null && agent.enabled && agent.isOnNavMesh && agent.hasPath ? agent.steeringTarget : goal) - Position;
      // Opens at most one door per call: the first unlocked, unopened one not behind her
      // (direction dot of at least -0.1).
      foreach (var door in Physics.OverlapSphere(Position + Vector3.up, 1.6f, -1, QueryTriggerInteraction.Collide).Select(c => c.GetComponentInParent<DoorLock>()).Where(d => d).Distinct())
        if (!door.isLocked && !(bool)doorOpened.GetValue(door) && Vector3.Dot(travel.normalized, (door.transform.position - Position).normalized) >= -.1f)
        { door.OpenDoorAsEnemyServerRpc(); return; }
    }
  }
}
