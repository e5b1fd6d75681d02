using GameNetcodeStuff;
using HarmonyLib;
using System;
using UnityEngine;

namespace RE4Company
{
    internal static class PeerLifecycle
    {
        internal static void Guard(string operation, Action action)
        {
            // Each cleanup step runs in its own guard, so one failure is logged without skipping
            // the steps after it.
            DisconnectSafety.Run(action, error => Plugin.Log(
                "Disconnect cleanup (" + operation + "): " + error.GetType().Name + ": " + error.Message));
        }

        internal static PlayerControllerB Slot(StartOfRound round, int slot)
        {
            // Returns null for a missing array or an out-of-range slot.
            return round.allPlayerScripts != null && slot >= 0 && slot < round.allPlayerScripts.Length
                ? round.allPlayerScripts[slot]
                : null;
        }

        internal static void Retire(StartOfRound round, ulong client, PlayerControllerB player)
        {
            // A client that is still listed in the round is not retired.
            if (round.ClientPlayerList != null && round.ClientPlayerList.ContainsKey(client)) return;
            Guard("session state", () => Session.Instance?.ForgetPeer(client));
            Guard("checkpoint bookkeeping", () => MercSaves.Forget(client));
            Guard("pose", () => Presentation.Forget(client));
            Guard("outfit mode", () => OutfitMode.Set(client, false));
            Guard("add-on peer", () => AddonBridge.ForgetPeer(client));
            Guard("native item slots", () => NativeInventory.ForgetPeer(client, player));
            Guard("shoulder light", () => MercenaryLights.ForgetPeer(client));
            Guard("masked hold", () => MaskedBreakFree.ForgetPeer(client));
            Guard("voice", () => LeonVoice.ForgetPeer(client));
            // StartOfRound clears allPlayerScripts before OnPlayerDC is finalized; use its captured object.
            // Guard the matching client id rather than PlayerId semantics, which differ in vanilla and modded games.
            if (player != null && player.actualClientId == client)
            {
                Guard("avatar", () =>
                {
                    Avatars.ForgetPeer(player);
                });
                Guard("outfit avatar", () => OutfitAvatars.Forget(player));
            }
        }
    }

    // Save a peer's checkpoint before the base disconnect callback can trigger autosave first.
    [HarmonyPatch(typeof(GameNetworkManager), "Singleton_OnClientDisconnectCallback")]
    internal static class MercDisconnectSnapshot
    {
        [HarmonyPrefix]
        private static void Before(ulong __0)
        {
            PeerLifecycle.Guard("inventory snapshot", () => MercSaves.RemoteLeft(__0));
        }
    }

    // Clear peer-owned objects only after the base state is committed.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerDC))]
    internal static class MercDisconnectRetirement
    {
        [HarmonyPrefix]
        private static void Before(StartOfRound __instance, int __0, out PlayerControllerB __state)
        {
            // This is captured before the original runs and handed to the finalizer through
            // __state.
            __state = PeerLifecycle.Slot(__instance, __0);
        }

        /// <summary>
        /// A finalizer runs even if OnPlayerDC throws, so retirement is still attempted.
        /// </summary>
        [HarmonyFinalizer]
        private static void After(StartOfRound __instance, ulong __1, PlayerControllerB __state)
        {
            PeerLifecycle.Guard("peer retirement", () => PeerLifecycle.Retire(__instance, __1, __state));
        }
    }
}
