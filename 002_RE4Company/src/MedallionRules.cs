/*
 * Holds the rules for a medallion reward system: how many medallions to place, what a batch of
 * them buys, how rewards change shop prices, and the space in which medallions may be placed.
 * RollCounts fixes the indoor and outdoor target counts once. Collect adds one to the count for
 * each target. Roll spends Cost medallions on a reward from the categories still open, and the Buy
 * methods clear the matching free or discount flag after a purchase succeeds. Every method reads
 * or changes the progress object held in the Loadout's Medallions.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ResidentEvil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RE4Company;

public static class MedallionRules {
    public const int Cost = 7;
    public const float Margin = 200, OutdoorBaselineRadius = 250;
    /// <summary>
    /// Takes the whole part of expected and adds one more when roll falls below the fraction:
    /// expected 2.3 with roll 0.2 gives 3, and with roll 0.5 gives 2. An invalid or negative
    /// expected becomes 1. The cap of int.MaxValue/4 keeps the int cast from overflowing. A NaN or
    /// negative roll never adds the extra one.
    /// </summary>
    public static int ScaledCount(double expected, double roll) { if (!double.IsFinite(expected) || expected < 0) expected = 1; expected = Math.Min(expected, int.MaxValue / 4d); int whole = (int)Math.Floor(expected); return whole + (double.IsFinite(roll) && roll >= 0 && roll < expected - whole ? 1 : 0); }
    public static double InteriorExpected(double moonMultiplier, double globalMultiplier) => (double.IsFinite(moonMultiplier) && moonMultiplier >= 0 ? moonMultiplier : 1) * (double.IsFinite(globalMultiplier) && globalMultiplier >= 0 ? globalMultiplier : 1);
    /// <summary>
    /// Scales with area past the baseline: radius 500 gives (500/250)² = 4. Any radius up to 250,
    /// or one that is not finite, gives 1.
    /// </summary>
    public static double OutdoorExpected(double radius) => double.IsFinite(radius) && radius > OutdoorBaselineRadius ? Math.Pow(radius / OutdoorBaselineRadius, 2.0) : 1;
    public static int TargetCount(MedallionProgress progress) => progress.IndoorTargetCount + progress.OutdoorTargetCount;
    public static void RollCounts(MedallionProgress progress, double interior, double outdoor, double insideRoll, double outsideRoll) {
        // CountsRolled makes this run only once, so later calls keep the first counts and the
        // PreferredInside snapshot of each target.
        if (progress.CountsRolled) return;
        progress.IndoorTargetCount = ScaledCount(interior, insideRoll);
        progress.OutdoorTargetCount = ScaledCount(outdoor, outsideRoll);
        foreach (var position in progress.Targets) position.PreferredInside = position.Inside;
        progress.CountsRolled = true;
    }
    /// <summary>
    /// Only a non-negative price is made free, so a negative price still passes through unchanged.
    /// </summary>
    public static int UpgradePrice(Loadout state, int price) => price >= 0 && state.Medallions.FreeUpgrade ? 0 : price;
    /// <summary>
    /// The Combat Knife always costs 6000. Fighting and Elite knives return -1 until unlocked, and
    /// 0 while their free flag is set. A discount halves only a positive price, so 20000 becomes
    /// 10000.
    /// </summary>
    public static int KnifePrice(Loadout state, string kind) { var progress = state.Medallions; int price = kind == "Combat Knife" ? 6000 : kind == "Fighting Knife" && progress.FightingUnlocked ? (progress.FreeFighting ? 0 : 20000) : kind == "Elite Knife" && progress.EliteUnlocked ? (progress.FreeElite ? 0 : 60000) : -1; return price > 0 && progress.Discounts.Contains(kind) ? price / 2 : price; }
    public static int WeaponPrice(Loadout state, int index) { int price = ShopRules.Price(index); return price > 0 && state.Medallions.Discounts.Contains(WeaponSpec.All[index].Name) ? price / 2 : price; }
    public static int HerbPrice(Loadout state, int herb) => herb == 0 && state.Medallions.FreeYellow || herb == 1 && state.Medallions.FreeBlue ? 0 : ContentRules.HerbPrice;
    /// <summary>
    /// Lists unowned weapons with a positive price and knives that are not held and have a positive
    /// price, leaving out any name already discounted. Free knives are left out because their price
    /// is 0.
    /// </summary>
    public static string[] DiscountCandidates(Loadout state) => WeaponSpec.All.Select((w, i) => (w, i)).Where(p => ShopRules.Price(p.i) > 0 && !state.Owns(p.i) && !state.Medallions.Discounts.Contains(p.w.Name)).Select(p => p.w.Name).Concat(KnifeRules.All.Where(k => state.Count(k.Name) == 0 && KnifePrice(state, k.Name) > 0 && !state.Medallions.Discounts.Contains(k.Name)).Select(k => k.Name)).ToArray();
    /// <summary>
    /// True if an owned weapon can take its exclusive, if any of its four stats (power, speed,
    /// reload, capacity) has a positive next price, or if a held knife quotes a positive price for
    /// any of choices 0 to 2.
    /// </summary>
    public static bool CanUpgrade(Loadout state) { for (int index = 0; index < WeaponSpec.All.Length; index++) if (state.Owns(index) && state.CanExclusive(index)) return true; for (int index = 0; index < WeaponSpec.All.Length; index++) if (state.Owns(index)) for (int stat = 0; stat < 4; stat++) { int level = stat switch { 0 => state.PowerLevel[index], 1 => state.SpeedLevel[index], 2 => state.ReloadLevel[index], _ => state.CapacityLevel[index] }; if (WeaponTunes.Price(index, stat, level) > 0) return true; } return state.Items.Where(KnifeRules.Is).Any(k => Enumerable.Range(0, 3).Any(choice => KnifeRules.Quote(k, choice) > 0)); }
    public static string Roll(Loadout state, int categoryRoll, int weaponRoll, bool nonRE4) {
        var progress = state.Medallions;
        // The medallions are deducted before a category is chosen, so they are spent even when the
        // result is "No available reward".
        if (progress.Count < Cost) return "";
        progress.Count -= Cost;
        var categories = new List<int>();
        if (!progress.FightingUnlocked) categories.Add(0);
        if (!progress.EliteUnlocked) categories.Add(1);
        var discounts = DiscountCandidates(state);
        if (discounts.Length > 0) categories.Add(2);
        if (!progress.FreeUpgrade && CanUpgrade(state)) categories.Add(3);
        if (categories.Count == 0) {
            // When no category is open, the reward falls back to free herbs. The Blue Herb is
            // given only when nonRE4 is set.
            if (progress.FreeYellow && (progress.FreeBlue || !nonRE4)) return "No available reward";
            progress.FreeYellow = true;
            if (nonRE4) progress.FreeBlue = true;
            return nonRE4 ? "One free Yellow Herb and Blue Herb" : "One free Yellow Herb";
        }
        // The uint cast maps a negative roll to a valid index: with categories [1, 3], roll 5
        // gives index 1, which is category 3.
        int category = categories[(int)((uint)categoryRoll % categories.Count)];
        if (category == 0) { progress.FightingUnlocked = progress.FreeFighting = true; return "Fighting Knife unlocked: first one free"; }
        if (category == 1) { progress.EliteUnlocked = progress.FreeElite = true; return "Elite Knife unlocked: first one free"; }
        if (category == 2) { string discounted = discounts[(int)((uint)weaponRoll % discounts.Length)]; progress.Discounts.Add(discounted); return discounted + ": next purchase 50% off"; }
        progress.FreeUpgrade = true;
        return "One free weapon upgrade";
    }
    /// <summary>
    /// A new weapon starts fully loaded, and its discount is used up only after Purchase succeeds.
    /// </summary>
    public static bool BuyWeapon(Loadout state, int index) { if (index < 0 || index >= WeaponSpec.All.Length || state.Owns(index) || !state.Purchase(WeaponSpec.All[index].Name, WeaponPrice(state, index), 1)) return false; state.Loaded[index] = state.Capacity(index); state.Medallions.Discounts.Remove(WeaponSpec.All[index].Name); return true; }
    /// <summary>
    /// Index 1 (Blue herb) is refused unless nonRE4 is set. A successful buy uses up that herb's
    /// free flag.
    /// </summary>
    public static bool BuyHerb(Loadout state, int index, bool nonRE4) { if (index < 0 || index > 1 || index == 1 && !nonRE4 || !state.Purchase(index == 0 ? "Yellow herb" : "Blue herb", HerbPrice(state, index), 1)) return false; if (index == 0) state.Medallions.FreeYellow = false; else state.Medallions.FreeBlue = false; return true; }
    public static bool BuyKnife(Loadout state, string kind) { int price = KnifePrice(state, kind); if (price < 0 || !state.Purchase(kind, price, 1)) return false; if (kind == "Fighting Knife") state.Medallions.FreeFighting = false; if (kind == "Elite Knife") state.Medallions.FreeElite = false; state.Medallions.Discounts.Remove(kind); return true; }
    /// <summary>
    /// Refuses a target that is already collected, and stops adding at int.MaxValue.
    /// </summary>
    public static bool Collect(Loadout state, int index) { var progress = state.Medallions; if (index < 0 || index >= progress.Targets.Count || progress.Targets[index].Collected || progress.Count == int.MaxValue) return false; progress.Targets[index].Collected = true; progress.Count++; return true; }
    /// <summary>
    /// The slope limit is clamped to 0–89 degrees. With 45, a normal Y of at least about 0.707
    /// counts as standable.
    /// </summary>
    public static bool Standable(float normalY, float slopeLimit) => normalY >= Math.Cos(Math.Clamp(slopeLimit, 0, 89) * Math.PI / 180.0);
    /// <summary>
    /// The horizontal centre is the midpoint of the two points farthest apart in XZ, found by
    /// checking every pair. The radius reaches the farthest point from that centre, plus Margin.
    /// The vertical band spans the Y range, padded by Margin. With no points, the result sits at
    /// the origin with Margin as both radius and half-height.
    /// </summary>
    public static (float X, float Z, float Radius, float Center, float HalfHeight) Boundary((float X, float Y, float Z)[] points) { if (points.Length == 0) return (0, 0, Margin, 0, Margin); int first = 0, second = 0; double longest = -1; for (int a = 0; a < points.Length; a++) for (int b = a + 1; b < points.Length; b++) { double dx = points[a].X - points[b].X, dz = points[a].Z - points[b].Z, distance = dx * dx + dz * dz; if (distance > longest) { longest = distance; first = a; second = b; } } float centerX = (points[first].X + points[second].X) / 2, centerZ = (points[first].Z + points[second].Z) / 2; float radius = points.Max(point => (float)Math.Sqrt((point.X - centerX) * (point.X - centerX) + (point.Z - centerZ) * (point.Z - centerZ))) + Margin; float low = points.Min(point => point.Y), high = points.Max(point => point.Y); return (centerX, centerZ, radius, (low + high) / 2, (high - low) / 2 + Margin); }
    /// <summary>
    /// Both the circle edge and the band edge count as inside.
    /// </summary>
    public static bool Inside((float X, float Z, float Radius, float Center, float HalfHeight) boundary, float x, float y, float z) => (x - boundary.X) * (x - boundary.X) + (z - boundary.Z) * (z - boundary.Z) <= boundary.Radius * boundary.Radius && Math.Abs(y - boundary.Center) <= boundary.HalfHeight;
}
