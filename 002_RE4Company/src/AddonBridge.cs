/*
 * Connects the game's inventory, session and networking to the ResidentEvil.API add-on layer.
 * Initialize builds the built-in item catalog and installs a backend. Tick, called repeatedly,
 * turns connection changes, updates and character-mode changes into API events. On the host,
 * Process handles "addon" packets from peers: relayed commands, custom item use and trades. Each
 * is gated on matching add-on catalogs across peers, tracked from Hello manifests, and on an
 * active, living Resident Evil character. The Backend lets add-ons read player snapshots and, on
 * the host only, change loadouts within limits that keep the serialized state packet at most 60000
 * characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GameNetcodeStuff;
using ResidentEvil.API;
using UnityEngine;

namespace RE4Company;
internal static class AddonBridge
{
    /// <summary>
    /// Flag stored by AcceptCompatibility; Backend.Compatible uses it on clients, while hosts use
    /// AllReady.
    /// </summary>
    private static bool clientCompatible;
    /// <summary>
    /// Connection state seen on the last Tick, so only transitions publish ConnectionStarted or
    /// ConnectionStopped.
    /// </summary>
    private static bool connected;
    /// <summary>
    /// Host flag captured when the connection started and reported again in ConnectionStopped, so
    /// both events carry the same role.
    /// </summary>
    private static bool lastHost;
    /// <summary>
    /// Thread recorded by Initialize; ThreadCheck rejects calls from any other thread.
    /// </summary>
    private static int mainThread;
    /// <summary>
    /// Unscaled time before which Tick skips the per-player mode scan; zero lets the next scan run
    /// at once.
    /// </summary>
    private static float nextStatus;

    internal static void Initialize()
    {
        mainThread=Thread.CurrentThread.ManagedThreadId;
        GameApi.Diagnostic=m=>Plugin.Log("Add-on API: "+m);
        // Clearing first lets Initialize run again without the duplicate-ID check tripping on the
        // previous run's entries.
        builtins.Clear(); ids.Clear(); kinds.Clear();
        var catalog=UiDataJson.Read<ItemModelCatalog>(File.ReadAllText(Path.Combine(Plugin.AssetPath,"items.json")),"API builtins");
        foreach(ItemModel i in catalog.items)
        {
            // Lowercases the kind, turns every character other than a-z and 0-9 into '_', then
            // splits and rejoins so repeated, leading and trailing underscores disappear. For
            // example "Mixed Herb (G+R)" becomes "mixed_herb__g_r_" and then "re4:mixed_herb_g_r".
            string id="re4:"+string.Join("_",i.kind.ToLowerInvariant().Select(c=>(c>='a'&&c<='z')||(c>='0'&&c<='9')?c:'_').Aggregate("",(s,c)=>s+c).Split(new []{'_'},StringSplitOptions.RemoveEmptyEntries));
            // Kinds differing only in case or punctuation normalize to one ID and would overwrite
            // each other in both maps, so loading stops instead.
            if(kinds.ContainsKey(id))throw new InvalidDataException("Duplicate builtin API ID: "+id);
            kinds[id]=i.kind; ids[i.kind]=id;
            // Size and stack limit come from a one-count CaseItem, so built-in definitions report
            // the footprint the case uses.
            CaseItem c=new(i.kind,1); (int width,int height)=c.Size;
            builtins[id]=new(id,ItemNames.Display(i.kind),width,height,c.StackLimit,"",null,null,0,null,null);
        }
        // Rebuild runs once now and again whenever GameApi reports a content change.
        GameApi.Backend=new Backend(); GameApi.ContentChanged=AddonContent.Rebuild; AddonContent.Rebuild();
    }
    /// <summary>
    /// ConnectionStopped is published only if a connection had been reported; all peer readiness
    /// and mode records are then forgotten.
    /// </summary>
    internal static void ClearConnection() { if(connected)GameApi.Publish(new(ApiEventKind.ConnectionStopped,lastHost)); connected=false; peers.Clear(); modes.Clear(); clientCompatible=false; nextStatus=0; }
    /// <summary>
    /// Clearing happens before the backend is detached.
    /// </summary>
    internal static void Shutdown() { ClearConnection(); GameApi.Backend=null; GameApi.ContentChanged=null; }

    /// <summary>
    /// Kinds without a built-in ID, such as custom item IDs, pass through unchanged.
    /// </summary>
    internal static string Id(string kind) => ids.TryGetValue(kind,out string? id)?id:kind;
    /// <summary>
    /// Reverse of Id: a built-in API ID maps to its kind, a registered custom item ID is its own
    /// kind, anything else gives null.
    /// </summary>
    internal static string? Kind(string id) => kinds.TryGetValue(id,out string? kind)?kind:GameApi.TryGetCustomItem(id,out _)?id:null;
    private static void ThreadCheck()
    {
        if(Thread.CurrentThread.ManagedThreadId!=mainThread)throw new InvalidOperationException("Resident Evil API requires the Unity main thread");
    }

    internal static void Tick()
    {
        bool now=Session.Connected;
        if(now!=connected)
        {
            connected=now;
            if(now){ lastHost=Session.Host; GameApi.Publish(new(ApiEventKind.ConnectionStarted,lastHost)); }
            else { GameApi.Publish(new(ApiEventKind.ConnectionStopped,lastHost)); peers.Clear(); modes.Clear(); clientCompatible=false; }
        }
        // With no listeners the mode map is not updated, so a change made meanwhile is published
        // on the first scan after listeners appear.
        if(!now||!GameApi.HasEventListeners)return;
        GameApi.Publish(new(ApiEventKind.Update,Session.Host,Time.deltaTime));
        // At most four scans per second of unscaled time, so a changed timeScale does not alter
        // the rate.
        if(Time.unscaledTime<nextStatus)return; nextStatus=Time.unscaledTime+.25f;
        foreach(PlayerControllerB p in StartOfRound.Instance?.allPlayerScripts??[]) if(p!=null&&p.isPlayerControlled)
        {
            bool leon=LeonSuit.IsLeon(p);
            // A player seen for the first time has no entry and always yields one ModeChanged;
            // later events fire only when IsLeon flips.
            if(!modes.TryGetValue(p.actualClientId,out bool old)||old!=leon){modes[p.actualClientId]=leon;GameApi.Publish(new(ApiEventKind.ModeChanged,Session.Host,0,Snapshot(p.actualClientId)));}
        }
    }
    /// <summary>
    /// Without the entry, PeerReady is false for this client again until a new Hello, whenever
    /// add-ons are loaded.
    /// </summary>
    internal static void ForgetPeer(ulong client){peers.Remove(client);modes.Remove(client);}
    internal static void Updated(ulong client)=>GameApi.Publish(new(ApiEventKind.PlayerUpdated,Session.Host,0,Snapshot(client)));
    internal static bool PeerReady(ulong client)=>!GameApi.HasAddons||(peers.TryGetValue(client,out bool ready)&&ready);
    /// <summary>
    /// One mismatched peer in ApiPeers blocks host-side add-on operations for everyone.
    /// </summary>
    internal static bool AllReady=>!GameApi.HasAddons||Session.Instance.ApiPeers.All(PeerReady);
    internal static void Hello(ulong client,string manifest)
    {
        // A peer matches when its manifest equals the local one, or when it sent none and no
        // add-ons are loaded here.
        bool ready=(string.IsNullOrEmpty(manifest)&&!GameApi.HasAddons)||manifest==GameApi.Manifest;
        bool changed=!peers.TryGetValue(client,out bool old)||old!=ready;
        peers[client]=ready;
        // The peer is always told the outcome: Index 1 for ready, 0 otherwise.
        Session.Instance.Deliver(client,new(){ Op="addoncompat",Index=ready?1:0});
        // Logged only on a change to not ready, so repeated Hello packets from one mismatched
        // client are logged once.
        if(changed&&!ready)Plugin.Log("Add-on catalog mismatch for client "+client+"; custom content operations disabled until matching modules are loaded.");
    }
    internal static void AcceptCompatibility(bool ready) => clientCompatible=ready;

    /// <summary>
    /// Host-side handler for peer packets. Returns false only when Op lacks the "addon" prefix;
    /// every addon packet is consumed, even ignored or rejected ones.
    /// </summary>
    internal static bool Process(ulong client,PlayerControllerB player,Loadout state,Packet packet)
    {
        if(!packet.Op.StartsWith("addon",StringComparison.Ordinal))return false;
        // Gate for every add-on operation: host role, matching catalogs for this peer and all
        // peers, and a living player in Leon mode.
        if(!Session.Host||!PeerReady(client)||!AllReady||!LeonSuit.IsLeon(player)||player.isPlayerDead)
        {
            // A rejected command still gets an addonreply with Success false and the same Request,
            // so the sender's request is answered; unreadable text is ignored and only the plain
            // reply below goes out.
            if(packet.Op=="addoncommand")
            {
                try
                {
                    CommandWire? rejected=UiDataJson.Read<CommandWire>(packet.Text,"add-on command");
                    if(rejected.Module is not null&&rejected.Command is not null&&
                       rejected.Request is not null&&rejected.Request.Length==32)
                        Session.Instance.Deliver(client,new(){Op="addonreply",Text=UiDataJson.Write(new CommandWire{
                            Module=rejected.Module,Command=rejected.Command,Request=rejected.Request,
                            Payload="Matching add-ons and an active Resident Evil character are required",Success=false})});
                }
                catch {}
            }
            Session.Instance.Reply(client,"Matching add-ons and an active Resident Evil character are required");
            return true;
        }
        if(packet.Op=="addoncommand")
        {
            CommandWire command;
            try{command=UiDataJson.Read<CommandWire>(packet.Text,"add-on command");}
            catch{return true;}
            if(command.Module is null||command.Command is null||command.Payload is null||command.Request is null)return true;
            // Module and command are capped at 96 characters, payload at 2048, and the request ID
            // must be exactly 32; failing packets are dropped without reply.
            if(command.Module.Length>96||command.Command.Length>96||
               command.Payload.Length>2048||command.Request.Length!=32)return true;
            // Snapshot is null when the player or its loadout cannot be found, which also drops
            // the command.
            var snapshot=Snapshot(client);
            if(snapshot is null)return true;
            Result result=GameApi.RunCommand(command.Module,command.Command,new(snapshot,command.Payload,command.Request));
            // The reply echoes module, command and request ID so the sender can match it; the
            // message is cut to 2048 characters.
            Session.Instance.Deliver(client,new(){Op="addonreply",Text=UiDataJson.Write(new CommandWire{
                Module=command.Module,Command=command.Command,Request=command.Request,
                Payload=result.Message.Length>2048?result.Message.Substring(0,2048):result.Message,
                Success=result.Success})});
            return true;
        }
        if(packet.Op=="addonuse")
        {
            // packet.Text names the case slot; native, locked or empty items cannot be used here.
            CaseItem? item=state.Items.FirstOrDefault(i=>i.CaseId==packet.Text&&!i.IsNative&&!i.Locked&&i.Count>0);
            if(item is null||!GameApi.TryGetCustomItem(item.Kind,out ItemDefinition? definition)||definition.Use is null)return true;
            var snapshot=Snapshot(client);
            if(snapshot is null)return true;
            ItemUseResult result;
            // An exception from the callback is reported against the item ID and answered with a
            // failure message and sound index 0.
            try{result=definition.Use(new(snapshot,Describe(item)));}
            catch(Exception e)
            {
                GameApi.Report(definition.Id,e);
                Session.Instance.Reply(client,"Add-on item could not be used");
                Session.Instance.Deliver(client,new(){Op="uisound",Index=0});
                return true;
            }
            string message=result.Message??"";
            if(message.Length>2048)message=message.Substring(0,2048);
            // Results apply only when successful and in range: Consume from 0 to the stack count
            // and RestoreHealth not negative; otherwise nothing changes and the failure sound
            // plays.
            if(!result.Success||result.Consume<0||result.Consume>item.Count||result.RestoreHealth<0)
            {
                Session.Instance.Reply(client,message);
                Session.Instance.Deliver(client,new(){Op="uisound",Index=0});
                return true;
            }
            if(result.Consume>0)
            {
                item.Count-=result.Consume;
                if(item.Count==0)state.Items.Remove(item);
            }
            // Capped by missing health: MaximumHealth 100, health 80 and RestoreHealth 50 give
            // healed 20; at or above maximum it is 0.
            int healed=Math.Min(result.RestoreHealth,Math.Max(0,state.MaximumHealth-player.health));
            // For client 0 health is not written here; the healed amount only reaches Reply.
            if(healed>0&&client!=0)player.health=Mathf.Min(state.MaximumHealth,player.health+healed);
            Session.Instance.Reply(client,message,healed);
            Session.Instance.Deliver(client,new(){Op="uisound",Index=1});
            return true;
        }
        // Needs a buy or sell op, MerchantWorld allowing trade, and packet.Text naming a
        // registered custom item; otherwise the packet falls through and is ignored.
        if(packet.Op is "addonbuy" or "addonsell"&&MerchantWorld.CanTrade(player)&&
           GameApi.TryGetCustomItem(packet.Text,out ItemDefinition? addon))
        {
            ItemDefinition item=addon;
            bool transaction=false;
            // Only custom items that are not weapons and have a purchase price can be bought.
            if(packet.Op=="addonbuy"&&!GameApi.TryGetWeapon(item.Id,out _)&&
               item.PurchasePrice is int price)
            {
                // Items are cloned and pesetas saved so the purchase can be undone.
                var snapshotItems=state.Items.Select(i=>i.Clone()).ToList();
                int oldPesetas=state.Pesetas;
                transaction=state.Purchase(item.Id,price);
                // A state packet over 60000 characters rolls back items and pesetas, and the buy
                // counts as failed.
                if(transaction&&UiDataJson.Write(new Packet{Op="state",State=state}).Length>60000)
                {
                    state.Items=snapshotItems;
                    state.Pesetas=oldPesetas;
                    transaction=false;
                }
            }
            else if(packet.Op=="addonsell"&&item.SellPrice>0)
            {
                int salePrice=ContentRules.SalePrice(item.SellPrice,state.SaleUpgrades,GameplaySettings.Current.NonRE4Content);
                // Pesetas are credited only if the currency limit allows it and one item was
                // actually removed.
                if(ContentRules.CanCredit(state.Pesetas,salePrice)&&state.Consume(item.Id,1))
                {state.Pesetas+=salePrice;transaction=true;}
            }
            // Selling an item that is also an add-on weapon resets the WeaponSpec slot with that
            // name: ammo and all levels go to 0 and the exclusive flag is cleared.
            if(transaction&&packet.Op=="addonsell"&&GameApi.TryGetWeapon(packet.Text,out _))
            {
                int original=Array.FindIndex(WeaponSpec.All,w=>w.Name==packet.Text);
                if(original>=0){state.Loaded[original]=state.PowerLevel[original]=
                    state.CapacityLevel[original]=state.SpeedLevel[original]=state.ReloadLevel[original]=0;
                    state.Exclusive[original]=false;}
            }
            Session.Instance.Reply(client,transaction?"Thank you!":"Insufficient pesetas, case space or items");
            Session.Instance.Deliver(client,new(){Op="uisound",Index=transaction?1:0});
            return true;
        }
        // Unknown addon ops and refused trades are still consumed.
        return true;
    }


    /// <summary>
    /// Turns addonreply text into a Result for DispatchReply; a null payload becomes an empty
    /// message and replies lacking module, command or request are dropped.
    /// </summary>
    internal static void AcceptReply(string text)
    {
        CommandWire? reply=UiDataJson.Read<CommandWire>(text,"add-on reply");
        if(reply.Module is null||reply.Command is null||reply.Request is null)return;
        GameApi.DispatchReply(new(reply.Module,reply.Command,reply.Request,reply.Success?Result.Ok(reply.Payload??""):Result.Fail(reply.Payload??"")));
    }

    internal static bool Damage(ulong client,EnemyAI enemy,int power,Vector3 direction,Vector3 point,string kind)
    {
        // Returns false when combat adapters, host role or a spawned enemy are missing; otherwise
        // TryDamage's answer.
        if(!GameApi.HasCombatAdapters||!Session.Host||!enemy.IsSpawned)return false;
        WeaponShot? shot=WeaponShots.Current;
        // Without a current WeaponShot, the weapon ID is empty and level, exclusive flag and shot
        // ID default to 0 or false.
        return GameApi.TryDamage(new(client,enemy.NetworkObjectId,enemy,shot is null?"":Id(WeaponSpec.All[shot.Weapon].Name),
            kind,power,shot?.PowerLevel??0,shot?.Exclusive??false,shot?.Id??0,new(direction.x,direction.y,direction.z),new(point.x,point.y,point.z)));
    }

    /// <summary>
    /// Custom items with an icon get an "addon:" key resolved by IconPath; weapons use their
    /// template's icon; anything else gives null.
    /// </summary>
    internal static string? Icon(string id)
        =>GameApi.TryGetCustomItem(id,out ItemDefinition? item)&&item.IconPath is not null?"addon:"+id:
          GameApi.TryGetWeapon(id,out WeaponDefinition? weapon)?WeaponSpec.All[(int)weapon.Template].Icon:null;
    /// <summary>
    /// Substring(6) strips the six-character "addon:" prefix.
    /// </summary>
    internal static string? IconPath(string key)=>key.StartsWith("addon:",StringComparison.Ordinal)&&
        GameApi.TryGetCustomItem(key.Substring(6),out ItemDefinition? item)?item.IconPath:null;
    /// <summary>
    /// Tries the custom item's world model, then the weapon's held model or its template pickup,
    /// then a 0.18 cube; callback exceptions are reported and the next fallback used.
    /// </summary>
    internal static GameObject Pickup(string kind)
    {
        GameObject? model=null;
        if(GameApi.TryGetCustomItem(kind,out ItemDefinition? item)&&item.CreateWorldModel is not null)
            try{model=AddonContent.Model(item.CreateWorldModel,kind);}
            catch(Exception e){GameApi.Report(kind,e);}
        if(model==null&&GameApi.TryGetWeapon(kind,out WeaponDefinition? weapon))
        {
            try{
                model=weapon.CreateHeldModel is null
                    ?Assets.Pickup(WeaponSpec.All[(int)weapon.Template].Name)
                    :AddonContent.Model(weapon.CreateHeldModel,kind);
            }
            catch(Exception e){GameApi.Report(kind,e);}
        }
        if(model==null)
        {
            model=GameObject.CreatePrimitive(PrimitiveType.Cube);
            model.transform.localScale=Vector3.one*.18f;
        }
        // A trigger BoxCollider is added only when the hierarchy has no collider, inactive ones
        // included.
        if(model.GetComponentInChildren<Collider>(true)==null)
        {
            var renderers=model.GetComponentsInChildren<Renderer>();
            var box=model.AddComponent<BoxCollider>();box.isTrigger=true;
            // Default 0.18 box matches the fallback cube and is kept when there are no active
            // renderers.
            var bounds=new Bounds(Vector3.zero,Vector3.one*.18f);
            if(renderers.Length>0)
            {
                // Renderer bounds are world-space; the union's center is converted to local space
                // and its size divided by lossy scale, so width 0.2 under scale 0.5 gives 0.4.
                // Max(.001f) avoids dividing by zero.
                bounds=renderers[0].bounds;
                foreach(Renderer renderer in renderers.Skip(1))bounds.Encapsulate(renderer.bounds);
                box.center=model.transform.InverseTransformPoint(bounds.center);
                box.size=new(bounds.size.x/Mathf.Max(.001f,model.transform.lossyScale.x),
                    bounds.size.y/Mathf.Max(.001f,model.transform.lossyScale.y),
                    bounds.size.z/Mathf.Max(.001f,model.transform.lossyScale.z));
            }
            else box.size=bounds.size;
        }
        return model;
    }

    /// <summary>
    /// Null when no controlled player has this client ID or no loadout is known: the host reads any
    /// loadout from Session, a client only its local one.
    /// </summary>
    private static ResidentEvil.API.PlayerSnapshot? Snapshot(ulong client)
    {
        ThreadCheck();
        var p=StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(p=>p!=null&&p.actualClientId==client&&p.isPlayerControlled);
        if(p==null)return null;
        Loadout? s=Session.Host?(Session.Instance.Players.TryGetValue(client,out Loadout? l)?l:null):
            (ReferenceEquals(Controller.Player,p)?Controller.Instance.State:null);
        if(s==null)return null;
        PlayableCharacter? character=PlayableCharacters.For(p);
        string characterId=character is null?"lc:employee":AddonContent.CharacterId(character);
        // A weapon ID is reported only for a valid index while the player is shown armed.
        string weapon=s.Weapon>=0&&s.Weapon<WeaponSpec.All.Length&&Presentation.Get(client).Armed
            ?Id(WeaponSpec.All[s.Weapon].Name):"";
        return new(client,LeonSuit.IsLeon(p),p.isPlayerDead,characterId,p.health,s.MaximumHealth,s.Pesetas,
            s.CaseWidth,s.CaseHeight,weapon,s.Items.Select(Describe),p);
    }
    /// <summary>
    /// Native items use "lc:" plus their native ID; others their API ID.
    /// </summary>
    private static ItemSnapshot Describe(CaseItem item)=>new(item.CaseId,item.IsNative?"lc:"+item.NativeId:Id(item.Kind),
        ItemNames.Display(item.Kind),item.Count,item.X,item.Y,item.Size.Item1,item.Size.Item2,item.IsNative);

    /// <summary>
    /// Reads work wherever a snapshot is available; every loadout write passes CanWrite and so
    /// happens only on the host.
    /// </summary>
    private sealed class Backend:IGameBackend
    {
        public bool Connected=>Session.Connected;
        public bool Compatible=>Session.Host?AllReady:clientCompatible;
        public bool IsHost=>Session.Host;
        public ulong? LocalClient=>Controller.Player?.actualClientId;
        /// <summary>
        /// Builds a new array on each access.
        /// </summary>
        public IReadOnlyList<ItemDefinition> Builtins=>builtins.Values.ToArray();
        public PlayerSnapshot? Player(ulong client)=>Snapshot(client);

        /// <summary>
        /// Checks run in order, so the first failure names the reason; on success state holds the
        /// host's loadout for the client.
        /// </summary>
        private static Result CanWrite(ulong client,out Loadout? state)
        {
            ThreadCheck();
            state=null;
            if(!Session.Host||!Session.Connected)return Result.Fail("Host authority required");
            if(!AllReady)return Result.Fail("Add-on catalogs do not match");
            if(!Session.Instance.Players.TryGetValue(client,out state))return Result.Fail("Player is not initialized");
            PlayerSnapshot? player=Snapshot(client);
            if(player is null||!player.IsResidentEvilMode||player.IsDead)return Result.Fail("Player is not an active Resident Evil character");
            return Result.Ok();
        }
        public Result Give(ulong client,string id,int count)
        {
            Result ready=CanWrite(client,out Loadout? state);
            if(!ready.Success)return ready;
            string? kind=Kind(id);
            if(kind is null||count<1||count>9999)return Result.Fail("Unknown item or invalid count");
            // "Pesetas" raises the balance within the CanCredit limit instead of taking case
            // space.
            if(kind=="Pesetas")
            {
                if(!ContentRules.CanCredit(state!.Pesetas,count))return Result.Fail("Currency limit reached");
                state.Pesetas+=count;Session.Instance.Reply(client);return Result.Ok();
            }
            int weaponIndex=Array.FindIndex(WeaponSpec.All,w=>w.Name==kind);
            // Weapons are given one at a time and only if not already owned.
            if(weaponIndex>=0&&(count!=1||state!.Owns(weaponIndex)))return Result.Fail("Only one of each weapon can be owned");
            var snapshot=state!.Items.Select(i=>i.Clone()).ToList();
            if(!state.Add(kind,count))return Result.Fail("Attache case is full");
            // Case contents are restored if the state packet would exceed 60000 characters.
            if(UiDataJson.Write(new Packet{Op="state",State=state}).Length>60000)
            {state.Items=snapshot;return Result.Fail("Inventory exceeds network budget");}
            // A new weapon arrives fully loaded.
            if(weaponIndex>=0)state.Loaded[weaponIndex]=state.Capacity(weaponIndex);
            Session.Instance.Reply(client);return Result.Ok();
        }
        public Result Consume(ulong client,string id,int count)
        {
            Result ready=CanWrite(client,out Loadout? state);
            if(!ready.Success)return ready;
            string? kind=Kind(id);
            if(kind is null||count<1||count>9999||Array.Exists(WeaponSpec.All,w=>w.Name==kind))
                return Result.Fail("Unknown item, weapon removal or invalid count");
            if(kind=="Pesetas")
            {
                if(state!.Pesetas<count)return Result.Fail("Not enough pesetas");
                state.Pesetas-=count;
            }
            else if(!state!.Consume(kind,count))return Result.Fail("Not enough items");
            Session.Instance.Reply(client);return Result.Ok();
        }
        public Result Spawn(string id,int count,Position point)
        {
            ThreadCheck();
            // Any failed condition, including a non-finite position, leaves kind null, so all
            // share one error.
            string? kind=Session.Host&&Session.Connected&&AllReady&&point.IsFinite?Kind(id):null;
            if(kind is null||count<1||count>9999)return Result.Fail("Host authority, matching catalogs and a valid item/position are required");
            return Director.Instance.AddExactLoot(kind,count,new(point.X,point.Y,point.Z))?Result.Ok():Result.Fail("Pickup cannot be placed here");
        }
        public string? GetData(ulong client,string module)
        {
            // The Snapshot check ensures a loadout exists: on the host in
            // Session.Instance.Players, on a client only for the local player.
            if(Snapshot(client)is null)return null;Loadout? state=RE4Company.Session.Host?Session.Instance.Players[client]:Controller.Instance.State;
            return state.AddonData.TryGetValue(module,out string? value)?value:null;
        }
        public Result SetData(ulong client,string module,string value)
        {
            Result ready=CanWrite(client,out Loadout? state);if(!ready.Success)return ready;
            if(value is null||value.Length>2048)return Result.Fail("Module player data maximum is 2048 characters");
            // At most 16 module keys per player; an existing key can still be replaced at the
            // limit.
            if(!state!.AddonData.ContainsKey(module)&&state.AddonData.Count>=16)return Result.Fail("Player module data limit reached");
            string? old=state.AddonData.TryGetValue(module,out string? previous)?previous:null;
            state.AddonData[module]=value;
            // Total data above 8192 characters or a state packet above 60000 restores the previous
            // value, or removes a new key.
            if(state.AddonData.Values.Sum(v=>v.Length)>8192||
               UiDataJson.Write(new Packet{Op="state",State=state}).Length>60000)
            {
                if(old is null)state.AddonData.Remove(module);else state.AddonData[module]=old;
                return Result.Fail("Player module data exceeds network budget");
            }
            Session.Instance.Reply(client);return Result.Ok();
        }

        /// <summary>
        /// Sends the command to the host as an addoncommand packet; Ok means only that it was sent,
        /// and the outcome arrives in an addonreply echoing the request ID, which the host requires
        /// to be 32 characters.
        /// </summary>
        public Result Request(string module,string command,string payload,string request)
        {
            ThreadCheck();
            if(!Session.Connected||!Compatible)return Result.Fail("Connected matching add-ons are required");
            const string packetKind="addoncommand";const int option=0;Vector3 none=default;
            string text=UiDataJson.Write(new CommandWire{Module=module,Command=command,Payload=payload,Request=request});
            Session.Request(packetKind,option,none,text);return Result.Ok();
        }
    }


    /// <summary>
    /// Wire format for add-on commands and replies; Success is set only in replies.
    /// </summary>
    [Serializable]
    internal sealed class CommandWire
    {
        public bool Success;
        public string Module="";
        public string Command="";
        public string Payload="";
        public string Request="";
    }

    /// <summary>
    /// API ID to built-in kind; ids is the reverse map.
    /// </summary>
    private static readonly Dictionary<string,string> kinds=new(StringComparer.Ordinal);
    private static readonly Dictionary<string,string> ids=new(StringComparer.Ordinal);
    /// <summary>
    /// Per client: peers holds readiness from Hello, modes the last IsLeon value published by Tick.
    /// </summary>
    private static readonly Dictionary<ulong,bool> peers=new(), modes=new();
    private static readonly Dictionary<string,ItemDefinition> builtins=new(StringComparer.Ordinal);
}
