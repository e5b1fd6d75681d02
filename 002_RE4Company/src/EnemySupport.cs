/*
 * Answers per-client questions from other code about players: knife damage scaling, whether a
 * thermal view is active, and an inventory tally. The tally is a 512-slot array in which item ids
 * are counted directly and ammo ids are offset by 256. It adds up the player's non-native case
 * items, loot in the ship, and shared storage entries without a native item.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using static RE4Company.Session;
namespace RE4Company;
public static class EnemySupport
{
    public static float KnifeDamageScale(ulong client)
    {
        CaseItem knife = Session.Instance.Players.TryGetValue(client, out Loadout state) ? KnifeRules.Active(state) : null;
        // Returns 1 when the client has no loadout or no active knife.
        return knife == null ? 1 : (float)KnifeRules.DamageScale(knife);
    }
    public static bool ThermalView(ulong client)
    {
        PlayerControllerB local = Controller.Player;
        // The local player is checked against the live scope view; other clients are judged from
        // their replicated pose.
        if (local != null && local.actualClientId == client)
            return ScopeView.Active && ThermalScopes.Equipped(Controller.Instance.State, Controller.Instance.State.Weapon);
        ActorPose pose = Presentation.Get(client);
        return pose.Armed && pose.Aiming && !pose.Acting && Session.Instance.Players.TryGetValue(client, out Loadout state) && ThermalScopes.Equipped(state, pose.Weapon);
    }
    internal static bool OriginalRifle(int index) => index >= 0 && index < WeaponSpec.All.Length && WeaponSpec.All[index].Ammo == "Rifle ammo";
    public static Light[] RealFlashlightBeams() => MercenaryLights.RealBeams();
    public static float[] RealFlashlightRays() => MercenaryLights.RealRays();
    public static int[] Inventory(ulong client)
    {
        // Only the host answers, and it returns null for unknown clients.
        if (!Host || !Session.Instance.Players.TryGetValue(client, out Loadout state)) return null;
        const int categories = 512;
        int[] result = new int[categories];
        foreach (CaseItem item in state.Items.Where(i => !i.IsNative))
        {
            int weapon = System.Array.FindIndex(WeaponSpec.All, w => w.Name == item.Kind);
            if (weapon >= 0)
            {
                result[WeaponSpec.All[weapon].ItemId] += item.Count;
                // Weapons with item id 52 or 83 count their loaded rounds under ammo id 106
                // instead of their spec's ammo kind.
                int ammo = WeaponSpec.All[weapon].ItemId is 52 or 83 ? 106 : AmmoId(WeaponSpec.All[weapon].Ammo);
                // Rounds loaded in an owned weapon are counted as spare ammo of that kind.
                if (ammo >= 0) result[256 + ammo] += state.Loaded[weapon];
            }
            else
            {
                // Kinds not listed here fall back to OriginalPickupRules, and a negative id is
                // skipped.
                int id = item.Kind switch {
                    "First aid spray" => 5,
                    "Green herb" => 6,
                    "Red herb" => 25,
                    "Mixed herbs" => 20,
                    "Hand grenade" => 1,
                    "Incendiary grenade" => 2,
                    "Flash grenade" => 14,
                    _ => OriginalPickupRules.Id(item.Kind)
                };
                if (id >= 0) result[id] += item.Count;
                int ammo = AmmoId(item.Kind);
                // An ammo item can be counted twice: once under its item id, if it has one, and
                // once under its ammo slot.
                if (ammo >= 0) result[256 + ammo] += item.Count;
            }
        }
        // Preview and test-display loot is excluded, and negative counts are clamped to zero.
        foreach (LootFrame frame in Director.Instance.World.Loot.Where(f => f.InShip && !f.Preview && !f.TestDisplay))
        {
            int ammo = AmmoId(frame.Kind);
            if (ammo >= 0) result[256 + ammo] += System.Math.Max(0, frame.Count);
            if (frame.Weapon >= 0 && frame.Weapon < WeaponSpec.All.Length)
            {
                int id = WeaponSpec.All[frame.Weapon].ItemId;
                int spare = id is 52 or 83 ? 106 : AmmoId(WeaponSpec.All[frame.Weapon].Ammo);
                if (spare >= 0) result[256 + spare] += System.Math.Max(0, frame.Loaded);
            }
        }
        foreach (StorageEntry item in SharedStorage.Data.Items.Where(i => i.Native == null))
        {
            StoredEquipment stored = item.Equipment;
            int ammo = AmmoId(stored.Kind);
            if (ammo >= 0) result[256 + ammo] += System.Math.Max(0, stored.Count);
            if (stored.Weapon >= 0 && stored.Weapon < WeaponSpec.All.Length)
            {
                int id = WeaponSpec.All[stored.Weapon].ItemId;
                int spare = id is 52 or 83 ? 106 : AmmoId(WeaponSpec.All[stored.Weapon].Ammo);
                // Loaded rounds are multiplied by the stack count, since one storage entry can
                // stand for several weapons.
                if (spare >= 0) result[256 + spare] += System.Math.Max(0, stored.Loaded) * System.Math.Max(0, stored.Count);
            }
        }
        return result;
    }
    /// <summary>
    /// Unknown kinds map to -1, which every caller skips.
    /// </summary>
    public static int AmmoId(string kind) => kind switch {
        "Handgun ammo" => 4, "Shotgun shells" => 24, "Rifle ammo" => 7,
        "TMP ammo" => 32, "Magnum ammo" => 0, "Handcannon ammo" => 26,
        "Mine darts" => 70, "Bowgun bolts" => 17, "Arrows" => 114, _ => -1
    };
}
