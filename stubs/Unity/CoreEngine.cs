// Stand-in for UnityEngine (engine): Time, Application, Debug, Cursor, Screen, LayerMask, attributes and small enums; scene manager; player loop; events.
#nullable disable
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Engine settings here are plain properties that the host sets. Time.Step advances the clock
    /// and carries out delayed destroys. The default player loop calls MonoBehaviour's update
    /// phases and coroutine stepping. Scene loads and the quit event happen only when the host
    /// raises them.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World, Self }
    public enum CursorLockMode { None, Locked, Confined }

    // All values are set by the host; Step advances one frame.
    public static class Time
    {
        public static float time { get; set; }
        public static double timeAsDouble { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static float timeScale { get; set; } = 1;
        public static float fixedDeltaTime { get; set; } = .02f;
        public static int frameCount { get; set; }
        public static void Step(float dt) { frameCount++; unscaledDeltaTime = dt; deltaTime = dt * timeScale; time += deltaTime; timeAsDouble = time; unscaledTime += dt; realtimeSinceStartup += dt; Object.FlushDelayed(); }
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying { get; set; } = true;
        public static event Action quitting;
        public static void RaiseQuitting() => quitting?.Invoke();
        /// <summary>
        /// Unlike Unity, whose player exits, this raises quitting and clears isPlaying but leaves
        /// the process running.
        /// </summary>
        public static void Quit() { RaiseQuitting(); isPlaying = false; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// These are settable with fixed defaults, unlike Unity, where width and height are
        /// read-only and follow the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct LayerMask
    {
        /// <summary>Layer names by index; the host may fill in the game's names.</summary>
        public static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer is >= 0 and < 32 ? Names[layer] : "";
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] types;
        public RequireComponent(Type requiredComponent) => types = new[] { requiredComponent };
        public RequireComponent(Type requiredComponent, Type requiredComponent2) => types = new[] { requiredComponent, requiredComponent2 };
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; set; }
        public int buildIndex { get; set; }
        public bool isLoaded { get; set; }
        public bool IsValid() => isLoaded;
    }

    public static class SceneManager
    {
        static Scene active = new() { name = "SampleScene", isLoaded = true };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        /// <summary>Host: makes the scene active and raises sceneLoaded.</summary>
        public static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) { scene.isLoaded = true; if (mode == LoadSceneMode.Single) active = scene; sceneLoaded?.Invoke(scene, mode); }
        /// <summary>
        /// The body is empty, so the object stays where it is, unlike Unity, which moves it into
        /// the given scene.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        internal PlayerLoopSystem Copy() => new() { type = type, updateDelegate = updateDelegate, subSystemList = subSystemList?.Select(s => s.Copy()).ToArray() };
    }

    // Keeps the tree given to SetPlayerLoop; each get hands out a copy, as the engine does.
    public static class PlayerLoop
    {
        /// <summary>
        /// The default tree holds only Update and PreLateUpdate. Unity's default loop also has
        /// FixedUpdate and many other phases, none of which run here.
        /// </summary>
        static PlayerLoopSystem current = GetDefaultPlayerLoop();
        // The engine's two phases, each running the scene's behaviours first; Update then resumes the waiting coroutines.
        public static PlayerLoopSystem GetDefaultPlayerLoop() => new() { subSystemList = new[] {
            new PlayerLoopSystem { type = typeof(global::UnityEngine.PlayerLoop.Update), subSystemList = new[] { new PlayerLoopSystem { type = typeof(global::UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), updateDelegate = MonoBehaviour.RunUpdate },
                new PlayerLoopSystem { type = typeof(global::UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate), updateDelegate = MonoBehaviour.StepCoroutines } } },
            new PlayerLoopSystem { type = typeof(global::UnityEngine.PlayerLoop.PreLateUpdate), subSystemList = new[] { new PlayerLoopSystem { type = typeof(global::UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), updateDelegate = MonoBehaviour.RunLateUpdate } } } } };
        public static PlayerLoopSystem GetCurrentPlayerLoop() => current.Copy();
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop.Copy();
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Update { public struct ScriptRunBehaviourUpdate { } public struct ScriptRunDelayedDynamicFrameRate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>An event's listeners saved with its object (set in the editor) are kept apart from those added at run time.</summary>
    public abstract class UnityEventBase
    {
        internal readonly System.Collections.Generic.List<Delegate> persistent = new();
        // Object.Instantiate: the copy is a new event with the saved listeners only, each aimed at the mapped target.
        internal UnityEventBase Copy(Func<object, object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (var d in persistent) copy.persistent.Add(d.Target == null ? d : Delegate.CreateDelegate(d.GetType(), map(d.Target), d.Method));
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        UnityAction calls;
        /// <summary>Host: a listener saved with the scene or prefab; RemoveAllListeners leaves it.</summary>
        public void AddPersistentListener(UnityAction call) => persistent.Add(call);
        public void AddListener(UnityAction call) => calls += call;
        public void RemoveListener(UnityAction call) => calls -= call;
        public void RemoveAllListeners() => calls = null;
        /// <summary>Saved listeners whose target still lives run first, then the run-time ones.</summary>
        public void Invoke() { foreach (UnityAction call in persistent.ToArray()) if (call.Target is not Object o || o) call(); calls?.Invoke(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        UnityAction<T0> calls;
        public void AddListener(UnityAction<T0> call) => calls += call;
        public void RemoveListener(UnityAction<T0> call) => calls -= call;
        public void RemoveAllListeners() => calls = null;
        /// <summary>
        /// Unlike Unity, this one-argument event runs only its run-time listeners and ignores the
        /// persistent list entirely.
        /// </summary>
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}
