using System;
using UnityEngine;

namespace RE4Company;

/// <summary>Host impact path; addons can override before native settlement.</summary>
public static class CombatImpact
{
    /// <summary>
    /// Set by addons; null means no override at that stage.
    /// </summary>
    public static Func<ulong, EnemyAI, int, Vector3, Vector3, string, bool> Override;
    public static Func<ulong, EnemyAI, object, Vector3, Vector3, string, bool> WeaponOverride;
    public static Func<ulong, float> HoldAge;
    public static Func<ulong, bool> Escaping;
    public static Func<ulong, bool> CanBreakFree;
    public static Func<ulong, string> CaptureClip;
    public static Func<ulong, Vector3[]> CaptureCamera;
    public static Func<ulong, EnemyAI, int, Vector3, bool> Consumable;

    /// <summary>Resolve the hit kind from the shooter's current weapon.</summary>
    public static string Kind(ulong client)
    {
        if (!Session.Instance.Players.TryGetValue(client, out var l))
        {
            // An unknown client is treated as a plain bullet.
            return "bullet";
        }
        // The weapon index is clamped into the array, so a stale index picks the nearest spec.
        var spec = WeaponSpec.All[Mathf.Clamp(l.Weapon, 0, WeaponSpec.All.Length - 1)];
        if (spec.Mode == "shotgun")
        {
            return "shotgun";
        }
        return spec.Motion == 2 || spec.Mode == "pierce" ? "heavy" : "bullet";
    }

    /// <summary>Offers a gun hit to addon overrides before native damage.</summary>
    public static void Hit(ulong client, EnemyAI enemy, int power, Vector3 direction,
        Vector3 point, string kind)
    {
        // Order is weapon override, damage override, addon bridge, then native damage. The first
        // handler returning true ends the hit.
        var shot = WeaponShots.Current;
        if (shot != null
            && (WeaponOverride?.Invoke(client, enemy, shot, direction, point, kind) ?? false))
        {
            return; // an addon consumed the weapon shot
        }
        // Overrides receive power / 28 rounded, with a minimum of 1. Power 100 gives 4, and power
        // 10 gives 1.
        var damage = Mathf.Max(1, Mathf.RoundToInt(power / 28f));
        if (Override?.Invoke(client, enemy, damage, direction, point, kind) ?? false)
        {
            return; // an addon consumed the hit
        }
        if (AddonBridge.Damage(client, enemy, power, direction, point, kind))
        {
            return; // its handler owns the server hit
        }
        DamageScale.GunHit(client, enemy, power, direction, kind, point);
    }

    /// <summary>Owner's exact press age, or negative when not pressed.</summary>
    public static float Held(ulong client) => HoldAge?.Invoke(client) ?? -1f;
}
