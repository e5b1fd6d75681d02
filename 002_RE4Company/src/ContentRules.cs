using System;

namespace RE4Company;

/// <summary>Pure release rules for scarce blue herbs and merchant pricing.</summary>
public static class ContentRules
{
    public const string BlueHerb = "Blue herb";
    public const int HerbPrice = 15000;
    public const int MaximumSaleUpgrades = 20;

    public static bool CanUseBlue(int upgrades, bool enabled)
    {
        // Valid upgrade counts are 0 through 19.
        return enabled && upgrades >= 0 && upgrades < MaximumSaleUpgrades;
    }

    /// <summary>Half of the yellow-herb spawns become blue herbs when enabled.</summary>
    public static string HerbSpawn(string kind, int roll, bool enabled)
    {
        // Only rolls 0-49 turn a yellow herb blue.
        return kind == "Yellow herb" && enabled && roll >= 0 && roll < 50
            ? BlueHerb
            : kind;
    }

    /// <summary>Whole-number sale multiplier from 20/20 through 40/20.</summary>
    public static int SalePrice(long basePrice, int upgrades, bool enabled)
    {
        if (basePrice < 0 || basePrice > int.MaxValue)
        {
            return -1;
        }
        // Base 100 with 5 upgrades gives 25 steps and a price of 125. Twenty or more upgrades
        // doubles the price.
        var steps = MaximumSaleUpgrades +
            (enabled ? Math.Clamp(upgrades, 0, MaximumSaleUpgrades) : 0);
        var price = basePrice * steps / MaximumSaleUpgrades;
        // The base is capped at int.MaxValue, so the long product cannot overflow. Results above
        // int range return -1.
        return price > int.MaxValue ? -1 : (int)price;
    }

    public static bool CanCredit(int balance, int price)
    {
        // Summed as long so an overflowing credit is rejected.
        return balance >= 0 && price >= 0
            && (long)balance + price <= int.MaxValue;
    }
}
