/*
 * A point on a ship path; Horizontal measures distance in the XZ plane and ignores height, so
 * (0,5,0) to (3,0,4) gives 5.
 */
using System;

namespace RE4Company;

public readonly struct ShipPathPoint(float x, float y, float z)
{
    public readonly float X = x, Y = y, Z = z;

    public static float Horizontal(ShipPathPoint a, ShipPathPoint b)
        => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
}
