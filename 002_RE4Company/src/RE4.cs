/*
 * Builds the pieces of an RE4-style overlay for the player: crate rolls, crouch-walk motion,
 * cursor locking, enemy damage relay and a first-person arms model. Crate ammo rolls are weighted
 * by how much of the chosen ammo already exists across the player, the ship and shared storage.
 * Enemy hits are scaled, passed through per-enemy ledgers keyed by network id and sent as
 * "nativehit" packets; those ledgers are dropped when an id is reused, an enemy dies, or Clear
 * runs. The arms model copies the player's skeleton under the gameplay camera, keeps only
 * hand-weighted triangles, and re-poses the copy each Tick, curling the fingers with
 * EmployeeFingerPose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Unity;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace RE4Company;

internal static class CrateRewards
{
    internal static (string Kind, int Count) Roll(ulong client)
    {
        var roll = FacilityLootRules.Pick(FacilityLootRules.CrateContents, UnityEngine.Random.value);
        if (roll.Kind != "@ammo") return (roll.Kind, roll.Count);
        // A client with no registered loadout gets nothing rather than a guessed ammo type.
        if (!Session.Instance.Players.TryGetValue(client, out var loadout)) return ("", 0);
        string[] carried = FacilityLootRules.CarriedAmmo(loadout);
        if (carried.Length == 0) return ("", 0);
        string kind = FacilityLootRules.AmmoChoice(carried, UnityEngine.Random.value);
        // A throwaway one-count item is built only to read the stack limit for this kind, so
        // stacks are counted consistently across all three sources.
        int limit = new CaseItem(kind, 1).StackLimit;
        long available = loadout.Items.Where(i => !i.IsNative && !i.Locked && i.Kind == kind).Sum(i => FacilityLootRules.Stacks(i.Count, limit));
        available += Director.Instance.World.Loot.Where(i => i.InShip && !i.Preview && !i.TestDisplay && i.Kind == kind).Sum(i => FacilityLootRules.Stacks(i.Count, limit));
        available += SharedStorage.Data.Items.Where(i => i.Native == null && i.Equipment.Kind == kind).Sum(i => FacilityLootRules.Stacks(i.Equipment.Count, limit));
        return UnityEngine.Random.value < FacilityLootRules.AmmoNothingChance(available)
            ? ("", 0) : (kind, FacilityLootRules.AmmoAmount(kind));
    }
}

public static class CrouchGait
{
    /// <summary>
    /// One full 2π cycle per 0.75 units of distance; e.g. phase 0 plus distance 0.375 gives π.
    /// Negative distance is clamped to 0, and the modulo wraps a non-negative phase back into [0,
    /// 2π).
    /// </summary>
    public static float Advance(float phase, float distance)
    {
        float cycle = 2 * Mathf.PI;
        return (phase + Math.Max(0, distance) / 0.75f * cycle) % cycle;
    }

    /// <summary>
    /// Forward sway swings ±0.14, while sink applies only on the positive half of the sine. At
    /// phase π/2 this gives (0.14, 0.055); at 3π/2 it gives (-0.14, 0), so the body dips only on
    /// one half-stride.
    /// </summary>
    public static (float Forward, float Sink) Step(float phase)
    {
        float swing = (float)Math.Sin(phase);
        return (swing * 0.14f, Math.Max(0, swing) * 0.055f);
    }
}

public static class CursorGuard
{
    /// <summary>
    /// True while this class has saved the cursor state and is driving it; Clear restores the saved
    /// values only in that case.
    /// </summary>
    static bool owned;
    static CursorLockMode previous;
    static bool previousVisible;
    /// <summary>
    /// Called every frame. It locks the cursor during play and confines and shows it while an
    /// overlay, terminal, quick menu or special menu is open. Any loss of session, player or Leon
    /// mode hands the cursor back through Clear.
    /// </summary>
    public static void Tick()
    {
        var player = Controller.Player;
        var controller = Controller.Instance;
        if (!Session.Connected || player == null || !LeonSuit.IsLeon(player) || !player.isPlayerControlled || player.isPlayerDead || controller == null)
        {
            Clear();
            return;
        }
        if (NativeInteractions.For(player).NativeCamera && !controller.InputOverlay)
        {
            // With the native camera active and no overlay, ownership is dropped without
            // restoring, so the game's own cursor handling is left in place. The next owned frame
            // re-captures whatever state it finds then.
            if (owned) owned = false;
            return;
        }
        if (!owned)
        {
            owned = true;
            previous = Cursor.lockState;
            previousVisible = Cursor.visible;
        }
        // An unfocused window always gets a free, visible cursor so the user can reach other
        // applications.
        if (!Application.isFocused)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return;
        }
        bool modal = controller.InputOverlay || player.inTerminalMenu ||
            (player.quickMenuManager?.isMenuOpen == true) || player.inSpecialMenu;
        Cursor.lockState = modal ? CursorLockMode.Confined : CursorLockMode.Locked;
        // In the terminal the visibility flag is left to the game; only the lock mode is forced.
        if (!player.inTerminalMenu) Cursor.visible = modal;
    }
    public static void Clear()
    {
        if (!owned) return;
        bool active = Session.Connected && Controller.Player != null && Controller.Player.isPlayerControlled && !Controller.Player.isPlayerDead;
        // The saved state is restored only if the player is still alive and controlled; otherwise
        // the cursor is freed and shown, e.g. after death or disconnect.
        Cursor.lockState = active ? previous : CursorLockMode.None;
        Cursor.visible = active ? previousVisible : true;
        owned = false;
    }
}

public static class DamageScale
{
    public const int GunMultiplier = 2, DamageDivisor = 4;

    private static readonly QuarterDamageLedger ledger = new();
    private static readonly FractionalDamageLedger precise = new();
    private static readonly NativeGunPoise poise = new();
    private static readonly Dictionary<ulong, EnemyAI> enemies = new();
    private static float next;

    /// <summary>
    /// A network id now pointing at a different EnemyAI instance means the id was reused. All
    /// per-id state is forgotten so damage remainders or poise do not carry over to the new enemy.
    /// </summary>
    static void Register(EnemyAI enemy)
    {
        ulong id = enemy.NetworkObjectId;
        if (enemies.TryGetValue(id, out var old) && !ReferenceEquals(old, enemy))
        { ledger.Forget(id); precise.Forget(id); poise.Forget(id); NativeFlinch.Forget(id); }
        enemies[id] = enemy;
    }

    /// <summary>
    /// Returns 0 for null or dead enemies. Otherwise the damage is doubled before the ledger; e.g.
    /// original 3 passes 6 to the ledger, which decides the whole amount actually dealt.
    /// </summary>
    public static int Apply(EnemyAI enemy, int original)
    {
        if (enemy == null || enemy.isEnemyDead) return 0;
        Register(enemy);
        return ledger.Apply(enemy.NetworkObjectId, original * GunMultiplier);
    }

    public static void Hit(
        ulong client,
        EnemyAI enemy,
        int original,
        Vector3 direction)
    {
        int amount = Apply(enemy, original);
        if (amount > 0) Session.Instance.Deliver(client, new Packet
        { Op = "nativehit", Client = enemy.NetworkObjectId, Amount = amount, Point = direction });
    }

    /// <summary>
    /// Equals power / 56; e.g. power 28 gives 2 / 4 = 0.5 damage.
    /// </summary>
    public static double Expected(double power) =>
        power / 28.0 * GunMultiplier / DamageDivisor;

    /// <summary>
    /// Host-only. Starting from the raw power, a fractional NativePower rescales it; e.g. power 10
    /// with NativePower 2.5 gives 10 × 2.5 / 2 = 12.5. A non-NaN NativeImpactScale replaces that
    /// entirely with NativePower × scale. Distance falloff then applies, then a possible head
    /// bonus, and the fractional ledger converts the result to whole damage. Flinch is attempted
    /// only when the poise tracker reports a break.
    /// </summary>
    public static void GunHit(ulong client, EnemyAI enemy, int power, Vector3 direction, string kind, Vector3 point)
    {
        if (!Session.Host || enemy == null || enemy.isEnemyDead) return;
        ulong id = enemy.NetworkObjectId;
        Register(enemy);
        var shot = WeaponShots.Current;
        double source = shot != null && shot.NativePower > 0 && (int)shot.NativePower > 0
            ? (double)power * shot.NativePower / (int)shot.NativePower : power;
        if (shot != null && !double.IsNaN(shot.NativeImpactScale))
            source = shot.NativePower * shot.NativeImpactScale;
        if (shot != null) source *= WeaponTunes.DistanceRatio(
            shot.Weapon, shot.PowerLevel, shot.Exclusive,
            Vector3.Distance(shot.Origin, point));
        var region = NativeAnatomy.Region(enemy, point);
        // Random.Range(0,256) % 9 lands on 6, 7 or 8 for 84 of 256 values, so weapon 0's exclusive
        // head hits multiply damage by 10 about 32.8% of the time.
        if (shot != null && shot.Weapon == 0 && shot.Exclusive &&
            region == NativeHitRegion.Head && UnityEngine.Random.Range(0, 256) % 9 >= 6)
            source *= 10;
        int amount = precise.Apply(id, Expected(source));
        if (amount > 0)
            Session.Instance.Deliver(client, new Packet
            { Op = "nativehit", Client = id, Amount = amount, Point = direction });
        if (!NativeFlinch.Allowed(enemy)) return;
        var current = WeaponShots.Current;
        if (current == null) return;
        var spec = WeaponSpec.All[current.Weapon];
        float interval = current.NativeInterval > 0 ? current.NativeInterval : spec.Interval;
        // Leg and head hits add 0.15 and 0.25 to poise impact on top of the expected damage. The
        // final flag marks enemies with at least 8 HP.
        if (poise.Impact(id, current.ReactionId, Time.time, interval, kind,
            Expected(source) + (region == NativeHitRegion.Leg ? .15 :
            region == NativeHitRegion.Head ? .25 : 0),
            enemy.enemyHP >= 8))
            NativeFlinch.Try(client, enemy, NativeFlinchRules.Weapon(current.ReferenceWeapon >= 0 ? current.ReferenceWeapon : current.Weapon, spec.Mode, spec.Motion), interval);
    }

    /// <summary>
    /// Kicks and knife-less melee send the damage as given. An active knife instead scales it
    /// through the fractional ledger. Flinch duration is 0.85 for kicks, the knife's own interval
    /// for knives, or 0.7 otherwise.
    /// </summary>
    public static void MeleeHit(ulong client, EnemyAI enemy, int damage, Vector3 direction, bool kick = false)
    {
        Register(enemy);
        var knife = !kick && Session.Instance.Players.TryGetValue(client, out var loadout)
            ? KnifeRules.Active(loadout) : null;
        int amount = knife == null ? damage
            : precise.Apply(enemy.NetworkObjectId, damage * KnifeRules.DamageScale(knife));
        if (amount > 0) FullHit(client, enemy, amount, direction);
        NativeFlinch.Try(client, enemy, kick ? NativeFlinchSource.Kick : NativeFlinchSource.Melee,
            kick ? 0.85f : knife != null ? KnifeRules.Interval(knife) : 0.7f);
    }

    public static void BlastHit(
        ulong client,
        EnemyAI enemy,
        int damage,
        Vector3 direction)
    {
        Register(enemy);
        FullHit(client, enemy, damage, direction);
        NativeFlinch.Try(client, enemy, NativeFlinchSource.Explosion, 1.5f);
    }

    /// <summary>
    /// Sends the damage unscaled. Melee and blast hits route through here, while gun damage goes
    /// through the ledgers first.
    /// </summary>
    public static void FullHit(
        ulong client,
        EnemyAI enemy,
        int damage,
        Vector3 direction) =>
        Session.Instance.Deliver(client, new Packet
        {
            Op = "nativehit",
            Client = enemy.NetworkObjectId,
            Amount = damage,
            Point = direction
        });

    /// <summary>
    /// Runs at most once per second. Entries whose enemy was destroyed (Unity null) or died are
    /// collected first, then removed, because the dictionary cannot change while it is being
    /// enumerated.
    /// </summary>
    public static void Tick()
    {
        if (Time.time < next) return;
        next = Time.time + 1; NativeAnatomy.Cleanup();
        var dead = new List<ulong>();
        foreach (var pair in enemies)
            if (pair.Value == null || pair.Value.isEnemyDead) dead.Add(pair.Key);
        foreach (var id in dead)
        { ledger.Forget(id); precise.Forget(id); poise.Forget(id); NativeFlinch.Forget(id); enemies.Remove(id); }
    }

    public static void Clear()
    {
        NativeAnatomy.Clear();
        // Resetting next to 0 lets the following Tick run its cleanup immediately.
        ledger.Clear(); precise.Clear(); poise.Clear(); NativeFlinch.Clear(); enemies.Clear(); next = 0;
    }
}

[Serializable]
public sealed class LootFrame : StoredEquipment
{
    public int Id;
    public bool InShip, TestDisplay;
    public float Yaw;
    public bool HiddenTreasure;
    public bool Preview;
    public bool Hanging;
    public bool Falling;
    public bool HasLandingTarget;
    public float FallAt;
    public bool GravityStarted;
    public Vector3 Velocity;
    public Vector3 RestPosition;
    public Vector3 Position, SurfaceNormal = Vector3.up;
}

[Serializable]
public sealed class WorldFrame
{
    public float ServerTime;
    public bool MerchantTrading;
    public List<LootFrame> Loot = new();
    public List<CrateFrame> Crates = new();
    public List<GrenadeFrame> Grenades = new();
}

internal static class DisconnectSafety
{
    /// <summary>
    /// Failures in work are passed to report, and a failure inside report is swallowed too. Neither
    /// delegate's exception escapes Run.
    /// </summary>
    internal static void Run(System.Action work, System.Action<Exception> report)
    {
        try { work(); }
        catch (Exception error) { try { report(error); } catch { } }
    }
}

/// <summary>
/// Curls the five fingers of a copied hand. Bind captures rest rotations relative to the hand, and
/// Apply re-poses the fingers each frame.
/// </summary>
internal sealed class EmployeeFingerPose
{
    sealed class Digit
    {
        internal Transform Root, Tip;
        internal Quaternion RootInHand, TipInRoot;
        internal Vector3 Position, Direction;
        internal int Index;
    }
    readonly List<Digit> digits = new();
    internal Quaternion PalmLocal;
    Transform hand;
    Vector3 curlAxis, middle;
    /// <summary>
    /// Requires "finger1" (thumb) and "finger3" (middle) with the side suffix, otherwise it returns
    /// null. The palm frame looks from the hand toward the middle finger, with its up taken from
    /// the cross product with the thumb. The sign flips for the right hand so both sides share the
    /// same orientation. Fingers missing either their root or ".001" bone are skipped rather than
    /// failing the bind.
    /// </summary>
    internal static EmployeeFingerPose Bind(
        Transform hand, Transform[] bones, bool right, Func<Transform, Quaternion> rest)
    {
        string suffix = right ? ".R" : ".L";
        Transform Named(string name) => bones.FirstOrDefault(t =>
            t != null && t.gameObject.name == name + suffix);
        Transform middle = Named("finger3"), thumb = Named("finger1");
        if (middle == null || thumb == null) return null;

        Vector3 axis = hand.InverseTransformPoint(middle.position);
        Vector3 cross = Vector3.Cross(axis,
            hand.InverseTransformPoint(thumb.position)) * (right ? -1 : 1);
        // Fingers too close to the hand, or a thumb parallel to the middle finger, give no usable
        // frame.
        if (axis.sqrMagnitude < 1e-6f || cross.sqrMagnitude < 1e-8f) return null;
        Quaternion palm = Quaternion.LookRotation(axis, cross);
        Quaternion handRest = rest(hand);
        var pose = new EmployeeFingerPose
        {
            hand = hand,
            PalmLocal = palm
        };
        // Curl axis is perpendicular to the middle-finger direction and the palm's up, in
        // hand-local space.
        Vector3 sourceCross = Vector3.Cross(axis.normalized, -cross.normalized);
        pose.curlAxis = sourceCross.normalized;
        pose.middle = axis;
        for (int i = 1; i <= 5; ++i)
        {
            Transform root = Named("finger" + i), inner = bones.FirstOrDefault(t =>
                t != null && t.gameObject.name == "finger" + i + suffix + ".001");
            if (root == null || inner == null) continue;
            var rootInHand = Quaternion.Inverse(handRest) * rest(root);
            pose.digits.Add(new Digit
            {
                Root = root,
                Tip = inner,
                Index = i,
                Position = hand.InverseTransformPoint(root.position),
                RootInHand = rootInHand,
                TipInRoot = Quaternion.Inverse(rest(root)) * rest(inner),
                Direction = rootInHand * inner.localPosition.normalized
            });
        }
        return pose;
    }
    internal static Quaternion SourcePalm(bool right) => Quaternion.LookRotation(
        right ? Vector3.left : Vector3.right, Vector3.up);
    /// <summary>
    /// TryAdd keeps only the first recorded rotation per bone, so restore holds the pre-pose values
    /// even if Apply runs more than once before restoring.
    /// </summary>
    internal void Apply(Dictionary<Transform, Quaternion> restore, bool triggerHand)
    {
        foreach (var digit in digits)
        {
            restore.TryAdd(digit.Root, digit.Root.localRotation);
            restore.TryAdd(digit.Tip, digit.Tip.localRotation);
            if (digit.Index == 1)
            {
                // The thumb aims at a point 72% along the middle-finger vector, dropped along
                // palm-down by 18% of its length, measured from the thumb root. It rotates 80% of
                // the way there, and its tip bends 40°.
                var goal = middle * .72f - PalmLocal * Vector3.up * (middle.magnitude * .18f) - digit.Position;
                var pivot = Quaternion.Slerp(Quaternion.identity,
                    Quaternion.FromToRotation(digit.Direction, goal), .8f);
                digit.Root.rotation = hand.rotation * pivot * digit.RootInHand;
                // Converts the hand-space curl axis into the root's frame so the tip bends about
                // the same axis.
                Vector3 axis = Quaternion.Inverse(digit.RootInHand) * curlAxis;
                digit.Tip.localRotation = Quaternion.AngleAxis(40f, axis) * digit.TipInRoot;
            }
            else
            {
                // On the trigger hand the index finger curls only 58%: 40.6° at the root and 46.4°
                // at the tip instead of 70° and 80°.
                float scale = digit.Index == 2 && triggerHand ? .58f : 1f;
                digit.Root.rotation = hand.rotation *
                    Quaternion.AngleAxis(70f * scale, curlAxis) * digit.RootInHand;
                Vector3 axis = Quaternion.Inverse(digit.RootInHand) * curlAxis;
                digit.Tip.localRotation = Quaternion.AngleAxis(80f * scale, axis) * digit.TipInRoot;
            }
        }
    }
}

internal sealed class EmployeeViewModel : IDisposable
{
    GameObject root;
    Mesh mesh;
    SkinnedMeshRenderer skin;
    EmployeeViewPose pose;
    Vector3 cameraAnchor;

    internal Renderer Renderer => skin;
    internal IReadOnlyList<EmployeeWeaponPose.Limb> Limbs => pose?.Limbs;
    /// <summary>
    /// Never returns null. If Build fails, the partial objects are destroyed and the model stays
    /// empty; Tick then does nothing and Renderer is null, leaving a weapon-only view.
    /// </summary>
    internal static EmployeeViewModel Create(PlayerControllerB player)
    {
        var result = new EmployeeViewModel();
        try { result.Build(player); }
        catch (Exception error) { result.Dispose(); Plugin.Log("Native first-person arms unavailable; retaining weapon-only view: " + error.GetType().Name + ": " + error.Message); }
        return result;
    }

    void Build(PlayerControllerB player)
    {
        SkinnedMeshRenderer source = player.thisPlayerModel;
        Transform[] bones = source.bones;
        Mesh sourceMesh = source.sharedMesh;
        if (sourceMesh == null || bones.Length == 0) throw new InvalidOperationException("No native skin");
        // Climbs from the model's transform until every bone sits under it. This finds the
        // smallest shared ancestor of the skin and its skeleton.
        Transform common = source.transform;
        foreach (Transform bone in bones) if (bone != null)
            while (!bone.IsChildOf(common) && bone != common)
            {
                common = common.parent;
                if (common == null) throw new InvalidOperationException("Unrelated native bones");
            }
        // Gathers every transform on the path from each bone, and from the skin itself, up to the
        // common ancestor. Intermediate parents are included so the copied hierarchy keeps the
        // same local offsets.
        var nodes = new HashSet<Transform> { common };
        Action<Transform> add = node =>
        {
            for (; node != common; node = node.parent) nodes.Add(node);
        };
        add(source.transform);
        foreach (Transform bone in bones) if (bone != null) add(bone);
        int Depth(Transform t) => t == common ? 0 : 1 + Depth(t.parent);
        // Sorting by depth guarantees a parent's copy exists before its children look it up in
        // copies.
        var ordered = nodes.OrderBy(t => Depth(t)).ToArray();
        var copies = new Dictionary<Transform, Transform>();
        root = new GameObject("RE4 native first-person arms");
        root.transform.SetParent(player.gameplayCamera.transform, false);
        var bodyInverse = Quaternion.Inverse(player.thisPlayerBody.rotation);
        foreach (Transform node in ordered)
        {
            var copy = new GameObject(node.name).transform;
            copies[node] = copy;
            copy.SetParent(node == common ? root.transform : copies[node.parent], false);
            copy.localPosition = node == common ? Vector3.zero : node.localPosition;
            // The ancestor's copy takes its rotation relative to the player body and bakes in the
            // world scale, so the copied rig faces forward under the camera.
            copy.localRotation = node == common ? bodyInverse * node.rotation : node.localRotation;
            copy.localScale = node == common ? node.lossyScale : node.localScale;
        }
        // Bones are then snapped to their rest pose in camera space, so later posing starts from a
        // neutral skeleton rather than the current animation frame.
        foreach (Transform node in ordered)
            if (Array.IndexOf(bones, node) >= 0)
                copies[node].rotation = player.gameplayCamera.transform.rotation * bodyInverse *
                    NativePoseBridge.Rest(source, node);
        var copiedBones = bones.Select(b => b == null ? null : copies[b]).ToArray();
        pose = EmployeeViewPose.Bind(copiedBones, player.gameplayCamera.transform);
        if (pose == null) throw new InvalidOperationException("Native hand/head calibration missing");

        // A bone counts as hand if it is, or lies under, the end of either limb. HandWeight sums
        // the skin weights a vertex takes from those bones.
        var skeletonHand = new[] { pose.Limbs[0].End, pose.Limbs[1].End };
        var isHandBone = new bool[bones.Length];
        for (int i = 0; i < isHandBone.Length; i++)
            isHandBone[i] = copiedBones[i] != null && skeletonHand.Any(w => copiedBones[i] == w || copiedBones[i].IsChildOf(w));
        var weights = sourceMesh.boneWeights;
        float FromHand(int id, float weight) => id >= 0 && id < isHandBone.Length && isHandBone[id] ? weight : 0;
        float HandWeight(int v)
        {
            var w = weights[v];
            return FromHand(w.boneIndex0, w.weight0) + FromHand(w.boneIndex1, w.weight1) +
                FromHand(w.boneIndex2, w.weight2) + FromHand(w.boneIndex3, w.weight3);
        }

        mesh = UnityEngine.Object.Instantiate(sourceMesh);
        mesh.name = sourceMesh.name + " first-person hands only";
        int kept = 0;
        for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
        {
            var triangles = sourceMesh.GetTriangles(submesh);
            var keep = new List<int>();
            for (int i = 0; i < triangles.Length; i += 3)
                if (ViewModelRules.Triangle(HandWeight(triangles[i]), HandWeight(triangles[i + 1]), HandWeight(triangles[i + 2])))
                { keep.Add(triangles[i]); keep.Add(triangles[i + 1]); keep.Add(triangles[i + 2]); }
            // Triangles failing the weight test are dropped per submesh. The copied mesh keeps all
            // vertices but draws only the hands.
            mesh.SetTriangles(keep, submesh);
            kept += keep.Count;
        }
        if (kept == 0) throw new InvalidOperationException("Native hand triangles missing");

        skin = copies[source.transform].gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.gameObject.layer = player.thisPlayerModelArms != null
            ? player.thisPlayerModelArms.gameObject.layer : source.gameObject.layer;
        skin.sharedMesh = mesh;
        skin.bones = copiedBones;
        skin.rootBone = source.rootBone != null && copies.TryGetValue(source.rootBone, out var rootBone)
            ? rootBone : root.transform;
        skin.sharedMaterials = source.sharedMaterials;
        skin.updateWhenOffscreen = true;
        skin.shadowCastingMode = ShadowCastingMode.Off;
        skin.receiveShadows = false;
        // The renderer is created with rendering forced off and casts no shadows.
        skin.forceRenderingOff = true;
        skin.probeAnchor = player.gameplayCamera.transform;
        pose.Align(root.transform, player.gameplayCamera.transform.position);
        // Captured after alignment, so presentation offsets are applied relative to the aligned
        // camera position.
        cameraAnchor = root.transform.localPosition;
    }

    internal void SetPresentationOffset(Vector3 offset)
    {
        if (root != null) root.transform.localPosition = cameraAnchor + offset;
    }

    internal void Tick(Re4Rig source, GameObject held, int grip, bool fingers)
    {
        // Reset runs before Apply so each frame's pose starts from rest instead of stacking on the
        // previous frame.
        pose?.Reset();
        pose?.Apply(source, held, grip, fingers);
    }

    internal void Materials(PlayerControllerB player)
    {
        if (skin != null) skin.sharedMaterials = player.thisPlayerModel.sharedMaterials;
    }

    /// <summary>
    /// Destroying the root also removes the copied skeleton and its renderer. Fields are nulled, so
    /// repeat calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (root != null) UnityEngine.Object.Destroy(root);
        if (mesh != null) UnityEngine.Object.Destroy(mesh);
        root = null; mesh = null; skin = null; pose = null;
    }
}
