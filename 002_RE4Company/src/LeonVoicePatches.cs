/*
 * Hooks the player controller so a Leon player reacts to harm and ignores carried weight. Prefixes
 * save health or the dead flag into Harmony's __state, and the matching postfixes compare it after
 * the native call. Transpilers rewrite the native Update and LateUpdate so they read weight
 * through EffectiveWeight.
 */
namespace RE4Company;

using GameNetcodeStuff;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

[HarmonyPatch(typeof(PlayerControllerB))]
static class LeonVoicePatches
{
    [HarmonyPatch(nameof(PlayerControllerB.DamagePlayer)), HarmonyPrefix]
    static void BeforeDamage(PlayerControllerB __instance, out int __state){ __state = __instance.health; }

    /// <summary>
    /// __6 is DamagePlayer's seventh argument, which is passed on to the damage reactions. The
    /// impulse is only for the local player in the Leon suit. For example, health that goes from
    /// 100 to 80 on a living player requests voice 0.
    /// </summary>
    [HarmonyPatch(nameof(PlayerControllerB.DamagePlayer)), HarmonyPostfix]
    static void AfterDamage(PlayerControllerB __instance, int __state, Vector3 __6){ if(!__instance.isPlayerDead && __instance.health < __state){ LeonVoice.Request(0,__instance); MercDamageReactions.Notify(__instance,__6); if(__instance==Controller.Player && LeonSuit.IsLeon(__instance)) PresentationFeedback.Impulse(.9f); } }

    [HarmonyPatch(typeof(PlayerControllerB),nameof(PlayerControllerB.KillPlayer)), HarmonyPrefix]
    static void BeforeDeath(PlayerControllerB __instance,out bool __state){ __state=__instance.isPlayerDead; }

    /// <summary>
    /// Because the flag is saved before the call, KillPlayer on a player who is already dead
    /// requests no second death line.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB),nameof(PlayerControllerB.KillPlayer)), HarmonyPostfix]
    static void Death(PlayerControllerB __instance,bool __state){ if(!__state&&__instance.isPlayerDead) LeonVoice.Request(1,__instance); }
}

// Leon ignores carried weight: the transpilers swap the engine's carryWeight reads for EffectiveWeight
[HarmonyPatch(typeof(PlayerControllerB))]
static class LeonWeight
{
    public static float EffectiveWeight(PlayerControllerB player) => LeonSuit.IsLeon(player) ? 1f : player.carryWeight;

    static System.Collections.Generic.IEnumerable<CodeInstruction> Replace(System.Collections.Generic.IEnumerable<CodeInstruction> instructions, int expected)
    {
        FieldInfo field = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.carryWeight));
        MethodInfo effective = AccessTools.Method(typeof(LeonWeight), nameof(EffectiveWeight));
        int replaced = 0;
        // The static call takes the same player instance that the field load would have popped and
        // pushes a float, so the stack stays balanced.
        foreach(var instruction in instructions) { if(instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field)) { instruction.opcode = OpCodes.Call; instruction.operand = effective; ++replaced; } yield return instruction; }
        // This runs only after Harmony has enumerated every instruction. Any count other than the
        // expected one aborts the patch.
        if(replaced != expected) throw new System.InvalidOperationException("Native weight calculation changed: expected "+expected+", found "+replaced);
    }

    [HarmonyPatch(nameof(PlayerControllerB.Update)), HarmonyTranspiler]
    static System.Collections.Generic.IEnumerable<CodeInstruction> Movement(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) => Replace(instructions, 5);

    [HarmonyPatch(nameof(PlayerControllerB.LateUpdate)), HarmonyTranspiler]
    static System.Collections.Generic.IEnumerable<CodeInstruction> Stamina(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) => Replace(instructions, 1);
}
