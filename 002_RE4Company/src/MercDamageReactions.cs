/*
 * Plays a directional hurt animation for Leon players. The local player turns a hit force into a
 * side index and sends a request. The host checks that index again, rate-limits each client and
 * broadcasts the animation with its length in milliseconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;

namespace RE4Company;

internal static class MercDamageReactions
{
    static readonly string[] roles={"hurt_front","hurt_back","hurt_left","hurt_right"};
    static readonly Dictionary<ulong,float> next=new();
    public static bool IsReaction(string action)=>Array.IndexOf(roles,action)>=0;

    /// <summary>
    /// The player must be free of ladders, enemy animations, interactions, restraints, lever poses
    /// and acting. Otherwise no reaction plays.
    /// </summary>
    static bool Eligible(PlayerControllerB p)=>LeonSuit.IsLeon(p)&&!p.isPlayerDead
        &&!p.isClimbingLadder&&!p.inAnimationWithEnemy&&!p.inSpecialInteractAnimation
        &&MercRestraints.Held(p.actualClientId)<0f&&!NativeLeverPose.Active(p)
        &&!NativeInteractions.For(p).UpperPose && !Presentation.Get(p.actualClientId).Acting;

    public static void Notify(PlayerControllerB p,Vector3 force)
    {
        if(p!=Controller.Player||!Eligible(p)||Controller.Instance.InputOverlay)return;
        var local=p.thisPlayerBody.InverseTransformDirection(force);
        // The dominant axis of the force in body space picks the index: x>0 gives 2 and other x
        // gives 3, z>0 gives 1 and other z gives 0. Example: a force of (0,0,5) gives 1,
        // hurt_back.
        int side=Mathf.Abs(local.x)>Mathf.Abs(local.z)?local.x>0?2:3:local.z>0?1:0;
        Session.Request("hurt",side,default(Vector3),"");
    }

    public static void Host(ulong client,PlayerControllerB p,int side)
    {
        // A client is blocked until 0.35 unscaled seconds after its last accepted reaction.
        if(side<0||side>=roles.Length||!Eligible(p)||(next.TryGetValue(client,out float blocked)&&Time.unscaledTime<blocked))return;
        next[client]=Time.unscaledTime+.35f;
        string action=roles[side],clipName=(PlayableCharacters.For(p)?.Bank??"pl00")+"_"+action;
        // Falls back to the pl00 clip when the character's own bank has no motion file.
        if(!File.Exists(Path.Combine(Plugin.AssetPath,"motions",clipName+".fcv")))clipName="pl00_"+action;
        // Frames are counted at 30 per second, so a 45-frame clip gives 1.5 seconds and 1500 ms.
        float seconds=OriginalMotion.Clip(clipName).MaxFrame/30f;
        Session.Instance.Broadcast(new Packet{Op="anim",Client=client,Text=action,Amount=(int)(seconds*1000f)});
    }

    internal static void ForgetPeer(ulong client) => next.Remove(client);

    public static void Clear() => next.Clear();
}
