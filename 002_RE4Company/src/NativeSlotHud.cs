/*
 * Temporarily widens the HUDManager's itemSlotIcons and itemSlotIconFrames arrays so that slot
 * indices beyond their length can be used, padding the new entries with hidden dummy images, and
 * later hands the HUD its original arrays back. Harmony prefixes on SwitchToItemSlot and
 * DropAllHeldItems open a context with Begin or BeginCount, and their finalizers close it with
 * End. A depth counter stops nested contexts from restoring early. The widened arrays belong to
 * one HUD instance, owner, and moving to another HUD restores the previous one first. Tick keeps
 * the arrays widened to MercSlots while the controller's player is Leon and restores them
 * otherwise.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RE4Company;

/// Event-owned HUD extension lease switched with the controller.
internal static class NativeSlotHud
{
    /// <summary>
    /// Each lease remembers a HUD's original array and the widened copy it handed out, so a restore
    /// swaps back only while the HUD still holds that copy.
    /// </summary>
    private static readonly NativeSlotHudLease<Image> icons = new(), frames = new();
    /// <summary>
    /// The HUD whose arrays currently hold widened copies, or null when nothing is leased.
    /// </summary>
    private static HUDManager owner;
    private static GameObject dummyRoot;
    private static Image dummyIcon, dummyFrame;
    /// <summary>
    /// The number of open event contexts; Restore does nothing while this is above zero.
    /// </summary>
    private static int depth;
    private static Animator dummyAnimator;

    /// <summary>
    /// Builds or refreshes the hidden dummy icon and frame. When the dummies exist, it only makes
    /// sure the dummy animator has a controller, taken from the first real slot frame that has one,
    /// or else from itemOnlySlotIconFrame.
    /// </summary>
    private static void EnsureDummy(HUDManager hud)
    {
        // Unity's overloaded bool conversion makes destroyed objects count as missing here.
        bool exists = dummyRoot && dummyIcon && dummyFrame && dummyAnimator;
        if (exists && dummyAnimator.runtimeAnimatorController) return;
        Animator animator = null;
        foreach (Image frame in hud.itemSlotIconFrames ?? Array.Empty<Image>())
            if (frame != null && frame != dummyFrame &&
                frame.GetComponent<Animator>() is Animator found && found &&
                found.runtimeAnimatorController)
            {
                animator = found;
                break;
            }
        if (!animator && hud.itemOnlySlotIconFrame != null)
            animator = hud.itemOnlySlotIconFrame.GetComponent<Animator>();
        // When the dummies already exist, only the animator controller is refreshed, and it is
        // cleared to null if no source was found.
        if (exists)
        {
            dummyAnimator.runtimeAnimatorController = animator
                ? animator.runtimeAnimatorController
                : null;
            return;
        }
        // The reference cast is true even after Unity has destroyed the object. Leased arrays may
        // still point at the old dummies, so they are restored before the new set is built.
        if ((object)dummyRoot != null)
        {
            RestoreOwner();
            owner = hud;
            // The root may already have been destroyed by Unity.
            if (dummyRoot) UnityEngine.Object.Destroy(dummyRoot);
        }
        // The disabled Canvas keeps the dummy images from rendering, and DontDestroyOnLoad keeps
        // them alive across scene loads.
        dummyRoot = new("RE4 HUD slot dummy", typeof(RectTransform), typeof(Canvas));
        dummyRoot.GetComponent<Canvas>().enabled = false;
        UnityEngine.Object.DontDestroyOnLoad(dummyRoot);
        GameObject iconObject = new("icon", typeof(Image));
        iconObject.transform.SetParent(dummyRoot.transform, false);
        dummyIcon = iconObject.GetComponent<Image>();
        GameObject frameObject = new("frame", typeof(Image), typeof(Animator));
        frameObject.transform.SetParent(dummyRoot.transform, false);
        dummyFrame = frameObject.GetComponent<Image>();
        dummyAnimator = frameObject.GetComponent<Animator>();
        dummyAnimator.runtimeAnimatorController = animator
            ? animator.runtimeAnimatorController
            : null;
    }

    /// <summary>
    /// Example: a HUD with 4 icons and Expand(48) gets a 48-entry array in which entries 4 to 47
    /// are the dummy icon. Grow returns arrays that are empty or already long enough unchanged.
    /// </summary>
    public static void Expand(int count)
    {
        HUDManager host = HUDManager.Instance;
        if (!host) return;
        // A lease tracks only one original array, so the old HUD's arrays must be returned before
        // a new HUD is leased.
        if (owner != host)
        {
            RestoreOwner();
            owner = host;
        }
        // The dummies are created first so that padding uses them rather than Grow's fallback, a
        // copy of the first real slot.
        EnsureDummy(host);
        if (host.itemSlotIcons != null)
            host.itemSlotIcons = icons.Grow(host.itemSlotIcons, count, dummyIcon);
        if (host.itemSlotIconFrames != null)
            host.itemSlotIconFrames = frames.Grow(host.itemSlotIconFrames, count, dummyFrame);
    }

    /// <summary>
    /// Gives the owner its original arrays back if it still exists, then always clears both leases'
    /// bookkeeping and drops the owner.
    /// </summary>
    private static void RestoreOwner()
    {
        if (owner)
        {
            if (owner.itemSlotIcons != null) owner.itemSlotIcons = icons.Restore(owner.itemSlotIcons);
            if (owner.itemSlotIconFrames != null) owner.itemSlotIconFrames = frames.Restore(owner.itemSlotIconFrames);
        }
        // Detached HUDs are destroyed on scene changes; empty restore clears dead
        // references without touching Unity-destroyed objects.
        icons.Restore(Array.Empty<Image>());
        frames.Restore(Array.Empty<Image>());
        owner = null;
    }

    /// Releases the lease only outside any open event context.
    public static void Restore()
    {
        if (depth == 0) RestoreOwner();
    }

    /// Closes every open context and destroys the dummy slot objects.
    public static void Dispose()
    {
        depth = 0;
        RestoreOwner();
        if (dummyRoot) UnityEngine.Object.Destroy(dummyRoot);
        dummyRoot = null;
        dummyFrame = null;
        dummyIcon = null;
        dummyAnimator = null;
    }

    /// Opens an event context and widens the HUD arrays to reach the slot.
    public static void Begin(int slot)
    {
        // Depth rises even when no widening happens, which keeps every Begin paired with its End.
        // Slot 5 becomes Expand(6); negative slots and slot 50 widen nothing.
        depth++;
        if (slot >= 0 && slot != 50) Expand(slot + 1);
    }

    public static void BeginCount(int count)
    {
        depth++;
        if (count > 0) Expand(count);
    }

    public static void End()
    {
        // Extra End calls leave depth at zero instead of going negative.
        if (depth > 0) depth--;
        // Leon keeps the widened HUD between events.
        if (depth == 0 && !LeonSuit.IsLeon(Controller.Player)) Restore();
    }

    /// Keeps the widened HUD while playing Leon and releases it otherwise.
    public static void Tick()
    {
        if (LeonSuit.IsLeon(Controller.Player)) Expand(NativeSlotRules.MercSlots);
        else Restore();
    }
}

/// <summary>
/// The prefix passes the method's first argument as the slot. The finalizer runs even when
/// SwitchToItemSlot throws, so the context opened here is always closed.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
internal static class Re4NativeSlotHud
{
    [HarmonyPrefix]
    private static void Before(int __0, out bool __state)
    {
        __state = true;
        NativeSlotHud.Begin(__0);
    }

    [HarmonyFinalizer]
    private static void After(bool __state)
    {
        if (__state) NativeSlotHud.End();
    }
}

/// <summary>
/// Before any items drop, carried slots are exposed and the HUD is widened to the full ItemSlots
/// length. The finalizer undoes both steps, and each step runs through PeerLifecycle.Guard under
/// its own label.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "DropAllHeldItems")]
internal static class Re4StoredNativeDropAll
{
    [HarmonyPrefix]
    private static void Before(PlayerControllerB __instance, out bool __state)
    {
        PeerLifecycle.Guard("expose carried slots",
            () => NativeInventory.CleanupSlots(__instance));
        __state = true;
        PeerLifecycle.Guard("drop HUD lease",
            () => NativeSlotHud.BeginCount(__instance.ItemSlots?.Length ?? 0));
    }

    [HarmonyFinalizer]
    private static void After(PlayerControllerB __instance, bool __state)
    {
        PeerLifecycle.Guard("restore carried slots",
            () => NativeInventory.AfterCleanup(__instance));
        if (__state) PeerLifecycle.Guard("release drop HUD lease", NativeSlotHud.End);
    }
}
