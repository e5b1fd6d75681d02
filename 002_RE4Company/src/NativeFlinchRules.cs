/*
 * Maps a weapon to a flinch source and turns that source into timing. Duration gives a per-source
 * flinch length capped by the attack interval, and Recovery gives the gap NativeFlinchGate waits
 * after it. External checks whether a type inherits from a named enemy class.
 */
using System;
using ResidentEvil;

namespace RE4Company
{
    public static class NativeFlinchRules
    {
        public static NativeFlinchSource Weapon(int reference, string mode, int motion)
        {
            // A built-in reference picks its source by index, and any unlisted index becomes
            // Handgun without reaching the mode check.
            if (reference >= 0 && reference < WeaponSpec.BuiltinCount)
            {
                switch (reference)
                {
                    case 3:
                    case 14:
                    case 23: return NativeFlinchSource.Automatic;
                    case 7: return NativeFlinchSource.Burst;
                    case 1:
                    case 11:
                    case 12:
                    case 22: return NativeFlinchSource.Shotgun;
                    case 2:
                    case 13:
                    case 21: return NativeFlinchSource.Rifle;
                    case 8:
                    case 9:
                    case 10: return NativeFlinchSource.Magnum;
                    case 15:
                    case 16:
                    case 17:
                    case 18:
                    case 20: return NativeFlinchSource.Explosion;
                    case 19: return NativeFlinchSource.Energy;
                    default: return NativeFlinchSource.Handgun;
                }
            }
            // Other references fall back to the mode string; an unknown mode yields Knife when
            // motion is 2 and Egg otherwise.
            switch (mode)
            {
                case "shotgun": return NativeFlinchSource.Shotgun;
                case "rocket":
                case "mine":
                case "bolt": return NativeFlinchSource.Explosion;
                case "beam": return NativeFlinchSource.Energy;
                case "auto": return NativeFlinchSource.Automatic;
                case "burst": return NativeFlinchSource.Burst;
                default: return motion == 2 ? NativeFlinchSource.Knife : NativeFlinchSource.Egg;
            }
        }

        /// <summary>
        /// A non-finite or non-positive interval gives 0, which NativeFlinchGate.Claim rejects.
        /// Otherwise the base length is capped at 45% of interval and scaled by 0.65 when
        /// resistant: Shotgun at interval 1 gives min(0.9, 0.45) = 0.45, or 0.2925 when resistant.
        /// </summary>
        public static float Duration(NativeFlinchSource source, float interval, bool resistant) => !float.IsFinite(interval) || interval <= 0 ? 0 : Math.Min(source switch
        {
            NativeFlinchSource.Automatic => .15f,
            NativeFlinchSource.Handgun or NativeFlinchSource.Burst => .25f,
            NativeFlinchSource.Knife or NativeFlinchSource.Egg => .2f,
            NativeFlinchSource.Rifle => .65f,
            NativeFlinchSource.Shotgun or NativeFlinchSource.Magnum => .9f,
            NativeFlinchSource.Kick => 1f,
            _ => 1.25f
        }, interval * .45f) * (resistant ? .65f : 1);

        /// <summary>
        /// Takes the largest of 0.5 s, the interval and twice the duration, so duration 0.45 at
        /// interval 1 gives 1.0.
        /// </summary>
        public static double Recovery(float duration, float interval) => Math.Max(.5, Math.Max(interval, 2 * duration));

        /// <summary>
        /// Walks the base-type chain comparing full names, so subclasses also match; a null type
        /// returns false.
        /// </summary>
        public static bool External(Type type)
        {
            for (var current = type; current is not null; current = current.BaseType)
                if (current.FullName == "RE4Ganados.GanadoEnemy") return true;
            return false;
        }
    }
}
