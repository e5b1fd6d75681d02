/*
 * Holds the rules for pickups and shows a full-screen reveal the first time a character picks up
 * an item. Three static rule classes choose a pickup's sound wave index, step falling loot under
 * gravity and snap points onto supporting ground. PickupReveal keeps static shared state: Observe
 * marks a kind as seen in a Loadout and sends a "discover" packet, Enqueue queues items, and Tick
 * opens one queued item at a time. Close hands back the cursor and camera. A Harmony prefix blocks
 * the local player's jump while a reveal is shown.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RE4Company
{
    // Centralize wave policy so pickup interaction audio has one source.
    public static class PickupAudioRules
    {
        /// <summary>
        /// Tests run in order of priority: key, then weapon, then Pesetas, then ammo, shells or
        /// throwables, then everything else. All name matches ignore case. "handgun ammo" returns
        /// 20 and "Green herb" returns 6. kind must be non-null unless key or weapon is set.
        /// </summary>
        public static int Wave(string kind, bool key = false, bool weapon = false) =>
            key ? 5 :
            weapon ? 20 :
            kind.Equals("Pesetas", System.StringComparison.OrdinalIgnoreCase) ? 2 :
            kind.IndexOf("ammo", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                kind.Equals("Shotgun shells", System.StringComparison.OrdinalIgnoreCase) ||
                QuickSlotRules.ThrowableGroup(kind) != null ? 20 :
            6;
        /// <summary>
        /// Accepts exactly the four values that Wave can return.
        /// </summary>
        public static bool Valid(int wave) { return wave is 2 or 5 or 6 or 20; }
    }
    public static class PickupFallRules
    {
        public const float Radius = 0.075f;
        public const float Gravity = 9.81f;
        public const float MaxElapsed = 0.25f;
        public static bool Loose(bool hanging, bool preview, bool display) { return !hanging && !preview && !display; }
        // Exact constant-acceleration integral from height zero to height h. velocity is negative while falling.
        public static System.Numerics.Vector3 Travel(ref System.Numerics.Vector3 velocity, float dt)
        {
            // Each step is limited to between 0 and 1/60 s, so a 0.1 s frame advances the fall by
            // only 1/60 s.
            dt = System.Math.Clamp(dt, 0f, 1f / 60f);
            // Uses the velocity from the start of the step before it is updated. With Y velocity
            // -1 and dt = 1/60, travel Y is about -0.0167 - 0.0014 = -0.0180, and the velocity
            // becomes about -1.164.
            var travel = velocity * dt + new System.Numerics.Vector3(0, -0.5f * Gravity * dt * dt, 0);
            velocity.Y -= Gravity * dt;
            return travel;
        }
        /// <summary>
        /// A surface normal with y ≥ 0.45 supports loot, which means slopes up to about 63°.
        /// PickupGrounding uses the same threshold.
        /// </summary>
        public static bool Support(float normalY) { return normalY >= 0.45f; }
    }

    public static class PickupGrounding
    {
        public const float Clearance = 0.003f;
        // Choose the nearest supporting surface below the point.
        public static bool TryFloor(Vector3 near, out Vector3 point)
        {
            // Ignores hits on grabbable objects, enemies and players, so loot is not placed on top
            // of any of them.
            bool support(RaycastHit h) {
                return h.normal.y >= 0.45f && h.collider.GetComponentInParent<GrabbableObject>() == null &&
                    h.collider.GetComponentInParent<EnemyAI>() == null && h.collider.GetComponentInParent<PlayerControllerB>() == null;
            }
            // The ray starts 0.4 above the point and reaches 5 down, so it covers surfaces from
            // 0.4 above to 4.6 below. RaycastAll results come back unordered, so they are sorted
            // by distance first.
            foreach (var h in Physics.RaycastAll(near + Vector3.up * 0.4f, Vector3.down, 5f,
                Controller.WorldMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (support(h)) { point = h.point + Vector3.up * Clearance; return true; }
            // When no hit supports the point, the input point is returned unchanged along with
            // false.
            point = near; return false;
        }
    }

    public sealed class Re4PickupTarget : MonoBehaviour
    {
        public int Id;
    }

    // Full-screen first-pickup presentation, shown one queued item at a time.
    public static class PickupReveal
    {
        private static readonly Queue<(string kind, int count, ulong id, bool native)> pending = new();
        private static GameObject root;
        private static ItemMesh model;
        private static InventoryImage nativeImage;
        private static CanvasGroup fade;
        private static string currentKind = "";
        private static float opened;
        /// <summary>
        /// Stops a key press in the frame that opened the preview from also closing it.
        /// </summary>
        private static int openedFrame;
        private static CursorLockMode oldLock;
        private static bool oldCursor;
        private static PlayerControllerB owner;
        // True while this preview owns the view. Missing/destroyed UI from an owned view is
        // torn down immediately.
        private static bool ownsView;
        public static bool Active => ownsView && root != null && root.activeSelf;

        // Rare new item: earn the long in-world reveal once for this character.
        public static void Observe(ulong client, Loadout state, string kind, int count = 1, ulong id = 0, bool native = false)
        {
            // A native item without a distinct icon returns before being marked seen, so it never
            // uses up its first-pickup key.
            if (native && !NativePickupIcons.HasDistinctIcon(NativeInventory.Resolve(id))) return;
            // The prefix keeps a native kind and an RE4 kind of the same name as separate entries
            // in SeenPickups.
            var key = (native ? "native:" : "re4:") + kind;
            if (state.SeenPickups.Contains(key)) return;
            state.SeenPickups.Add(key);
            // The packet's Index field carries the native flag as 1 or 0, and its Client field
            // carries the item id.
            Session.Instance.Deliver(client, new Packet { Op = "discover", Text = kind, Amount = count, Client = id, Index = native ? 1 : 0 });
        }
        public static void Enqueue(string kind, int count, ulong id, bool native)
        {
            // Native pickups enter the queue only when they have a distinct icon.
            if (!native || NativePickupIcons.HasDistinctIcon(NativeInventory.Resolve(id))) pending.Enqueue((kind, count, id, native));
        }
        private static void Open((string kind, int count, ulong id, bool native) item)
        {
            // Any preview already open is torn down before the new one is built.
            Close();
            currentKind = item.kind;
            var player = Controller.Player;
            root = new GameObject("Merc first pickup presentation", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            root.SetActive(false);  // stay inactive while the descriptions are built under it
            Object.DontDestroyOnLoad(root);
            // A higher sorting order draws this canvas above overlay canvases with lower orders.
            var canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32010;
            var scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(960, 540); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            fade = root.AddComponent<CanvasGroup>();
            // The anchors run from 0 to 1 with zero offsets, so the dimming image stretches over
            // the whole canvas at any aspect ratio.
            var dim = UiArt.Image(root.transform, null, 0f, 0f, 960, 540, new Color(.003f, .005f, .006f, .83f));
            dim.rectTransform.anchorMin = Vector2.zero; dim.rectTransform.anchorMax = Vector2.one;
            dim.rectTransform.offsetMin = dim.rectTransform.offsetMax = Vector2.zero;
            var stage = UiArt.Rect("Camera-view item", root.transform, 230, 115, 500, 280);
            if (item.native)
                nativeImage = new InventoryImage(stage, new CaseItem(item.kind, item.count) { IsNative = true, NativeId = item.id }, false);
            else
                model = new ItemMesh(stage, item.kind, true);
            UiArt.Text(root.transform, ItemNames.Display(item.kind) + (item.count > 1 ? " ×" + item.count : ""), 100, 423, 760, 45, 30).alignment = TextAlignmentOptions.Center;
            UiArt.Text(root.transform, "[" + ModBindings.Label("NextPickup") + "] Next", 300, 493, 360, 36, 24).alignment = TextAlignmentOptions.Center;
            // The cursor state is saved before it is changed, and Close restores these saved
            // values only if this preview owned the view.
            oldLock = Cursor.lockState; oldCursor = Cursor.visible; owner = player; ownsView = true;
            MenuCamera.Begin(player);
            Cursor.lockState = CursorLockMode.Confined; Cursor.visible = true;
            opened = Time.unscaledTime; openedFrame = Time.frameCount; root.SetActive(true);
            UiAudio.Play("open");
        }
        // UI/input builder failures are scoped to this optional layer: the preview is closed so
        // an error cannot leave a full-screen hidden preview blocking the game.
        public static void Tick()
        {
            try { TickCore(); }
            catch (System.Exception error)
            {
                var kind = currentKind; Close();
                Controller.Instance?.Toast("Item preview unavailable — pickup kept");
                Plugin.Error(new System.InvalidOperationException("Pickup preview failed for '" + kind + "'; preview closed and input released.", error));
            }
        }
        private static void TickCore()
        {
            var player = Controller.Player;
            if (!Session.Connected || player == null || player.isPlayerDead || !LeonSuit.IsLeon(player)) { Clear(); return; }
            if (ownsView && owner != player) { Clear(); return; }
            if (ownsView && (root == null || !root.activeSelf)) { Close(); return; }
            if (Active)
            {
                bool escape = Keyboard.current?.escapeKey.wasPressedThisFrame == true;
                // Advancing needs a later frame and 0.2 s of unscaled time, so a press held over
                // from the previous item does not skip the next one at once.
                bool next = Time.frameCount > openedFrame && Time.unscaledTime - opened > 0.2f && ModBindings.Pressed("NextPickup");
                if (escape || next) { Close(); UiAudio.Play("confirm"); return; }
                // An open quick menu stays the dominant interaction; the preview waits underneath.
                if (player.quickMenuManager?.isMenuOpen == true) return;
                // Fades in over 0.2 s; at 0.1 s the alpha is 0.5.
                float fadeAmount = Mathf.Clamp01((Time.unscaledTime - opened) / 0.2f);
                if (fade != null) fade.alpha = fadeAmount;
                // The angle argument swings between -8 and 8 with a period of 2π/0.4, about 15.7
                // s.
                model?.DrawPreview(500, 280, 8 * Mathf.Sin((Time.unscaledTime - opened) * 0.4f), 2f / 3f);
                nativeImage?.DrawPreview(500, 280, 0);
                return;
            }
            // At most one item is opened per frame, and only while the controller is ready, no
            // menu is open and no grab animation is playing.
            if (pending.Count > 0 && Controller.Instance.Ready && !Controller.Instance.MenuOpen && !player.isGrabbingObjectAnimation) Open(pending.Dequeue());
        }
        // Ownership is released through a fail-soft boundary: cleanup must not strand good input.
        private static void Cleanup(System.Action action)
        {
            try { action(); }
            catch (System.Exception error) { Plugin.Error(new System.InvalidOperationException("Pickup preview resource cleanup failed; input ownership was already released.", error)); }
        }
        private static void Close()
        {
            // The fields are copied and reset before any cleanup runs. Active then turns false at
            // once, and a failing cleanup cannot leave stale ownership behind.
            var r = root; var oldModel = model; var oldNative = nativeImage; bool wasOwned = ownsView;
            root = null; model = null; nativeImage = null; fade = null; owner = null; ownsView = false; currentKind = "";
            if (r != null) Cleanup(() => r.SetActive(false));
            // The camera and cursor are restored only if this preview had taken the view, so a
            // call that finds nothing open leaves input alone.
            if (wasOwned) { Cleanup(MenuCamera.End); Cleanup(() => Cursor.lockState = oldLock); Cleanup(() => Cursor.visible = oldCursor); }
            if (oldModel != null) Cleanup(oldModel.Dispose);
            if (oldNative != null) Cleanup(oldNative.Dispose);
            // Destroy the preview tree last so a broken render/label cleanup cannot keep its components.
            if (r != null) Cleanup(() => Object.Destroy(r));
        }
        // Drops the queue and releases the preview.
        public static void Clear()
        {
            pending.Clear();
            Close();
        }
    }

    // Jump is suppressed for the local player while the item preview is open.
    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    internal static class PickupRevealJump
    {
        /// <summary>
        /// In Harmony, a prefix that returns false skips the original method. Only the local player
        /// is affected, and only while a preview is active.
        /// </summary>
        [HarmonyPrefix]
        private static bool Before(PlayerControllerB __instance) => __instance != Controller.Player || !PickupReveal.Active;
    }
}
