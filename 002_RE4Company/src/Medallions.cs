/*
 * On the host, picks per-player medallion hiding spots for each landing. It samples candidate wall
 * and ceiling positions reachable from the navmesh and assigns them to players, then collects them
 * when a player's shot ray or blast reaches one. Every peer draws its own uncollected targets as
 * models, and the merchant trades collected medallions for rewards. HostTick runs candidate
 * generation as an enumerator, advanced a few attempts per Tick, and only assigns targets once
 * that run has finished. The shared candidate pool and the progress cache are reset whenever the
 * landing key in `moon` changes.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RE4Company {
    internal static class Medallions {
        /// <summary>
        /// Progress cache keyed by save file name plus player identity. The first time a player is
        /// seen, the session's progress object is adopted. After that, the cached object is written
        /// back onto the session entry, so a reconnecting player keeps their targets.
        /// </summary>
        private static readonly Dictionary<string, MedallionProgress> peers = new Dictionary<string, MedallionProgress>();
        /// <summary>
        /// Candidate positions for the current landing, both zones mixed, filled by Generate and
        /// drawn from for every player. It is cleared only when the landing key changes, so
        /// repeated generation passes add to it.
        /// </summary>
        private static readonly List<MedallionPosition> candidates = new List<MedallionPosition>();
        /// <summary>
        /// Medallion models keyed by target index, not by player. They are hidden rather than
        /// destroyed between uses, and only Clear destroys them.
        /// </summary>
        private static readonly Dictionary<int, GameObject> visuals = new Dictionary<int, GameObject>();
        /// <summary>
        /// In-progress Generate run, or null when idle. HostTick waits for it to finish before
        /// assigning targets.
        /// </summary>
        private static IEnumerator<int> generator;
        /// <summary>
        /// Landing key of the form levelID:seed:day: followed by a random GUID. The GUID makes each
        /// landing distinct even with the same seed and day. The key is reset to empty while in
        /// orbit or leaving, so the next landing gets a new one.
        /// </summary>
        private static string moon = "";
        /// <summary>
        /// Bumped on each Generate call and mixed into its seed, so a retry samples different
        /// points.
        /// </summary>
        private static int generationPass;
        /// <summary>
        /// readyAt delays generation 5 seconds after landing or a key change. retryAt waits 15
        /// seconds after a finished run before starting another.
        /// </summary>
        private static float readyAt, retryAt;

        private static string SceneKey => StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel.levelID + ":" + StartOfRound.Instance.randomMapSeed : "";
        private static bool Landed => Session.Connected && StartOfRound.Instance is StartOfRound a && !a.inShipPhase && !a.shipIsLeaving && a.shipHasLanded;

        public static void Clear() {
            generator?.Dispose(); generator = null;
            foreach (var v in visuals.Values) if (v != null) UnityEngine.Object.Destroy(v);
            visuals.Clear(); candidates.Clear(); peers.Clear(); moon = ""; generationPass = 0; readyAt = retryAt = 0;
        }

        private static Vector3 Pos(MedallionPosition m) => new Vector3(m.X, m.Y, m.Z);

        /// <summary>
        /// While not landed, hides all models and drops any running generation. readyAt is pushed 5
        /// seconds ahead on every call, so generation starts no sooner than 5 seconds after
        /// landing.
        /// </summary>
        public static void Tick() {
            if (!Landed) {
                foreach (var v in visuals.Values) if (v != null) v.SetActive(false);
                generator?.Dispose(); generator = null;
                if (StartOfRound.Instance is StartOfRound round && (round.inShipPhase || round.shipIsLeaving))
                    moon = "";
                readyAt = Time.time + 5f; return;
            }
            // Only the host generates and assigns targets; every peer, host included, draws its
            // own.
            if (Session.Host) HostTick();
            Present();
        }

        private static void HostTick() {
            string moonKey = SceneKey + ":" + MerchantStock.Day + ":";
            // The existing key is reused while its levelID:seed:day prefix still matches. For
            // example, with moon "5:123:2:abc…" and day still 2 it stays; when the day becomes 3 a
            // fresh GUID key replaces it.
            string scene = moon.StartsWith(moonKey, StringComparison.Ordinal) ? moon : moonKey + Guid.NewGuid().ToString("N");
            if (moon != scene) {
                // A new landing invalidates the candidate pool and any running generation, and
                // restarts the 5-second delay.
                moon = scene; generationPass = 0; candidates.Clear();
                generator?.Dispose(); generator = null;
                readyAt = Time.time + 5f; retryAt = 0;
            }
            foreach (var entry in Session.Instance.Players) {
                var player = Session.FindPlayer(entry.Key);
                if (player == null) continue;
                string id = (GameNetworkManager.Instance?.currentSaveFileName ?? "") + ":" + MercSaves.PlayerIdentity(player);
                if (!peers.TryGetValue(id, out var progress)) peers[id] = progress = entry.Value.Medallions;
                else entry.Value.Medallions = progress;
                // Targets rolled for an earlier landing are discarded, and target counts must be
                // rolled again.
                if (progress.Moon != scene) { progress.Moon = scene; progress.Targets.Clear(); progress.CountsRolled = false; }
                if (!progress.CountsRolled) {
                    // The seed mixes map seed, player id and the GUID-bearing key, so counts
                    // differ per player and per landing. StableHash keeps them reproducible for
                    // the same inputs.
                    var countRng = new System.Random(StartOfRound.Instance.randomMapSeed ^ StableHash(id) ^ StableHash(scene));
                    MedallionRules.RollCounts(progress, MedallionRules.InteriorExpected(StartOfRound.Instance.currentLevel.factorySizeMultiplier, RoundManager.Instance?.mapSizeMultiplier ?? 1), MedallionRules.OutdoorExpected(OutdoorBoundary().Radius), countRng.NextDouble(), countRng.NextDouble());
                    // Notifies the player's client through Reply with an empty message once new
                    // counts exist.
                    Session.Instance.Reply(entry.Key, "", 0, 0);
                }
            }
            // Starts a generation run only when some player is short of targets, both delays have
            // passed and no run is active.
            if (Session.Instance.Players.Values.Any(s => s.Medallions.Targets.Count < MedallionRules.TargetCount(s.Medallions)) && Time.time >= readyAt && Time.time >= retryAt && generator == null) generator = Generate().GetEnumerator();
            if (generator != null)
                for (int step = 0; step < 12; step++) if (!generator.MoveNext()) { generator.Dispose(); generator = null; retryAt = Time.time + 15; break; }
            // Assignment waits until the run is over, so players draw from the finished pool.
            if (generator != null) return;

            foreach (var entry in Session.Instance.Players) {
                var state = entry.Value; var progress = state.Medallions;
                var player = Session.FindPlayer(entry.Key); if (player == null || progress.Targets.Count >= MedallionRules.TargetCount(progress)) continue;
                // Seeded from map seed and player identity only, so the same player on the same
                // map draws the same sequence of picks.
                var deterministic = new System.Random(StartOfRound.Instance.randomMapSeed ^ StableHash(MercSaves.PlayerIdentity(player)));
                bool changed = false;
                while (progress.Targets.Count < MedallionRules.TargetCount(progress)) {
                    // Indoor targets are chosen first until IndoorTargetCount is met.
                    // PreferredInside records the wanted zone even if a fallback candidate from
                    // the other zone is used.
                    bool inside = progress.Targets.Count(t => t.PreferredInside) < progress.IndoorTargetCount;
                    // Candidates within 3 units of any of this player's targets are excluded,
                    // keeping a player's medallions spread out.
                    var usable = candidates.Where(c => progress.Targets.All(t => Vector3.Distance(Pos(c), Pos(t)) > 3));
                    var pool = usable.ToArray();
                    if (pool.Length == 0) break;
                    var typed = pool.Where(c => c.Inside == inside).ToArray();
                    if (typed.Length == 0) typed = pool;
                    var pitPool = typed.Where(c => c.OverPit).ToArray();
                    // Indoors, when pit candidates exist, there is an 80% chance per pick to
                    // choose from them.
                    var selected = inside && pitPool.Length > 0 && deterministic.Next(100) < 80 ? pitPool : typed;
                    var source = selected[deterministic.Next(selected.Length)];
                    // Copies into a new object, so marking a player's target Collected leaves the
                    // shared candidate untouched.
                    progress.Targets.Add(new MedallionPosition { X = source.X, Y = source.Y, Z = source.Z, NX = source.NX, NZ = source.NZ, Inside = source.Inside, OverPit = source.OverPit, PreferredInside = inside, HasViewpoint = source.HasViewpoint, VX = source.VX, VY = source.VY, VZ = source.VZ });
                    changed = true;
                }
                if (changed) Session.Instance.Reply(entry.Key, "", 0, 0);
            }
        }

        /// <summary>
        /// Hashes the string's characters with wrapping arithmetic, so the same string gives the
        /// same value on every run, unlike a runtime-dependent string hash.
        /// </summary>
        private static int StableHash(string s) { unchecked { int h = 216613626; foreach (char c in s) h = (h ^ c) * 16777619; return h; } }
        /// <summary>
        /// Accepts only fixed world geometry. It rejects rigidbodies, doors, items, enemies,
        /// players, interact triggers and anything parented under the ship.
        /// </summary>
        private static bool Static(Collider c) => c.attachedRigidbody == null && c.GetComponentInParent<DoorLock>() == null && c.GetComponentInParent<GrabbableObject>() == null && c.GetComponentInParent<EnemyAI>() == null && c.GetComponentInParent<PlayerControllerB>() == null && c.GetComponentInParent<InteractTrigger>() == null && !c.transform.IsChildOf(StartOfRound.Instance.elevatorTransform);

        private static Vector3[] OutdoorAnchors() {
            var round = StartOfRound.Instance;
            // The ship position comes first, followed by the outside point of each building
            // entrance.
            return new[] { round.elevatorTransform.position }.Concat(UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(e => e.isEntranceToBuilding).Select(e => e.entrancePoint != null ? e.entrancePoint.position : e.transform.position)).ToArray();
        }

        private static (float X, float Z, float Radius, float Center, float HalfHeight) OutdoorBoundary() =>
            MedallionRules.Boundary(OutdoorAnchors().Select(p => (p.x, p.y, p.z)).ToArray());

        private static IEnumerable<int> Generate() {
            // Mixing in the pool size and the pass counter makes each rerun sample differently.
            // The multiplication binds before the XORs.
            var rng = new System.Random(StartOfRound.Instance.randomMapSeed ^ candidates.Count ^ (++generationPass) * 7919 ^ 0x4D4544);
            var round = StartOfRound.Instance;
            var entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();

            var anchors = OutdoorAnchors();
            var boundary = MedallionRules.Boundary(anchors.Select(p => (p.x, p.y, p.z)).ToArray());
            // Enabled colliders of kill volumes that kill outright rather than just damage; indoor
            // placements aim toward these to find pits.
            var lethalKillers = UnityEngine.Object.FindObjectsOfType<KillLocalPlayer>().Where(k => !k.justDamage).SelectMany(k => k.GetComponentsInChildren<Collider>()).Where(c => c.enabled).ToArray();
            // Uses the steepest slope limit among controlled players, or 45 with none, to tell
            // walkable ground from walls.
            float maxSlope = round.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && p.thisController != null).Select(p => p.thisController.slopeLimit).DefaultIfEmpty(45f).Max();
            // The indoor zone is generated first, then the outdoor zone.
            bool[] zones = { true, false };
            for (int zone = 0; zone < zones.Length; zone++) {
                bool inside = zones[zone];
                string type = inside ? "AINode" : "OutsideAINode";
                var starts = GameObject.FindGameObjectsWithTag(type).Select(g => g.transform.position).ToArray();
                if (inside) starts = starts.Concat(UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>().Select(s => s.transform.position)).ToArray();
                else {
                    // When there are fewer than 8 outside AI nodes, navmesh vertices are added.
                    // They are thinned to about 256: with 1000 vertices the stride is 3, keeping
                    // 334 points.
                    bool broadRoute = starts.Length < 8;
                    // Adds 12 random points per anchor, 3 to 18 units away horizontally.
                    var outdoorSeeds = anchors.SelectMany(p => Enumerable.Range(0, 12).Select(_ => {
                        float theta = (float)rng.NextDouble() * Mathf.PI * 2, distance = 3 + (float)rng.NextDouble() * 15;
                        return p + new Vector3(Mathf.Sin(theta) * distance, 0, Mathf.Cos(theta) * distance);
                    }));
                    if (broadRoute) {
                        var vertices = NavMesh.CalculateTriangulation().vertices;
                        int stride = Math.Max(1, vertices.Length / 256);
                        starts = starts.Concat(vertices.Where((point, index) => index % stride == 0)).ToArray();
                    }
                    starts = starts.Concat(outdoorSeeds).Where(p => MedallionRules.Inside(boundary, p.x, p.y, p.z)).ToArray();
                }
                if (starts.Length == 0) continue;
                // Connectivity anchors are the interior side of entrances indoors, falling back to
                // the first start point, and the ship plus the entrances outdoors.
                Vector3[] anchor = inside ? entrances.Where(e => !e.isEntranceToBuilding).Select(e => e.entrancePoint != null ? e.entrancePoint.position : e.transform.position).DefaultIfEmpty(starts[0]).ToArray() : anchors.ToArray();
                var connected = new List<Vector3>();
                foreach (var p in anchor) if (NavMesh.SamplePosition(p, out var hit, 5, NavMesh.AllAreas)) connected.Add(hit.position);
                // When no anchor snaps to the navmesh, the first start point within 2 units is
                // used, so the reachability check still has a reference.
                if (connected.Count == 0 && NavMesh.SamplePosition(starts[0], out var seedHit, 2, NavMesh.AllAreas)) connected.Add(seedHit.position);
                var path = new NavMeshPath();
                int maxTargets = Session.Instance.Players.Values.Select(s => inside ? s.Medallions.IndoorTargetCount : s.Medallions.OutdoorTargetCount).DefaultIfEmpty(1).Max();
                // For example, a largest indoor count of 5 gives want 24 (the minimum) and limit
                // 480. A count of 30 gives want 60 and limit 1200.
                int want = (int)Math.Min(4096, Math.Max(24, maxTargets * 2)), limit = (int)Math.Min(20000, Math.Max(400, want * 20));
                for (int step = 0; step < limit; step++) {
                    // Yields before every attempt, so HostTick's 12-step budget means 12 attempts.
                    yield return step;
                    // Stops once the zone has want candidates, counting earlier passes. Indoors it
                    // also needs 6 pit candidates, unless more than 220 attempts have passed.
                    if (candidates.Count(c => c.Inside == inside) >= want && (!inside || candidates.Count(c => c.Inside && c.OverPit) >= 6 || step > 220)) break;
                    var origin = starts[rng.Next(starts.Length)];
                    Vector3 node;
                    // Nodes that snap to the navmesh must have a complete path from some anchor,
                    // so only reachable spots are used. Otherwise the origin is grounded with
                    // PickupGrounding.TryFloor, or the attempt is skipped.
                    if (NavMesh.SamplePosition(origin, out var sample, 2, NavMesh.AllAreas)) { node = sample.position; if (connected.Count > 0 && !connected.Any(start => NavMesh.CalculatePath(start, node, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete)) continue; }
                    else if (!PickupGrounding.TryFloor(origin, out node)) continue;
                    var eye = node + Vector3.up * 1.5f;
                    // Requires standing room: a 0.22-radius capsule from 0.3 to 1.6 above the node
                    // must be free.
                    if (Physics.CheckCapsule(node + Vector3.up * 0.3f, node + Vector3.up * 1.6f, 0.22f, Controller.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                    float a = (float)(rng.NextDouble() * Math.PI * 2);
                    var fallback = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                    // Indoors, on two of every three attempts, the direction points at the nearest
                    // lethal volume if its centre is between 1 and 15 units away horizontally.
                    if (inside && lethalKillers.Length > 0 && step % 3 != 0) {
                        var killer = lethalKillers.OrderBy(d => new Vector2(d.bounds.center.x - node.x, d.bounds.center.z - node.z).sqrMagnitude).First().bounds.center - node;
                        killer.y = 0;
                        if (killer.sqrMagnitude is < 225 and > 1) fallback = killer.normalized;
                    }
                    var top = node + fallback * (2 + (float)rng.NextDouble() * 6) + Vector3.up * (2.8f + (float)rng.NextDouble() * 2);
                    // Even attempts look for a ceiling up to 6 units above a point 2–8 units out
                    // and 2.8–4.8 up. Odd attempts look for a wall up to 12 units along the
                    // direction from 3–5 units above the node.
                    bool struck = (step & 1) == 0 ? Physics.Raycast(top, Vector3.up, out var surfaceHit, 6, Controller.WorldMask, QueryTriggerInteraction.Ignore)
                        : Physics.Raycast(node + Vector3.up * (3 + (float)rng.NextDouble() * 2), fallback, out surfaceHit, 12, Controller.WorldMask, QueryTriggerInteraction.Ignore);
                    // Surfaces a player could stand on are rejected, leaving walls, ceilings and
                    // overhangs.
                    if (!struck || !Static(surfaceHit.collider) || MedallionRules.Standable(surfaceHit.normal.y, maxSlope)) continue;
                    var rim = surfaceHit.normal; rim.y = 0;
                    // A near-flat ceiling has no horizontal normal, so the model instead faces
                    // back toward the viewer's eye.
                    if (rim.sqrMagnitude < 0.05f) { rim = eye - surfaceHit.point; rim.y = 0; }
                    if (rim.sqrMagnitude < 0.01f) continue;
                    rim.Normalize();
                    // The lowering by 1.22672 matches the model's local offset in Present, so the
                    // visible model sits at the contact point.
                    Vector3 contact = surfaceHit.point + surfaceHit.normal * 0.04f, target = contact - Vector3.up * 1.22672f;
                    // Rejects targets under 0.9 above the node or over 18 from the eye. Also
                    // rejects targets whose thin box overlaps world geometry, that are blocked
                    // from the contact point, or that are hidden from the eye.
                    if (target.y - node.y < 0.9f || Vector3.Distance(eye, target) > 18 ||
                        Physics.CheckBox(target, new Vector3(0.14f, 0.14f, 0.015f), Quaternion.LookRotation(rim, Vector3.up), Controller.WorldMask, QueryTriggerInteraction.Ignore) ||
                        Physics.Linecast(contact, target, Controller.WorldMask, QueryTriggerInteraction.Ignore) ||
                        Occluded(eye, target)) continue;
                    if (!inside && !MedallionRules.Inside(boundary, target.x, target.y, target.z)) continue;
                    // Spacing of 3 units is enforced against candidates of both zones.
                    if (candidates.Any(c => Vector3.Distance(target, Pos(c)) < 3)) continue;
                    if (round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(target)) continue;
                    // The node is stored as a viewpoint, and pit status is computed only indoors.
                    bool overPit = inside && LethalBelow(target);
                    candidates.Add(new MedallionPosition {
                        X = target.x, Y = target.y, Z = target.z, NX = rim.x, NZ = rim.z, Inside = inside, OverPit = overPit,
                        HasViewpoint = true, VX = node.x, VY = node.y, VZ = node.z
                    });
                }
            }
        }

        private static bool LethalBelow(Vector3 target) {
            // Casts down 60 units through every layer, including triggers, nearest first. It
            // returns true only if a killing volume comes before the first solid world-layer
            // collider.
            foreach (var hit in Physics.RaycastAll(target, Vector3.down, 60, -1, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)) {
                var kill = hit.collider.GetComponentInParent<KillLocalPlayer>();
                if (kill != null && !kill.justDamage) return true;
                if (!hit.collider.isTrigger && (1 << hit.collider.gameObject.layer & Controller.WorldMask) != 0) return false;
            }
            return false;
        }

        private static bool Occluded(Vector3 from, Vector3 to) {
            var delta = to - from;
            float distance = delta.magnitude;
            if (distance < 0.02f) return false;
            // Stops 0.025 short of the end so the target's own surface does not count. Players and
            // triggers are ignored, but living enemies block.
            foreach (var hit in Physics.RaycastAll(from, delta / distance, Math.Max(0, distance - 0.025f), -1, QueryTriggerInteraction.Collide)) {
                var c = hit.collider;
                if (c.GetComponentInParent<PlayerControllerB>() != null) continue;
                if (c.GetComponentInParent<EnemyAI>() is EnemyAI enemy && !enemy.isEnemyDead) return true;
                if (c.isTrigger || (1 << c.gameObject.layer & Controller.WorldMask) == 0) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches only the levelID:seed part of the key, not the day or GUID.
        /// </summary>
        private static bool Current(MedallionProgress p) => Landed && p.Moon.StartsWith(SceneKey + ":", StringComparison.Ordinal);

        /// <summary>
        /// Intersects the ray with each uncollected target's vertical plane. A hit must land within
        /// 0.19 of the centre and be unobstructed, and limit shrinks to keep the nearest. Example:
        /// origin (0,1,0), direction (0,0,1), target (0,1,5) with normal (0,0,-1) gives facing −1,
        /// distance 5, and a hit exactly at the target. Returns −1 with point at the ray's end when
        /// nothing is hit.
        /// </summary>
        private static int Trace(MedallionProgress p, Vector3 origin, Vector3 direction, float range, out Vector3 point) {
            point = origin + direction * range;
            if (!Current(p) || direction.sqrMagnitude < 0.01f) return -1;
            direction.Normalize();
            float limit = range;
            int found = -1;
            for (int i = 0; i < p.Targets.Count; i++) {
                var t = p.Targets[i]; if (t.Collected) continue;
                var n = new Vector3(t.NX, 0, t.NZ);
                float facing = Vector3.Dot(n, direction);
                if (Mathf.Abs(facing) < 0.001f) continue;
                float distance = Vector3.Dot(Pos(t) - origin, n) / facing;
                if (distance < 0 || distance >= limit) continue;
                var hit = origin + direction * distance;
                if (Vector3.Distance(hit, Pos(t)) > 0.19f || Occluded(origin, hit)) continue;
                limit = distance; point = hit; found = i;
            }
            return found;
        }

        /// <summary>
        /// Host-side collection for a client's shot: plays a sound and reports the new total when a
        /// target is collected.
        /// </summary>
        public static bool Ray(ulong client, Vector3 origin, Vector3 direction, float range) {
            if (!Session.Host || !Session.Instance.Players.TryGetValue(client, out var s)) return false;
            int found = Trace(s.Medallions, origin, direction, range, out _);
            if (found < 0 || !MedallionRules.Collect(s, found)) return false;
            Session.Instance.Deliver(client, new Packet { Op = "uisound", Index = 1 });
            Session.Instance.Reply(client, "Blue medallions: " + s.Medallions.Count, 0, 0);
            return true;
        }

        /// <summary>
        /// Client-side aim point: returns the medallion hit when it is nearer than fallback, else
        /// fallback.
        /// </summary>
        public static Vector3 Aim(Vector3 origin, Vector3 direction, float range, Vector3 fallback) {
            var loadout = Controller.Instance?.State;
            return loadout != null && Trace(loadout.Medallions, origin, direction, range, out var point) >= 0 && Vector3.Distance(origin, point) < Vector3.Distance(origin, fallback) ? point : fallback;
        }

        public static void Blast(ulong client, Vector3 center, float radius) {
            if (!Session.Host || !Session.Instance.Players.TryGetValue(client, out var s) || !Current(s.Medallions)) return;
            bool changed = false;
            // Collects every uncollected target within radius that has a clear line from the
            // centre.
            for (int i = 0; i < s.Medallions.Targets.Count; i++) if (!s.Medallions.Targets[i].Collected && Vector3.Distance(center, Pos(s.Medallions.Targets[i])) <= radius && !Occluded(center, Pos(s.Medallions.Targets[i]))) changed |= MedallionRules.Collect(s, i);
            // Sends one sound and one total however many targets were collected.
            if (changed) { Session.Instance.Deliver(client, new Packet { Op = "uisound", Index = 1 }); Session.Instance.Reply(client, "Blue medallions: " + s.Medallions.Count, 0, 0); }
        }

        private static void Present() {
            var state = Controller.Instance?.State;
            bool valid = state != null && Current(state.Medallions) && Controller.Player is PlayerControllerB p && !p.isPlayerDead;
            // Covers the highest existing model index too: with models 0–7 and 5 targets, count is
            // 8 and models 5–7 get hidden.
            int count = Math.Max(valid ? state.Medallions.Targets.Count : 0, visuals.Count == 0 ? 0 : visuals.Keys.Max() + 1);
            for (int i = 0; i < count; i++) {
                var target = valid && i < state.Medallions.Targets.Count ? state.Medallions.Targets[i] : null;
                if (target == null || target.Collected) {
                    if (visuals.TryGetValue(i, out var old) && old != null) old.SetActive(false);
                    continue;
                }
                if (!visuals.TryGetValue(i, out var visual) || visual == null) {
                    // Kept across scene loads and reused by index instead of being rebuilt.
                    visual = new GameObject("Personal RE4 medallion"); UnityEngine.Object.DontDestroyOnLoad(visual);
                    var model = Assets.Model("blue_medallion");
                    visual.AddComponent<PersonalMedallionMaterial>().Apply(model);
                    model.transform.SetParent(visual.transform, false);
                    model.transform.localScale = Vector3.one * 1.36003530f;
                    model.transform.localPosition = Vector3.up * 1.22672f;
                    visuals[i] = visual;
                }
                visual.SetActive(true);
                visual.transform.position = Pos(target);
                visual.transform.rotation = Quaternion.LookRotation(new Vector3(target.NX, 0, target.NZ), Vector3.up);
            }
        }

        internal static IEnumerable<Renderer> ThermalRenderers() => visuals.Values.Where(v => v != null && v.activeInHierarchy).SelectMany(v => v.GetComponentsInChildren<Renderer>());

        public static void Merchant(ulong client, Loadout state) {
            // With fewer medallions than Cost, sends an empty reward packet.
            if (state.Medallions.Count < MedallionRules.Cost) { Session.Instance.Deliver(client, new Packet { Op = "medallionreward", Text = "" }); return; }
            var outcomes = new List<string>();
            while (state.Medallions.Count >= MedallionRules.Cost) {
                string result = MedallionRules.Roll(state, UnityEngine.Random.Range(0, int.MaxValue), UnityEngine.Random.Range(0, int.MaxValue), GameplaySettings.Current.NonRE4Content);
                // When nothing is left to award, the count is reduced to its remainder modulo Cost
                // and rolling stops.
                if (result == "No available reward") { state.Medallions.Count %= MedallionRules.Cost; outcomes.Add(result); break; }
                outcomes.Add(result);
            }
            Session.Instance.Reply(client, "", 0, 0);
            const int ListLimit = 3;
            // Lists at most three outcomes: with 5 outcomes it shows three and "+2 more rewards".
            Session.Instance.Deliver(client, new Packet { Op = "medallionreward", Text = string.Join("\n", outcomes.Take(ListLimit)) + (outcomes.Count > ListLimit ? "\n+" + (outcomes.Count - ListLimit) + " more rewards" : "") });
        }
    }
}
