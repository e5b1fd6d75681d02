// Stand-in for UnityEngine (engine): textures with CPU pixel arrays, render textures, sprites, Graphics, ImageConversion.
#nullable disable
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Pixels are kept row by row from the bottom, as the engine lays them out.</summary>
    public class Texture2D : Texture
    {
        Color[] px;
        public bool isReadable { get; private set; } = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mip chain are ignored: pixels are kept as float RGBA whatever the format,
        /// so values and alpha round-trip exactly, where Unity stores for example RGB24 at 8 bits
        /// per channel with no alpha.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Reinitialize(width, height);
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get { if (!white) { white = new Texture2D(4, 4) { name = "white" }; white.SetPixels(Array.ConvertAll(new Color[16], _ => Color.white)); } return white; }
        }
        public bool Reinitialize(int width, int height)
        {
            this.width = width; this.height = height; px = new Color[width * height]; return true;
        }
        Color[] Pixels => isReadable ? px : throw new InvalidOperationException("Texture '" + name + "' is not readable");
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public Color32[] GetPixels32() => Array.ConvertAll(Pixels, c => (Color32)c);
        public void SetPixels(Color[] colors) { if (colors.Length != Pixels.Length) throw new ArgumentException("Pixel count differs from texture size"); px = (Color[])colors.Clone(); }
        public void SetPixels32(Color32[] colors) => SetPixels(Array.ConvertAll(colors, c => (Color)c));
        public Color GetPixel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Math.Clamp(x, 0, width - 1); y = Math.Clamp(y, 0, height - 1); }
            return Pixels[y * width + x];
        }
        /// <summary>Bilinear sample at normalised coordinates, honouring wrapMode.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - .5f, y = v * height - .5f;
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y); float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }
        /// <summary>Copies from RenderTexture.active; render textures hold no pixels here, so nothing changes.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public class Texture3D : Texture
    {
        Color[] px;
        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain) { this.width = width; this.height = height; px = new Color[width * height * depth]; }
        public void SetPixels(Color[] colors) { if (colors.Length != px.Length) throw new ArgumentException("Pixel count differs from texture size"); px = (Color[])colors.Clone(); }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a new texture, and depthBuffer and format are ignored; Unity reuses
        /// textures from a pool of temporary ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>Pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        /// <summary>
        /// pixelsPerUnit is ignored in this stub, and the sprite keeps no such value.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(rect.width * pivot.x, rect.height * pivot.y) };
    }

    public static class Graphics
    {
        /// <summary>No GPU here: nothing is drawn.</summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG's IHDR header and resizes the texture to it (pixels are not decoded).</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG is recognised here, so JPG data, which Unity also loads, returns false.
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(sig) || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19], h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0 || (long)w * h > 1 << 28) return false;
            tex.Reinitialize(w, h);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
        /// <summary>No encoder in this stand-in: an empty array.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => Array.Empty<byte>();
    }
}
