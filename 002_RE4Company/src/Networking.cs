/*
 * Adds one placeable storage object to the ship's unlockables and sells it through the terminal.
 * Harmony patches set the call order: StartOfRound.Awake registers the unlockable, the
 * NetworkManager start methods add the prefab before listening begins, and Terminal.Start wires
 * the purchase keyword, while the listing patches keep a single shop entry. Register, Build and
 * the terminal code share static state: Id is the unlockables index and template is the one hidden
 * prefab. A transpiler swaps the build-mode selection ray so Leon-suited players pick the object
 * from their own view. StorageTransactions moves equipment between a loadout and stored records,
 * merging identical stacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace RE4Company
{
// One targetable storage object shared by the host save and all peers.
internal static class StorageFurniture
{
    /// <summary>
    /// Build writes this into the prefab's NetworkObject, so the host and clients agree on the
    /// prefab's identity instead of each generating one.
    /// </summary>
    private const uint Hash = 1380267091;
    /// <summary>
    /// Placed instance, if any. Clear resets it, and Position, Nearby, BuildRaycast and build mode
    /// all read it.
    /// </summary>
    public static StorageTarget Active;
    /// <summary>
    /// The template lives under an inactive DontDestroyOnLoad parent, so it never runs as a live
    /// object itself and survives scene loads.
    /// </summary>
    private static GameObject template, templates;
    /// <summary>
    /// The NetworkManager the template was last found or added on. Network uses it to skip repeat
    /// work.
    /// </summary>
    private static NetworkManager manager;
    /// <summary>
    /// Index into the unlockables list. It stays -1 until Register runs, and Listing and Terminal
    /// do nothing while it is negative.
    /// </summary>
    public static int Id=-1;

    /// <summary>
    /// Falls back to the world origin when nothing is placed.
    /// </summary>
    public static Vector3 Position=>Active!=null?Active.transform.position:Vector3.zero;
    public static bool Nearby(PlayerControllerB p)
    {
        // True only for an active placed instance within 4 units of the player.
        return Active!=null && Active.gameObject.activeInHierarchy && Vector3.Distance(p.transform.position, Position)<4;
    }

    /// <summary>
    /// Reuses an entry that already carries a StorageTarget prefab or the legacy name, and
    /// otherwise appends one, so Id equals the old count. For example, with 20 unlockables the new
    /// entry lands at index 20 with Id 20. Build must run before AssignIds on both paths, because
    /// AssignIds writes into the template.
    /// </summary>
    public static void Register(StartOfRound supplied=null)
    {
        var round=supplied ?? StartOfRound.Instance;
        if(round?.unlockablesList?.unlockables==null) return;
        var list=round.unlockablesList.unlockables;
        int existing=list.FindIndex(i=>i!=null && ((i.prefabObject!=null && i.prefabObject.GetComponent<StorageTarget>()!=null)
            || i.unlockableName=="RE4 Storage Chest"));
        if(existing>=0)
        {
            Id=existing;
            Build();
            // The new name matches the save keys that MigrateSave copies into.
            list[Id].unlockableName="Typewriter";
            // Build returns early once the template exists, so its components may hold an older
            // Id. This rewrites them.
            AssignIds();
            return;
        }
        // Id is set before Build so the components it creates receive the new index.
        Id=list.Count;
        Build();
        AssignIds();
        list.Add(new UnlockableItem{unlockableName="Typewriter", unlockableType=1, prefabObject=template, spawnPrefab=true, IsPlaceable=true, alwaysInStock=true,
            canBeStored=true, maxNumber=1});
    }

    /// <summary>
    /// Passing true includes inactive children, which matters because the template sits under an
    /// inactive parent.
    /// </summary>
    private static void AssignIds()
    {
        if(template==null) return;
        foreach(var auto in template.GetComponentsInChildren<AutoParentToShip>(true)) auto.unlockableID=Id;
        foreach(var placeable in template.GetComponentsInChildren<PlaceableShipObject>(true)) placeable.unlockableID=Id;
    }

    /// <summary>
    /// Only the first failure is logged and later ones are swallowed, so a broken setup neither
    /// floods the log nor throws out of the patched game method.
    /// </summary>
    internal static void Optional(Action setup)
    {
        try { setup(); }
        catch(Exception e) { if(!optionalError) { optionalError=true; Plugin.Log("Optional Typewriter terminal setup skipped: "+e.Message); } }
    }

    private static bool optionalError;

    /// <summary>
    /// Runs once per process. It builds a root carrying NetworkObject, AutoParentToShip and the
    /// visuals, then adds a solid box, an invisible combined mesh and a selection child carrying
    /// PlaceableShipObject, with StorageTarget added last.
    /// </summary>
    private static void Build()
    {
        if(template!=null) return;
        templates=new GameObject("RE4 storage prefab templates");
        templates.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(templates);
        template=new GameObject("RE4SharedStorage");
        template.transform.SetParent(templates.transform, false);
        template.layer=8;
        var networkObject=template.AddComponent<NetworkObject>();
        // The hash field is reached through reflection with AccessTools.all, which also covers
        // non-public members.
        typeof(NetworkObject).GetField("GlobalObjectIdHash", AccessTools.all).SetValue(networkObject, Hash);
        var autoParent=template.AddComponent<AutoParentToShip>();
        autoParent.overrideOffset=true;
        autoParent.unlockableID=Id;
        StorageVisuals.Build(template.transform);
        var collider=new GameObject("Typewriter physical bounds");
        collider.transform.SetParent(template.transform, false);
        collider.layer=8;
        // Raising the box centre by half the height puts its bottom at the root's origin. For
        // example, a height of 1.2 gives a centre at 0.6.
        collider.transform.localPosition=Vector3.up*(StorageVisuals.Size.y/2);
        var box=collider.AddComponent<BoxCollider>();
        box.size=StorageVisuals.Size;
        var mesh=new GameObject("Typewriter placement mesh");
        mesh.transform.SetParent(template.transform, false);
        var filter=mesh.AddComponent<MeshFilter>();
        Mesh shared=new Mesh { name="Original Typewriter composite placement mesh" };
        var vertices=new List<Vector3>();
        var triangles=new List<int>();
        // Merges every readable skinned mesh into one mesh in template-local space. Unreadable
        // meshes are skipped because their vertices cannot be read. Indices are offset by the
        // vertex count so far: if the first mesh has 100 vertices, index 0 of the second becomes
        // 100.
        foreach(var renderer in template.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if(renderer.sharedMesh==null || !renderer.sharedMesh.isReadable) continue;
            int start=vertices.Count;
            foreach(var point in renderer.sharedMesh.vertices)
                vertices.Add(template.transform.InverseTransformPoint(renderer.transform.TransformPoint(point)));
            foreach(var index in renderer.sharedMesh.triangles) triangles.Add(start+index);
        }
        shared.SetVertices(vertices);
        shared.SetTriangles(triangles, 0);
        shared.RecalculateNormals();
        shared.RecalculateBounds();
        filter.sharedMesh=shared;
        // The renderer is disabled, so the mesh only feeds placeable.mainMesh.
        mesh.AddComponent<MeshRenderer>().enabled=false;
        var placeCollider=new GameObject("Typewriter build selection");
        placeCollider.transform.SetParent(template.transform, false);
        placeCollider.tag="PlaceableObject";
        int shipObjects=LayerMask.NameToLayer("PlaceableShipObjects");
        // Uses layer 8 when the named layer does not exist.
        placeCollider.layer=shipObjects>=0 ? shipObjects : 8;
        var selection=placeCollider.AddComponent<BoxCollider>();
        // The selection box copies the physical box's centre and size.
        selection.center=collider.transform.localPosition;
        selection.size=box.size;
        var audio=placeCollider.AddComponent<AudioSource>();
        audio.playOnAwake=false;
        audio.spatialBlend=1;
        var placeable=placeCollider.AddComponent<PlaceableShipObject>();
        placeable.unlockableID=Id;
        placeable.parentObject=autoParent;
        placeable.mainMesh=filter;
        placeable.mainTransform=template.transform;
        placeable.placeObjectCollider=box;
        // Half the height, matching the collider's raised centre.
        placeable.yOffset=StorageVisuals.Size.y/2;
        template.AddComponent<StorageTarget>();
    }

    /// <summary>
    /// Reads the build manager's non-public placement mask.
    /// </summary>
    private static readonly AccessTools.FieldRef<ShipBuildModeManager,int> buildMask=
        AccessTools.FieldRefAccess<ShipBuildModeManager,int>("placeableShipObjectsMask");

    /// <summary>
    /// Puts the selection child on a layer the build mask accepts. It prefers the named layer and
    /// otherwise takes the lowest set bit; a mask of 0x80 gives layer 7. If the object has no
    /// placement sound, it borrows one from another placeable in the scene.
    /// </summary>
    public static void ConfigurePlacement(StorageTarget target)
    {
        StorageVisuals.ValidateHierarchy(target.transform);
        var place=target.GetComponentInChildren<PlaceableShipObject>(true);
        if(place==null) return;
        var manager=ShipBuildModeManager.Instance;
        if(manager!=null)
        {
            int mask=buildMask(manager);
            int shipObjects=LayerMask.NameToLayer("PlaceableShipObjects");
            if(shipObjects>=0 && (mask&(1<<shipObjects))!=0)
                place.gameObject.layer=shipObjects;
            else
                for(int layer=0; layer<32; layer++)
                    if((mask&(1<<layer))!=0) { place.gameObject.layer=layer; break; }
        }
        if(place.placeObjectSFX==null)
        {
            var native=UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>().FirstOrDefault(p => p!=place && p.placeObjectSFX!=null);
            if(native!=null) place.placeObjectSFX=native.placeObjectSFX;
        }
    }

    /// <summary>
    /// Takes the place of the first Physics.Raycast in EnterBuildMode. For a Leon player with a
    /// placed object, it casts from the player's interaction view. The hit is accepted only if it
    /// lands on the active storage, its closest point lies within distance of the combat origin,
    /// and it is visible. Otherwise the original ray is cast with the untouched arguments.
    /// </summary>
    public static bool BuildRaycast(Vector3 from, Vector3 forward, out RaycastHit hit, float distance,
        int mask, QueryTriggerInteraction query)
    {
        var leon=Controller.Player;
        if(leon!=null && LeonSuit.IsLeon(leon) && Active!=null)
        {
            ConfigurePlacement(Active);
            var ray=InteractionSelection.View(leon);
            // The reach is extended by the gap between the view and the combat origin. For
            // example, a distance of 4 and a gap of 1.5 give 5.5.
            float reach=distance+Vector3.Distance(ray.origin, Controller.CombatOrigin(leon));
            if(Physics.Raycast(ray, out var lead, reach, mask, query) &&
                lead.collider.GetComponentInParent<StorageTarget>()==Active &&
                Vector3.Distance(Controller.CombatOrigin(leon), lead.collider.ClosestPoint(Controller.CombatOrigin(leon)))<=distance &&
                LeonReach.Visible(leon, lead.collider, lead.point))
            {
                hit=lead;
                return true;
            }
        }
        return Physics.Raycast(from, forward, out hit, distance, mask, query);
    }

    public static void Clear() { Active=null; }

    /// <summary>
    /// Runs as a prefix to LoadUnlockables, on the host only and never for challenge files. It
    /// copies the four per-unlockable keys from the legacy name to the new name before the game
    /// reads them. Errors are logged, not thrown.
    /// </summary>
    public static void MigrateSave()
    {
        if(!Session.Host || GameNetworkManager.Instance==null || StartOfRound.Instance==null || StartOfRound.Instance.isChallengeFile) return;
        string file=GameNetworkManager.Instance.currentSaveFileName;
        if(string.IsNullOrEmpty(file)) return;
        try
        {
            Copy<bool>("ShipUnlockStored_", file);
            Copy<bool>("ShipUnlockMoved_", file);
            Copy<Vector3>("ShipUnlockPos_", file);
            Copy<Vector3>("ShipUnlockRot_", file);
        }
        catch(Exception e) { Plugin.Log("Storage save migration skipped: "+e.Message); }
    }

    private static void Copy<T>(string prefix, string file)
    {
        string old=prefix+"RE4 Storage Chest", current=prefix+"Typewriter";
        // Existing new keys are never overwritten, and the old keys are left in place.
        if(!ES3.KeyExists(current,file) && ES3.KeyExists(old,file)) ES3.Save(current,ES3.Load<T>(old,file),file);
    }

    /// <summary>
    /// Makes the template a network prefab on this manager. A prefab cannot be added once the
    /// manager is listening, so in that case it returns without adding anything.
    /// </summary>
    public static void Network(NetworkManager network)
    {
        if(network==null || network.NetworkConfig?.Prefabs==null) return;
        Build();
        Register();
        if(manager==network && network.NetworkConfig.Prefabs.Contains(template)) return;
        if(network.NetworkConfig.Prefabs.Contains(template)) { manager=network; return; }
        if(network.IsListening) return;
        network.AddNetworkPrefab(template);
        manager=network;
    }

    /// <summary>
    /// Every index field is set to -1, so the node triggers no purchase, route or log until the
    /// caller sets one.
    /// </summary>
    private static TerminalNode Node(string name, string text)
    {
        var node=ScriptableObject.CreateInstance<TerminalNode>();
        node.name=name; node.displayText=text; node.clearPreviousText=true;
        node.buyItemIndex=node.buyVehicleIndex=node.buyRerouteToMoon=node.shipUnlockableID=node.displayPlanetInfo=node.creatureFileID=node.storyLogFileID=-1;
        return node;
    }

    /// <summary>
    /// Renames the shop entry to show ownership. It removes every entry for this Id after the
    /// first, and adds the node when none exists. It runs before TextPostProcess and after
    /// rotation, so rotating the selection cannot leave the item missing or doubled.
    /// </summary>
    public static void Listing(Terminal terminal)
    {
        if(terminal?.ShipDecorSelection==null || Id<0 || StartOfRound.Instance?.unlockablesList?.unlockables is not { } list || Id>=list.Count) return;
        var item=list[Id]; if(item==null) return;
        var node=item.shopSelectionNode; if(node==null) return;
        node.creatureName=item.hasBeenUnlockedByPlayer||item.alreadyUnlocked?"Typewriter (Owned)":"Typewriter";
        var entries=terminal.ShipDecorSelection.Where(n=>n!=null && n.shipUnlockableID==Id).ToArray();
        foreach(var duplicate in entries.Skip(1)) terminal.ShipDecorSelection.Remove(duplicate);
        if(entries.Length==0) terminal.ShipDecorSelection.Add(node);
    }

    /// <summary>
    /// If a "typewriter" keyword already exists, for example from an earlier call, its nodes are
    /// rebound to the current Id. Otherwise it builds order, confirm and cancel nodes priced at 100
    /// credits and hooks them onto the buy verb.
    /// </summary>
    public static void Terminal(Terminal terminal)
    {
        if(terminal?.terminalNodes?.allKeywords==null) return;
        Register();
        var network=NetworkManager.Singleton;
        if(network!=null)
        {
            Network(network);
            // A listening manager without the prefab could not spawn it on clients, so the item is
            // not offered.
            if(network.IsListening && network.NetworkConfig?.Prefabs?.Contains(template)!=true) return;
        }
        if(Id<0 || StartOfRound.Instance?.unlockablesList?.unlockables is not { } list || Id>=list.Count || list[Id]==null) return;
        var special=terminal.terminalNodes.allKeywords.FirstOrDefault(k=>k!=null && k.word=="typewriter")?.specialKeywordResult;
        if(special!=null)
        {
            special.shipUnlockableID=Id;
            // Only the options that buy an unlockable are repointed, which leaves the cancel
            // option alone.
            foreach(var option in special.terminalOptions ?? Array.Empty<CompatibleNoun>())
                if(option?.result!=null && option.result.buyUnlockable)
                    option.result.shipUnlockableID=Id;
            list[Id].shopSelectionNode=special;
            Listing(terminal);
            return;
        }
        var buy=terminal.terminalNodes.allKeywords.FirstOrDefault(k=>k!=null && k.word=="buy");
        var confirm=terminal.terminalNodes.allKeywords.FirstOrDefault(k=>k!=null && k.word=="confirm");
        var deny=terminal.terminalNodes.allKeywords.FirstOrDefault(k=>k!=null && k.word=="deny");
        if(buy==null || confirm==null || deny==null) return;

        var purchased=Node("RE4StoragePurchased", "Ordered Typewriter. Shared storage is available to all RE4 characters.\n\n");
        purchased.buyUnlockable=true; purchased.shipUnlockableID=Id; purchased.itemCost=100;
        var cancel=Node("RE4StorageCancelled", "Cancelled order.\n\n");
        var order=Node("RE4StorageConfirm", "Order Typewriter for 100 credits?\n\nCONFIRM or DENY.\n\n");
        order.shipUnlockableID=Id; order.isConfirmationNode=true; order.overrideOptions=true;
        order.terminalOptions=new[]{new CompatibleNoun(confirm,purchased),new CompatibleNoun(deny,cancel)};
        order.itemCost=100; order.creatureName="Typewriter";
        var noun=ScriptableObject.CreateInstance<TerminalKeyword>();
        noun.word="typewriter"; noun.defaultVerb=buy; noun.specialKeywordResult=order;
        // Keyword and noun arrays are fixed-size, so each is replaced with a longer copy.
        terminal.terminalNodes.allKeywords=terminal.terminalNodes.allKeywords.Concat(new[]{noun}).ToArray();
        buy.compatibleNouns=(buy.compatibleNouns ?? Array.Empty<CompatibleNoun>()).Concat(new[]{new CompatibleNoun(noun,order)}).ToArray();
        StartOfRound.Instance.unlockablesList.unlockables[Id].shopSelectionNode=order;
        Listing(terminal);
    }
}

/// <summary>
/// Wires the terminal after the game's own Start has filled its keywords.
/// </summary>
[HarmonyPatch(typeof(Terminal), "Start")] internal static class StorageTerminalRegister {
    [HarmonyPostfix] private static void After(Terminal __instance)
    { StorageFurniture.Optional(() => StorageFurniture.Terminal(__instance)); }
}
/// <summary>
/// Each start method gets a prefix, so the prefab is added before the manager begins listening.
/// </summary>
[HarmonyPatch(typeof(NetworkManager), "StartHost")] internal static class StorageNetworkHost {
 [HarmonyPrefix] private static void Before(NetworkManager __instance) => StorageFurniture.Network(__instance);
}
[HarmonyPatch(typeof(NetworkManager), "StartServer")] internal static class StorageNetworkServer {
 [HarmonyPrefix] private static void Before(NetworkManager __instance) => StorageFurniture.Network(__instance);
}
[HarmonyPatch(typeof(NetworkManager), "StartClient")] internal static class StorageNetworkClient {
 [HarmonyPrefix] private static void Before(NetworkManager __instance) => StorageFurniture.Network(__instance);
}
[HarmonyPatch(typeof(Terminal), "TextPostProcess")] internal static class StorageTerminalListing {
    [HarmonyPrefix] private static void Before(Terminal __instance)
    { StorageFurniture.Optional(() => StorageFurniture.Listing(__instance)); }
}
[HarmonyPatch(typeof(Terminal), "RotateShipDecorSelection")] internal static class StorageTerminalRotation {
    [HarmonyPostfix] private static void After(Terminal __instance)
    { StorageFurniture.Optional(() => StorageFurniture.Listing(__instance)); }
}
/// <summary>
/// Registering in Awake gives the item its index before unlockables load.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), "Awake")] internal static class StorageEarlyRegister {
    [HarmonyPostfix] private static void After(StartOfRound __instance) { StorageFurniture.Register(__instance); }
}
[HarmonyPatch(typeof(StartOfRound), "LoadUnlockables")] internal static class StorageSaveRename {
    [HarmonyPrefix] private static void Before() { StorageFurniture.MigrateSave(); }
}
/// <summary>
/// The prefix first refreshes the placement layer. It then returns false, which skips build mode,
/// when a Leon player has the input overlay open.
/// </summary>
[HarmonyPatch(typeof(ShipBuildModeManager),"EnterBuildMode")]
internal static class StorageBuildSelection
{
    [HarmonyPrefix] private static bool Before()
    {
        if(StorageFurniture.Active!=null) StorageFurniture.ConfigurePlacement(StorageFurniture.Active);
        var player=Controller.Player;
        return player==null || !LeonSuit.IsLeon(player) || Controller.Instance?.InputOverlay!=true;
    }

    /// <summary>
    /// Only the first matching Raycast call is redirected. Throwing when there are not exactly two
    /// calls makes Harmony fail the patch instead of swapping the wrong ray.
    /// </summary>
    [HarmonyTranspiler] private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
    {
        var ray=AccessTools.Method(typeof(Physics),"Raycast",new[]{typeof(Vector3),typeof(Vector3),typeof(RaycastHit).MakeByRefType(),typeof(float),typeof(int),typeof(QueryTriggerInteraction)});
        int matches=0;
        foreach(var instruction in source)
        {
            if(instruction.Calls(ray) && ++matches==1)
            {
                // BuildRaycast is static, so a plain call opcode is used.
                instruction.opcode=OpCodes.Call;
                instruction.operand=AccessTools.Method(typeof(StorageFurniture),nameof(StorageFurniture.BuildRaycast));
            }
            yield return instruction;
        }
        if(matches!=2) throw new InvalidOperationException("Native furniture selection ray layout changed");
    }
}

public static class StorageTransactions
{
    /// <summary>
    /// Compares every field except Count, so stacks that differ only in quantity count as
    /// identical.
    /// </summary>
    public static bool Identical(StoredEquipment a,StoredEquipment b)=> a.Kind==b.Kind && a.Weapon==b.Weapon && a.Loaded==b.Loaded &&
        a.PowerLevel==b.PowerLevel && a.CapacityLevel==b.CapacityLevel && a.SpeedLevel==b.SpeedLevel && a.ReloadLevel==b.ReloadLevel &&
        a.Exclusive==b.Exclusive && a.ThermalScope==b.ThermalScope && a.KnifeDurability==b.KnifeDurability;

    /// <summary>
    /// Snapshots the item at index and merges it into an identical record when the sum still fits
    /// in an int. Otherwise it needs a free slot under limit. For example, a record of 30 plus a
    /// seed of 20 becomes 50. The records change only after Remove succeeds.
    /// </summary>
    public static bool Put<T>(Loadout state,int index,IList<T> records,int limit,Func<StoredEquipment,T> wrap,Func<T,StoredEquipment> unwrap=null)
    {
        if(index<0 || index>=state.Items.Count) return false;
        var seed=EquipmentTransfer.Snapshot(state,index);
        if(seed==null) return false;
        StoredEquipment target=null;
        if(unwrap!=null) foreach(var record in records){var candidate=unwrap(record);if(candidate!=null && Identical(candidate,seed) && candidate.Count>0 && (long)candidate.Count+(long)seed.Count<=int.MaxValue){target=candidate;break;}}
        // The limit only blocks adding a new record, never a merge.
        if(target==null && records.Count>=limit) return false;
        var wrapped=target==null?wrap(seed):default(T);
        if(!EquipmentTransfer.Remove(state,index,seed)) return false;
        if(target!=null) target.Count+=seed.Count; else records.Add(wrapped);
        return true;
    }

    /// <summary>
    /// Withdraws one weapon, or up to one stack of an item. If the loadout cannot take a whole
    /// stack, it retries with the free room in unlocked, non-native stacks of that kind. For
    /// example, with 50 stored, a stack limit of 30 and room for 10, it moves 10 and leaves 40.
    /// </summary>
    public static bool Take<T>(Loadout state,IList<T> records,T record,Func<T,StoredEquipment> unwrap)
    {
        if(!records.Contains(record)) return false;
        var bank=unwrap(record);
        if(bank.Count<=0) return false;
        var seed=new StoredEquipment{Kind=bank.Kind,Count=Math.Min(bank.Count,bank.Weapon>=0?1:new CaseItem(bank.Kind,1).StackLimit),Weapon=bank.Weapon,Loaded=bank.Loaded,
            PowerLevel=bank.PowerLevel,CapacityLevel=bank.CapacityLevel,SpeedLevel=bank.SpeedLevel,ReloadLevel=bank.ReloadLevel,Exclusive=bank.Exclusive,
            ThermalScope=bank.ThermalScope,KnifeDurability=bank.KnifeDurability};
        if(!EquipmentTransfer.Receive(state,seed))
        {
            if(bank.Weapon>=0) return false;
            int room=state.Items.Where(i=>!i.IsNative && !i.Locked && i.Kind==bank.Kind).Sum(i=>Math.Max(0,i.StackLimit-i.Count));
            seed.Count=Math.Min(seed.Count,room);
            if(seed.Count<=0 || !EquipmentTransfer.Receive(state,seed)) return false;
        }
        bank.Count-=seed.Count;
        // An emptied record is dropped from the list.
        if(bank.Count==0) records.Remove(record);
        return true;
    }

    /// <summary>
    /// Folds each later identical record into the earliest one. The inner index does not advance
    /// after a removal, because the next record shifts into that slot. Returns whether anything
    /// merged.
    /// </summary>
    public static bool Compact<T>(IList<T> records,Func<T,StoredEquipment> unwrap)
    {
        bool changed=false;
        for(int first=0; first<records.Count; first++)
        {
            var a=unwrap(records[first]); if(a==null || a.Count<=0) continue;
            for(int n=first+1; n<records.Count;)
            {
                var b=unwrap(records[n]);
                if(b!=null && b.Count>0 && Identical(a,b) && (long)a.Count+(long)b.Count<=int.MaxValue) { a.Count+=b.Count; records.RemoveAt(n); changed=true; }
                else n++;
            }
        }
        return changed;
    }
}
}
