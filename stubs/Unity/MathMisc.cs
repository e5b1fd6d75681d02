// Stand-in for UnityEngine (engine): Mathf, Color/Color32/ColorUtility, Bounds, Ray, Rect and Random.
#nullable disable
using System;
namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI, Infinity = float.PositiveInfinity, NegativeInfinity = float.NegativeInfinity;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Asin(float f) => MathF.Asin(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Exp(float p) => MathF.Exp(p);
        public static float Abs(float f) => MathF.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Min(params float[] v) { if (v.Length == 0) return 0; float m = v[0]; foreach (var x in v) if (x < m) m = x; return m; }
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Min(params int[] v) { if (v.Length == 0) return 0; int m = v[0]; foreach (var x in v) if (x < m) m = x; return m; }
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Max(params float[] v) { if (v.Length == 0) return 0; float m = v[0]; foreach (var x in v) if (x > m) m = x; return m; }
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Max(params int[] v) { if (v.Length == 0) return 0; int m = v[0]; foreach (var x in v) if (x > m) m = x; return m; }
        public static float Floor(float f) => MathF.Floor(f);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        public static float DeltaAngle(float current, float target) { float d = Repeat(target - current, 360f); return d > 180f ? d - 360f : d; }
        public static float MoveTowards(float c, float t, float d) => MathF.Abs(t - c) <= d ? t : c + MathF.Sign(t - c) * d;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = t * t * (3f - 2f * t); return from + (to - from) * t; }
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new(1, 1, 1, 1);
        public static Color black => new(0, 0, 0, 1);
        public static Color red => new(1, 0, 0, 1);
        public static Color yellow => new(1, .92156863f, .015686275f, 1);
        public static Color clear => new(0, 0, 0, 0);
        public static Color Lerp(Color x, Color y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color LerpUnclamped(Color x, Color y, float t) => new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static bool operator ==(Color x, Color y) => (Vector4)x == (Vector4)y;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public static implicit operator Vector4(Color c) => new(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new(v.x, v.y, v.z, v.w);
        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
        public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class ColorUtility
    {
        // Reads "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA" (hex); alpha defaults to 1.
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            // Only the '#' hex forms parse here; colour names such as red, which Unity's
            // TryParseHtmlString also accepts, return false.
            if (html == null || html.Length < 4 || html[0] != '#') return false;
            string h = html.Substring(1);
            if (h.Length is 3 or 4) { var e = new System.Text.StringBuilder(); foreach (char ch in h) e.Append(ch).Append(ch); h = e.ToString(); }
            if (h.Length == 6) h += "FF";
            if (h.Length != 8 || !uint.TryParse(h, System.Globalization.NumberStyles.AllowHexSpecifier, null, out uint v)) return false;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 c, e;
        public Bounds(Vector3 center, Vector3 size) { c = center; e = size * .5f; }
        public Vector3 center { get => c; set => c = value; }
        public Vector3 size { get => e * 2f; set => e = value * .5f; }
        public Vector3 extents { get => e; set => e = value; }
        public Vector3 min { get => c - e; set => SetMinMax(value, max); }
        public Vector3 max { get => c + e; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 min, Vector3 max) { e = (max - min) * .5f; c = min + e; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.c - b.e); Encapsulate(b.c + b.e); }
        public bool Contains(Vector3 p) { Vector3 lo = min, hi = max; return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z; }
        public bool Intersects(Bounds b) { Vector3 lo = min, hi = max, blo = b.min, bhi = b.max; return lo.x <= bhi.x && hi.x >= blo.x && lo.y <= bhi.y && hi.y >= blo.y && lo.z <= bhi.z && hi.z >= blo.z; }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        public static bool operator ==(Bounds x, Bounds y) => x.c == y.c && x.e == y.e;
        public static bool operator !=(Bounds x, Bounds y) => !(x == y);
        public bool Equals(Bounds o) => c.Equals(o.c) && e.Equals(o.e);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(c, e);
        public override string ToString() => $"Center: {c}, Extents: {e}";
    }

    public struct Ray
    {
        Vector3 o, d;
        public Ray(Vector3 origin, Vector3 direction) { o = origin; d = direction.normalized; }
        public Vector3 origin { get => o; set => o = value; }
        public Vector3 direction { get => d; set => d = value.normalized; }
        public override string ToString() => $"Origin: {o}, Dir: {d}";
    }

    public struct Rect : IEquatable<Rect>
    {
        float px, py, w, h;
        public Rect(float x, float y, float width, float height) { px = x; py = y; w = width; h = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public float x { get => px; set => px = value; }
        public float y { get => py; set => py = value; }
        public float width { get => w; set => w = value; }
        public float height { get => h; set => h = value; }
        public Vector2 position { get => new(px, py); set { px = value.x; py = value.y; } }
        public Vector2 size { get => new(w, h); set { w = value.x; h = value.y; } }
        public Vector2 center { get => new(px + w / 2f, py + h / 2f); set { px = value.x - w / 2f; py = value.y - h / 2f; } }
        /// <summary>
        /// For a negative width these getters give the lesser and greater edge, whereas Unity's
        /// xMin is always x and xMax is always x + width; the setters here read the same getters,
        /// so they differ from Unity's in that case too.
        /// </summary>
        public float xMin { get => MathF.Min(px, px + w); set { float m = xMax; px = value; w = m - px; } }
        public float yMin { get => MathF.Min(py, py + h); set { float m = yMax; py = value; h = m - py; } }
        public float xMax { get => MathF.Max(px, px + w); set => w = value - px; }
        public float yMax { get => MathF.Max(py, py + h); set => h = value - py; }
        /// <summary>
        /// Unity's Contains(Vector2) is false for every point of a rect with negative width or
        /// height; here such a rect holds the points between its edges.
        /// </summary>
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => px.Equals(o.px) && py.Equals(o.py) && w.Equals(o.w) && h.Equals(o.h);
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(px, py, w, h);
        public override string ToString() => FormattableString.Invariant($"(x:{px:F2}, y:{py:F2}, width:{w:F2}, height:{h:F2})");
    }

    public static class Random
    {
        /// <summary>
        /// Unseeded, with no way to set a seed in this stub, so sequences cannot be reproduced as
        /// they can be with Unity's Random.InitState.
        /// </summary>
        static System.Random rng = new();
        /// <summary>
        /// NextDouble never gives 1, whereas Unity's Random.value can return 1.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        // Float range includes both ends; int range excludes max (returns min when max <= min).
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * (float)(rng.Next(0, 1 << 24) / (double)((1 << 24) - 1));
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        /// <summary>
        /// Private in this stub, while Unity exposes Random.onUnitSphere publicly.
        /// </summary>
        static Vector3 onUnitSphere { get { float z = Range(-1f, 1f), a = Range(0f, 2f * MathF.PI), r = MathF.Sqrt(1 - z * z); return new(r * MathF.Cos(a), r * MathF.Sin(a), z); } }
        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);
    }
}
