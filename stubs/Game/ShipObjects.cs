// Stand-in for the game (global namespace): the ship's furniture, suits, terminal, lever and build mode.
#nullable disable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// Stands in for the game's suit hanging on the ship's rack.
public class UnlockableSuit : NetworkBehaviour
{
    public int suitID;
    public NetworkVariable<int> syncedSuitID = new(-1);
    public Renderer suitRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { if (syncedSuitID.Value >= 0) suitID = syncedSuitID.Value; }

    // Dresses the player in the unlockable suit with that index.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true)
    {
        if (player == null) return;
        player.currentSuitID = suitID;
        List<UnlockableItem> suits = StartOfRound.Instance?.unlockablesList?.unlockables;
        Material material = suits != null && suitID >= 0 && suitID < suits.Count ? suits[suitID].suitMaterial : null;
        if (material == null) return;
        foreach (Renderer r in new Renderer[] { player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2, player.thisPlayerModelArms })
            if (r != null) r.sharedMaterial = material;
    }
}

// Stands in for the game's ship furniture the build mode can move.
public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID;
    public AutoParentToShip parentObject;
    public MeshFilter mainMesh;
    public Transform mainTransform;
    public Collider placeObjectCollider;
    public float yOffset;
    public AudioClip placeObjectSFX;
}

// Stands in for the game's component that keeps furniture at its place in the ship.
public class AutoParentToShip : MonoBehaviour
{
    public int unlockableID;
    public bool overrideOffset;
    public Vector3 positionOffset, startingPosition;
}

// Stands in for the game's furniture-placing mode.
public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance { get; set; }
    public bool InBuildMode;
    public PlaceableShipObject placingObject;
    int placeableShipObjectsMask = 67108864;

    // Finds the furniture in front of the player: two Raycast(from, direction, out hit, distance, mask, query).
    [MethodImpl(MethodImplOptions.NoInlining)]
    void EnterBuildMode()
    {
        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        if (InBuildMode || player == null || player.gameplayCamera == null) return;
        Transform eye = player.gameplayCamera.transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 4f, placeableShipObjectsMask, QueryTriggerInteraction.Collide)) return;
        PlaceableShipObject target = hit.collider.GetComponent<PlaceableShipObject>();
        if (target == null || Physics.Raycast(eye.position, eye.forward, out RaycastHit wall, hit.distance, 1 << 8, QueryTriggerInteraction.Ignore) && wall.collider != hit.collider) return;
        placingObject = target;
        InBuildMode = true;
    }
}

// Stands in for the game's ship terminal.
public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes = new();
    public List<TerminalNode> ShipDecorSelection = new();

    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void QuitTerminal(bool syncTerminalInUse = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)] string TextPostProcess(string modifiedDisplayText, TerminalNode node) => modifiedDisplayText;
    [MethodImpl(MethodImplOptions.NoInlining)] public void RotateShipDecorSelection() { }
}

// Stands in for the game's terminal vocabulary.
public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

// Stands in for the game's terminal screen page.
public class TerminalNode : ScriptableObject
{
    public string displayText = "", creatureName;
    public bool clearPreviousText, buyUnlockable, isConfirmationNode, overrideOptions;
    public int buyItemIndex = -1, buyVehicleIndex = -1, buyRerouteToMoon = -1, shipUnlockableID = -1, displayPlanetInfo = -1, creatureFileID = -1, storyLogFileID = -1, itemCost;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

// Stands in for the game's terminal word.
public class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalKeyword defaultVerb;
    public TerminalNode specialKeywordResult;
    public CompatibleNoun[] compatibleNouns;
}

// Stands in for the game's pairing of a terminal word and the page it leads to.
[System.Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

// Stands in for the game's ship lever that lands and launches the ship.
public class StartMatchLever : NetworkBehaviour
{
    public InteractTrigger triggerScript;
    public GameObject leverAnimatorObject;

    [MethodImpl(MethodImplOptions.NoInlining)] public void LeverAnimation() { }
}

// Stands in for the game's ship doors.
public class HangarShipDoor : NetworkBehaviour
{
    public Transform outsideDoorPoint;
}

// Stands in for the game's company sales counter.
public class DepositItemsDesk : NetworkBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new();
    public Collider triggerCollider;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceItemOnCounter(PlayerControllerB playerWhoTriggered)
    {
        GrabbableObject held = playerWhoTriggered?.currentlyHeldObjectServer;
        if (held == null || itemsOnCounter.Contains(held)) return;
        itemsOnCounter.Add(held);
        playerWhoTriggered.DiscardHeldObject(true, NetworkObject, transform.position);
    }
}
