/*
 * Keeps an ActorPose for each client id, describing how that player is drawn. It is updated from
 * flag words, weapon switches, grenades, ammo and actions, and Get creates a pose on first access
 * for any id. A postfix on PlayerControllerB.Update sets Airborne for players in the Leon suit.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company;

public static class Presentation
{
    static readonly Dictionary<ulong, ActorPose> actors = new();

    public static ActorPose Get(ulong client)
    {
        if (!actors.TryGetValue(client, out var pose)) actors[client] = pose = new ActorPose();
        return pose;
    }

    public static void Set(ulong client, int flags, int weapon, Vector3 direction)
    {
        var pose = Get(client);
        // Bit 4 is climbing, 1 armed and 2 aiming, and climbing overrides armed: flags 5 give
        // climbing and not armed.
        pose.Climbing = (flags & 4) != 0;
        pose.Armed = (flags & 1) != 0 && !pose.Climbing;
        pose.Aiming = (flags & 2) != 0;
        // Clamps the weapon index into WeaponSpec.All.
        Weapon(pose, Mathf.Clamp(weapon, 0, WeaponSpec.All.Length - 1));
        pose.Direction = direction.normalized;
    }

    public static void Weapon(ActorPose pose, int weapon)
    {
        // Switching weapons resets per-weapon state, with Loaded -1; the same index is a no-op.
        if (pose.Weapon == weapon) return;
        pose.Weapon = weapon;
        pose.Loaded = -1;
        pose.ShotAt = -10;
        pose.Action = "";
        pose.Started = 0;
        pose.Duration = 0;
        pose.ReloadWasEmpty = false;
    }

    public static void Grenade(ulong client, string kind)
    {
        var pose = Get(client);
        if (pose.Grenade == kind) return;
        pose.Grenade = kind;
        pose.GrenadeAt = Time.time;
        // A non-empty kind disarms the pose and zeroes Loaded, while an empty kind only records
        // the time.
        if (kind.Length > 0) { pose.Armed = false; pose.Loaded = 0; }
    }

    public static void Ammo(ulong client, int weapon, int loaded)
    {
        var pose = Get(client);
        // Ammo reported for a different weapon than the pose holds is ignored.
        if (pose.Weapon == weapon) pose.Loaded = loaded;
    }

    public static void Act(ulong client, string action, float duration)
    {
        var pose = Get(client);
        // "shot" only stamps ShotAt and leaves the current action running; any other action
        // replaces it and clears the shot time.
        if (action == "shot") { pose.ShotAt = Time.time; return; }
        pose.ShotAt = -10;
        pose.Action = action;
        pose.Started = Time.time;
        pose.Duration = duration;
    }

    internal static void Forget(ulong client) => actors.Remove(client);
    public static void Clear() => actors.Clear();
}

[HarmonyPatch(typeof(PlayerControllerB), "Update")]
static class AirbornePosePatch
{
    [HarmonyPostfix]
    static void Postfix(PlayerControllerB __instance, bool ___isJumping)
    {
        if (!LeonSuit.IsLeon(__instance)) return;
        // ___isJumping is read from the player instance by Harmony. Airborne needs no ladder, a
        // controller that is not grounded, and a jump or fall in progress.
        Presentation.Get(__instance.actualClientId).Airborne = !__instance.isClimbingLadder &&
            __instance.thisController != null && !__instance.thisController.isGrounded &&
            (___isJumping || __instance.isFallingFromJump || __instance.isFallingNoJump);
    }
}
