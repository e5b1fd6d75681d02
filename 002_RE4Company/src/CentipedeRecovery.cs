/*
 * Repairs a centipede enemy's navigation after it lets go of a player that LeonSuit.IsLeon
 * accepts. A Harmony postfix wraps the vanilla uncling coroutine in AfterDrop. AfterDrop lets that
 * coroutine finish and then, on the owner only, records the player's feet and calls Recover.
 * Failed repairs stay in the pending map, and Tick retries them every half second of unscaled time
 * until the agent is back on a NavMesh, the enemy dies or ownership moves. A separate prefix pins
 * the clinging body to Controller.CombatOrigin for those players instead of running vanilla.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace RE4Company;

/// <summary>When Leon breaks free, vanilla #99 exits with its navmesh agent
/// disabled. Restore only grounded navigation, or keep the body bounded above the
/// last safe position; never reattach or disable physics/colliders.</summary>
public static class CentipedeRecovery
{
    /// <summary>
    /// Holds one entry per enemy still awaiting repair; the indexer write replaces any earlier
    /// entry for the same enemy.
    /// </summary>
    private static readonly Dictionary<CentipedeAI, Pending> pending = new();

    public static IEnumerator AfterDrop(CentipedeAI enemy, PlayerControllerB player,
        IEnumerator original)
    {
        // Captured before the original coroutine runs, while the player is still under the enemy,
        // to serve as a fallback ground anchor.
        var feet = player.transform.position;
        try
        {
            // Passes every step of the original coroutine through unchanged; the finally disposes
            // it even if this wrapper is stopped early.
            while (original.MoveNext())
            {
                yield return original.Current;
            }
        }
        finally
        {
            (original as IDisposable)?.Dispose();
        }
        // Only the owner repairs, and only a live enemy.
        if (enemy == null || enemy.isEnemyDead || !enemy.IsOwner)
        {
            yield break;
        }
        var repair = new Pending { Feet = feet };
        pending[enemy] = repair;
        Recover(enemy, repair);
    }

    private static bool Ground(CentipedeAI enemy, Vector3 anchor, out Vector3 position)
    {
        position = anchor;
        // Casts down from 0.35 above the anchor for up to 2 units, ignoring triggers; if no floor
        // is hit there is no position.
        if (!Physics.Raycast(anchor + Vector3.up * 0.35f, Vector3.down, out var hit, 2f,
            Controller.WorldMask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        // Keep navigation close to the measured floor. No shared-NavMesh fallback.
        var filter = new NavMeshQueryFilter { agentTypeID = enemy.agent.agentTypeID,
            areaMask = enemy.agent.areaMask };
        // The NavMesh sample must use this agent's type and areas, lie within 0.9 of the floor hit
        // and within 0.35 of its height, and have no wall between the two points at 0.25 up.
        if (!NavMesh.SamplePosition(hit.point, out var sample, 0.9f, filter)
            || Mathf.Abs(sample.position.y - hit.point.y) > 0.35f
            || Physics.Linecast(hit.point + Vector3.up * 0.25f,
                sample.position + Vector3.up * 0.25f, Controller.WorldMask,
                QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        position = sample.position;
        return true;
    }

    private static void Recover(CentipedeAI enemy, Pending repair)
    {
        if (enemy.agent == null)
        {
            return;
        }
        // The enemy is already navigating normally, so this just ends the special animation and
        // drops the entry.
        if (enemy.agent.enabled && enemy.agent.isOnNavMesh)
        {
            enemy.inSpecialAnimation = false;
            pending.Remove(enemy);
            return;
        }
        // Tries the body's own position first, then the recorded feet.
        if (Ground(enemy, enemy.transform.position, out var position)
                || Ground(enemy, repair.Feet, out position))
        {
            // The agent is off while the transform moves, so re-enabling it binds to the new spot
            // before Warp confirms it.
            enemy.agent.enabled = false;
            enemy.transform.position = position;
            enemy.agent.enabled = true;
            if (enemy.agent.isOnNavMesh && enemy.agent.Warp(position))
            {
                enemy.inSpecialAnimation = false;
                enemy.SyncPositionToClients();
                pending.Remove(enemy);
                Plugin.Log("Centipede returned to nearby navigation after Leon detach.");
                return;
            }
        }
        // No usable position was found, so the agent stays off and inSpecialAnimation stays true
        // until the next try.
        enemy.agent.enabled = false;
        enemy.inSpecialAnimation = true;
        // Bound the settled safeguard while retrying for nearby navigation.
        repair.Next = Time.unscaledTime + 0.5f;
        // Logs the waiting message only once per pending entry.
        if (!repair.Warned)
        {
            repair.Warned = true;
            Plugin.Log("Centipede detach awaiting a nearby grounded navigation position.");
        }
    }

    public static void Tick()
    {
        // Iterates a copy because Recover and the removal below change the dictionary.
        foreach (var item in new List<KeyValuePair<CentipedeAI, Pending>>(pending))
        {
            var enemy = item.Key;
            if (enemy == null || enemy.isEnemyDead || !enemy.IsOwner)
            {
                pending.Remove(item.Key);
            }
            else if (Time.unscaledTime >= item.Value.Next)
            {
                Recover(enemy, item.Value);
            }
        }
    }

    public static void Clear()
    {
        // Forgets every pending repair without touching the enemies.
        pending.Clear();
    }

    private sealed class Pending
    {
        /// <summary>
        /// The player's position taken when the drop began.
        /// </summary>
        public Vector3 Feet;
        /// <summary>
        /// Unscaled time at or after which Tick retries this entry.
        /// </summary>
        public float Next;
        public bool Warned;
    }
}

/// <summary>Make the host-side native target, body position and clamp all refer to
/// the same Leon head; later drop recovery is owner-side by vanilla.</summary>
[HarmonyPatch(typeof(CentipedeAI))]
internal static class CentipedeLeonPatches
{
    [HarmonyPatch("UpdatePositionToClingingPlayerHead"), HarmonyPrefix]
    private static bool Head(CentipedeAI __instance)
    {
        var player = __instance.clingingToPlayer;
        if (!LeonSuit.IsLeon(player))
        {
            // Returning true runs vanilla for other players; the false below skips it.
            return true;
        }
        // Use the same body-relative head as vanilla. This stays attached while
        // Leon squats.
        __instance.transform.position = Controller.CombatOrigin(player);
        // Faces along the player's head when it exists, otherwise along the body.
        __instance.transform.rotation = player.playerGlobalHead != null
            ? player.playerGlobalHead.rotation
            : player.transform.rotation;
        return false;
    }

    [HarmonyPatch("UnclingFromPlayer"), HarmonyPostfix]
    private static void Drop(CentipedeAI __instance, PlayerControllerB __0,
        ref IEnumerator __result)
    {
        if (LeonSuit.IsLeon(__0))
        {
            // Recovery runs only after the vanilla uncling coroutine has yielded all its steps.
            __result = CentipedeRecovery.AfterDrop(__instance, __0, __result);
        }
    }
}
