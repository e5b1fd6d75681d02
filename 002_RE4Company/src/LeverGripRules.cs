/*
 * Offsets a lever contact horizontally toward the body by 0.055×scale and upward by 0.015×scale,
 * falling back to +Z.
 */
namespace RE4Company;

using System.Numerics;

// Full-body lever grip.
public static class LeverGripRules
{
    public static Vector3 Wrist(Vector3 contact, Vector3 body, float scale)
    {
        Vector3 flat = body-contact; flat.Y = 0f;
        if(flat.LengthSquared() < 1e-6f) flat = Vector3.UnitZ;
        return contact+Vector3.Normalize(flat)*(.055f*scale)+Vector3.UnitY*(.015f*scale);
    }
}
