// Stand-in for the game (global namespace): enemy types, the enemy AI base class and the enemies the plug-in names.
#nullable disable
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

// Stands in for the game's enemy definition asset.
public class EnemyType : ScriptableObject
{
    public bool canDie = true, canBeStunned = true;
    public float stunTimeMultiplier = 1f, PowerLevel;
}

// Stands in for the game's search routine an enemy follows while roaming.
public class AISearchRoutine { }

// Stands in for the game's base class of every enemy.
public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP, currentBehaviourStateIndex, stunnedIndefinitely;
    public bool isEnemyDead, ventAnimationFinished, isOutside, inSpecialAnimation, moveTowardsDestination, movingTowardsTargetPlayer;
    public NavMeshAgent agent;
    public Transform eye;
    public Animator creatureAnimator;
    public PlayerControllerB targetPlayer, inSpecialAnimationWithPlayer;
    public Vector3 destination;
    public AISearchRoutine currentSearch;
    public float stunNormalizedTimer, postStunInvincibilityTimer;

    // A stun wears off: the timer counts down in seconds.
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Update() { if (stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime); }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void DoAIInterval() { }

    // Takes force from the HP; at none left an enemy that can die is killed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && (enemyType == null || enemyType.canDie)) KillEnemyOnOwnerClient();
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        => HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false) { isEnemyDead = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) { if (!isEnemyDead) KillEnemy(overrideDestroy); }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || enemyType != null && !enemyType.canBeStunned) return;
        stunNormalizedTimer = setToStunned ? setToStunTime * (enemyType != null ? enemyType.stunTimeMultiplier : 1f) : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        destination = position;
        moveTowardsDestination = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void NavigateTowardsTargetPlayer() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null) { currentSearch = newSearch ?? new AISearchRoutine(); }
    public void StopSearch(AISearchRoutine search, bool clear = true) { if (search == currentSearch) currentSearch = null; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ChangeEnemyOwnerServerRpc(ulong clientId) { }
    public void SyncPositionToClients() { }

    // Marks an item an enemy dropped as lying in the ship room and/or on the elevator.
    public static void SetItemInElevatorNonPlayer(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
    {
        gObject.isInShipRoom = droppedInShipRoom;
        gObject.isInElevator = droppedInElevator;
    }
    // The kill animation ends: the grabbed player is let go and gets the controls back.
    public virtual void FinishKillAnimation(bool killedPlayer = false)
    {
        if (inSpecialAnimationWithPlayer != null) inSpecialAnimationWithPlayer.inAnimationWithEnemy = false;
        inSpecialAnimationWithPlayer = null;
    }
}

// Stands in for the game's snare flea.
public class CentipedeAI : EnemyAI
{
    public PlayerControllerB clingingToPlayer;

    // While clinging it rides on the player's head, after the player has moved.
    void LateUpdate() { if (clingingToPlayer != null) UpdatePositionToClingingPlayerHead(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePositionToClingingPlayerHead() { Transform head = clingingToPlayer.playerGlobalHead != null ? clingingToPlayer.playerGlobalHead : clingingToPlayer.transform; transform.SetPositionAndRotation(head.position, head.rotation); }

    // A hit while clinging makes it let go.
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (clingingToPlayer != null && !isEnemyDead) StartCoroutine(UnclingFromPlayer(clingingToPlayer));
    }

    // Lets go of the player over a coroutine.
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator UnclingFromPlayer(PlayerControllerB playerBeingKilled, bool justDamage = false)
    {
        clingingToPlayer = null;
        yield break;
    }
}

// Stands in for the game's coil-head.
public class SpringManAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Update() { base.Update(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetAnimationGoServerRpc() { }
    public void SetAnimationStopServerRpc() { }
}

// Stands in for the game's tulip snake.
public class FlowerSnakeEnemy : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
    public int clingPosition;
    [MethodImpl(MethodImplOptions.NoInlining)] void SetClingingAnimationPosition() { }
}

// Stands in for the game's masked enemy.
public class MaskedPlayerEnemy : EnemyAI
{
    bool inKillAnimation;
    public PlayerControllerB mimickingPlayer;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetSuit(int suitId) { }
    public override void FinishKillAnimation(bool killedPlayer = false) { inKillAnimation = false; base.FinishKillAnimation(killedPlayer); }
}

// Stands in for the game's nutcracker.
public class NutcrackerEnemyAI : EnemyAI
{
    public ShotgunItem gun;
    bool aimingGun, reloadingGun;
    float timeSinceFiringGun;
    public void AimGunServerRpc(Vector3 playerPos) { }
}

// Stands in for the game's circuit bees; hive is the beehive they guard.
public class RedLocustBees : EnemyAI
{
    GrabbableObject hive;
}

// Stands in for the game's bracken.
public class FlowermanAI : EnemyAI { public bool isInAngerMode; }

// Stand-ins for the game's other enemies, which the plug-in only tells apart by type.
public class CrawlerAI : EnemyAI { }
public class SandSpiderAI : EnemyAI { }
public class BlobAI : EnemyAI { }
public class PufferAI : EnemyAI { }
public class HoarderBugAI : EnemyAI { }
public class MouthDogAI : EnemyAI { }
public class ForestGiantAI : EnemyAI { }
public class JesterAI : EnemyAI { }
public class ButlerEnemyAI : EnemyAI { }
public class ButlerBeesEnemyAI : EnemyAI { }
public class BaboonBirdAI : EnemyAI { }
public class PumaAI : EnemyAI { }
public class CadaverBloomAI : EnemyAI { }
public class LassoManAI : EnemyAI { }
public class BushWolfEnemy : EnemyAI { }
public class ClaySurgeonAI : EnemyAI { }
public class CaveDwellerAI : EnemyAI { }
