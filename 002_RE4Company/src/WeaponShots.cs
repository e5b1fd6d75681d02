/*
 * Describes one fired shot and carries it as an ambient per-thread context. Create stamps each
 * shot with a process-wide increasing id. Use makes it WeaponShots.Current until the returned
 * scope is disposed. At derives a copy for another impact point that keeps the id and every tuning
 * field.
 */
using System;
using System.Threading;
using UnityEngine;

namespace RE4Company;

public sealed class WeaponShot
{
    public readonly long Id;
    public readonly int Weapon, PowerLevel;
    public readonly Vector3 Origin;
    public readonly Vector3 ImpactOrigin;
    public bool Exclusive;
    public int ReferenceWeapon = -1;
    public float ReferenceDamageScale = 1f;
    public double NativePower = 0, NativeImpactScale = double.NaN;
    public float BlastRadius = 4f;
    public float NativeInterval = 0;
    /// <summary>
    /// The constructor sets it to Id; At copies the current value rather than resetting it.
    /// </summary>
    public long ReactionId;
    public WeaponShot(long id, int weapon, int level, Vector3 origin) : this(id, weapon, level, origin, origin) { }
    private WeaponShot(long id, int weapon, int level, Vector3 origin, Vector3 impact)
    {
        Id = ReactionId = id; Weapon = weapon; PowerLevel = level; Origin = origin; ImpactOrigin = impact;
    }
    public WeaponShot At(Vector3 impact) => new(Id, Weapon, PowerLevel, Origin, impact)
    { ReferenceWeapon = ReferenceWeapon, ReferenceDamageScale = ReferenceDamageScale, NativePower = NativePower, NativeImpactScale = NativeImpactScale, BlastRadius = BlastRadius, NativeInterval = NativeInterval, ReactionId = ReactionId, Exclusive = Exclusive };
}

public static class WeaponShots
{
    private static long serial;
    /// <summary>
    /// ThreadStatic, so each thread sees its own shot, and it is null on a thread that never
    /// entered a scope.
    /// </summary>
    [ThreadStatic] private static WeaponShot current;
    public static WeaponShot Current => current;
    public static WeaponShot Create(int weapon, int level, Vector3 origin)
        => new(Interlocked.Increment(ref serial), weapon, level, origin);
    public static IDisposable Use(WeaponShot shot) => new Scope(shot);
    private sealed class Scope : IDisposable
    {
        private readonly WeaponShot previous;
        private bool disposed;
        /// <summary>
        /// Saves the outer shot so nested scopes restore it; scopes must be disposed innermost
        /// first.
        /// </summary>
        public Scope(WeaponShot shot) { previous = current; current = shot; }
        /// <summary>
        /// A second Dispose does nothing, so it cannot overwrite a later scope's shot.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; current = previous; }
    }
}
