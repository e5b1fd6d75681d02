/*
 * Draws a local scope overlay and narrows the gameplay camera's field of view while the local
 * Leon-suited player aims a scope-eligible weapon. A Harmony transpiler inserts a call to
 * ScopeView.ScaleLook after the look-vector read in PlayerLookInput, so look sensitivity follows
 * the displayed zoom. Tick builds the overlay canvas lazily, eases the shown zoom toward the
 * per-weapon target that ZoomInput stores, and lays out the panels again on a weapon switch or a
 * screen resize. A render-pipeline callback applies the zoomed field of view to the gameplay
 * camera before it renders. Dispose removes that callback and the canvas.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using HarmonyLib;

namespace RE4Company
{
    [HarmonyPatch(typeof(PlayerControllerB), "PlayerLookInput")]
    static class ScopeLook
    {
        /// <summary>
        /// Every instruction passes through unchanged. After a call to a method named ReadValue
        /// that returns Vector2, Ldarg_0 pushes the patched instance, so the read vector and the
        /// player become ScaleLook's two arguments. ScaleLook's result then replaces the vector on
        /// the stack.
        /// </summary>
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Input(System.Collections.Generic.IEnumerable<CodeInstruction> source)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in source)
            {
                yield return instruction;
                int before = replaced;
                if (instruction.operand is System.Reflection.MethodInfo method && method.Name == "ReadValue" && method.ReturnType == typeof(Vector2))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(ScopeView), nameof(ScopeView.ScaleLook));
                    replaced = before + 1;
                }
            }
            // Zero matches or several matches both throw, so a changed method body fails loudly
            // instead of scaling nothing or scaling twice.
            if (replaced != 1)
                throw new InvalidOperationException("Scope sensitivity expected one native look-vector read, found " + replaced);
        }
    }

    static class ScopeView
    {
        /// <summary>
        /// Target zoom per weapon index, written by ZoomInput. It is cleared when the local player
        /// changes and on Dispose.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, float> zooms = new System.Collections.Generic.Dictionary<int, float>();
        /// <summary>
        /// Weapon index the overlay was last laid out for. The value -1 forces a snap and a new
        /// layout on the next visible tick.
        /// </summary>
        static int weapon = -1;
        /// <summary>
        /// Zoom currently displayed, eased toward the target. It drives both the camera field of
        /// view and the look sensitivity.
        /// </summary>
        static float shown = 2f;
        /// <summary>
        /// Only the local player's gameplay camera is changed, and only while the scope is active.
        /// Other cameras render untouched.
        /// </summary>
        static void RenderLens(ScriptableRenderContext context, Camera camera)
        {
            if (camera == Controller.Player?.gameplayCamera && Active)
                Camera(camera);
        }
        static GameObject root;
        /// <summary>
        /// Keeps RenderLens from being subscribed twice when Create runs again after the canvas was
        /// destroyed.
        /// </summary>
        static bool renderHook;
        static RectTransform mask, left, right, horizontal, vertical, reticle;
        static Image maskImage, reticleImage;
        static TMPro.TextMeshProUGUI caption;
        static PlayerControllerB owner;
        /// <summary>
        /// Screen size at the last layout. Any difference triggers a new layout.
        /// </summary>
        static int width, height;
        public static bool WantsScope
        {
            get
            {
                var controller = Controller.Instance;
                var player = Controller.Player;
                // Any missing controller or player, a lost connection, a non-Leon suit, death,
                // terminal use, an enemy animation, a restraint hold or a native camera
                // interaction rules the scope out before ScopeRules is consulted.
                if (controller == null || player == null || !Session.Connected || !LeonSuit.IsLeon(player) ||
                    player.isPlayerDead || player.inTerminalMenu || player.inAnimationWithEnemy ||
                    MercRestraints.Held(player.actualClientId) >= 0 || NativeInteractions.For(player).NativeCamera) return false;
                var pose = Presentation.Get(player.actualClientId);
                return ScopeRules.Eligible(controller.State.Weapon, controller.Ready, controller.Armed,
                    controller.Aiming, controller.InputOverlay, Time.time < controller.ReloadUntil, pose.Acting);
            }
        }
        /// <summary>
        /// Also requires the canvas to exist and be shown, so the camera and sensitivity changes
        /// match what is on screen.
        /// </summary>
        public static bool Active => root != null && root.activeSelf && WantsScope;
        /// <summary>
        /// A stored zoom is passed through ScopeRules.Clamp for its weapon. Without a stored entry,
        /// ScopeRules.Minimum is used.
        /// </summary>
        static float TargetZoom(int index) { return zooms.TryGetValue(index, out float value) ? ScopeRules.Clamp(index, value) : ScopeRules.Minimum(index); }
        public static bool ZoomInput()
        {
            if (!WantsScope) return false;
            // If both bindings are pressed, zoom in wins.
            int direction = ModBindings.Pressed("ScopeZoomIn") ? 1 : ModBindings.Pressed("ScopeZoomOut") ? -1 : 0;
            if (direction == 0) return false;
            int index = Controller.Instance.State.Weapon;
            // Steps from the target rather than the eased shown value, so quick repeated presses
            // add up while the display is still catching up.
            zooms[index] = ScopeRules.Step(index, TargetZoom(index), direction);
            return true;
        }
        public static Vector2 ScaleLook(Vector2 value, PlayerControllerB player)
        {
            // Calls for other players, or while the scope is inactive, return the vector
            // unchanged.
            return player != Controller.Player || !Active ? value : value * ScopeRules.Sensitivity(shown);
        }
        public static void Camera(Camera camera)
        {
            camera.fieldOfView = ScopeRules.FieldOfView(shown);
            // The projection is reset and then rebuilt from the new field of view, aspect and clip
            // planes before OriginalCamera.Reset runs.
            camera.ResetProjectionMatrix();
            camera.projectionMatrix = Matrix4x4.Perspective(camera.fieldOfView, camera.aspect, camera.nearClipPlane, camera.farClipPlane);
            OriginalCamera.Reset();
        }
        static RectTransform Panel(string name, Color color)
        {
            // Requires root to be set already, which is why Create assigns root before building
            // any panel.
            var rect = UiArt.Rect(name, root.transform, 0, 0, 1, 1);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            var image = rect.gameObject.AddComponent<Image>(); image.color = color; image.raycastTarget = false;
            return rect;
        }
        static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchoredPosition = new Vector2(x, y);
            // Negative sizes clamp to zero.
            rect.sizeDelta = new Vector2(Mathf.Max(0, w), Mathf.Max(0, h));
        }
        static void Create()
        {
            // The callback is attached only once until Dispose removes it.
            if (!renderHook) { RenderPipelineManager.beginCameraRendering += RenderLens; renderHook = true; }
            var created = new GameObject("RE4 local scope", typeof(RectTransform), typeof(Canvas));
            // Created inactive so it does not show before TickCore lays it out.
            created.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(created);
            try
            {
                var canvas = created.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = -10;
                root = created;
                // Sibling order sets the draw order. The mask goes first, then the side bars and
                // reticle lines, then the centre reticle, with the caption drawn on top.
                mask = Panel("Original optical mask", Color.white);
                maskImage = mask.GetComponent<Image>();
                left = Panel("Wide display left edge", Color.black);
                right = Panel("Wide display right edge", Color.black);
                horizontal = Panel("Horizontal reticle", Color.black);
                vertical = Panel("Vertical reticle", Color.black);
                reticle = Panel("Original centre reticle", Color.white);
                reticleImage = reticle.GetComponent<Image>();
                caption = UiArt.Text(root.transform, "", 0, 0, 300, 32, 20, new Color(.85f, .84f, .69f));
                var captionRect = caption.rectTransform;
                captionRect.anchorMin = captionRect.anchorMax = captionRect.pivot = new Vector2(.5f, .5f);
                caption.alignment = TMPro.TextAlignmentOptions.Center;
            }
            catch { UnityEngine.Object.Destroy(created); root = null; throw; }
        }
        public static void Tick()
        {
            try { TickCore(); }
            catch { if (root != null) root.SetActive(false); weapon = -1; throw; }
        }
        static void TickCore()
        {
            // A different local player discards all stored zooms.
            if (owner != Controller.Player) { owner = Controller.Player; zooms.Clear(); weapon = -1; }
            if (!WantsScope)
            {
                if (root != null) root.SetActive(false);
                weapon = -1;
                InfraredView.Tick();
                return;
            }
            if (root == null)
            {
                // Without a font, Create is not attempted and the overlay stays absent for this
                // tick.
                if (UiArt.Font == null) return;
                Create();
            }
            int index = Controller.Instance.State.Weapon;
            bool thermal = ThermalScopes.Equipped(Controller.Instance.State, index);
            // Snapping on a weapon change, or when the overlay was hidden, makes a reopened scope
            // jump straight to its target instead of easing from a stale value.
            bool snap = weapon != index || !root.activeSelf;
            if (snap) { weapon = index; shown = TargetZoom(index); }
            else shown = Mathf.Lerp(shown, TargetZoom(index), 1 - Mathf.Exp(-Time.unscaledDeltaTime * 18));
            if (snap || width != Screen.width || height != Screen.height)
            {
                width = Screen.width; height = Screen.height;
                var aperture = ScopeRules.MaskSize(height);
                Place(mask, 0, 0, aperture.w, aperture.h);
                // Black bars fill the space beside the aperture. For example, width 1920 and
                // aperture width 1080 give side 420, so the bars are centred at ±750 and 421 wide,
                // each overlapping the mask by half a pixel.
                float side = Mathf.Max(0, (width - aperture.w) * .5f);
                Place(left, -(aperture.w + side) * .5f, 0, side + 1, height);
                Place(right, (aperture.w + side) * .5f, 0, side + 1, height);
                string bank = WeaponSpec.All[index].AnimationBank;
                maskImage.sprite = UiArt.Sprite("scopes/" + bank + "_154_0") ?? throw new InvalidOperationException("Original scope aperture is missing");
                // Template 15 uses the _159_0 sprite and a reticle 10% of screen height. Every
                // other template uses the _160_0_cutout sprite at 4.5%.
                string asset = WeaponSpec.Template(index) == 15 ? bank + "_159_0" : (bank + "_160_0_cutout");
                reticleImage.sprite = UiArt.Sprite("scopes/" + asset) ?? throw new InvalidOperationException("Original scope reticle is missing");
                // Lines are 1 px at a height of 720 and scale with height, for example 1.5 px at
                // 1080.
                float line = Mathf.Max(1, height / 720f);
                Place(horizontal, 0, 0, height * .93f, line);
                Place(vertical, 0, 0, line, height * .93f);
                float size = height * (WeaponSpec.Template(index) == 15 ? .1f : .045f);
                Place(reticle, 0, 0, size, size);
                caption.fontSize = Mathf.Max(14, height * .021f);
                caption.rectTransform.anchoredPosition = new Vector2(0, -height * .39f);
                caption.rectTransform.sizeDelta = new Vector2(height * .65f, height * .04f);
            }
            // Shows the target zoom rather than the eased value, formatted with the invariant
            // culture, for example "IR 4.0x".
            caption.text = (thermal ? "IR " : "") + TargetZoom(index).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "x";
            root.SetActive(true);
            InfraredView.Tick();
        }
        public static void RefreshVisibility()
        {
            // Hides the overlay immediately, without running the layout or InfraredView.
            if (root != null && !WantsScope) { root.SetActive(false); weapon = -1; }
        }
        public static void Dispose()
        {
            if (renderHook) RenderPipelineManager.beginCameraRendering -= RenderLens;
            renderHook = false;
            InfraredView.Dispose();
            if (root != null) UnityEngine.Object.Destroy(root);
            // Clearing the per-player state lets a later Tick start fresh.
            root = null; owner = null; weapon = -1; zooms.Clear();
        }
    }
}
