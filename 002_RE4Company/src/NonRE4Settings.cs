/*
 * Shares the host's gameplay settings with peers. The host builds them from local config and
 * broadcasts them whenever they change. Clients keep the last valid copy they receive and use
 * their own config until one arrives.
 */
using System;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;

namespace RE4Company
{
    // These host decisions change both player-facing gameplay and peer-visible
    // animation timing. Settings are host-only: the leader/followers never save
    // disagreeing copies of them.
    [Serializable]
    public sealed class GameplayHostSettings
    {
        public bool NonRE4Content = true;
        public bool WeightDoorDelay = true;
        public bool WeightSprintPenalty = true;
        public int HiddenTreasures;
        public int SupplyCrates;
        public int RareWeaponChance;
        /// <summary>
        /// Uses the same ranges that Local clamps to, so a host-built copy always passes, and
        /// Accept rejects out-of-range copies.
        /// </summary>
        public bool Valid => HiddenTreasures >= 0 && HiddenTreasures <= 12 &&
            SupplyCrates >= 0 && SupplyCrates <= 12 &&
            RareWeaponChance >= 0 && RareWeaponChance <= 100;
    }

    internal static class GameplaySettings
    {
        static GameplayHostSettings remote;
        static float next;
        static string sent = "";

        public static GameplayHostSettings Local => new GameplayHostSettings
        {
            NonRE4Content = Plugin.EnableNonRE4Content.Value,
            WeightDoorDelay = Plugin.WeightDoorDelay.Value,
            WeightSprintPenalty = Plugin.WeightSprintPenalty.Value,
            HiddenTreasures = Math.Clamp(Plugin.HiddenTreasures.Value, 0, 12),
            SupplyCrates = Math.Clamp(Plugin.SupplyCrates.Value, 0, 12),
            RareWeaponChance = Math.Clamp(Plugin.RareWeaponChance.Value, 0, 100)
        };

        /// <summary>
        /// A client falls back to its own config only until it accepts the first valid remote copy.
        /// </summary>
        public static GameplayHostSettings Current => Session.Host || remote == null ? Local : remote;

        public static void Accept(GameplayHostSettings settings)
        {
            if (!Session.Host && settings.Valid) remote = settings;
        }

        public static void Tick(Session session)
        {
            if (!Session.Host || Time.unscaledTime < next) return;
            // The check runs at most once per unscaled second. The fingerprint covers all six
            // fields, so only a real change sends a packet.
            next = Time.unscaledTime + 1;
            var s = Local;
            var fingerprint = $"{s.HiddenTreasures}/{s.SupplyCrates}/{s.RareWeaponChance}/{s.NonRE4Content}/{s.WeightDoorDelay}/{s.WeightSprintPenalty}";
            if (fingerprint == sent) return;
            sent = fingerprint;
            session.Broadcast(new Packet { Op = "settings", Settings = s });
        }

        public static void Clear()
        {
            // Resetting sent and next makes the next host Tick broadcast at once, because a
            // fingerprint is never empty.
            remote = null; next = 0; sent = "";
        }
    }
}
