/*
 * Merchant prices, purchase order keys and eligibility checks over a `Loadout`. Everything here is
 * a pure lookup or query except `SellAllAmmo`, which removes items and credits pesetas.
 */
using ResidentEvil.API;
using System;
using System.Linq;

namespace RE4Company;

/// <summary>Original Merchant arithmetic, without Unity game state.</summary>
public static class ShopRules
{
    public const int TacticalVestPrice = 60_000;
    public const int RocketRefillPrice = 5_000;

    private static readonly int[] prices = [
        0, 8000, 10000, 7000, 9000, 12000, 16000, 22000, 45000, 80000, 180000,
        24000, 40000, 30000, 500000, 35000, 60000, 1000000, 120000, 750000,
        28000, 20000, 20000, 500000];

    /// <summary>
    /// Returns 0 for spray purchases, 1 for refills or any kind that is ammo for a non-infinite
    /// weapon, 2 for knife purchases, and 3 otherwise.
    /// </summary>
    public static int BuyPriority(string kind, string action)
    {
        if (action == "buyspray") return 0;
        if (action == "refill" || WeaponSpec.All.Any(w => !w.Infinite && w.Ammo == kind)) return 1;
        return action == "buyknife" ? 2 : 3;
    }

    /// <summary>
    /// The index must be valid for `WeaponSpec.All`. Add-on weapons take their item's purchase
    /// price instead of the table value, and -1 when that price is null.
    /// </summary>
    public static int Price(int weapon)
    {
        var addon = WeaponSpec.All[weapon].Addon;
        return addon == null ? prices[weapon] : addon.Item.PurchasePrice ?? -1;
    }

    /// <summary>
    /// Kinds in `UnsoldSupply` are never available. Otherwise the player must own a weapon without
    /// unlimited ammo that uses `kind`.
    /// </summary>
    public static bool SupplyAvailable(Loadout state, string kind) => !UnsoldSupply(kind) &&
        WeaponSpec.All.Select((weapon, index) => (weapon, index))
            .Any(p => !state.Unlimited(p.index) && p.weapon.Ammo == kind && state.Owns(p.index));

    /// <summary>
    /// Covers herbs plus the same four ammo kinds listed in `SellAmmo`.
    /// </summary>
    public static bool UnsoldSupply(string kind) => OriginalPickupRules.Herb(kind) ||
        kind is "Handgun ammo" or "Shotgun shells" or "Rifle ammo" or "TMP ammo";

    public static int CasePrice(int width) => width < 12 ? 24_000 : width < 14 ? 40_000 : 73_000;

    public static readonly string[] SellAmmo = ["Handgun ammo", "Shotgun shells", "Rifle ammo", "TMP ammo"];

    /// <summary>
    /// Unit price per round. Unknown kinds return 0, which makes `SellAllAmmo` refuse.
    /// </summary>
    public static int AmmoBuyPrice(string kind) => kind switch
    {
        "Handgun ammo" => 10,
        "Shotgun shells" => 140,
        "Rifle ammo" => 200,
        "TMP ammo" => 16,
        _ => 0
    };

    /// <summary>
    /// Counts only non-native, unlocked stacks, and negative counts add nothing.
    /// </summary>
    public static int AmmoCount(Loadout state, string kind) => state.Items
        .Where(i => !i.IsNative && !i.Locked && i.Kind == kind).Sum(i => Math.Max(0, i.Count));

    public static bool SellAllAmmo(Loadout state, string kind, bool nonRE4Content = true)
    {
        int unit = AmmoBuyPrice(kind), count = AmmoCount(state, kind);
        // The product is widened to long before the sale bonus so a large stack cannot overflow
        // int. For example, 45 handgun rounds give 450 before the bonus.
        int payout = ContentRules.SalePrice((long)unit * count, state.SaleUpgrades, nonRE4Content);
        // All checks run before any change, so a false result leaves the state untouched.
        if (unit <= 0 || count <= 0 || !ContentRules.CanCredit(state.Pesetas, payout)) return false;
        // Removes exactly the stacks `AmmoCount` summed.
        state.Items.RemoveAll(i => !i.IsNative && !i.Locked && i.Kind == kind);
        state.Pesetas += payout;
        return true;
    }

    public static int UpgradePrice(int weapon, bool capacity, int bought) =>
        WeaponTunes.Price(weapon, capacity ? 3 : 0, bought);

    /// <summary>
    /// Needs a valid index, ownership, mode exactly "rocket", finite ammo, and a magazine below
    /// capacity.
    /// </summary>
    public static bool CanRefillRocket(Loadout state, int index) =>
        index >= 0 && index < WeaponSpec.All.Length && state.Owns(index) &&
        WeaponSpec.All[index].Mode == "rocket" && !WeaponSpec.All[index].Infinite &&
        state.Loaded[index] < state.Capacity(index);

    /// <summary>
    /// Matching is case-sensitive: "Green herb" and "Red herb" give 1, and unlisted kinds give 5.
    /// </summary>
    public static int SupplyCount(string kind) =>
        kind.Contains("herb") || kind == "Rockets" ? 1 :
        kind == "TMP ammo" ? 50 :
        kind == "Handgun ammo" ? 20 :
        kind == "Arrows" ? 10 : 5;

    /// <summary>
    /// Unlisted kinds cost 1200.
    /// </summary>
    public static int SupplyPrice(string kind) => kind switch
    {
        "Green herb" => 500,
        "Red herb" => 900,
        "Handgun ammo" => 400,
        "Shotgun shells" => 700,
        "Rifle ammo" => 1000,
        "TMP ammo" => 800,
        "Magnum ammo" => 3500,
        "Handcannon ammo" => 6000,
        "Mine darts" => 2500,
        "Bowgun bolts" => 1500,
        "Arrows" => 700,
        "Rockets" => RocketRefillPrice,
        _ => 1200
    };
}
