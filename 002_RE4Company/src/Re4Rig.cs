/*
 * Poses a humanoid bone rig addressed by numeric bone id: a procedural walk, two-bone IK for legs
 * and arms, and hand-off to OriginalMotion for scene clips and player poses. Initialize lazily
 * maps Ids to Bones and records rest positions, rest rotations and the rest positions of both feet
 * in rig space. BasePose, Scene and Player do nothing while SharedRig is set. BasePose measures
 * horizontal movement between calls to derive gait blend, direction and phase, then places the
 * feet through Leg, LegTarget and SolveLimb.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RE4Company;

public sealed class Re4Rig : MonoBehaviour
{
    public Re4Rig? SharedRig;
    public string MotionBank = "pl00";
    public Transform[] Bones = Array.Empty<Transform>();
    /// <summary>
    /// Ids[i] is the id of Bones[i]; Initialize indexes both arrays together.
    /// </summary>
    public int[] Ids = Array.Empty<int>();
    readonly Dictionary<int, Transform> map = new();
    Vector3[] rest = Array.Empty<Vector3>();
    Quaternion[] restRotations = Array.Empty<Quaternion>();
    Vector3 last;
    bool initialized, tracked;
    float blend, phase;
    Vector3 movement = Vector3.back;
    Vector3 rightRest, leftRest;
    OriginalMotion? original;

    public Transform? Bone(int id) { Initialize(); return map.TryGetValue(id, out var transform) ? transform : null; }

    void Initialize()
    {
        // Runs once; a rig with no bones stays uninitialized and is retried on the next call.
        if (initialized || Bones.Length == 0) return;
        initialized = true;
        rest = new Vector3[Bones.Length];
        restRotations = new Quaternion[Bones.Length];
        for (int i = 0; i < Bones.Length; i++)
        {
            map[Ids[i]] = Bones[i]; rest[i] = Bones[i].localPosition;
            restRotations[i] = Bones[i].localRotation;
        }
        // Ids 20 and 24 are the right and left feet in LegTarget, and their rest points are the
        // neutral targets used by Leg.
        if (map.TryGetValue(20, out Transform right)) rightRest = transform.InverseTransformPoint(right.position);
        if (map.TryGetValue(24, out Transform left)) leftRest = transform.InverseTransformPoint(left.position);
    }

    public void ResetBindPose(bool upperOnly = false)
    {
        Initialize();
        for (int i = 0; i < Bones.Length; i++)
            if (!upperOnly || Ids[i] is >= 5 and < 18)
            { Bones[i].localPosition = rest[i]; Bones[i].localRotation = restRotations[i]; }
    }

    void Rotate(int id, float x = 0, float y = 0, float z = 0)
    {
        // Replaces the bone's local rotation outright; unknown ids are ignored.
        if (map.TryGetValue(id, out Transform transform)) transform.localRotation = Quaternion.Euler(x, y, z);
    }

    public void Walk(bool alive, bool stagger) => BasePose(alive, stagger, 0);

    void BasePose(bool alive, bool stagger, float drop = 0)
    {
        if (SharedRig != null) return; Initialize();
        if (!initialized) return;
        float dt = Mathf.Max(Time.deltaTime, .001f);
        Vector3 delta = transform.position - last;
        delta.y = 0;
        // The first call and any jump of .5 units or more in one frame count as no movement.
        float distance = tracked && delta.magnitude < .5f ? delta.magnitude : 0;
        tracked = true; last = transform.position;
        // Clamping to .01 avoids dividing by zero on a collapsed scale.
        float sizeScale = Mathf.Max(.01f, transform.lossyScale.y);
        float crouch = Mathf.Clamp01(drop * sizeScale);
        // Full blend is reached at 2 units per second, and blend moves at most 3 per second. For
        // example, 1 unit per second targets .5.
        blend = Mathf.MoveTowards(blend, alive && !stagger ? Mathf.Clamp01(distance / dt / 2f) : 0, dt * 3);
        if (distance > .001f)
            movement = Vector3.Lerp(movement, transform.InverseTransformDirection(delta.normalized), 1 - Mathf.Exp(-dt * 8));
        phase = MotionRules.AdvanceGait(phase, alive && !stagger ? distance / sizeScale : 0, dt, crouch);
        // Resets every bone before posing so offsets never accumulate; rotations go to identity,
        // not the recorded rest rotations.
        for (int i = 0; i < Bones.Length; i++) { Bones[i].localPosition = rest[i]; Bones[i].localRotation = Quaternion.identity; }
        float armSwing = Mathf.Sin(phase) * blend;
        // Upper arms 7 and 13 are lowered ±76 degrees and swing in opposite directions.
        Rotate(7, -armSwing * 7, 0, 76); Rotate(13, armSwing * 7, 0, -76);
        Rotate(2, stagger ? -20 : -3 * crouch, Mathf.Sin(phase) * 2 * blend, stagger ? 9 : Mathf.Sin(phase) * 1.2f * blend);
        // The root drops by drop plus a bob that repeats twice per gait cycle.
        if (map.TryGetValue(0, out Transform root)) root.localPosition += new Vector3(0, -drop - blend * (.05f + Mathf.Cos(phase * 2) * .006f), crouch * .045f);
        Leg(true, phase, blend, crouch);
        // The left leg runs half a cycle behind the right.
        Leg(false, phase + Mathf.PI, blend, crouch);
    }

    void Leg(bool right, float cycle, float weight, float crouch)
    {
        var (sideways, lift) = MotionRules.FootStep(cycle, weight, crouch);
        // The foot target is the rest foot point, shifted along the smoothed movement direction
        // and raised by lift.
        Vector3 target = (right ? rightRest : leftRest) + movement * sideways + Vector3.up * lift;
        LegTarget(right, target);
    }

    void LegTarget(bool right, Vector3 localTarget)
    {
        // The null-forgiving operator only silences warnings, and missing bones are still caught
        // on the next line.
        Transform upper = Bone(right ? 18 : 22)!, lower = Bone(right ? 19 : 23)!, foot = Bone(right ? 20 : 24)!;
        if (upper == null || lower == null || foot == null) return;
        Vector3 target = transform.TransformPoint(localTarget);
        // A pole .7 units back from the target in rig space sets which way the knee bends.
        SolveLimb(upper, lower, foot, target, transform.TransformPoint(localTarget + Vector3.back * .7f));
        foot.rotation = transform.rotation;
    }

    public void Arm(bool right, Vector3 localTarget, Vector3 localPole, Quaternion handRotation)
    {
        Transform upper = Bone(right ? 7 : 13)!, lower = Bone(right ? 8 : 14)!, hand = Bone(right ? 10 : 16)!;
        if (upper == null || lower == null || hand == null) return;
        SolveLimb(upper, lower, hand, transform.TransformPoint(localTarget), transform.TransformPoint(localPole));
        hand.rotation = handRotation;
        Transform clavicle = Bone(right ? 6 : 12)!;
        // The clavicle takes half of the upper arm's local rotation.
        if (clavicle != null) clavicle.localRotation = Quaternion.Slerp(Quaternion.identity, upper.localRotation, .5f);
    }

    public static void SolveLimb(Transform upper, Transform elbow, Transform end, Vector3 target, Vector3 pole)
    {
        float upperLength = Vector3.Distance(upper.position, elbow.position), lowerLength = Vector3.Distance(elbow.position, end.position);
        Vector3 delta = target - upper.position;
        // Reach is clamped to what the two lengths can form. Lengths .4 and .3 allow .101 to .699.
        float distance = Mathf.Clamp(delta.magnitude, Mathf.Abs(upperLength - lowerLength) + .001f, upperLength + lowerLength - .001f);
        Vector3 direction = delta.normalized;
        // Falls back to straight down when the target sits on the shoulder or hip.
        if (direction.sqrMagnitude < .01f) direction = Vector3.down;
        target = upper.position + direction * distance;
        Vector3 bend = Vector3.ProjectOnPlane(pole - upper.position, direction).normalized;
        // If the pole lies on the reach line, the upper bone's right axis supplies the bend.
        if (bend.sqrMagnitude < .01f) bend = Vector3.ProjectOnPlane(upper.right, direction).normalized;
        float along = MotionRules.ElbowAlong(upperLength, lowerLength, distance);
        // Lateral offset by Pythagoras, with the upper length as hypotenuse.
        float lateral = Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - along * along));
        Vector3 elbowTarget = upper.position + direction * along + bend * lateral;

        // The upper bone is rotated first, which moves the elbow and end, so the second rotation
        // reads their updated positions.
        upper.rotation = Quaternion.FromToRotation(elbow.position - upper.position, elbowTarget - upper.position) * upper.rotation;
        elbow.rotation = Quaternion.FromToRotation(end.position - elbow.position, target - elbow.position) * elbow.rotation;
    }

    /// <summary>
    /// Stays true until OriginalMotion has been created.
    /// </summary>
    public bool WeaponAimReady => original?.AimReady ?? true;
    public void Scene(string clip, float frame)
    {
        if (SharedRig != null) return; Initialize();
        (original ??= new OriginalMotion(this)).Scene(clip, frame);
    }

    public void Player(ActorPose pose, GameObject? weapon, float crouchDrop = 0)
    {
        if (SharedRig != null) return; Initialize();
        (original ??= new OriginalMotion(this)).Player(pose, weapon, crouchDrop);
    }
}
