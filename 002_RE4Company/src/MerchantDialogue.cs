/*
 * Turns merchant shop events into voice lines: shop code supplies a cue number,
 * MerchantDialogueRules maps it to a wave index in the "bio4evt" bank, and Play loads that clip
 * and plays it on one lazily created, scene-persistent 2D AudioSource. The rules class also prices
 * shop operations in Cost, returning -1 for anything that cannot be bought. Prompt treats that -1
 * as a case where nothing is said. After Dispose, the next Play builds a fresh source.
 */
namespace RE4Company;
using UnityEngine;

internal static class MerchantDialogue {
    private static GameObject root;
    private static AudioSource source;

    /// <summary>
    /// Plays only while the merchant menu is open and not closing, so cues fired during closing
    /// stay silent; cues with no wave (Wave returns -1) are dropped.
    /// </summary>
    public static void Stream(int cue) {
        int wave = MerchantDialogueRules.Wave(cue);
        if (wave >= 0 && Controller.Instance.MerchantOpen && !Controller.Instance.ClosingMenu) Play("bio4evt", wave);
    }

    /// <summary>
    /// A negative cost means the item is not for sale, so nothing is said. When purchase is false
    /// the generic cue 183 is used regardless of item or funds.
    /// </summary>
    public static void Prompt(int cost, int funds, int itemId = -1, bool purchase = true) {
        if (cost >= 0) Stream(purchase ? MerchantDialogueRules.PurchasePrompt(itemId, cost, funds) : 183);
    }

    public static void Play(string bank, int wave) {
        // Returns before loading any clip when there is no local player.
        if (Controller.Player == null) return;
        AudioClip clip = Assets.Sound(bank, wave);
        // Built once on first use and kept across scene loads; later lines reuse this single
        // source, made fully 2D with no doppler and no reverb zones.
        if (root == null) {
            root = new GameObject("RE4 Merchant dialogue");
            Object.DontDestroyOnLoad(root);
            source = root.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.spatialize = false;
            source.dopplerLevel = 0f;
            source.bypassReverbZones = true;
        }
        // Stopping first cuts off any line still playing, so at most one merchant line is heard at
        // a time.
        source.Stop();
        source.clip = clip;
        source.volume = 0.4f;
        // Routes through the player's item-audio mixer group when there is one; otherwise the
        // group is null and output goes straight to the listener.
        source.outputAudioMixerGroup = Controller.Player.itemAudio?.outputAudioMixerGroup;
        source.Play();
    }

    /// <summary>
    /// Clearing both fields makes the next Play build a new source instead of using a destroyed
    /// one.
    /// </summary>
    public static void Dispose() {
        if (root != null) Object.Destroy(root);
        root = null;
        source = null;
    }
}
internal static class MerchantDialogueRules {
    /// <summary>
    /// Maps a shop tab to a cue: tabs 0 and 1 share 187, tab 2 gets 186, and any other tab gets
    /// none.
    /// </summary>
    public static int Page(int page) => page switch {
        0 or 1 => 187,
        2 => 186,
        _ => -1
    };
    /// <summary>
    /// Cue-to-wave table; cues 188 to 194 map linearly, for example 190 - 175 = 15.
    /// </summary>
    public static int Wave(int cue) => cue switch {
        >= 188 and <= 194 => cue - 175,
        180 => 5,
        183 => 8,
        184 => 9,
        186 => 11,
        187 => 12,
        _ => -1
    };
    /// <summary>
    /// Insufficient funds wins over item-specific lines: cost 500 with funds 300 gives 184 even for
    /// item 3. Items without a dedicated line fall back to 183.
    /// </summary>
    public static int PurchasePrompt(int itemId, int cost, int funds) =>
        cost < 0 ? -1 :
        funds < cost ? 184 :
        itemId switch {
            3 => 188,
            52 => 189,
            54 => 190,
            55 => 191,
            33 => 192,
            37 => 193,
            41 => 194,
            _ => 183
        };
    /// <summary>
    /// Success gives 180; a failure with funds below a non-negative cost gives 184; any other
    /// failure gives -1 and stays silent.
    /// </summary>
    public static int Result(bool success, int cost, int funds) => success ? 180 : cost >= 0 && funds < cost ? 184 : -1;

    /// <summary>
    /// Returns the price of an operation, or -1 when it is unavailable. Weapon indexes run from 0
    /// to WeaponSpec.All.Length - 1, and supplies are addressed as 1000 plus their Supplies index.
    /// </summary>
    public static int Cost(Loadout s, string op, int index, bool nonRE4, bool sprayAvailable) {
        bool weapon = index >= 0 && index < WeaponSpec.All.Length;
        if (op == "buy") {
            if (weapon) return s.Owns(index) ? -1 : MedallionRules.WeaponPrice(s, index);
            // For example index 1002 selects Supplies[2]; a price comes back only if ShopRules
            // reports that supply as available.
            int supplyIndex = index - 1000;
            return supplyIndex >= 0 && supplyIndex < WeaponSpec.Supplies.Length && ShopRules.SupplyAvailable(s, WeaponSpec.Supplies[supplyIndex]) ? ShopRules.SupplyPrice(WeaponSpec.Supplies[supplyIndex]) : -1;
        }
        if (op == "buyscope") return ThermalScopes.Price;
        if (op == "case") return s.CaseWidth >= 15 ? -1 : ShopRules.CasePrice(s.CaseWidth);
        if (op == "vest") return s.TacticalVest ? -1 : 60000;
        // Only herb 0 can be bought, plus herb 1 when nonRE4 is false.
        if (op == "buyherb") return index != 0 && !(index == 1 && nonRE4) ? -1 : MedallionRules.HerbPrice(s, index);
        if (op == "buyspray") return !sprayAvailable ? -1 : 5000;
        // Every op below this point needs a valid weapon index.
        if (!weapon) return -1;
        if (op == "refill") return ShopRules.CanRefillRocket(s, index) ? 5000 : -1;
        if (op == "exclusive") return s.CanExclusive(index) ? MedallionRules.UpgradePrice(s, WeaponTunes.ExclusivePrice(index)) : -1;
        // Unknown ops map to -1 and price as unavailable, as do tunings on weapons the loadout
        // does not own.
        int tuning = op switch { "power" => 0, "speed" => 1, "reloadupgrade" => 2, "capacity" => 3, _ => -1 };
        if (tuning < 0 || !s.Owns(index)) return -1;
        // capacity falls to the default branch; the chosen array is indexed by weapon to read that
        // weapon's current level.
        int[] levels = tuning switch { 0 => s.PowerLevel, 1 => s.SpeedLevel, 2 => s.ReloadLevel, _ => s.CapacityLevel };
        return MedallionRules.UpgradePrice(s, WeaponTunes.Price(index, tuning, levels[index]));
    }
}
