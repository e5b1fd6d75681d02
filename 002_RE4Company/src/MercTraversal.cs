/*
 * Changes movement and interaction for the local player when LeonSuit.IsLeon holds. A Harmony
 * transpiler on PlayerControllerB.Update sends writes of isSprinting through SetSprint and reads
 * of movementSpeed through Speed. Sprinting then needs forward input, no active reload and no
 * post-landing block, and sprint speed drops with carried weight as the sprint ages. Jump landings
 * and fall damage call Land. MercDoorTiming rewrites the hold time of targeted doors by weight and
 * restores the trigger afterward, and MercTulips pins clinging FlowerSnakeEnemy instances to
 * attachment points on such players.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace RE4Company
{
    internal static class MercTraversal
    {
        /// <summary>
        /// Sprint state belongs to one player at a time and is reset when a different local player
        /// arrives; sprintAt of -1 means no sprint is running, and blockedUntil is the time before
        /// which sprinting is refused.
        /// </summary>
        private static PlayerControllerB owner;
        private static float sprintAt = -1;
        private static float blockedUntil;

        private static bool Local(PlayerControllerB p) => p == Controller.Player && LeonSuit.IsLeon(p) &&
            !p.isPlayerDead;

        public static float Pounds(PlayerControllerB p) => MercTraversalRules.Pounds(p.carryWeight);

        /// <summary>
        /// Takes the instance and value in the same stack order as the stfld it replaces; any other
        /// player just has the value stored.
        /// </summary>
        public static void SetSprint(PlayerControllerB p, bool value)
        {
            if (Local(p))
            {
                if (owner != p) { owner = p; sprintAt = -1; blockedUntil = 0; }
                // With forward input 0.5 at time 10 and blockedUntil 10.2, the sprint is refused.
                value &= MercTraversalRules.CanSprint(p.moveInputVector.y, Time.time, blockedUntil) &&
                    Time.time >= Controller.Instance.ReloadUntil;
                // The start time resets only when a sprint begins, so a continuing sprint keeps
                // its age.
                if (!value) sprintAt = -1;
                else if (!p.isSprinting || sprintAt < 0) sprintAt = Time.time;
            }
            p.isSprinting = value;
        }

        /// <summary>
        /// Replaces ldfld movementSpeed with the same stack shape. At 200 pounds the penalty is
        /// 0.05, and 0.1 seconds into a sprint it is scaled by 0.4, giving 0.98; from 0.25 seconds
        /// it gives 0.95.
        /// </summary>
        public static float Speed(PlayerControllerB p) => p.movementSpeed * (Local(p) && p.isSprinting ?
            MercTraversalRules.SprintFactor(Pounds(p), Mathf.Max(0, Time.time - sprintAt),
            GameplaySettings.Current.WeightSprintPenalty) : 1);

        public static void Land(PlayerControllerB p)
        {
            if (!Local(p)) return;
            if (owner != p) { owner = p; sprintAt = -1; }
            // Max keeps a longer existing block from being shortened.
            blockedUntil = Mathf.Max(blockedUntil, Time.time + 0.3f);
            p.isSprinting = false;
            sprintAt = -1;
        }

        public static void Clear() { owner = null; sprintAt = -1; blockedUntil = 0; MercDoorTiming.Clear(); }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class MercSprintInput
    {
        /// <summary>
        /// The static replacements receive the PlayerControllerB the field operations would have
        /// used. The exception comes after every instruction has been yielded, so a changed Update
        /// fails the patch instead of being patched partly.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
        {
            FieldInfo sprint = AccessTools.Field(typeof(PlayerControllerB), "isSprinting");
            FieldInfo speed = AccessTools.Field(typeof(PlayerControllerB), "movementSpeed");
            int stores = 0, reads = 0;
            foreach (CodeInstruction instruction in source)
            {
                if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, sprint))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(MercTraversal), nameof(MercTraversal.SetSprint));
                    stores++;
                }
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, speed))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(MercTraversal), nameof(MercTraversal.Speed));
                    reads++;
                }
                yield return instruction;
            }
            if (stores != 3 || reads < 1)
                throw new InvalidOperationException("Native sprint/movement input layout changed: " +
                    stores + "/" + reads);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "PlayerHitGroundEffects")]
    internal static class MercLandingSprint
    {
        [HarmonyPrefix]
        private static void Before(PlayerControllerB __instance)
        {
            // Only landings from a jump block sprinting here; falls are handled through damage.
            if (__instance.isFallingFromJump) MercTraversal.Land(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    internal static class MercFallSprint
    {
        [HarmonyPostfix]
        private static void After(PlayerControllerB __instance, int __0, CauseOfDeath __3)
        {
            // Harmony passes the first argument as the damage amount and the fourth as the cause;
            // only positive gravity damage counts.
            if (__0 > 0 && __3 == CauseOfDeath.Gravity) MercTraversal.Land(__instance);
        }
    }

    internal static class MercDoorTiming
    {
        private static readonly FieldInfo opened = AccessTools.Field(typeof(DoorLock), "isDoorOpened");
        /// <summary>
        /// The trigger whose timing is overridden, and its own hold flag, time and multiplier for
        /// Clear to put back.
        /// </summary>
        private static InteractTrigger active;
        private static bool hold;
        private static float seconds;
        private static float multiplier;

        public static void Clear()
        {
            if (active != null)
            {
                active.holdInteraction = hold;
                active.timeToHold = seconds;
                active.timeToHoldSpeedMultiplier = multiplier;
            }
            active = null;
        }

        /// <summary>
        /// Acts only on an exterior EntranceTeleport (isEntranceToBuilding false), or on an
        /// unlocked, closed DoorLock without one, while the player is inside the factory and the
        /// setting is on. Any other state restores the trigger.
        /// </summary>
        public static void Tick()
        {
            PlayerControllerB local = Controller.Player;
            if (!Session.Connected || local == null || !LeonSuit.IsLeon(local) || local.isPlayerDead ||
                !local.isPlayerControlled || Controller.Instance.InputOverlay) { Clear(); return; }
            InteractionTarget target = local != null ? InteractionSelection.Resolve(local, false) : default;
            InteractTrigger trigger = target.Kind == InteractionTargetKind.Object ?
                target.Collider?.GetComponent<InteractTrigger>() : null;
            DoorLock door = trigger?.GetComponentInParent<DoorLock>();
            EntranceTeleport enter = trigger?.GetComponentInParent<EntranceTeleport>();
            bool exterior = enter != null && !enter.isEntranceToBuilding;
            if (!(Session.Connected && local != null && local.isPlayerControlled && !local.isPlayerDead &&
                LeonSuit.IsLeon(local) && local.isInsideFactory && GameplaySettings.Current.WeightDoorDelay &&
                (exterior || (enter == null && door != null && !door.isLocked && !(bool)opened.GetValue(door)))))
            { Clear(); return; }
            // A new target first restores the previous trigger, then saves the new trigger's
            // values before they are overwritten.
            if (active != trigger) { Clear(); active = trigger; hold = active.holdInteraction; seconds =
                active.timeToHold; multiplier = active.timeToHoldSpeedMultiplier; }
            active.holdInteraction = true;
            // At 100 pounds, an exterior door takes 10.3 seconds and an interior door 2.8; the
            // caps are 15.3 and 5.3.
            active.timeToHold = exterior ? MercTraversalRules.DoorSeconds(MercTraversal.Pounds(local)) :
                MercTraversalRules.InteriorDoorSeconds(MercTraversal.Pounds(local));
            active.timeToHoldSpeedMultiplier = 1;
        }
    }

    public static class MercTraversalRules
    {
        /// <summary>
        /// A native weight of 1 means zero pounds and each 0.01 above it adds 1.05, so 1.2 gives
        /// 21; non-finite input gives 0.
        /// </summary>
        public static float Pounds(float native) => float.IsFinite(native) ? Math.Max(0,
            (native - 1) * 105) : 0;
        public static float DoorSeconds(float pounds) => 0.3f + Math.Min(15, Math.Max(0, pounds) * 0.1f);
        public static float SprintFactor(float pounds, float age, bool enabled) => !enabled ? 1 :
            1 - Math.Min(0.5f, Math.Max(0, pounds) * 0.00025f) * Math.Clamp(age / 0.25f, 0, 1);
        public static float InteriorDoorSeconds(float pounds) => 0.3f + Math.Min(5,
            Math.Max(0, pounds) * 0.025f);
        public static bool CanSprint(float forward, float now, float blockedUntil) => forward > 0.01f &&
            now >= blockedUntil;
    }

    public static class MercTulips
    {
        /// <summary>
        /// Returns false, leaving the game's positioning in place, when nothing clings or the
        /// player is not Leon. A clingPosition of 4 or more anchors at the head; without an
        /// attachment it falls back to CombatOrigin or upperSpine.
        /// </summary>
        public static bool Position(FlowerSnakeEnemy snake)
        {
            var target = snake.clingingToPlayer;
            if (target == null || !LeonSuit.IsLeon(target)) return false;
            bool head = snake.clingPosition >= 4;
            Transform attachment = Avatars.Attachment(target, head);
            snake.transform.position = attachment != null ? attachment.position :
                head ? Controller.CombatOrigin(target) : target.upperSpine.position;
            snake.transform.rotation = target.playerGlobalHead != null && head ? target.playerGlobalHead.rotation : target.transform.rotation;
            return true;
        }
        /// <summary>
        /// Repositions every clinging snake on each call, not only when the game runs its own
        /// clinging method.
        /// </summary>
        public static void Tick()
        {
            if (RoundManager.Instance == null) return;
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
                if (enemy is FlowerSnakeEnemy snake && snake.clingingToPlayer != null) Position(snake);
        }
    }

    [HarmonyPatch(typeof(FlowerSnakeEnemy), "SetClingingAnimationPosition")]
    internal static class MercTulipAnchor
    {
        [HarmonyPrefix]
        private static bool Before(FlowerSnakeEnemy __instance) => !MercTulips.Position(__instance);
    }
}
