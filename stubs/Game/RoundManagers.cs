// Stand-in for the game (global namespace): the round, level and session managers.
#nullable disable
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// Stands in for the game's ship-and-round state.
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;
    public bool inShipPhase = true, shipIsLeaving, shipHasLanded, isChallengeFile, hangarDoorsClosed = true;
    public Transform elevatorTransform, propsContainer, middleOfShipNode;
    public Dictionary<ulong, int> ClientPlayerList = new();
    public Collider shipInnerRoomBounds;
    public int collidersAndRoomMaskAndDefault = 2305, collidersAndRoomMask = 2304, randomMapSeed;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public EndOfGameStats gameStats = new();
    public GameObject explosionPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { Instance = this; }
    // The host hangs the ship's suits, then puts the saved ship items back when the round starts.
    void Start() { if (IsHost) { LoadUnlockables(); LoadShipGrabbableItems(); } }
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { }

    // Spawns the save's ship items in save order from their definitions' prefabs, at their saved places, with their scrap values.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems()
    {
        string file = GameNetworkManager.Instance?.currentSaveFileName;
        if (string.IsNullOrEmpty(file) || !ES3.KeyExists("shipGrabbableItemIDs", file)) return;
        int[] ids = ES3.Load<int[]>("shipGrabbableItemIDs", file), scrap = ES3.Load("shipScrapValues", file, new int[0]);
        Vector3[] positions = ES3.Load<Vector3[]>("shipGrabbableItemPos", file);
        for (int i = 0, s = 0; i < ids.Length && i < positions.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count) continue;
            Item definition = allItemsList.itemsList[ids[i]];
            var item = Instantiate(definition.spawnPrefab, positions[i], Quaternion.identity, elevatorTransform).GetComponent<GrabbableObject>();
            item.isInShipRoom = item.isInElevator = true;
            if (definition.isScrap && s < scrap.Length) item.scrapValue = scrap[s++];
            item.NetworkObject.Spawn();
        }
    }
    // Every suit the ship already has (alreadyUnlocked, as the default suit is) hangs on the rack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LoadUnlockables()
    {
        for (int i = 0; i < unlockablesList.unlockables.Count; i++)
            if (unlockablesList.unlockables[i].alreadyUnlocked) SpawnUnlockable(i);
        PositionSuitsOnRack();
    }
    // A client left: its player slot is no longer controlled and the client leaves the list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        allPlayerScripts[playerObjectNumber].isPlayerControlled = false;
        ClientPlayerList.Remove(clientId);
    }
    // A suit (type 0) hangs in the ship as an UnlockableSuit of that index, with the trigger a player points at.
    void SpawnUnlockable(int unlockableIndex, bool spawnBelowShip = false)
    {
        UnlockableItem item = unlockablesList.unlockables[unlockableIndex];
        if (item.unlockableType != 0) return;
        var suit = new GameObject(item.unlockableName).AddComponent<UnlockableSuit>();
        suit.suitID = suit.syncedSuitID.Value = unlockableIndex;
        var trigger = new GameObject("Trigger", typeof(BoxCollider)) { tag = "InteractTrigger", layer = 9 }.AddComponent<InteractTrigger>();
        trigger.transform.SetParent(suit.transform, false);
        trigger.GetComponent<BoxCollider>().size = new Vector3(.3f, 1.2f, .3f);
        trigger.onInteract.AddListener(player => UnlockableSuit.SwitchSuitForPlayer(player, suit.suitID));
    }
    // The rack at the back of the ship hangs the suits side by side in unlockable order.
    void PositionSuitsOnRack()
    {
        int i = 0;
        foreach (UnlockableSuit suit in System.Linq.Enumerable.OrderBy(FindObjectsOfType<UnlockableSuit>(), s => s.suitID))
            suit.transform.position = elevatorTransform.TransformPoint(new Vector3(.4f * i++ - 1.6f, 1.5f, -3f));
    }
    public void SendChangedWeightEvent() { }
}

// Stands in for the game's list of everything the ship can unlock.
public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new();
}

// Stands in for the game's unlockable entry: suits (type 0) and ship furniture.
[System.Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public Material suitMaterial;
    public GameObject prefabObject;
    public TerminalNode shopSelectionNode;
    public bool alreadyUnlocked, hasBeenUnlockedByPlayer, hasBeenMoved, IsPlaceable, spawnPrefab, alwaysInStock, canBeStored;
    public int maxNumber = 1;
}

// Stands in for the game's per-save statistics.
public class EndOfGameStats
{
    public int daysSpent;
}

// Stands in for the game's moon description.
public class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName;
    public int levelID, minScrap, maxScrap;
    public bool spawnEnemiesAndScrap = true;
    public float factorySizeMultiplier = 1f;
}

// Stands in for the game's level generation and enemy bookkeeping.
public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }
    public List<EnemyAI> SpawnedEnemies = new();
    public bool dungeonIsGenerating;
    public float mapSizeMultiplier = 1f, scrapAmountMultiplier = 1f, currentMaxInsidePower, currentMaxOutsidePower;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject mapPropsContainer;

    [MethodImpl(MethodImplOptions.NoInlining)] public void LoadNewLevel(int randomSeed, SelectableLevel newLevel) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue) { }
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) { }
}

// Stands in for the game's session manager: the local player and the current save file.
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;

    // Saves the ship's items, lying in it or carried by a player in it: definition index and position of each, and the scrap values
    // and saved data of the kinds that keep them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        StartOfRound round = StartOfRound.Instance;
        if (!isHostingGame || round == null || string.IsNullOrEmpty(currentSaveFileName)) return;
        List<Item> all = round.allItemsList.itemsList;
        GrabbableObject[] ship = FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned && all.Contains(g.itemProperties)
            && (g.isInShipRoom || g.isInElevator || g.playerHeldBy != null && g.playerHeldBy.isInHangarShipRoom)).OrderBy(g => g.NetworkObjectId).ToArray();
        ES3.Save("shipGrabbableItemIDs", ship.Select(g => all.IndexOf(g.itemProperties)).ToArray(), currentSaveFileName);
        ES3.Save("shipGrabbableItemPos", ship.Select(g => g.transform.position).ToArray(), currentSaveFileName);
        ES3.Save("shipScrapValues", ship.Where(g => g.itemProperties.isScrap).Select(g => g.scrapValue).ToArray(), currentSaveFileName);
        ES3.Save("shipItemSaveData", ship.Where(g => g.itemProperties.saveItemVariable).Select(g => g.GetItemDataToSave()).ToArray(), currentSaveFileName);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetSavedGameValues() { }
    // The network is up before the scene's managers start: from then on the manager hears of clients leaving.
    void Start() { if (NetworkManager.Singleton != null) NetworkManager.Singleton.OnClientDisconnectCallback += Singleton_OnClientDisconnectCallback; }
    // On the host, a client that left gives up the player it controlled in the round.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Singleton_OnClientDisconnectCallback(ulong clientId)
    {
        StartOfRound round = StartOfRound.Instance;
        if (NetworkManager.Singleton.IsServer && round != null && round.ClientPlayerList.TryGetValue(clientId, out int playerObjectNumber))
            round.OnPlayerDC(playerObjectNumber, clientId);
    }
}
