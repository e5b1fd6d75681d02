/*
 * Chooses which HUD graphics to mask. NativeHudRules lists child paths under the player-info,
 * inventory and chat canvas groups and recognises health readouts such as "75 HP".
 * NativeHudMask.Targets resolves those paths plus direct HUD and player fields into a set of
 * Graphic components and caches that set for a quarter second. When the player's interaction state
 * reports a tool HUD, it leaves the battery and push-to-talk graphics out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RE4Company
{
    public static class NativeHudRules
    {
        /// <summary>
        /// Strips rich-text tags, then requires the rest to be an integer followed by HP.
        /// "&lt;b&gt;75 HP&lt;/b&gt;" becomes "75 HP" and returns true, while "HP 75" or "75.5 HP"
        /// return false.
        /// </summary>
        public static bool IsHealthReadout(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.IndexOf("HP", StringComparison.OrdinalIgnoreCase) < 0) return false;
            var plain = Regex.Replace(text, "<[^>]+>", "").Trim();
            return plain.EndsWith("HP", StringComparison.OrdinalIgnoreCase) && int.TryParse(plain.Substring(0, plain.Length - 2).Trim(), out _);
        }

        /// <summary>
        /// Paths are relative to each canvas group's transform, and entries that don't resolve to a
        /// Graphic are skipped.
        /// </summary>
        public static readonly string[] ChatPaths = { "Image", "ChatText", "InputField (TMP)", "InputField (TMP)/Text Area/Placeholder", "InputField (TMP)/Text Area/Text" };
        public static readonly string[] PlayerInfoPaths = { "Self", "SelfRed", "SprintMeter", "WeightUI/Weight", "RedGlowBodyParts/Side", "RedGlowBodyParts/Leg", "RedGlowBodyParts/Head", "RedGlowBodyParts/ChestBurster", "Batteries/BatteryIcon", "Batteries/BatteryMeter", "Batteries/BatteryMeter/BatteryMeterFrame", "BatteriesOff/BatteryIcon", "BatteriesOff/BatteryMeter", "BatteriesOff/BatteryMeter/BatteryMeterFrame", "Compass/Container/CardinalDirections", "Compass/Container/Image", "Compass/Container/CardinalDirections/North", "Compass/Container/CardinalDirections/North (1)", "Compass/Container/CardinalDirections/North (2)", "Compass/Container/CardinalDirections/North (3)", "UtilitySlot/Slot4Items", "UtilitySlot/Slot4Items/Image", "UtilitySlot/Slot4Items/Image (1)", "UtilitySlot/Slot4Items/Image (2)", "UtilitySlot/Slot4Items/Image (3)", "UtilitySlot/Slot4Items/SlotTransparent" };
        /// <summary>
        /// Slot0 to Slot3 each contribute four paths, 16 in all, plus six for the extra slot
        /// container, giving 22.
        /// </summary>
        public static readonly string[] InventoryPaths = Enumerable.Range(0, 4).SelectMany(i => new[] { "Slot" + i, "Slot" + i + "/icon", "Slot" + i + "/icon (1)", "Slot" + i + "/fadeIcon" }).Concat(new[] { "Slot4Items (1)", "Slot4Items (1)/Image", "Slot4Items (1)/Image (1)", "Slot4Items (1)/Image (2)", "Slot4Items (1)/Image (3)", "Slot4Items (1)/SlotTransparent" }).ToArray();
        public static bool HidesPlayerInfoPath(string path) => Array.IndexOf(PlayerInfoPaths, path) >= 0;
    }

    static class NativeHudMask
    {
        static HUDManager cachedHud;
        static GameNetcodeStuff.PlayerControllerB cachedPlayer;
        static bool cachedToolHud;
        static float cacheExpires;
        static Image[] cachedIcons, cachedFrames;
        static bool cachedHp;
        /// <summary>
        /// Returned to callers directly. A rebuild assigns a new set, but Clear empties this one in
        /// place.
        /// </summary>
        static HashSet<Graphic> cachedTargets = new();

        public static void Clear() { cachedHud = null; cachedPlayer = null; cachedFrames = null; cachedIcons = null; cachedTargets.Clear(); cacheExpires = 0; cachedHp = false; }

        public static HashSet<Graphic> Targets(HUDManager hud, GameNetcodeStuff.PlayerControllerB player)
        {
            // Turns a destroyed Unity object, which equals null through Unity's overloaded ==,
            // into a real null so the later is-not-null and ?. checks treat it as absent.
            if (hud == null) hud = null;
            if (player == null) player = null;
            var hp = hud is not null && hud.debugText != null && NativeHudRules.IsHealthReadout(hud.debugText.text);
            var toolHud = hud is not null && NativeInteractions.For(player).ToolHud;
            // The cache is reused while the HUD, player, slot icon arrays, health-readout flag and
            // tool-HUD flag are unchanged and the cache is under 0.25 s old. Other text changes
            // under PlayerInfo show up only after it expires.
            if (hud == cachedHud && player == cachedPlayer && hud?.itemSlotIcons == cachedIcons && hud?.itemSlotIconFrames == cachedFrames && hp == cachedHp && toolHud == cachedToolHud && Time.unscaledTime < cacheExpires) return cachedTargets;
            cachedHud = hud; cachedPlayer = player; cachedIcons = hud?.itemSlotIcons; cachedFrames = hud?.itemSlotIconFrames; cachedHp = hp; cachedToolHud = toolHud; cacheExpires = Time.unscaledTime + .25f;
            var targets = new HashSet<Graphic>();
            void Add(Graphic graphic) { if (graphic != null) targets.Add(graphic); }
            void AddPath(Transform root, string path) { if (root != null) Add(root.Find(path)?.GetComponent<Graphic>()); }
            if (hud is not null)
            {
                foreach (var path in NativeHudRules.PlayerInfoPaths) AddPath(hud.PlayerInfo?.canvasGroup?.transform, path);
                foreach (var path in NativeHudRules.InventoryPaths) AddPath(hud.Inventory?.canvasGroup?.transform, path);
                foreach (var path in NativeHudRules.ChatPaths) AddPath(hud.Chat?.canvasGroup?.transform, path);
                if (NativeHudRules.IsHealthReadout(hud.debugText?.text)) Add(hud.debugText);
                // Any text under PlayerInfo, inactive ones included, is masked when it reads as a
                // health readout.
                if (hud.PlayerInfo?.canvasGroup != null) foreach (var text in hud.PlayerInfo.canvasGroup.GetComponentsInChildren<TMP_Text>(true)) if (NativeHudRules.IsHealthReadout(text.text)) Add(text);
                if (hud.itemSlotIcons is not null) foreach (var image in hud.itemSlotIcons) Add(image);
                if (hud.itemSlotIconFrames is not null) foreach (var image in hud.itemSlotIconFrames) Add(image);
                Add(hud.itemOnlySlotIcon);
                Add(hud.itemOnlySlotIconFrame);
                Add(hud.utilitySlotKeyText);
                Add(hud.weightCounter);
                Add(hud.batteryIcon);
                Add(hud.batteryMeter);
                Add(hud.batteryInventoryNumber);
                Add(hud.compassImage);
                Add(hud.PTTIcon);
                Add(hud.selfRedCanvasGroup?.GetComponent<Graphic>());
                Add(hud.chatText);
                Add(hud.typingIndicator);
                if (hud.chatTextField != null) { Add(hud.chatTextField.targetGraphic); Add(hud.chatTextField.textComponent); Add(hud.chatTextField.placeholder); }
            }
            Add(player?.sprintMeterUI);
            Add(player?.cursorIcon);
            Add(player?.cursorTip);
            // toolHud is only true when a HUD is present, so hud is non-null here. The Batteries
            // paths from PlayerInfoPaths are also taken back out.
            if (toolHud)
            {
                targets.Remove(hud.batteryIcon);
                targets.Remove(hud.batteryMeter);
                targets.Remove(hud.batteryInventoryNumber);
                targets.Remove(hud.PTTIcon);
                if (hud.PlayerInfo?.canvasGroup != null) foreach (var path in NativeHudRules.PlayerInfoPaths) if (path.StartsWith("Batteries")) { var graphic = hud.PlayerInfo.canvasGroup.transform.Find(path)?.GetComponent<Graphic>(); if (graphic != null) targets.Remove(graphic); }
            }
            cachedTargets = targets;
            return targets;
        }
    }
}
