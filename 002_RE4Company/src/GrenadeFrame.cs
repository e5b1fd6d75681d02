/*
 * Serializable record of one grenade: its owner client, kind, position, velocity, rotation, spin
 * and timing fields.
 */
using System;
using UnityEngine;

namespace RE4Company;

[Serializable]
public sealed class GrenadeFrame
{
    public int Id; public ulong Client; public string Kind=""; public Vector3 Position,Velocity,Rotation,Spin;
    public float Detonate,LastTick,Scale; public int Ticks;
}
