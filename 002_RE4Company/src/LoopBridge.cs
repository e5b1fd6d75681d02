/*
 * Appends marker nodes to Unity's PlayerLoop Update and PreLateUpdate phases, and also drives the
 * same callbacks from HDRP's beginFrameRendering. Install stores the callbacks and subscribes to
 * events once. EnsureInstalled, which also runs on every scene load, inserts any missing markers
 * and rereads the loop to confirm Unity kept them. Dispose unsubscribes, strips the markers at
 * every depth and drops the callbacks.
 */
namespace RE4Company;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

// Runs the update and late callbacks from Unity's PlayerLoop and from HDRP frame start.
public static class LoopBridge
{
    static Action update, late;
    static bool subscribed, observed, error;
    /// <summary>
    /// Empty classes used only as node type tags, so Contains and Remove can find the inserted
    /// nodes.
    /// </summary>
    sealed class UpdateMarker { }
    sealed class LateMarker { }

    public static void Install(Action tick, Action lateTick)
    {
        // The callbacks are replaced on every call. The subscribed flag keeps repeated Install
        // calls from adding duplicate event handlers.
        update = tick; late = lateTick;
        if(!subscribed)
        {
            SceneManager.sceneLoaded += SceneLoaded;
            RenderPipelineManager.beginFrameRendering += RenderFrame; subscribed = true;
        }
        EnsureInstalled();
    }

    static bool Contains(PlayerLoopSystem node, Type marker)
    {
        if(node.type == marker) return true;
        var nodes = node.subSystemList;
        return nodes != null && Array.Exists(nodes, n => Contains(n,marker));
    }

    /// <summary>
    /// Searches depth-first for the phase node and appends the marker as its last child.
    /// PlayerLoopSystem is a struct, so each child is copied, changed through ref and written back
    /// into its parent's array. Without that write-back the insertion is lost.
    /// </summary>
    static bool Insert(ref PlayerLoopSystem node, Type phase, Type marker, PlayerLoopSystem.UpdateFunction callback)
    {
        if(node.type == phase)
        {
            var children = new List<PlayerLoopSystem>(node.subSystemList ?? Array.Empty<PlayerLoopSystem>());
            children.Add(new PlayerLoopSystem { type = marker, updateDelegate = callback });
            node.subSystemList = children.ToArray(); return true;
        }
        if(node.subSystemList != null) for(int i = 0; i < node.subSystemList.Length; i++) { var child = node.subSystemList[i]; if(Insert(ref child,phase,marker,callback)) { node.subSystemList[i] = child; return true; } }
        return false;
    }

    static void EnsureInstalled()
    {
        var loop = PlayerLoop.GetCurrentPlayerLoop();
        // SetPlayerLoop runs only when a marker is missing, so a loop that is already patched is
        // left untouched.
        bool changed = !Contains(loop,typeof(UpdateMarker)) || !Contains(loop,typeof(LateMarker));
        loop = WithCallbacks(loop); if(changed) PlayerLoop.SetPlayerLoop(loop);
        var current = PlayerLoop.GetCurrentPlayerLoop();
        if(!Contains(current,typeof(UpdateMarker)) || !Contains(current,typeof(LateMarker))) throw new InvalidOperationException("Unity did not retain RE4 loop registration");
        if(changed) Plugin.Log("Verified RE4 callbacks in Unity PlayerLoop; awaiting an actual frame.");
    }

    static PlayerLoopSystem WithCallbacks(PlayerLoopSystem loop)
    {
        if(!Contains(loop,typeof(UpdateMarker)) && !Insert(ref loop,typeof(UnityEngine.PlayerLoop.Update),typeof(UpdateMarker),UpdatePulse)) throw new InvalidOperationException("Unity Update phase not found");
        if(!Contains(loop,typeof(LateMarker)) && !Insert(ref loop,typeof(UnityEngine.PlayerLoop.PreLateUpdate),typeof(LateMarker),LatePulse)) throw new InvalidOperationException("Unity PreLateUpdate phase not found");
        return loop;
    }

    static void Pulse(string source,bool isLate)
    {
        // Only the first exception is reported. Later ones are swallowed so they do not flood the
        // log or escape into the engine loop.
        try
        {
            // Logs only the first callback from any source, together with its frame number.
            if(!observed) { observed = true; Plugin.Log("Engine callback observed: "+source+" at frame "+Time.frameCount); }
            if(isLate) late?.Invoke(); else update?.Invoke();
        }
        catch(Exception ex) { if(!error) { error = true; Plugin.Error(ex); } }
    }

    static void UpdatePulse() => Pulse("PlayerLoop.Update",false);
    static void LatePulse() => Pulse("PlayerLoop.PreLateUpdate",true);
    static void RenderFrame(ScriptableRenderContext context,Camera[] cameras)
    {
        // One render event runs the update callback and then the late one.
        Pulse("HDRP.beginFrameRendering",false);
        Pulse("HDRP.beginFrameRendering",true);
    }

    static void SceneLoaded(Scene scene,LoadSceneMode mode)
    {
        Plugin.Log("RE4 observed scene load; checking frame registration.");
        EnsureInstalled(); MerchantWorld.SceneReady(); NativeColliderRepair.SceneReady();
    }

    static void Remove(ref PlayerLoopSystem node)
    {
        if(node.subSystemList == null) return;
        // Marker nodes are filtered out at this level before recursing, so markers nested at any
        // depth are removed.
        node.subSystemList = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(node.subSystemList, n => n.type != typeof(UpdateMarker) && n.type != typeof(LateMarker)));
        for(int i = 0; i < node.subSystemList.Length; i++) { var child = node.subSystemList[i]; Remove(ref child); node.subSystemList[i] = child; }
    }

    public static void Dispose()
    {
        if(subscribed) { SceneManager.sceneLoaded -= SceneLoaded; RenderPipelineManager.beginFrameRendering -= RenderFrame; subscribed = false; }
        var loop = PlayerLoop.GetCurrentPlayerLoop(); Remove(ref loop); PlayerLoop.SetPlayerLoop(loop);
        update = late = null;
    }
}
