/*
 * An empty MerchantTarget marker component, plus a lease that forces the move flag, and optionally
 * the look flag, on, then puts both back once.
 */
using HarmonyLib;
using UnityEngine;

namespace RE4Company;

internal sealed class MerchantTarget : MonoBehaviour
{
}

internal struct InputOverrideLease
{
private bool active, move, look;
public void Begin(ref bool moveInput, ref bool lookInput, bool freezeLook)
{ move = moveInput; look = lookInput; active = true; moveInput = true; if (freezeLook) lookInput = true; }
public void Restore(ref bool moveInput, ref bool lookInput)
{ if (!active) return; active = false; moveInput = move; lookInput = look; }
}
