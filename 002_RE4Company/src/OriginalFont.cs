/*
 * Builds a static TextMeshPro bitmap font from an atlas sprite and a glyph definition table, and
 * patches TMP so that this font's material survives cull-mode lookups. Transpilers replace
 * Material.SetFloat and Material.GetFloat calls in SetCulling, UpdateMaterial and LoadFontAsset
 * with wrappers. The wrappers skip "_CullMode" when the material lacks that property and its name
 * starts with the bitmap material's name. Each transpiler counts its replacements and throws on an
 * unexpected count, so a changed TMP method fails to patch instead of being half-rewritten. Get
 * builds the font once and caches either the result or null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace RE4Company;

[HarmonyPatch(typeof(TextMeshProUGUI), "SetCulling")]
internal static class OriginalFontCulling
{
    /// <summary>
    /// Being static with the material first, this matches the stack layout of the instance call it
    /// replaces: the receiver, then the arguments.
    /// </summary>
    public static void SetFloat(Material material, string property, float value)
    {
        // A null material returns without a call.
        if (material == null) return;
        // Only the bitmap font's material without a "_CullMode" property is skipped; every other
        // call is forwarded.
        if (property == "_CullMode" && !material.HasProperty(property) &&
            material.name.StartsWith("RE4 original bitmap font", StringComparison.Ordinal))
            return;
        material.SetFloat(property, value);
    }

    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
    {
        MethodInfo native = AccessTools.Method(typeof(Material), nameof(Material.SetFloat),
            new[] { typeof(string), typeof(float) });
        int count = 0;
        foreach (CodeInstruction instruction in source)
        {
            if (instruction.Calls(native))
            {
                // The wrapper is static, so callvirt becomes call.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(OriginalFontCulling), nameof(SetFloat));
                count++;
            }
            yield return instruction;
        }
        // SetCulling must contain exactly four SetFloat calls for this rewrite to be accepted.
        if (count != 4) throw new InvalidOperationException("Installed TMP culling layout changed");
    }
}

/// World-space text has its own SetCulling implementation.
[HarmonyPatch(typeof(TextMeshPro), "SetCulling")]
internal static class OriginalWorldFontCulling
{
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
    {
        // TextMeshPro's SetCulling goes through the same rewrite, including the four-call check.
        return OriginalFontCulling.Rewrite(source);
    }
}

/// UI fallback submeshes read the cull mode in UpdateMaterial.
[HarmonyPatch(typeof(TMP_SubMeshUI), "UpdateMaterial")]
internal static class OriginalSubFontCulling
{
    public static float GetFloat(Material material, string property)
    {
        // A null or skipped material reads as 0.
        if (material == null) return 0;
        if (property == "_CullMode" && !material.HasProperty(property) &&
            material.name.StartsWith("RE4 original bitmap font", StringComparison.Ordinal))
            return 0;
        return material.GetFloat(property);
    }

    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
    {
        MethodInfo native = AccessTools.Method(typeof(Material), nameof(Material.GetFloat),
            new[] { typeof(string) });
        int count = 0;
        foreach (CodeInstruction instruction in source)
        {
            if (instruction.Calls(native))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(OriginalSubFontCulling), nameof(GetFloat));
                count++;
            }
            yield return instruction;
        }
        // UpdateMaterial must contain exactly one GetFloat call.
        if (count != 1) throw new InvalidOperationException("Installed TMP fallback culling layout changed");
    }
}

/// World fallback submeshes have a second native implementation.
[HarmonyPatch(typeof(TMP_SubMesh), "UpdateMaterial")]
internal static class OriginalWorldSubFontCulling
{
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
    {
        // Shares the rewrite and its single-call check.
        return OriginalSubFontCulling.Rewrite(source);
    }
}

[HarmonyPatch(typeof(TextMeshPro), "LoadFontAsset")]
internal static class OriginalWorldFontLoadCulling
{
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
    {
        MethodInfo native = AccessTools.Method(typeof(Material), nameof(Material.SetFloat),
            new[] { typeof(string), typeof(float) });
        int count = 0;
        foreach (CodeInstruction instruction in source)
        {
            if (instruction.Calls(native))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(OriginalFontCulling), nameof(OriginalFontCulling.SetFloat));
                count++;
            }
            yield return instruction;
        }
        // LoadFontAsset must contain exactly three SetFloat calls, each routed through the same
        // wrapper as SetCulling.
        if (count != 3) throw new InvalidOperationException("Installed TMP world font initialization changed");
    }
}

/// Bitmap font built from the original English glyph atlas.
public static class OriginalFont
{
    private static TMP_FontAsset font;
    private static bool attempted;

    /// <summary>
    /// The attempted flag is set before any work, so a failed build is never retried and later
    /// calls return the cached font or null.
    /// </summary>
    public static TMP_FontAsset Get()
    {
        if (attempted) return font;
        attempted = true;
        try
        {
            // A missing atlas texture returns null, which leaves the font null for good.
            Texture2D texture = UiArt.Sprite("original/0f000001/0000")?.texture;
            if (texture == null) return null;
            Definition table = OriginalUi.Read<Definition>("font");
            TMP_FontAsset created = ScriptableObject.CreateInstance<TMP_FontAsset>();
            created.name = "RE4 original English bitmap";
            Field("m_Version", "1.1.0");
            created.atlasPopulationMode = AtlasPopulationMode.Static;
            // Each glyph cell is 64 pixels tall, with the baseline at 0 and the ascent line at 48.
            created.faceInfo = new FaceInfo
            {
                familyName = "RE4 English", styleName = "Regular", pointSize = 64,
                scale = 1, lineHeight = 64, ascentLine = 48, capLine = 44,
                meanLine = 32, baseline = 0, descentLine = -16, tabWidth = 64
            };
            created.atlasTextures = new[] { texture };
            Field("m_AtlasWidth", texture.width);
            Field("m_AtlasHeight", texture.height);
            Field("m_AtlasPadding", 0);
            Field("m_AtlasRenderMode", GlyphRenderMode.RASTER);
            Field("m_GlyphTable", new List<Glyph>());
            Field("m_CharacterTable", new List<TMP_Character>());
            // Uses the TMP bitmap shader if it exists, otherwise UI/Default, and throws when
            // neither is found.
            Shader shader = Shader.Find("TextMeshPro/Bitmap") ?? Shader.Find("UI/Default");
            if (shader == null) throw new InvalidOperationException("No bitmap UI shader available");
            created.material = new Material(shader)
            {
                name = "RE4 original bitmap font", mainTexture = texture
            };
            if (created.material.HasProperty("_TextureWidth")) created.material.SetFloat("_TextureWidth", texture.width);
            if (created.material.HasProperty("_TextureHeight")) created.material.SetFloat("_TextureHeight", texture.height);
            foreach (Character c in table.glyphs)
            {
                // Example with columns 16, index 17, left 3 and right 40: width 37, x = 1*64+3 =
                // 67, y = height - 2*64. The width is kept at 1 or more even if right is not past
                // left.
                int width = Math.Max(1, c.right - c.left);
                Glyph glyph = new((uint)c.index, new GlyphMetrics(width, 64, 0, 48, width),
                    new GlyphRect(c.index % table.columns * 64 + c.left, texture.height - (c.index / table.columns + 1) * 64, width, 64),
                    1, 0);
                created.glyphTable.Add(glyph);
                created.characterTable.Add(new TMP_Character((uint)c.code, created, glyph));
            }
            // Glyph 17 also serves as the underscore character.
            Glyph underscoreGlyph = created.glyphTable.Find(g => g.index == 17);
            if (underscoreGlyph != null) created.characterTable.Add(new TMP_Character('_', created, underscoreGlyph));
            // Characters missing from the atlas fall back to TMP's default font asset when one is
            // configured.
            if (TMP_Settings.defaultFontAsset != null)
                created.fallbackFontAssetTable = new List<TMP_FontAsset> { TMP_Settings.defaultFontAsset };
            // Builds TMP's lookup data from the glyph and character tables filled above.
            created.ReadFontAssetDefinition();
            // Both the asset and its material are kept alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(created);
            UnityEngine.Object.DontDestroyOnLoad(created.material);
            font = created;
            Plugin.Log("Loaded original RE4 English glyph atlas and character widths.");

            // Sets private TMP_FontAsset fields through reflection. An unknown field name makes
            // GetField return null, and the resulting exception is logged by the catch, leaving
            // the font null.
            void Field(string name, object value)
                => typeof(TMP_FontAsset).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(created, value);
        }
        catch (Exception error) { Plugin.Error(error); }
        return font;
    }

    /// <summary>
    /// Read from the "font" definition through OriginalUi.Read. Each glyph names a character code,
    /// a cell index and the cell's left and right pixel extents.
    /// </summary>
    [Serializable] public sealed class Definition
    {
        public int cell, columns;
        public Character[] glyphs = Array.Empty<Character>();
    }
    [Serializable] public sealed class Character
    {
        public int code, index, left, right;
    }
}
