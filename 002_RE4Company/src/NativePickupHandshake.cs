/*
 * Recovers the local Leon player from a native grab animation that never finishes. The
 * BeginGrabObject patch starts tracking when a grab animation begins. Once
 * NativeCarryRules.GrabExpired reports the grab has run too long, Tick first marks it invalidated.
 * If the animation is still running a second later, Tick forcibly ends it, shows a toast and sends
 * a hello request.
 */
using GameNetcodeStuff;
using HarmonyLib;
using ResidentEvil;
using UnityEngine;

namespace RE4Company
{
    static class NativeGrabRecovery
    {
        /// <summary>
        /// Field references give read and write access to private grab fields on PlayerControllerB.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerControllerB, bool> validated = AccessTools.FieldRefAccess<PlayerControllerB, bool>("grabbedObjectValidated");
        static readonly AccessTools.FieldRef<PlayerControllerB, bool> grabInvalidated = AccessTools.FieldRefAccess<PlayerControllerB, bool>("grabInvalidated");
        static readonly AccessTools.FieldRef<PlayerControllerB, GrabbableObject> grabbing = AccessTools.FieldRefAccess<PlayerControllerB, GrabbableObject>("currentlyGrabbingObject");
        static readonly AccessTools.FieldRef<PlayerControllerB, Coroutine> coroutine = AccessTools.FieldRefAccess<PlayerControllerB, Coroutine>("grabObjectCoroutine");
        static readonly System.Reflection.MethodInfo setSpecialGrabAnimationBool = AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool");
        static PlayerControllerB owner;
        /// <summary>
        /// An invalidated value of -1 means the first stage hasn't fired yet.
        /// </summary>
        static float started, invalidated = -1;

        public static bool FlashlightGrab(PlayerControllerB p) => p.isGrabbingObjectAnimation && (FlashlightEquipment.Eligible(p.currentlyHeldObjectServer) || FlashlightEquipment.Eligible(grabbing(p)));

        public static void Begin(PlayerControllerB p)
        {
            owner = p;
            started = Time.unscaledTime;
            invalidated = -1;
        }

        public static void Clear()
        {
            owner = null;
            started = 0;
            invalidated = -1;
        }

        public static void Tick()
        {
            var p = owner;
            if (p is null) return;
            // Tracking ends when the session drops, the player changes, dies or leaves the suit,
            // or the animation ends by itself.
            if (!Session.Connected || p != Controller.Player || p.isPlayerDead || !LeonSuit.IsLeon(p) || !p.isGrabbingObjectAnimation)
            {
                Clear();
                return;
            }
            // These states pause the watchdog without resetting started, so the elapsed time keeps
            // counting.
            if (p.inTerminalMenu || p.isClimbingLadder || p.inVehicleAnimation || p.inSpecialInteractAnimation || p.inAnimationWithEnemy || MercRestraints.Held(p.actualClientId) >= 0 || NativeInteractions.For(p).BlocksActions)
                return;
            if (!NativeCarryRules.GrabExpired(Time.unscaledTime - started, p.grabObjectAnimationTime, validated(p))) return;
            if (invalidated < 0)
            {
                grabInvalidated(p) = true;
                invalidated = Time.unscaledTime;
                Plugin.Log("Timed out a local RE4 native pickup handshake; requesting native grab cancellation.");
                return;
            }
            // The native code gets one second to react to grabInvalidated before the forced reset.
            if (Time.unscaledTime - invalidated < 1) return;
            var active = coroutine(p);
            if (active is not null) p.StopCoroutine(active);
            coroutine(p) = null;
            var item = grabbing(p);
            // The finally resets the grab fields and tracking even if the reflective animation
            // call throws.
            try
            {
                if (item != null) setSpecialGrabAnimationBool.Invoke(p, new object[] { false, item });
                else p.playerBodyAnimator?.SetBool("Grab", false);
            }
            finally
            {
                p.isGrabbingObjectAnimation = false;
                grabbing(p) = null;
                grabInvalidated(p) = false;
                p.queueDiscardObject = false;
                Clear();
            }
            Controller.Instance.Toast("Pickup interrupted — controls restored");
            Session.Request("hello");
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
    static class NativeGrabStarted
    {
        /// <summary>
        /// Only the local Leon player starting a fresh grab is tracked. The finalizer runs even
        /// when BeginGrabObject throws, and it checks that the animation actually started.
        /// </summary>
        [HarmonyPrefix]
        static void Before(PlayerControllerB __instance, out bool __state) => __state = __instance == Controller.Player && LeonSuit.IsLeon(__instance) && !__instance.isGrabbingObjectAnimation;
        [HarmonyFinalizer]
        static void After(PlayerControllerB __instance, bool __state) { if (__state && __instance.isGrabbingObjectAnimation) NativeGrabRecovery.Begin(__instance); }
    }
}
