/*
 * Places props on an animated rig. GrenadeHand attaches, swaps and shows or hides a grenade model
 * in the right hand from each ActorPose. HeldWeaponPlacement drives support-hand IK toward a
 * weapon-relative point when SupportIK allows it. HeldWeaponRules supplies per-weapon grip
 * offsets, lengths and scale factors keyed by template index, which HeldWeaponProfile carries.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace RE4Company;

internal sealed class GrenadeHand : MonoBehaviour
{
    private string kind = "";
    private GameObject? model;
    public GameObject? Model => model;

    public static void Present(Re4Rig rig, ActorPose pose)
    {
        GrenadeHand? owner = rig.GetComponent<GrenadeHand>();
        // No component is added for a pose without a grenade, so rigs that never hold one stay
        // untouched.
        if (owner == null && pose.Grenade.Length == 0) return;
        owner ??= rig.gameObject.AddComponent<GrenadeHand>();
        // The model is rebuilt only when the grenade kind changes; an empty kind just removes it.
        if (owner.kind != pose.Grenade)
        {
            if (owner.model != null) Destroy(owner.model);
            owner.model = null;
            owner.kind = pose.Grenade;
            if (owner.kind.Length > 0)
            {
                owner.model = Assets.Model(CampaignConsumables.Model(owner.kind));
                // Falls back to the rig root when the right-hand bone is missing.
                owner.model.transform.SetParent(rig.Bone(RigBones.RightHand) ?? rig.transform, false);
                // Start at the carried fist. The bone's authored position is not its visible grip.
                owner.model.transform.localPosition = new Vector3(-0.095f, -0.03f, -0.005f);
                owner.model.transform.localRotation = Quaternion.AngleAxis(-90f, Vector3.right);
                owner.model.transform.localScale = Vector3.one * (OriginalPickupRules.Egg(owner.kind) ? 0.5f : 1f);
            }
        }
        // Hidden while climbing or capturing and during any non-grenade action. During a grenade
        // action it shows only while OriginalGrenadeRules.InHand accepts the age scaled by 30.
        bool throwing = pose.Acting && pose.Action.StartsWith("grenade");
        if (owner.model != null)
            owner.model.SetActive(!pose.Climbing && !pose.Action.StartsWith("capture") && (!pose.Acting || throwing) && (!throwing || OriginalGrenadeRules.InHand(pose.Age * 30f, pose.Action == "grenade")));
    }
}

public static class HeldWeaponPlacement
{
    public static void Support(Re4Rig rig, GameObject weapon, ActorPose pose)
    {
        // Returns early when unarmed, climbing, reloading, knifing or kicking, or when a Motion 0
        // weapon is held without aiming.
        if (!pose.Armed || pose.Climbing || (pose.Acting && (pose.Action is "reload" or "knife" or "kick") ||
            (!pose.Aiming && WeaponSpec.All[pose.Weapon].Motion == 0))) return;
        if (!HeldWeaponRules.SupportIK(pose.Weapon)) return;

        // A profile whose grip bone is 16 switches the chain to bones 10 and 8 and passes true to
        // Arm.
        bool leftGrip = HeldWeaponRules.For(pose.Weapon).GripBone == 16;
        Transform? grip = rig.Bone(leftGrip ? 10 : 16);
        Transform? support = rig.Bone(leftGrip ? 8 : 14);
        if (grip == null) return;

        System.Numerics.Vector3 offset = HeldWeaponRules.For(pose.Weapon).Support;
        Vector3 target = weapon.transform.TransformPoint(new Vector3(offset.X, offset.Y, offset.Z));
        // Without a support bone the bend hint is one unit to the rig's right. Both points are
        // converted into rig-local space for Arm.
        Vector3 bend = support != null ? support.position : rig.transform.position + rig.transform.right;
        rig.Arm(leftGrip, rig.transform.InverseTransformPoint(target), rig.transform.InverseTransformPoint(bend), grip.rotation);
    }
}

public readonly struct HeldWeaponProfile
{
    public readonly float Length;
    public readonly System.Numerics.Vector3 Grip;
    public readonly System.Numerics.Vector3 Support;
    public readonly float Yaw;
    public readonly int GripBone;
    public HeldWeaponProfile(float length, System.Numerics.Vector3 grip, System.Numerics.Vector3 support, float yaw = 0f, int gripBone = RigBones.RightHand) =>
        (Length, Grip, Support, Yaw, GripBone) = (length, grip, support, yaw, gripBone);
}

public static class HeldWeaponRules
{
    public static bool OriginalMount(int index) => index >= 0 && index < WeaponSpec.All.Length;
    public static System.Numerics.Vector3 Wrist(int index) =>
        WeaponSpec.Template(index) == 0 ? new(0.005f, 0f, 0.005f) : System.Numerics.Vector3.Zero;

    /// <summary>Support-hand IK is disabled for every weapon.</summary>
    public static bool SupportIK(int index) => false;

    public static HeldWeaponProfile For(int index)
    {
        // Indices are first mapped to their template, so several can share one profile; anything
        // outside the built-in range throws.
        index = WeaponSpec.Template(index);
        if (index is < 0 or >= WeaponSpec.BuiltinCount) throw new System.ArgumentOutOfRangeException(nameof(index));
        // Motion 0 selects a deeper support point and a much shorter grip depth, 0.025 against 0.3
        // for longer weapons.
        bool handgun = WeaponSpec.All[index].Motion == 0;
        var depth = handgun ? 0.075f : 0.055f;
        var support = new System.Numerics.Vector3(-0.02f, handgun ? -0.025f : -0.035f, depth);
        var grip = handgun
            ? new System.Numerics.Vector3(-0.03f, -0.015f, 0.025f)
            : new System.Numerics.Vector3(index is 3 or 23 ? -0.025f : -0.025f,
                index is 3 or 23 ? -0.02f : -0.02f, index is 3 or 23 ? 0.16f : 0.3f);
        if (index is >= 16 and <= 18)
        {
            support = new(-0.02f, -0.065f, 0f);
            grip = new(-0.025f, -0.04f, 0.35f);
        }
        if (index == 19) grip = new(-0.035f, -0.035f, 0.24f);
        if (index == 20) grip = new(-0.025f, -0.02f, 0.16f);
        // Index 21 returns early with its own offsets, a 180-degree yaw and grip bone 16.
        if (index == 21)
            return new(lengths[index], new(0.025f, -0.015f, 0f), new(-0.025f, -0.015f, -0.3f), 180f, 16);
        if (index == 22) { support = new(-0.02f, -0.045f, -0.135f); grip = new(-0.025f, -0.02f, 0.36f); }
        if (index == 23) { support = new(-0.02f, -0.035f, 0.055f); grip = new(-0.025f, -0.02f, 0.16f); }
        return new(lengths[index], support, grip, 0f, WeaponRigRules.Parents[index]);
    }

    /// <summary>
    /// Factor that rescales a model of length actual to target: 0.5 to 1.05 gives 2.1. A tiny or
    /// non-finite input gives 1.
    /// </summary>
    public static float Scale(float actual, float target) => actual > 0.001f && float.IsFinite(actual) && float.IsFinite(target) ? target / actual : 1f;
    /// <summary>
    /// Target lengths indexed by template index, 24 entries.
    /// </summary>
    private static readonly float[] lengths =
        [0.240f, 1.000f, 1.080f, 0.350f, 0.230f, 0.290f, 0.230f, 0.520f,
         0.330f, 0.285f, 0.420f, 1.000f, 0.720f, 1.000f, 0.860f,
         0.900f, 1.050f, 1.050f, 1.050f, 0.850f, 0.600f, 1.300f, 0.500f, 0.350f];
}
