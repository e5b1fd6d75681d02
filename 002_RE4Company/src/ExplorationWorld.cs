/*
 * Holds crate state and the rules for exploration rewards. CrateFrame is serializable per-crate
 * data. ExplorationAim moves an aim point onto the nearest crate, hanging treasure or mine hit
 * along the camera ray. ExplorationRules turns 0 to 99 rolls into rewards and checks object
 * budgets and one-time crate claims.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
namespace RE4Company;
[Serializable]
public sealed class CrateFrame
{
    public int Id, Roll;
    public Vector3 Position;
    public float Yaw;
    public bool Broken, ShipSample;
}
internal static class ExplorationAim
{
    public static Vector3 Target(Camera camera, Vector3 current)
    {
        float distance = Vector3.Distance(camera.transform.position, current);
        // The ray uses layer mask 64, includes triggers, stops at the current aim distance, and
        // checks hits nearest first.
        foreach (RaycastHit hit in Physics.RaycastAll(camera.transform.position, camera.transform.forward, distance, 64, QueryTriggerInteraction.Collide)
            .OrderBy(h => h.distance))
            if (hit.collider.GetComponentInParent<Re4CrateTarget>() != null || hit.collider.GetComponentInParent<Re4HangingTreasureTarget>() != null ||
                hit.collider.GetComponentInParent<Re4MineTarget>() != null) return hit.point;
        return current;
    }
}
public static class ExplorationRules
{
    /// <summary>
    /// Rolls are clamped to 0 to 99. For example, 50 gives 15 handgun ammo, and 95 or above gives
    /// an empty kind with a count of 0.
    /// </summary>
    public static (string Item, int Count) Reward(int roll) => Math.Clamp(roll, 0, 99) switch {
        < 18 => ("Pesetas", 1500),
        < 22 => ("Hand grenade", 1),
        < 26 => ("Incendiary grenade", 1),
        < 30 => ("Flash grenade", 1),
        < 40 => ("Treasure", 1),
        < 55 => ("Handgun ammo", 15),
        < 65 => ("Shotgun shells", 5),
        < 75 => ("Rifle ammo", 5),
        < 85 => ("TMP ammo", 30),
        < 90 => ("Green herb", 1),
        < 95 => ("Red herb", 1),
        _ => ("", 0)
    };
    /// <summary>
    /// Example: 40 loose plus 20 intact plus 1 additional is 61, which is within 64; any negative
    /// argument fails.
    /// </summary>
    public static bool Budget(int loose, int intact, int additional = 1, int maximum = 64)
        => loose >= 0 && intact >= 0 && additional >= 0 && loose + intact + additional <= maximum;
    public static int Count(int configured) => Math.Clamp(configured, 0, 12);
    /// <summary>
    /// The bands cover 40, 30, 20 and 10 of the 100 roll values.
    /// </summary>
    public static int RareWeapon(int roll) => Math.Clamp(roll, 0, 99) switch { < 40 => 0, < 70 => 1, < 90 => 4, _ => 8 };
    /// <summary>
    /// Only the host can claim, only after landing, and only once, because setting broken makes
    /// every later call return false.
    /// </summary>
    public static bool Claim(ref bool broken, bool host, bool landed)
    {
        if (broken || !host || !landed) return false;
        broken = true; return true;
    }
    public static int SupplySlots(string kind) => kind.IndexOf("herb", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 2;
    public static int ExplorationSlots(int configured) => Count(configured) * 2;
    /// <summary>
    /// Rolls 0 to 49 spawn supplies, while negative rolls and rolls of 50 or more do not.
    /// </summary>
    public static bool SupplySpawn(int roll) => roll is >= 0 and < 50;
    /// <summary>
    /// Mercenaries always get full stamina; otherwise the after value is kept and before is
    /// ignored.
    /// </summary>
    public static float Stamina(float before, float after, bool merc) => merc ? 1f : after;
}
[Serializable]
internal sealed class ExplorationArt
{
    public float burst, random, rotation, gravity;
    public string[] fragments = Array.Empty<string>();
    public float damping = 1;
    /// <summary>
    /// The arrays default to empty rather than null, and damping defaults to 1.
    /// </summary>
    public float[] bounce = Array.Empty<float>(), center = Array.Empty<float>();
}
