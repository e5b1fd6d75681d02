using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.LowLevel;

namespace RE4Company.Example;

/// <summary>
/// Does the host's part only: registers the plug-in as the loader does, builds the smallest game
/// scene (one round, one local player in the ship, a single-player host network) and runs frames.
/// </summary>
public sealed class GameHost
{
    public readonly List<string> Log = new();
    public readonly string Root;
    public PlayerControllerB Player = null!;
    public StartOfRound Round = null!;
    public NetworkManager Network = null!;
    public Plugin Plugin = null!;

    public GameHost(string? root = null)
    {
        Root = root ?? Path.Combine(Path.GetTempPath(), "re4company-host-" + Guid.NewGuid().ToString("N"));
        ManualLogSource.Written += Log.Add;
    }

    /// <summary>The start as the example makes it: the loader loads the plug-in, the game builds its scene, the first frames run.</summary>
    public static GameHost Start(string saveName = "", string? root = null)
    {
        var host = new GameHost(root);
        host.LoadPlugin(); host.BuildScene(saveName); host.Frames(3);
        return host;
    }

    /// <summary>The loader's part: plug-in info, folders, the player loop, then AddComponent runs Awake.</summary>
    public Plugin LoadPlugin(string? pluginLocation = null)
    {
        Paths.ConfigPath = Path.Combine(Root, "BepInEx", "config");
        Paths.CachePath = Path.Combine(Root, "BepInEx", "cache");
        Directory.CreateDirectory(Paths.ConfigPath);
        ES3.Directory = Path.Combine(Root, "saves");
        Chainloader.PluginInfos = new Dictionary<string, PluginInfo>
        { [Plugin.Id] = new PluginInfo { Location = pluginLocation ?? typeof(Plugin).Assembly.Location } };
        PlayerLoop.SetPlayerLoop(PlayerLoop.GetDefaultPlayerLoop());
        Keyboard.current = new Keyboard(); Mouse.current = new Mouse();
        InputSystem.actions = GameActions();
        Application.isPlaying = true; Application.isFocused = true;
        return Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>The game's part: a round in orbit with one controlled player in the ship, hosted alone. A client id other than 0 joins the lobby as that client instead.</summary>
    public void BuildScene(string saveName = "", ulong client = 0)
    {
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        NetworkManager.Singleton = Network;
        Network.NetworkConfig = new NetworkConfig();
        if (client == 0) Network.StartHost();
        else { Network.LocalClientId = client; Network.StartClient(); Network.ConnectedClientsIds = new List<ulong> { client }; }
        Frame();   // the lobby is hosted, or joined, before the round's scene loads
        var body = new GameObject("Player");
        Player = body.AddComponent<PlayerControllerB>();
        Player.isPlayerControlled = true; Player.actualClientId = client; Player.playerClientId = client; Player.isHostPlayerObject = client == 0;
        Player.isInHangarShipRoom = true; Player.health = 100; Player.ItemSlots = new GrabbableObject[4];
        Player.thisPlayerBody = body.transform; body.layer = 3;   // the game's Player layer
        Player.thisController = body.AddComponent<CharacterController>();
        Player.thisController.height = 2.5f; Player.thisController.radius = .3f; Player.thisController.center = Vector3.up * 1.25f; Player.thisController.isGrounded = true;
        Player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        Player.gameplayCamera.transform.SetParent(body.transform, false);
        Player.gameplayCamera.transform.localPosition = new Vector3(0, 1.8f, 0);
        Player.playerBodyAnimator = body.AddComponent<Animator>();
        (Player.localItemHolder = new GameObject("LocalItemHolder").transform).SetParent(Player.gameplayCamera.transform, false);
        (Player.serverItemHolder = new GameObject("ServerItemHolder").transform).SetParent(body.transform, false);
        Player.thisPlayerModel = Rig(body.transform, "ScavengerModel");
        Player.thisPlayerModelArms = Rig(Player.gameplayCamera.transform, "ScavengerModelArms");
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        StartOfRound.Instance = Round;
        Round.localPlayerController = Player; Round.allPlayerScripts = new[] { Player };
        Round.inShipPhase = true;
        Round.elevatorTransform = new GameObject("Ship").transform;
        (Round.middleOfShipNode = new GameObject("MiddleOfShip").transform).SetParent(Round.elevatorTransform, false);
        Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit", unlockableType = 0, alreadyUnlocked = true, suitMaterial = new Material(Shader.Find("HDRP/Lit")) });
        GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        GameNetworkManager.Instance.localPlayerController = Player;
        GameNetworkManager.Instance.currentSaveFileName = saveName;
        GameNetworkManager.Instance.isHostingGame = client == 0;
    }

    /// <summary>The game's input actions with their keyboard and mouse bindings.</summary>
    static InputActionAsset GameActions()
    {
        var asset = new InputActionAsset();
        InputAction Action(string name, string? path = null) { var a = new InputAction(name); if (path != null) a.AddBinding(path); asset.actions.Add(a); return a; }
        Action("Move").AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
        Action("Look", "<Mouse>/delta"); Action("Sprint", "<Keyboard>/leftShift"); Action("Interact", "<Keyboard>/e");
        Action("Discard", "<Keyboard>/g"); Action("OpenMenu", "<Keyboard>/escape"); Action("Crouch", "<Keyboard>/leftCtrl");
        Action("Jump", "<Keyboard>/space"); Action("ActivateItem", "<Mouse>/leftButton");
        return asset;
    }

    /// <summary>
    /// The employee body's skinned mesh and its bones, as the game's player prefab has them: a standing body (hips, spine,
    /// neck, head on top, arms out to the sides, legs down), five fingers of two joints on each hand, and a small mesh with
    /// a triangle weighted to each hand and one to the body. The first 17 bones keep the game's order.
    /// </summary>
    static SkinnedMeshRenderer Rig(Transform parent, string name)
    {
        var model = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
        model.transform.SetParent(parent, false);
        var bones = new List<Transform>();
        void Bone(string bone, int under, float x, float y, float z)
        {
            var t = new GameObject(bone).transform;
            t.SetParent(under < 0 ? model.transform : bones[under], false);
            t.localPosition = new Vector3(x, y, z);
            bones.Add(t);
        }
        Bone("spine", -1, 0, 1, 0); Bone("spine.001", 0, 0, .2f, 0); Bone("spine.003", 1, 0, .25f, 0); Bone("spine.003.001", 2, 0, .15f, 0); Bone("spine.004", 3, 0, .1f, 0);
        var sides = new[] { ("R", 1f), ("L", -1f) };
        foreach (var (side, x) in sides) { Bone("arm." + side + "_upper", 2, .2f * x, .1f, 0); Bone("arm." + side + "_lower", bones.Count - 1, .28f * x, 0, 0); Bone("hand." + side, bones.Count - 1, .25f * x, 0, 0); }
        foreach (var (side, x) in sides) { Bone("thigh." + side, 0, .1f * x, -.05f, 0); Bone("shin." + side, bones.Count - 1, 0, -.45f, 0); Bone("foot." + side, bones.Count - 1, 0, -.42f, .05f); }
        foreach (var (side, x, hand) in new[] { ("R", 1f, 7), ("L", -1f, 10) })
            for (int finger = 1; finger <= 5; finger++)
            {
                Bone("finger" + finger + "." + side, hand, (finger == 1 ? .03f : .09f) * x, 0, finger == 1 ? .04f : .05f - .02f * finger);
                Bone("finger" + finger + "." + side + ".001", bones.Count - 1, .03f * x, 0, 0);
            }
        var vertices = new List<Vector3>(); var weights = new List<BoneWeight>();
        foreach (int bone in new[] { 7, 10, 1 })
            foreach (var corner in new[] { Vector3.zero, Vector3.forward * .05f, Vector3.up * .05f })
            {
                vertices.Add(model.transform.InverseTransformPoint(bones[bone].position) + corner);
                weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1 });
            }
        model.sharedMesh = new Mesh { vertices = vertices.ToArray(), boneWeights = weights.ToArray(), bindposes = bones.Select(b => b.worldToLocalMatrix * model.transform.localToWorldMatrix).ToArray() };
        model.sharedMesh.triangles = Enumerable.Range(0, vertices.Count).ToArray();
        model.sharedMesh.RecalculateBounds();
        model.bones = bones.ToArray(); model.rootBone = bones[0];
        return model;
    }

    /// <summary>One frame: advance time, set the devices and update input, play the Update phase (behaviours, then waiting coroutines), move the navigation agents, play PreLateUpdate, canvases, render the enabled cameras, then OnGUI.</summary>
    public void Frame(params string[] keys)
    {
        Time.Step(1f / 60f);
        if (Network != null) Network.ServerTime = new NetworkTime(Time.timeAsDouble);
        var keyboard = Keyboard.current;
        foreach (Key key in Enum.GetValues<Key>()) if (key != Key.None) keyboard.Press(key, false);
        Mouse.current.leftButton.Press(keys.Contains("MouseLeft"));
        Mouse.current.rightButton.Press(keys.Contains("MouseRight"));
        Mouse.current.scroll.Set(new Vector2(0, keys.Contains("WheelUp") ? 120 : keys.Contains("WheelDown") ? -120 : 0));
        Mouse.current.delta.Set(keys.FirstOrDefault(k => k.StartsWith("Look:")) is { } look ? LookDelta(look) : default);
        foreach (var name in keys)
            if (Enum.TryParse(name, true, out Key key) && key != Key.None) keyboard.Press(key, true);
        InputSystem.Update();
        RunPhase(typeof(UnityEngine.PlayerLoop.Update));
        UnityEngine.AI.NavMeshAgent.TickAll(Time.deltaTime);
        RunPhase(typeof(UnityEngine.PlayerLoop.PreLateUpdate));
        Canvas.RaiseWillRenderCanvases();
        UnityEngine.Rendering.RenderPipelineManager.RenderFrame(UnityEngine.Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray());
        MonoBehaviour.RunOnGUI();
    }

    /// <summary>"Look:x,y" moves the mouse by (x, y) this frame.</summary>
    static Vector2 LookDelta(string key) { var xy = key.Substring(key.IndexOf(':') + 1).Split(','); return new Vector2(float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture)); }

    public void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

    /// <summary>The player walks up to a suit on the rack (by default the plain suit the round hung), takes it with E and walks back.</summary>
    public void TakeSuit(int suitId = 0)
    {
        var body = Player.transform;
        var (at, facing) = (body.position, body.rotation);
        var suit = UnityEngine.Object.FindObjectsOfType<UnlockableSuit>().First(s => s.suitID == suitId);
        body.SetPositionAndRotation(suit.transform.position + new Vector3(0, -1.5f, 2), Quaternion.Euler(0, 180, 0));
        Frame(); Frame("E");
        body.SetPositionAndRotation(at, facing);
    }

    /// <summary>The application quits: the plug-in shuts down, then the scene and the game's singletons go.</summary>
    public void Quit()
    {
        Application.RaiseQuitting();
        ManualLogSource.Written -= Log.Add;
        foreach (var gameObject in UnityEngine.Object.FindObjectsOfType<GameObject>(true)) UnityEngine.Object.DestroyImmediate(gameObject);
        NetworkManager.Singleton = null!; StartOfRound.Instance = null!; GameNetworkManager.Instance = null!;
        Time.Step(10f);   // the clock runs on until the next start: what the closed session timed has run out
    }

    static void RunPhase(Type phase)
    {
        foreach (var system in PlayerLoop.GetCurrentPlayerLoop().subSystemList.Where(s => s.type == phase))
            foreach (var child in system.subSystemList ?? Array.Empty<PlayerLoopSystem>()) child.updateDelegate?.Invoke();
    }
}
