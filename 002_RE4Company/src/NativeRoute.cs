/*
 * Harmony patches that let the companion code take over parts of enemy navigation and ownership.
 * After enemy Update and DoAIInterval they apply the stored focus, and before
 * SetDestinationToPosition they rewrite the destination. They skip player chasing and search
 * starts while NativeTracking holds an enemy, and skip ownership changes that NativeOwnership
 * refuses.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RE4Company;

[HarmonyPatch(typeof(EnemyAI))]
static class AshleyNativeRouteLease
{
    /// <summary>
    /// Patches each EnemyAI subclass's own Update and DoAIInterval; types that only inherit them
    /// yield null and are dropped, and Distinct stops a method from being listed twice.
    /// </summary>
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> Targets()
        => typeof(EnemyAI).Assembly.GetTypes().Where(t => typeof(EnemyAI).IsAssignableFrom(t))
            .SelectMany(t => new[] { AccessTools.DeclaredMethod(t, "Update"),
                AccessTools.DeclaredMethod(t, "DoAIInterval") })
            .Where(m => m != null).Distinct().Cast<MethodBase>();

    [HarmonyPostfix]
    static void After(EnemyAI __instance)
        => AshleyCompanion.ApplyNativeFocus(__instance);
}

[HarmonyPatch(typeof(EnemyAI), "SetDestinationToPosition")]
static class AshleyNativeDestination
{
    /// <summary>
    /// Replaces the requested position before the game uses it.
    /// </summary>
    [HarmonyPrefix]
    static void Before(EnemyAI __instance, ref Vector3 __0)
        => __0 = AshleyCompanion.NativeDestination(__instance, __0);
}

[HarmonyPatch(typeof(EnemyAI), "NavigateTowardsTargetPlayer")]
static class AshleyNativePlayerDestination
{
    /// <summary>
    /// Returning false skips the original while NativeTracking holds the enemy.
    /// </summary>
    [HarmonyPrefix]
    static bool Before(EnemyAI __instance)
        => !AshleyCompanion.NativeTracking(__instance);
}

[HarmonyPatch(typeof(EnemyAI), "StartSearch")]
static class AshleyNativeSearchLease
{
    [HarmonyPrefix]
    static bool Before(EnemyAI __instance)
        => !AshleyCompanion.NativeTracking(__instance);
}

[HarmonyPatch(typeof(EnemyAI), "ChangeOwnershipOfEnemy")]
static class AshleyNativeOwnerLease
{
    /// <summary>
    /// The ownership change runs only when NativeOwnership allows it for the new client id.
    /// </summary>
    [HarmonyPrefix]
    static bool Before(EnemyAI __instance, ulong __0)
        => AshleyCompanion.NativeOwnership(__instance, __0);
}

[HarmonyPatch(typeof(EnemyAI), "ChangeEnemyOwnerServerRpc")]
static class AshleyNativeServerOwnerLease
{
    [HarmonyPrefix]
    static bool Before(EnemyAI __instance, ulong __0)
        => AshleyCompanion.NativeOwnership(__instance, __0);
}
