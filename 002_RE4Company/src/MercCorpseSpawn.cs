/*
 * Keeps a Leon player's ragdoll in the pose the player had when the dead body spawns. The prefix
 * records each body part's offset from the player and moves it onto the death origin. The postfix
 * writes those positions into the new body. Nothing is applied unless the capture succeeded.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company;

[HarmonyPatch(typeof(PlayerControllerB),"SpawnDeadBody")]
static class MercCorpseSpawn
{
    static readonly FieldInfo deathPosition=AccessTools.Field(typeof(PlayerControllerB),"positionOfDeath");
    internal sealed class Pose
    {
        public Vector3 Origin;
        public Vector3[] Parts=System.Array.Empty<Vector3>();
    }

    static bool Finite(Vector3 v)=>float.IsFinite(v.x)&&float.IsFinite(v.y)&&float.IsFinite(v.z);

    internal static Pose Capture(PlayerControllerB player)
    {
        if(player==null||!LeonSuit.IsLeon(player)||player.bodyParts==null
            ||player.bodyParts.Length==0)return null;
        // The stored death position is used only for a dead owner when the field exists; otherwise
        // the live position is the origin.
        Vector3 live=player.transform.position,origin=
            player.isPlayerDead&&player.IsOwner&&deathPosition?.GetValue(player) is Vector3 death
                ?death:live;
        if(!Finite(live)||!Finite(origin))return null;
        var pose=new Pose{Origin=origin,Parts=new Vector3[player.bodyParts.Length]};
        for(int i=0;i<pose.Parts.Length;i++)
        {
            var part=player.bodyParts[i];
            if(part==null)return null;
            var offset=part.position-live;
            // Offsets beyond 8 units (squared 64) or non-finite values reject the whole pose.
            // Example: a part 2 units above the player who died at (10,0,0) goes to (10,2,0).
            if(!Finite(offset)||offset.sqrMagnitude>64f)return null;
            pose.Parts[i]=origin+offset;
        }
        return pose;
    }

    internal static bool Apply(DeadBodyInfo body,Pose pose)
    {
        // A body that already overrides its spawn position, or has a different number of parts, is
        // left alone.
        if(body==null||pose==null||body.overrideSpawnPosition||body.bodyParts==null
            ||body.bodyParts.Length!=pose.Parts.Length)return false;
        foreach(var part in body.bodyParts)if(part==null)return false;
        // The body is moved only when it lies more than 8 units from the origin, and it is then
        // placed 1.32 units above it.
        if((body.transform.position-pose.Origin).sqrMagnitude>64f)
            body.transform.position=pose.Origin+Vector3.up*1.32f;
        for(int i=0;i<pose.Parts.Length;i++)body.bodyParts[i].position=pose.Parts[i];
        body.overrideSpawnPosition=true;
        return true;
    }

    [HarmonyPrefix]
    static void Before(PlayerControllerB __3,int __4,Transform __5,out Pose __state)
        =>__state=__4==0&&__5==null?Capture(__3):null;

    [HarmonyPostfix]
    static void After(PlayerControllerB __instance,PlayerControllerB __3,Pose __state)
    {
        // Prefers the body of the third argument's player, falling back to the patched instance's
        // body.
        var body=(__3!=null?__3.deadBody:null)??__instance.deadBody;
        Apply(body,__state);
    }
}
