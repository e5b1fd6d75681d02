// Stand-in for the game (global namespace): interactable level objects — triggers, doors, entrances, corpses, the cruiser.
#nullable disable
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// Stands in for the game's interact trigger (buttons, ladders, levers, doors).
public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "Interact : [E]";
    public bool interactable = true, holdInteraction, isLadder, usingLadder, specialCharacterAnimation, setVehicleAnimation;
    public float timeToHold = 0.5f, timeToHoldSpeedMultiplier = 1f;
    public Transform topOfLadderPosition, bottomOfLadderPosition, ladderPlayerPositionNode;

    [MethodImpl(MethodImplOptions.NoInlining)] public void Interact(Transform playerTransform) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void HoldInteractNotFilled() { }
}

// Stands in for the game's lockable facility door.
public class DoorLock : NetworkBehaviour
{
    public bool isLocked, isPickingLock;
    bool isDoorOpened;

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
