/*
 * Client-side pieces for a game mod's RE4-style mode: a smoothed over-the-shoulder combat camera,
 * a lazily loaded item artwork catalog, a gradient menu backdrop, a key-unlock flow for locked
 * doors, a projected 3D attache case mesh drawn on a UI canvas, and pointer snapping and popup
 * menu placement rules. Door unlocking spans both ends of a session. The local player's
 * hold-interact is intercepted and throttled into a "casekey" request. The host revalidates reach
 * and line of sight and unlocks the door. It then sends a "consumekey" packet back, and that
 * client destroys the key from its slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace RE4Company;

/// <summary>
/// Holds one smoothed camera position and look target across frames, for one player at a time;
/// owner set to ulong.MaxValue means no capture framing is active.
/// </summary>
internal static class CaptureView // Third-person combat crossing.
{
    static ulong owner = ulong.MaxValue;
    static Vector3 position, target;
    static float at;

    /// <summary>
    /// Returns false, after restoring the camera once if a capture had been active, when no
    /// two-vector capture exists; otherwise moves and aims the gameplay camera itself and returns
    /// true.
    /// </summary>
    public static bool Apply(PlayerControllerB p) // Adaptive capture/body framing.
    {
        var capture = CombatImpact.CaptureCamera?.Invoke(p.actualClientId);
        // The capture pair is read as [0] a world point to look toward and [1] a body-local offset
        // for the camera; any other length is treated as no capture.
        if (capture == null || capture.Length != 2) { if (owner != ulong.MaxValue) OriginalCamera.Reset(); owner = ulong.MaxValue; return false; }
        var combatOrigin = Controller.CombatOrigin(p);
        var visualRoot = Avatars.LocalVisualRoot;
        var visualRig = visualRoot == null ? null : visualRoot.GetComponentInChildren<Re4Rig>();
        var visualHead = visualRig == null ? null : visualRig.Bone(4);
        if (visualHead != null) combatOrigin = visualHead.position; // Hides the visible head without pan/crossing.
        // The focus is the midpoint of the head (or combat origin) and the capture point, e.g.
        // (0,1.6,0) and (2,1,0) give (1,1.3,0).
        var focus = (combatOrigin + capture[0]) * .5f;
        var boom = 1.3600353f; // Keeps framing.
        // Orbit around the body while keeping the same focus.
        var bodyPosition = p.transform.position + p.thisPlayerBody.rotation * (capture[1] * boom);
        // Re-seeds from the current camera pose when the player changes or Apply has not run for
        // over 0.2 s, so the blend never starts from a stale position.
        if (owner != p.actualClientId || Time.time - at > .2f) { OriginalCamera.Reset(); owner = p.actualClientId; position = p.gameplayCamera.transform.position; target = focus; }
        // Frame-rate independent smoothing: at 60 fps blend is about 1-0.9^0.5 ≈ 0.051, at 30 fps
        // exactly 0.1, so two 60 fps frames match one 30 fps frame; capping deltaTime at 0.2 s
        // limits one step to about 0.47.
        var blend = 1f - Mathf.Pow(.9f, 30f * Mathf.Min(Time.deltaTime, .2f));
        position = Vector3.Lerp(position, bodyPosition, blend); target = Vector3.Lerp(target, focus, blend); at = Time.time;
        // The margin is 0.25 × 1.36 ≈ 0.34 units of clearance kept between camera and walls.
        var direction = position - target; var distance = direction.magnitude; var margin = .25f * boom;
        var clamped = position;
        // Casts from the target to a point one margin past the camera; on a hit the camera sits
        // one margin in front of it toward the target. The distance guard avoids dividing by a
        // near-zero length.
        if (distance > .001f && Physics.Linecast(target, position + direction / distance * margin, out var hit, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            clamped = hit.point - direction / distance * margin; // Body-side wall clamp.
        var camera = p.gameplayCamera; camera.transform.position = clamped;
        // Skips re-aiming when camera and target coincide, since LookRotation needs a non-zero
        // direction.
        if ((target - clamped).sqrMagnitude > .001f) camera.transform.rotation = Quaternion.LookRotation(target - clamped, Vector3.up);
        camera.fieldOfView = 55f; // Returns to the original game scale.
        return true;
    }
}

/// <summary>
/// One catalog row read from JSON; Get rejects any row whose width, height or pixelsPerCell is not
/// positive.
/// </summary>
[Serializable]
public sealed class CaseArtworkEntry // Native image catalog.
{
    public string kind = "";
    public string file = "";
    public int width, height, pixelsPerCell, padding;
}

[Serializable]
public sealed class CaseArtworkCatalog
{
    public CaseArtworkEntry[] items = Array.Empty<CaseArtworkEntry>();
}

public static class CaseArtwork
{
    /// <summary>
    /// Loaded once on first Get; a missing file caches an empty dictionary, so later calls never
    /// retry. ToDictionary throws if two rows share a kind.
    /// </summary>
    static Dictionary<string, CaseArtworkEntry> entries;
    public static CaseArtworkEntry Get(string kind)
    {
        if (entries == null)
        {
            var path = Path.Combine(Plugin.AssetPath, "ui", "inventory_images.json");
            entries = File.Exists(path)
                ? UiDataJson.Read<CaseArtworkCatalog>(File.ReadAllText(path), "original case artwork").items.ToDictionary(entry => entry.kind)
                : new Dictionary<string, CaseArtworkEntry>();
        }
        // Returns null both for an unknown kind and for rows with zero or negative sizes.
        return entries.TryGetValue(kind, out var result) && result.width > 0 && result.height > 0 && result.pixelsPerCell > 0 ? result : null;
    }
}
/// <summary>
/// Draws a vertical gradient of four rows of two vertices each; the attache flag only changes the
/// colour of the lower two rows.
/// </summary>
internal sealed class CaseBackdrop : MaskableGraphic // Original-style 3D menu backdrop.
{
    bool attache;
    /// <summary>
    /// Marks the mesh dirty only on an actual change, so repeated calls with the same value cost no
    /// rebuild.
    /// </summary>
    internal void SetCase(bool value) { if (attache != value) { attache = value; SetVerticesDirty(); } }
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear(); var r = GetPixelAdjustedRect();
        void Row(float y, Color tint) { mesh.AddVert(new Vector3(r.xMin, y), tint, Vector2.zero); mesh.AddVert(new Vector3(r.xMax, y), tint, Vector2.zero); }
        var top = attache ? new Color(.008f, .012f, .014f, .78f) : Color.black;
        var bottom = Color.black;
        // Rows sit at yMin, the centre and 90% of the height, then yMax. The "top" colour fills
        // yMin to the centre, fades to black by 90%, and the last 10% stays black.
        Row(r.yMin, top); Row(r.center.y, top); Row(r.yMin + r.height * .9f, bottom); Row(r.yMax, bottom);
        // Row k owns vertices 2k (left) and 2k+1 (right); each of the three bands between rows is
        // two triangles.
        mesh.AddTriangle(0, 2, 1); mesh.AddTriangle(1, 2, 3); mesh.AddTriangle(2, 4, 3); mesh.AddTriangle(3, 4, 5); mesh.AddTriangle(4, 6, 5); mesh.AddTriangle(5, 6, 7);
    }
}

/// <summary>
/// TryInteract and TryDoor run on the requesting client and send a throttled request; Unlock runs
/// on the host; Consume runs on the client that receives the consumekey packet.
/// </summary>
public static class CaseKeys // Native locked-door unlock.
{
    /// <summary>
    /// Host-side set of keys already used for an unlock, so a second request arriving before the
    /// key is destroyed picks a different carried key.
    /// </summary>
    static readonly HashSet<GrabbableObject> spentKeys = new();
    /// <summary>
    /// nextRequest, lastDoor and lastBehaviour throttle repeat requests for the same door to one
    /// per 0.4 s of unscaled time.
    /// </summary>
    static float nextRequest;
    static ulong lastDoor;
    static int lastBehaviour = -1;

    /// <summary>
    /// Entry from the hold-interact patch: needs a carried KeyItem and a pointed object resolving
    /// to a door, and passes the rest to TryDoor. trace only adds a log line on failure.
    /// </summary>
    public static bool TryInteract(PlayerControllerB player, bool trace = false)
    {
        if (player != Controller.Player || !LeonSuit.IsLeon(player) || Controller.Instance.InputOverlay) return false;
        if (!NativeInventory.Carried(player).Any(c => c.Item1 is KeyItem)) return false;
        var target = InteractionSelection.Resolve(player);
        if (target.Kind != InteractionTargetKind.Object || !target.Pointed || target.Collider == null) return false;
        if (TryDoor(player, Resolve(target.Collider.transform))) return true;
        if (trace) Plugin.Log("Case key interaction: carried key found, but no eligible locked door in reach.");
        return false;
    }

    public static bool LockedHover(PlayerControllerB player)
    {
        var trigger = player.hoveringOverTrigger;
        var door = trigger == null ? null : Resolve(trigger.transform);
        return door != null && door.isLocked;
    }

    /// <summary>
    /// Lookup order: a DoorLock on the hit transform, then the door a parent TriggerPointToDoor
    /// points to, then a DoorLock on any parent.
    /// </summary>
    static DoorLock Resolve(Transform target) => target.GetComponent<DoorLock>()
        ?? target.GetComponentInParent<TriggerPointToDoor>()?.pointToDoor
        ?? target.GetComponentInParent<DoorLock>();

    /// <summary>
    /// Resets the spent-key set and the throttle so the next request for any door is sent at once.
    /// </summary>
    public static void Clear() { spentKeys.Clear(); nextRequest = 0f; lastDoor = 0; lastBehaviour = -1; }

    /// <summary>
    /// A true result means the interaction was taken over. It stays true while a request is
    /// throttled, so the native hold keeps being skipped for that door.
    /// </summary>
    public static bool TryDoor(PlayerControllerB player, DoorLock door)
    {
        if (player != Controller.Player || player.isPlayerDead || !player.isPlayerControlled || !LeonSuit.IsLeon(player)
            || Controller.Instance.InputOverlay || door == null || !door.isLocked || door.isPickingLock) return false;
        // Third/first-person key unlock must not use camera aim.
        var target = InteractionSelection.Resolve(player);
        if (target.Kind != InteractionTargetKind.Object || !target.Pointed || target.Collider == null
            || Resolve(target.Collider.transform) != door) return false;
        if (!NativeInventory.Carried(player).Any(c => c.Item1 is KeyItem)) return false;
        // Client-side 3.5-unit check matched after hold prompt validation.
        var collider = door.GetComponent<Collider>() ?? door.GetComponentInChildren<Collider>();
        var origin = Controller.CombatOrigin(player);
        var point = collider == null ? door.transform.position : collider.ClosestPoint(origin);
        // Reach is measured from the combat origin to the closest point on the door collider, or
        // to the door position without one; Unlock repeats the same 3.5-unit test on the host.
        if (Vector3.Distance(origin, point) > 3.5f) return false;
        // A different door, or a different behaviour on it, sends immediately; the same door waits
        // until 0.4 s after the last send.
        if (lastDoor != door.NetworkObjectId || lastBehaviour != door.NetworkBehaviourId || Time.unscaledTime >= nextRequest)
        {
            lastDoor = door.NetworkObjectId; lastBehaviour = door.NetworkBehaviourId; nextRequest = Time.unscaledTime + .4f;
            Plugin.Log($"Case key request: door {door.NetworkObjectId}/{door.NetworkBehaviourId}, carried keys {NativeInventory.Carried(player).Count(c => c.Item1 is KeyItem)}.");
            // The behaviour id travels as the numeric argument, the object id as invariant-culture
            // text that Unlock parses back with ulong.TryParse.
            Session.Request("casekey", door.NetworkBehaviourId, text: door.NetworkObjectId.ToString(CultureInfo.InvariantCulture));
        }
        return true;
    }

    /// <summary>
    /// Host side. Nothing the client checked is trusted: the door, its locked state, reach, line of
    /// sight and an unspent key are all checked again, and each rejection only logs.
    /// </summary>
    public static void Unlock(ulong client, PlayerControllerB player, string doorId, int behaviour)
    {
        var manager = NetworkManager.Singleton;
        if (!LeonSuit.IsLeon(player) || !ulong.TryParse(doorId, out var objectId) || !manager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out var networkObject))
        { Plugin.Log("Case key rejected: door network object missing."); return; }
        var candidates = networkObject.GetComponentsInChildren<DoorLock>(true);
        var door = candidates.FirstOrDefault(d => d.NetworkBehaviourId == behaviour);
        if (door == null || !door.isLocked || door.isPickingLock)
        { Plugin.Log("Case key rejected: door behaviour missing, unlocked or being picked."); return; }
        var collider = door.GetComponent<Collider>() ?? door.GetComponentInChildren<Collider>();
        var origin = Controller.CombatOrigin(player);
        var point = collider == null ? door.transform.position : collider.ClosestPoint(origin);
        if (Vector3.Distance(origin, point) > 3.5f) { Plugin.Log("Case key rejected: door out of body reach."); return; }
        // A hit counts as an obstruction only when it belongs neither to this door nor to a child
        // of it.
        if (Physics.Linecast(origin, point, out var hit, Controller.WorldMask, QueryTriggerInteraction.Ignore)
            && Resolve(hit.transform) != door && !hit.transform.IsChildOf(door.transform))
        { Plugin.Log($"Case key rejected: obstruction {hit.collider.name}"); return; }
        var key = NativeInventory.Carried(player).FirstOrDefault(c => c.Item1 is KeyItem && !spentKeys.Contains(c.Item1));
        if (key.Item1 == null) { Plugin.Log("Case key rejected: no carried native key on host."); return; }
        door.UnlockDoorSyncWithServer();
        // The key is marked spent and consumed only if the door reads unlocked right after the
        // call.
        if (door.isLocked) return;
        // Destroyed item entries compare equal to null and are pruned before the new key is
        // recorded.
        spentKeys.RemoveWhere(item => item == null); spentKeys.Add(key.Item1);
        Plugin.Log($"Case key unlocked door {objectId}/{behaviour}; consuming slot {key.Item2}.");
        // The packet carries the slot in Index and the key's network object id in Client; Consume
        // requires both to match.
        Session.Instance.Deliver(client, new Packet { Op = "consumekey", Index = key.Item2, Client = key.Item1.NetworkObjectId });
    }

    /// <summary>
    /// Slot 50 addresses ItemOnlySlot, shown on the HUD as slot 51. A wrong slot, a non-key item,
    /// an unspawned item or a mismatched id ends the call without effect.
    /// </summary>
    public static void Consume(int slot, ulong id)
    {
        var p = Controller.Player;
        if (p == null || !p.IsOwner || !Session.Connected) return;
        var items = p.ItemSlots;
        var item = slot == 50 ? p.ItemOnlySlot : items != null && slot >= 0 && slot < items.Length ? items[slot] : null;
        if (item == null || item is not KeyItem || !item.IsSpawned || item.NetworkObjectId != id) return;
        if (p.currentlyHeldObjectServer == null) { p.isHoldingObject = false; p.twoHanded = false; } // Uses the server hold intent.
        NativeSlotHud.Begin(slot == 50 ? 51 : slot);
        // The finally ensures NativeSlotHud.End runs even if destroying the item throws.
        try { p.DestroyItemInSlotAndSync(slot); }
        finally { NativeSlotHud.End(); }
        UiAudio.Play("confirm"); Controller.Instance?.Toast("Used key");
    }
}

[HarmonyPatch(typeof(DoorLock), nameof(DoorLock.OnHoldInteract))]
internal static class CaseKeyDoorPatch
{
    /// <summary>
    /// Returning false skips the native OnHoldInteract whenever TryDoor has taken over the door.
    /// </summary>
    [HarmonyPrefix]
    static bool Before(DoorLock __instance) { var p = Controller.Player; return p == null || !CaseKeys.TryDoor(p, __instance); }
}

[HarmonyPatch(typeof(PlayerControllerB), "ClickHoldInteraction")]
internal static class CaseKeyHoldPatch
{
    [HarmonyPrefix]
    static bool Before(PlayerControllerB __instance)
    {
        // Other players, non-Leon players and an unready controller always fall through to the
        // native hold interaction.
        if (__instance != Controller.Player || !LeonSuit.IsLeon(__instance) || Controller.Instance == null || !Controller.Instance.Ready) return true;
        var action = InputSystem.actions == null ? null : InputSystem.actions.FindAction("Interact", false);
        // ORIGINAL GRAPHICS MODE: RE4 Action is First Aid, not a gameplay fallback.
        return action == null || !action.IsPressed() || !CaseKeys.TryInteract(__instance);
    }
}

/// <summary>
/// Loads a skinned case mesh per size and gives each material part its own CanvasRenderer and mesh.
/// Draw then rotates the lid about bone 1, projects every vertex to 2D and shades it.
/// </summary>
public sealed class CaseModel : IDisposable
{
    [Serializable] public sealed class Bone { public int id, parent; public Vector3 position; }
    [Serializable] public sealed class Vertex { public Vector3 position, normal; public Vector2 uv; public int[] bones = Array.Empty<int>(); public float[] weights = Array.Empty<float>(); }
    [Serializable] public sealed class Part { public int texture; public int[] indices = Array.Empty<int>(); }
    [Serializable] public sealed class Definition { public string[] textures = Array.Empty<string>(); public Bone[] bones = Array.Empty<Bone>(); public Vertex[] vertices = Array.Empty<Vertex>(); public Part[] materials = Array.Empty<Part>(); }
    /// <summary>
    /// Definitions are cached by size and shared by every CaseModel instance.
    /// </summary>
    static readonly Dictionary<int, Definition> definitions = new();
    static readonly Quaternion BoardRotation = Quaternion.Euler(32.658596f, 0, 0);
    const float Projection = 1361.1077f;
    public readonly RectTransform Root;
    readonly Definition data;
    readonly int sourceWidth, sourceHeight;
    readonly Mesh[] meshes;
    readonly Material[] materials;
    readonly CanvasRenderer[] renderers;
    readonly Vector3[] projected, normals;
    readonly Color[] colors;
    readonly Vector2[] uvs;
    int[][] baseTriangles;

    public CaseModel(Transform parent, int size)
    {
        if (!definitions.TryGetValue(size, out data)) { data = OriginalUi.Read<Definition>($"case_{size}.mesh"); definitions[size] = data; }
        // size indexes four fixed grids (10×6, 11×7, 12×8, 15×8), so only 0 to 3 are valid; these
        // sizes are the basis for rescaling in centered mode.
        sourceWidth = new[] { 10, 11, 12, 15 }[size]; sourceHeight = new[] { 6, 7, 8, 8 }[size];
        Root = UiArt.Rect("Original 3D attache case", parent, 0f, 0f, 640f, 480f); Root.anchorMin = Root.anchorMax = Root.pivot = new Vector2(.5f, .5f); Root.anchoredPosition = Vector2.zero;
        meshes = new Mesh[data.materials.Length]; materials = new Material[meshes.Length]; renderers = new CanvasRenderer[meshes.Length];
        projected = new Vector3[data.vertices.Length]; normals = new Vector3[projected.Length]; colors = new Color[projected.Length]; uvs = new Vector2[projected.Length];
        for (var i = 0; i < uvs.Length; i++) uvs[i] = data.vertices[i].uv;
        for (var i = 0; i < meshes.Length; i++)
        {
            var surface = UiArt.Rect("Case surface " + i, Root, 0f, 0f, 640f, 480f); surface.anchorMin = surface.anchorMax = surface.pivot = new Vector2(.5f, .5f); surface.anchoredPosition = Vector2.zero;
            renderers[i] = surface.gameObject.AddComponent<CanvasRenderer>(); meshes[i] = new Mesh { name = "Original RE4 case surface" }; meshes[i].MarkDynamic();
            // One material per part, textured from the sprite named by that part's texture index.
            materials[i] = new Material(Shader.Find("UI/Default")) { mainTexture = UiArt.Sprite("original/" + data.textures[data.materials[i].texture]).texture };
            renderers[i].materialCount = 1; renderers[i].SetMaterial(materials[i], 0); renderers[i].SetTexture(materials[i].mainTexture);
        }
    }

    /// <summary>
    /// Tilts the point by BoardRotation, then shifts it by origin converted to model units (origin
    /// × 5 / Projection), then divides by depth 5.3 + z. E.g. a zero point with origin (100,0)
    /// gives x ≈ 0.367 × 1361.1 / 5.3 ≈ 94.3, not 100.
    /// </summary>
    public static Vector2 Project(Vector3 position, Vector2 origin)
    {
        var shifted = BoardRotation * position + new Vector3(origin.x * 5f / Projection, origin.y * 5f / Projection, 0);
        var depth = 5.3f + shifted.z;
        return new Vector2(shifted.x * Projection / depth, shifted.y * Projection / depth);
    }

    /// <summary>
    /// Maps grid cell coordinates to model space at 0.1 units per cell, centred on the grid width
    /// with y going down; for width 10, x = 0 gives -0.5.
    /// </summary>
    public static Vector2 Cell(float x, float y, int width, Vector2 origin) => Project(new Vector3((x - width * .5f) * .1f, -y * .1f, 0), origin);

    public static Vector2 CenteredProject(Vector3 position, int width, int height, Vector2 origin)
    {
        var (x, y) = InventoryLayout.Project(position.x, position.y, width, height);
        return new Vector2(x, y) + origin;
    }

    public static Vector2 CenteredCell(float x, float y, int width, int height, Vector2 origin) => CenteredProject(new Vector3((x - width * .5f) * .1f, -y * .1f, 0), width, height, origin);

    /// <summary>
    /// hinge is the lid angle in degrees. centered selects the layout projection, keeps only base
    /// triangles and rescales the mesh to width × height cells.
    /// </summary>
    public void Draw(Vector2 origin, float hinge, bool centered = false, int width = 10, int height = 6)
    {
        // Computed on the first centered call and then reused: a triangle is kept if any of its
        // vertices has more than 0.5 weight on bone 0.
        if (centered && baseTriangles == null)
            baseTriangles = data.materials.Select(part => Enumerable.Range(0, part.indices.Length / 3)
                .Where(t => Enumerable.Range(0, 3).Any(j =>
                {
                    var v = data.vertices[part.indices[t * 3 + j]];
                    return Enumerable.Range(0, v.bones.Length).Any(b => v.bones[b] == 0 && v.weights[b] > .5f);
                }))
                .SelectMany(t => part.indices.Skip(t * 3).Take(3)).ToArray()).ToArray();
        var rotation = Quaternion.Euler(-hinge, 0, 0);
        var hingePoint = data.bones[1].position;
        for (var i = 0; i < projected.Length; i++)
        {
            var v = data.vertices[i];
            var position = Vector3.zero;
            var normal = Vector3.zero;
            // Blends each vertex by its weights; bone 1 entries rotate about bone 1's position and
            // all other bones stay fixed, with zero weights skipped.
            for (var bone = 0; bone < v.weights.Length; bone++)
            {
                if (v.weights[bone] <= 0) continue;
                var moves = v.bones[bone] == 1;
                position += (moves ? rotation * (v.position - hingePoint) + hingePoint : v.position) * v.weights[bone];
                normal += (moves ? rotation * v.normal : v.normal) * v.weights[bone];
            }
            // Stretches the source grid to the requested one, e.g. size 0 (10×6) drawn at 12×8
            // scales x by 1.2 and y by about 1.33.
            if (centered) { position.x *= width / (float)sourceWidth; position.y *= height / (float)sourceHeight; }
            projected[i] = centered ? CenteredProject(position, width, height, origin) : Project(position, origin);
            normals[i] = Vector3.back;
            // The absolute value lights both faces alike, so shade runs from 0.5 to 1. The stored
            // normals stay a flat Vector3.back.
            var light = Mathf.Abs(Vector3.Dot((BoardRotation * normal).normalized, new Vector3(-.2f, .6f, -.8f).normalized));
            var shade = .5f + .5f * light;
            colors[i] = new Color(shade, shade, shade);
        }
        for (var i = 0; i < meshes.Length; i++)
        {
            var mesh = meshes[i];
            // Every part mesh shares the same vertex, colour and uv arrays and differs only in its
            // triangle list.
            mesh.vertices = projected; mesh.normals = normals; mesh.uv = uvs; mesh.colors = colors; mesh.triangles = centered ? baseTriangles[i] : data.materials[i].indices;
            mesh.RecalculateBounds(); renderers[i].SetMesh(mesh);
        }
    }
    public void Dispose() { foreach (var m in meshes) UnityEngine.Object.Destroy(m); foreach (var m in materials) UnityEngine.Object.Destroy(m); UnityEngine.Object.Destroy(Root.gameObject); }
}

public static class CasePointerRules
{
    /// <summary>
    /// Returns the top-left cell of a w×h item centred on the pointer, rounded to the nearest cell,
    /// e.g. cellX 3.2 with w 2 gives floor(2.7) = 2.
    /// </summary>
    public static (int x, int y) Snap(float cellX, float cellY, int w, int h) => ((int)Math.Floor(cellX - w * .5f + .5f), (int)Math.Floor(cellY - h * .5f + .5f));
    /// <summary>
    /// Tries right of the anchor, then left, then below, then above, each with an 8-unit gap. E.g.
    /// with width 640, right 600 and menuWidth 100 the right side fails (708 &gt; 640), so x = 500
    /// - 108 = 392.
    /// </summary>
    public static (float x, float y) Menu(float left, float top, float right, float bottom, float width, float height, float menuWidth, float menuHeight)
    {
        // The fallback clamps to the screen; a menu larger than the screen pins to 0.
        var sx = Math.Max(0, Math.Min(width - menuWidth, left)); var sy = Math.Max(0, Math.Min(height - menuHeight, top));
        if (right + 8 + menuWidth <= width) return (right + 8, sy); if (left - 8 - menuWidth >= 0) return (left - 8 - menuWidth, sy);
        if (bottom + 8 + menuHeight <= height) return (sx, bottom + 8); if (top - 8 - menuHeight >= 0) return (sx, top - 8 - menuHeight);
        return (sx, sy);
    }
}
