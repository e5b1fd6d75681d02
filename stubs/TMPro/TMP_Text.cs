// Stand-in for TMPro (TextMeshPro): text components; SetCulling/UpdateMaterial/LoadFontAsset hold the Material calls the plug-in's transpilers count.
#nullable disable
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public abstract class TMP_Text : MaskableGraphic
    {
        string content = "";
        TMP_FontAsset fontAsset;
        bool culling;
        public virtual string text { get => content; set { content = value ?? ""; SetVerticesDirty(); } }
        /// <summary>Setting the font loads it: its material becomes the shared font material.</summary>
        public TMP_FontAsset font { get => fontAsset; set { fontAsset = value; LoadFontAsset(); SetAllDirty(); } }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        public Vector4 margin { get; set; }
        /// <summary>Turning culling on or off rewrites the cull mode of the font materials.</summary>
        public bool isCullingEnabled { get => culling; set { culling = value; SetCulling(); } }
        public override Material materialForRendering => fontSharedMaterial ?? material;
        public override Texture mainTexture => fontAsset?.atlasTextures is { Length: > 0 } t ? t[0] : null;

        /// <summary>Size of the text laid out unwrapped at fontSize: glyph advances from the font (half the size when unknown), line height from its face.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            float width = 0, lineHeight = fontAsset != null && fontAsset.faceInfo.pointSize > 0 ? fontAsset.faceInfo.lineHeight * fontSize / fontAsset.faceInfo.pointSize : fontSize * 1.2f;
            var lines = (text ?? "").Split('\n');
            foreach (var line in lines)
            {
                float w = 0;
                foreach (char c in line) w += fontAsset != null ? fontAsset.Advance(c, fontSize) : fontSize * .5f;
                width = Math.Max(width, w);
            }
            return new Vector2(width + margin.x + margin.z, lines.Length * lineHeight + margin.y + margin.w);
        }

        protected virtual void LoadFontAsset() => fontSharedMaterial = fontAsset?.material;
        protected virtual void SetCulling() { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void SetCulling()
        {
            var main = fontSharedMaterial;
            if (isCullingEnabled)
            {
                if (main != null) main.SetFloat("_CullMode", 2);
                foreach (var sub in GetComponentsInChildren<TMP_SubMeshUI>()) if (sub.material != null) sub.material.SetFloat("_CullMode", 2);
            }
            else
            {
                if (main != null) main.SetFloat("_CullMode", 0);
                foreach (var sub in GetComponentsInChildren<TMP_SubMeshUI>()) if (sub.material != null) sub.material.SetFloat("_CullMode", 0);
            }
        }
    }

    /// <summary>World-space text.</summary>
    public class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void SetCulling()
        {
            var main = fontSharedMaterial;
            if (isCullingEnabled)
            {
                if (main != null) main.SetFloat("_CullMode", 2);
                foreach (var sub in GetComponentsInChildren<TMP_SubMesh>()) if (sub.sharedMaterial != null) sub.sharedMaterial.SetFloat("_CullMode", 2);
            }
            else
            {
                if (main != null) main.SetFloat("_CullMode", 0);
                foreach (var sub in GetComponentsInChildren<TMP_SubMesh>()) if (sub.sharedMaterial != null) sub.sharedMaterial.SetFloat("_CullMode", 0);
            }
        }

        /// <summary>World text draws both faces, depth-tested, without stencil.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void LoadFontAsset()
        {
            base.LoadFontAsset();
            var m = fontSharedMaterial;
            if (m == null) return;
            m.SetFloat("_CullMode", 0);
            m.SetFloat("_ZTestMode", 4);
            m.SetFloat("_StencilComp", 8);
        }
    }

    /// <summary>Extra UI mesh for glyphs from a fallback font; takes the parent text's cull mode.</summary>
    public class TMP_SubMeshUI : MaskableGraphic
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void UpdateMaterial()
        {
            var source = GetComponentInParent<TMP_Text>()?.fontSharedMaterial;
            if (material != null && source != null) material.SetFloat("_CullMode", source.GetFloat("_CullMode"));
            base.UpdateMaterial();
        }
    }

    /// <summary>Extra world mesh for glyphs from a fallback font; takes the parent text's cull mode.</summary>
    public class TMP_SubMesh : MonoBehaviour
    {
        Material shared;
        public Material sharedMaterial { get => shared; set { shared = value; UpdateMaterial(); } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void UpdateMaterial()
        {
            var source = GetComponentInParent<TextMeshPro>()?.fontSharedMaterial;
            if (shared != null && source != null) shared.SetFloat("_CullMode", source.GetFloat("_CullMode"));
        }
    }

    /// <summary>Text entry field: the graphics it draws with.</summary>
    public class TMP_InputField : Selectable
    {
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
    }
}
