/*
 * Drives a companion's body on the host and keeps clients in step with it. Each frame, Tick runs
 * the host logic: gravity settling, pushing out of overlaps, and movement toward a direct goal, an
 * agent velocity or a ship path. LateTick then applies ground placement and visuals. Separate ray
 * tests decide whether a command targets the companion or an item, and goal pickers choose follow
 * and collection points. The shared State frame is rebuilt by Clear and Restore, sent by Broadcast
 * or Send, and replaced on clients only through Accept's checks.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace RE4Company;

public static partial class AshleyCompanion {
	/// <summary>
	/// Returns true when the body is left without floor support after this step. Fall speed grows
	/// by 32·dt, with dt capped at .05, up to 20. From rest with dt .05 that gives 1.6 m/s and a
	/// .08 drop, probed over .12 below the feet.
	/// </summary>
	static bool SettleBody() {
		if (SupportFloor(Position, out _)) { fallSpeed = 0; return false; }
		float dt = Mathf.Min(Time.deltaTime, .05f);
		fallSpeed = Mathf.Min(20f, fallSpeed + 32f * dt);
		float distance = fallSpeed * dt;
		Vector3 drop = Position - Vector3.up * distance;
		// A hit counts only if it is no more than .025 above the feet, so the body snaps down onto
		// floors but is never lifted by this probe.
		bool support = ProbeFeet(Position, .4f, distance + .04f, out var hit) && hit.point.y <= Position.y + .025f;
		if (support) drop.y = hit.point.y + .01f;
		bool accepted = StepBody(drop, false);
		// Fall speed resets only when the snapped drop was actually accepted; a rejected step
		// keeps accelerating the fall.
		if (support && accepted) fallSpeed = 0;
		State.Position = Position;
		return !SupportFloor(Position, out _);
	}
	static void CollisionTick() {
		// ResizeBody runs before the early exits, so the collision shape tracks posture even while
		// movement is suspended.
		if (!Session.Host || hostRoot == null) return;
		ResizeBody();
		if (!Active || pendingShipRestore || State.Traversing || State.RootMotion || State.PairStage != AshleyPairStage.None || State.Captured || State.Mode == AshleyMode.Cowering || State.Mode == AshleyMode.Hurt || State.Mode == AshleyMode.Climbing) { fallSpeed = 0; return; }
		var ship = StartOfRound.Instance;
		if (ship == null || ship.inShipPhase || ship.shipIsLeaving || !ship.shipHasLanded) {
			fallSpeed = 0;
			return;
		}
		// When the agent moves the body, this manual physics pass is skipped entirely.
		if (NavMeshDriven) return;
		RecoverFooting();
		ResolveWorldOverlap();
		bool grounded = SettleBody();
		ResolveBodyOverlap();
		Vector3 desired = Vector3.zero;
		if (Time.time < directUntil)
		{
			var direct = directGoal - Position;
			direct.y = 0;
			// The speed is capped so one step cannot overshoot the goal. With .1 m left and dt .05
			// the cap is 2 m/s, so a directSpeed of 3 still lands exactly on the goal.
			desired = direct.normalized * Mathf.Min(directSpeed, direct.magnitude / Mathf.Max(.0001f, Mathf.Min(Time.deltaTime, .05f)));
		} else if (agent != null && agent.enabled && agent.isOnNavMesh && !agent.isStopped)
			desired = agent.desiredVelocity;
		float dt = Mathf.Min(Time.deltaTime, .05f);
		var before = Position;
		if (ShipPathActive || desired.sqrMagnitude > .0001f) {
			desired.y = 0;
			var goal = ShipPathActive ? shipPathLiveGoal : Time.time < directUntil ? directGoal : navGoal;
			if (ShipPathActive) AdvanceShipPath(goal, shipPathSpeed, dt, grounded);
			else if (!StepBody(Position + desired * dt, true) || Vector3.Dot(Position - before, desired.normalized) < desired.magnitude * dt * .7f)
				ShipDetour(goal, desired.magnitude, 0);
			var moved = Position - before;
			moved.y = 0;
			State.Speed = dt > 0 ? moved.magnitude / dt : 0;
			if (moved.sqrMagnitude > 1e-6f) {
				// The body faces the first nearby SpringManAI that Watches accepts, otherwise its
				// direction of travel. It turns at most 360·dt degrees, which is 18° at dt .05.
				var threat = NearbyEnemies().OfType<SpringManAI>().FirstOrDefault(Watches);
				Vector3 watch = threat != null ? threat.transform.position - Position : moved;
				watch.y = 0;
				if (watch.sqrMagnitude > 1e-6f) hostRoot.transform.rotation = Quaternion.RotateTowards(hostRoot.transform.rotation, Quaternion.LookRotation(watch), 360 * dt);
			}
			State.Position = Position;
			State.Yaw = hostRoot.transform.eulerAngles.y;
		} else State.Speed = 0;
		// These are written on both branches, so idle frames still publish the current pose before
		// navigation syncs.
		State.Position = Position;
		State.Yaw = hostRoot.transform.eulerAngles.y;
		SyncNavigation();
	}
	static void ResolveBodyOverlap(bool navigation = false) {
		void Separate(Vector3 feet, float radius, float height) {
			// Bodies are skipped when they share no height band with this one, allowing .1 of
			// slack at the top and the bottom.
			if (feet.y >= Position.y + BodyHeight - .1f || feet.y + height <= Position.y + .1f) return;
			var horizontal = Position - feet;
			horizontal.y = 0;
			var distance = horizontal.magnitude;
			// Other radii are capped at 1.8, and each call pushes at most .06, so a deep overlap
			// resolves over several frames. With navigation set, the push is computed but not
			// applied.
			var required = Mathf.Min(1.8f, radius) + AshleyLocomotionRules.Radius + .025f;
			if (distance >= required) return;
			// When the two bodies sit exactly on top of each other, the host's right vector gives
			// the push a direction.
			horizontal = distance < .001f ? hostRoot.transform.right : horizontal / distance;
			var target = Position + horizontal * Mathf.Min(required - distance, .06f);
			if (!navigation) StepBody(target, true);
		}
		// Living controlled players and nearby enemies other than the capturer are separated.
		// Missing controller or agent sizes fall back to fixed defaults.
		foreach (var player in StartOfRound.Instance?.allPlayerScripts ?? Array.Empty<PlayerControllerB>())
			if (player != null && player.isPlayerControlled && !player.isPlayerDead)
				Separate(player.transform.position, player.thisController?.radius ?? .3f, player.thisController?.height ?? 2);
		foreach (var enemy in NearbyEnemies())
			if (enemy != capturer)
				Separate(enemy.transform.position, enemy.agent?.radius ?? .4f, enemy.agent?.height ?? 2);
	}

	static bool DirectCrouch(Vector3 goal, float speed) {
		// This applies only while crouching, and only for goals within 8 m and .35 of the current
		// height.
		if (!State.Crouching || Mathf.Abs(goal.y - Position.y) > .35f || Vector3.Distance(goal, Position) > 8) return false;
		var horizontal = goal - Position; horizontal.y = 0;
		if (horizontal.sqrMagnitude < 1e-6f) return false;
		if (!CanSweep(Position, horizontal, BodyHeight)) return false;
		// Ground is sampled every .2 m, including both ends. A 1 m move takes 6 samples, and each
		// must find ground within .3 of the current height.
		int steps = Mathf.CeilToInt(horizontal.magnitude / .2f);
		for (int i = 0; i <= steps; i++)
			if (!GroundRay(Position + horizontal * ((float)i / steps), .35f, .3f, out var hit) || Mathf.Abs(hit.point.y - Position.y) > .3f) return false;
		// This hands movement to CollisionTick's direct branch for .2 s; a caller must keep
		// calling it to keep moving.
		Stop(); PauseGroundNavigation(); directGoal = goal; directSpeed = speed; directUntil = Time.time + .2f;
		return true;
	}
	public static bool ConsumedInput => inputFrame == Time.frameCount;
	/// <summary>
	/// Input is read at most once per frame; inputFrame marks the frame that has already consumed
	/// it.
	/// </summary>
	public static void InputTick() { if (!ConsumedInput) Input(Controller.Player); }
	static void ClearCollision() { clearanceShape = null; body = null; fallSpeed = 0; directUntil = directSpeed = 0; directGoal = navGoal = Vector3.zero; blockedNavUntil = forceRouteAt = routeAt = 0; blockedNavGoal = lastRoutedGoal = Vector3.zero; pathSetFrame = -1; ResetNavigationProgress(); rejectedLink = false; State.Crouching = State.Quiet = false; }
	static bool CommandLooksAtAshley(PlayerControllerB player, Vector3 origin, Vector3 direction) {
		// RaycastAll returns hits unordered, so they are sorted to walk outward. The mask excludes
		// only layer 2, and triggers are included so the companion's trigger colliders can be hit.
		foreach (var hit in Physics.RaycastAll(origin, direction.normalized, 7, ~(1 << 2), QueryTriggerInteraction.Collide).OrderBy(h => h.distance)) {
			var collider = hit.collider;
			if (collider == null || collider.GetComponentInParent<PlayerControllerB>() == player) continue;
			bool isAshley = (hostRoot != null && collider.transform.IsChildOf(hostRoot.transform)) || (visual != null && collider.transform.IsChildOf(visual.transform));
			if (isAshley) return true;
			// The first solid world collider ends the search; triggers and non-world colliders are
			// passed through.
			if (!collider.isTrigger && (Controller.WorldMask & (1 << collider.gameObject.layer)) != 0) return false;
		}
		return false;
	}
	static bool CommandViewClear(PlayerControllerB player, Vector3 origin) {
		var eye = player.gameplayCamera.transform.position;
		var delta = origin - eye;
		// The command origin counts as visible if nothing solid lies between the player's camera
		// and it, apart from ignored bodies and the player's own colliders.
		return delta.sqrMagnitude < .001f || !Physics.RaycastAll(eye, delta.normalized, delta.magnitude, Controller.WorldMask, QueryTriggerInteraction.Ignore)
			.Any(h => !IgnoreBody(h.collider) && h.collider.GetComponentInParent<PlayerControllerB>() != player);
	}
	static bool SameFollowRoom(PlayerControllerB player, Vector3 point) {
		var room = StartOfRound.Instance?.shipInnerRoomBounds;
		// With no ship room defined, any point counts as the same room. Both points are raised 1 m
		// before the bounds test.
		return room == null || room.bounds.Contains(point + Vector3.up) == room.bounds.Contains(player.transform.position + Vector3.up);
	}
	static GrabbableObject CommandItem(PlayerControllerB player, Vector3 origin, Vector3 direction) {
		foreach (var hit in Physics.RaycastAll(origin, direction.normalized, 7, ~(1 << 2), QueryTriggerInteraction.Collide).OrderBy(h => h.distance)) {
			var collider = hit.collider;
			if (collider == null || collider.GetComponentInParent<PlayerControllerB>() == player) continue;
			// If the ray reaches the companion first, no item is chosen, so the command is read as
			// aimed at her.
			if ((hostRoot != null && collider.transform.IsChildOf(hostRoot.transform)) || (visual != null && collider.transform.IsChildOf(visual.transform))) return null;
			var item = collider.GetComponentInParent<GrabbableObject>();
			if (item != null) {
				if (item.playerHeldBy == player || item.isHeld || item.isHeldByEnemy) continue;
				return item;
			}
			if (!collider.isTrigger && (Controller.WorldMask & (1 << collider.gameObject.layer)) != 0) break;
		}
		return null;
	}
	static bool CollectVisible(GrabbableObject item) {
		var eye = Position + Vector3.up;
		var delta = item.transform.position - eye;
		// Sight is taken from 1 m above the feet, and the item's own colliders do not block it.
		return delta.sqrMagnitude < 1e-6f || !Physics.RaycastAll(eye, delta.normalized, delta.magnitude, Controller.WorldMask, QueryTriggerInteraction.Ignore)
			.Any(h => !IgnoreBody(h.collider) && h.collider.GetComponentInParent<GrabbableObject>() != item);
	}
	static Vector3 CollectionGoal(GrabbableObject item) {
		var away = Position - item.transform.position; away.y = 0;
		if (away.sqrMagnitude < .001f) away = Vector3.forward;
		// Eight points are tried .85 m from the item, 45° apart, starting on the side facing the
		// companion. Each must sample within 1 m of the navmesh and 1.5 of the item's height.
		for (int i = 0; i < 8; i++) if (
			NavMesh.SamplePosition(item.transform.position + Quaternion.Euler(0, i * 45, 0) * away.normalized * .85f, out var sample, 1, NavMesh.AllAreas) && Mathf.Abs(sample.position.y - item.transform.position.y) < 1.5f) {
			/* A blocker near the item must not trap Ashley on an unrelated island.
			   Keep a candidate only if a complete path reaches it. */
			if (agent != null && agent.enabled && agent.isOnNavMesh) {
				var path = new NavMeshPath();
				if (!agent.CalculatePath(sample.position, path) || path.status != NavMeshPathStatus.PathComplete) continue;
			}
			return sample.position;
		}
		// If no candidate qualifies, the item's own position is the goal.
		return item.transform.position;
	}
	static Vector3 FollowGoal(PlayerControllerB player) {
		var offset = Position - player.transform.position;
		var flat = offset; flat.y = 0;
		const float preferred = 1.5640405f;
		// She stays put while between about 1.02 and 1.96 m away, within .6 vertically, in the
		// same room and with a clear line to the player.
		if (flat.magnitude >= preferred * .65f && flat.magnitude <= preferred * 1.25f && Mathf.Abs(offset.y) < .6f && SameFollowRoom(player, Position) && Clear(Position + Vector3.up, player.transform.position + Vector3.up)) return Position;
		if (flat.sqrMagnitude < .001f) flat = -player.transform.forward;
		var ideal = player.transform.position + flat.normalized * preferred;
		// When she is in a different room from the player, she heads straight for the player's
		// position instead of a spot near them.
		if (!SameFollowRoom(player, Position)) return player.transform.position;
		if (agent == null || !agent.enabled || !agent.isOnNavMesh) return ideal;
		/* Try nearby arcs around the player so Ashley neither stacks on them nor
		   chooses a slightly more distant route behind a wall. */
		var path = new NavMeshPath();
		for (int i = 0; i < 8; i++) {
			// Angles alternate outward from her current bearing: 0, +45, −45, +90, −90, +135,
			// −135, then 180.
			float angle = i == 0 ? 0 : (((i % 2) == 1 ? 1 : -1) * ((i + 1) / 2) * 45);
			var candidate = player.transform.position + Quaternion.Euler(0, angle, 0) * flat.normalized * preferred;
			if (NavMesh.SamplePosition(candidate, out var sample, .6f, agent.areaMask) && Mathf.Abs(sample.position.y - candidate.y) < .6f &&
				agent.CalculatePath(sample.position, path) && path.status == NavMeshPathStatus.PathComplete && SameFollowRoom(player, sample.position) && Clear(sample.position + Vector3.up, player.transform.position + Vector3.up)) return sample.position;
		}
		return ideal;
	}
	public static Vector3 Position {
		get {
			// On clients, or before the host body exists, position comes from State. In the ship
			// it is rebuilt from the ship-local point so it moves with the elevator.
			if (!Session.Host || hostRoot == null) {
				var ship = State.InShip && State.ShipPositionValid ? StartOfRound.Instance?.elevatorTransform : null;
				return ship is not null ? ship.TransformPoint(State.ShipLocalPosition) : State.Position;
			}
			return hostRoot.transform.position;
		}
	}
	public static bool Active => State.Mode != AshleyMode.Absent && State.Mode != AshleyMode.Dead;
	public static bool Vulnerable => Active && State.Rescued && !pendingShipRestore;
	/// <summary>
	/// Carried items are released before the host object is destroyed. Every subsystem and timer is
	/// then reset, and State is replaced by a fresh frame.
	/// </summary>
	public static void Clear() { ReleaseCarried(); if (hostRoot != null) UnityEngine.Object.Destroy(hostRoot); hostRoot = null; agent = null; ClearPlayerAvoidance(); rescueCallPending = rescueCalled = false; ClearTraversal(); ClearShipRestore(); ClearShipRoute(); ClearCollision(); ClearVoices(); ClearTurrets(); ClearSpawnTest(); ClearVisual(); ClearEnemies(); ClearNativeFocus(); ClearTarget(); ClearLadderState(); State = new AshleyFrame(); appliedRelease = 0; recovering = false; wasInShipPhase = rolled = wasLanded = wasLeaving = running = false; rescueAt = standUntil = nativeAt = routeAt = damageUntil = hurtUntil = commandAt = syncAt = tickAt = motionAt = 0; waitPoint = Vector3.zero; collect = null; inputFrame = -1; testUntil = 0; locateTest = false; testMessage = ""; motion = ""; spawnFailure = ""; entrances = Array.Empty<EntranceTeleport>(); }
	public static SavedAshley Snapshot() => AshleyRules.Save(State);
	public static void Restore(SavedAshley saved) {
		// The restore happens only for a rescued save with positive health both as stored and
		// after AshleyHealth.Restore.
		if (saved is not { Rescued: true } || saved.Health <= 0 || AshleyHealth.Restore(saved) <= 0) return;
		/* The saved health is authority, so a torn or edited cross-field status
		   cannot keep Ashley dead. */
		ClearShipRoute();
		// The revision is bumped so clients, which reject lower revisions, accept the new frame.
		// The costume is clamped to 0–2.
		State = new AshleyFrame { ReleaseRevision = State.ReleaseRevision, Revision = State.Revision + 1, Rescued = true, InShip = true, Costume = Mathf.Clamp(saved.Costume, 0, 2), NativeHealth = AshleyHealth.Restore(saved), Health = AshleyHealth.Display(AshleyHealth.Restore(saved)), Mode = AshleyMode.Waiting };
		// While pendingShipRestore is set, Broadcast, Send and CollisionTick do nothing.
		pendingShipRestore = true; TryRestoreShip();
	}
	static void CreateHost(Vector3 position, bool navigation = true) {
		if (hostRoot == null) {
			hostRoot = new GameObject("RE4 Ashley host navigation");
			// The agent is configured and left disabled before activation; ResumeNavigation is
			// what enables it.
			hostRoot.SetActive(false);
			hostRoot.transform.position = position;
			UnityEngine.Object.DontDestroyOnLoad(hostRoot);
			agent = hostRoot.AddComponent<UnityEngine.AI.NavMeshAgent>();
			agent.updatePosition = true;
			agent.updateRotation = false;
			agent.radius = AshleyLocomotionRules.Radius;
			agent.height = AshleyLocomotionRules.StandingHeight;
			agent.angularSpeed = 360;
			agent.acceleration = 22;
			agent.stoppingDistance = .12f;
			agent.autoTraverseOffMeshLink = false;
			agent.enabled = false;
			hostRoot.SetActive(true);
		}
		CreateCollision();
		// The agent is disabled before the transform is moved, so the written position is not
		// driven by an enabled agent. The host object itself survives scene loads.
		if (agent.enabled) agent.enabled = false;
		hostRoot.transform.position = position;
		State.Position = position;
		if (navigation) ResumeNavigation();
	}
	static void Broadcast() {
		if (!Session.Host || !Session.Connected || pendingShipRestore) return;
		RefreshShipFrame();
		// Each broadcast raises the revision, so stale frames are dropped by Accept. The next sync
		// is scheduled .12 s later in unscaled time.
		State.Revision++;
		Session.Instance.Broadcast(new Packet { Op = "ashley", Text = UiDataJson.Write(State) });
		syncAt = Time.unscaledTime + .12f;
	}
	public static void Send(ulong client) {
		if (pendingShipRestore) return;
		RefreshShipFrame();
		// This sends the current frame to one client without bumping the revision.
		Session.Instance.Deliver(client, new Packet { Op = "ashley", Text = UiDataJson.Write(State) });
	}
	public static void Accept(string json) {
		if (Session.Host) return;
		var state = UiDataJson.Read<AshleyFrame>(json, "Ashley state");
		// A frame is dropped whole if its version is not 3, if any enum or range is invalid, if it
		// is older than the current one, or if its displayed health does not match its native
		// health. Equal revisions are accepted.
		if (state.Version != 3 || !Enum.IsDefined(typeof(AshleyMode), state.Mode) || state.Costume < 0 || state.Costume > 2 || state.Revision < State.Revision || state.NativeHealth < 0 || state.NativeHealth > AshleyHealth.Initial || state.Health != AshleyHealth.Display(state.NativeHealth) || !Finite(state.ReleasePoint) || state.ReleaseRevision < 0 || !Finite(state.Position) || !float.IsFinite(state.GroundVisualOffset) || Mathf.Abs(state.GroundVisualOffset) > .5f || state.ShipPositionValid && !Finite(state.ShipLocalPosition)
			|| !Enum.IsDefined(typeof(AshleyPairStage), state.PairStage) || !Finite(state.PairAdjustment) || !double.IsFinite(state.PairStarted) || !float.IsFinite(state.PairYaw) || !Finite(state.MotionAnchor) || !float.IsFinite(state.MotionHeading) || !double.IsFinite(state.MotionStarted)) return;
		State = state;
		Received();
	}
	/// <summary>
	/// Summing the components catches NaN and infinity in one test; components whose sum overflows
	/// are also treated as non-finite.
	/// </summary>
	static bool Finite(Vector3 p) => !float.IsNaN(p.x + p.y + p.z) && !float.IsInfinity(p.x + p.y + p.z);
	public static void Tick() {
		// Losing the connection tears everything down once, while a host object or visual still
		// exists.
		if (!Session.Connected) { if (hostRoot != null || visual != null) Clear(); return; }
		if (!Session.Host) TryReleasedCargo();
		SpawnShortcut();
		if (Session.Host) {
			UpdateQuiet();
			HostTick();
			CollisionTick();
			VoiceSilenceTick();
			VoiceTick();
			// Native enemy handling is throttled to every .15 s of unscaled time.
			if (Time.unscaledTime >= nativeAt) {
				nativeAt = Time.unscaledTime + .15f;
				NativeEnemyTick();
			}
			// Player avoidance runs only while the agent drives movement and is paused otherwise.
			if (!NavMeshDriven) {
				PausePlayerAvoidance();
				return;
			}
			AvoidPlayers();
		}
	}
	public static void LateTick() {
		if (!Session.Connected) return;
		// Ground placement on the navmesh and publishing happen only on the host, while the agent
		// drives movement and no scripted state is active. Visual updates then run on every peer.
		if (Session.Host && NavMeshDriven && Active && !State.RootMotion && State.PairStage == AshleyPairStage.None && !State.Captured && !recovering && Time.time >= standUntil && State.Mode != AshleyMode.Cowering && State.Mode != AshleyMode.Hurt && State.Mode != AshleyMode.Climbing) {
			NativeGroundTick();
			Publish();
		}
		UpdateVisualGround();
		VisualTick();
	}
}
