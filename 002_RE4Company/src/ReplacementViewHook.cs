/*
 * A generic prefix that forces an enum-returning method to return ThirdPerson.
 */
using System;
using System.Reflection.Emit;
using Newtonsoft.Json;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company;

public static class ReplacementViewHook
{
    public static Func<object, bool>? ThirdPerson;
    public static bool Before<T>(object __instance, ref T __result) where T : struct
    {
        // Runs the original method unless the callback approves this instance and T has a member
        // named ThirdPerson; otherwise it returns false to skip the original.
        if (ThirdPerson?.Invoke(__instance) != true ||
            !Enum.TryParse("ThirdPerson", out T thirdPerson)) return true;
        __result = thirdPerson;
        return false;
    }
}
