// Stand-in for TMPro (TextMeshPro): font asset with glyph and character tables, TMP_Character, TMP_Settings.
#nullable disable
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_FontAsset : ScriptableObject
    {
        // Private fields the plug-in sets by name through reflection (atlas facts are not read here).
#pragma warning disable CS0169, CS0414
        string m_Version = "";
        int m_AtlasWidth, m_AtlasHeight, m_AtlasPadding;
        GlyphRenderMode m_AtlasRenderMode;
#pragma warning restore CS0169, CS0414
        List<Glyph> m_GlyphTable = new();
        List<TMP_Character> m_CharacterTable = new();
        Dictionary<uint, TMP_Character> lookup;

        public Material material { get; set; }
        public FaceInfo faceInfo { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Texture2D[] atlasTextures { get; set; }
        public List<Glyph> glyphTable => m_GlyphTable;
        public List<TMP_Character> characterTable => m_CharacterTable;
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new();

        /// <summary>Rebuilds the unicode lookup from the character table.</summary>
        public void ReadFontAssetDefinition()
        {
            lookup = new();
            foreach (var c in m_CharacterTable) if (c != null) lookup[c.unicode] = c;
        }

        /// <summary>Advance of one character at the given size; unknown characters take half the size.</summary>
        internal float Advance(uint unicode, float size)
        {
            if (lookup == null) ReadFontAssetDefinition();
            return lookup.TryGetValue(unicode, out var c) && c.glyph != null && faceInfo.pointSize > 0
                ? c.glyph.metrics.horizontalAdvance * size / faceInfo.pointSize : size * .5f;
        }
    }

    public class TMP_Character
    {
        public TMP_Character(uint unicode, TMP_FontAsset fontAsset, Glyph glyph) { this.unicode = unicode; this.fontAsset = fontAsset; this.glyph = glyph; }
        public uint unicode { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public Glyph glyph { get; set; }
    }

    public static class TMP_Settings
    {
        /// <summary>Font used when a text has none; the host sets it.</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }
}
