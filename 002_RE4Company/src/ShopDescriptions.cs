/*
 * Builds the shop tooltip text from `Loadout` state and the item and weapon rule tables. `Weapon`
 * formats four lines of stats for one weapon index. `Item` checks kinds and actions in a fixed
 * order, and the first match wins. Kinds that match nothing get a generic trade line. Numbers are
 * formatted with the invariant culture.
 */
using System;
using System.Globalization;
using System.Linq;
using ResidentEvil.API;

namespace RE4Company;

/// <summary>Pure original-item descriptions, without relying on Unity object state.</summary>
public static class ShopDescriptions
{
    /// <summary>
    /// Keeps at most two decimals and drops trailing zeros: 2.0 gives "2", 1.5 gives "1.5", 0.126
    /// gives "0.13".
    /// </summary>
    private static string Format(double value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Computed entirely in doubles. A divisor of zero or below is treated as 1. For example, power
    /// 56, multiplier 3 and divisor 2 give 56/28 = 2, then × 3 = 6, then / 2 = 3.
    /// </summary>
    public static double Damage(double power, int multiplier, int divisor) =>
        power / 28.0 * multiplier / Math.Max(1, divisor);

    public static string Weapon(Loadout state, int index, int multiplier, int divisor)
    {
        // An out-of-range index returns an empty string rather than throwing.
        if (index < 0 || index >= WeaponSpec.All.Length) return "";
        WeaponSpec weapon = WeaponSpec.All[index];
        // Mode containing "rocket", or exactly "mine" or "bolt", counts as a launcher. Launcher
        // damage is prefixed "up to", and the last line shows blast radius instead of range.
        bool launcher = weapon.Mode.Contains("rocket") || weapon.Mode is "mine" or "bolt";
        string damage = "Damage (shovel hits): " + (launcher ? "up to " : "") +
            Format(Damage(state.PowerExact(index), multiplier, divisor)) +
            (weapon.Pellets > 1 ? " x " + weapon.Pellets + " pellets (close range)" : "");
        string magazine = "Magazine: " + (state.Unlimited(index) ? "Unlimited" :
            state.Capacity(index).ToString(CultureInfo.InvariantCulture));
        // `Automatic` takes precedence over `Burst`. A burst of 1 or less reads "Semi-auto", and 3
        // reads "3-round burst".
        string fire = (weapon.Automatic ? "Auto" : weapon.Burst <= 1 ? "Semi-auto" :
            weapon.Burst + "-round burst") + " | Interval: " + Format(state.Interval(index)) + " s";
        // Unlimited weapons show "Unlimited" capacity and "No reload", whatever their reload time.
        string reload = state.Unlimited(index) ? "No reload" :
            "Reload: " + Format(state.ReloadTime(index)) + " s";
        string range = launcher ? "Blast radius: " + Format(state.BlastRadius(index)) + " m" :
            weapon.Mode == "arrow" ? "Projectile speed: 38 m/s" : "Range: " + Format(weapon.Range) + " m";
        // The result has four lines. Reload and range share the last one, for example "Reload: 1.5
        // s | Range: 40 m".
        return damage + "\n" + magazine + "\n" + fire + "\n" + reload + " | " + range;
    }

    public static string Item(string kind, string action, int count, Loadout state)
    {
        // Disposable knives are checked before the general knife lookup. Their stats come from a
        // one-count `CaseItem` of that kind.
        if (KnifeRules.Disposable(kind))
            return "Melee weapon | Damage: " + Format(KnifeRules.DamageScale(new CaseItem(kind, 1))) +
                " x Combat Knife | Durability used per hit: " + Format(KnifeRules.Wear(new CaseItem(kind, 1))) +
                ". Discarded when broken; cannot be upgraded or repaired.";
        var knife = KnifeRules.Get(kind);
        // Shows only the first entries of the `Power` and `Durability` arrays.
        if (knife != null) return "Knife | Power: " + Format(knife.Power[0]) + " | Attack speed: " +
            Format(knife.Speed) + " | " + (knife.Unbreakable ? "Unbreakable" :
            "Durability: " + Format(knife.Durability[0]) + ". Repair and upgrade at the Merchant.");
        // A registered custom item's own description wins over every name and action check below
        // it.
        if (GameApi.TryGetCustomItem(kind, out var custom)) return custom.Description;
        if (kind == "Infrared scope")
            return "Infrared attachment for the Rifle or Semi-auto Rifle. Attach from the attache case to reveal Regenerator parasites through the body while scoped. Remove it back into the case when space is available.";
        // Action checks are interleaved with kind checks, so an earlier matching kind takes
        // precedence over the action.
        if (action == "refill")
            return "Adds one rocket to this launcher's magazine. Requires ownership and an empty chamber.";
        if (action == "case")
            return "Expands your attache case to " +
                (state.CaseWidth < 12 ? "12 x 7" : state.CaseWidth < 14 ? "14 x 8" : "15 x 8") +
                " slots. Existing items keep their positions.";
        if (kind == "Tactical Vest")
            return "Reduces incoming damage by 30%. Saved with your progress; occupies no case space and does not change your appearance.";
        if (kind == "Blue herb")
            return "Use to permanently increase Merchant sale payouts by 5 percentage points, up to +100% (double). Current bonus: +" +
                (Math.Clamp(state.SaleUpgrades, 0, ContentRules.MaximumSaleUpgrades) * 5) + "%. Custom content.";
        if (kind == "Yellow herb")
            return "Combine with a Green Herb or Green + Red mixture. Using the mixture permanently adds 5 maximum HP for this save, up to 200 HP.";
        if (kind == "Red herb")
            return "Combine with Green Herbs to strengthen healing. Cannot be used on its own.";
        if (kind == "First aid spray")
            return "Fully restores health up to your current maximum. One may be purchased per player each day.";
        if (action == "sellammo")
            return "Sell all loose rounds of this ammunition type at once. Loaded rounds remain in your weapons.";
        if (GemRules.IsGem(kind)) return "A valuable treasure. Sell it to the Merchant for pesetas. Treasures do not occupy attache-case slots.";
        // A native healing value of 2400 or more is described as a full restore. Lower values show
        // the amount `Healing` computes from the player's maximum health.
        if (OriginalPickupRules.NativeHealing(kind) > 0)
            return (OriginalPickupRules.NativeHealing(kind) >= 2400 ? "Fully restores health." :
                "Restores " + OriginalPickupRules.Healing(kind, state.MaximumHealth) +
                " HP, up to your maximum.") + (OriginalPickupRules.Egg(kind) ? " Can also be equipped and thrown." : "");
        // Lists each non-infinite weapon using this kind as ammo once. The passed `count` is
        // printed as the round count.
        string[] fits = WeaponSpec.All.Where(w => w.Ammo == kind && !w.Infinite).Select(w => w.Name).Distinct().ToArray();
        if (fits.Length > 0)
            return count + " rounds for " + string.Join(", ", fits) + ".";
        if (OriginalGrenadeRules.IsGrenade(kind))
            return kind == "Flash grenade" ? "A throwable grenade that blinds and stuns nearby enemies."
                : kind == "Incendiary grenade" ? "A throwable grenade that burns enemies in its impact area."
                : "A throwable explosive grenade.";
        // Fallback when no earlier category matched.
        return "Trade this item with the Merchant.";
    }
}
