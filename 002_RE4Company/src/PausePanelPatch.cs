/*
 * Harmony patches that route Turret targeting through AshleyCompanion. Each Update first runs
 * TurretTargetTick. The transpiler swaps the turret's "has a target" test for TurretHasTarget. The
 * SetTargetToPlayerBody prefix decides whether the original runs. The line-of-sight postfix can
 * clear the detected player when TurretShot reports true.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace RE4Company
{
    [HarmonyPatch(typeof(Turret), "Update")]
    internal static class AshleyTurretUpdate
    {
        [HarmonyPrefix]
        static void Before(Turret __instance) { AshleyCompanion.TurretTargetTick(__instance); }

        /// <summary>
        /// Rewrites the first `this.targetPlayerWithRotation != null` pattern: ldarg.0, ldfld,
        /// ldnull, then a call to op_Inequality.
        /// </summary>
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Patch(IEnumerable<CodeInstruction> source)
        {
            var code = source.ToList();
            FieldInfo field = AccessTools.Field(typeof(Turret), "targetPlayerWithRotation");
            // Stops three short of the end so the four-instruction window stays in bounds.
            for (int i = 0; i + 3 < code.Count; i++)
            {
                CodeInstruction load = code[i + 1];
                if (Equals(code[i].opcode, OpCodes.Ldarg_0)
                    && load.LoadsField(field)
                    && Equals(code[i + 2].opcode, OpCodes.Ldnull)
                    && code[i + 3].operand is MethodInfo method
                    && method.Name == "op_Inequality")
                {
                    // The ldarg.0 is kept, so the turret instance becomes the argument to
                    // TurretHasTarget, and its bool result stands where the inequality result
                    // stood.
                    load.opcode = OpCodes.Call;
                    load.operand = AccessTools.Method(typeof(AshleyCompanion), "TurretHasTarget");
                    // The two instructions are turned into Nop rather than removed, which keeps
                    // the instruction list and any labels on them in place.
                    code[i + 2].opcode = OpCodes.Nop;
                    code[i + 2].operand = null;
                    code[i + 3].opcode = OpCodes.Nop;
                    code[i + 3].operand = null;
                    return code;
                }
            }
            // No match means the method body differs from the expected shape; throwing reports
            // that at patch time instead of running with the original check.
            throw new InvalidOperationException("Installed Turret.Update has an unsupported has-target branch.");
        }
    }

    [HarmonyPatch(typeof(Turret), "SetTargetToPlayerBody")]
    internal static class AshleyTurretAim
    {
        [HarmonyPrefix]
        static bool Before(Turret __instance) { return AshleyCompanion.SetTurretTarget(__instance); }
    }

    [HarmonyPatch(typeof(Turret), "CheckForPlayersInLineOfSight")]
    internal static class AshleyTurretHits
    {
        [HarmonyPostfix]
        static void After(Turret __instance, float __0, bool __1, ref GameNetcodeStuff.PlayerControllerB __result)
        {
            // __0 and __1 are the original's first two arguments by position.
            if (AshleyCompanion.TurretShot(__instance, __0, __1, __result)) __result = null;
        }
    }
}
