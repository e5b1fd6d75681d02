/*
 * Places a held weapon in a character rig's grip bone and turns the chest so the weapon points at
 * a target. `Actor` derives a firing flag and a pitch from an `ActorPose` and passes them to
 * `Apply`. `Apply` sends template-0 weapons to `AimAlignment`. For other weapons it measures a
 * correction, applies it to the chest, then remounts the weapon so it follows the rotated chest.
 * While firing, the correction is measured on a temporary aim pose and the animated bones are
 * restored afterwards.
 */
using System.Linq;
using UnityEngine;

namespace RE4Company;

/// <summary>Source-clip grip with a small aim correction toward the target.</summary>
public static class SourceGripAim
{
    public static void Actor(Re4Rig rig, GameObject weapon, Vector3 target, ActorPose pose)
    {
        // Firing lasts from `ShotAt` for the fire clip's length at 30 frames per second. For
        // example, MaxFrame 15 gives a 0.5 s window.
        bool fire = Time.time >= pose.ShotAt && Time.time - pose.ShotAt <
            OriginalMotion.Clip(WeaponSpec.All[pose.Weapon].AnimationBank + "_fire").MaxFrame / 30f;
        Apply(rig, weapon, target, pose.Weapon, fire, Mathf.Clamp(pose.Direction.y, -1f, 1f));
    }

    private static void Mount(Re4Rig rig, GameObject weapon, int index)
    {
        Transform grip = rig.Bone(HeldWeaponRules.For(index).GripBone);
        // Rotation must be set first, because the wrist offset below is converted through the
        // weapon's new rotation and scale.
        weapon.transform.rotation = grip.rotation * Quaternion.Inverse(
            Quaternion.Euler(0, HeldWeaponRules.For(index).Yaw, 0) *
            Quaternion.LookRotation(Vector3.down, Vector3.right));
        var wrist = HeldWeaponRules.Wrist(index);
        weapon.transform.position = grip.position - weapon.transform.TransformVector(
            new Vector3(wrist.X, wrist.Y, wrist.Z));
    }

    private static Quaternion Correction(Re4Rig rig, GameObject weapon, Vector3 target)
    {
        static System.Numerics.Vector3 ToNumerics(Vector3 v) => new(v.x, v.y, v.z);
        Transform chest = rig.Bone(RigBones.Spine2);
        Quaternion current = weapon.transform.rotation;
        // The chest position is expressed in weapon-local space for `AimMath.Align`.
        Vector3 shoulder = weapon.transform.InverseTransformPoint(chest.position);
        System.Numerics.Quaternion q = AimMath.Align(
            ToNumerics(chest.position), ToNumerics(target), ToNumerics(AimLaser.MuzzleLocal(weapon)), ToNumerics(shoulder),
            new(current.x, current.y, current.z, current.w), weapon.transform.lossyScale.x);
        // Returned as a world-space delta from the current rotation, so it can be premultiplied
        // onto the chest.
        return new Quaternion(q.X, q.Y, q.Z, q.W) * Quaternion.Inverse(current);
    }

    public static void Apply(Re4Rig rig, GameObject weapon, Vector3 target, int index,
        bool recoil = false, float pitch = 0)
    {
        if (WeaponSpec.Template(index) == 0) { AimAlignment.Apply(rig, weapon, target, index); return; }
        Transform chest = rig.Bone(RigBones.Spine2);
        // If the chest or grip bone is missing, the weapon is left where it is.
        if (chest == null || rig.Bone(HeldWeaponRules.For(index).GripBone) == null) return;
        Quaternion correction;
        if (recoil)
        {
            // Snapshots every bone's local transform so the firing animation can be restored after
            // measuring.
            var basis = rig.Bones.Select(b => (b.localPosition, b.localRotation, b.localScale)).ToArray();
            string bank = WeaponSpec.All[index].AnimationBank;
            rig.Scene(bank + "_aim", 0);
            // A pitch magnitude of 0.01 or less uses the plain aim pose. Otherwise the pose blends
            // by |pitch| toward the down or up variant, if that clip exists; for example, pitch
            // -0.5 goes halfway to "_aim_down".
            if (Mathf.Abs(pitch) > .01f && OriginalMotion.Exists(bank + (pitch < 0 ? "_aim_down" : "_aim_up")))
            {
                var idle = rig.Bones.Select(b => (b.localPosition, b.localRotation)).ToArray();
                rig.Scene(bank + (pitch < 0 ? "_aim_down" : "_aim_up"), 0);
                for (int i = 0; i < rig.Bones.Length; i++)
                {
                    rig.Bones[i].localPosition = Vector3.Lerp(idle[i].localPosition, rig.Bones[i].localPosition, Mathf.Abs(pitch));
                    rig.Bones[i].localRotation = Quaternion.Slerp(idle[i].localRotation, rig.Bones[i].localRotation, Mathf.Abs(pitch));
                }
            }
            Mount(rig, weapon, index);
            // Measuring on the steady aim pose keeps recoil motion out of the correction.
            correction = Correction(rig, weapon, target);
            for (int i = 0; i < rig.Bones.Length; i++)
            {
                rig.Bones[i].localPosition = basis[i].localPosition;
                rig.Bones[i].localRotation = basis[i].localRotation;
                rig.Bones[i].localScale = basis[i].localScale;
            }
        }
        else correction = Correction(rig, weapon, target);
        // Rotates the chest, then remounts so the weapon follows the corrected chest.
        chest.rotation = correction * chest.rotation;
        Mount(rig, weapon, index);
    }
}
