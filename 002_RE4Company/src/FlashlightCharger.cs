/*
 * Lets the local Leon-suit player recharge a carried mercenary flashlight at a charge coil while
 * holding nothing. A transpiler replaces the coil Update's reads of the held object with calls to
 * Target, and a postfix makes the coil prompt interactable only when Target finds an item. The
 * ChargeItem prefix plays the server effect and starts one 0.75 second coroutine per coil; the
 * coroutine checks every condition again before the zap and the adapter's Recharge. Clear stops
 * pending coroutines and resets ChargingUntil.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company;

// The coil's native held-object lookup is redirected to Target, which falls
// back to the carried mercenary flashlight when nothing is held.
internal static class FlashlightCharger
{
    /// <summary>
    /// Time.time at which the current charge effect ends, 0.75s after it starts; Clear sets it to
    /// 0.
    /// </summary>
    public static float ChargingUntil;

    /// <summary>
    /// A held object always wins. Otherwise only the living local Leon player gets the owned,
    /// carried light, and only when its adapter says it can be charged.
    /// </summary>
    public static GrabbableObject Target(PlayerControllerB p)
    {
        if (p.currentlyHeldObjectServer != null) return p.currentlyHeldObjectServer;
        if (p != Controller.Player || !LeonSuit.IsLeon(p) || p.isPlayerDead)
            return null;
        GrabbableObject item = MercenaryLights.LocalItem;
        var adapter = FlashlightAdapters.Find(item);
        return item != null && item.IsOwner && NativeInventory.IsCarried(p, item) &&
            adapter != null && adapter.CanCharge(item) ? item : null;
    }

    /// <summary>
    /// Each field load takes the player from the stack, and the static Target(PlayerControllerB)
    /// call takes the same argument and returns a GrabbableObject, so the stack stays balanced. If
    /// no load is found it throws, so the patch fails loudly instead of doing nothing.
    /// </summary>
    public static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo field = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.currentlyHeldObjectServer));
        int found = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.LoadsField(field))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(FlashlightCharger), nameof(Target));
                found++;
            }
            yield return instruction;
        }
        if (found < 1)
            throw new System.InvalidOperationException(
                "Native coil target lookup changed; flashlight equipment recharge adapter not installed");
    }
}

// Replaces ItemCharger.ChargeItem for a carried mercenary flashlight:
// 0.75s of effect and zap sound, then a fresh full battery.
[HarmonyPatch(typeof(ItemCharger), nameof(ItemCharger.ChargeItem))]
internal static class FlashlightCoilRange
{
    /// <summary>
    /// One coroutine per coil; a new charge on the same coil stops the old one.
    /// </summary>
    private static readonly Dictionary<ItemCharger, Coroutine> pending = new();
    private static readonly AccessTools.FieldRef<ItemCharger, AudioSource> audio =
        AccessTools.FieldRefAccess<ItemCharger, AudioSource>("zapAudio");
    private static readonly AccessTools.FieldRef<ItemCharger, Animator> animation =
        AccessTools.FieldRefAccess<ItemCharger, Animator>("chargeStationAnimator");
    private static readonly MethodInfo effect = AccessTools.Method(typeof(ItemCharger), "PlayChargeItemEffectServerRpc");

    public static void Clear()
    {
        foreach (KeyValuePair<ItemCharger, Coroutine> p in pending)
            if (p.Key != null) p.Key.StopCoroutine(p.Value);
        pending.Clear();
        FlashlightCharger.ChargingUntil = 0f;
    }

    [HarmonyPrefix]
    static bool Before(ItemCharger __instance)
    {
        PlayerControllerB p = Controller.Player;
        // Returning true lets the vanilla ChargeItem run, for held items and other players.
        if (p == null || !LeonSuit.IsLeon(p) || p.currentlyHeldObjectServer != null)
            return true;
        GrabbableObject item = FlashlightCharger.Target(p);
        var adapter = FlashlightAdapters.Find(item);
        if (item == null || adapter == null) return true;                 // vanilla full/coil message
        // Out of range the charge is swallowed, and vanilla does not run either.
        if (Vector3.Distance(p.transform.position, __instance.transform.position) >= 4f)
            return false;
        if (pending.TryGetValue(__instance, out Coroutine old)) __instance.StopCoroutine(old);
        FlashlightCharger.ChargingUntil = Time.time + .75f;
        // The private server RPC is invoked through reflection with the local player's client id.
        effect.Invoke(__instance, new object[] { (int)p.playerClientId });
        pending[__instance] = __instance.StartCoroutine(Charge(__instance, p, item, adapter));
        return false;
    }

    static IEnumerator Charge(ItemCharger coil, PlayerControllerB owner, GrabbableObject item,
        IMercenaryFlashlightAdapter adapter)
    {
        if (audio(coil) != null) audio(coil).Play();                  // native zap sound
        yield return new WaitForSeconds(.75f);
        // Removed before the checks, so an early break leaves no stale entry for Clear to stop.
        pending.Remove(coil);
        // Re-check gameplay, carrier and range now.
        if (!Session.Connected || coil == null || owner == null || owner != Controller.Player ||
            owner.isPlayerDead || !LeonSuit.IsLeon(owner) || item == null || !item.IsOwner ||
            owner.currentlyHeldObjectServer != null ||
            MercenaryLights.LocalItem != item || !NativeInventory.IsCarried(owner, item) ||
            Vector3.Distance(owner.transform.position, coil.transform.position) >= 4f ||
            !adapter.CanCharge(item)) yield break;
        // The zap animation plays only when every check passed, right before the battery is
        // replaced.
        if (animation(coil) != null) animation(coil).SetTrigger("zap");
        adapter.Recharge(item);
    }
}

// The coil's prompt is interactable only while a chargeable target exists.
[HarmonyPatch(typeof(ItemCharger), "Update")]
internal static class FlashlightChargePrompt
{
    private static readonly AccessTools.FieldRef<ItemCharger, InteractTrigger> trigger =
        AccessTools.FieldRefAccess<ItemCharger, InteractTrigger>("triggerScript");

    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source) =>
        FlashlightCharger.Rewrite(source);

    [HarmonyPostfix]
    static void After(ItemCharger __instance)
    {
        PlayerControllerB p = Controller.Player;
        // Other cases keep the prompt state set by the coil's own Update.
        if (!Session.Connected || p == null || p.currentlyHeldObjectServer != null ||
            !LeonSuit.IsLeon(p) || p.isPlayerDead) return;
        InteractTrigger t = trigger(__instance);
        if (t != null) t.interactable = FlashlightCharger.Target(p) != null;
    }
}
