/*
 * Forwards ShootGun's first two vector arguments to AshleyCompanion.NativeShotgun after each shot.
 */
using HarmonyLib;
using UnityEngine;

namespace RE4Company;

[HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun))]
static class AshleyShotgunContact
{
    [HarmonyPostfix]
    static void After(Vector3 __0, Vector3 __1)
        => AshleyCompanion.NativeShotgun(__0, __1);
}
