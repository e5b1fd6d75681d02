/*
 * Shows a thermal view through the local player's scope. Tick keeps one global custom pass volume
 * aimed at the gameplay camera and active only while Active holds. ThermalHeatPass then redraws
 * living enemies, other living players and medallion renderers with a flat unlit material. Harmony
 * hooks on HDRP colour grading lease the tonemapping volume to an external LUT built from
 * ThermalPalette, restoring every saved setting after each hook. Dispose destroys the shared
 * GameObject and texture.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace RE4Company;

internal static class InfraredView
{
    private static GameObject? root;
    private static Texture3D? lut;

    /// <summary>
    /// True only for the player's gameplay camera while the scope view is up and a thermal scope is
    /// equipped on the current weapon, so other cameras keep their normal grade.
    /// </summary>
    public static bool Active(Camera camera) => camera == Controller.Player?.gameplayCamera
        && ScopeView.Active
        && ThermalScopes.Equipped(Controller.Instance!.State, Controller.Instance!.State.Weapon);

    public static Texture3D Lookup
    {
        get
        {
            // Sized to the pipeline's LUT resolution. A cached texture is reused only while its
            // width still matches; otherwise it is destroyed and rebuilt.
            int size = ((HDRenderPipelineAsset)GraphicsSettings.currentRenderPipeline)
                .currentPlatformRenderPipelineSettings.postProcessSettings.lutSize;
            if (lut != null && lut.width == size)
                return lut;
            if (lut != null)
                Object.Destroy(lut);
            lut = new Texture3D(size, size, size, TextureFormat.RGBAHalf, false)
            {
                name = "RE4 infrared LogC LUT",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            Color[] pixels = new Color[size * size * size];
            // Each coordinate is divided by size - 1 so the first and last cells sample 0 and 1;
            // size 32 gives 32768 cells.
            for (int blue = 0; blue < size; blue++)
                for (int green = 0; green < size; green++)
                    for (int red = 0; red < size; red++)
                    {
                        (float R, float G, float B) = ThermalPalette.Color(red / (double)(size - 1), green / (double)(size - 1), blue / (double)(size - 1));
                        // Red varies fastest, then green, then blue, as SetPixels lays out a 3D
                        // texture: size 32, red 1, green 2, blue 3 lands at 1 + 32 * (2 + 96) =
                        // 3137.
                        pixels[red + size * (green + size * blue)] = new Color(R, G, B, 1f);
                    }
            lut.SetPixels(pixels);
            // The second argument true drops the CPU copy after upload, so the pixels cannot be
            // read back later.
            lut.Apply(false, true);
            return lut;
        }
    }

    public static void Tick()
    {
        // Built once and kept across scene loads; later ticks only retarget and toggle it.
        if (root == null)
        {
            root = new GameObject("RE4 local infrared pass");
            Object.DontDestroyOnLoad(root);
            CustomPassVolume volume = root.AddComponent<CustomPassVolume>();
            volume.isGlobal = true;
            volume.injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
            volume.customPasses.Add(new ThermalHeatPass());
        }
        root.GetComponent<CustomPassVolume>().targetCamera = Controller.Player?.gameplayCamera;
        root.SetActive(Controller.Player != null && Active(Controller.Player.gameplayCamera));
    }

    public static void Dispose()
    {
        if (root != null)
            Object.Destroy(root);
        if (lut != null)
            Object.Destroy(lut);
        root = null;
        lut = null;
    }
}

internal sealed class ThermalHeatPass : CustomPass
{
    private Material? material;
    private readonly List<Renderer> warm = new();
    private float refresh;

    protected override void Execute(CustomPassContext ctx)
    {
        // The volume is global, so this check keeps the pass off every other camera.
        if (!InfraredView.Active(ctx.hdCamera.camera))
            return;
        if (material == null)
        {
            Shader? shader = Shader.Find("HDRP/Unlit");
            if (shader == null) return;
            material = new Material(shader) { name = "RE4 living heat" };
            material.SetColor("_UnlitColor", new Color(0.65f, 0.65f, 0.65f));
            HDMaterial.ValidateMaterial(material);
            // With the depth comparison set to Equal, the overlay only covers pixels where the
            // renderer's own depth is already stored, so it does not show through occluders.
            if (material.HasProperty("_ZTestDepthEqualForOpaque"))
                material.SetInt("_ZTestDepthEqualForOpaque", (int)CompareFunction.Equal);
        }
        // The list is rebuilt at most every half second; deaths in between are caught by the
        // per-renderer checks below.
        if (Time.time >= refresh)
        {
            refresh = Time.time + 0.5f;
            warm.Clear();
            foreach (EnemyAI enemy in Object.FindObjectsOfType<EnemyAI>())
                if (enemy != null && !enemy.isEnemyDead)
                    warm.AddRange(enemy.GetComponentsInChildren<Renderer>());
            foreach (PlayerControllerB other in Object.FindObjectsOfType<PlayerControllerB>())
                if (other != Controller.Player && other.isPlayerControlled && !other.isPlayerDead)
                    warm.AddRange(other.GetComponentsInChildren<Renderer>());
        }
        CoreUtils.SetRenderTarget(ctx.cmd, ctx.cameraColorBuffer, ctx.cameraDepthBuffer);
        // Without a ForwardOnly pass in the material nothing can be drawn, so the frame is
        // skipped.
        int pass = material.FindPass("ForwardOnly");
        if (pass < 0) return;
        foreach (Renderer renderer in warm.Concat(Medallions.ThermalRenderers()))
            if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && !renderer.forceRenderingOff && renderer is MeshRenderer or SkinnedMeshRenderer)
            {
                EnemyAI? enemy = renderer.GetComponentInParent<EnemyAI>();
                if (enemy != null && enemy.isEnemyDead)
                    continue;
                PlayerControllerB? player = renderer.GetComponentInParent<PlayerControllerB>();
                if (player != null && player.isPlayerDead)
                    continue;
                // One draw per material slot so every submesh is covered.
                for (int index = 0; index < renderer.sharedMaterials.Length; index++)
                    ctx.cmd.DrawRenderer(renderer, material, index, pass);
            }
    }

    protected override void Cleanup()
    {
        if (material != null) Object.Destroy(material);
        material = null;
        warm.Clear();
    }
}

/// <summary>Swaps the infrared LUT into the tonemapping volume just before grading
/// and returns every saved value immediately afterwards.</summary>
internal struct ThermalToneLease
{
    private Tonemapping? tone;
    private TonemappingMode mode;
    private Texture? texture;
    private float contribution;
    private bool active, modeOverride, lutOverride, contributionOverride;

    /// <summary>
    /// Does nothing unless the thermal view applies to this camera; tone then stays null, which
    /// makes Restore a no-op.
    /// </summary>
    public void Begin(HDCamera camera)
    {
        if (!InfraredView.Active(camera.camera))
            return;
        tone = camera.volumeStack.GetComponent<Tonemapping>();
        if (tone == null)
            return;
        mode = tone.mode.value;
        texture = tone.lutTexture.value;
        contribution = tone.lutContribution.value;
        active = tone.active;
        modeOverride = tone.mode.overrideState;
        lutOverride = tone.lutTexture.overrideState;
        contributionOverride = tone.lutContribution.overrideState;
        // Forces the tonemapper on and switches it to the external LUT at full contribution, after
        // the authored values and override flags above were saved.
        tone.active = true;
        tone.mode.Override(TonemappingMode.External);
        tone.lutTexture.Override(InfraredView.Lookup);
        tone.lutContribution.Override(1f);
    }

    public void Restore()
    {
        if (tone == null)
            return;
        tone.mode.value = mode;
        tone.lutTexture.value = texture;
        tone.lutContribution.value = contribution;
        tone.active = active;
        tone.mode.overrideState = modeOverride;
        tone.lutTexture.overrideState = lutOverride;
        tone.lutContribution.overrideState = contributionOverride;
        // Clearing tone makes a second Restore harmless, which the postfix-plus-finalizer pairing
        // relies on.
        tone = null;
    }
}

[HarmonyPatch(typeof(HDRenderPipeline), "PrepareColorGradingParameters")]
internal static class ThermalToneParameters
{
    /// <summary>
    /// __1 is Harmony's name for the original method's second argument, here the camera. The lease
    /// reaches the postfix and finalizer through __state.
    /// </summary>
    [HarmonyPrefix]
    private static void Before(HDCamera __1, out ThermalToneLease __state)
    {
        __state = default;
        __state.Begin(__1);
    }
    [HarmonyPostfix]
    private static void After(ref ThermalToneLease __state) => __state.Restore();
    /// <summary>
    /// The finalizer also runs when the original throws, so the grade is returned even on failure.
    /// After a normal exit the postfix has already restored it and this call does nothing.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finish(ref ThermalToneLease __state) => __state.Restore();
}

/// <summary>The hash hook is the last authored volume reader before Unity can
/// reuse its LUT. Keep both hooks: each restores the grade immediately if the
/// other exits early or nothing builds this frame.</summary>
[HarmonyPatch(typeof(HDRenderPipeline), "ComputeLUTHash")]
internal static class ThermalToneHash
{
    [HarmonyPrefix]
    private static void Before(HDCamera __0, out ThermalToneLease __state)
    {
        __state = default;
        __state.Begin(__0);
    }
    [HarmonyPostfix]
    private static void After(ref ThermalToneLease __state) => __state.Restore();
    [HarmonyFinalizer]
    private static void Finish(ref ThermalToneLease __state) => __state.Restore();
}
