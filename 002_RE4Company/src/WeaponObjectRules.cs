/*
 * Pure helpers that choose the template-5 weapon object clip and the frame to show.
 */
using System;

namespace RE4Company;

public static class WeaponObjectRules
{
    public static string Clip(bool visible, bool firing, bool reload, bool empty, bool beganEmpty)
    {
        if (visible && reload) return beganEmpty ? "wep03_object_reload_empty_0" : "wep03_object_reload_loaded_0";
        if (visible && firing) return empty ? "wep03_object_empty_fire" : "wep03_object_fire";
        return empty ? "wep03_object_empty_rest" : "wep03_object_rest";
    }
    /// <summary>
    /// Progress is clamped to 0..1, and duration is floored at 0.001 against division by zero; 0.5
    /// of 2 with maxFrame 40 gives frame 10.
    /// </summary>
    public static float Frame(float elapsed, float duration, float maxFrame)
        => Math.Max(0f, Math.Min(1f, elapsed / Math.Max(0.001f, duration))) * Math.Max(0f, maxFrame);
}
