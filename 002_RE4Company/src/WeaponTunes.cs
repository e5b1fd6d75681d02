/*
 * Derives weapon stats and upgrade prices per level. Each query first checks for an addon
 * definition, whose upgrade steps and base values answer it. Otherwise tunable built-in weapons
 * read the RetailTune tables, and the rest fall back to WeaponSpec. Categories are 0 power, 1
 * interval, 2 reload and 3 capacity throughout.
 */
using System;
using System.Linq;
using ResidentEvil.API;

namespace RE4Company;

public static class WeaponTunes
{
    private static WeaponDefinition Custom(int index) => index >= 0 && index < WeaponSpec.All.Length ? WeaponSpec.All[index].Addon : null;
    private static WeaponUpgradeStep[] Steps(int index, int category) => Custom(index)?.Upgrades.Where(s => (int)s.Stat == category).ToArray() ?? Array.Empty<WeaponUpgradeStep>();
    private static float Value(int index, int category, int level)
    {
        var weapon = Custom(index); var steps = Steps(index, category);
        // Level n uses step n-1, clamped to the last step, so level 5 with three steps reads step
        // 2; level 0 or no steps gives the base value.
        return level > 0 && steps.Length > 0 ? steps[Math.Clamp(level - 1, 0, steps.Length - 1)].Value : category switch { 2 => weapon.ReloadSeconds, 1 => weapon.Interval, 0 => weapon.Damage, _ => weapon.Capacity };
    }

    /// <summary>
    /// Built-ins 14 and 16 through 23 are never tunable.
    /// </summary>
    public static bool Tunable(int weapon) => Custom(weapon) is WeaponDefinition custom ? custom.Upgrades.Count > 0 : weapon is >= 0 and < WeaponSpec.BuiltinCount && weapon is not 14 and not (>= 16 and <= 23);
    /// <summary>
    /// Built-in maxima are the retail table value minus one, floored at zero.
    /// </summary>
    public static int Maximum(int weapon, int category) => Custom(weapon) != null ? Steps(weapon, category).Length : Tunable(weapon) ? Math.Max(0, RetailTune.Maximum[weapon][category] - 1) : 0;
    public static int Capacity(int weapon, int level, bool exclusive = false)
    {
        if (Custom(weapon) != null) return (int)Value(weapon, 3, level);
        if (exclusive && weapon is 7 or 12) return 100;
        if (exclusive && weapon == 10) return 999;
        return Tunable(weapon) ? RetailTune.Capacity[weapon][Math.Clamp(level, 0, Maximum(weapon, 3))] : WeaponSpec.All[weapon].Capacity;
    }
    public static int TransferMagazineLimit(int weapon, int level, bool exclusive)
    {
        int maximum = Capacity(weapon, level, exclusive);
        if (Custom(weapon) != null || exclusive || level < 0) return maximum;
        // Counts consecutive positive shop capacity entries, up to three and up to level.
        int owned = 0; while (owned < Math.Min(level, 3) && OriginalShop.Capacity[weapon][owned] > 0) owned++;
        var spec = WeaponSpec.All[weapon];
        // Each counted step adds 10 rounds for motion 3, otherwise 2; base 10 at level 2 with two
        // steps gives 14, unless Capacity is larger.
        return Math.Max(maximum, spec.Capacity + (spec.Infinite ? 0 : owned * (spec.Motion == 3 ? 10 : 2)));
    }
    public static double Power(int weapon, int level, bool exclusive = false)
    {
        var spec = WeaponSpec.All[weapon];
        if (Custom(weapon) != null) return Value(weapon, 0, level);
        if (!Tunable(weapon) || weapon == 15) return spec.Power;
        // Scales the spec power by the level entry over the level-0 entry, so entries 10 and 15 at
        // level 2 turn power 1.0 into 1.5; exclusive reads entry 6.
        var table = RetailTune.Power[weapon]; return spec.Power * table[exclusive ? 6 : Math.Clamp(level, 0, Maximum(weapon, 0))] / table[0];
    }
    public static float Interval(int weapon, int level, bool exclusive = false)
    {
        // Retail interval entries are divided by 30, so 15 becomes 0.5; exclusive weapon 13 always
        // reads entry 1.
        if (Custom(weapon) != null) return Value(weapon, 1, level);
        else return exclusive && weapon == 13 ? (float)(RetailTune.Interval[weapon][1] / 30d) : !Tunable(weapon) ? WeaponSpec.All[weapon].Interval : (float)(RetailTune.Interval[weapon][Math.Clamp(level, 0, Maximum(weapon, 1))] / 30d);
    }
    public static float Reload(int weapon, int level) => Custom(weapon) != null ? Value(weapon, 2, level) : Tunable(weapon) ? (float)(RetailTune.Reload[weapon][Math.Clamp(level, 0, Maximum(weapon, 2))] / 30d) : WeaponSpec.All[weapon].Reload;
    // Shotgun firepower is scaled by distance from 6 m onward.
    public static double DistanceRatio(int weapon, int level, bool exclusive, double distance)
    {
        if (WeaponSpec.All[weapon].Mode != "shotgun" || distance < 6) return 1d;
        // Addon shotguns use their template's base-level retail falloff.
        if (Custom(weapon) != null) { weapon = WeaponSpec.Template(weapon); level = 0; exclusive = false; }
        // Exclusive reads column 6; otherwise the level is clamped to 0..5.
        int used = exclusive ? 6 : Math.Clamp(level, 0, 5);
        return RetailTune.Far[weapon][used] / RetailTune.Power[weapon][used];
    }
    public static string ExclusiveDescription(int weapon)
    {
        if (Custom(weapon) != null) return "";
        // An empty description means the weapon has no exclusive upgrade.
        return weapon switch { 0 => "Increased headshot critical chance", 1 => "Improved long-range firepower", 4 => "Pierce up to five enemies", 7 or 12 => "100-round magazine", 10 => "Maximum firepower and unlimited ammunition", 13 => "Faster firing interval", 15 => "Homing mines", 9 => "", _ => Tunable(weapon) ? "Increased maximum firepower" : "" };
    }
    public static int ExclusivePrice(int weapon)
    {
        if (ExclusiveDescription(weapon).Length == 0) return -1;
        var tables = new[] { RetailTune.PowerPrice, RetailTune.SpeedPrice, RetailTune.ReloadPrice, RetailTune.CapacityPrice };
        for (int category = 0; category < 4; category++)
        {
            int level = Maximum(weapon, category);
            // The exclusive price sits one past the normal maximum. Categories are tried in the
            // order power, speed, reload, capacity, and the first positive entry wins.
            if (level >= tables[category][weapon].Length || tables[category][weapon][level] <= 0) continue;
            int retail = tables[category][weapon][level];
            int original = OriginalShop.Purchase[weapon];
            // Retail is rescaled by this shop's price over the original purchase price, so 30000
            // with 1000 against 500 gives 60000.
            return original > 0 && weapon != 0 ? (int)Math.Round((double)retail * ShopRules.Price(weapon) / original, MidpointRounding.AwayFromZero) : retail;
        }
        return -1;
    }
    public static int Price(int weapon, int category, int level)
    {
        if (Custom(weapon) != null) { var steps = Steps(weapon, category); return level < 0 || level >= steps.Length ? -1 : steps[level].Price; }
        // Valid levels run from 0 to Maximum minus one; anything else returns -1.
        if (!Tunable(weapon) || category is < 0 or > 3 || level < 0 || level >= Maximum(weapon, category)) return -1;
        int[] table = category switch { 2 => RetailTune.ReloadPrice[weapon], 1 => RetailTune.SpeedPrice[weapon], 0 => RetailTune.PowerPrice[weapon], _ => RetailTune.CapacityPrice[weapon] }; int retail = table[level];
        if (retail <= 0) return -1;
        // Weapon 0 power and capacity use fixed ladders, so power level 2 costs 15000.
        if (weapon == 0 && category is 0 or 3)
            return (category == 0 ? 5000 : 3000) * (level + 1);
        if (weapon == 0) return retail;
        int original = OriginalShop.Purchase[weapon];
        return original > 0 ? (int)Math.Round((double)retail * ShopRules.Price(weapon) / original, MidpointRounding.AwayFromZero) : retail;
    }
}
