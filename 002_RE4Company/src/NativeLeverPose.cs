/*
 * Builds a lever arm pose for players for whom LeonSuit.IsLeon is true. Harmony hooks on
 * hold-interact and on the lever animation call Begin, which starts a "lever" or "leverpull"
 * presentation action and sends a session request. Each frame Apply samples a lever clip on a
 * hidden copy of the player's body skeleton. It then rescales the copied arm bones to the rig's
 * arm lengths and blends the right hand toward the lever handle. Copies are cached per player
 * until Forget or Clear destroys them; NativeMelee adds lookups for clinging or nearby enemies.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using UnityObject = UnityEngine.Object;

namespace RE4Company;

public static class NativeLeverPose {
    /// <summary>
    /// Holds the isolated skeleton copy, its six arm bones and the sampled clip. It also keeps the
    /// hands' world rotations at creation and the rest local pose of every copied transform, so one
    /// sample can be undone before the next.
    /// </summary>
    sealed class SampleRig {
        public GameObject Root;
        public Transform Right, RightElbow, RightUpper, Left, LeftElbow, LeftUpper;
        public AnimationClip Clip;
        public Quaternion RightRest, LeftRest;
        public float Started;
        public Transform[] Transforms = System.Array.Empty<Transform>();
        public Vector3[] Positions = System.Array.Empty<Vector3>();
        public Vector3[] Scales = System.Array.Empty<Vector3>();
        public Quaternion[] Rotations = System.Array.Empty<Quaternion>();
        public string Action = "";
        /// <summary>
        /// The four arrays are parallel and share indices, all filled together in Create.
        /// </summary>
        public void Reset() {
            for (var i = 0; i < Transforms.Length; i++) {
                Transforms[i].localPosition = Positions[i];
                Transforms[i].localRotation = Rotations[i];
                Transforms[i].localScale = Scales[i];
            }
        }
    }
    /// <summary>
    /// One entry per player, created lazily by Apply and removed only by Forget or Clear.
    /// </summary>
    static readonly Dictionary<PlayerControllerB, SampleRig> samples = new();
    static StartMatchLever lever;
    /// <summary>
    /// Unscaled time before which a non-pull Begin is ignored.
    /// </summary>
    static float requested;
    static Transform handle;
    /// <summary>
    /// Grip point in the handle mesh's local space; it stays at the transform origin when no mesh
    /// is found.
    /// </summary>
    static Vector3 handlePoint;

    /// <summary>
    /// Matches a trigger under a StartMatchLever, or the triggerScript of the cached lever, finding
    /// and caching the first lever in the scene when none is cached.
    /// </summary>
    public static bool IsLever(InteractTrigger trigger) => trigger && (trigger.GetComponentInParent<StartMatchLever>() != null || (lever ? lever : (lever = UnityObject.FindObjectOfType<StartMatchLever>())) != null && lever.triggerScript == trigger);
    public static void Begin(bool pull = false) {
        var player = Controller.Player;
        // Hold-interact calls this every frame, so a 0.4 s throttle applies: a call at t=10 sets
        // requested to 10.4, and calls before then return. A pull bypasses the throttle.
        if (!player || !LeonSuit.IsLeon(player) || !IsLever(player.hoveringOverTrigger) || (!pull && Time.unscaledTime < requested)) return;
        requested = Time.unscaledTime + .4f;
        Presentation.Act(player.actualClientId, pull ? "leverpull" : "lever", pull ? 1.2f : .65f);
        Session.Request("leverpose", pull ? 1 : 0);
    }
    public static bool Active(PlayerControllerB p) {
        if (!p) return false;
        var acting = Presentation.Get(p.actualClientId);
        // Clearing the cached action when inactive makes the next activation count as a new
        // action, so its start time and reach blend restart.
        var active = acting.Acting && acting.Action is "lever" or "leverpull";
        if (!active && samples.TryGetValue(p, out var sample)) sample.Action = "";
        return active;
    }

    /// <summary>
    /// Copies only the transform hierarchy under the body animator, not its renderers, recording
    /// each original-to-copy pair in map.
    /// </summary>
    static SampleRig Create(PlayerControllerB p) {
        var sample = new SampleRig();
        var map = new Dictionary<Transform, Transform>();
        Transform Copy(Transform source, Transform parent) {
            var target = new GameObject(source.name).transform;
            target.SetParent(parent, false);
            target.localPosition = source.localPosition;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
            map[source] = target;
            for (var i = 0; i < source.childCount; i++) Copy(source.GetChild(i), target);
            return target;
        }
        Transform Bone(params string[] names) {
            // Searches body bones first, then arm bones, and returns the copy. If the bone is not
            // under the copied hierarchy, it falls back to the first copy with a matching name,
            // which may be null.
            var t = p.thisPlayerModel.bones.FirstOrDefault(b => b && names.Contains(b.name)) ?? p.thisPlayerModelArms?.bones.FirstOrDefault(b => b && names.Contains(b.name));
            return t && map.TryGetValue(t, out var copy) ? copy : map.Values.FirstOrDefault(t => names.Contains(t.name));
        }
        var source = p.playerBodyAnimator.transform;
        sample.Root = Copy(source, null).gameObject;
        sample.Root.name = "Isolated native Merc lever skeleton";
        // Hidden, unsaved and kept across scene loads, so only Forget or Clear removes it.
        sample.Root.hideFlags = HideFlags.HideAndDontSave;
        UnityObject.DontDestroyOnLoad(sample.Root);
        var animator = sample.Root.AddComponent<Animator>();
        animator.avatar = p.playerBodyAnimator.avatar;
        animator.runtimeAnimatorController = p.playerBodyAnimator.runtimeAnimatorController;
        animator.applyRootMotion = false;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.Rebind();
        // Rebind binds the animator to the copied hierarchy; disabling it stops it updating on its
        // own, so pose changes come only from SampleAnimation.
        animator.enabled = false;
        sample.Right = Bone("hand.R", "Hand_R", "RightHand");
        sample.RightElbow = Bone("forearm.R", "LowerArm_R", "RightForeArm");
        sample.RightUpper = Bone("arm.R", "UpperArm_R", "RightArm");
        sample.Left = Bone("hand.L", "Hand_L", "LeftHand");
        sample.LeftElbow = Bone("forearm.L", "LowerArm_L", "LeftForeArm");
        sample.LeftUpper = Bone("arm.L", "UpperArm_L", "LeftArm");
        // The snapshot is taken before any clip is sampled, so Reset returns to the copied rest
        // pose.
        sample.Transforms = sample.Root.GetComponentsInChildren<Transform>(true);
        sample.Positions = sample.Transforms.Select(t => t.localPosition).ToArray();
        sample.Rotations = sample.Transforms.Select(t => t.localRotation).ToArray();
        sample.Scales = sample.Transforms.Select(t => t.localScale).ToArray();
        var prefer = StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded ? "PushLever" : "PullLever";
        sample.Clip = Resources.FindObjectsOfTypeAll<AnimationClip>().FirstOrDefault(c => c.name == prefer);
        // World rotations of the copied hands before sampling; Apply measures the sampled hand's
        // swing against these.
        sample.RightRest = sample.Right ? sample.Right.rotation : Quaternion.identity;
        sample.LeftRest = sample.Left ? sample.Left.rotation : Quaternion.identity;
        Plugin.Log("Merc lever isolated source: " + (sample.Clip ? sample.Clip.name : "native clip unavailable; handle reach only") + "; native right hand=" + (sample.Right ? sample.Right.name : "missing") + ".");
        return sample;
    }
    /// <summary>
    /// Returns a world grip point, or Vector3.zero when no lever exists, which makes Apply skip the
    /// right-hand reach. The handle lookup runs only while no handle is cached.
    /// </summary>
    static Vector3 Grip() {
        if (!lever) lever = UnityObject.FindObjectOfType<StartMatchLever>();
        if (!lever) return Vector3.zero;
        if (!handle) {
            bool Named(Transform t) => t.name.Equals("LeverSwitchHandle", System.StringComparison.OrdinalIgnoreCase);
            var root = lever.leverAnimatorObject ? lever.leverAnimatorObject.transform : lever.transform;
            handle = root.GetComponentsInChildren<Transform>(true).FirstOrDefault(Named)
                ?? root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.IndexOf("handle", System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (handle) {
                var mesh = handle.GetComponentInChildren<MeshFilter>();
                if (mesh && mesh.sharedMesh) {
                    handle = mesh.transform;
                    var bounds = mesh.sharedMesh.bounds; var e = bounds.extents;
                    // Picks the longest mesh axis and moves 85% of its half-length from the center
                    // toward the side the center sits on. For extents (0.05, 0.3, 0.05) with
                    // center y=0.2, axis 1 gives y = 0.2 + 0.3·0.85 = 0.455.
                    var axis = e.x > e.y && e.x > e.z ? 0 : e.y > e.z ? 1 : 2;
                    handlePoint = bounds.center; handlePoint[axis] += e[axis] * (bounds.center[axis] < 0 ? -1 : 1) * .85f;
                }
                Plugin.Log("Merc lever grip follows native handle: " + handle.name + ".");
            }
        }
        if (handle) return handle.TransformPoint(handlePoint);
        // Without a handle, the trigger collider's center is used, or the lever position plus one
        // unit up.
        var box = lever.triggerScript ? lever.triggerScript.GetComponent<Collider>() : null;
        return box ? box.bounds.center : lever.transform.position + Vector3.up;
    }
    public static void Apply(PlayerControllerB p, Re4Rig rig) {
        if (!Active(p)) return;
        var state = Presentation.Get(p.actualClientId);
        if (!samples.TryGetValue(p, out var source)) samples[p] = source = Create(p);
        // On an action change the timer restarts. For "lever", the clip is re-picked when the
        // ship's landed state now prefers the other clip.
        if (source.Action != state.Action) {
            if (state.Action == "lever") {
                var prefer = StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded ? "PushLever" : "PullLever";
                if (source.Clip == null || source.Clip.name != prefer)
                {
                    source.Reset();
                    source.Clip = Resources.FindObjectsOfTypeAll<AnimationClip>().FirstOrDefault(c => c.name == prefer);
                }
            }
            source.Action = state.Action;
            source.Started = Time.time;
        }
        // Resetting every frame keeps transforms the clip does not drive from holding the previous
        // frame's values.
        source.Reset();
        // "lever" holds the clip's first frame; "leverpull" plays forward from the action start,
        // clamped at the clip's end.
        if (source.Clip) source.Clip.SampleAnimation(source.Root, state.Action == "leverpull" ? Mathf.Min(source.Clip.length, Time.time - source.Started) : 0);
        var hold = Grip();
        // Eases in over 0.22 s: at 0.11 s reach is 0.5. A pull starts fully reached.
        var reach = Mathf.SmoothStep(0, 1, (Time.time - source.Started) / .22f);
        if (state.Action == "leverpull") reach = 1;
        void Mirror(bool right, Transform hand, Transform elbow, Transform upper) {
            // The three rig bones serve as hand, lower arm and upper arm; if any is missing, this
            // arm is left untouched.
            var bone = rig.Bone(right ? 10 : 16); var mercLower = rig.Bone(right ? 8 : 14); var mercUpper = rig.Bone(right ? 7 : 13);
            if (!bone || !mercLower || !mercUpper) return;
            var mercHand = bone.position; var mercElbow = mercLower.position; var rotation = bone.rotation;
            if (hand && elbow && upper) {
                var nativeLength = (upper.position - elbow.position).magnitude + (elbow.position - hand.position).magnitude;
                var mercLength = (mercUpper.position - mercLower.position).magnitude + (mercLower.position - bone.position).magnitude;
                // Maps a direction from skeleton-copy space into the player's animator space,
                // scaled by the arm-length ratio. A native arm of 0.6 and a rig arm of 0.72 scale
                // it by 1.2; the 0.01 floor avoids dividing by zero.
                Vector3 ToSuitSpace(Vector3 delta) => p.playerBodyAnimator.transform.TransformDirection(source.Root.transform.InverseTransformDirection(delta)) * mercLength / Mathf.Max(.01f, nativeLength);
                mercHand = mercUpper.position + ToSuitSpace(hand.position - upper.position);
                mercElbow = mercUpper.position + ToSuitSpace(elbow.position - upper.position);
                var nativeRotation = p.playerBodyAnimator.transform.rotation * Quaternion.Inverse(source.Root.transform.rotation);
                // The hand's swing from its rest rotation is re-expressed in player space and
                // applied on top of the rig hand's current rotation.
                var nativeSwing = hand.rotation * Quaternion.Inverse(right ? source.RightRest : source.LeftRest);
                rotation = nativeRotation * nativeSwing * Quaternion.Inverse(nativeRotation) * rotation;
            }
            // Only the right hand reaches for the grip, lerping from its current position to the
            // wrist target by reach.
            if (right && hold != Vector3.zero) {
                var wanted = LeverGripRules.Wrist(new System.Numerics.Vector3(hold.x, hold.y, hold.z), new System.Numerics.Vector3(p.transform.position.x, p.transform.position.y, p.transform.position.z), Mathf.Max(.01f, rig.transform.lossyScale.y));
                mercHand = Vector3.Lerp(bone.position, new Vector3(wanted.X, wanted.Y, wanted.Z), reach);
            }
            // rig.Arm takes rig-local positions, so world results are converted here.
            rig.Arm(right, rig.transform.InverseTransformPoint(mercHand), rig.transform.InverseTransformPoint(mercElbow), rotation);
        }
        Mirror(true, source.Right, source.RightElbow, source.RightUpper);
        Mirror(false, source.Left, source.LeftElbow, source.LeftUpper);
    }
    public static void Forget(PlayerControllerB p) { if (samples.TryGetValue(p, out var s)) { UnityObject.Destroy(s.Root); samples.Remove(p); } }
    /// <summary>
    /// Also drops the cached lever, handle and throttle so the next scene's lever is found anew.
    /// </summary>
    public static void Clear() { foreach (var s in samples.Values) if (s.Root) UnityObject.Destroy(s.Root); samples.Clear(); lever = null; handle = null; handlePoint = Vector3.zero; requested = 0; }
}

/// <summary>
/// Runs after each unfilled hold update, so holding the lever keeps refreshing the lever pose
/// within Begin's throttle.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InteractTrigger), nameof(InteractTrigger.HoldInteractNotFilled))]
static class MercLeverHold { [HarmonyLib.HarmonyPostfix] static void After(InteractTrigger __instance) { if (NativeLeverPose.IsLever(__instance)) NativeLeverPose.Begin(); } }
/// <summary>
/// Runs before the lever animation and starts the pull pose.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(StartMatchLever), "LeverAnimation")]
static class MercLeverPull { [HarmonyLib.HarmonyPrefix] static void Before() => NativeLeverPose.Begin(true); }
/// <summary>
/// Returning false skips the original discard. It runs for other players, for non-Leon players, or
/// when a Controller instance exists that is neither Armed nor showing InputOverlay.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "Discard_performed")]
static class MercDropInput { [HarmonyLib.HarmonyPrefix] static bool Before(PlayerControllerB __instance) => __instance != Controller.Player || !LeonSuit.IsLeon(__instance) || Controller.Instance != null && !Controller.Instance.Armed && !Controller.Instance.InputOverlay; }

public static class NativeMelee
{
    /// <summary>
    /// Returns the first living centipede or flower snake clinging to this player, or null without
    /// a RoundManager.
    /// </summary>
    public static EnemyAI Attached(PlayerControllerB player)
    {
        var rm = RoundManager.Instance;
        if (rm is null) return null;
        return rm.SpawnedEnemies.FirstOrDefault(e =>
            e != null && !e.isEnemyDead &&
            ((e is CentipedeAI c && c.clingingToPlayer == player) ||
             (e is FlowerSnakeEnemy f && f.clingingToPlayer == player)));
    }

    public static EnemyAI Sweep(PlayerControllerB player, Vector3 direction)
    {
        var origin = Controller.CombatOrigin(player);
        // A 0.8-radius sphere cast 2.2 units along direction, hitting all layers and triggers; the
        // loop checks the nearest hits first.
        var hits = Physics.SphereCastAll(origin, .8f, direction, 2.2f, -1, QueryTriggerInteraction.Collide);
        foreach (var hit in hits.OrderBy(h => h.distance))
        {
            var enemy = hit.collider.GetComponentInParent<EnemyAI>();
            if (enemy == null || enemy.isEnemyDead) continue;
            var delta = hit.collider.ClosestPoint(origin) - origin;
            // Hits behind world geometry are skipped. The ray stops 0.04 short of the collider's
            // closest point so the target does not block itself, and it is skipped entirely within
            // 0.1 units.
            if (delta.sqrMagnitude > .01f && Physics.Raycast(origin, delta.normalized, Mathf.Max(0, delta.magnitude - .04f), Controller.WorldMask, QueryTriggerInteraction.Ignore)) continue;
            return enemy;
        }
        return null;
    }
}
