/*
 * Immutable record of an interaction target: its kind, collider, Pointed flag, a pickup id that
 * defaults to -1, and the raycast hit, which defaults to empty.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RE4Company;

internal readonly struct InteractionTarget
{
    public readonly InteractionTargetKind Kind;
    public readonly Collider Collider;
    public readonly int PickupId;
    public readonly bool Pointed;
    public readonly RaycastHit Hit;
    public InteractionTarget(InteractionTargetKind kind, Collider collider, bool pointed, int pickup = -1, RaycastHit hit = default) =>
        (Kind, Collider, Pointed, PickupId, Hit) = (kind, collider, pointed, pickup, hit);
}
