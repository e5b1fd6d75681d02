/*
 * Computes a new packing for the items in a Loadout case grid and writes it back only when every
 * item found a place. Apply checks the case and its items and then plans on clones. It first tries
 * to split the case into one band for non-native items and one for native items, then tries a
 * single pack of the whole case. As a last resort it accepts the current layout if ValidExisting
 * finds it in bounds and overlap-free. Pack is a budgeted backtracking search over a shared
 * occupancy grid, and KeptLayout records whether success came from the unchanged layout.
 */
using System;
using System.Linq;

namespace RE4Company;

/// <summary>Confirmed packing or an explicit unchanged acknowledgement; never
/// applies a partial plan.</summary>
public static class CaseSort
{
    public static bool KeptLayout { get; private set; }

    /// <summary>
    /// Returns true when a new layout was written or the existing one was kept; false leaves every
    /// item untouched.
    /// </summary>
    public static bool Apply(Loadout state)
    {
        // Reset first so a rejected call never reports a previous call's kept layout.
        KeptLayout = false;
        // Rejects cases outside 1..64 on either side, more than 128 items, or duplicate CaseIds;
        // the write-back below matches plans to items by CaseId, so ids must be unique.
        if (state.CaseWidth <= 0
            || state.CaseHeight <= 0
            || state.CaseWidth > 64
            || state.CaseHeight > 64
            || state.Items.Count > 128
            || state.Items.Select(i => i.CaseId).Distinct().Count() != state.Items.Count)
        {
            return false;
        }
        // Non-native items sort before native ones because false orders before true. Ties are
        // settled by type, kind and id, so the same input always yields the same plan. Cloning
        // lets Pack change X, Y and Rotated without touching the real items.
        var items = state.Items.OrderBy(i => i.IsNative)
            .ThenBy(Type)
            .ThenBy(i => i.Kind, System.StringComparer.Ordinal)
            .ThenBy(i => i.CaseId, System.StringComparer.Ordinal)
            .Select(i => i.Clone()).ToArray();
        // Areas are summed as long so they cannot overflow. Any item with a non-positive side, or
        // more total area than the case holds, cannot pack.
        if (items.Any(i => i.Size.Item1 <= 0 || i.Size.Item2 <= 0)
            || items.Sum(i => (long)i.Size.Item1 * i.Size.Item2)
                > (long)state.CaseWidth * state.CaseHeight)
        {
            return false;
        }
        // Places the largest longest side first, then the larger area, so the hardest pieces go in
        // while the grid is emptiest.
        static CaseItem[] SizeOrder(CaseItem[] items) => items
            .OrderByDescending(i => Math.Max(i.Size.Item1, i.Size.Item2))
            .ThenByDescending(i => i.Size.Item1 * i.Size.Item2)
            .ThenBy(Type)
            .ThenBy(i => i.Kind, System.StringComparer.Ordinal)
            .ThenBy(i => i.CaseId, System.StringComparer.Ordinal).ToArray();
        var re = SizeOrder(items.Where(i => !i.IsNative).ToArray());
        var lc = SizeOrder(items.Where(i => i.IsNative).ToArray());
        // A necessary but not sufficient test: the total area fits the region and each item fits
        // in at least one orientation. An empty list passes even for a 0x0 region.
        bool Can(CaseItem[] items, int w, int h) =>
            items.Sum(i => (long)i.Size.Item1 * i.Size.Item2) <= (long)w * h
            && items.All(i => (i.Size.Item1 <= w && i.Size.Item2 <= h)
                || (i.Size.Item2 <= w && i.Size.Item1 <= h));
        // Non-native items get the region at the origin and native items the region at (nx, ny).
        // Both packs share one grid and one 12000-step budget, so the second pack sees the cells
        // the first one filled.
        bool Try(int rw, int rh, int nx, int ny, int nw, int nh)
        {
            if (!Can(re, rw, rh) || !Can(lc, nw, nh))
            {
                return false;
            }
            var budget = 12000;
            var used = new bool[state.CaseWidth, state.CaseHeight];
            return Pack(re, 0, 0, 0, rw, rh, used, ref budget, false)
                && Pack(lc, 0, nx, ny, nw, nh, used, ref budget, false);
        }
        // Keep both normal full-case faces free when possible.
        var ok = re.Length == 0
            ? Try(0, 0, 0, 0, state.CaseWidth, state.CaseHeight)
            : lc.Length == 0 && Try(state.CaseWidth, state.CaseHeight, 0, 0, 0, 0);
        // When both kinds are present the initial attempt is skipped and ok starts false. Each h
        // gives non-native items rows 0..h-1 across the full width and native items the remaining
        // rows. In a 10x6 case, h = 2 gives a 10x2 band and a 10x4 band starting at y = 2.
        for (var h = 1; !ok && h < state.CaseHeight; h++)
        {
            ok = Try(state.CaseWidth, h, 0, h, state.CaseWidth, state.CaseHeight - h);
        }
        // Reached only if no horizontal split worked; it splits the width the same way, with
        // non-native items in the left columns.
        for (var w = 1; !ok && w < state.CaseWidth; w++)
        {
            ok = Try(w, state.CaseHeight, w, 0, state.CaseWidth - w, state.CaseHeight);
        }
        if (!ok)
        {
            // Last resort: all items over the whole case with a larger budget, and native items
            // placed from the far corner inward.
            var budget = 350000;
            ok = Pack(re.Concat(lc).ToArray(), 0, 0, 0, state.CaseWidth, state.CaseHeight,
                new bool[state.CaseWidth, state.CaseHeight], ref budget, true);
        }
        if (!ok)
        {
            // A valid current layout counts as success, and KeptLayout lets callers tell that
            // nothing moved.
            KeptLayout = ValidExisting(state);
            return KeptLayout;
        }
        // Copies the winning plan from each clone back to the item with the same CaseId.
        foreach (var plan in items)
        {
            var item = state.Items.First(i => i.CaseId == plan.CaseId);
            item.X = plan.X;
            item.Y = plan.Y;
            item.Rotated = plan.Rotated;
        }
        return true;
    }

    // The existing layout is kept only when every item is in bounds and none overlap.
    private static bool ValidExisting(Loadout s)
    {
        // Cells are claimed in item order, so the second item to touch a cell is the one that
        // fails; an empty item list is valid.
        var used = new bool[s.CaseWidth, s.CaseHeight];
        foreach (var item in s.Items)
        {
            var (w, h) = item.Size;
            if (item.X < 0 || item.Y < 0 || item.X + w > s.CaseWidth
                || item.Y + h > s.CaseHeight)
            {
                return false;
            }
            for (var x = item.X; x < item.X + w; x++)
            {
                for (var y = item.Y; y < item.Y + h; y++)
                {
                    if (used[x, y])
                    {
                        return false;
                    }
                    used[x, y] = true;
                }
            }
        }
        return true;
    }

    /// <summary>0 weapons, 1 ammo, 2 herbs, 3 other inventory; UUIDs break ties.</summary>
    private static int Type(CaseItem i) => WeaponSpec.All.Any(w => w.Name == i.Kind)
        ? 0
        : InventoryActions.IsAmmo(i)
            ? 1
            : OriginalPickupRules.Herb(i.Kind)
                ? 2
                : 3;

    // `reverseNative` starts the Leon/Claire strip at the opposite end, producing
    // the full-case alternating arrangement from the same pack.
    private static bool Pack(CaseItem[] items, int index, int ox, int oy, int width,
        int height, bool[,] used, ref int budget, bool reverseNative)
    {
        // Per-attempt cap keeps the game responsive if a solution is impossible.
        if (index == items.Length)
        {
            // All items are placed, so the grid and each clone's X, Y and Rotated now hold a
            // complete plan.
            return true;
        }
        // Every call spends one step of the budget shared by the whole recursion of one attempt;
        // at zero the search unwinds as a failure.
        if (--budget <= 0)
        {
            return false;
        }
        var item = items[index];
        var original = item.Rotated;
        // Tries the item's current orientation, then the flipped one; square items skip the flip
        // because it would repeat the same placements.
        for (var orientation = 0; orientation < 2; orientation++)
        {
            item.Rotated = orientation == 0 ? original : !original;
            var (w, h) = item.Size;
            if (w <= 0 || h <= 0 || w > width || h > height)
            {
                continue;
            }
            if (orientation == 1 && w == h)
            {
                continue;
            }
            var nativeEdge = reverseNative && item.IsNative;
            // First-fit scan, row by row and then column by column, from the region's corner at
            // (ox, oy). With nativeEdge the scan is mirrored: in a width-10 region, a 2-wide item
            // at xx = 0 lands at x = ox + 8.
            for (var yy = 0; yy <= height - h; yy++)
            {
                for (var xx = 0; xx <= width - w; xx++)
                {
                    var y = oy + (nativeEdge ? height - h - yy : yy);
                    var x = ox + (nativeEdge ? width - w - xx : xx);
                    var fits = true;
                    for (var i = x; i < x + w && fits; i++)
                    {
                        for (var j = y; j < y + h; j++)
                        {
                            if (used[i, j])
                            {
                                fits = false;
                                break;
                            }
                        }
                    }
                    if (!fits)
                    {
                        continue;
                    }
                    // Claims the cells and then recurses; on failure the same cells are released,
                    // so later candidates see the grid as it was.
                    for (var i = x; i < x + w; i++)
                    {
                        for (var j = y; j < y + h; j++)
                        {
                            used[i, j] = true;
                        }
                    }
                    item.X = x;
                    item.Y = y;
                    if (Pack(items, index + 1, ox, oy, width, height, used, ref budget,
                        reverseNative))
                    {
                        return true;
                    }
                    for (var i = x; i < x + w; i++)
                    {
                        for (var j = y; j < y + h; j++)
                        {
                            used[i, j] = false;
                        }
                    }
                    // Stops scanning as soon as a deeper call has used up the budget, instead of
                    // trying more cells.
                    if (budget <= 0)
                    {
                        return false;
                    }
                }
            }
        }
        // Restores the orientation on failure; X and Y may keep stale trial values, but clones are
        // written back only after a full success.
        item.Rotated = original;
        return false;
    }
}
