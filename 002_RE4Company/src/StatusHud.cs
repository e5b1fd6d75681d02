/*
 * Draws a replacement life meter, companion meter, ammunition counter and interaction prompt for a
 * local player wearing the Leon suit, and can hide the game's own vitals while it does. The canvas
 * is built lazily on the first tick after the font is available. Each Tick then smooths the
 * displayed values, positions the art and sets the prompt text. LateTick hides the native vitals
 * only if the last Tick finished without throwing. Any failure or Dispose restores the native
 * vitals.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using System;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace RE4Company;

public sealed class StatusHud
{
    /// <summary>
    /// Shared across instances so that static callers can post a message that ResolvePrompt will
    /// return.
    /// </summary>
    static string pickupFailure = "";
    static float pickupFailureUntil;
    GameObject root;
    OriginalUi hud;
    OriginalUi bullets;
    TextMeshProUGUI prompt, notice, characterLabel, reloadPrompt;
    readonly HudVisibilityMask<Graphic> native = new HudVisibilityMask<Graphic>(g => g.enabled, (g, value) => g.enabled = value, g => g != null);
    bool healthy;
    /// <summary>
    /// Smoothed display values. slide runs from 0 (panel fully in) to 8 (fully out), and it starts
    /// fully out.
    /// </summary>
    float shownHealth = 1, shownAshley = AshleyHealth.Initial, slide = 8;
    /// <summary>
    /// A non-empty message shows for 3 seconds of unscaled time. An empty message clears it at once
    /// by setting the deadline to 0.
    /// </summary>
    public static void PickupFailure(string message)
    {
        pickupFailure = message;
        pickupFailureUntil = message.Length > 0 ? Time.unscaledTime + 3 : 0;
    }
    void Create()
    {
        // If any step throws, the catch restores native vitals, destroys the partial canvas and
        // nulls root before rethrowing, so the next tick can try building it again.
        try
        {
            root = new GameObject("RE4 original HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            UnityEngine.Object.DontDestroyOnLoad(root);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Reference resolution is 640x360, and the Text offsets below are in that space.
            canvas.sortingOrder = 31998;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640, 360);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            hud = new OriginalUi(root.transform, "hud_27", "hud_textures");
            hud.Hide(12, 13, 14, 15, 16, 17, 21, 22, 32, 65, 66, 67, 68, 69);
            hud.Mark(254).Rotation = new Vector3(0, 0, -180);
            characterLabel = UiArt.Text(hud.Mark(64).Rect, "", -8, 0, 74, 26, 18);
            characterLabel.alignment = TextAlignmentOptions.Center;
            reloadPrompt = UiArt.Text(hud.Mark(64).Rect, "", 4, -34, 66, 27, 20);
            reloadPrompt.alignment = TextAlignmentOptions.Center;
            reloadPrompt.enableAutoSizing = true;
            reloadPrompt.fontSizeMin = 10;
            reloadPrompt.fontSizeMax = 20;
            bullets = new OriginalUi(root.transform, "hud_34", "hud_textures");
            prompt = UiArt.Text(root.transform, "", 170, 282, 300, 28, 24);
            prompt.alignment = TextAlignmentOptions.Center;
            notice = UiArt.Text(root.transform, "", 70, 56, 500, 28, 16);
            notice.alignment = TextAlignmentOptions.Center;
            Plugin.Log("Original UWF life meter and ammunition display created.");
        }
        catch
        {
            NativeVitals(false);
            if (root != null)
            {
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
            root = null;
            throw;
        }
    }
    /// <summary>
    /// Hiding applies the mask to the current native HUD targets. Unhiding restores the values the
    /// mask stored.
    /// </summary>
    void NativeVitals(bool hide)
    {
        if (!hide)
        {
            native.Restore();
            return;
        }
        native.Apply(NativeHudMask.Targets(HUDManager.Instance, Controller.Player));
    }
    public void Tick()
    {
        try
        {
            TickCore();
            // healthy is set only after TickCore returns, and LateTick reads it. After a throw it
            // stays false, so native vitals are not hidden again until a tick succeeds.
            healthy = root != null && hud != null && bullets != null;
        }
        catch
        {
            healthy = false;
            NativeVitals(false);
            throw;
        }
    }

    void TickCore()
    {
        Controller c = Controller.Instance;
        PlayerControllerB local = Controller.Player;
        // For any player not in the suit, the overlay is switched off and native vitals are
        // restored before anything else is touched.
        if (!LeonSuit.IsLeon(local))
        {
            if (root != null) root.SetActive(false);
            NativeVitals(false);
            return;
        }
        if (root == null)
        {
            // Creation waits until UiArt.Font exists, and it is retried on every tick until then.
            if (UiArt.Font == null) return;
            Create();
        }
        bool active = Plugin.Active && c != null && local != null && LeonSuit.IsLeon(local) && local.isPlayerControlled && !local.isPlayerDead;
        root.SetActive(active);
        bool overlay = active && LeonSuit.IsLeon(local) && Plugin.UseRE4HUD.Value && !c.InputOverlay && !local.inTerminalMenu && local.quickMenuManager?.isMenuOpen != true;
        // At 30 units per second, going from 8 to 0 takes about 0.27 s. The art is active only
        // while slide is below 8, so it shows during the slide-out too.
        slide = Mathf.MoveTowards(slide, overlay ? 0 : 8, Time.unscaledDeltaTime * 30);
        hud.Root.gameObject.SetActive(active && slide < 8);
        bullets.Root.gameObject.SetActive(active && slide < 8);
        NativeVitals(HideNative());
        prompt.text = "";
        notice.text = "";
        if (!active) return;
        // This gives frame-rate independent smoothing. At 30 fps, 0.9^1 leaves a blend of 0.1, and
        // at 60 fps each step is about 0.051, which reaches the same result over a second.
        float blend = 1 - Mathf.Pow(0.9f, Time.unscaledDeltaTime * 30);
        shownHealth = Mathf.Lerp(shownHealth, HudRules.Health(local.health, MercHealth.Maximum(local)), blend);
        // The meter is split into three 45-degree-per-unit segments over 0 to 6. For example,
        // shownHealth 0.5 gives 3: body at 90, cap visible at 90 - 1*45 = 45, and lit hidden.
        float translated = shownHealth * 6;
        var body = hud.Mark(7); var cap = hud.Mark(8); var lit = hud.Mark(9);
        body.Visible = true;
        cap.Visible = translated > 2;
        lit.Visible = translated > 4;
        body.Rotation = new Vector3(0, 0, translated > 2 ? 90 : 180 - translated * 45);
        cap.Rotation = new Vector3(0, 0, translated > 4 ? 0 : 90 - (translated - 2) * 45);
        lit.Rotation = new Vector3(0, 0, -(translated - 4) * 45);
        int condition = HudRules.Condition(local.health, MercHealth.Maximum(local));
        // The condition selects a template mark counting down from 17. Its colour, end colour and
        // pulse curve are copied onto mark 18.
        UiUnit data = hud.Mark(17 - condition).Data;
        var border = hud.Mark(18);
        border.Color = Color.Lerp(border.Color, OriginalUi.ColorOf(data.color), blend);
        border.Data.colorEnd = data.colorEnd;
        border.Data.curves[2] = data.curves[2];
        float pulsePhase = PresentationFeedback.HealthPulse.Value
            ? data.curves[2].At(Time.unscaledTime * 30, true)
            : 0;
        Color pulse = Color.LerpUnclamped(border.Color, OriginalUi.ColorOf(data.colorEnd), pulsePhase);
        hud.Mark(19).Visible = condition == 1;
        hud.Mark(20).Visible = condition == 2;
        Loadout state = c.State;
        int w = state.Weapon;
        int shownLoad = Mathf.Clamp(state.Loaded[w], 0, 999);
        // The reload hint appears only while armed, aiming, with no overlay, after the reload
        // lockout, and with a finite magazine that is not full and reserve ammunition in stock.
        reloadPrompt.text = c.Armed && c.Aiming && !c.InputOverlay && Time.time >= c.ReloadUntil &&
            !state.Unlimited(w) && state.Loaded[w] < state.Capacity(w) && state.Count(WeaponSpec.All[w].Ammo) > 0
            ? "[" + ModBindings.Label("Reload") + "]" : "";
        bool empty = !state.Unlimited(w) && shownLoad == 0 && state.Count(WeaponSpec.All[w].Ammo) == 0;
        int[] meters = { 11, 10, 23 };
        int n = shownLoad;
        // Digits go from least to most significant. For example, 123 gives mark 11 frame 3, mark
        // 10 frame 2, and mark 23 frame 1. The third digit is shown only when the load is 100 or
        // more.
        for (int i = 0; i < 3; i++) { var m = hud.Mark(meters[i]); m.Frame = n % 10; m.Visible = c.Armed && !empty && (i < 2 || n > 0); n /= 10; }
        hud.Mark(63).Visible = c.Armed & empty;
        UpdateAshley(blend);
        hud.Draw(slide);
        PlayableCharacter persona = PlayableCharacters.For(local);
        if (hud.Mark(64).Image != null) hud.Mark(64).Image.enabled = persona.Persona == PlayablePersona.LeonGC;
        characterLabel.text = persona.Persona == PlayablePersona.LeonGC ? "" : persona.Name;
        foreach (var node in new[] { body, cap, lit }) if (node.Image != null) node.Image.color = pulse;
        if (AshleyHudRules.Visible(AshleyCompanion.State, local.actualClientId))
        {
            var border3 = hud.Mark(3);
            float criticalPhase = PresentationFeedback.HealthPulse.Value ? border3.Data.curves[2].At(Time.unscaledTime * 30, true) : 0;
            Color lampColor = Color.LerpUnclamped(border3.Color, OriginalUi.ColorOf(border3.Data.colorEnd), criticalPhase);
            foreach (int id in new[] { 4, 5 })
                if (hud.Mark(id).Image is { } image) image.color = lampColor;
        }
        var ammoBasis = hud.Mark(48);
        bullets.Nodes[1].Position = ammoBasis.Rect.anchoredPosition;
        // w is reused here. It stops being the weapon index and becomes the bullets mark that
        // matches the weapon's motion.
        switch (WeaponSpec.All[w].Motion)
        {
            case 1: w = 55; break;
            case 2: w = 54; break;
            case 3: w = 57; break;
            default: w = 49; break;
        }
        // Only nodes with a parent are toggled, so the parentless root node is left as it is.
        foreach (var node in bullets.Nodes.Values) if (node.Parent != null)
                node.Visible = node.Data.mark == w;
        bullets.Draw(0);
        bullets.Root.gameObject.SetActive(c.Armed && slide < 8);
        // The horizontal offset comes from sampling mark 0's first curve at slide and scaling by
        // 175. Both panels are moved by the same amount.
        float buttonDrop = hud.Mark(0).Data.curves[0].At(slide, false) * 175;
        hud.Root.anchoredPosition = new Vector2(buttonDrop, 0);
        bullets.Root.anchoredPosition = new Vector2(buttonDrop, 0);
        // The prompt stays empty whenever the overlay is hidden.
        if (!overlay) return;
        prompt.text = ResolvePrompt(local, c);
        notice.text = "";
    }
    void UpdateAshley(float smooth)
    {
        AshleyFrame f = AshleyCompanion.State;
        bool companion = AshleyHudRules.Visible(f, Controller.Player.actualClientId);
        hud.Mark(1).Visible = hud.Mark(3).Visible = companion;
        // Hiding the companion meter resets the smoothed value, so the next time it appears it
        // animates from the initial health.
        if (!companion) { shownAshley = AshleyHealth.Initial; return; }
        shownAshley = Mathf.Lerp(shownAshley, f.NativeHealth, smooth);
        hud.Mark(2).Rotation = new Vector3(0, 0, 90);
        var body = hud.Mark(4); var lit = hud.Mark(5);
        body.Visible = true; lit.Visible = AshleyHudRules.SecondVisible(shownAshley);
        body.Rotation = new Vector3(0, 0, AshleyHudRules.FirstAngle(shownAshley)); lit.Rotation = new Vector3(0, 0, AshleyHudRules.SecondAngle(shownAshley));
        // Raw health is used for the condition and its colours. The smoothed value is used only
        // for the angles.
        int condition = AshleyHudRules.Condition(f.NativeHealth); UiUnit data = hud.Mark(17 - condition).Data; var lamp = hud.Mark(3);
        lamp.Color = Color.Lerp(lamp.Color, OriginalUi.ColorOf(data.color), smooth);
        lamp.Data.colorEnd = data.colorEnd;
        lamp.Data.curves[2] = data.curves[2];
        hud.Mark(24).Visible = condition == 1; hud.Mark(25).Visible = condition == 2;
        hud.Mark(26).Visible = f.Mode == AshleyMode.Following || f.Mode == AshleyMode.Collecting || f.Mode == AshleyMode.Climbing;
        hud.Mark(27).Visible = f.Mode == AshleyMode.Waiting;
        hud.Mark(28).Visible = f.Captured || f.PairStage != 0;
        hud.Mark(29).Visible = f.Mode == AshleyMode.Hurt;
        hud.Mark(30).Visible = f.Mode == AshleyMode.Dead;
    }
    /// <summary>
    /// The checks run in priority order, and the first match wins. The order is restraint escape,
    /// then melee kick, then a recent pickup failure, then the companion prompt, then the
    /// interaction target kind, and finally a plain kick offer.
    /// </summary>
    public static string ResolvePrompt(PlayerControllerB p, Controller c)
    {
        if (MercRestraints.Held(p.actualClientId) >= 0)
        {
            return MercRestraints.CanEscape(p.actualClientId) ? "[" + ModBindings.Label("Kick") + "] Break Free" : "";
        }
        if (NativeMelee.Attached(p) != null && KickAction.CanOffer(p)) return KickAction.Prompt;
        if (Time.unscaledTime < pickupFailureUntil) return pickupFailure;
        var target = InteractionSelection.Resolve(p, false);
        var ashley = AshleyCompanion.Prompt(p);
        if (ashley.Length > 0) return ashley;
        if (target.Kind == InteractionTargetKind.Pickup || target.Kind == InteractionTargetKind.Native) return "[E] Take";
        if (target.Kind == InteractionTargetKind.Storage) return "[E] Typewriter";
        if (target.Kind == InteractionTargetKind.Merchant) return "[E] Talk to Merchant";
        if (target.Kind == InteractionTargetKind.Object)
        {
            string label = p.cursorTip?.text ?? "[E] Interact";
            // The label's left-mouse wording is shown as E only while CaseKeys reports a locked
            // hover.
            return CaseKeys.LockedHover(p) ? label.Replace("LMB", "E").Replace("Left mouse button", "E") : label;
        }
        return KickAction.CanOffer(p) ? KickAction.Prompt : "";
    }
    bool HideNative()
    {
        PlayerControllerB p = Controller.Player;
        // This is the same set of conditions as the overlay, plus the ReplaceNativeVitals setting.
        // It reads fresh player state so that LateTick can run it on its own.
        return Plugin.Active && Plugin.UseRE4HUD.Value && Plugin.ReplaceNativeVitals.Value &&
            LeonSuit.IsLeon(p) &&
            p.isPlayerControlled && !p.isPlayerDead && !p.inTerminalMenu &&
            p.quickMenuManager?.isMenuOpen != true;
    }
    public void LateTick() => NativeVitals(healthy && HideNative());
    public void Dispose()
    {
        NativeVitals(false);
        if (root != null)
            UnityEngine.Object.Destroy(root);
    }
}
