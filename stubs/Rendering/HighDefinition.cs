// Stand-in for Unity HDRP (UnityEngine.Rendering.HighDefinition): pipeline methods the plug-in patches, cameras, custom passes, tonemapping.
#nullable disable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDRenderPipeline
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrepareColorGradingParameters(CommandBuffer cmd, HDCamera hdCamera) { }

        /// <summary>Hash of the camera's tonemapping values; a changed grade gives a new hash.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ComputeLUTHash(HDCamera hdCamera)
        {
            var t = hdCamera.volumeStack.GetComponent<Tonemapping>();
            // Only the tonemapping values enter this hash, unlike HDRP, which also hashes the
            // other color grading components and settings.
            return HashCode.Combine(t.active, t.mode.value, t.lutTexture.value, t.lutContribution.value);
        }
    }

    public class HDCamera
    {
        public Camera camera;
        public VolumeStack volumeStack = new();
    }

    public struct GlobalPostProcessSettings { public int lutSize; }
    public struct RenderPipelineSettings { public GlobalPostProcessSettings postProcessSettings; }

    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
        public RenderPipelineSettings currentPlatformRenderPipelineSettings = new() { postProcessSettings = new() { lutSize = 32 } };
    }

    public enum TonemappingMode { None, Neutral, ACES, Custom, External }

    public class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new(TonemappingMode.None);
        public VolumeParameter<Texture> lutTexture = new();
        public VolumeParameter<float> lutContribution = new(1f);
    }

    public static class HDMaterial
    {
        /// <summary>
        /// Validation does nothing in this stub, unlike HDRP, which resets the material's keywords
        /// and passes from its properties.
        /// </summary>
        public static void ValidateMaterial(Material material) { }
    }

    public class HDAdditionalLightData : MonoBehaviour { }

    public enum CustomPassInjectionPoint { BeforeTransparent }

    public struct CustomPassContext
    {
        public HDCamera hdCamera;
        public CommandBuffer cmd;
        public RTHandle cameraColorBuffer, cameraDepthBuffer;
    }

    public abstract class CustomPass
    {
        protected virtual void Execute(CustomPassContext ctx) { }
        protected virtual void Cleanup() { }
    }

    public class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal;
        public CustomPassInjectionPoint injectionPoint;
        public List<CustomPass> customPasses = new();
        public Camera targetCamera;
    }
}
