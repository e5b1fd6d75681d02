/*
 * Harmony prefix and postfix around PlayerControllerB.Update that, for the local player with a
 * playable character, swap movementSpeed for a speed taken from the current weapon's walk or run
 * root-motion clip and put the old value back afterwards. __state carries the saved speed between
 * the calls and is NaN when nothing was changed.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RE4Company
{
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class LeonMovement
    {
        static string Bank(int weapon) => WeaponSpec.All[weapon].MotionBank;

        [HarmonyPrefix]
        static void Before(PlayerControllerB __instance, float ___sprintMultiplier, out float __state)
        {
            __state = float.NaN;
            if (__instance != Controller.Player || !LeonSuit.IsLeon(__instance) || __instance.isPlayerDead) return;
            var controller = Controller.Instance;
            if (controller == null || NativeInteractions.For(__instance).BlocksActions || __instance.inTerminalMenu ||
                __instance.isClimbingLadder || __instance.inSpecialInteractAnimation) return;
            var clip = OriginalMotion.Clip(Bank(controller.State.Weapon) +
                (__instance.isSprinting ? "_run" : "_walk"));
            // Clips with almost no root travel keep the game's normal speed.
            if (clip.RootDistance < 0.05f) return;
            __state = __instance.movementSpeed;
            // Root distance per frame × 30 frames gives units per second, scaled to model size. A
            // clip moving 2 units over 30 frames gives 2 × ModelScale.
            float native = clip.RootDistance / Mathf.Max(1, clip.MaxFrame) * 30f *
                OriginalCamera.ModelScale;
            // Divided by the current sprintMultiplier, floored at 1.
            __instance.movementSpeed = native / Mathf.Max(1f, ___sprintMultiplier);
        }

        [HarmonyPostfix]
        static void After(PlayerControllerB __instance, ref float __state)
        {
            if (!float.IsNaN(__state)) { __instance.movementSpeed = __state; __state = float.NaN; }
        }

        /// <summary>
        /// The finalizer restores the speed even when Update throws. After resets __state to NaN,
        /// so running it a second time after the postfix does nothing.
        /// </summary>
        [HarmonyFinalizer]
        static void Finally(PlayerControllerB __instance, ref float __state) => After(__instance, ref __state);
    }
}
