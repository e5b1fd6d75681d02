/*
 * Declares an empty MonoBehaviour usable as a marker component.
 */
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RE4Company;

public sealed class AshleyIdentity : MonoBehaviour;
