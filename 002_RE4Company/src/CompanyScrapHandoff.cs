/*
 * Feeds scrap from the Company deposit desk into NativeHandoff. A Harmony prefix on
 * PlaceItemOnCounter notes the held item, and the postfix queues it if it left the hand or the
 * player is still waiting to drop it.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace RE4Company;

internal static class MerchantStock
{
    /// <summary>
    /// Gives -1 when no round or game stats exist.
    /// </summary>
    public static int Day =>
        StartOfRound.Instance?.gameStats?.daysSpent ?? -1;
}

/// <summary>Shared route for Company scrap moved into pockets or a case.</summary>
internal static class CompanyScrapHandoff
{
    public static void Queue(PlayerControllerB player, GrabbableObject item)
    {
        NativeHandoff.Queue(player, item, null);
    }

    public static void Tick()
    {
        NativeHandoff.Tick();
    }

    public static void Clear()
    {
        NativeHandoff.Clear();
    }
}

[HarmonyPatch(typeof(DepositItemsDesk), nameof(DepositItemsDesk.PlaceItemOnCounter))]
internal static class CompanyDepositNextScrap
{
    /// <summary>
    /// Reads the player's private waitingToDropItem field.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> dropping =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("waitingToDropItem");

    [HarmonyPrefix]
    private static void Before(PlayerControllerB __0, out GrabbableObject __state)
    {
        __state = __0.currentlyHeldObjectServer;
    }

    [HarmonyPostfix]
    private static void After(PlayerControllerB __0, GrabbableObject __state)
    {
        if (__state != null && (__0.currentlyHeldObjectServer != __state
            || dropping(__0)))
        {
            CompanyScrapHandoff.Queue(__0, __state);
        }
    }
}
