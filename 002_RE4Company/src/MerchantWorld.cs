/*
 * Places a merchant character at the Company scrap desk, animates it, and tracks on the host which
 * clients have its shop open. Preload builds an inactive template with the model and its motions
 * requested. PrepareLevel clones that template beside the desk. Tick runs repeatedly: it retries
 * placement, closes the local menu when the player walks away, reports open and close to the host,
 * and animates the model from the shared MerchantTrading flag. HostMenu and HostTab form the host
 * side: they keep the shoppers set, send voice cues back to clients, and republish
 * MerchantTrading. Clear resets all but the template, and Dispose also removes the template.
 */
namespace RE4Company;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class MerchantWorld {
    /// <summary>
    /// Client ids the host has accepted as shopping; mirrored into MerchantTrading after each
    /// HostMenu call and each host Tick.
    /// </summary>
    private static readonly HashSet<ulong> shoppers = new();
    /// <summary>
    /// prepared is the inactive template kept across scenes; root is the live copy placed in the
    /// Company level.
    /// </summary>
    private static GameObject root, prepared;
    private static DepositItemsDesk desk;
    private static Re4Rig rig;
    /// <summary>
    /// searchAt throttles placement attempts; animationAt is when the current open or close motion
    /// began.
    /// </summary>
    private static float searchAt, animationAt;
    /// <summary>
    /// trading and wasMenu hold the last seen values so each change is acted on once.
    /// </summary>
    private static bool trading, wasMenu, opening;
    public static Vector3 Position => root != null ? root.transform.position : Vector3.zero;

    public static bool Nearby(GameNetcodeStuff.PlayerControllerB p) {
        // In range means within 3.2 m of the merchant's feet, with an unobstructed line from the
        // player's combat origin to a point 1.4 m up the merchant; triggers are ignored, so its
        // own box collider does not block.
        if (p == null || root == null || !root.activeInHierarchy) return false;
        Vector3 target = root.transform.position + Vector3.up * 1.4f;
        return Vector3.Distance(p.transform.position, root.transform.position) < 3.2f
            && !Physics.Linecast(Controller.CombatOrigin(p), target, Controller.WorldMask, QueryTriggerInteraction.Ignore);
    }

    public static bool CanTrade(GameNetcodeStuff.PlayerControllerB p) =>
        !p.isPlayerDead && LeonSuit.IsLeon(p) && Nearby(p);

    /// <summary>
    /// A dot product of at least 0.45 keeps the merchant within about 63 degrees of the camera's
    /// forward direction.
    /// </summary>
    public static bool Facing(GameNetcodeStuff.PlayerControllerB p) =>
        p != null && Nearby(p) &&
        Vector3.Dot(p.gameplayCamera.transform.forward,
            (Position + Vector3.up * 1.4f - p.gameplayCamera.transform.position).normalized) >= 0.45f;

    public static bool TryInteract(GameNetcodeStuff.PlayerControllerB p) {
        var target = InteractionSelection.Resolve(p, false);
        // Succeeds only when the interaction resolver picks the merchant and it is still in range.
        if (target.Kind != InteractionTargetKind.Merchant || !Nearby(p)) return false;
        Controller.Instance.SetMenu(false, true);
        return true;
    }

    public static void HostMenu(ulong client, GameNetcodeStuff.PlayerControllerB p, bool open) {
        if (open) {
            // Repeated open requests are ignored, so the greeting cue and Medallions.Merchant run
            // once until the client leaves.
            if (shoppers.Contains(client)) return;
            if (p.isPlayerDead || !LeonSuit.IsLeon(p) || !CanTrade(p)) return;
            shoppers.Add(client);
            if (Session.Instance.Players.TryGetValue(client, out Loadout value)) Medallions.Merchant(client, value);
            Session.Instance.Deliver(client, new Packet { Op = "merchantvoice", Index = 9 });
        } else if (shoppers.Remove(client)) Session.Instance.Deliver(client, new Packet { Op = "merchantvoice", Index = 7 });
        // Recomputed on every call, rejected opens included.
        Director.Instance.World.MerchantTrading = shoppers.Count > 0;
    }

    public static void HostTab(ulong client, GameNetcodeStuff.PlayerControllerB p, int page) {
        int cue = MerchantDialogueRules.Page(page);
        // Tab voice lines go only to clients the host has registered who can still trade.
        if (cue >= 0 && shoppers.Contains(client) && CanTrade(p)) Session.Instance.Deliver(client, new Packet { Op = "merchantstream", Index = cue });
    }

    public static void Speak(int cue) {
        // Handles the two cues HostMenu sends, 9 on open and 7 on close, and plays them from the
        // em18 bank.
        int wave = cue switch { 7 => 4, 9 => 6, _ => -1 };
        if (wave >= 0) MerchantDialogue.Play("em18", wave);
    }

    public static void Preload() {
        // Reuses an existing template only while it still holds a Re4Rig; a template without one
        // is destroyed and rebuilt.
        if (prepared != null && prepared.GetComponentInChildren<Re4Rig>(true) != null) return;
        if (prepared != null) Object.Destroy(prepared);
        prepared = null;
        var temporary = new GameObject("RE4 prepared Merchant");
        Object.DontDestroyOnLoad(temporary);
        // Built on a temporary object, so a failure while loading destroys the partial template
        // and rethrows, leaving prepared null.
        try {
            var model = Assets.Merchant();
            model.transform.SetParent(temporary.transform, false);
            Assets.SizeCharacter(model, 2.5f);
            string[] motions = { "em18_idle", "em18_open", "em18_close" };
            foreach (string motion in motions) OriginalMotion.Clip(motion);
            // Kept inactive so the template never shows; copies also start inactive, which is why
            // PrepareLevel activates them.
            temporary.SetActive(false);
            prepared = temporary;
        } catch {
            Object.Destroy(temporary);
            throw;
        }
    }

    public static void SceneReady() { if (Plugin.Active) PrepareLevel(); }

    private static void PrepareLevel() {
        if (desk == null) desk = Object.FindObjectOfType<DepositItemsDesk>();
        // A placed merchant that has lost its rig is discarded so it can be placed again.
        if (root != null && root.GetComponentInChildren<Re4Rig>(true) == null) { Object.Destroy(root); root = null; }
        if (desk == null || root != null) return;
        StartOfRound s = StartOfRound.Instance;
        if (s == null) return;
        Preload();
        Vector3 deskCenter = desk.triggerCollider != null ? desk.triggerCollider.bounds.center : desk.transform.position;
        // forward points horizontally from the desk toward the ship's elevator; if the two are
        // nearly stacked, normalizing leaves a near-zero vector and Vector3.back is used instead.
        Vector3 forward = s.elevatorTransform.position - deskCenter;
        forward.y = 0f;
        forward = forward.normalized;
        if (forward.sqrMagnitude < 0.1f) forward = Vector3.back;
        Vector3 browseSide = Vector3.Cross(Vector3.up, forward);
        Vector3 position = default;
        bool found = false;
        // Candidate spots lie 1.8 m toward the elevator and 3 or 4 m to either side, tried in this
        // order. Each spot casts down from 4 m above over 8 m and needs ground whose normal has a
        // y of at least 0.7, plus a free 0.35 m capsule from 0.4 to 2.1 m above the hit.
        foreach (float side in new[] { 3.0f, -3.0f, 4.0f, -4.0f }) {
            Vector3 origin = deskCenter + forward * 1.8f + browseSide * side + Vector3.up * 4f;
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 8f, Controller.WorldMask, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= 0.7f
                && !Physics.CheckCapsule(hit.point + Vector3.up * 0.4f, hit.point + Vector3.up * 2.1f, 0.35f,
                    Controller.WorldMask, QueryTriggerInteraction.Ignore)) { position = hit.point; found = true; break; }
        }
        // No merchant is placed when every spot fails; Tick calls again once searchAt passes.
        if (!found) return;
        root = Object.Instantiate(prepared);
        root.name = "RE4 Merchant at Company scrap counter";
        // Moved into the desk's scene so the copy is unloaded with that scene.
        SceneManager.MoveGameObjectToScene(root, desk.gameObject.scene);
        root.transform.position = position;
        // Turned to face along -forward, back toward the desk.
        root.transform.rotation = Quaternion.LookRotation(-forward, Vector3.up);
        rig = root.GetComponentInChildren<Re4Rig>(true);
        // Starting 10 s in the past means the open and close windows are already over, so the
        // first Tick plays idle.
        animationAt = Time.time - 10f;
        opening = false;
        // Adds the interaction target and a 0.8 x 2.4 x 0.65 m trigger box centred 1.2 m up,
        // unless the copy already has them.
        if (root.GetComponent<MerchantTarget>() == null) {
            root.AddComponent<MerchantTarget>();
            var box = root.AddComponent<BoxCollider>();
            box.isTrigger = true; box.center = Vector3.up * 1.2f; box.size = new Vector3(0.8f, 2.4f, 0.65f);
        }
        root.SetActive(true);
        rig?.Scene("em18_idle", 0f);
        Plugin.Log("Prepared Merchant placed while Company scene loads.");
    }

    public static void Tick() {
        StartOfRound s = StartOfRound.Instance;
        if (!Session.Connected || s == null) { Clear(); return; }
        if (Time.unscaledTime >= searchAt) {
            // Rechecks every 0.2 s on the CompanyBuilding scene and every 2 s elsewhere; on other
            // scenes it places only when a desk was already found.
            searchAt = Time.unscaledTime + (s.currentLevel?.sceneName == "CompanyBuilding" ? .2f : 2f);
            if (desk != null || s.currentLevel?.sceneName == "CompanyBuilding") PrepareLevel();
        }
        Controller c = Controller.Instance;
        // Walking out of range closes the local menu.
        if (c.MerchantOpen && !c.ClosingMenu && !Nearby(Controller.Player)) c.SetMenu(false, false);
        bool shopping = c.MerchantOpen && !c.ClosingMenu;
        // Sends merchantopen or merchantclose to the host only on a change, so holding the menu
        // open does not resend.
        if (shopping != wasMenu) { wasMenu = shopping; Session.Request(shopping ? "merchantopen" : "merchantclose"); }
        if (root == null) return;
        // Hidden while the ship leaves; the SetActive(true) below shows it again once
        // shipIsLeaving clears.
        if (s.shipIsLeaving) { root.SetActive(false); return; }
        if (root.GetComponent<MerchantTarget>() == null) {
            root.AddComponent<MerchantTarget>();
            var box = root.AddComponent<BoxCollider>();
            box.isTrigger = true; box.center = Vector3.up * 1.2f; box.size = new Vector3(0.8f, 2.4f, 0.65f);
        }
        root.SetActive(true);
        bool live = Director.Instance.World.MerchantTrading;
        // A change in the shared flag starts an open motion (trading began) or a close motion from
        // now.
        if (live != trading) { trading = live; opening = live; animationAt = Time.time; }
        // Open plays for 2.7 s and close for 1.8 s. After that the merchant holds the open motion
        // while trading and loops idle otherwise. For example, 1 s after trading stops the motion
        // is em18_close at frame 30.
        string motion = Time.time - animationAt < (opening ? 2.7f : 1.8f) ? (opening ? "em18_open" : "em18_close") : trading ? "em18_open" : "em18_idle";
        FcvClip clip = OriginalMotion.Clip(motion);
        float frame = (Time.time - animationAt) * 30f;
        // Frames run at 30 per second. Idle wraps by MaxFrame, floored at 1 so the modulo never
        // divides by zero. Open and close stop on their last frame, so a long trade holds the open
        // pose.
        frame = motion == "em18_idle" ? frame % Mathf.Max(1, clip.MaxFrame) : Mathf.Min(frame, clip.MaxFrame);
        rig?.Scene(motion, frame);
        if (Session.Host) {
            // The host drops shoppers who disconnected, died or no longer qualify, then
            // republishes the flag.
            shoppers.RemoveWhere(id => {
                GameNetcodeStuff.PlayerControllerB p = Session.FindPlayer(id);
                return p == null || p.isPlayerDead || !CanTrade(p);
            });
            Director.Instance.World.MerchantTrading = shoppers.Count > 0;
        }
    }

    /// <summary>
    /// Unlike Clear, also destroys the template, so the next placement rebuilds it through Preload.
    /// </summary>
    public static void Dispose() { Clear(); if (prepared != null) Object.Destroy(prepared); prepared = null; }
    /// <summary>
    /// Resets everything tied to a connection and level; a searchAt of 0 makes the next Tick search
    /// at once.
    /// </summary>
    public static void Clear() {
        MerchantDialogue.Dispose();
        if (root != null) Object.Destroy(root); root = null; desk = null; rig = null;
        shoppers.Clear();
        trading = wasMenu = false;
        searchAt = 0;
    }
}

internal static class MercHealth {
    /// <summary>
    /// Players for whom LeonSuit.IsLeon is false get 100, and so do remote players seen from a
    /// non-host. The host reads the saved loadout, and the local player uses its own controller
    /// state.
    /// </summary>
    public static int Maximum(GameNetcodeStuff.PlayerControllerB player) {
        if (player == null || !LeonSuit.IsLeon(player)) return 100;
        if (Session.Host && Session.Instance.Players.TryGetValue(player.actualClientId, out Loadout saved)) return saved.MaximumHealth;
        return player == Controller.Player ? Controller.Instance.State.MaximumHealth : 100;
    }
    public static void HostTick() { }
}

/// <summary>
/// Postfix on the PlayerJump coroutine: for the local player only, and only when LeonSuit.IsLeon is
/// true, it replaces the returned enumerator with JumpTiming.Immediate wrapping it.
/// </summary>
[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "PlayerJump")]
internal static class MercJump {
    [HarmonyPostfix]
    private static void After(GameNetcodeStuff.PlayerControllerB __instance, ref System.Collections.IEnumerator __result) {
        if (__instance == Controller.Player && LeonSuit.IsLeon(__instance)) __result = JumpTiming.Immediate(__result);
    }
}
