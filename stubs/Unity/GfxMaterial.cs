// Stand-in for UnityEngine (engine): Shader and Material, which keep the property values set on them.
#nullable disable
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();
        /// <summary>Any name yields a shader; one shader object per name.</summary>
        public static Shader Find(string name)
        {
            // Unity returns null for a name with no matching shader, while this stub creates one
            // for any name.
            lock (found) { if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name }; return s; }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new();
        readonly Dictionary<string, Color> colors = new();
        readonly Dictionary<string, Texture> textures = new();
        readonly HashSet<string> keywords = new();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            floats = new(source.floats); colors = new(source.colors); textures = new(source.textures); keywords = new(source.keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// True only for names already set on this material, unlike Unity, where it reports whether
        /// the shader declares the property whatever has been set.
        /// </summary>
        public bool HasProperty(string name) => floats.ContainsKey(name) || colors.ContainsKey(name) || textures.ContainsKey(name);
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetInt(string name, int value) => floats[name] = value;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var v) ? v : default;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var v) ? v : null;
        /// <summary>Shaders here declare no passes, so no pass is found.</summary>
        public int FindPass(string passName) => -1;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }
}
