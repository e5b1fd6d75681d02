/*
 * Moves case items between a Loadout and serializable StoredEquipment records. Snapshot copies an
 * item together with the per-weapon upgrade state that Loadout keeps in arrays indexed by weapon.
 * Remove deletes the item only if a fresh snapshot still matches the record, then zeros that
 * weapon's slots. Receive checks a record against the custom item registry, weapon tuning limits
 * and knife rules before it changes the loadout. Pesetas are credited to the balance rather than
 * added as an item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ResidentEvil.API;
namespace RE4Company;
/// <summary>
/// A Weapon value of -1 marks a non-weapon record; knives reuse the level and Exclusive fields for
/// their own stats.
/// </summary>
[Serializable]
public class StoredEquipment
{
    public string Kind = "";
    public int Count, Loaded;
    public bool Exclusive;
    public int PowerLevel, CapacityLevel, SpeedLevel, ReloadLevel;
    public bool ThermalScope;
    public float KnifeDurability = 100;
    public int Weapon = -1;
}
public static class EquipmentTransfer
{
    public static StoredEquipment Snapshot(Loadout state, int index)
    {
        if (index < 0 || index >= state.Items.Count) return null;
        CaseItem item = state.Items[index];
        if (item.IsNative || item.Locked || item.Count <= 0 ||
            item.Kind.Contains(":") && !GameApi.TryGetCustomItem(item.Kind, out _)) return null;
        int weapon = System.Array.FindIndex(WeaponSpec.All, w => w.Name == item.Kind);
        StoredEquipment result = new() {
            Kind = item.Kind, Count = item.Count, Weapon = weapon,
            ThermalScope = item.ThermalScope
        };
        // Weapon state is read from the loadout's per-weapon arrays, not from the case item.
        if (weapon >= 0) {
            result.Loaded = state.Loaded[weapon]; result.PowerLevel = state.PowerLevel[weapon];
            result.CapacityLevel = state.CapacityLevel[weapon]; result.SpeedLevel = state.SpeedLevel[weapon];
            result.ReloadLevel = state.ReloadLevel[weapon]; result.Exclusive = state.Exclusive[weapon];
        }
        // For knives, PowerLevel carries knife power, CapacityLevel the durability level, and
        // Exclusive the knife's exclusive flag.
        if (KnifeRules.Is(item)) {
            result.PowerLevel = item.KnifePower; result.CapacityLevel = item.KnifeDurabilityLevel;
            result.Exclusive = item.KnifeExclusive;
            result.KnifeDurability = item.KnifeDurability;
        }
        return result;
    }
    public static bool Remove(Loadout state, int index, StoredEquipment stored)
    {
        StoredEquipment current = Snapshot(state, index);
        // Comparing a fresh snapshot field by field means a record taken before the item changed,
        // moved or was removed fails, and nothing is removed.
        if (current == null || current.Kind != stored.Kind || current.Count != stored.Count ||
            current.Loaded != stored.Loaded || current.PowerLevel != stored.PowerLevel ||
            current.CapacityLevel != stored.CapacityLevel || current.SpeedLevel != stored.SpeedLevel ||
            current.ReloadLevel != stored.ReloadLevel || current.Exclusive != stored.Exclusive ||
            current.ThermalScope != stored.ThermalScope ||
            current.KnifeDurability != stored.KnifeDurability) return false;
        state.Items.RemoveAt(index);
        // Zeroing the arrays clears ammo and upgrades, so the slot starts empty if the weapon is
        // obtained again.
        if (stored.Weapon >= 0) state.Loaded[stored.Weapon] = state.PowerLevel[stored.Weapon]
            = state.CapacityLevel[stored.Weapon] = state.SpeedLevel[stored.Weapon] = state.ReloadLevel[stored.Weapon] = 0;
        if (stored.Weapon >= 0) state.Exclusive[stored.Weapon] = false;
        return true;
    }
    public static bool Receive(Loadout state, StoredEquipment stored)
    {
        if (stored.Kind.Contains(":") && !GameApi.TryGetCustomItem(stored.Kind, out _)) return false;
        // Custom weapon kinds have Weapon re-derived by name, overriding whatever the record
        // carried.
        if (stored.Kind.Contains(":") && GameApi.TryGetWeapon(stored.Kind, out _))
            stored.Weapon = System.Array.FindIndex(WeaponSpec.All, w => w.Name == stored.Kind);
        // Weapon must be -1 or a valid WeaponSpec index, and Count must be positive.
        if (stored.Count <= 0 || stored.Weapon < -1 || stored.Weapon >= WeaponSpec.All.Length) return false;
        int weapon = System.Array.FindIndex(WeaponSpec.All, w => w.Name == stored.Kind);
        // The record's Weapon must agree with the name lookup, and a thermal scope is accepted
        // only on a compatible weapon.
        if (weapon != stored.Weapon || stored.ThermalScope && !ThermalScopes.Compatible(weapon)) return false;
        if (weapon >= 0) {
            if (stored.Exclusive && WeaponTunes.ExclusivePrice(weapon) < 0) return false;
            // An exclusive weapon needs every level at its maximum; tune index 0 is power, 1
            // speed, 2 reload and 3 capacity.
            if (stored.Exclusive && (stored.PowerLevel != WeaponTunes.Maximum(weapon, 0) || stored.SpeedLevel != WeaponTunes.Maximum(weapon, 1)
                || stored.ReloadLevel != WeaponTunes.Maximum(weapon, 2) || stored.CapacityLevel != WeaponTunes.Maximum(weapon, 3))) return false;
            // The weapon must not already be owned and the count must be exactly 1. The power and
            // capacity caps are at least 3 even when the tune maximum is lower, and loaded rounds
            // must fit the transfer magazine limit.
            if (state.Owns(weapon) || stored.Count != 1 || stored.PowerLevel < 0 || stored.PowerLevel > Math.Max(3, WeaponTunes.Maximum(weapon, 0)) ||
                stored.CapacityLevel < 0 || stored.CapacityLevel > Math.Max(3, WeaponTunes.Maximum(weapon, 3)) || stored.SpeedLevel < 0 ||
                stored.SpeedLevel > WeaponTunes.Maximum(weapon, 1) || stored.ReloadLevel < 0 || stored.ReloadLevel > WeaponTunes.Maximum(weapon, 2) ||
                stored.Loaded < 0 || stored.Loaded > WeaponTunes.TransferMagazineLimit(weapon, stored.CapacityLevel, stored.Exclusive)) return false;
        }
        bool disposable = KnifeRules.Disposable(stored.Kind);
        // Disposable knives carry no power, durability level or exclusive flag, whatever the
        // record holds.
        int knifePower = disposable ? 0 : stored.PowerLevel, knifeDurabilityLevel = disposable ? 0 : stored.CapacityLevel;
        bool knifeExclusive = !disposable && stored.Exclusive;
        if (disposable && stored.KnifeDurability <= 0) return false;
        // Validation runs on a throwaway CaseItem so a rejected knife leaves the loadout
        // untouched.
        if (KnifeRules.Get(stored.Kind) != null && !KnifeRules.Valid(new CaseItem(stored.Kind, stored.Count) {
            KnifePower = knifePower, KnifeDurabilityLevel = knifeDurabilityLevel,
            KnifeDurability = stored.KnifeDurability, KnifeExclusive = knifeExclusive })) return false;
        if (stored.Kind == "Pesetas")
        {
            if (!ContentRules.CanCredit(state.Pesetas, stored.Count)) return false;
            state.Pesetas += stored.Count;
            return true;
        }
        // Case ids taken before the add let Single find the one newly created knife; Single throws
        // if there is not exactly one.
        HashSet<string> priorIds = state.Items.Select(i => i.CaseId).ToHashSet();
        if (!state.Add(stored.Kind, stored.Count)) return false;
        if (KnifeRules.Get(stored.Kind) != null)
        {
            CaseItem knife = state.Items.Single(i => !priorIds.Contains(i.CaseId));
            knife.KnifePower = knifePower; knife.KnifeDurabilityLevel = knifeDurabilityLevel;
            knife.KnifeDurability = stored.KnifeDurability; knife.KnifeExclusive = knifeExclusive;
        }
        if (weapon >= 0)
        {
            state.Loaded[weapon] = stored.Loaded;
            state.PowerLevel[weapon] = stored.PowerLevel;
            state.CapacityLevel[weapon] = stored.CapacityLevel;
            state.SpeedLevel[weapon] = stored.SpeedLevel;
            state.ReloadLevel[weapon] = stored.ReloadLevel;
            state.Exclusive[weapon] = stored.Exclusive;
            // The thermal flag is set on the first non-native item of that kind.
            state.Items.Find(i => !i.IsNative && i.Kind == stored.Kind).ThermalScope = stored.ThermalScope;
        }
        return true;
    }
}
