/*
 * Serializable progress records. MedallionPosition holds one target's coordinates and flags.
 * MedallionProgress holds counts, unlocks, free-purchase flags, targets and discount names, and
 * its lists start empty.
 */
namespace RE4Company;

using System;
using System.Collections.Generic;

[Serializable] public sealed class MedallionPosition
{
    public float X, Y, Z, NX, NZ;
    public float VX, VY, VZ;
    public bool Inside, Collected, OverPit, PreferredInside, HasViewpoint;
}

[Serializable] public sealed class MedallionProgress
{
    public int Count, IndoorTargetCount, OutdoorTargetCount;
    public bool CountsRolled;
    public string Moon = "";
    public bool FightingUnlocked, EliteUnlocked;
    public List<MedallionPosition> Targets = new();
    public List<string> Discounts = new();
    public bool FreeFighting, FreeElite, FreeUpgrade;
    public bool FreeYellow, FreeBlue;
}
