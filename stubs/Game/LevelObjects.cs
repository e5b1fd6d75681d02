// Stand-in for the game (global namespace): interactable level objects — triggers, doors, entrances, corpses, the cruiser.
#nullable disable
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

// Stands in for the game's interact trigger (buttons, ladders, levers, doors).
public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "Interact : [E]";
    public bool interactable = true, holdInteraction, isLadder, usingLadder, specialCharacterAnimation, setVehicleAnimation;
    public float timeToHold = 0.5f, timeToHoldSpeedMultiplier = 1f;
    public Transform topOfLadderPosition, bottomOfLadderPosition, ladderPlayerPositionNode;
    public UnityEvent<PlayerControllerB> onInteract = new();
    public UnityEvent holdingInteractEvent = new();
    float timeHeld;
    int heldFrame;

    // Used by a player: an interactable trigger fires its interact event with that player; the hold starts empty again.
    [MethodImpl(MethodImplOptions.NoInlining)] public void Interact(Transform playerTransform) { timeHeld = 0f; if (interactable) onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>()); }

    // One frame of a player's hold (empty again after a frame without one): fills by timeToHold and fires the holding event; true while not full.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HoldInteractNotFilled()
    {
        if (heldFrame < Time.frameCount - 1) timeHeld = 0f;
        heldFrame = Time.frameCount;
        timeHeld += Time.deltaTime * timeToHoldSpeedMultiplier;
        holdingInteractEvent.Invoke();
        return timeHeld < timeToHold;
    }
}

// Stands in for the game's lockable facility door.
public class DoorLock : NetworkBehaviour
{
    public bool isLocked, isPickingLock;
    bool isDoorOpened;

    // As the door prefab wires its trigger: holding it on the locked door reaches OnHoldInteract, using it opens or closes the unlocked door.
    void Start()
    {
        InteractTrigger trigger = GetComponentInChildren<InteractTrigger>();
        trigger?.holdingInteractEvent.AddListener(() => { if (isLocked) OnHoldInteract(); });
        trigger?.onInteract.AddListener(_ => { if (!isLocked) isDoorOpened = !isDoorOpened; });
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnHoldInteract() { }
    public void UnlockDoorSyncWithServer() => isLocked = false;
    public void OpenDoorAsEnemyServerRpc() { if (!isLocked) isDoorOpened = true; }
}

// Stands in for the game's facility entrance and exit.
public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
}

// Stands in for the game's body left where a player died.
public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public Rigidbody[] bodyParts;
    public bool overrideSpawnPosition, deactivated, detachedHead;

    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }
}

// Stands in for the game's company cruiser.
public class VehicleController : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetPlayerInCar(PlayerControllerB player) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetPassengerInCar(PlayerControllerB player) { }
}

// Stands in for the game's volume that kills (or only hurts) a player who enters it.
public class KillLocalPlayer : MonoBehaviour
{
    public bool justDamage;
}

// Stands in for the game's door-side trigger that points at its door.
public class TriggerPointToDoor : MonoBehaviour
{
    public DoorLock pointToDoor;
}

// Stands in for the game's spot where a level may place scrap.
public class RandomScrapSpawn : MonoBehaviour { }
