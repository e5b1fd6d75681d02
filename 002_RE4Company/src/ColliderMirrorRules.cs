/*
 * Stateless checks and vector helpers for mirrored ship colliders. AllowedPath whitelists scene
 * paths by exact string. The other helpers validate scales, take per-axis signs and compare a
 * box's eight world corners before and after a change, ignoring corner order.
 */
using System;
using UnityEngine;

namespace RE4Company;

/// <summary>Pure gates for mirrored hangar floor/walls and the ship interactables.</summary>
internal static class ColliderMirrorRules
{
    private static readonly string[] floorNames =
    {
        "Cube (1)", "Cube (2)", "Cube (3)", "Cube (4)",
        "Cube (5)", "Cube (6)", "Cube (7)", "Cube (8)",
    };

    public static bool AllowedPath(string path)
    {
        if (path is "Environment/HangarShip/Cube" or "Environment/HangarShip/ControlDesk.001"
            or "Environment/HangarShip/LightSwitchContainer/PlacementCollider"
            or "Environment/HangarShip/StorageCloset/Cube.000/Cube")
        {
            return true;
        }
        // Besides the four fixed paths, only the eight named children of ShipBottomColliders pass.
        return Array.Exists(floorNames,
            name => path == $"Environment/HangarShip/ShipBottomColliders/{name}");
    }

    /// <summary>
    /// Every axis must be finite and above 0.00001, so zero or negative scales fail.
    /// </summary>
    public static bool Positive(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y)
        && float.IsFinite(v.z) && v.x > 0.00001f && v.y > 0.00001f && v.z > 0.00001f;

    public static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y)
        && float.IsFinite(v.z);

    /// <summary>
    /// Takes the sign of each axis, with zero treated as positive: (-2, 0, 3) gives (-1, 1, 1).
    /// </summary>
    public static Vector3 Flip(Vector3 inherited) => new(inherited.x < 0f ? -1 : 1,
        inherited.y < 0f ? -1 : 1, inherited.z < 0f ? -1 : 1);

    public static Vector3 Multiply(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

    /// <summary>World corners of the equivalent local box.</summary>
    public static Vector3[] Corners(Transform transform, Vector3 center, Vector3 size)
    {
        var corners = new Vector3[8];
        for (var i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose the sign on x, y and z, so i = 5 gives (+0.5, -0.5,
            // +0.5); each of the eight combinations is produced once.
            var local = new Vector3((i & 1) == 0 ? -0.5f : 0.5f,
                (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
            corners[i] = transform.TransformPoint(center + Multiply(size, local));
        }
        return corners;
    }

    public static bool SameCorners(Vector3[] before, Vector3[] after)
    {
        if (before.Length != 8 || after.Length != 8)
        {
            return false;
        }
        // Each after-corner can match only one before-corner, so the two sets must pair up one to
        // one within a squared distance of 1e-8, which is 0.0001 units.
        var used = new bool[8];
        foreach (var point in before)
        {
            if (!Finite(point))
            {
                return false;
            }
            var found = false;
            for (var i = 0; i < 8; i++)
            {
                if (!used[i] && Finite(after[i]) && (point - after[i]).sqrMagnitude < 0.00000001f)
                {
                    used[i] = true;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return false;
            }
        }
        return true;
    }
}
