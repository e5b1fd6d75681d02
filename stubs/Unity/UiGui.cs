// Stand-in for UnityEngine (immediate-mode GUI): GUI, GUIStyle, GUIStyleState, GUISkin, FontStyle. Labels drawn in the last OnGUI pass are kept as the screen shows them; no click ever arrives.
#nullable disable

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; normal.textColor = other.normal.textColor; }
        public static GUIStyle none { get; } = new();
        public GUIStyleState normal { get; set; } = new();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new();
        public GUIStyle button { get; set; } = new();
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>The label texts drawn in the last OnGUI pass.</summary>
        public static readonly System.Collections.Generic.List<string> Drawn = new();
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
        public static bool Button(Rect position, string text, GUIStyle style) => false;
        public static void DrawTexture(Rect position, Texture image) { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
    }
}
