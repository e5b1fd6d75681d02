/*
 * Holds the shared static state of the AshleyCompanion partial class and the Harmony patches that
 * pass game events into it. Patches on the coil enemy and on landmine explosions forward their
 * arguments to AshleyCompanion methods. AshleyFlashlight lets a flashlight that the companion
 * holds stay lit and aimed along her gaze without draining its battery. The battery rule works by
 * rewriting GrabbableObject.Update so that its isBeingUsed check calls ConsumesBattery instead.
 * The aim is reapplied after each LateUpdate from State.Look and State.Yaw.
 */
using static HarmonyLib.AccessTools;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RE4Company;

public static partial class AshleyCompanion
{
    /// <summary>
    /// Mutable per-enemy record kept in nativeFocus; because it is a class, an entry fetched from
    /// the dictionary can be updated in place without storing it again.
    /// </summary>
    sealed class NativeFocus
    {
        public Vector3 Seen;
        public float At;
        public float RouteAt;
        public float Speed;
        public bool Tracking;
        public bool Moving;
        public bool TargetMoving;
        public Vector3 Destination;
    }
    /// <summary>
    /// The single frame other code reads for the companion's current state; only this class can
    /// replace it, and it starts as a fresh AshleyFrame rather than null.
    /// </summary>
    public static AshleyFrame State { get; private set; } = new AshleyFrame();
    /// <summary>
    /// -1 marks that no frame has been recorded yet, since real Unity frame counts are never
    /// negative.
    /// </summary>
    static int inputFrame = -1;
    static string motion = "";
    static string spawnFailure = "";
    /// <summary>
    /// One NavMeshPath reused across path queries instead of allocating a new one for each query.
    /// </summary>
    static readonly UnityEngine.AI.NavMeshPath path = new();
    static EntranceTeleport[] entrances = [];
    /// <summary>
    /// Reflection handle for a private game field, resolved once when the class is first used;
    /// AccessTools.Field yields null if the name is not found.
    /// </summary>
    static readonly System.Reflection.FieldInfo doorOpened = AccessTools.Field(typeof(DoorLock), "isDoorOpened");
    /// <summary>
    /// These dictionaries hold their enemy and coil keys until entries are removed, so each live
    /// object has at most one entry.
    /// </summary>
    static readonly Dictionary<EnemyAI, float> contactAt = [];
    static readonly Dictionary<SpringManAI, bool> watchedCoils = [];
    static Vector3 gaze = Vector3.forward;
    static float brackenLookAt = -1f;
    /// <summary>
    /// Same pattern for the nutcracker's aiming, reloading and firing-timer fields and for the bee
    /// swarm's hive field.
    /// </summary>
    static readonly FieldInfo nutcrackerAiming = AccessTools.Field(typeof(NutcrackerEnemyAI), "aimingGun");
    static readonly FieldInfo nutcrackerReloading = AccessTools.Field(typeof(NutcrackerEnemyAI), "reloadingGun");
    static readonly FieldInfo nutcrackerFired = AccessTools.Field(typeof(NutcrackerEnemyAI), "timeSinceFiringGun");
    static readonly FieldInfo beeHive = AccessTools.Field(typeof(RedLocustBees), "hive");
    /// <summary>
    /// Immutable bundle of one attack's numbers, filled through the primary constructor in
    /// parameter order: damage, reach, repeat, range, speed.
    /// </summary>
    readonly struct NativeAttack(int damage, float reach, float repeat, float range, float speed)
    {
        public readonly int Damage = damage;
        public readonly float Reach = reach;
        public readonly float Repeat = repeat;
        public readonly float Range = range;
        public readonly float Speed = speed;
    }
    static readonly Dictionary<EnemyAI, NativeFocus> nativeFocus = [];
    /// <summary>
    /// Looks up a predicate by the enemy's exact Type, so a subclass needs its own entry.
    /// </summary>
    static readonly Dictionary<Type, Func<EnemyAI, bool>> customEnemies = [];
    static int pathSetFrame = -1;
    /// <summary>
    /// Costume names indexed by number; shownCostume starts at -1, which matches no index, and
    /// shownItem uses NoLeader as its empty value.
    /// </summary>
    static readonly string[] costumes = ["normal", "casual", "knight"];
    static int shownCostume = -1;
    static ulong shownItem = AshleyRules.NoLeader;
    static int shipPathFrame = -1;
    static string testMessage = "";
    static string traversalRole = "";
    static readonly HashSet<ulong> npcTurrets = [];
    static readonly Dictionary<Turret, float> turretChecks = [];
    static string lastVoiceMotion = "";

    /// <summary>
    /// Serializable audio data shapes: an AudioCue pairs a cue number with a wave number, and the
    /// containers group cues by carry voice name, by hurt and death role, or by name and role
    /// lists.
    /// </summary>
    [Serializable]
    sealed class InteractionAudio
    {
        public Dictionary<string, AudioCue> carryVoices = [];
    }

    [Serializable]
    sealed class AudioCue
    {
        public int cue;
        public int wave;
    }

    [Serializable]
    sealed class AudioRoles
    {
        public AudioCue hurt = new();
        public AudioCue death = new();
    }

    [Serializable]
    sealed class AudioData
    {
        public AudioRoles audio = new();
        public AudioCue commandWhistle = new();
    }

    [Serializable]
    sealed class GameplayVoiceData
    {
        public Dictionary<string, int> cues = [];
        public Dictionary<string, int[]> roles = [];
    }
}

/// <summary>
/// Runs after each SpringManAI.Update, so CoilTick sees every coil once per game update.
/// </summary>
[HarmonyPatch(typeof(SpringManAI), "Update")]
static class AshleyCoilObserver
{
    [HarmonyPostfix]
    static void After(SpringManAI __instance) => AshleyCompanion.CoilTick(__instance);
}

/// <summary>
/// Returning false skips the game's RPC, so the owner of a coil that Watches reports does not send
/// the animation change; non-owners and unwatched coils run it as usual.
/// </summary>
[HarmonyPatch(typeof(SpringManAI), "SetAnimationGoServerRpc")]
static class AshleyCoilStopLease
{
    [HarmonyPrefix]
    static bool Before(SpringManAI __instance)
        => !__instance.IsOwner || !AshleyCompanion.Watches(__instance);
}

/// <summary>
/// Forwards the explosion position and the third, fourth and fifth SpawnExplosion arguments, chosen
/// by parameter index, after the game has spawned the explosion.
/// </summary>
[HarmonyPatch(typeof(Landmine), nameof(Landmine.SpawnExplosion))]
static class AshleyNativeExplosion
{
    [HarmonyPostfix]
    static void After(Vector3 __0, float __2, float __3, int __4)
        => AshleyCompanion.Explosion(__0, __2, __3, __4);
}

public static class AshleyFlashlight
{
    /// <summary>
    /// True only for a FlashlightItem that AshleyCompanion.IsHeldLight accepts.
    /// </summary>
    public static bool Active(GrabbableObject item)
        => item is FlashlightItem && AshleyCompanion.IsHeldLight(item);

    /// <summary>
    /// Stands in for the game's plain isBeingUsed check on the drain path: a light in use drains
    /// unless Active, so the companion's lit flashlight keeps its charge.
    /// </summary>
    public static bool ConsumesBattery(GrabbableObject item)
        => item.isBeingUsed && !Active(item);

    /// <summary>
    /// Forces the light on at every call and turns the whole item so that the bulb's forward axis
    /// points along gaze. When gaze is shorter than 0.1 (squared length 0.01), it falls back to the
    /// horizontal direction given by yaw in degrees.
    /// </summary>
    public static void Apply(GrabbableObject item, Vector3 gaze, float yaw)
    {
        if (item is not FlashlightItem flashlight)
            return;

        flashlight.isBeingUsed = true;
        flashlight.usingPlayerHelmetLight = false;
        if (flashlight.flashlightBulb != null)
        {
            flashlight.flashlightBulb.enabled = true;
            Vector3 target = gaze.sqrMagnitude > 0.01f ? gaze.normalized
                : Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // The from-to rotation is applied on top of the item's existing rotation, so the
            // bulb's offset inside the model is kept.
            item.transform.rotation = Quaternion.FromToRotation(
                    flashlight.flashlightBulb.transform.forward, target) * item.transform.rotation;
        }
        if (flashlight.flashlightBulbGlow != null)
            flashlight.flashlightBulbGlow.enabled = true;
    }

    public static void Release(GrabbableObject item)
    {
        // The property pattern fails for a null battery, so the light is switched off when the
        // battery is missing, empty or at zero charge; non-flashlights and lights that need no
        // battery are left alone.
        if (item is not FlashlightItem flashlight
            || !item.itemProperties.requiresBattery
            || item.insertedBattery is { empty: false, charge: > 0f })
            return;
        flashlight.isBeingUsed = false;
        if (flashlight.flashlightBulb != null)
            flashlight.flashlightBulb.enabled = false;
        if (flashlight.flashlightBulbGlow != null)
            flashlight.flashlightBulbGlow.enabled = false;
    }
}

[HarmonyPatch(typeof(GrabbableObject), "Update")]
static class AshleyFlashlightBattery
{
    [HarmonyTranspiler]
    static System.Collections.Generic.IEnumerable<CodeInstruction> Rewrite(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        // Turns the first load of isBeingUsed into a static call to ConsumesBattery. The object
        // reference that ldfld would consume becomes the call's argument, and a bool is still left
        // on the stack, so the surrounding IL is unchanged.
        System.Reflection.FieldInfo used = AccessTools.Field(typeof(GrabbableObject), "isBeingUsed");
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (replaced == 0 && instruction.LoadsField(used))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(AshleyFlashlight), nameof(AshleyFlashlight.ConsumesBattery));
                ++replaced;
            }
            yield return instruction;
        }

        // Runs only after the last instruction has been yielded; if no load was found, patching
        // fails loudly instead of applying with no effect.
        if (replaced != 1)
            throw new InvalidOperationException("Native battery consumption branch changed");
    }
}

[HarmonyPatch(typeof(GrabbableObject), "LateUpdate")]
static class AshleyFlashlightAim
{
    /// <summary>
    /// Postfix, so the aim is applied after the item's own LateUpdate and overrides that frame's
    /// rotation.
    /// </summary>
    [HarmonyPostfix]
    static void After(GrabbableObject __instance)
    {
        if (AshleyFlashlight.Active(__instance))
            AshleyFlashlight.Apply(__instance, AshleyCompanion.State.Look, AshleyCompanion.State.Yaw);
    }
}
