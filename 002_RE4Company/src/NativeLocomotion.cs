/*
 * Decides how a suited player's interactions should be posed, and patches game input and entry
 * points around that. The For method turns player state and the held item into an interaction
 * policy. It returns default whenever ladders, terminals, enemy animations, restraints, melee or
 * lever poses take priority. The Harmony prefixes release the custom camera before vehicle seating
 * or special interact animations start, and they suppress the speed-cheat and inventory-menu
 * inputs. Closing the terminal records its frame, so a menu key press in that same frame is
 * swallowed.
 */
using System;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;
using static System.Reflection.BindingFlags;
using UnityObject = UnityEngine.Object;
using UnityEngine.Audio;

namespace RE4Company;

internal static class NativeInteractions
{
    /// <summary>
    /// Reflection handles for an optional emote plugin, cached so the lookup runs once per session.
    /// </summary>
    static Type mapperType; static System.Reflection.FieldInfo clip, mapperPlayer; static bool searched;
    public static InteractionPolicy For(PlayerControllerB p)
    {
        if (p == null || p.isPlayerDead || !LeonSuit.IsLeon(p)) return default;
        // While the local player is in build mode, a fixed Special policy is returned before any
        // held item or animation is inspected.
        if (p==Controller.Player && ShipBuildModeManager.Instance?.InBuildMode==true)
            return new(NativeInteractionKind.Special, true, true, true, true, false, true);
        if (p.currentTriggerInAnimationWith != null && p.currentTriggerInAnimationWith.isLadder) return default;
        // Each of these states means another system owns the pose, so no policy is produced.
        if (p.inTerminalMenu || p.isClimbingLadder || p.inAnimationWithEnemy ||
            MercRestraints.Held(p.actualClientId) >= 0f || NativeMelee.Attached(p) != null || NativeLeverPose.Active(p)||
            ((p.inSpecialInteractAnimation || p.enteringSpecialAnimation) && NativeLeverPose.IsLever(p.currentTriggerInAnimationWith))) return default;
        bool emote = ExternalEmote(p);
        bool special = (p.inSpecialInteractAnimation || p.enteringSpecialAnimation) && !p.isClimbingLadder && !p.inTerminalMenu &&
            !p.inAnimationWithEnemy && NativeMelee.Attached(p)==null && MercRestraints.Held(p.actualClientId)<0f && !NativeLeverPose.Active(p) &&
            !NativeLeverPose.IsLever(p.currentTriggerInAnimationWith);
        if (NativeGrabRecovery.FlashlightGrab(p)) return default;
        var held = p.currentlyHeldObjectServer;
        // Blocking covers the shocking minigame and held items other than jetpacks, keys and
        // eligible flashlights that are non-scrap or are shovels, shotguns or stun grenades. For
        // example, a shovel blocks, while ordinary scrap does not block but still sets lowerSlot.
        bool blocking = p.inShockingMinigame || (held!=null && held is not JetpackItem && held is not KeyItem &&
            !FlashlightEquipment.Eligible(held) &&
            (!held.itemProperties.isScrap || held is Shovel || held is ShotgunItem || held is StunGrenadeItem));
        bool lowerSlot = blocking || (held!=null && held is not JetpackItem && held is not KeyItem && !FlashlightEquipment.Eligible(held));
        var policy = InteractionRules.Resolve(p.inVehicleAnimation, special, lowerSlot,
            p.activatingItem || p.inShockingMinigame || p.holdingWalkieTalkie, p.performingEmote||emote, emote);
        // A non-blocking Equipment policy is rebuilt with its third and sixth flags forced false
        // and the other fields kept.
        return policy.Kind==NativeInteractionKind.Equipment && !blocking
            ? new(policy.Kind,policy.BlocksActions,false,policy.FullPose,policy.UpperPose,false,policy.DeferPocket) : policy;
    }
    static bool ExternalEmote(PlayerControllerB p)
    {
        // The searched flag is set before the lookup, so a failed type scan is logged once and
        // never retried.
        if (!searched) { searched=true; try { if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
            "com.weliveinasociety.CustomEmotesAPI", out var i)) { mapperType = Array.Find(i.Instance.GetType().Assembly.GetTypes(),
                t => t.Name=="BoneMapper" && typeof(Component).IsAssignableFrom(t));
            if (mapperType!=null) { clip=AccessTools.Field(mapperType,"currentClip"); mapperPlayer=AccessTools.Field(mapperType,"playerController"); } } }
            catch (System.Reflection.ReflectionTypeLoadException ex){ Plugin.Log("Optional emote adapter could not inspect its assembly: "+ex.GetType().Name); } }
        if (mapperType==null || clip == null) return false;
        // Inactive children are included. When the mapper has no player field, any mapper under
        // this player that is playing a clip counts.
        foreach (var c in p.GetComponentsInChildren(mapperType,true))
            if ((mapperPlayer==null || mapperPlayer.GetValue(c)==(object)p) && clip.GetValue(c)!=null) return true;
        return false;
    }
}
[HarmonyPatch(typeof(VehicleController),"SetPlayerInCar")]
internal static class NativeVehicleEntry
{
    [HarmonyPrefix] static void Before(PlayerControllerB __0){ PlayerPatches.ReleaseCamera(__0); if(__0==Controller.Player) OriginalCamera.Reset(); }
}
[HarmonyPatch(typeof(VehicleController),"SetPassengerInCar")]
internal static class NativePassengerEntry
{
    [HarmonyPrefix] static void Before(PlayerControllerB __0){ PlayerPatches.ReleaseCamera(__0); if(__0==Controller.Player) OriginalCamera.Reset(); }
}
[HarmonyPatch(typeof(InteractTrigger),"Interact")]
internal static class NativeSpecialEntry
{
    /// <summary>
    /// Ladder and lever triggers are excluded, and the player is found from the interacting
    /// transform's parents.
    /// </summary>
    [HarmonyPrefix] static void Before(InteractTrigger __instance, Transform __0)
    { if(__0!=null && (__instance.specialCharacterAnimation||__instance.setVehicleAnimation) && !__instance.isLadder && !NativeLeverPose.IsLever(__instance)
      && __0.GetComponentInParent<PlayerControllerB>() is {} p && p!=null){PlayerPatches.ReleaseCamera(p); if(p==Controller.Player) OriginalCamera.Reset();} }
}
[HarmonyPatch(typeof(PlayerControllerB),"SpeedCheat_performed")]
internal static class MercDebugConsoleInput
{
    /// <summary>
    /// Returning false skips the original handler, so only the local suited player loses this
    /// input.
    /// </summary>
    [HarmonyPrefix] static bool Before(PlayerControllerB __instance) => __instance!=Controller.Player || !LeonSuit.IsLeon(__instance);
}
[HarmonyPatch(typeof(PlayerControllerB),"OpenMenu_performed")]
internal static class MercInventoryMenuInput
{
    /// <summary>
    /// For the local suited player, the original runs only outside the terminal-exit frame, and
    /// only when the player is dead, busy in a menu, chat or animation, capturing bindings, or not
    /// pressing the Inventory binding.
    /// </summary>
    [HarmonyPrefix] static bool Before(PlayerControllerB __instance) =>
        __instance!=Controller.Player || !LeonSuit.IsLeon(__instance)
        || !NativeModalInput.Consumed && (__instance.isPlayerDead||__instance.inTerminalMenu||__instance.isTypingChat||__instance.inSpecialMenu||
            __instance.inSpecialInteractAnimation||__instance.quickMenuManager?.isMenuOpen == true||NativeBindings.Capturing||!ModBindings.Pressed("Inventory"));
}
internal static class NativeModalInput
{
    /// <summary>
    /// Starting at -1 keeps Consumed false until the terminal has been closed once, since frame
    /// counts are never negative.
    /// </summary>
    static int terminalExitFrame = -1;
    public static void TerminalClosed() => terminalExitFrame = Time.frameCount;
    public static bool Consumed => terminalExitFrame == Time.frameCount;
}
[HarmonyPatch(typeof(Terminal),"QuitTerminal")]
internal static class TerminalExitInput
{
    /// <summary>
    /// Runs after the terminal quits, so the modal check covers the rest of this frame.
    /// </summary>
    [HarmonyPostfix] static void After() => NativeModalInput.TerminalClosed();
}
