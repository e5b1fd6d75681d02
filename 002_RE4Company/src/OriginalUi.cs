/*
 * Builds a Unity UI tree from a JSON unit table under a 640x480 root, resolves sprites from merged
 * texture registries, and lays out and animates every unit each time Draw runs. The constructor
 * checks that the table is not empty and that unit numbers are unique, then merges the registries,
 * with later ones replacing earlier IDs. It then creates a RectTransform for each unit, plus an
 * Image for textured ones, links parents by unit number, sorts the nodes by level and sets the
 * sibling order. Callers change Node fields such as Visible, Frame, Position and Color through
 * Mark or Nodes, then call Draw to apply them. Draw evaluates each unit's curves, composes the
 * result with its parent's world values and writes it to the Rect and Image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace RE4Company;

/// <summary>
/// Draw only uses a path of kind 1 with exactly two points, treated as a straight line between
/// them.
/// </summary>
[Serializable] public sealed class UiPath { public int kind; public Vector3[] points = Array.Empty<Vector3>(); }
/// <summary>
/// Draw reads curves[0..3] as position, scale, color and rotation channels, and loop bits 1, 2, 4
/// and 8 turn on looping for each of those channels.
/// </summary>
[Serializable] public sealed class UiUnit
{
    public int flags, mark, number, level, parent, row, kind, texture, anchor, loop, scaleMode, axis, reverse, blend, transfer, mask, textureFlags;
    public Vector3 position, rotation;
    public float width, height;
    public Vector3[] vertices = Array.Empty<Vector3>();
    public int[] color = Array.Empty<int>(), colorEnd = Array.Empty<int>();
    public UiPath[] paths = Array.Empty<UiPath>();
    public UiCurve[] curves = Array.Empty<UiCurve>();
}
[Serializable] public sealed class UiTable { public UiUnit[] units = Array.Empty<UiUnit>(); }
[Serializable] public sealed class UiTexture { public int id; public string[] frames = Array.Empty<string>(); }
[Serializable] public sealed class UiTextures { public UiTexture[] textures = Array.Empty<UiTexture>(); }

public sealed class OriginalUi
{
    /// <summary>
    /// Position, Rotation, Color, Visible and Frame are the base values that callers edit, and the
    /// World fields are recomputed from the parent on each Draw.
    /// </summary>
    public sealed class Node
    {
        public UiUnit Data;
        public RectTransform Rect;
        public Image Image;
        public Node Parent;
        public bool Visible = true;
        public int Frame;
        public Vector3 Position, Rotation;
        internal Vector3 WorldPosition;
        internal Quaternion WorldRotation;
        public Color Color = Color.white;
        internal Color WorldColor;
    }

    private static Material additive;
    /// <summary>
    /// Records that a shader lookup has already happened, so a failed lookup is not retried and
    /// Additive keeps returning null.
    /// </summary>
    private static bool additiveChecked;

    // SokuDrive Graph.xml opens graph/sprite_v2.sendai as Additive and RE4 AP8 SetBlendMode
    // samples base_texture through Source*Source + One*Dest; Custom gets RGB*A from _TintColor.
    private static Material Additive()
    {
        if (additive != null || additiveChecked)
        {
            return additive;
        }
        additiveChecked = true;
        // Tries three shader names in turn and uses the first one that is found.
        Shader shader = Shader.Find("Custom/Additive (Soft, Tintable)") ??
            Shader.Find("Legacy Shaders/Particles/Additive (Soft)") ?? Shader.Find("Legacy Shaders/Particles/Additive");
        if (shader == null)
        {
            return null;
        }
        additive = new Material(shader) { name = "RE4 sprite SrcAlpha One" };
        if (additive.HasProperty("_TintColor"))
        {
            additive.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        }
        // Custom's flag defaults on; it distorts texture coordinates while softening intersections.
        if (additive.HasProperty("_JitterMultiplier"))
        {
            additive.SetFloat("_JitterMultiplier", 0);
        }
        if (additive.HasProperty("_Turbulence"))
        {
            additive.SetFloat("_Turbulence", 0);
        }
        additive.DisableKeyword("SOFTPARTICLES_ON");
        // Keeps the shared static material alive across scene loads, because the cached reference
        // outlives any single scene.
        UnityEngine.Object.DontDestroyOnLoad(additive);
        return additive;
    }

    public readonly RectTransform Root;
    public readonly Dictionary<int, Node> Nodes = new();
    /// <summary>
    /// Holds only the first node seen for each mark; later units with the same mark can only be
    /// reached through Nodes.
    /// </summary>
    private readonly Dictionary<int, Node> marks = new();
    /// <summary>
    /// Keyed by texture ID and the already clamped frame index.
    /// </summary>
    private readonly Dictionary<(int Id, int Frame), Sprite> spriteCache = new();
    private readonly Dictionary<int, UiTexture> textures;
    private readonly Node[] ordered;
    private readonly string tableName;

    public OriginalUi(Transform parent, string table, string registry)
    {
        tableName = table;
        UiTable data = Read<UiTable>(table);
        if (data.units == null || data.units.Length == 0)
        {
            throw new InvalidDataException("No units in original UI table: " + table);
        }
        // Unit numbers key both Nodes.Add and the parent lookup, so a duplicate number is rejected
        // here.
        if (data.units.Select(u => u.number).Distinct().Count() != data.units.Length)
        {
            throw new InvalidDataException("Duplicate unit numbers in original UI table: " + table);
        }
        // ToDictionary throws if hud_textures repeats an ID; after that, common textures and then
        // the registry overwrite any matching IDs.
        textures = Read<UiTextures>("hud_textures").textures.ToDictionary(t => t.id);
        foreach (UiTexture t in Read<UiTextures>("common_textures").textures)
        {
            textures[t.id] = t;
        }
        // Models/scene use the item sheet from ITEM.RDT; the remaining rows belong to attach7.rdw.
        foreach (UiTexture t in Read<UiTextures>(registry).textures)
        {
            textures[t.id] = t;
        }

        // graph2d.sendai views a 640x480 orthographic viewport; UiUnit.position is view space.
        Root = UiArt.Rect("Original " + table, parent, 0, 0, 640, 480);
        // Centered anchors and pivot make view-space positions measured from the middle of the
        // 640x480 area.
        Root.pivot = Root.anchorMin = Root.anchorMax = new Vector2(0.5f, 0.5f);
        Root.anchoredPosition = Vector2.zero;

        foreach (UiUnit u in data.units)
        {
            // Negative sizes become 0, and the object name shows the mark in two-digit hex.
            RectTransform rect = UiArt.Rect($"ID {u.mark:X2} / unit {u.number}", Root, 0, 0, Mathf.Max(0, u.width), Mathf.Max(0, u.height));
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // The low four bits of anchor pick the pivot; anchor 0x12 gives 2, which is top-right,
            // and any value outside 1..4 gives the center.
            rect.pivot = (u.anchor & 15) switch
            {
                1 => new Vector2(0, 1),
                2 => new Vector2(1, 1),
                3 => new Vector2(1, 0),
                4 => Vector2.zero,
                _ => new Vector2(0.5f, 0.5f),
            };
            Node node = new() { Data = u, Rect = rect, Position = u.position, Rotation = u.rotation, Color = ColorOf(u.color) };
            // Only kind 0 units with a known texture get an Image; the others stay plain
            // transforms, so Draw skips their color and sprite.
            if (u.kind == 0 && textures.ContainsKey(u.texture))
            {
                node.Image = rect.gameObject.AddComponent<Image>();
                node.Image.raycastTarget = false;
                node.Image.sprite = Texture(u.texture);
            }
            Nodes.Add(u.number, node);
            marks.TryAdd(u.mark, node);
        }
        foreach (Node n in Nodes.Values)
        {
            // A parent of 255 marks a root; any other value must be a unit number in this table,
            // or the indexer throws KeyNotFoundException.
            if (n.Data.parent != 255)
            {
                n.Parent = Nodes[n.Data.parent];
            }
        }
        // OrderBy is stable, so units on the same level keep their table order.
        ordered = Nodes.Values.OrderBy(n => n.Data.level).ToArray();
        // Original POBJ tasks inherit each TSAMP's task priority and draw in exact scheduler order.
        void Stack(Node n)
        {
            n.Rect.SetAsLastSibling();
            foreach (Node c in Nodes.Values.Where(w => w.Parent == n).Reverse())
            {
                Stack(c);
            }
        }
        // The scheduler executes each newly woken task immediately. A lower same-level TSAMP woken
        // later therefore precedes an earlier sibling entirely, including their whole POBJ chains.
        foreach (Node n in Nodes.Values.Where(n => n.Parent == null).Reverse())
        {
            // For roots A then B in the table, B is stacked first and A last, giving the order B,
            // B's subtree, A, A's subtree, so A's whole chain draws over B's.
            Stack(n);
        }
        // Places every unit at frame 0 with its curves applied.
        Draw(0);
    }

    /// <summary>
    /// Loads ui/original/&lt;name&gt;.json from the plugin's asset path.
    /// </summary>
    public static T Read<T>(string name) => UiDataJson.Read<T>(File.ReadAllText(Path.Combine(Plugin.AssetPath, "ui", "original", name + ".json")), name);
    /// <summary>
    /// Expects at least four channels on a 0..255 scale; {255, 128, 0, 255} gives roughly (1, 0.5,
    /// 0, 1).
    /// </summary>
    public static Color ColorOf(int[] c) => new(c[0] / 255f, c[1] / 255f, c[2] / 255f, c[3] / 255f);
    /// <summary>
    /// Fails loudly, and lists every mark in the table to help trace the missing one.
    /// </summary>
    public Node Mark(int mark) => marks.TryGetValue(mark, out Node n) ? n : throw new InvalidDataException($"UI {tableName} missing mark {mark}; decoded marks: {string.Join(",", Nodes.Values.Select(n => n.Data.mark))}");
    /// <summary>
    /// Returns null when the ID is unknown or has no frames; frame 5 of a three-frame texture
    /// clamps to index 2.
    /// </summary>
    public Sprite Texture(int id, int frame = 0)
    {
        if (!textures.TryGetValue(id, out UiTexture t) || t.frames.Length == 0)
        {
            return null;
        }
        int index = Mathf.Clamp(frame, 0, t.frames.Length - 1);
        var key = (id, index);
        if (spriteCache.TryGetValue(key, out Sprite cached))
        {
            return cached;
        }
        Sprite sprite = UiArt.Sprite("original/" + t.frames[index]);
        spriteCache[key] = sprite;
        return sprite;
    }
    /// <summary>
    /// Has no effect until the next Draw, which then hides the descendants as well; an unknown mark
    /// throws.
    /// </summary>
    public void Hide(params int[] marks)
    {
        foreach (int m in marks)
        {
            Mark(m).Visible = false;
        }
    }

    /// <summary>
    /// With animate false, each node shows its base position, rotation and color at unit scale.
    /// </summary>
    public void Draw(float frame, bool animate = true)
    {
        foreach (Node n in ordered)
        {
            UiUnit u = n.Data;
            Vector3 pos = n.Position, rot = n.Rotation;
            Color color = n.Color;
            Vector3 scale = Vector3.one;
            if (animate)
            {
                // Source restarts each ATTR_ANIM curve independently at its own start_frame.
                if (u.paths.Length > 0 && u.paths[0].kind == 1 && u.paths[0].points.Length == 2 && u.curves[0].keys.Length > 0)
                {
                    // Adds the path's span times the curve value to the base position, so a value
                    // of 0.5 lands halfway between the two points.
                    pos += (u.paths[0].points[1] - u.paths[0].points[0]) * u.curves[0].At(frame, (u.loop & 1) != 0);
                }
                if (u.curves[1].keys.Length > 0)
                {
                    float v = u.curves[1].At(frame, (u.loop & 2) != 0);
                    // Scale mode bit 16 scales only x, bit 32 only y, and otherwise x and y
                    // together; v = 2 with bit 16 gives (2, 1, 1).
                    scale = (u.scaleMode & 16) != 0 ? new Vector3(v, 1, 1) : (u.scaleMode & 32) != 0 ? new Vector3(1, v, 1) : new Vector3(v, v, 1);
                }
                if (u.curves[2].keys.Length > 0)
                {
                    float v = u.curves[2].At(frame, (u.loop & 4) != 0);
                    // If colorEnd has any nonzero channel, the color is interpolated from base to
                    // end without clamping; otherwise v becomes alpha on a 0..255 scale, so 128 is
                    // about 0.5.
                    color = u.colorEnd.Any(value => value != 0) ? Color.LerpUnclamped(n.Color, ColorOf(u.colorEnd), v) : new Color(color.r, color.g, color.b, v / 255f);
                }
                if (u.curves[3].keys.Length > 0)
                {
                    float v = u.curves[3].At(frame, (u.loop & 8) != 0);
                    // Axis 0 sets x, 1 sets y and any other value sets z, in degrees as
                    // Quaternion.Euler expects.
                    if (u.axis == 0) rot.x = v;
                    else if (u.axis == 1) rot.y = v;
                    else rot.z = v;
                }
            }
            // Uses the parent's world values from this pass, which relies on the level sort
            // placing parents before children; scale is not inherited.
            n.WorldPosition = (n.Parent?.WorldRotation ?? Quaternion.identity) * pos + (n.Parent?.WorldPosition ?? Vector3.zero);
            n.WorldRotation = (n.Parent?.WorldRotation ?? Quaternion.identity) * Quaternion.Euler(rot);
            n.WorldColor = color * (n.Parent?.WorldColor ?? Color.white);
            bool visible = n.Visible;
            // A node is shown only if it and every ancestor are Visible.
            for (Node ancestor = n.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                visible = visible && ancestor.Visible;
            }
            n.Rect.gameObject.SetActive(visible);
            n.Rect.anchoredPosition = n.WorldPosition;
            n.Rect.localRotation = n.WorldRotation;
            n.Rect.localScale = scale;
            if (n.Image != null)
            {
                n.Image.color = n.WorldColor;
                n.Image.sprite = Texture(u.texture, n.Frame);
                // Other blend values never change the material here.
                if (u.blend == 1)
                {
                    n.Image.material = Additive();
                }
            }
        }
    }
}
