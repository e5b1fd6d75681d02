namespace RE4Company;

using System.Numerics;

// Iteratively turns the weapon so the ray along its forward axis, starting at the muzzle, reaches the target.
public static class AimMath
{
	public static Quaternion Align(Vector3 hand, Vector3 target, Vector3 muzzle, Vector3 wrist, Quaternion rotation, float scale)
	{
		// Turning moves the ray origin, so up to eight refinements run. The loop stops early once
		// the origin is within 1 cm of the target.
		for (int step = 0; step < 8; step++)
		{
			// Only the muzzle's sideways offset from the wrist moves the ray origin.
			Vector3 offset = new(muzzle.X - wrist.X, muzzle.Y - wrist.Y, 0f);
			Vector3 origin = hand + Vector3.Transform(offset * scale, rotation);
			Vector3 toTarget = target - origin;
			if (toTarget.LengthSquared() < .0001f) break;
			Vector3 forward = Vector3.Transform(Vector3.UnitZ, rotation);
			Vector3 wanted = Vector3.Normalize(toTarget);
			float cos = System.Math.Clamp(Vector3.Dot(forward, wanted), -1f, 1f);
			Quaternion turn;
			// Near 180 degrees the cross product vanishes, so the weapon turns a half circle about
			// any axis perpendicular to forward.
			if (cos < -.9999f)
			{
				Vector3 axis = Vector3.Cross(forward, Vector3.UnitY);
				if (axis.LengthSquared() < .001f) axis = Vector3.Cross(forward, Vector3.UnitX);
				turn = Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), System.MathF.PI);
			}
			else turn = Quaternion.Normalize(new Quaternion(Vector3.Cross(forward, wanted), 1f + cos));
			rotation = Quaternion.Normalize(turn * rotation);
		}
		return rotation;
	}
}
