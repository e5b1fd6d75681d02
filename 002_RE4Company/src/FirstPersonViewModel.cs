/*
 * Builds a hidden first-person rig on the local player's gameplay camera, poses the RE4 weapon,
 * knife or grenade and the arms from the controller state each tick, and changes renderer
 * visibility only while that camera renders. Tick rebuilds the rig when the player, character,
 * native mesh or outfit mode changes. It then decides whether the native game owns the pose or the
 * RE4 props do. Tick leaves every rig renderer forced off; Begin hides the local body and shows
 * the chosen arms and props, recording each change in a shared list that End, EndFrame and the
 * next Tick or Begin undo. Initialize must run to hook the render events, and Dispose unhooks them
 * and tears the rig down.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace RE4Company;

internal static class FirstPersonViewModel
{
    /// <summary>
    /// Instance of the playable character, parented to the gameplay camera and turned 180° about Y;
    /// ClearRig destroys it with every prop parented under it.
    /// </summary>
    private static GameObject root;
    private static GameObject weapon;
    private static GameObject knife;
    private static Re4Rig rig;
    /// <summary>
    /// -1 means no suit recorded yet; Tick compares it with currentSuitID to refresh the native arm
    /// materials.
    /// </summary>
    private static int suit = -1;
    private static string character = "";
    /// <summary>
    /// Added to the root while arms are shown, and the same offset goes to the native arms so both
    /// stay aligned.
    /// </summary>
    private static readonly Vector3 Re4ItemOffset = new(0f, -0.3f, 0f);
    private static EmployeeViewModel nativeArms;
    private static MercSuitViewModel mercArms;
    private static bool usingNativePose;
    private static Mesh nativeMesh;
    /// <summary>
    /// -1 forces a new prop on the next armed tick, because no weapon index matches it.
    /// </summary>
    private static int weaponIndex = -1;
    private static bool showArms;
    private static GameObject grenadeModel;
    private static string knifeKind = "";
    private static Vector3 grenadePosition;
    /// <summary>
    /// View-space offset that brings the current weapon's grip bone to EmployeeViewPose.AimHand; it
    /// is recomputed only when the weapon changes.
    /// </summary>
    private static Vector3 anchor;
    private static bool subscribed;
    private static PlayerControllerB owner;
    /// <summary>
    /// Each renderer changed during a camera render, with its previous forceRenderingOff; Restore
    /// walks it backwards, so a renderer set twice ends at its first recorded value.
    /// </summary>
    private static readonly List<(Renderer, bool)> swapped = new();

    // The single RE4 prop source shared by other systems. Only returned while
    // the first-person context is active and the prop itself is active.
    public static GameObject Weapon =>
        Active && weapon != null && weapon.activeInHierarchy ? weapon : null;

    private static bool Active => Context(Controller.Player);

    /// <summary>
    /// True when the native game drives the upper body: an interaction pose, a held item, a ladder
    /// or a lever.
    /// </summary>
    private static bool NativeOwns(PlayerControllerB p) =>
        NativeInteractions.For(p).UpperPose || p.currentlyHeldObjectServer != null ||
        p.isClimbingLadder || NativeLeverPose.Active(p);

    /// <summary>
    /// A native pose that also wants the native camera, excluding emotes; it lets the camera rule
    /// pass even when the first-person option is off.
    /// </summary>
    private static bool NativeView(PlayerControllerB p) =>
        p != null && NativeOwns(p) && NativeInteractions.For(p).Kind != NativeInteractionKind.Emote &&
        NativeInteractions.For(p).NativeCamera;

    /// <summary>
    /// Besides the camera rule, the camera must be within 0.65 units of CombatOrigin unless scoped;
    /// a camera 0.65 or more away yields false, and Tick then clears the rig.
    /// </summary>
    private static bool Context(PlayerControllerB p)
    {
        if (p == null || !Session.Connected) return false;
        if (!ViewModelRules.Camera(p == Controller.Player,
                LeonSuit.IsLeon(p),
                Plugin.UseFirstPersonView || ScopeView.Active || NativeView(p),
                p.isPlayerControlled && !p.isPlayerDead) ||
            p.gameplayCamera == null) return false;
        return ScopeView.Active || Vector3.Distance(
            p.gameplayCamera.transform.position,
            Controller.CombatOrigin(p)) < .65f;
    }

    public static void Initialize()
    {
        // The flag stops repeated calls from adding the handlers twice.
        if (subscribed) return;
        subscribed = true;
        RenderPipelineManager.beginCameraRendering += Begin;
        RenderPipelineManager.endCameraRendering += End;
        RenderPipelineManager.endFrameRendering += EndFrame;
    }

    /// <summary>
    /// Called only right after ClearRig. It records the character key, native mesh and suit that
    /// Tick later compares to decide on a rebuild. Suit arms are made only without outfit mode, so
    /// a null mercArms marks outfit mode.
    /// </summary>
    private static void Create(PlayerControllerB player, PlayableCharacter who)
    {
        root = Assets.Character(who);
        root.name = "RE4 invisible first-person motion driver";
        Assets.SizeCharacter(root, MotionRules.StandingHeight);
        root.transform.SetParent(player.gameplayCamera.transform, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        rig = root.GetComponent<Re4Rig>();
        character = who.Key;
        nativeMesh = player.thisPlayerModel.sharedMesh;
        suit = player.currentSuitID;
        nativeArms = EmployeeViewModel.Create(player);
        if (!OutfitMode.Enabled(player))
        {
            mercArms = new();
            PrepareSuit(player);
        }
        rig.Scene(WeaponSpec.All[Controller.Instance.State.Weapon].AnimationBank + "_idle", 0);
    }

    public static void Tick()
    {
        // Undoes any render swaps left over and clears the flags, so Begin sees only this tick's
        // decisions.
        Restore();
        mercArms?.RestoreGrip();
        showArms = usingNativePose = false;
        PlayerControllerB player = Controller.Player;
        // While scoped the rig is kept but hidden, and showArms stays false, so Begin shows no
        // arms or props.
        if (ScopeView.Active)
        {
            if (root != null)
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    r.forceRenderingOff = true;
            return;
        }
        if (!Context(player))
        {
            ClearRig();
            return;
        }
        Controller c = Controller.Instance;
        PlayableCharacter playable = PlayableCharacters.For(player) ?? PlayableCharacters.All[0];
        // Cross-cosmetics must preserve the underlying skeleton/rig contract.
        if (playable.ReferenceKind >= 0) playable = PlayableCharacters.All[playable.ReferenceKind];
        // The last test reads as (mercArms == null) != OutfitMode.Enabled. Example: suit arms
        // exist and outfit mode turns on, so false != true gives a rebuild.
        if (root == null || owner != player || character != playable.Key ||
            nativeMesh != player.thisPlayerModel.sharedMesh ||
            mercArms == null != OutfitMode.Enabled(player))
        {
            ClearRig();
            owner = player;
            Create(player, playable);
        }
        Camera View = player.gameplayCamera;
        // Reapplied each tick because the native-pose branch below moves the root to world space
        // at the player's body.
        root.transform.SetParent(View.transform, false);
        root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

        if (suit != player.currentSuitID)
        {
            suit = player.currentSuitID;
            nativeArms?.Materials(player);
        }
        // In the native pose the RE4 props are hidden. If suit arms exist and the native arms are
        // on, the root is put at the body with its yaw plus 180, and the native pose is copied
        // onto the rig; usingNativePose tells Begin whether the suit arms may stand in for the
        // native arms.
        if (NativeOwns(player))
        {
            if (weapon != null) weapon.SetActive(false);
            if (knife != null) knife.SetActive(false);
            if (mercArms != null && !c.InputOverlay && player.thisPlayerModelArms != null &&
                player.thisPlayerModelArms.enabled)
            {
                WeaponHands.Apply(root, character, new(), true);
                root.transform.position = player.transform.position;
                root.transform.rotation = Quaternion.Euler(0f,
                    player.thisPlayerBody.eulerAngles.y + 180f, 0f);
                usingNativePose = NativePoseBridge.TryFirstPerson(player, rig);
            }
            PrepareSuit(player, false);
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                r.forceRenderingOff = true;
            return;
        }
        // Reset here and set to Re4ItemOffset again only when arms are shown.
        nativeArms?.SetPresentationOffset(Vector3.zero);
        if (weapon == null || weaponIndex != c.State.Weapon)
        {
            if (weapon != null) Object.Destroy(weapon);
            weaponIndex = c.State.Weapon;
            weapon = Assets.Weapon(weaponIndex);
            weapon.transform.SetParent(root.transform, false);
            // Without the original mount, the prop's world scale stays at 1.3600353 whatever the
            // root scale: a root lossy x of 2 gives a local scale of 0.68.
            weapon.transform.localScale = HeldWeaponRules.OriginalMount(weaponIndex)
                ? Vector3.one
                : Vector3.one * (1.3600353f / root.transform.lossyScale.x);
            // The root is reset and the aim clip applied before the grip bone is read, so the
            // anchor is measured from the plain aim pose; a missing grip bone falls back to (0, 2,
            // 0).
            root.transform.localPosition = Vector3.zero;
            rig.Scene(WeaponSpec.All[weaponIndex].AnimationBank + "_aim", 0);
            // Derive the hand anchor once per weapon from the grip bone,
            // expressed in View-space.
            Transform grip = rig.Bone(HeldWeaponRules.For(weaponIndex).GripBone);
            anchor = EmployeeViewPose.AimHand - (grip != null
                ? View.transform.InverseTransformPoint(grip.position) : new(0f, 2f, 0f));
        }
        root.transform.localPosition = anchor + (c.Aiming ? Vector3.zero : EmployeeViewPose.LoweredOffset);

        // Combines the local controller state with the networked presentation for this client id.
        ActorPose live = Presentation.Get(player.actualClientId);
        bool knifeAction = live.Acting && live.Action == "knife";
        ActorPose state = new()
        {
            KnifeKind = live.KnifeKind, Armed = c.Armed && !c.InputOverlay &&
                !player.isClimbingLadder, Aiming = c.Aiming, Weapon = c.State.Weapon,
            Direction = Vector3.forward, Grenade = c.State.Grenade, GrenadeAt = live.GrenadeAt,
            Action = live.Action, Started = live.Started, Duration = live.Duration,
            ShotAt = live.ShotAt, Loaded = c.State.Loaded[c.State.Weapon],
            ReloadWasEmpty = live.ReloadWasEmpty
        };
        state = MercRestraints.Pose(player.actualClientId, state);
        // Recomputed because MercRestraints may replace the action.
        knifeAction = state.Acting && state.Action == "knife";
        // A knife is rebuilt only when its kind changes; after the action it stays and is just
        // deactivated.
        if (knifeAction && (knife == null || knifeKind != state.KnifeKind))
        {
            if (knife != null) Object.Destroy(knife);
            knifeKind = state.KnifeKind;
            knife = Assets.Knife(state.KnifeKind);
            knife.transform.SetParent(root.transform, false);
        }
        weapon.SetActive(state.Armed && !knifeAction);
        if (knife != null) knife.SetActive(knifeAction && !c.InputOverlay);
        rig.Player(state, knifeAction ? knife : weapon);
        GrenadeHand grenade = root.GetComponent<GrenadeHand>();
        GameObject projectile = grenade?.Model;
        if (projectile != null)
        {
            // GrenadeHand swaps this prop; keep each new prop at its first
            // local position throughout the throw cycle.
            if (projectile != grenadeModel)
            {
                grenadeModel = projectile;
                grenadePosition = projectile.transform.localPosition;
            }
            else projectile.transform.localPosition = grenadePosition;
        }
        // Knife and grenade actions use bone 10 and weapon -1 in place of the weapon's grip bone.
        EmployeeViewPose.Frame(rig, View.transform,
            knifeAction || state.Grenade.Length > 0 ? 10 : HeldWeaponRules.For(state.Weapon).GripBone,
            knifeAction || state.Grenade.Length > 0 ? -1 : state.Weapon);
        // Aims the gun at a point 15 units ahead only when armed, aiming, not acting and past
        // ReloadUntil.
        if (state.Armed && state.Aiming && !state.Acting &&
            Time.time >= c.ReloadUntil)
            SourceGripAim.Actor(rig, weapon,
                View.transform.position + View.transform.forward * 15f, state);
        // Arms show only with a prop in hand, no input overlay, no restraint hold (Held below 0)
        // and no enemy animation.
        showArms = !c.InputOverlay && (state.Armed || knifeAction || state.Grenade.Length > 0) &&
            MercRestraints.Held(player.actualClientId) < 0f && !player.inAnimationWithEnemy;
        if (showArms)
        {
            nativeArms?.Tick(rig, knifeAction ? knife :
                    state.Grenade.Length > 0 ? projectile : weapon,
                knifeAction || state.Grenade.Length > 0 ? 10 : HeldWeaponRules.For(state.Weapon).GripBone, true);
            if (mercArms != null)
            {
                WeaponHands.Apply(root, character, state);
                mercArms.FitGrip(rig, nativeArms?.Limbs, projectile);
                PrepareSuit(player);
            }
            root.transform.localPosition += Re4ItemOffset;
            nativeArms?.SetPresentationOffset(Re4ItemOffset);
        }
        // The rig never renders on its own; Begin switches chosen renderers on only for the
        // gameplay camera, with shadows already off.
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            r.forceRenderingOff = true;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }
    }

    private static void PrepareSuit(PlayerControllerB player, bool handsOnly = true)
    {
        // Does nothing without suit arms or a rig. It uses the native arms' layer, else the
        // root's.
        if (mercArms == null || root == null || rig == null) return;
        int layer = player.thisPlayerModelArms != null ? player.thisPlayerModelArms.gameObject.layer : root.layer;
        mercArms.Prepare(root, rig, layer, player.gameplayCamera.transform, handsOnly);
    }

    private static void Set(Renderer r, bool off)
    {
        // Null is skipped, so a missing renderer is never recorded.
        if (r == null) return;
        swapped.Add((r, r.forceRenderingOff));
        r.forceRenderingOff = off;
    }

    // For the local gameplay camera: hide the local body, fallback weapon and
    // native arms, then show either the native arms, the suit arms or the
    // active held props, depending on who owns the pose.
    private static void Begin(ScriptableRenderContext context, Camera camera)
    {
        // Clears swaps from a previous camera so they do not carry over to this one.
        Restore();
        PlayerControllerB player = Controller.Player;
        if (player != null && camera == player.gameplayCamera)
            Avatars.RefreshNativePoses();
        if (player == null || camera != player.gameplayCamera) return;
        if (!Context(player)) return;
        // The set records each body, model and fallback weapon renderer once.
        HashSet<Renderer> nativeBody = new(ModelReplacementCompat.LocalBody(player));
        if (Avatars.LocalVisualRoot != null)
            foreach (Renderer r in Avatars.LocalVisualRoot.GetComponentsInChildren<Renderer>(true))
                nativeBody.Add(r);
        if (Controller.Instance.FallbackWeapon != null)
            foreach (Renderer r in Controller.Instance.FallbackWeapon.GetComponentsInChildren<Renderer>(true))
                nativeBody.Add(r);
        foreach (Renderer r in nativeBody) Set(r, true);
        // The native arms are hidden first; a later Set in this method may show them again, and
        // the reverse Restore still returns the first value.
        Set(player.thisPlayerModelArms, true);
        if (ScopeView.Active || root == null || Controller.Instance.InputOverlay) return;
        if (NativeOwns(player))
        {
            // In a native pose the native arms are shown, unless the native pose was copied and
            // the suit arms could be shown instead.
            if (!usingNativePose || mercArms?.Show(Set, false) != true)
                Set(player.thisPlayerModelArms, false);
            return;
        }
        if (!showArms) return;
        // Falls back to the native arm renderer when there are no suit arms or they could not be
        // shown.
        if (mercArms?.Show(Set, true) != true)
        {
            Renderer nativeRenderer = nativeArms?.Renderer;
            if (nativeRenderer != null) Set(nativeRenderer, false);
        }
        foreach (GameObject heldObject in new[]
                 {
                     weapon,
                     knife,
                     root != null
                         ? root.GetComponent<GrenadeHand>()?.Model
                         : null
                 })
        {
            // Only active props are shown, so a deactivated knife or weapon stays hidden.
            if (heldObject == null || !heldObject.activeInHierarchy) continue;
            foreach (Renderer r in heldObject.GetComponentsInChildren<Renderer>(true))
            {
                Set(r, false);
            }
        }
    }

    private static void End(ScriptableRenderContext context, Camera camera) => Restore();
    private static void EndFrame(ScriptableRenderContext context, Camera[] cameras) => Restore();
    private static void Restore()
    {
        // Renderers destroyed since the swap are skipped.
        for (int i = swapped.Count - 1; i >= 0; i--)
            if (swapped[i].Item1 != null)
                swapped[i].Item1.forceRenderingOff = swapped[i].Item2;
        swapped.Clear();
    }
    private static void ClearRig()
    {
        Restore();
        mercArms?.Dispose();
        mercArms = null;
        nativeArms?.Dispose();
        nativeArms = null;
        if (rig != null) NativePoseBridge.Forget(rig);
        if (root != null) Object.Destroy(root);
        // Resets every rebuild key to its sentinel, so the next Tick in context calls Create.
        grenadeModel = knife = weapon = root = null; rig = null; weaponIndex = -1; character = ""; owner = null;
        nativeMesh = null;
        suit = -1; showArms = false;
    }
    public static void Dispose()
    {
        if (subscribed)
        {
            RenderPipelineManager.beginCameraRendering -= Begin;
            RenderPipelineManager.endCameraRendering -= End;
            RenderPipelineManager.endFrameRendering -= EndFrame;
        }
        subscribed = false;
        ClearRig();
    }
}
