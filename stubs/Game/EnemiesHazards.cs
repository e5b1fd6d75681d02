// Stand-in for the game (global namespace): things a weapon can hit, and the landmine and turret hazards.
#nullable disable
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// Stands in for the game's interface of anything a weapon can hit.
public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

// Stands in for the game's landmine.
public class Landmine : NetworkBehaviour, IHittable
{
    public bool hasExploded;
    public AudioSource mineAudio;
    public AudioClip mineDetonate;

    // A hit sets the mine off.
    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (hasExploded) return false;
        hasExploded = true;
        SpawnExplosion(transform.position, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50) { }
}

// Stands in for the game's turret modes.
public enum TurretMode { Detection, Charging, Firing, Berserk }

// Stands in for the game's turret.
public class Turret : NetworkBehaviour, IHittable
{
    public bool turretActive = true;
    public TurretMode turretMode;
    public float rotationRange = 45f;
    public Transform centerPoint, aimPoint, targetTransform;
    public PlayerControllerB targetPlayerWithRotation;

    // Turns to a target while it has one (the plug-in rewrites the has-target check).
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!turretActive) return;
        if (targetPlayerWithRotation != null) SetTargetToPlayerBody();
        else targetTransform = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetTargetToPlayerBody() { if (targetPlayerWithRotation != null) targetTransform = targetPlayerWithRotation.transform; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false) => null;

    // A hit sends an active turret berserk.
    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (!turretActive) return false;
        turretMode = TurretMode.Berserk;
        return true;
    }
}
