/*
 * Maps internal health to HUD gauge angles and a three-step condition level, and decides whether
 * the local client should see the gauge.
 */
using System;

namespace RE4Company;

public static class AshleyHudRules
{
    public const float MaskAngle = 90f;

    public static float GaugeHealth(float native)
        => Math.Clamp(native, 0f, AshleyHealth.Initial) * 0.5f;

    /// <summary>
    /// Gauge health from 0 to 600 sweeps the first segment from 88° to 178°. Above 600 that segment
    /// is pinned at 180, and SecondAngle takes over, running from -180 at 600 to -90 at 1200
    /// (native 2400).
    /// </summary>
    public static float FirstAngle(float native)
    {
        float health = GaugeHealth(native);
        return health > 600f ? 180f : health / 200f * 30f + 88f;
    }

    public static float SecondAngle(float native)
        => (GaugeHealth(native) / 200f - 3f) * 30f - 180f;

    public static bool SecondVisible(float native)
        => GaugeHealth(native) > 600f;

    /// <summary>
    /// Native health above 1800 gives 0, above 600 gives 1, and anything else gives 2.
    /// </summary>
    public static int Condition(int native)
        => native > 1800 ? 0 : native > 600 ? 1 : 2;

    /// <summary>
    /// The leader sees the gauge only while no separate HUD owner is set.
    /// </summary>
    public static bool Visible(AshleyFrame frame, ulong local)
        => frame.Rescued && frame.NativeHealth > 0 && (frame.HudOwner == local
            || frame.HudOwner == AshleyRules.NoLeader && frame.Leader == local)
            && frame.Mode is not AshleyMode.Absent and not AshleyMode.Cowering and not AshleyMode.Dead;
}
