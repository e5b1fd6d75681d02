// Stand-in for UnityEngine.TextCore (engine text core): face info and glyph records used by TMP font assets.
#nullable disable

namespace UnityEngine.TextCore
{
    /// <summary>
    /// Unity's FaceInfo also has underline, strikethrough, superscript and subscript metrics, which
    /// this stub leaves out.
    /// </summary>
    public struct FaceInfo
    {
        public string familyName { get; set; }
        public string styleName { get; set; }
        public int pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float capLine { get; set; }
        public float meanLine { get; set; }
        public float baseline { get; set; }
        public float descentLine { get; set; }
        public float tabWidth { get; set; }
    }

    public struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        { this.width = width; this.height = height; horizontalBearingX = bearingX; horizontalBearingY = bearingY; horizontalAdvance = advance; }
        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Glyph
    {
        public Glyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        { this.index = index; this.metrics = metrics; this.glyphRect = glyphRect; this.scale = scale; this.atlasIndex = atlasIndex; }
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; }
        public int atlasIndex { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    /// <summary>
    /// Only RASTER is defined here, whereas Unity's GlyphRenderMode also has smooth, hinted and SDF
    /// modes.
    /// </summary>
    public enum GlyphRenderMode { RASTER }
}
