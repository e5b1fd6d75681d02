namespace RE4Company;

using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

// The masked monster's native grab owns the body. Leon breaks free after four kick presses.
public static class MaskedBreakFree
{
    sealed class Hold
    {
        public MaskedPlayerEnemy Enemy;
        public PlayerControllerB Player;
        public float Started;
        public int Presses;
        /// <summary>
        /// -10 keeps the first press clear of the 0.08 s throttle. A negative Released means the
        /// grab has not been broken.
        /// </summary>
        public float Last = -10f;
        public float Released = -1f;
    }

    static readonly Dictionary<ulong,Hold> holds = new();
    static readonly Dictionary<ulong,(string id,float until)> pendingRelease = new();
    static readonly FieldInfo killAnimation = AccessTools.Field(typeof(MaskedPlayerEnemy),"inKillAnimation");
    /// <summary>
    /// Reads a private field by reflection; a null or non-bool value counts as not grabbing.
    /// </summary>
    static bool Grabbing(MaskedPlayerEnemy enemy) => killAnimation.GetValue(enemy) is bool value && value;
    public static float Age(ulong client)
    {
        // Returns -1 without a live hold. Otherwise gives seconds since release while escaping,
        // else since the grab began.
        if(!holds.TryGetValue(client,out Hold hold) || hold.Player == null || hold.Player.isPlayerDead) return -1;
        return Time.time-(hold.Released>=0?hold.Released:hold.Started);
    }
    public static bool Escaping(ulong client)=>holds.TryGetValue(client,out Hold hold)&&hold.Released>=0;

    public static void Tick()
    {
        if(!Session.Connected || RoundManager.Instance == null) { Clear(); return; }
        foreach(MaskedPlayerEnemy enemy in RoundManager.Instance.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Where(e=>e != null && !e.isEnemyDead && Grabbing(e) && e.inSpecialAnimationWithPlayer != null))
        {
            PlayerControllerB player = enemy.inSpecialAnimationWithPlayer; if(player.isPlayerDead || !LeonSuit.IsLeon(player)) continue;
            // A different grabbing enemy replaces the hold, resetting presses to zero.
            if(!holds.TryGetValue(player.actualClientId,out Hold active) || active.Enemy != enemy) holds[player.actualClientId]=new Hold{Enemy=enemy,Player=player,Started=Time.time};
        }
        foreach(var kv in holds.ToArray())
        {
            Hold hold = kv.Value;
            // && binds tighter than ||. Released holds stay 0.85 s, matching EscapeDuration, so
            // the kick can play; unreleased ones drop once the native grab ends.
            if(hold.Player == null || hold.Player.isPlayerDead || hold.Enemy == null || hold.Released>=0&&Time.time-hold.Released>MercRestraints.EscapeDuration || hold.Released<0&&(!Grabbing(hold.Enemy)||hold.Enemy.inSpecialAnimationWithPlayer!=hold.Player)) holds.Remove(kv.Key);
        }
        // Each retry ends at its one-second deadline or on success.
        foreach(var pending in pendingRelease.ToArray()) if(Time.time>pending.Value.until || TryRelease(pending.Key,pending.Value.id)) pendingRelease.Remove(pending.Key);
        // The client only requests; the host counts and throttles the presses.
        PlayerControllerB local = Controller.Player; if(local != null && holds.TryGetValue(local.actualClientId,out Hold mine) && mine.Released < 0 && ModBindings.Pressed("Kick")) Session.Request("maskedescape",0,default,mine.Enemy.NetworkObjectId.ToString());
    }

    public static void Press(ulong client,string id)
    {
        // Host only. Presses under 0.08 s apart are ignored, so presses at 1.00 s and 1.05 s count
        // once.
        if(!Session.Host || !ulong.TryParse(id,out ulong enemyId) || !holds.TryGetValue(client,out Hold hold) || hold.Released>=0 || hold.Enemy == null || hold.Enemy.NetworkObjectId != enemyId || hold.Enemy.inSpecialAnimationWithPlayer != hold.Player || !Grabbing(hold.Enemy) || hold.Player.isPlayerDead || !LeonSuit.IsLeon(hold.Player) || Time.time-hold.Last<.08f) return;
        hold.Last = Time.time; if(++hold.Presses >= 4) Session.Instance.Broadcast(new Packet{Op="maskedrelease",Client=client,Text=id});
    }
    public static void Release(ulong client,string id)
    {
        if(!ulong.TryParse(id,out _) || TryRelease(client,id)) return;
        // Input can arrive before the client recognizes its newly spawned opponent. A bounded retry
        // releases that exact hold rather than accepting the client's word without native opposition.
        pendingRelease[client]=(id,Time.time+1);
    }

    static bool TryRelease(ulong client,string id)
    {
        if(!ulong.TryParse(id,out ulong enemyId) || RoundManager.Instance == null) return false;
        if(!holds.TryGetValue(client,out Hold hold))
        {
            // If the authoritative RPC is delayed, the native server hold is stronger evidence
            // than the client packet. Create the transient hold immediately before finishing it.
            MaskedPlayerEnemy enemy = RoundManager.Instance.SpawnedEnemies.OfType<MaskedPlayerEnemy>().FirstOrDefault(e=>e != null && e.NetworkObjectId == enemyId && Grabbing(e) && e.inSpecialAnimationWithPlayer != null && e.inSpecialAnimationWithPlayer.actualClientId == client);
            if(enemy == null || enemy.inSpecialAnimationWithPlayer.isPlayerDead || !LeonSuit.IsLeon(enemy.inSpecialAnimationWithPlayer)) return false;
            holds[client]=hold=new Hold{Enemy=enemy,Player=enemy.inSpecialAnimationWithPlayer,Started=Time.time};
        }
        if(hold.Enemy == null || hold.Enemy.NetworkObjectId != enemyId || hold.Enemy.inSpecialAnimationWithPlayer != hold.Player || hold.Player.isPlayerDead) return false;
        // If the client earns all four timer presses, the queued RPC may arrive after the host
        // interrupt. The client's live input is authoritative; host-only abandonment is not.
        if(hold.Released>=0) return true;
        if(!Grabbing(hold.Enemy)) return false;
        hold.Released=Time.time;
        // Use the same native kill joint and reposition the body before raising the AI state.
        // An interrupted masked grab must not be repeatable or snap the victim to its mouth node.
        hold.Enemy.FinishKillAnimation(false);
        // Raises the stun to at least 1 without shortening a longer stun.
        hold.Enemy.stunNormalizedTimer=Mathf.Max(hold.Enemy.stunNormalizedTimer,1);
        return true;
    }

    /// <summary>
    /// Drops both the live hold and any queued retry for a disconnected peer.
    /// </summary>
    internal static void ForgetPeer(ulong client) { holds.Remove(client); pendingRelease.Remove(client); }
    public static void Clear() { holds.Clear(); pendingRelease.Clear(); }
}

// One protocol for every enemy grabbing Leon. The native owner remains authoritative and ordinary
// allies do not inherit a local visual or damage path.
public static class MercRestraints
{
    /// <summary>
    /// Must match the 0.85 s that Tick keeps a released hold.
    /// </summary>
    public const float EscapeDuration=0.85f;
    public static ActorPose Pose(ulong client,ActorPose original)
    {
        float age = Held(client); if(age<0) return original;
        // Started is back-dated by the hold age so the pose resumes mid-animation. A plain hold
        // has no action and zero duration.
        bool escaping=Escaping(client); return new ActorPose{Armed=false,Aiming=false,Weapon=original.Weapon,Loaded=original.Loaded,Direction=original.Direction,Action=escaping?"kick":"",Started=Time.time-age,Duration=escaping?EscapeDuration:0};
    }
    public static float Held(ulong client)
    {
        // A native masked hold takes priority over CombatImpact.
        float native=MaskedBreakFree.Age(client); if(native>=0) return native;
        return CombatImpact.Held(client);
    }
    public static bool CanEscape(ulong client)
    {
        if(MaskedBreakFree.Age(client)>=0) return !MaskedBreakFree.Escaping(client);
        // A null delegate counts as unable to escape.
        return CombatImpact.CanBreakFree?.Invoke(client)==true;
    }
    public static bool Escaping(ulong client)=>MaskedBreakFree.Escaping(client)||CombatImpact.Escaping?.Invoke(client)==true;
}
