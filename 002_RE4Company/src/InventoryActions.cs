/*
 * Applies inventory changes to a Loadout: moving the flashlight into the case, moving or swapping
 * case items, using herbs, and splitting ammo piles. A move or swap is first planned by
 * PlanPlacement without touching the state, then carried out only if every check passed, so a
 * refused move changes nothing. Overlap is tested by Rect on grid cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RE4Company;

/// <summary>Pure case-inventory transitions.</summary>
public static class InventoryActions
{
    /// <summary>
    /// Returns null for an index outside Items rather than throwing.
    /// </summary>
    public static CaseItem? MovingItem(Loadout state, int index, bool fromFlashlight) =>
        fromFlashlight ? state.Flashlight : index >= 0 && index < state.Items.Count ? state.Items[index] : null;

    public static bool PlaceFlashlight(Loadout state, string id, int x, int y, bool rotated)
    {
        var item = state.Flashlight;
        // The id must match the flashlight's case id and the spot must be free, or nothing
        // changes.
        if (item == null || item.CaseId != id || !state.CanPlace(item, x, y, rotated)) return false;
        state.Flashlight = null;
        item.X = x; item.Y = y; item.Rotated = rotated;
        state.Items.Add(item);
        return true;
    }

    /// <summary>
    /// Runs the same plan as MoveOrSwap without changing any item.
    /// </summary>
    public static bool CanMoveOrSwap(Loadout state, CaseItem item, int x, int y, bool rotated, bool allowSwap = true) =>
        PlanPlacement(state, item, x, y, rotated, allowSwap, out _, out _);

    /// <summary>Moves a case-backed occupant back to its exact old slot only after every validity check passed.</summary>
    public static bool MoveOrSwap(Loadout state, CaseItem item, int x, int y, bool rotated, bool allowSwap = true)
    {
        if (!PlanPlacement(state, item, x, y, rotated, allowSwap, out var other, out var otherRotated)) return false;
        if (other != null)
        {
            // The occupant takes the moving item's old origin, using the rotation chosen in
            // planning so that its footprint matches that old slot.
            other.X = item.X; other.Y = item.Y; other.Rotated = otherRotated;
        }
        item.X = x; item.Y = y; item.Rotated = rotated;
        return true;
    }

    /// <summary>
    /// A plain move needs no overlap. A swap needs exactly one blocker that sits at the target
    /// origin with the same footprint, and that blocker must fit the old slot as it is or rotated.
    /// Example: a 1x2 item at (0,0) dropped on a 1x2 item at (3,0) swaps them, and neither is
    /// rotated.
    /// </summary>
    private static bool PlanPlacement(Loadout state, CaseItem item, int x, int y, bool rotated, bool allowSwap, out CaseItem? target, out bool targetRotation)
    {
        target = null; targetRotation = false;
        if (!state.Items.Contains(item)) return false;
        // The probe is a clone, so trying a rotation never changes the real item before the move
        // is accepted.
        var probe = item.Clone(); probe.Rotated = rotated;
        var size = probe.Size;
        // For a width-8 case and a 2-wide item, px may range from 0 to 6.
        bool InCase(int px, int py, int w, int h) =>
            px >= 0 && py >= 0 && px <= state.CaseWidth - w && py <= state.CaseHeight - h;
        if (!InCase(x, y, size.Item1, size.Item2)) return false;

        var blockers = state.Items.Where(other => !ReferenceEquals(other, item) && Rect(x, y, size.Item1, size.Item2, other.X, other.Y, other.Size.Item1, other.Size.Item2)).ToArray();
        if (blockers.Length == 0) return true;
        if (!allowSwap || blockers.Length != 1) return false;

        CaseItem occupant = blockers[0];
        if (x != occupant.X || y != occupant.Y || size != occupant.Size) return false;
        var oldSize = item.Size;
        targetRotation = occupant.Rotated;
        if (occupant.Size != oldSize)
        {
            // A 2x1 occupant going into a 1x2 old slot fits only when flipped; if neither
            // orientation matches, the swap is refused.
            var flipped = occupant.Clone(); flipped.Rotated = !flipped.Rotated;
            if (flipped.Size != oldSize) return false;
            targetRotation = flipped.Rotated;
        }
        // The swap is refused if the old slot lies outside the case or overlaps the new position,
        // since the two items would collide.
        if (!InCase(item.X, item.Y, oldSize.Item1, oldSize.Item2) || Rect(x, y, size.Item1, size.Item2, item.X, item.Y, oldSize.Item1, oldSize.Item2))
            return false;
        // Any third item overlapping the old slot also blocks the swap.
        if (state.Items.Any(third => !ReferenceEquals(third, item) && !ReferenceEquals(third, occupant) && Rect(item.X, item.Y, oldSize.Item1, oldSize.Item2, third.X, third.Y, third.Size.Item1, third.Size.Item2)))
            return false;
        target = occupant;
        return true;
    }

    /// <summary>
    /// True when the item at index is a case weapon whose name matches the weapon at
    /// reloadingWeapon; native items never match.
    /// </summary>
    public static bool ReloadBlocksDrop(Loadout state, int index, int reloadingWeapon) =>
        index >= 0 && index < state.Items.Count && reloadingWeapon >= 0 && reloadingWeapon < WeaponSpec.All.Length &&
        !state.Items[index].IsNative && state.Items[index].Kind == WeaponSpec.All[reloadingWeapon].Name;

    public static bool ThrottleExempt(string action) => action is "move" or "drop" or "nativedrop" or "nativeholster" or "unequip";

    /// <summary>Healing of a kind at a maximum health of 100.</summary>
    public static int Healing(string kind) => OriginalPickupRules.Healing(kind, 100);

    /// <summary>Consumes one owned authentic herb only when it may be used at the player's current health.</summary>
    public static bool UseHerb(Loadout state, string id, out string kind, out int healing, int currentHealth = -1)
    {
        kind = ""; healing = 0;
        var item = state.Items.FirstOrDefault(i => i.CaseId == id);
        if (item == null || item.IsNative || item.Locked || item.Count <= 0 || OriginalPickupRules.NativeHealing(item.Kind) == 0) return false;
        // A negative currentHealth skips the health check.
        if (currentHealth >= 0 && !OriginalPickupRules.CanUse(item.Kind, currentHealth, state.HerbUpgrades)) return false;
        kind = item.Kind;
        // Each yellow mix raises HerbUpgrades by one, up to 20.
        if (OriginalPickupRules.YellowMix(kind)) state.HerbUpgrades = Math.Min(20, state.HerbUpgrades + 1);
        healing = OriginalPickupRules.Healing(kind, state.MaximumHealth);
        // The stack is removed from the case when its last unit is used.
        if (--item.Count == 0) state.Items.Remove(item);
        return true;
    }

    /// <summary>Blue herbs raise future sale value when the content rules allow another upgrade.</summary>
    public static bool UseBlue(Loadout state, string id, bool enabled)
    {
        if (!ContentRules.CanUseBlue(state.SaleUpgrades, enabled)) return false;
        var item = state.Items.FirstOrDefault(i => i.CaseId == id && !i.IsNative && !i.Locked && i.Kind == "Blue herb" && i.Count > 0);
        if (item == null) return false;
        state.SaleUpgrades++;
        if (--item.Count == 0) state.Items.Remove(item);
        return true;
    }

    /// <summary>
    /// Counts as ammo only when it matches the ammo of a weapon that is not infinite.
    /// </summary>
    public static bool IsAmmo(CaseItem item) => !item.IsNative && !item.Locked && WeaponSpec.All.Any(w => !w.Infinite && w.Ammo == item.Kind);

    public static bool SplitAmmo(Loadout state, string id, int amount)
    {
        var item = state.Items.FirstOrDefault(i => i.CaseId == id);
        // At least one unit must stay behind: a pile of 10 can be split by 1 through 9.
        if (item == null || !IsAmmo(item) || amount <= 0 || amount >= item.Count) return false;
        var pile = new CaseItem(item.Kind, amount);
        // The new pile must find a place before the original count is reduced, so a failed
        // placement leaves the state unchanged.
        if (!state.Place(pile)) return false;
        item.Count -= amount; state.Items.Add(pile);
        return true;
    }

    /// <summary>
    /// Strict comparisons mean touching edges do not overlap: x 0 width 2 against x 2 gives 2 &gt;
    /// 2, which is false.
    /// </summary>
    internal static bool Rect(int ax, int ay, int aw, int ah, int bx, int by, int bw, int bh) =>
        ax < bx + bw && ax + aw > bx && ay < by + bh && ay + ah > by;
}
