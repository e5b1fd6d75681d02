/*
 * Serializable pair of texture and opacity-mask name arrays, both empty rather than null by
 * default.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RE4Company;

[Serializable]
public sealed class ModelInfo
{
    public string[] textures = Array.Empty<string>();
    public string[] opacityMasks = Array.Empty<string>();
}
