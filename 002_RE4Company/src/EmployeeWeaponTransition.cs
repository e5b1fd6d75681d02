/*
 * Tracks a held weapon and, once it is hidden, returns a fade weight that falls from 1 to 0 over
 * the given duration; an interruption clears the state so no fade follows.
 */
namespace RE4Company;
internal sealed class EmployeeWeaponTransition
{
    private bool armed;
    internal int Weapon { get; private set; } = -1;
    internal float ReleasedAt { get; private set; } = -1000f;
    internal float Update(bool visible, int weapon, bool interrupted, float now, float duration)
    {
        if (interrupted) { armed = false; Weapon = -1; ReleasedAt = -1000f; return 0; }
        if (visible)
        {
            armed = true;
            Weapon = weapon;
            ReleasedAt = -1000f;
            return 0;
        }
        // The release time is stamped only on the first hidden update after being visible.
        if (armed) { armed = false; ReleasedAt = now; }
        if (Weapon < 0 || !(duration > 0)) return 0;
        // Example: with a duration of 0.5 and 0.2 seconds since release, the weight is 1 - 0.4 =
        // 0.6, and it is clamped at 0 after that.
        return (float)System.Math.Max(0, System.Math.Min(1, 1 - (now - ReleasedAt) / duration));
    }
}
