// Stand-in for Unity render pipeline core (UnityEngine.Rendering): pipeline events the host raises, command buffers, volumes, enums.
#nullable disable
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One }
    public enum RenderQueue { AlphaTest = 2450, Transparent = 3000 }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering, endFrameRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
        /// <summary>Host: plays one rendered frame — beginFrame, begin/end per camera, endFrame.</summary>
        public static void RenderFrame(params Camera[] cameras)
        {
            var context = new ScriptableRenderContext();
            beginFrameRendering?.Invoke(context, cameras);
            foreach (var camera in cameras) { beginCameraRendering?.Invoke(context, camera); endCameraRendering?.Invoke(context, camera); }
            endFrameRendering?.Invoke(context, cameras);
        }
    }

    public class CommandBuffer
    {
        /// <summary>
        /// Records nothing in this stub, unlike Unity, where the draw is queued on the buffer.
        /// </summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
    }

    public class RTHandle { }

    public static class CoreUtils
    {
        /// <summary>
        /// Binds nothing here, unlike Unity's CoreUtils, which sets the color and depth targets on
        /// the command buffer.
        /// </summary>
        public static void SetRenderTarget(CommandBuffer cmd, RTHandle colorBuffer, RTHandle depthBuffer) { }
    }

    public class RenderPipelineAsset { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public class VolumeComponent { public bool active = true; }

    public class VolumeParameter<T>
    {
        public VolumeParameter(T value = default) => this.value = value;
        public T value;
        public bool overrideState;
        public void Override(T x) { overrideState = true; value = x; }
    }

    /// <summary>The blended volume values a camera renders with: one component per type, made on first request.</summary>
    public class VolumeStack
    {
        readonly Dictionary<Type, VolumeComponent> components = new();
        public T GetComponent<T>() where T : VolumeComponent
        {
            if (!components.TryGetValue(typeof(T), out var c)) components[typeof(T)] = c = Activator.CreateInstance<T>();
            return (T)c;
        }
    }
}
