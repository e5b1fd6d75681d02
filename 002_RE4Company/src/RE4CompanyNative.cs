/*
 * Holds host-side rule helpers and the in-scene systems built on them. Box colliders with a
 * negative world scale get a positive local scale and center, plus a mirrored mesh copy, once
 * their world corners are shown to match; the changes can be undone later. Harmony hooks on enemy
 * hits and kills, a polling Tick and a destroy watcher all feed NativeEnemyDrops, which tracks
 * each enemy and makes at most one reward roll per enemy for Director to spawn. NativeFlinch lets
 * the host claim a stagger and broadcast its absolute end time; each receiver turns it into a
 * local stun.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company
{
    /// <summary>
    /// Lookup table of alternative skeleton bone names, grouped under numeric ids.
    /// </summary>
    internal static class NativeBoneNames
    {
        /// <summary>
        /// Each id lists several candidate transform names, so one id can match rigs whose bones
        /// use different naming schemes.
        /// </summary>
        internal static readonly (int Id, string[] Names)[] All = new[]
        {
            (0, new[] { "spine", "Hips", "hips" }), (1, new[] { "spine.001", "Spine" }),
            (2, new[] { "spine.003", "spine.002", "Chest", "Spine2" }), (3, new[] { "spine.003.001", "neck", "Neck" }),
            (4, new[] { "spine.004", "head", "Head" }), (7, new[] { "arm.R_upper", "arm.R", "UpperArm_R", "RightArm" }),
            (8, new[] { "arm.R_lower", "forearm.R", "LowerArm_R", "RightForeArm" }), (10, new[] { "hand.R", "Hand_R", "RightHand" }),
            (13, new[] { "arm.L_upper", "arm.L", "UpperArm_L", "LeftArm" }), (14, new[] { "arm.L_lower", "forearm.L", "LowerArm_L", "LeftForeArm" }),
            (16, new[] { "hand.L", "Hand_L", "LeftHand" }), (18, new[] { "thigh.R", "UpperLeg_R", "RightUpLeg" }),
            (19, new[] { "shin.R", "LowerLeg_R", "RightLeg" }), (20, new[] { "foot.R", "Foot_R", "RightFoot" }),
            (22, new[] { "thigh.L", "UpperLeg_L", "LeftUpLeg" }), (23, new[] { "shin.L", "LowerLeg_L", "LeftLeg" }),
            (24, new[] { "foot.L", "Foot_L", "LeftFoot" }),
        };
    }

    /// <summary>
    /// Pure predicates with no Unity state, so they can be tested on plain values.
    /// </summary>
    public static class NativeCarryRules
    {
        /// <summary>
        /// An unvalidated grab expires after 8 seconds of age. A validated one gets its declared
        /// duration plus 8; a negative or non-finite duration counts as 0. Example: validated with
        /// duration 5 expires once age passes 13; validated with NaN expires at 8.
        /// </summary>
        public static bool GrabExpired(float age, float declaredDuration, bool validated) =>
            age > (validated ? Math.Max(0, float.IsFinite(declaredDuration) ? declaredDuration : 0) + 8 : 8);

        /// <summary>
        /// All three ownership conditions must hold, and any one of the three holding states is
        /// enough.
        /// </summary>
        public static bool Carried(bool spawned, bool usedUp, bool belongsToPlayer, bool held, bool pocketed, bool heldOnServer) =>
            spawned && !usedUp && belongsToPlayer && (held || pocketed || heldOnServer);
    }

    internal static class NativeColliderRepair
    {
        /// <summary>
        /// Restore records for every collider changed this scene, so Clear can undo them.
        /// </summary>
        static readonly List<Repair> repaired = new List<Repair>();
        /// <summary>
        /// Snapshot of one collider before and after repair. The Fixed values are what the repair
        /// wrote, so later edits by other code can be detected.
        /// </summary>
        sealed class Repair
        {
            public BoxCollider Box;
            public Vector3 Scale;
            public Vector3 Center;
            public Vector3 Size;
            public Vector3 FixedScale;
            public Vector3 FixedCenter;
            public MeshFilter Filter;
            public Mesh Original;
            public Mesh Copy;
        }

        /// <summary>
        /// Builds a slash-joined path from the root down to t, e.g. "Ship/Rail/Box", which
        /// ColliderMirrorRules.AllowedPath filters on.
        /// </summary>
        static string Path(Transform t)
        {
            string p = t.name;
            while (t.parent != null)
            {
                t = t.parent;
                p = t.name + "/" + p;
            }
            return p;
        }

        /// <summary>
        /// Entries whose collider has been destroyed are purged first, along with their mesh
        /// copies. The scan then includes inactive objects and skips colliders outside allowed
        /// paths, colliders already positively scaled, and colliders already repaired.
        /// </summary>
        public static void SceneReady()
        {
            if (!Plugin.Active) return;
            foreach (Repair r in repaired.Where(r => r.Box == null).ToArray())
            {
                if (r.Copy != null) UnityEngine.Object.Destroy(r.Copy);
                repaired.Remove(r);
            }
            int repairedTotal = 0, unsupported = 0;
            foreach (BoxCollider box in UnityEngine.Object.FindObjectsOfType<BoxCollider>(true))
            {
                if (box == null || !ColliderMirrorRules.AllowedPath(Path(box.transform)) || ColliderMirrorRules.Positive(box.transform.lossyScale) ||
                    repaired.Any(r => r.Box == box)) continue;
                if (TryRepair(box)) repairedTotal++; else unsupported++;
            }
            if (repairedTotal > 0 || unsupported > 0) Plugin.Log("Native static ship collider audit: repaired " + repairedTotal +
                ", left " + unsupported + " unsupported shapes unchanged; warnings are not filtered.");
        }

        /// <summary>
        /// Returns a new mesh mirrored by flip, leaving the shared original untouched. If any step
        /// throws, the copy is destroyed before the exception is rethrown.
        /// </summary>
        static Mesh Mirror(Mesh original, Vector3 flip)
        {
            Mesh copy = UnityEngine.Object.Instantiate(original);
            copy.name = original.name + " (RE4 static mirror compensation)";
            try
            {
                copy.vertices = copy.vertices.Select(p => ColliderMirrorRules.Multiply(p, flip)).ToArray();
                copy.normals = copy.normals.Select(n => ColliderMirrorRules.Multiply(n, flip)).ToArray();
                // handedness is the product of the flip signs: with an odd number of mirrored axes
                // it is negative, so the tangent w and the triangle winding must both be reversed.
                float handedness = flip.x * flip.y * flip.z;
                copy.tangents = copy.tangents.Select(t => new Vector4(t.x * flip.x, t.y * flip.y, t.z * flip.z, t.w * handedness)).ToArray();
                for (int i = 0; i < copy.subMeshCount; i++)
                {
                    int[] indices = copy.GetIndices(i);
                    // Swapping the last two indices reverses winding. For example, flip (-1,1,1)
                    // turns triangle (0,1,2) into (0,2,1), keeping faces pointed outward after the
                    // mirror.
                    if (handedness < 0) for (int j = 0; j < indices.Length; j += 3) (indices[j + 1], indices[j + 2]) = (indices[j + 2], indices[j + 1]);
                    copy.SetIndices(indices, MeshTopology.Triangles, i, false);
                }
                copy.RecalculateBounds();
                return copy;
            }
            catch
            {
                UnityEngine.Object.Destroy(copy);
                throw;
            }
        }

        /// <summary>
        /// Changes the collider only when that is provably reversible. It declines if the transform
        /// has children (rescaling would move them), if values are non-finite, if size is not
        /// positive, if components other than transform, one box collider, mesh filter and renderer
        /// are present, if the renderer is static-batched or has no mesh, or if the mesh is
        /// unreadable, has blend shapes or any non-triangle topology.
        /// </summary>
        static bool TryRepair(BoxCollider box)
        {
            Transform t = box.transform;
            if (t.childCount != 0 || !ColliderMirrorRules.Finite(t.lossyScale) || !ColliderMirrorRules.Finite(t.localScale) ||
                !ColliderMirrorRules.Positive(box.size) || !ColliderMirrorRules.Finite(box.center)) return false;
            var components = box.GetComponents<Component>();
            if (components.Any(c => !(c is Transform) && !(c is BoxCollider) && !(c is MeshFilter) && !(c is MeshRenderer)) || box.GetComponents<BoxCollider>().Length != 1) return false;
            MeshFilter filter = box.GetComponent<MeshFilter>();
            MeshRenderer renderer = box.GetComponent<MeshRenderer>();
            Mesh original = filter?.sharedMesh;
            if (renderer != null && (renderer.isPartOfStaticBatch || original == null)) return false;
            if (original != null && (!original.isReadable || original.blendShapeCount > 0 || Enumerable.Range(0, original.subMeshCount).Any(i => original.GetTopology(i) != MeshTopology.Triangles))) return false;
            Vector3 flip = ColliderMirrorRules.Flip(t.lossyScale);
            // World-space corners captured before the change are the reference for checking that
            // the collider still occupies the same volume.
            Vector3[] corners = ColliderMirrorRules.Corners(t, box.center, box.size);
            Repair restoreData = new Repair { Box = box, Scale = t.localScale, Center = box.center, Size = box.size, Filter = filter, Original = original };
            bool wasEnabled = box.enabled;
            try
            {
                if (original != null) restoreData.Copy = Mirror(original, flip);
                // The collider stays disabled while scale and center are rewritten; finally puts
                // back its earlier enabled state on every path.
                box.enabled = false;
                t.localScale = restoreData.FixedScale = ColliderMirrorRules.Multiply(restoreData.Scale, flip);
                box.center = restoreData.FixedCenter = ColliderMirrorRules.Multiply(restoreData.Center, flip);
                // If the new world scale is not positive everywhere, or the corners moved,
                // everything is rolled back and the collider counts as unsupported.
                if (!ColliderMirrorRules.Positive(t.lossyScale) || !ColliderMirrorRules.SameCorners(corners, ColliderMirrorRules.Corners(t, box.center, box.size)))
                {
                    Restore(restoreData);
                    return false;
                }
                // The mirrored mesh is only swapped in after verification, so a declined repair
                // never shows the copy.
                if (filter != null && restoreData.Copy != null) filter.sharedMesh = restoreData.Copy;
                repaired.Add(restoreData);
                return true;
            }
            catch (Exception e)
            {
                Restore(restoreData);
                Plugin.Log("Static collider repair declined: " + Path(t) + "; " + e.Message);
                return false;
            }
            finally { box.enabled = wasEnabled; }
        }

        /// <summary>
        /// Puts scale, center and size back and re-points the filter at the original mesh, but only
        /// if the filter still holds the copy. The copy is then destroyed.
        /// </summary>
        static void Restore(Repair r)
        {
            if (r.Box != null)
            {
                r.Box.transform.localScale = r.Scale;
                r.Box.center = r.Center;
                r.Box.size = r.Size;
            }
            if (r.Filter != null && r.Filter.sharedMesh == r.Copy) r.Filter.sharedMesh = r.Original;
            if (r.Copy != null) UnityEngine.Object.Destroy(r.Copy);
        }

        /// <summary>
        /// A collider whose scale or center no longer equals what the repair wrote has been changed
        /// elsewhere, so its transform is left alone. Its copy is destroyed only if the filter no
        /// longer uses it. Every other entry, including ones with destroyed colliders, is fully
        /// restored.
        /// </summary>
        public static void Clear()
        {
            foreach (Repair r in repaired)
            {
                if (r.Box != null && (r.Box.transform.localScale != r.FixedScale || r.Box.center != r.FixedCenter))
                {
                    if (r.Filter != null && r.Filter.sharedMesh == r.Copy || r.Copy == null) continue;
                    UnityEngine.Object.Destroy(r.Copy);
                    continue;
                }
                Restore(r);
            }
            repaired.Clear();
        }
    }

    public static class NativeDropRules
    {
        public const int SprayPrice = 5000;
        /// <summary>
        /// Chance that a kill drops nothing: 75% at power 1 or below, 50% below 3, 25% from 3
        /// upward.
        /// </summary>
        public static double NothingChance(float power) => power <= 1 ? .75 : power < 3 ? .5 : .25;
        /// <summary>
        /// Returns "" for invalid power or an empty roll; otherwise picks from the tier list by
        /// rewardIndex, cast to uint so negative indices wrap instead of going out of range.
        /// </summary>
        public static string Reward(float power, double emptyRoll, int rewardIndex)
        {
            if (!float.IsFinite(power) || power < 0 || emptyRoll < NothingChance(power)) return "";
            string[] values = power <= 1 ? new[] { "Black bass", "Black bass (L)", "Chicken egg", "Brown chicken egg", "500 pesetas" } :
                power < 3 ? new[] { "Ammo", "1000 pesetas", "Gem", "Red herb", "Yellow herb", "Hand grenade", "Incendiary grenade", "Flash grenade" } :
                new[] { "Ammo", "2000 pesetas", "High gem", "Yellow herb", "Hand grenade", "Incendiary grenade", "Flash grenade", "Gold chicken egg" };
            uint index = (uint)rewardIndex;
            string r = values[index % (uint)values.Length];
            // Halves the gold egg's odds in the top tier. With 8 entries, index 7 gives 7/8 = 0,
            // which is even, so the pick is replaced by values[7/16 % 7] = "Ammo"; index 15 gives
            // 15/8 = 1, which is odd, so the egg stays. The % (Length - 1) keeps the egg out of
            // the replacement.
            if (r == "Gold chicken egg" && (index / (uint)values.Length & 1) == 0) r = values[index / (uint)(values.Length * 2) % (uint)(values.Length - 1)];
            return r;
        }
        /// <summary>
        /// Two residues of twelve yield an egg, about a 1 in 6 chance.
        /// </summary>
        public static string FacilityFood(int roll) => (uint)roll % 12 < 2 ? "Gold chicken egg" : "";
        public static bool SprayAvailable(int lastDay, int day) => day >= 0 && lastDay != day;
    }

    internal static class NativeEnemyDrops
    {
        /// <summary>
        /// Per-enemy tracking keyed by instance id. Seen.Claimed guarantees a single reward roll
        /// even though several paths report the same death.
        /// </summary>
        static readonly Dictionary<int, Seen> seen = new Dictionary<int, Seen>();
        /// <summary>
        /// Unscaled time before which Tick does nothing more.
        /// </summary>
        static float at;
        /// <summary>
        /// ulong.MaxValue in Killer means no hitter has been recorded yet.
        /// </summary>
        sealed class Seen { public EnemyAI Enemy; public bool Claimed; public ulong Killer = ulong.MaxValue; }
        /// <summary>
        /// Drops are only handled by a connected host while the ship is landed and not leaving.
        /// </summary>
        static bool Context => Session.Host && Session.Connected && StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded &&
            !StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.shipIsLeaving;
        static bool Supported(EnemyAI enemy) => enemy != null && enemy.enemyType != null && enemy.GetType().FullName != "RE4Ganados.GanadoEnemy";

        public static void Hit(EnemyAI enemy, PlayerControllerB player)
        {
            if (!Context || !Supported(enemy)) return;
            Seen s = Track(enemy);
            if (player != null) s.Killer = player.actualClientId;
        }

        /// <summary>
        /// A new entry is made when the id is unknown or now belongs to a different object. A
        /// NativeDeathWatch is attached with the current HP, so deaths seen only through
        /// destruction are still caught.
        /// </summary>
        static Seen Track(EnemyAI e)
        {
            int key = e.GetInstanceID();
            if (!seen.TryGetValue(key, out Seen s) || s.Enemy != e)
            {
                seen[key] = s = new Seen { Enemy = e };
                NativeDeathWatch w = e.GetComponent<NativeDeathWatch>() ?? e.gameObject.AddComponent<NativeDeathWatch>();
                w.Enemy = e;
                w.InitialHp = e.enemyHP;
            }
            return s;
        }

        /// <summary>
        /// confirmed skips the isEnemyDead check for the destroy watcher. The reward goes to the
        /// last hitter if alive, otherwise to the nearest living controlled player by squared
        /// distance.
        /// </summary>
        public static void Death(EnemyAI enemy, bool confirmed = false)
        {
            if (!Context || !Supported(enemy)) return;
            Seen s = Track(enemy);
            if (s.Claimed || !confirmed && !enemy.isEnemyDead) return;
            s.Claimed = true;
            PlayerControllerB p = Session.FindPlayer(s.Killer);
            p = p != null && !p.isPlayerDead ? p : StartOfRound.Instance.allPlayerScripts.Where(candidate => candidate != null && candidate.isPlayerControlled && !candidate.isPlayerDead)
                .OrderBy(candidate => (candidate.transform.position - enemy.transform.position).sqrMagnitude).FirstOrDefault();
            Loadout inventory = p != null && Session.Instance.Players.TryGetValue(p.actualClientId, out Loadout mine) ? mine : null;
            string kind = NativeDropRules.Reward(enemy.enemyType.PowerLevel, UnityEngine.Random.value, UnityEngine.Random.Range(0, int.MaxValue));
            int count = 1;
            if (kind.Length == 0) return;
            // "1000 pesetas" becomes kind "Pesetas" with count 1000.
            if (kind.EndsWith(" pesetas")) { count = int.Parse(kind.Split(' ')[0]); kind = "Pesetas"; }
            else if (kind == "Gem" || kind == "High gem")
            {
                // "High gem" narrows the loose gems to those worth at least 10000; a plain "Gem"
                // may be any loose gem.
                GemDefinition[] valid = GemRules.Loose.Where(g => kind != "High gem" || g.Value >= 10000).ToArray();
                kind = valid[UnityEngine.Random.Range(0, valid.Length)].Kind;
            }
            else if (kind == "Ammo")
            {
                // Candidate ammo comes from owned, limited weapons other than rocket users, with
                // handgun ammo as the fallback. The type whose inventory count is lowest relative
                // to its stack limit is chosen, and near-ties within .0001 are broken at random.
                string[] ammo = WeaponSpec.All.Select((w, i) => (w, i)).Where(x => inventory != null && inventory.Owns(x.i) && !inventory.Unlimited(x.i) && x.w.Ammo != "Rockets").Select(x => x.w.Ammo).Distinct().ToArray();
                if (ammo.Length == 0) ammo = new[] { "Handgun ammo" };
                int[] counts = p != null ? EnemySupport.Inventory(p.actualClientId) : null;
                double ratio(string name) { int i = EnemySupport.AmmoId(name); return i < 0 || counts == null ? 0 : (double)counts[256 + i] / new CaseItem(name, 1).StackLimit; }
                double lowest = ammo.Min(ratio);
                string[] lowestAmmo = ammo.Where(a => Math.Abs(ratio(a) - lowest) < .0001).ToArray();
                kind = lowestAmmo[UnityEngine.Random.Range(0, lowestAmmo.Length)];
                count = kind == "Handgun ammo" ? 10 : kind == "Shotgun shells" ? 5 : kind == "Rifle ammo" ? 5 : kind == "TMP ammo" ? 25 : kind == "Arrows" ? 10 : 2;
            }
            Director.Instance.AddExactLoot(kind, count, enemy.transform.position);
        }

        /// <summary>
        /// Disconnecting wipes all state. Otherwise the scan runs at most every .15 s. Enemies
        /// already dead when first seen are never tracked, so they never drop anything; entries for
        /// destroyed enemies are pruned.
        /// </summary>
        public static void Tick()
        {
            if (!Session.Connected) { Clear(); return; }
            if (!Context || Time.unscaledTime < at) return;
            at = Time.unscaledTime + .15f;
            var enemies = RoundManager.Instance?.SpawnedEnemies;
            if (enemies != null) for (int i = 0; i < enemies.Count; i++)
            {
                EnemyAI e = enemies[i];
                if (!Supported(e)) continue;
                if (!seen.ContainsKey(e.GetInstanceID()))
                {
                    if (e.isEnemyDead) continue;
                    Track(e);
                }
                if (e.isEnemyDead) Death(e);
            }
            foreach (int key in seen.Where(p => p.Value.Enemy == null).Select(p => p.Key).ToArray()) seen.Remove(key);
        }

        public static void Clear()
        {
            seen.Clear();
            at = 0;
        }
    }

    internal sealed class NativeDeathWatch : MonoBehaviour
    {
        public EnemyAI Enemy;
        public int InitialHp;
        /// <summary>
        /// Runs when the enemy object is destroyed. A kill counts if the enemy is flagged dead or
        /// its HP fell from a positive start to zero or below.
        /// </summary>
        void OnDestroy() { if (Enemy != null && (Enemy.isEnemyDead || InitialHp > 0 && Enemy.enemyHP <= 0)) NativeEnemyDrops.Death(Enemy, true); }
    }

    [HarmonyPatch(typeof(EnemyAI), "HitEnemy")]
    internal static class NativeDropHit
    {
        /// <summary>
        /// Runs before HitEnemy, so the hitter is recorded before any kill the hit causes reaches
        /// Death.
        /// </summary>
        [HarmonyPrefix]
        static void Before(EnemyAI __instance, PlayerControllerB playerWhoHit) => NativeEnemyDrops.Hit(__instance, playerWhoHit);
    }

    [HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
    internal static class NativeDropDeath
    {
        [HarmonyPostfix]
        static void After(EnemyAI __instance) => NativeEnemyDrops.Death(__instance);
    }

    [HarmonyPatch(typeof(EnemyAI), "KillEnemyOnOwnerClient")]
    internal static class NativeDropOwnerDeath
    {
        [HarmonyPostfix]
        static void After(EnemyAI __instance) { if (__instance != null) NativeEnemyDrops.Death(__instance); }
    }

    public static class NativeFlinch
    {
        /// <summary>
        /// The gate decides whether a new flinch may start on an enemy, given the current time,
        /// duration and interval.
        /// </summary>
        static readonly NativeFlinchGate gate = new NativeFlinchGate();
        /// <summary>
        /// Highest packet serial applied per enemy network id; older or repeated packets are
        /// ignored.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<ulong, int> received = new System.Collections.Generic.Dictionary<ulong, int>();
        static int serial;
        /// <summary>
        /// Server time when networking is up, so host and clients compare the same clock; otherwise
        /// local game time.
        /// </summary>
        static double Clock => Unity.Netcode.NetworkManager.Singleton != null
            ? Unity.Netcode.NetworkManager.Singleton.ServerTime.Time
            : UnityEngine.Time.time;
        public static bool Allowed(EnemyAI enemy) => enemy != null && !enemy.isEnemyDead && !NativeFlinchRules.External(enemy.GetType()) &&
            enemy.enemyType != null && enemy.enemyType.canBeStunned && !enemy.inSpecialAnimation && enemy.inSpecialAnimationWithPlayer == null &&
            enemy.stunNormalizedTimer <= 0 && enemy.stunnedIndefinitely <= 0 && enemy.postStunInvincibilityTimer < 0;

        /// <summary>
        /// Host only. Packet fields carry the enemy network id in Client, a rising serial in Index,
        /// the duration in milliseconds in Amount, the absolute end time in Point.x, and the
        /// attacker's client id as invariant text.
        /// </summary>
        public static void Try(ulong client, EnemyAI enemy, NativeFlinchSource source, float interval)
        {
            if (!Session.Host || !Allowed(enemy)) return;
            float duration = NativeFlinchRules.Duration(source, interval, enemy.enemyHP >= 8);
            double now = Clock;
            if (!gate.Claim(enemy.NetworkObjectId, now, duration, interval)) return;
            Session.Instance.Broadcast(new Packet
            {
                Op = "nativeflinch", Client = enemy.NetworkObjectId, Index = ++serial,
                Amount = (int)(duration * 1000), Point = new Vector3((float)(now + duration), 0, 0),
                Text = client.ToString(CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Amount must be 1 to 1250 ms and the attacker id must parse as a plain unsigned number.
        /// </summary>
        public static void Receive(EnemyAI enemy, Packet packet)
        {
            if (packet.Index <= 0 || packet.Amount <= 0 || packet.Amount > 1250 || !float.IsFinite(packet.Point.x) ||
                !ulong.TryParse(packet.Text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong client)) return;
            if (received.TryGetValue(packet.Client, out int latest) && packet.Index <= latest) return;
            received[packet.Client] = packet.Index;
            // Late arrival shortens the stun. Example: Amount 800, end 10.5, clock 10.2 gives
            // min(0.8, 0.3) = 0.3 s.
            double remaining = Math.Min(packet.Amount / 1000.0, packet.Point.x - Clock);
            if (remaining <= 0 || !Allowed(enemy)) return;
            float speed = enemy.enemyType.stunTimeMultiplier;
            if (!float.IsFinite(speed) || speed <= 0) return;
            // Remaining time is divided by the enemy's stunTimeMultiplier before it goes to
            // SetEnemyStunned, and the stun timer is then capped at that value. Example: 0.3 s
            // with multiplier 2 gives 0.15.
            float wall = (float)remaining / speed;
            enemy.SetEnemyStunned(true, wall, Session.FindPlayer(client));
            if (enemy.stunNormalizedTimer > wall) enemy.stunNormalizedTimer = wall;
            if (enemy.stunNormalizedTimer > 0) Director.Instance.ReceiveNativeStagger(enemy, (float)remaining);
        }

        /// <summary>
        /// Drops gate and serial state for one enemy id.
        /// </summary>
        public static void Forget(ulong id)
        {
            gate.Forget(id);
            received.Remove(id);
        }

        /// <summary>
        /// Full reset, including the broadcast serial.
        /// </summary>
        public static void Clear()
        {
            gate.Clear();
            received.Clear();
            serial = 0;
        }
    }
}
