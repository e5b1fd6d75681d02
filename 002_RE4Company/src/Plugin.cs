/*
 * Boots the RE4 gameplay mod under BepInEx and drives all of its per-frame systems. Awake binds
 * host and client settings, builds the service objects and their tick delegates, and hooks the
 * Unity PlayerLoop through LoopBridge. It then applies Harmony patches and goes Active only once
 * the required game methods are confirmed patched. Tick and LateTick call each subsystem in a
 * fixed order through Run, which contains exceptions so that one failing system doesn't stop the
 * rest. Shutdown unwinds hooks, patches and services once.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace RE4Company;

[BepInPlugin(Id, "RE4 Gameplay", Version)]
[BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "re4company.overhaul"; public const string Version = "0.55.2";
    /// <summary>
    /// Awake replaces this text on success or failure, and Run replaces it when a subsystem first
    /// throws.
    /// </summary>
    public static string StartupStatus = "Starting…";

    /// <summary>
    /// Awake assigns this first; Log and Error dereference it, so they need Awake to have run.
    /// </summary>
    public static Plugin Instance = null!;
    /// <summary>
    /// Awake sets this only after hook verification. A failed startup and Shutdown both clear it.
    /// </summary>
    public static bool Active;
    public static string AssetPath = "";
    public static ConfigEntry<int> HiddenTreasures = null!, SupplyCrates = null!, RareWeaponChance = null!;
    public static ConfigEntry<bool> EnableNonRE4Content = null!;
    public static ConfigEntry<bool> WeightDoorDelay = null!, WeightSprintPenalty = null!;
    public static ConfigEntry<bool> FirstPersonCamera = null!, UseFirstPersonForADS = null!, OrbitMusic = null!, EnableMenuMusic = null!, EnableWikiItemIcons = null!;
    public static ConfigEntry<bool> LeonAvatars = null!, UseRE4HUD = null!;
    public static ConfigEntry<bool> ReplaceNativeVitals = null!;
    /// <summary>
    /// frames and lateFrames each admit one pass per Time.frameCount, because the PlayerLoop hook
    /// and Update/LateUpdate both call Tick and LateTick.
    /// </summary>
    HarmonyLib.Harmony? harmony; readonly FrameGate frames = new(), lateFrames = new();
    Session? session; Director? director; Controller? controller; Overlay? overlay; Avatars? avatars; StatusHud? status; NativeMenus? menus; NativeInventory? nativeInventory;
    /// <summary>
    /// Names of subsystems that have already thrown, so each one logs only its first exception.
    /// </summary>
    readonly HashSet<string> reportedErrors = new();
    string lastReadiness = "";
    Action? tickStatus, tickSession, tickNativeInventory, tickController, tickDirector, tickMenus, tickAvatars, lateTickController, lateTickStatus, drawOverlay;
    bool shuttingDown, firstTick, firstDraw;
    PlayerControllerB? lastPlayer;
    /// <summary>
    /// First person applies when the user chose it. It also applies when ADS first person is on and
    /// the controller is ready, armed, aiming and showing no input overlay, so releasing aim
    /// restores the chosen view.
    /// </summary>
    public static bool UseFirstPersonView =>
        FirstPersonCamera.Value ||
        (UseFirstPersonForADS.Value && Controller.Instance is { Ready: true, Armed: true, Aiming: true, InputOverlay: false });

    /// <summary>
    /// Lets subsystems that already failed be logged again. Does nothing before Awake sets
    /// Instance.
    /// </summary>
    internal static void ClearReportedErrors()
    {
        Instance?.reportedErrors.Clear();
    }

    /// <summary>
    /// Exceptions never escape. The first one for a name sets StartupStatus and logs the full
    /// exception; repeats for that name are swallowed until ClearReportedErrors.
    /// </summary>
    void Run(string name, Action action)
    {
        try { action(); }
        catch (Exception e) { if (reportedErrors.Add(name)) { StartupStatus = "RUNTIME ERROR: " + name + " — see log"; Logger.LogError(name + ": " + e); } }
    }

    void Awake()
    {
        // Assets live in an assets folder beside the plugin DLL; ItemCatalog and ItemMesh build
        // their file paths from AssetPath.
        Instance = this; AssetPath = Path.Combine(Path.GetDirectoryName(Info.Location), "assets");
        // The overlay is created before the try block, so it exists even if startup fails later.
        DontDestroyOnLoad(gameObject); overlay = new Overlay();
        try
        {
            // Host entries hold world and balance settings, client entries hold personal
            // preferences. cfg.Complete is called only after every entry is bound.
            var cfg = new SplitConfig(Config, BepInEx.Paths.ConfigPath, "re4gameplay");
            HiddenTreasures = cfg.Host.Bind("Exploration", "HiddenTreasures", 3,
                "Base hidden treasure slots per generated facility, 0–12. Doubled at runtime; each slot always attempts placement. Invalid locations are skipped; host controls placement.");
            SupplyCrates = cfg.Host.Bind("Exploration", "SupplyCrates", 0,
                "Legacy, unused by the shared loot pool.");
            RareWeaponChance = cfg.Host.Bind("Exploration", "RareWeaponChance", 0,
                "Legacy, unused by the shared loot pool.");
            // Both legacy entries are bound and then removed at once, so neither stays registered
            // in the host section.
            cfg.Host.Remove(new ConfigDefinition("Exploration", "SupplyCrates"));
            cfg.Host.Remove(new ConfigDefinition("Exploration", "RareWeaponChance"));
            EnableNonRE4Content = cfg.Host.Bind("Content", "EnableNonRE4Content", true,
                "Enable custom non-RE4 content (currently Blue Herbs). False disables new Blue Herb spawns, purchases, use and its sale bonus. Earned progression and existing items are retained for re-enabling. Host setting, synchronized to players.");
            // Facility egress gate: 0.3 s native dwell plus 0.1 s per 1 lb carried (cap
            // 15 s). False restores native door timing. Host-synchronized balance value.
            WeightDoorDelay = cfg.Host.Bind("Balance", "WeightDoorDelay", true,
                "Mercenary facility exits: 0.3 seconds plus 0.1 seconds per carried lb (15 seconds added maximum); interior doors: 0.3 seconds plus 0.025 seconds per lb (5 seconds added maximum). Entrances keep native timing. Host synchronized; false preserves native door timing.");
            WeightSprintPenalty = cfg.Host.Bind("Balance", "WeightSprintPenalty", true,
                "Mercenary sprint speed ramps over 0.25 seconds to a 0.025 percent per lb reduction, capped at 50 percent. Walking is unchanged. Host synchronized.");
            FirstPersonCamera = cfg.Client.Bind("Camera", "FirstPersonCamera", false,
                "Use the native first-person camera in RE4 mode. Toggle with the First person binding, default F5.");
            UseFirstPersonForADS = cfg.Client.Bind("Camera", "UseFirstPersonForADS", false,
                "Use first person while aiming an equipped RE4 firearm, returning to your selected view when aim is released. Personal preference; scoped weapons retain their normal scope view. Does not change the F5 camera preference.");
            OrbitMusic = cfg.Client.Bind("Audio", "OrbitMusic", true,
                "Play the original RE4 Save Theme aboard the ship in orbit while using RE4 gameplay. Local audio preference; false disables it.");
            EnableMenuMusic = cfg.Client.Bind("Audio", "MenuMusic", true,
                "Play the original RE4 Title Theme on the main menu. Local audio preference; false preserves Lethal Company's title music.");
            // These subsystems bind their own client entries here, before the remaining client
            // settings and cfg.Complete.
            MercenaryLightSettings.Initialize(cfg.Client);
            PresentationFeedback.Initialize(cfg.Client);
            QuickSlots.Initialize(cfg.Client);
            ModBindings.Initialize(cfg.Client);
            LeonAvatars = cfg.Client.Bind("Visuals", "LeonAvatars", true,
                "Display original RE4 Leon models on living players, with original FCV locomotion.");
            UseRE4HUD = cfg.Client.Bind("Interface", "UseRE4HUD", true,
                "Display the original RE4 life/ammo UI artwork and adapted action prompts while wearing Leon.");
            ReplaceNativeVitals = cfg.Client.Bind("Interface", "ReplaceNativeVitals", true,
                "Hide native personal health/stamina, chat, inventory and adjacent personal indicators while the RE4 HUD is active. Preserve stage time, quota, notifications, scan cards, control tips and other mod UI; restore personal graphics outside RE4 mode.");
            EnableWikiItemIcons = cfg.Client.Bind("Interface", "EnableWikiItemIcons", false,
                "Allow fetching missing Lethal Company native item thumbnails from Fandom wikis at runtime. Disabled by default so the mod makes no unsolicited third-party HTTP requests.");
            cfg.Complete();
            // Services are created only after every entry is bound; the tick delegates below
            // capture these fields.
            session = new Session(); director = new Director(); controller = new Controller(); avatars = new Avatars(); status = new StatusHud(); menus = new NativeMenus(); nativeInventory = new NativeInventory();
            // Prebuilt delegates avoid a new closure on every polled native frame.
            tickStatus = () => status?.Tick();
            tickSession = () => session!.Tick(); tickNativeInventory = () => nativeInventory!.Tick(); tickController = () => controller!.Tick(); tickDirector = () => director!.Tick(); tickMenus = () => menus!.Tick(); tickAvatars = () => avatars!.Tick(); lateTickController = () => controller!.LateTick(); lateTickStatus = () => status?.LateTick(); drawOverlay = () => overlay?.Draw();
            // The plugin component is the class entry point; frame work is scheduled by the
            // native PlayerLoop rather than OnGUI visibility or a MonoBehaviour execution
            // order. OnGUI remains only as passive in-game diagnostics.
            enabled = true;
            // Forces the component and its object on, so the Update, LateUpdate and OnGUI
            // fallbacks can fire alongside the PlayerLoop.
            gameObject.SetActive(true);
            Logger.LogInfo($"Bootstrap object active={gameObject.activeInHierarchy}, component enabled={enabled}.");
            AddonBridge.Initialize();
            // From here the PlayerLoop calls Tick and LateTick every frame, whatever this
            // component's enabled state.
            LoopBridge.Install(Tick, LateTick);
            Canvas.willRenderCanvases += BeforeCanvas;
            Application.quitting += Shutdown;
            // Patches every Harmony patch class in this assembly, then passes the same Harmony
            // instance to the model-replacement compatibility layer.
            harmony = new Harmony(Id); harmony.PatchAll(typeof(Plugin).Assembly);
            ModelReplacementCompat.Initialize(harmony);
            FirstPersonViewModel.Initialize();
            // If any listed game method is missing from the applied patch set, this throws into
            // the catch block, which leaves the mod inactive and unpatched.
            var runtimeHooks = harmony.GetPatchedMethods().ToArray();
            foreach (var expected in new MethodInfo?[]
            {
                AccessTools.Method(typeof(PlayerControllerB), "Update"),
                AccessTools.Method(typeof(PlayerControllerB), "LateUpdate"),
                AccessTools.Method(typeof(StartOfRound), "Update"),
                AccessTools.Method(typeof(QuickMenuManager), "OpenQuickMenu"),
                AccessTools.Method(typeof(GameNetworkManager), "SaveGame"),
                AccessTools.Method(typeof(GameNetworkManager), "ResetSavedGameValues"),
                AccessTools.Method(typeof(StartOfRound), "LoadShipGrabbableItems"),
            })
            {
                if (!runtimeHooks.Contains(expected))
                    throw new InvalidOperationException("Required runtime hook was not applied: " + expected);
            }
            Logger.LogInfo($"Verified {runtimeHooks.Length} applied Harmony methods, including player and round frame hooks.");
            // Active is set before the asset check, so missing files change only the status text,
            // not whether the mod runs.
            Active = true; StartupStatus = File.Exists(Path.Combine(AssetPath, "models", "leon.r4m")) &&
                File.Exists(Path.Combine(AssetPath, "audio", "catalog.json")) &&
                File.Exists(Path.Combine(AssetPath, "ui", "catalog.json"))
                ? "ACTIVE — original RE4 assets found" : "ACTIVE — asset files missing; check installation";
            // Run contains failures here, so errors from the merchant preload or the collider
            // audit are logged without failing startup.
            Run("Merchant preparation", MerchantWorld.Preload);
            Run("native static collider audit", NativeColliderRepair.SceneReady);
            Logger.LogInfo($"RE4 Gameplay 0.55.2: {StartupStatus}. Runtime services initialized; waiting for first update/draw.");
            Logger.LogInfo("F6 current-outfit RE4 mode, RMB aim, LMB fire, R reload, LMB knife when un-aimed, Q kick, F flashlight, Tab case, E Merchant.");
        }
        catch (Exception e)
        {
            // On failure, the add-on bridge and every Harmony patch are undone and Active stays
            // false. Tick then stops after its steps that run while inactive.
            AddonBridge.Shutdown();
            Active = false; StartupStatus = "STARTUP FAILED — see BepInEx LogOutput.log"; Logger.LogError(e);
            harmony?.UnpatchSelf();
        }
    }

    public static void Log(string text) { Instance.Logger.LogInfo(text); }
    public static void Error(Exception e) { Instance.Logger.LogError(e); }

    // PlayerLoop-owned frame entry points. Keep this path independent of OnGUI.
    public void Tick()
    {
        if (!frames.Enter(Time.frameCount)) return; // Duplicate callbacks must not double-run.
        // Keybindings and the status HUD run even while inactive; door timing and every later step
        // need Active.
        Run("native keybindings", NativeBindings.Tick);
        Run("status HUD", tickStatus!);
        if (Active) Run("door timing", MercDoorTiming.Tick);
        if (!Active) return;
        // Logs once to confirm that the frame path is actually being called.
        if (!firstTick)
        {
            firstTick = true;
            Logger.LogInfo("Runtime update loop is running.");
        }
        Run("network", tickSession!);
        Run("Merc save restore", MercSaves.Tick);
        // Before inventory/native mutations so a just-restored ID cannot be destroyed.
        Run("restored native ownership", NativeInventory.RestoreTick);
        Run("Leon inventory", tickNativeInventory!);
        Run("native grab recovery", NativeGrabRecovery.Tick);
        Run("pickup presentation", PickupReveal.Tick);
        Run("Masked break free", MaskedBreakFree.Tick);
        Run("add-on API", AddonBridge.Tick);
        Run("Ashley commands", AshleyCompanion.InputTick);
        Run("controls", tickController!);
        Run("scopes", ScopeView.Tick);
        Run("throwable re-equip", QuickSlots.Tick);
        Run("Centipede detach", CentipedeRecovery.Tick);
        Run("projectiles", ArsenalCombat.Tick);
        Run("fractional damage cleanup", DamageScale.Tick);
        Run("pickup effects", WeaponEffects.Tick);
        Run("enemies", tickDirector!);
        Run("medallions", Medallions.Tick);
        Run("native enemy rewards", NativeEnemyDrops.Tick);
        Run("Company scrap handoff", CompanyScrapHandoff.Tick);
        Run("Interaction crosshair", InteractionSelection.Tick);
        Run("Shared storage", SharedStorage.Tick);
        Run("Merchant", MerchantWorld.Tick);
        Run("Ashley companion", AshleyCompanion.Tick);
        Run("Ashley test locator", AshleyCompanion.TickSpawnTest);
        Run("ship music", ShipMusic.Tick);
        Run("wiki item images", WikiIcons.Tick);
        Run("native menus", tickMenus!);
        // When the player changes, attaching logs and shows a toast naming the current Aim and
        // Inventory bindings; detaching only logs.
        var p = Controller.Player;
        if (p != lastPlayer) { lastPlayer = p; Logger.LogInfo(p != null ? "Local player attached; RE4 controls and presentation enabled." : "Local player detached."); if (p != null) controller!.Toast("RE4 GAMEPLAY — " + ModBindings.Label("Aim") + " aim • " + ModBindings.Label("Inventory") + " case • E Merchant"); }
        // An empty BlockReason means the controls are ready. Only changes are logged, so a steady
        // state writes nothing per frame.
        var readiness = controller!.BlockReason;
        if (readiness != lastReadiness) { lastReadiness = readiness; Logger.LogInfo("Control state: " + (readiness.Length == 0 ? "ready" : readiness)); }
    }

    public void LateTick()
    {
        // Active is checked first, so while inactive lateFrames.Enter isn't called at all.
        if (!Active || !lateFrames.Enter(Time.frameCount)) return;
        // Presentation steps live in this late pass, apart from Tick's gameplay steps.
        Run("Ashley presentation", AshleyCompanion.LateTick);
        Run("avatars", tickAvatars!);
        Run("Merc suit corpses and masks", MercSuitBodies.Tick);
        Run("first person viewmodel", FirstPersonViewModel.Tick);
        Run("Merc Tulip anchors", MercTulips.Tick);
        Run("Mercenary lights", MercenaryLights.Tick);
        Run("aiming laser", lateTickController!);
        Run("Leon HUD visibility", lateTickStatus!);
        Run("cursor confinement", CursorGuard.Tick);
    }

    /// <summary>
    /// Hooked to Canvas.willRenderCanvases: refreshes scope visibility, HUD visibility and cursor
    /// confinement again just before UI canvases render.
    /// </summary>
    void BeforeCanvas()
    {
        if (!Active) return;
        ScopeView.RefreshVisibility();
        Run("Leon HUD visibility", lateTickStatus!);
        CursorGuard.Tick();
    }

    // BepInEx may disable a component under a peripheral Unity condition. PlayerLoop remains
    // the activation-independent authority.
    void Update() => Tick();
    void LateUpdate() => LateTick();

    /// <summary>
    /// Logs its first call, then draws the diagnostic overlay only while inactive. If startup
    /// failed before the delegates were built, drawOverlay is null and nothing is drawn.
    /// </summary>
    void OnGUI()
    {
        if (!firstDraw)
        {
            firstDraw = true;
            Logger.LogInfo("Runtime OnGUI callback observed (native UI does not depend on it).");
        }
        if (!Active && drawOverlay != null) Run("overlay", drawOverlay);
    }
    void OnDisable() { Logger.LogWarning("Bootstrap component disabled; PlayerLoop runtime remains registered."); }
    /// <summary>
    /// During play, a destroyed component leaves the PlayerLoop hooks running; Shutdown runs here
    /// only once the application has stopped playing.
    /// </summary>
    void OnDestroy() { Logger.LogWarning("Bootstrap component destroyed; application playing=" + Application.isPlaying); if (!Application.isPlaying) Shutdown(); }

    /// <summary>
    /// The shuttingDown flag turns a second call, from quitting or OnDestroy, into a no-op. Static
    /// systems are cleared and Active is cleared so frame callbacks stop early. Events are
    /// unsubscribed and the loop hook and patches removed before the service objects are disposed.
    /// </summary>
    void Shutdown()
    {
        if (shuttingDown) return;
        shuttingDown = true;
        Medallions.Clear();
        NativeColliderRepair.Clear();
        NativePoseBridge.Clear();
        ScopeView.Dispose();
        FirstPersonViewModel.Dispose();
        ModelReplacementCompat.Clear();
        NativeBindings.Clear();
        CursorGuard.Clear();
        PickupReveal.Clear();
        AddonBridge.Shutdown();
        Active = false;
        Application.quitting -= Shutdown;
        Canvas.willRenderCanvases -= BeforeCanvas;
        ShipMusic.Dispose(); WikiIcons.Dispose(); MerchantWorld.Dispose(); LoopBridge.Dispose(); harmony?.UnpatchSelf();
        controller?.Dispose(); nativeInventory?.Dispose();
        NativeSlotHud.Dispose();
        NativeItemMesh.ClearCache();
        session?.Dispose(); director?.Dispose(); avatars?.Dispose(); status?.Dispose(); menus?.Dispose();
    }
}
