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
    float shotTimer;

    // Detecting, it targets the player in its beam; it turns to a target while it has one (the plug-in rewrites the has-target check);
    // firing or berserk, every 0.21 s a shot hits the player in its narrower firing beam.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!turretActive) return;
        if (turretMode == TurretMode.Detection) targetPlayerWithRotation = CheckForPlayersInLineOfSight(1.35f, true);
        if (targetPlayerWithRotation != null) SetTargetToPlayerBody();
        else targetTransform = null;
        if (turretMode < TurretMode.Firing || (shotTimer -= Time.deltaTime) > 0f) return;
        shotTimer = 0.21f;
        CheckForPlayersInLineOfSight(3f)?.DamagePlayer(50);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetTargetToPlayerBody() { if (targetPlayerWithRotation != null) targetTransform = targetPlayerWithRotation.transform; }

    // The first living player within 30 m of its center, inside rotationRange / radius of where it aims, with no wall between.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false)
    {
        if (centerPoint == null || aimPoint == null || StartOfRound.Instance == null) return null;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            Vector3 body = player.transform.position + Vector3.up, to = body - centerPoint.position;
            if (to.magnitude <= 30f && Vector3.Angle(aimPoint.forward, to) <= rotationRange / radius
                && !Physics.Linecast(centerPoint.position, body, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore)) return player;
        }
        return null;
    }

    // A hit sends an active turret berserk.
    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (!turretActive) return false;
        turretMode = TurretMode.Berserk;
        return true;
    }
}
