/*
 * Harmony prefixes on PlayerControllerB take over grabbing, slot search, utility and discard input
 * for a player in the Leon suit, and postfixes on dropping and placing report each released object
 * to NativeInventory. Before a local Leon grab runs, the item must pass both a free native slot
 * and the case's capacity check. NativeItemMesh turns a prop's LOD0 meshes into a 256-pixel
 * software-rasterized image, then draws it on a quad fitted to the item's cells through
 * CaseModel's projection. NativeKnifeObjects finds a landmine or turret in a knife sweep on the
 * host and sends a packet naming it, and Apply lands the hit on such an object.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using Unity.Netcode;
using GameNetcodeStuff;
namespace RE4Company;
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class CaseNativePatches
{
    /// <summary>
    /// Returning true lets the vanilla grab run and false cancels it. Only the local Leon player
    /// outside a grab animation is handled, and only when a camera raycast within grabDistance
    /// meets a collider tagged PhysicsProp whose grabbable object is free.
    /// </summary>
    [HarmonyPatch("BeginGrabObject"), HarmonyPrefix]
    private static bool Begin(PlayerControllerB __instance, int ___interactableObjectsMask)
    {
        if (__instance != Controller.Player || Controller.Instance == null || !LeonSuit.IsLeon(__instance) || __instance.isGrabbingObjectAnimation) return true;
        Transform head = __instance.gameplayCamera.transform;
        if (!LeonReach.Raycast(new(head.position, head.forward), out var hit, __instance.grabDistance, ___interactableObjectsMask) || LeonReach.GrabTag(hit.collider) != "PhysicsProp") return true;
        var grabbable = hit.collider.GetComponentInParent<GrabbableObject>();
        if (grabbable == null || !grabbable.grabbable || grabbable.isHeld) return true;
        NativeInventory.Ensure(__instance);
        // A full row of native slots or a full attache case cancels the grab with a toast, so the
        // vanilla pickup never starts.
        if (Array.FindIndex(__instance.ItemSlots, item => item == null) < 0) { Controller.Instance.Toast("Native carry slots are full"); return false; }
        if (!NativeInventory.Fits(__instance, grabbable, Controller.Instance.State)) { Controller.Instance.Toast("Attache case is full"); return false; }
        NativeInventory.Ensure(__instance);
        int slot = Array.FindIndex(__instance.ItemSlots, item => item == null);
        // When the hand already holds something, selection moves to the first empty slot, so the
        // new pickup lands there instead of replacing the held item.
        if (slot >= 0 && __instance.currentlyHeldObjectServer != null) NativeInventory.Select(__instance.actualClientId, slot);
        // The current quick slot is remembered and the armed, aiming and manual-unequip state is
        // set before the vanilla grab is allowed to proceed.
        QuickSlots.RememberCurrent();
        Controller.Instance.Armed = false;
        Controller.Instance.Aiming = false;
        Controller.Instance.ManualUnequipped = true;
        return true;
    }

    /// <summary>
    /// Replaces the slot search for every Leon player, local or remote, and always skips the
    /// original method. The result is the first null slot, or -1 when none is free.
    /// </summary>
    [HarmonyPatch("FirstEmptyItemSlot"), HarmonyPrefix]
    private static bool Space(PlayerControllerB __instance, GrabbableObject __0, ref int __result)
    {
        GrabbableObject item = __0;
        if (!LeonSuit.IsLeon(__instance)) return true;
        NativeInventory.Ensure(__instance);
        // The local player's loadout comes from the Controller, and a remote player's comes from
        // the Session table by client id. An untracked player gets null and skips the fit check.
        Loadout state = __instance == Controller.Player ? Controller.Instance?.State
            : (Session.Instance != null && Session.Instance.Players.TryGetValue(__instance.actualClientId, out var tracked) ? tracked : null);
        // The case-fit check runs only for the local player outside the grab animation, because
        // Begin has already checked it for a grab that is in progress.
        if (__instance == Controller.Player && !__instance.isGrabbingObjectAnimation && item != null && state != null && !NativeInventory.Fits(__instance, item, state)) {
            __result = -1; Controller.Instance?.Toast("Attache case is full"); return false;
        }
        __result = Array.FindIndex(__instance.ItemSlots, i => i == null);
        return false;
    }

    /// <summary>
    /// Skips the vanilla utility-slot action only for the local Leon player; everyone else keeps
    /// the original behaviour.
    /// </summary>
    [HarmonyPatch("UseUtilitySlot_performed"), HarmonyPrefix]
    private static bool Utility(PlayerControllerB __instance) => __instance != Controller.Player || !LeonSuit.IsLeon(__instance);

    [HarmonyPatch("Discard_performed"), HarmonyPrefix]
    private static bool Discard(PlayerControllerB __instance) => __instance != Controller.Player || !LeonSuit.IsLeon(__instance);
}
/// <summary>
/// The fourth argument of SetObjectAsNoLongerHeld is the released object, and it is passed on to
/// NativeInventory.Released.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetObjectAsNoLongerHeld))]
internal static class NativeCaseDropComplete
{
    [HarmonyPostfix]
    private static void After(PlayerControllerB __instance, GrabbableObject __3) => NativeInventory.Released(__instance, __3);
}
/// <summary>
/// Placing an object on a surface reports the release the same way a drop does.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.PlaceGrabbableObject))]
internal static class NativeCasePlaceComplete
{
    [HarmonyPostfix] private static void After(PlayerControllerB __instance, GrabbableObject __3) => NativeInventory.Released(__instance, __3);
}
public sealed class NativeItemMesh : IDisposable
{
    /// <summary>
    /// Every submesh of one source mesh shares the P and UV arrays and has its own Indices.
    /// </summary>
    private sealed class Surface { public Vector3[] P = Array.Empty<Vector3>(); public Vector2[] UV = Array.Empty<Vector2>(); public int[] Indices = Array.Empty<int>(); public Texture2D? Texture; public Color Tint = Color.white; public bool Cutout; public float Cutoff; }
    /// <summary>
    /// Static cache of CPU-readable copies, keyed by source texture and shared by all instances.
    /// Only ClearCache frees it.
    /// </summary>
    private static readonly Dictionary<Texture, Texture2D> readable = new();
    /// <summary>
    /// extent holds the preview's width and height as fractions of its long side, so the long side
    /// is always 1.
    /// </summary>
    private readonly RectTransform root; private readonly Mesh quad; private readonly Material material; private readonly CanvasRenderer renderer; private readonly Texture2D image; private readonly Vector2 extent;
    private const int Resolution = 256;
    public NativeItemMesh(Transform parent, CaseItem item)
    {
        root = UiArt.Rect("LC case model: " + item.Kind, parent, 0, 0, 1, 1);
        root.anchorMax = root.anchorMin = new(0, 1); root.pivot = Vector2.zero; root.anchoredPosition = Vector2.zero;
        // A native item resolves its live object by NativeId. Any other item is drawn from the
        // flashlight prefab.
        GameObject? source = item.IsNative ? NativeInventory.Resolve(item.NativeId)?.gameObject : NativeInventory.FlashlightDefinition?.spawnPrefab;
        var surfaces = new List<Surface>(); bool first = true; Bounds bounds = new();
        if (source != null)
        {
            // Renderers that only appear in LOD1+ are the lower-detail meshes; only LOD0 is drawn.
            HashSet<Renderer> hidden = new();
            foreach (var group in source.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                foreach (Renderer renderer in lods.Skip(1).SelectMany(lod => lod.renderers))
                    if (renderer != null && !lods[0].renderers.Contains(renderer)) hidden.Add(renderer);
            }
            foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                var meshRenderer = filter.GetComponent<MeshRenderer>();
                if (meshRenderer != null && !hidden.Contains(meshRenderer) && filter.sharedMesh != null && meshRenderer.sharedMaterials.Length != 0)
                    Collect(filter.sharedMesh, filter.transform, meshRenderer.sharedMaterials);
            }
            // Some LC props use skinned poses; use their rendered pose.
            foreach (SkinnedMeshRenderer smr in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (hidden.Contains(smr) || smr.sharedMesh == null || smr.sharedMaterials.Length == 0) continue;
                // The baked mesh holds the skinned pose and is destroyed as soon as Collect has
                // read it.
                var mesh = new Mesh(); smr.BakeMesh(mesh); Collect(mesh, smr.transform, smr.sharedMaterials); UnityEngine.Object.Destroy(mesh);
            }

            void Collect(Mesh mesh, Transform transform, Material[] materials)
            {
                var data = NativeMeshData.Read(mesh); var vertices = data.Positions;
                for (int i = 0; i < vertices.Length; i++)
                {
                    // Each vertex is moved from its renderer's space into the source root's local
                    // space, so all parts share one frame and one bounds. The first vertex seeds
                    // the bounds.
                    vertices[i] = source.transform.InverseTransformPoint(transform.TransformPoint(vertices[i]));
                    if (first) { bounds = new(vertices[i], Vector3.zero); first = false; } else bounds.Encapsulate(vertices[i]);
                }
                for (int part = 0; part < mesh.subMeshCount; part++)
                {
                    // Submeshes beyond the material count reuse the last material, and a null
                    // material leaves its submesh undrawn.
                    var material = materials[Math.Min(part, materials.Length - 1)]; if (material == null) continue;
                    // Texture slots are tried in order: HDRP _BaseColorMap, then URP _BaseMap,
                    // then legacy _MainTex.
                    Texture? texture = material.HasProperty("_BaseColorMap") ? material.GetTexture("_BaseColorMap") : material.HasProperty("_BaseMap") ? material.GetTexture("_BaseMap") : material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
                    Color color = material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
                    // Tint alpha is forced to 1, so only texture alpha can drive the cutout test
                    // in Rasterize.
                    color.a = 1;
                    surfaces.Add(new() { P = vertices, UV = data.UV, Indices = data.Parts[part], Texture = Readable(texture), Tint = color, Cutout = material.IsKeywordEnabled("_ALPHATEST_ON"), Cutoff = material.HasProperty("_AlphaCutoff") ? material.GetFloat("_AlphaCutoff") : 0.5f });
                }
            }
        }
        image = Rasterize(surfaces, bounds, item, out extent);
        material = new Material(Shader.Find("UI/Default")) { mainTexture = image };
        renderer = root.gameObject.AddComponent<CanvasRenderer>(); renderer.materialCount = 1; renderer.SetMaterial(material, 0); renderer.SetTexture(image);
        quad = new() { name = "Native case depth-rendered preview" };
        // The UV order matches the corner order in Draw: top-left, top-right, bottom-right,
        // bottom-left.
        quad.vertices = new Vector3[4]; quad.uv = new[] { new Vector2(0, 1), new(1, 1), new(1, 0), new(0, 0) };
        quad.triangles = new[] { 0, 1, 2, 0, 2, 3 }; quad.colors = Enumerable.Repeat(Color.white, 4).ToArray();
        // If no surface was collected, the item's Kind is shown as a text label in place of the
        // blank image.
        if (surfaces.Count == 0) UiArt.Text(root, item.Kind, 2, 0, 100, 35, 16);
    }
    private static Texture2D? Readable(Texture? texture)
    {
        if (texture == null) return null; if (readable.TryGetValue(texture, out var existing)) return existing;
        // Material textures are not necessarily CPU-readable. Blit to a capped temporary RT and read
        // that back; shared material assets are never modified.
        var oldRt = RenderTexture.active; RenderTexture? target = null;
        try {
            // Each side is capped at 512 without keeping the aspect ratio, so a 2048×1024 texture
            // becomes 512×512. UV sampling still covers the whole texture.
            int width = Math.Min(512, texture.width), height = Math.Min(512, texture.height);
            target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(texture, target); RenderTexture.active = target;
            var result = new Texture2D(width, height, TextureFormat.RGBA32, false);
            result.ReadPixels(new Rect(0, 0, width, height), 0, 0); result.Apply();
            // The wrap mode is copied so UVs outside 0..1 repeat or clamp as they do on the
            // source.
            result.wrapMode = texture.wrapMode; readable[texture] = result; return result;
        } finally { RenderTexture.active = oldRt; if (target != null) RenderTexture.ReleaseTemporary(target); }
    }
    private static Texture2D Rasterize(List<Surface> surfaces, Bounds bounds, CaseItem item, out Vector2 extent)
    {
        // yaw turns the model about Y when it is deeper than it is wide. For example, bounds of
        // 0.2×0.1×0.6 give yaw, with axisWidth 0.6 and height 0.1.
        bool yaw = bounds.size.z > bounds.size.x;
        float axisWidth = yaw ? bounds.size.z : bounds.size.x, height = bounds.size.y;
        // A flashlight, or a native item whose grid height exceeds its width, is stood upright
        // when its silhouette is wider than tall. In the example, 0.6 > 0.1 swaps to axisWidth 0.1
        // and height 0.6, giving extent (0.167, 1).
        bool tall = (!item.IsNative || item.NativeHeight > item.NativeWidth) && axisWidth > height;
        if (tall) (height, axisWidth) = (axisWidth, height);
        float longSide = Mathf.Max(0.001f, Mathf.Max(axisWidth, height)); extent = new(axisWidth / longSide, height / longSide);
        // The long side maps to 244 pixels, leaving a 6-pixel margin on each edge. The 0.001 floor
        // above keeps empty bounds from dividing by zero.
        float scale = (Resolution - 12f) / longSide;
        // Pixels start as transparent black and depth starts at infinity; the smallest z wins the
        // depth test.
        var pixels = new Color[Resolution * Resolution]; var depth = Enumerable.Repeat(float.PositiveInfinity, pixels.Length).ToArray();
        foreach (var surface in surfaces)
        {
            Vector3[] vertices = new Vector3[surface.P.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 p = surface.P[i] - bounds.center;
                // Rotates (x, z) to (z, -x), bringing the longer horizontal axis onto x.
                if (yaw) p = new(p.z, p.y, -p.x);
                // Rotates 90° in the image plane and recentres the model on the image centre.
                if (tall) p = new(-p.y, p.x, p.z);
                vertices[i] = p * scale + new Vector3(Resolution * .5f, Resolution * .5f, 0);
            }
            for (int i = 0; i + 2 < surface.Indices.Length; i += 3)
            {
                int a = surface.Indices[i], b = surface.Indices[i + 1], c = surface.Indices[i + 2];
                Vector3 p = vertices[a], q = vertices[b], r = vertices[c];
                // This is twice the signed screen area. Near-zero triangles seen edge-on are
                // skipped, and dividing by the signed value keeps the weights valid for either
                // winding, so both faces are drawn.
                float denominator = (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
                if (Mathf.Abs(denominator) < .0001f) continue;
                int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(p.x, Mathf.Min(q.x, r.x))), 0, Resolution - 1);
                int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(p.x, Mathf.Max(q.x, r.x))), 0, Resolution - 1);
                int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(p.y, Mathf.Min(q.y, r.y))), 0, Resolution - 1);
                int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(p.y, Mathf.Max(q.y, r.y))), 0, Resolution - 1);
                Vector3 normal = Vector3.Cross(q - p, r - p).normalized;
                // Shading from a fixed light direction uses the absolute dot product, so both
                // faces are lit. Brightness ranges from 0.55 to 1.
                float facing = .55f + .45f * Mathf.Abs(Vector3.Dot(normal, new Vector3(-.25f, .4f, -1).normalized));
                for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
                {
                    // Coverage is sampled at the pixel centre.
                    float cx = x + .5f, cy = y + .5f;
                    // wq weights vertex q and wr weights r, and the depth and UV blends below use
                    // them in that order.
                    float wq = ((cx - p.x) * (r.y - p.y) - (cy - p.y) * (r.x - p.x)) / denominator;
                    float wr = ((q.x - p.x) * (cy - p.y) - (q.y - p.y) * (cx - p.x)) / denominator;
                    float wp = 1 - wq - wr;
                    // A negative weight means the pixel centre lies outside the triangle.
                    if (wp < 0 || wq < 0 || wr < 0) continue;
                    int offset = y * Resolution + x; float z = wp * p.z + wq * q.z + wr * r.z;
                    if (z >= depth[offset]) continue;
                    Color color = surface.Tint;
                    // Texturing is applied only when the UV array matches the vertex count;
                    // otherwise the flat tint is used.
                    if (surface.Texture != null && surface.UV.Length == vertices.Length)
                    {
                        Vector2 uv = surface.UV[a] * wp + surface.UV[b] * wq + surface.UV[c] * wr;
                        color *= surface.Texture.GetPixelBilinear(uv.x, uv.y);
                    }
                    // Only alpha-clipped pixels disappear; soft transparent surfaces stay.
                    if (surface.Cutout && color.a < surface.Cutoff) continue;
                    // Every drawn pixel ends fully opaque, and the depth buffer records it for
                    // later triangles.
                    color.r *= facing; color.g *= facing; color.b *= facing; color.a = 1; pixels[offset] = color; depth[offset] = z;
                }
            }
        }
        var output = new Texture2D(Resolution, Resolution, TextureFormat.RGBA32, false) { name = "LC item case preview", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        output.SetPixels(pixels); output.Apply(); return output;
    }
    public void Draw(CaseItem item, int caseWidth, Vector2 origin)
    {
        // Size is in grid cells, and one cell spans 0.1 units in case space.
        var (w, h) = item.Size;
        Vector2 target = CaseModel.Cell(item.X, item.Y, caseWidth, origin);
        float horizontal = item.Rotated ? extent.y : extent.x, vertical = item.Rotated ? extent.x : extent.y;
        // Fits the content's extent inside its cells at 0.095 per cell, just under the cell size.
        // For example, a 2×1 item with extent (1, 0.25) gets min(2, 4) × 0.095 = 0.19.
        float scale = Mathf.Min(w / Mathf.Max(.01f, horizontal), h / Mathf.Max(.01f, vertical)) * .095f;
        // This is the item's centre in case space: x is centred on the case width, y runs
        // downward, and z sits slightly in front of the case.
        Vector3 world = new((item.X + w * .5f - caseWidth * .5f) * .1f, -(item.Y + h * .5f) * .1f, -.035f);
        Vector3[] corners = {new(-scale * .5f, scale * .5f, 0), new(scale * .5f, scale * .5f, 0), new(scale * .5f, -scale * .5f, 0), new(-scale * .5f, -scale * .5f, 0)};
        for (int i = 0; i < 4; i++) {
            // A rotated item turns the quad 90°, which is why the horizontal and vertical extents
            // swap above.
            Vector3 p = corners[i]; if (item.Rotated) p = new(-p.y, p.x, 0);
            corners[i] = CaseModel.Project(world + p, origin) - target;
        }
        quad.vertices = corners; quad.RecalculateBounds(); renderer.SetMesh(quad);
    }
    /// <summary>
    /// Frees only what this instance created; the shared readable-texture cache stays.
    /// </summary>
    public void Dispose() { UnityEngine.Object.Destroy(quad); UnityEngine.Object.Destroy(material); UnityEngine.Object.Destroy(image); UnityEngine.Object.Destroy(root.gameObject); }
    /// <summary>
    /// Existing previews are unaffected, because their pixels were already rasterized into their
    /// own images.
    /// </summary>
    public static void ClearCache() { foreach (var texture in readable.Values) UnityEngine.Object.Destroy(texture); readable.Clear(); }
}
public static class NativeKnifeObjects
{
    public static bool Hit(ulong client, PlayerControllerB player, Vector3 direction)
    {
        // Only the host searches; clients always get false.
        if (!Session.Host) return false;
        Vector3 origin = Controller.CombatOrigin(player);
        // Sweeps a 0.5-radius sphere 2.2 units along the swing against all layers, including
        // triggers, nearest hit first.
        foreach (RaycastHit h in Physics.SphereCastAll(origin, .5f, direction, 2.2f, -1, QueryTriggerInteraction.Collide)
            .OrderBy(h => h.distance))
        {
            var enemy = h.collider.GetComponentInParent<EnemyAI>();
            // A living enemy met before any mine or turret ends the search with false.
            if (enemy != null && !enemy.isEnemyDead) return false;
            var mine = h.collider.GetComponentInParent<Landmine>();
            var turret = h.collider.GetComponentInParent<Turret>();
            NetworkBehaviour? target = mine != null ? mine : turret != null ? turret : null;
            // Anything that is neither a mine nor a turret, an unspawned object and an exploded
            // mine are all passed over.
            if (target == null || !target.IsSpawned || mine != null && mine.hasExploded) continue;
            // A hit behind world geometry is ignored, so blades cannot reach through walls.
            if (Physics.Linecast(origin, h.point, Controller.WorldMask, QueryTriggerInteraction.Ignore)) continue;
            // Only the nearest valid target is sent. The Client field carries its network object
            // id and Point carries the swing direction.
            Session.Instance!.Deliver(client, new Packet { Op = "nativeknifeobject", Client = target.NetworkObjectId, Point = direction });
            return true;
        }
        return false;
    }
    public static void Apply(NetworkObject root, Vector3 direction)
    {
        var mine = root.GetComponent<Landmine>(); var turret = root.GetComponent<Turret>();
        // An unexploded mine takes precedence; the turret branch runs only when there is no live
        // mine on the object.
        if (mine != null && !mine.hasExploded) ((IHittable)mine).Hit(1, direction, Controller.Player, true);
        else if (turret != null) ((IHittable)turret).Hit(1, direction, Controller.Player, true);
    }
}
