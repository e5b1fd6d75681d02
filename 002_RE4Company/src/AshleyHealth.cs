/*
 * Converts the companion's health between an internal scale capped at Initial (2400) and a display
 * scale six times coarser, capped at 400. Damage, saving, restoring and clamping all go through
 * these helpers, which keeps the two health values on an AshleyFrame in step.
 */
using System;

namespace RE4Company;

public static class AshleyHealth
{
    public const int Maximum = 400;
    public const int Initial = 2400;
    public const int Rank = 1;
    public const int UnitsPerDisplay = 6;

    /// <summary>
    /// Scales damage to 60% and truncates: 10 becomes 6, and zero or negative damage gives 0.
    /// </summary>
    public static int RankDamage(int native)
        => native > 0 ? (int)Math.Min(int.MaxValue, (double)(native * 0.6f)) : 0;

    /// <summary>
    /// Rounds up so any remaining health shows at least 1: native 7 gives (7+5)/6 = 2, and native 0
    /// gives 0.
    /// </summary>
    public static int Display(int native)
        => (int)Math.Min(int.MaxValue, (Math.Max(0, native) + UnitsPerDisplay - 1L) / UnitsPerDisplay);

    public static int FromDisplay(int health)
        => (int)Math.Min(Initial, Math.Max(0, health) * (long)UnitsPerDisplay);

    /// <summary>
    /// A negative NativeHealth means only display Health is usable, so that value is multiplied by
    /// 6; a HealthVersion below 1 multiplies by 4 again. Example: Health 100, NativeHealth -1,
    /// version 0 gives 600, then 2400, then clamped to 2400.
    /// </summary>
    public static int Restore(SavedAshley save)
    {
        long value = save.NativeHealth < 0 ? Math.Max(0, save.Health) * (long)UnitsPerDisplay : Math.Max(0, save.NativeHealth);
        if (save.HealthVersion < 1)
            value *= 4L;
        return (int)Math.Clamp(value, 0L, Initial);
    }

    public static bool Wounded(int nativeHealth)
        => nativeHealth < Initial / 2;

    public static int After(int health, int damage)
        => Math.Max(0, health - Math.Max(0, damage));

    public static void Normalize(AshleyFrame frame)
    {
        frame.NativeHealth = Math.Clamp(frame.NativeHealth, 0, Initial);
        frame.Health = Display(frame.NativeHealth);
    }

    public static void Hit(AshleyFrame frame, int nativeDamage)
    {
        frame.NativeHealth = After(frame.NativeHealth, nativeDamage);
        frame.Health = Display(frame.NativeHealth);
    }

    public static int FromLethalDamage(int amount)
        => (int)Math.Min(int.MaxValue, Math.Max(0, amount) * (long)UnitsPerDisplay);
}
