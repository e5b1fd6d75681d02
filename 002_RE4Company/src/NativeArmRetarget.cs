/*
 * Stretches each arm of a rig to the arm proportions of a native skeleton, then poses the arm onto
 * the native elbow and hand positions. Bind builds at most one retarget per side. A side is
 * skipped if any bone or source transform is missing or if either length ratio falls outside
 * 0.5–2. Bind also stores the rest local positions. Apply rescales from those stored rests, so
 * repeated calls do not compound. It then moves nearby elbow helpers, runs Re4Rig.SolveLimb and
 * writes back a hand rotation taken from the finger bones.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RE4Company;

internal sealed class NativeArmRetarget
{
    private readonly List<(Transform Tip, Vector3 RestPosition)> elbowHelpers = new();
    private Transform upper, elbow, twist, hand, nativeUpper, nativeElbow, nativeHand, middle, thumb, shoulderHelper;
    private Vector3 elbowRest, twistRest, handRest;
    private float upperRatio, lowerRatio;
    private Quaternion palmLocal;
    private bool right;
    /// <summary>
    /// Sides are tried right first, then left, using fixed rig ids per side, so the list holds
    /// zero, one or two arms.
    /// </summary>
    internal static List<NativeArmRetarget> Bind(Re4Rig rig, Dictionary<int, Transform> sources, Transform[] bones)
    {
        List<NativeArmRetarget> arms = new();
        foreach (bool isRight in new[] { true, false })
        {
            int upperId = isRight ? 7 : 13;
            int elbowId = isRight ? 8 : 14;
            int handId = isRight ? 10 : 16;
            Transform clavicle = rig.Bone(isRight ? 5 : 11);
            Transform upper = rig.Bone(upperId);
            Transform elbow = rig.Bone(elbowId);
            Transform twist = rig.Bone(isRight ? 9 : 15);
            Transform hand = rig.Bone(handId);
            if (clavicle == null || upper == null || elbow == null || twist == null || hand == null || !sources.TryGetValue(upperId, out Transform nativeUpper) || !sources.TryGetValue(elbowId, out Transform nativeElbow) || !sources.TryGetValue(handId, out Transform nativeHand)) continue;
            float rigUpperLength = Vector3.Distance(upper.position, elbow.position);
            float rigLowerLength = Vector3.Distance(elbow.position, hand.position);
            if (rigUpperLength < 0.01f || rigLowerLength < 0.01f) continue;
            // The native shoulder offset is added to the native upper length, so the rig's upper
            // segment also spans that gap. For example, with native upper 0.30, offset 0.05 and
            // rig upper 0.25, the ratio is 1.4.
            float upperRatio = (Vector3.Distance(nativeUpper.position, nativeElbow.position) + Vector3.Distance(upper.position, nativeUpper.position)) / rigUpperLength;
            float lowerRatio = Vector3.Distance(nativeElbow.position, nativeHand.position) / rigLowerLength;
            if (upperRatio < 0.5f || upperRatio > 2f || lowerRatio < 0.5f || lowerRatio > 2f) continue;
            string suffix = isRight ? ".R" : ".L";
            NativeArmRetarget arm = new()
            {
                right = isRight,
                upper = upper,
                elbow = elbow,
                twist = twist,
                hand = hand,
                nativeUpper = nativeUpper,
                nativeElbow = nativeElbow,
                nativeHand = nativeHand,
                middle = bones.FirstOrDefault(t => t != null && t.gameObject.name == "finger3" + suffix),
                thumb = bones.FirstOrDefault(t => t != null && t.gameObject.name == "finger1" + suffix),
                elbowRest = elbow.localPosition,
                twistRest = twist.localPosition,
                handRest = hand.localPosition,
                shoulderHelper = rig.Bone(isRight ? 6 : 12),
                upperRatio = upperRatio,
                lowerRatio = lowerRatio,
                palmLocal = Quaternion.LookRotation(isRight ? Vector3.left : Vector3.right, Vector3.up)
            };
            // Elbow helpers are children of the upper bone, other than the elbow, that sit within
            // 30% of the elbow's local length from it.
            foreach (Transform t in rig.Ids.Select(id => rig.Bone(id)))
            {
                if (t == null || t == elbow || t.parent != upper) continue;
                if (Vector3.Distance(t.localPosition, elbow.localPosition) < elbow.localPosition.magnitude * 0.3f)
                    arm.elbowHelpers.Add((t, t.localPosition));
            }
            arms.Add(arm);
        }
        return arms;
    }
    internal void Apply()
    {
        if (nativeUpper == null || nativeElbow == null || nativeHand == null || hand == null) return;
        // Rest values are scaled rather than current ones, so each call yields the same lengths.
        elbow.localPosition = elbowRest * upperRatio;
        twist.localPosition = twistRest * lowerRatio;
        hand.localPosition = handRest * lowerRatio;
        Vector3 axis = elbowRest.normalized;
        foreach ((Transform helper, Vector3 rest) in elbowHelpers)
            helper.localPosition = rest + axis * (Vector3.Dot(rest, axis) * (upperRatio - 1f));
        Quaternion handRotation = hand.rotation;
        if (middle != null && thumb != null)
        {
            Vector3 aim = middle.position - nativeHand.position;
            // The sign flips for the right side so the cross product points the same way on both
            // mirrored hands.
            Vector3 up = Vector3.Cross(aim, thumb.position - nativeHand.position) * (right ? -1f : 1f);
            // The thresholds keep LookRotation away from near-zero vectors. palmLocal's inverse
            // maps the aim/up frame onto the hand's own axes.
            if (aim.sqrMagnitude > 0.000001f && up.sqrMagnitude > 0.00000001f)
                handRotation = Quaternion.LookRotation(aim, up) * Quaternion.Inverse(palmLocal);
        }
        Re4Rig.SolveLimb(upper, elbow, hand, nativeHand.position, nativeElbow.position);
        // The rotation was taken before the solve and is written after it, so it overrides
        // whatever rotation the hand has after SolveLimb.
        hand.rotation = handRotation;
        // The shoulder helper gets half of the upper bone's local rotation.
        if (shoulderHelper != null) shoulderHelper.localRotation = Quaternion.Slerp(Quaternion.identity, upper.localRotation, 0.5f);
    }
}
