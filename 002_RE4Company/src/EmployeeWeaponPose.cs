/*
 * Poses an employee's limbs after a source rig holding a weapon, and can blend them back
 * afterwards. A 16-pass relaxation first finds one shared shift that pulls every out-of-reach arm
 * target back into reach. The dominant arm is solved with that shift. Its actual hand position
 * then replaces the shift, so the weapon and the other limbs follow where that hand really landed.
 * Each solved bone's prior local rotation goes into the caller's restore map, and Release later
 * slerps between those values and the current pose.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RE4Company;
internal static class EmployeeWeaponPose
{
    /// <summary>
    /// SourceUpper, SourceMiddle and SourceEnd are source-rig bone ids; ids of 18 and above on
    /// SourceUpper are treated as legs throughout Apply.
    /// </summary>
    internal sealed class Limb { public Transform Upper, Middle, End; public int SourceUpper, SourceMiddle, SourceEnd; public Quaternion HandOffset; public EmployeeFingerPose Fingers; }
    public static void Apply(IReadOnlyList<EmployeeWeaponPose.Limb> limbs, Re4Rig source, GameObject weapon, int dominant,
        Dictionary<Transform, Quaternion> restore, bool legs, bool fingers = false, Transform viewCamera = null)
    {
        void Save(EmployeeWeaponPose.Limb limb) { if (limb.Upper != null) restore[limb.Upper] = limb.Upper.localRotation; if (limb.Middle != null) restore[limb.Middle] = limb.Middle.localRotation; if (limb.End != null) restore[limb.End] = limb.End.localRotation; }
        void Solve(EmployeeWeaponPose.Limb limb, Vector3 shift)
        {
            Transform targetEnd = source.Bone(limb.SourceEnd), middle = source.Bone(limb.SourceMiddle);
            if (limb.Upper == null || limb.Middle == null || limb.End == null || targetEnd == null || middle == null) return;
            Vector3 middleGoal = middle.position + shift;
            // When a view camera is given, arm elbows aim at fixed camera-space points, with x at
            // +0.5 for the bone-10 arm and -0.5 for the other.
            if (viewCamera != null && limb.SourceUpper < 18) middleGoal = viewCamera.TransformPoint(new(limb.SourceEnd == 10 ? .5f : -.5f, -.6f, .2f));
            // Saving happens before SolveLimb, so restore holds the rotations from just before
            // this solve.
            Save(limb);
            Re4Rig.SolveLimb(limb.Upper, limb.Middle, limb.End, targetEnd.position + shift, middleGoal);
            limb.End.rotation = targetEnd.rotation * limb.HandOffset;
        }
        // A dominant value of 16 picks the limb ending at 16; any other value picks the limb
        // ending at 10.
        EmployeeWeaponPose.Limb dominantLimb = limbs.FirstOrDefault(l => l.SourceEnd == (dominant == 16 ? 16 : 10));
        Vector3 movement = Vector3.zero;
        // Several passes are needed because pulling one arm into reach can push the other arm's
        // target out of reach.
        for (int correction = 0; correction < 16; correction++)
        {
            foreach (EmployeeWeaponPose.Limb limb in limbs)
            {
                if (limb.SourceUpper >= 18 || limb.Upper == null || limb.Middle == null || limb.End == null) continue;
                Transform target = source.Bone(limb.SourceEnd);
                if (target == null) continue;
                // Reach is the chain's bone lengths less 2 mm, so a target is never placed exactly
                // at full extension.
                float reach = Vector3.Distance(limb.Upper.position, limb.Middle.position) + Vector3.Distance(limb.Middle.position, limb.End.position) - .002f;
                Vector3 gap = target.position + movement - limb.Upper.position;
                // Example: with reach 0.6 and a gap of 0.7, movement moves 0.1 back along the gap
                // toward the shoulder.
                if (gap.magnitude > reach) movement -= gap.normalized * (gap.magnitude - Mathf.Max(.001f, reach));
            }
        }
        if (dominantLimb != null)
        {
            Solve(dominantLimb, movement);
            Transform target = source.Bone(dominantLimb.SourceEnd);
            // Any remainder the solver could not reach becomes the new shift.
            if (dominantLimb.End != null && target != null) movement = dominantLimb.End.position - target.position;
        }
        if (weapon != null) weapon.transform.position += movement;
        foreach (EmployeeWeaponPose.Limb limb in limbs)
            if (limb != dominantLimb && (limb.SourceUpper < 18 || legs)) Solve(limb, limb.SourceUpper >= 18 ? Vector3.zero : movement);
        // The dominant flag goes only to the dominant limb, and only when dominant is not 16.
        if (fingers) foreach (EmployeeWeaponPose.Limb limb in limbs) limb.Fingers?.Apply(restore, limb == dominantLimb && dominant != 16);
    }
    internal static void Release(IReadOnlyDictionary<Transform, Quaternion> restore, float weight)
    {
        // A weight of 0 restores the saved rotation, 1 keeps the current pose, and values outside
        // that range are clamped.
        foreach (KeyValuePair<Transform, Quaternion> rotation in restore) if (rotation.Key != null)
            rotation.Key.localRotation = Quaternion.Slerp(rotation.Value, rotation.Key.localRotation, Mathf.Clamp01(weight));
    }
}
