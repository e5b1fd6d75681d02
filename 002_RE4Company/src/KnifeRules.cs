/*
 * Holds the knife catalogue and every rule that reads or changes a knife in a Loadout: lookup by
 * Kind, derived combat numbers, wear per hit, validation, upgrade and repair prices, purchase,
 * selection and the one-time starter grant. Each CaseItem stores only levels, an exclusive flag
 * and a 0–100 durability, and every derived value is looked up again in All through Get on each
 * call. Purchase goes through Valid, then Quote, which passes non-repair prices through
 * MedallionRules. RemoveBroken and Select keep state.KnifeId pointing at a knife that is still
 * usable, or clear it.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace RE4Company
{
    public static class KnifeRules
    {
        public const string Combat = "Combat Knife", Elite = "Elite Knife", Fighting = "Fighting Knife",
            Hatchet = "Hatchet", Sickle = "Sickle";
        /// <summary>
        /// Catalogue searched by Name. Power and Durability are indexed by the item's level, and
        /// each price array has one entry fewer because the price at level n buys level n+1. For
        /// example, Combat at power level 0 costs 10000 to reach level 1, and at level 4 there is
        /// no price left.
        /// </summary>
        public static readonly KnifeSpec[] All =
        {
            new() { Name = Combat, Icon = "combat_knife", Model = "knife", BaseWear = 3f,
                Power = new double[] { 0.6, 0.7, 0.8, 0.9, 1.0 },
                Durability = new double[] { 1.0, 1.2, 1.5, 1.8, 2.2 },
                PowerPrice = new int[] { 10000, 14000, 22000, 34000 },
                DurabilityPrice = new int[] { 5000, 10000, 20000, 35000 },
                ExclusivePrice = 60000, RepairPrice = 4000 },
            new() { Name = Elite, Icon = "elite_knife", Model = "ada_knife",
                Power = new double[] { 0.55, 0.60, 0.65, 0.70, 0.75 }, Durability = new double[] { 1.0 },
                PowerPrice = new int[] { 50000, 60000, 70000, 80000 }, ExclusivePrice = 60000,
                Unbreakable = true, PowerExclusive = true },
            new() { Name = Fighting, Icon = "fighting_knife", Model = "krauser_knife",
                Power = new double[] { 1.0, 1.2, 1.4, 1.6, 1.8 },
                Durability = new double[] { 1.4, 1.5, 1.6, 1.7, 1.8 },
                PowerPrice = new int[] { 14000, 18000, 26000, 42000 },
                DurabilityPrice = new int[] { 8000, 13000, 24000, 38000 },
                ExclusivePrice = 80000, RepairPrice = 5800, Speed = 1.0, PowerExclusive = true },
            DisposableTool(Hatchet, "hatchet", "melee_hatchet", 2, 4, 0.66, 5f),
            DisposableTool(Sickle, "sickle", "melee_sickle", 3, 5, 0.90, 7f)
        };

        /// <summary>
        /// Builds a one-use tool with single-entry tables, so it has nothing to upgrade. Width and
        /// Height are set only here.
        /// </summary>
        static KnifeSpec DisposableTool(string name, string icon, string model,
            int width, int height, double power, float wear) => new()
        {
            Name = name, Icon = icon, Model = model, Width = width, Height = height,
            Power = new[] { power }, Durability = new[] { 1.0 }, Disposable = true, BaseWear = wear
        };

        public static bool Disposable(string kind) => Get(kind)?.Disposable == true;

        /// <summary>
        /// Deletes a disposable knife only once its durability has reached zero. If it was the
        /// selected knife, selection moves to the first remaining usable knife, or to "" when there
        /// is none.
        /// </summary>
        public static bool RemoveBroken(Loadout state, CaseItem item)
        {
            // Returns false, and changes nothing, for non-knives, permanent knives, tools with
            // durability left, or an item that is not in Items.
            if (!Is(item) || !Disposable(item.Kind) || item.KnifeDurability > 0f || !state.Items.Remove(item)) return false;
            if (state.KnifeId == item.CaseId)
                state.KnifeId = state.Items.FirstOrDefault(i => Is(i) && Usable(i))?.CaseId ?? "";
            return true;
        }

        /// <summary>
        /// Resets upgrade fields on every disposable tool and purges spent tools from the loadout.
        /// </summary>
        public static void NormalizeTools(Loadout state)
        {
            // ToArray snapshots the list first, because RemoveBroken edits state.Items inside the
            // loop.
            foreach (var tool in state.Items.Where(i => Is(i) && Disposable(i.Kind)).ToArray())
            {
                tool.KnifePower = tool.KnifeDurabilityLevel = 0;
                tool.KnifeExclusive = false;
                // A NaN or infinite durability is not treated as broken here, so such a tool stays
                // in the loadout.
                if (float.IsFinite(tool.KnifeDurability) && tool.KnifeDurability <= 0f)
                    RemoveBroken(state, tool);
            }
        }

        public static KnifeSpec Get(string kind) => All.FirstOrDefault(k => k.Name == kind);

        public static bool Is(CaseItem item) => item != null && !item.IsNative && Get(item.Kind) != null;

        /// <summary>
        /// Falls back to the first knife in the loadout when KnifeId matches none, so the result
        /// can be a knife that Usable rejects.
        /// </summary>
        public static CaseItem Active(Loadout state) =>
            state.Items.FirstOrDefault(i => Is(i) && i.CaseId == state.KnifeId) ?? state.Items.FirstOrDefault(Is);

        /// <summary>
        /// A stack count other than exactly 1, or a non-finite or zero durability, makes the knife
        /// unusable.
        /// </summary>
        public static bool Usable(CaseItem item) => Is(item) && item.Count == 1 &&
            float.IsFinite(item.KnifeDurability) && item.KnifeDurability > 0f;

        public static double Power(CaseItem item)
        {
            var k = Get(item.Kind);
            // The level is clamped into the table. Exclusive doubles power only on PowerExclusive
            // kinds: a maxed Fighting knife gives 1.8 × 2 = 3.6.
            return k == null ? 0 : k.Power[Math.Clamp(item.KnifePower, 0, k.Power.Length - 1)] * (item.KnifeExclusive && k.PowerExclusive ? 2.0 : 1.0);
        }

        public static double Rating(CaseItem item)
        {
            var k = Get(item.Kind);
            // Multiplier that divides wear and scales repair cost. An unknown kind counts as 1.0.
            return k == null ? 1.0 : k.Durability[Math.Clamp(item.KnifeDurabilityLevel, 0, k.Durability.Length - 1)];
        }

        public static double Speed(CaseItem item)
        {
            var k = Get(item.Kind);
            // Exclusive multiplies speed by 1.5 only on kinds whose exclusive is not a power
            // boost. An unknown kind gets 1.2.
            return k == null ? 1.2 : k.Speed * (item.KnifeExclusive && !k.PowerExclusive ? 1.5 : 1.0);
        }

        /// <summary>
        /// Swing timing shrinks as speed grows: at speed 1.0 the interval is 0.84 s and the
        /// duration 0.72 s.
        /// </summary>
        public static float Interval(CaseItem item) => (float)(0.84 / Speed(item));
        public static float Duration(CaseItem item) => (float)(0.72 / Speed(item));
        /// <summary>
        /// Normalised so that power 0.6 (Combat at level 0) gives 1.0, and Fighting at level 0
        /// gives 1.0 / 0.6 ≈ 1.67.
        /// </summary>
        public static double DamageScale(CaseItem item) => Power(item) / 0.6;

        public static float Wear(CaseItem item)
        {
            var k = Get(item.Kind);
            // Durability lost per hit, which is BaseWear divided by Rating. Combat at durability
            // level 4 loses 3 / 2.2 ≈ 1.36 per hit, a Hatchet 5, the Elite 0.
            return k?.Unbreakable == true ? 0f : (float)((k?.BaseWear ?? 5f) / Rating(item));
        }

        public static bool SuccessfulHit(CaseItem item) => SuccessfulHit(item, false);

        public static bool SuccessfulHit(CaseItem item, bool brokeBox)
        {
            if (brokeBox || !Usable(item)) return false;
            // Wear is applied only when the hit counts, and durability is floored at 0 so
            // RemoveBroken can spot a spent tool.
            item.KnifeDurability = Math.Max(0f, item.KnifeDurability - Wear(item));
            return true;
        }

        /// <summary>
        /// Checks stored fields against the table sizes. Exclusive is only legal on a
        /// non-disposable knife whose power and durability are both maxed.
        /// </summary>
        public static bool Valid(CaseItem item) => Is(item) && item.Count == 1 &&
            item.KnifePower >= 0 && item.KnifePower < Get(item.Kind).Power.Length &&
            item.KnifeDurabilityLevel >= 0 && item.KnifeDurabilityLevel < Get(item.Kind).Durability.Length &&
            float.IsFinite(item.KnifeDurability) && item.KnifeDurability >= 0f && item.KnifeDurability <= 100f &&
            (!item.KnifeExclusive || (!Disposable(item.Kind) && Maxed(item)));

        public static bool Maxed(CaseItem item) => item.KnifePower == Get(item.Kind).Power.Length - 1 &&
            item.KnifeDurabilityLevel == Get(item.Kind).Durability.Length - 1;

        // 0 power, 1 durability, 2 exclusive, 3 repair.
        public static int Quote(CaseItem item, int category)
        {
            // Returns -1 whenever the action is not offered, including every action on a
            // disposable tool.
            var k = Get(item.Kind);
            if (k == null || k.Disposable) return -1;
            // Repair price grows with the durability level and the missing durability. Combat at
            // level 4 with 50 durability costs ceil(4000 × 2.2 / 1.0 × 50 / 100) = 4400, and never
            // less than 1.
            if (category == 3)
                return !k.Unbreakable && !(item.KnifeDurability >= 100f) ? Math.Max(1, (int)Math.Ceiling(
                    k.RepairPrice * Rating(item) / k.Durability[0] * (100f - item.KnifeDurability) / 100.0)) : -1;
            if (category == 2) return item.KnifeExclusive || !Maxed(item) ? -1 : k.ExclusivePrice;
            // An exclusive knife is already maxed, so it cannot be upgraded further.
            if (item.KnifeExclusive) return -1;
            // Any category other than 0–3 gets an empty table and so returns -1.
            int[] prices = category == 0 ? k.PowerPrice : category == 1 ? k.DurabilityPrice : Array.Empty<int>();
            int current = category == 0 ? item.KnifePower : item.KnifeDurabilityLevel;
            return current >= 0 && current < prices.Length ? prices[current] : -1;
        }

        /// <summary>
        /// Repairs skip the medallion pricing. Power, durability and exclusive quotes are adjusted
        /// by MedallionRules.UpgradePrice.
        /// </summary>
        public static int Quote(Loadout state, CaseItem item, int category) =>
            category == 3 ? Quote(item, category) : MedallionRules.UpgradePrice(state, Quote(item, category));

        public static bool Purchase(Loadout state, string id, int category)
        {
            var item = state.Items.FirstOrDefault(i => i.CaseId == id && Is(i));
            // Only knives that pass Valid can be bought for, so their level indices are in range
            // before the increment.
            if (item == null || !Valid(item)) return false;
            int price = Quote(state, item, category);
            if (price < 0 || state.Pesetas < price) return false;
            state.Pesetas -= price;
            if (category == 0) item.KnifePower++;
            else if (category == 1) item.KnifeDurabilityLevel++;
            else if (category == 2) item.KnifeExclusive = true;
            else if (category == 3) item.KnifeDurability = 100f;
            // Any non-repair purchase clears the medallion FreeUpgrade flag, so the next upgrade
            // quote is made with it unset.
            if (category != 3) state.Medallions.FreeUpgrade = false;
            return true;
        }

        public static bool Select(Loadout state, string id)
        {
            // A missing id yields null, which Usable rejects, so selection is left unchanged.
            if (!Usable(state.Items.FirstOrDefault(i => i.CaseId == id && Is(i)))) return false;
            state.KnifeId = id;
            return true;
        }

        /// <summary>
        /// Runs once per loadout. KnifeStarterGranted is set only after a knife is selected, so if
        /// the Add fails the grant is tried again on the next call.
        /// </summary>
        public static void EnsureStarter(Loadout state)
        {
            if (state.KnifeStarterGranted) return;
            var owned = state.Items.FirstOrDefault(Is);
            // An existing knife is adopted instead of a new Combat knife being granted. Last picks
            // the one that Add just appended.
            if (owned == null && state.Add(Combat, 1))
                owned = state.Items.Last(i => Is(i) && i.Kind == Combat);
            if (owned == null) return;
            state.KnifeId = owned.CaseId;
            state.KnifeStarterGranted = true;
        }
    }
}
