/*
 * Maps the player's current native interaction to flags for what it blocks and which camera, pose
 * and HUD it uses.
 */
using UnityEngine;

namespace RE4Company;

public readonly struct InteractionPolicy
{
    public readonly NativeInteractionKind Kind;
    public readonly bool BlocksActions, NativeCamera, FullPose, UpperPose, ToolHud, DeferPocket;
    public bool BlocksCombat => UpperPose;

    public InteractionPolicy(NativeInteractionKind kind, bool actions, bool camera, bool full, bool upper, bool hud, bool pocket) =>
        (Kind, BlocksActions, NativeCamera, FullPose, UpperPose, ToolHud, DeferPocket) =
        (kind, actions, camera, full, upper, hud, pocket);
}
public static class InteractionRules
{
    /// <summary>
    /// Checked in the order vehicle, special, emote, equipment; with none set, the all-false
    /// default comes back. Equipment blocks actions and defers the pocket only while busy.
    /// </summary>
    public static InteractionPolicy Resolve(bool vehicle, bool special, bool nativeEquipment, bool equipmentBusy, bool emote, bool externalEmote)
    {
        if (vehicle) return new(NativeInteractionKind.Vehicle, true, true, true, true, false, true);
        if (special) return new(NativeInteractionKind.Special, true, true, true, true, false, true);
        // An emote keeps the native camera only when externalEmote is set.
        if (emote) return new(NativeInteractionKind.Emote, true, externalEmote, true, true, false, true);
        if (nativeEquipment) return new(NativeInteractionKind.Equipment, equipmentBusy, true, false, true, true, equipmentBusy);
        return default;
    }
}
