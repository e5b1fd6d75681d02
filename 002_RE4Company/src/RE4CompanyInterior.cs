/*
 * Renders RE4 item models inside Unity UI and plays item sounds. ItemCatalog lazily reads
 * items.json to map an item kind to its model names. ItemMesh loads a binary mesh and its JSON
 * info once per model into a shared cache, then builds one CanvasRenderer surface per textured
 * triangle group. DrawCase and DrawPreview fill per-instance position, shade and depth buffers,
 * and Upload depth-sorts the triangles and pushes the meshes.
 */
#pragma warning disable UnityEngine1003
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using ResidentEvil.API;
using UnityEngine;
using Component = UnityEngine.Component;

namespace RE4Company;

public static class ItemAudio
{
    /// <summary>
    /// The same wave is ignored until 0.08 s of unscaled time has passed since it last played; a
    /// different wave always plays.
    /// </summary>
    static int lastWave = -1;
    static float next;

    public static void Pickup(ulong client, string kind, bool key = false, bool weapon = false)
    {
        // Sent through the session as a pickupfx message to the given client rather than played
        // here; PickupAudioRules picks the wave index.
        Session.Instance.Deliver(client, new() { Op = "pickupfx", Index = PickupAudioRules.Wave(kind, key, weapon) });
    }

    public static void Play(int wave, bool pickup = false)
    {
        var player = Controller.Player;
        if (player == null || !LeonSuit.IsLeon(player) || !PickupAudioRules.Valid(wave)
            || (lastWave == wave && Time.unscaledTime < next)) return;
        lastWave = wave;
        next = Time.unscaledTime + 0.08f;
        // Pickups play at half the volume of other item waves, 0.4 against 0.8, at the local
        // player's position.
        Assets.Play("core", wave, player.transform.position, pickup ? 0.4f : 0.8f, true);
    }
}

[Serializable]
public sealed class ItemModel
{
    public string kind = "", inventory = "", world = "", source = "";
    public float worldHeight;
}

[Serializable]
public sealed class ItemModelCatalog
{
    public ItemModel[] items = [];
}

public static class ItemCatalog
{
    /// <summary>
    /// Loaded on the first Get and kept from then on; ToDictionary throws if items.json lists a
    /// kind twice.
    /// </summary>
    static Dictionary<string, ItemModel> items;

    public static ItemModel Get(string kind)
    {
        items ??= UiDataJson.Read<ItemModelCatalog>(
            File.ReadAllText(Path.Combine(Plugin.AssetPath, "items.json")), "items").items
            .ToDictionary(i => i.kind);
        // Unknown kinds throw instead of returning null, so the ItemMesh constructor fails before
        // touching any files.
        if (!items.TryGetValue(kind, out var item))
            throw new InvalidDataException("No RE4 model registered for item: " + kind);
        return item;
    }
}

public sealed class ItemMesh : IDisposable
{
    sealed class Surface
    {
        public int Texture;
        public CanvasRenderer Renderer;
        public Mesh Mesh;
        public Material Material;
        public int[] Triangles = Array.Empty<int>();
        public int[] DrawTriangles = Array.Empty<int>();
    }

    sealed class Data
    {
        public ModelInfo Info;
        public Bounds Bounds;
        public Vector3[] Positions = Array.Empty<Vector3>();
        public Vector3[] Normals = Array.Empty<Vector3>();
        public Vector2[] UV = Array.Empty<Vector2>();
        public (int Texture, int[] Triangles)[] Parts = Array.Empty<(int, int[])>();
    }

    /// <summary>
    /// Mesh data shared by every ItemMesh with the same inventory model, keyed by
    /// ItemModel.inventory.
    /// </summary>
    static readonly Dictionary<string, Data> cache = new();
    readonly Data data;
    readonly Surface[] surfaces;
    /// <summary>
    /// Per-instance buffers with one entry per vertex, rewritten by each draw call and read by
    /// Upload.
    /// </summary>
    readonly Vector3[] positions;
    readonly Color[] colors;
    readonly float[] depth;
    readonly RectTransform root;
    /// <summary>
    /// Set after the first DrawCase, so later case draws keep that first triangle order and skip
    /// sorting.
    /// </summary>
    bool caseSorted;
    float nextPreview;

    public ItemMesh(Transform parent, string kind, bool inspect = false)
    {
        var item = ItemCatalog.Get(kind);
        var key = item.inventory;
        // Reads a four-character tag, then the vertex, material and group counts, and skips 20
        // bytes per material. Each vertex gives position, normal and UV plus 24 skipped bytes, and
        // each group gives a texture index and its indices.
        if (!cache.TryGetValue(key, out data))
        {
            data = new Data();
            using var read = new BinaryReader(File.OpenRead(Path.Combine(Plugin.AssetPath, "models", key + ".r4m")));
            if (new string(read.ReadChars(4)) != "R4M1") throw new InvalidDataException("Invalid inventory mesh: " + key);
            int vertexCount = read.ReadInt32(), materialCount = read.ReadInt32(), groupCount = read.ReadInt32();
            if (vertexCount < 1 || vertexCount > 1000000 || materialCount < 1 || materialCount > 512 || groupCount < 1 || groupCount > 256)
                throw new InvalidDataException("Invalid inventory mesh sizes: " + key);
            read.BaseStream.Position += materialCount * 20L;
            data.Positions = new Vector3[vertexCount];
            data.Normals = new Vector3[vertexCount];
            data.UV = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                data.Positions[i] = new(read.ReadSingle(), read.ReadSingle(), read.ReadSingle());
                data.Normals[i] = new Vector3(read.ReadSingle(), read.ReadSingle(), read.ReadSingle()).normalized;
                data.UV[i] = new(read.ReadSingle(), read.ReadSingle());
                read.BaseStream.Position += 24;
            }
            data.Parts = new (int, int[])[groupCount];
            for (int i = 0; i < groupCount; i++)
            {
                int texture = read.ReadInt32(), indexCount = read.ReadInt32();
                if (indexCount < 0 || indexCount > 3000000) throw new InvalidDataException("Invalid inventory indices");
                var raw = new int[indexCount];
                for (int j = 0; j < indexCount; j++) raw[j] = read.ReadInt32();
                data.Parts[i] = (texture, raw);
            }
            data.Info = UiDataJson.Read<ModelInfo>(File.ReadAllText(Path.Combine(Plugin.AssetPath, "models", key + ".json")), key);
            // Bounds cover only the vertices of parts that can show; texture-0 parts are left out
            // when the first opacity mask is non-empty.
            var shown = data.Parts.Where(p => p.Texture != 0 || data.Info.opacityMasks.Length == 0 || data.Info.opacityMasks[0].Length == 0)
                .SelectMany(p => p.Triangles).Distinct().ToArray();
            data.Bounds = new(data.Positions[shown[0]], Vector3.zero);
            foreach (var i in shown) data.Bounds.Encapsulate(data.Positions[i]);
            cache[key] = data;
        }
        root = UiArt.Rect("Original mesh: " + kind, parent, 0, 0, 1, 1);
        root.pivot = Vector2.zero;
        root.anchorMin = root.anchorMax = new(0, 1);
        root.anchoredPosition = Vector2.zero;
        positions = new Vector3[data.Positions.Length];
        colors = new Color[positions.Length];
        depth = new float[positions.Length];
        // Inspect mode drops those same texture-0 parts from the surfaces; otherwise every part is
        // built.
        var built = data.Parts.Where(p => !inspect || p.Texture != 0 || data.Info.opacityMasks.Length == 0 || data.Info.opacityMasks[0].Length == 0).ToArray();
        surfaces = new Surface[built.Length];
        for (int s = 0; s < surfaces.Length; s++)
        {
            var target = UiArt.Rect("Item surface", root, 0, 0, 1, 1);
            target.anchorMin = target.anchorMax = target.pivot = Vector2.zero;
            target.anchoredPosition = Vector2.zero;
            int texture = built[s].Item1;
            // Textures beyond the end of opacityMasks get no mask.
            var mask = texture < data.Info.opacityMasks.Length ? data.Info.opacityMasks[texture] : "";
            var image = Assets.Texture(data.Info.textures[texture], mask);
            var material = new Material(Shader.Find("UI/Default")) { mainTexture = image };
            var canvasRenderer = target.gameObject.AddComponent<CanvasRenderer>();
            canvasRenderer.materialCount = 1; canvasRenderer.SetMaterial(material, 0); canvasRenderer.SetTexture(image);
            var mesh = new Mesh { name = "RE4 inventory item" }; mesh.MarkDynamic();
            surfaces[s] = new() { Texture = texture, Triangles = built[s].Item2, Renderer = canvasRenderer, Mesh = mesh, Material = material };
        }
    }

    /// <summary>
    /// Centers the model, turns it a quarter turn if rotated, and scales it to 90% of the cell
    /// block at 0.1 units per cell. For example, 2×3 cells and 0.5×0.2 bounds give min(0.2/0.5,
    /// 0.3/0.2)×0.9 = 0.36.
    /// </summary>
    Vector3 Fit(Vector3 p, int width, int height, bool rotated)
    {
        p -= data.Bounds.center;
        float bw = rotated ? data.Bounds.size.y : data.Bounds.size.x;
        float bh = rotated ? data.Bounds.size.x : data.Bounds.size.y;
        float scale = Mathf.Min(width * .1f / Mathf.Max(.001f, bw), height * .1f / Mathf.Max(.001f, bh)) * .9f;
        return (rotated ? new Vector3(-p.y, p.x, p.z) : p) * scale;
    }

    public void DrawCase(CaseItem item, int caseWidth, Vector2 origin)
    {
        var (w, h) = item.Size;
        var c = CaseModel.Cell(item.X, item.Y, caseWidth, origin);
        // Moves the fitted model to the center of its cell block, measured from the case's
        // horizontal middle, with a z shift of -0.025.
        var offset = new Vector3((item.X + w * .5f - caseWidth * .5f) * .1f, -(item.Y + h * .5f) * .1f, -.025f);
        for (int i = 0; i < positions.Length; i++)
        {
            var local = Fit(data.Positions[i], w, h, item.Rotated);
            var p = CaseModel.Project(local + offset, origin) - c;
            positions[i] = p; depth[i] = local.z;
            // Shade runs from 0.72, for normals perpendicular to z, up to 1.0 for normals along z.
            var n = data.Normals[i]; float light = .72f + .28f * Mathf.Abs(n.z);
            colors[i] = new(light, light, light);
        }
        Upload(!caseSorted); caseSorted = true;
    }

    public void DrawPreview(float width, float height, float angle) { DrawPreview(width, height, angle, 1f); }

    public void DrawPreview(float width, float height, float angle, float size) { DrawPreview(width, height, angle, size, -8f); }

    public void DrawPreview(float width, float height, float angle, float size, float pitch)
    {
        // Rebuilds are limited to 30 per second; calls in between leave the last upload showing.
        if (Time.unscaledTime < nextPreview) return;
        nextPreview = Time.unscaledTime + 1 / 30f;
        var q = Quaternion.Euler(pitch, angle, 0);
        // Fills 88% of the rectangle on its tighter axis, multiplied by size.
        float scale = Mathf.Min(width / Mathf.Max(.001f, data.Bounds.size.x),
            height / Mathf.Max(.001f, data.Bounds.size.y)) * .88f * size;
        for (int i = 0; i < positions.Length; i++)
        {
            var p = q * (data.Positions[i] - data.Bounds.center);
            positions[i] = new(width * .5f + p.x * scale, -height * .5f + p.y * scale);
            depth[i] = p.z;
            float light = .7f + .3f * Mathf.Abs((q * data.Normals[i]).z); colors[i] = new(light, light, light);
        }
        Upload();
    }

    /// <summary>
    /// Each surface's triangles are sorted by summed vertex depth, largest first, so the
    /// lowest-depth faces draw last.
    /// </summary>
    void Upload(bool sort = true)
    {
        foreach (var s in surfaces)
        {
            if (sort)
            {
                int faces = s.Triangles.Length / 3;
                var order = new int[faces];
                for (int i = 0; i < faces; i++) order[i] = i;
                Array.Sort(order, (a, b) => (depth[s.Triangles[b * 3]] + depth[s.Triangles[b * 3 + 1]] + depth[s.Triangles[b * 3 + 2]])
                    .CompareTo(depth[s.Triangles[a * 3]] + depth[s.Triangles[a * 3 + 1]] + depth[s.Triangles[a * 3 + 2]]));
                if (s.DrawTriangles == null || s.DrawTriangles.Length != s.Triangles.Length) s.DrawTriangles = new int[s.Triangles.Length];
                for (int i = 0; i < faces; i++)
                {
                    int from = order[i] * 3, to = i * 3;
                    s.DrawTriangles[to] = s.Triangles[from];
                    s.DrawTriangles[to + 1] = s.Triangles[from + 1];
                    s.DrawTriangles[to + 2] = s.Triangles[from + 2];
                }
            }
            var mesh = s.Mesh;
            // Without sorting, the triangles keep their last uploaded order and only vertices, UVs
            // and colors change.
            mesh.vertices = positions; mesh.uv = data.UV; mesh.colors = colors; if (sort) mesh.triangles = s.DrawTriangles; mesh.RecalculateBounds();
            s.Renderer.SetMesh(mesh);
        }
        // Surfaces are restacked by average vertex depth, highest first, so the lowest-average
        // surface ends up last and renders on top.
        if (sort) foreach (var s in surfaces.OrderByDescending(s => s.Triangles.Length == 0 ? 0 : s.Triangles.Average(i => depth[i]))) s.Renderer.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Destroys only this instance's meshes, materials and UI root; the shared cache and the
    /// textures from Assets are untouched.
    /// </summary>
    public void Dispose()
    {
        foreach (var s in surfaces) { UnityEngine.Object.Destroy(s.Mesh); UnityEngine.Object.Destroy(s.Material); }
        UnityEngine.Object.Destroy(root.gameObject);
    }
}
