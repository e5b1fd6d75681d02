/*
 * Adds a suit unlockable for each playable character, spawns their suits on the ship rack, draws
 * the character model on the rack in place of the suit mesh, and drops outfit mode when a suit
 * change makes it invalid. Register has to run before the rack code, because the rack code and Id
 * read the SuitId slots that it fills in. EnsureRack runs on the host and only once for each
 * StartOfRound instance.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RE4Company
{
    public static class LeonSuit
    {
        /// <summary>
        /// Stays at -1 until Register runs, and EnsureRack does nothing while it is negative.
        /// </summary>
        public static int Id = -1;
        public static bool IsLeon(PlayerControllerB p) => PlayableCharacters.For(p) != null;

        public static void Register(StartOfRound round)
        {
            if (round.unlockablesList == null) return;
            var unlockables = round.unlockablesList.unlockables;
            // New suits copy their material from the first unlockable of type 0.
            var templateSuit = unlockables.First(i => i.unlockableType == 0);
            foreach (var character in PlayableCharacters.All)
            {
                // A suit already in the list, found by name, keeps its slot, so repeated Awake
                // calls do not add it twice.
                character.SuitId = unlockables.FindIndex(i => i.unlockableName == character.SuitName);
                if (character.SuitId >= 0) continue;
                character.SuitId = unlockables.Count;
                unlockables.Add(new UnlockableItem
                {
                    unlockableName = character.SuitName, unlockableType = 0, suitMaterial = templateSuit.suitMaterial,
                    alreadyUnlocked = true, hasBeenUnlockedByPlayer = true, maxNumber = 1, spawnPrefab = true
                });
                Plugin.Log(character.Name + " suit registered at slot " + character.SuitId);
            }
            // Id is the slot of the first playable character.
            Id = PlayableCharacters.All[0].SuitId;
        }

        static StartOfRound rackRound;

        public static void EnsureRack(StartOfRound round)
        {
            // Runs only on the host, with a player-controlled local player, and once per
            // StartOfRound instance (tracked by rackRound).
            if (!Session.Host || rackRound == round || Id < 0 || Controller.Player == null ||
                !Controller.Player.isPlayerControlled) return;
            foreach (var character in PlayableCharacters.All)
            {
                // A suit counts as present if either its local or its synced suit ID matches, so
                // no duplicate is spawned.
                if (Object.FindObjectsOfType<UnlockableSuit>().Any(s => s.suitID == character.SuitId ||
                    s.syncedSuitID.Value == character.SuitId)) continue;
                AccessTools.Method(typeof(StartOfRound), "SpawnUnlockable")
                    .Invoke(round, new object[] { character.SuitId, false });
            }
            // Rack positions are recomputed after any spawns.
            AccessTools.Method(typeof(StartOfRound), "PositionSuitsOnRack").Invoke(round, null);
            rackRound = round;
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    internal static class LeonSuitRegistration
    {
        [HarmonyPrefix]
        static void Prefix(StartOfRound __instance) => LeonSuit.Register(__instance);
    }

    [HarmonyPatch(typeof(UnlockableSuit), "Update")]
    internal static class LeonRackDisplay
    {
        static readonly System.Collections.Generic.Dictionary<UnlockableSuit, GameObject> models = new();

        [HarmonyPostfix]
        static void Postfix(UnlockableSuit __instance)
        {
            // Runs every frame, so the suit mesh stays hidden and the hover tip keeps the
            // character name. The model is built only once for each suit.
            var character = PlayableCharacters.Suit(__instance.suitID);
            if (character == null) return;
            if (__instance.suitRenderer != null) __instance.suitRenderer.enabled = false;
            var interact = __instance.GetComponentInChildren<InteractTrigger>();
            if (interact != null) interact.hoverTip = "Change to " + character.Name + " : [E]";
            if (models.ContainsKey(__instance)) return;
            // Destroyed suits compare equal to null in Unity, so their stale entries are removed
            // before a new one is added.
            foreach (var key in models.Keys.Where(k => k == null).ToArray()) models.Remove(key);
            var model = Assets.Character(character);
            model.transform.SetParent(__instance.transform, false);
            // Scaled to 0.8, then lowered by 0.95 so it stands on the rack.
            Assets.SizeCharacter(model, 0.8f);
            model.transform.localPosition += Vector3.down * 0.95f;
            model.GetComponent<Re4Rig>()?.Walk(false, false);
            models[__instance] = model;
        }
    }

    [HarmonyPatch(typeof(UnlockableSuit), "SwitchSuitForPlayer")]
    internal static class RackCharacterOutfitMode
    {
        [HarmonyPostfix]
        static void After(PlayerControllerB __0, int __1)
        {
            // __0 and __1 are the patched method's first two arguments, the player and the suit
            // id.
            if (!OutfitMode.CanUseSuit(__1)) OutfitMode.Set(__0.actualClientId, false);
        }
    }
}
