/*
 * Rotates a held weapon so its muzzle ray meets a target while its grip stays on the dominant
 * wrist, then re-solves the support arm so its hand keeps its hold. The support hand's pose is
 * captured in weapon space before the turn, and AimMath solves from the muzzle point AimLaser
 * reports.
 */
namespace RE4Company;

using UnityEngine;

// Turns the weapon around the dominant wrist so its muzzle points at the target, then moves the support arm with it.
public static class AimAlignment
{
	public static void Apply(Re4Rig rig, GameObject weapon, Vector3 target, int weaponIndex = 0)
	{
		static System.Numerics.Vector3 ToNumerics(Vector3 p) => new(p.x, p.y, p.z);
		// Grip bone 16 selects the "left" layout (wrist 16, support 10, elbow 8); any other value
		// gives wrist 10, support 16, elbow 14. Without a wrist bone nothing moves.
		bool left = HeldWeaponRules.For(weaponIndex).GripBone == 16; Transform wrist = rig.Bone(left ? 16 : 10), opposite = rig.Bone(left ? 10 : 16);
		if (wrist == null) return;
		Quaternion modelAxes = Quaternion.LookRotation(Vector3.down, Vector3.right);
		Vector3 supportLocal = opposite != null ? weapon.transform.InverseTransformPoint(opposite.position) : Vector3.zero;
		Quaternion currentSupport = opposite != null ? Quaternion.Inverse(weapon.transform.rotation) * opposite.rotation : Quaternion.identity;
		Vector3 muzzleLocal = AimLaser.MuzzleLocal(weapon); System.Numerics.Vector3 dominantWrist = HeldWeaponRules.Wrist(weaponIndex); Vector3 wristLocal = new(dominantWrist.X, dominantWrist.Y, dominantWrist.Z);
		Quaternion current = weapon.transform.rotation;
		System.Numerics.Quaternion desired = AimMath.Align(ToNumerics(wrist.position), ToNumerics(target), ToNumerics(muzzleLocal), ToNumerics(wristLocal), new System.Numerics.Quaternion(current.x, current.y, current.z, current.w),
			weapon.transform.lossyScale.x);
		Quaternion actual = new(desired.X, desired.Y, desired.Z, desired.W);
		// In the left layout the wrist turns by the same delta as the weapon; otherwise it is set
		// from the new weapon rotation and a fixed axis change.
		wrist.rotation = left ? actual * Quaternion.Inverse(current) * wrist.rotation : actual * modelAxes;
		weapon.transform.rotation = actual;
		// Coincide the dominant grip with the wrist first.
		weapon.transform.position = wrist.position - weapon.transform.TransformVector(wristLocal);

		if (opposite != null)
		{
			Transform dominantElbow = rig.Bone(left ? 8 : 14);
			Vector3 dominantPole = dominantElbow != null ? dominantElbow.position : rig.transform.position + rig.transform.right;
			rig.Arm(left, rig.transform.InverseTransformPoint(weapon.transform.TransformPoint(supportLocal)),
				rig.transform.InverseTransformPoint(dominantPole), actual * currentSupport);
		}
	}
}
