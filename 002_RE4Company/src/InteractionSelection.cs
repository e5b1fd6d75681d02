/*
 * Picks the one interaction target for a player, first along the view ray, then the nearest
 * reachable gem, then nearby native items, then any reachable loot. The result is cached in static
 * state once per frame. Remember snapshots the camera pose so View can reuse it for a short time,
 * and it drops the cache so the next Resolve uses that pose. Tick shows a red screen-centre dot
 * only while the resolved target counts as pointed. Clear resets the cache and the snapshot and
 * hides the dot.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace RE4Company;

/// <summary>Chooses the single thing the player would interact with this frame and shows a dot while it is pointed at.</summary>
internal static class InteractionSelection
{
    public const int DotSize = 9;
    private static PlayerControllerB? viewOwner;
    private static Vector3 viewPosition;
    private static Vector3 viewForward;
    private static float viewAt;
    private static InteractionTarget selected;
    private static GameObject? dot;
    /// <summary>
    /// A value of -1 means nothing is cached; Resolve reuses selected only when this equals
    /// Time.frameCount.
    /// </summary>
    private static int frame = -1;

    public static void Remember(PlayerControllerB p)
    {
        viewOwner = p;
        viewPosition = p.gameplayCamera.transform.position;
        viewForward = p.gameplayCamera.transform.forward;
        viewAt = Time.unscaledTime;
        // Invalidates the per-frame cache so a Resolve later in this same frame does not return a
        // target chosen from the old view.
        frame = -1;
    }

    /// <summary>A remembered view stays valid for a quarter second; otherwise the live camera is used.</summary>
    public static Ray View(PlayerControllerB p) =>
        viewOwner == p && Time.unscaledTime - viewAt < 0.25f
            ? new Ray(viewPosition, viewForward)
            : new Ray(p.gameplayCamera.transform.position, p.gameplayCamera.transform.forward);

    /// <summary>
    /// Unity's Collider.ClosestPoint supports only box, sphere, capsule and convex mesh colliders,
    /// so any other collider falls back to its axis-aligned bounds.
    /// </summary>
    private static Vector3 Closest(Collider c, Vector3 point) =>
        c is BoxCollider or SphereCollider or CapsuleCollider || c is MeshCollider { convex: true }
            ? c.ClosestPoint(point)
            : c.bounds.ClosestPoint(point);

    /// <summary>
    /// Distance is measured from the combat origin to the nearest point on the collider, not from
    /// the camera or the hit point.
    /// </summary>
    private static bool Reach(PlayerControllerB p, Collider c) =>
        Vector3.Distance(Controller.CombatOrigin(p), Closest(c, Controller.CombatOrigin(p))) <= p.grabDistance;

    /// <summary>
    /// Returns default, whose Kind is the default enum value, to mean rejected; callers test Kind
    /// against default. Storage, merchant and interact-trigger targets count only when pointed at;
    /// pickups and native items can also be found by proximity.
    /// </summary>
    private static InteractionTarget Classify(Collider c, bool pointed)
    {
        if (c == null || !c.enabled || !c.gameObject.activeInHierarchy || c.GetComponentInParent<PlayerControllerB>() != null) return default;
        if (c.GetComponentInParent<StorageTarget>() != null)
            return pointed ? new InteractionTarget(InteractionTargetKind.Storage, c, true, -1, default) : default;
        if (c.GetComponentInParent<MerchantTarget>() != null)
            return pointed ? new InteractionTarget(InteractionTargetKind.Merchant, c, true, -1, default) : default;
        if (c.GetComponentInParent<Re4PickupTarget>() is { } pickup)
            return new InteractionTarget(InteractionTargetKind.Pickup, c, pointed, pickup.Id, default);
        if (c.GetComponentInParent<GrabbableObject>() is { } grabbable)
        {
            // Colliders on layers 8 and 30 never qualify as native items.
            int layer = c.gameObject.layer;
            return layer != 8 && layer != 30 && grabbable.grabbable && !grabbable.isHeld && !grabbable.heldByPlayerOnServer &&
                   !grabbable.itemUsedUp && !SharedStorage.Contains(grabbable.NetworkObjectId)
                ? new InteractionTarget(InteractionTargetKind.Native, c, pointed, -1, default)
                : default;
        }
        var trigger = c.GetComponent<InteractTrigger>();
        // A locked door's trigger is accepted even while it is not interactable, so it can still
        // be selected.
        if (pointed && c.CompareTag("InteractTrigger") && trigger != null &&
            (trigger.interactable || c.GetComponentInParent<DoorLock>() is { isLocked: true }))
            return new InteractionTarget(InteractionTargetKind.Object, c, true, -1, default);
        return default;
    }

    /// <summary>Pointed targets win, then reachable gems, then nearby native items, then any reachable pickup.</summary>
    public static InteractionTarget Resolve(PlayerControllerB p, bool refresh = false)
    {
        // Repeated calls in one frame share one result unless refresh forces a new search.
        if (!refresh && frame == Time.frameCount) return selected;
        frame = Time.frameCount;
        selected = default;
        var view = View(p);
        // The ray is lengthened by the gap between the camera and the combat origin, so that
        // anything within grabDistance of the origin can still be hit; e.g. grabDistance 3 with
        // the camera 0.5 away gives a 3.5 ray. Reach then applies the real limit.
        float range = p.grabDistance + Vector3.Distance(view.origin, Controller.CombatOrigin(p));
        // RaycastAll returns hits in no set order, so they are sorted so that the nearest
        // acceptable hit wins.
        foreach (var hit in Physics.RaycastAll(view, range, -1, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
        {
            var target = Classify(hit.collider, true);
            if (target.Kind != default && Reach(p, target.Collider) && LeonReach.Visible(p, target.Collider, hit.point))
                return selected = new InteractionTarget(target.Kind, target.Collider, true, target.PickupId, hit);
        }

        // Hanging or falling gems are skipped; among the rest, the one whose pickup point is
        // nearest the player is taken if it can be reached.
        var gem = Director.Instance.World.Loot
            .Where(l => GemRules.IsGem(l.Kind) && !l.Hanging && !l.Falling)
            .OrderBy(l => (Director.Instance.PickupPoint(l) - p.transform.position).sqrMagnitude)
            .FirstOrDefault(l => Director.Instance.CanReachPickup(p, l));
        if (gem != null)
            return selected = new InteractionTarget(InteractionTargetKind.Pickup, null, false, gem.Id, default);

        // Sorting by closest point, then by instance ID, keeps the choice stable between frames
        // when two colliders are equally near.
        foreach (var collider in Physics.OverlapSphere(Controller.CombatOrigin(p), p.grabDistance, -1, QueryTriggerInteraction.Collide)
                     .Where(c => Classify(c, false).Kind != default)
                     .OrderBy(c => (Closest(c, p.transform.position) - p.transform.position).sqrMagnitude)
                     .ThenBy(c => c.GetInstanceID())
                     .ToArray())
        {
            var target = Classify(collider, false);
            // Only native items are taken here; pickups found by proximity are left to the loot
            // loop below.
            if (target.Kind == InteractionTargetKind.Native && Reach(p, collider) && LeonReach.Visible(p, collider, collider.bounds.center))
                return selected = target;
        }

        foreach (var loot in Director.Instance.World.Loot.OrderBy(l => (Director.Instance.PickupPoint(l) - p.transform.position).sqrMagnitude))
        {
            if (Director.Instance.CanReachPickup(p, loot))
                return selected = new InteractionTarget(InteractionTargetKind.Pickup, null, false, loot.Id, default);
        }
        // Still default when no branch found a target.
        return selected;
    }

    public static void Tick()
    {
        var player = Controller.Player;
        var controller = Controller.Instance;
        bool show = Session.Connected && player != null && LeonSuit.IsLeon(player) && controller.Ready &&
                    !controller.InputOverlay && !controller.Aiming && Resolve(player).Pointed;
        if (!show)
        {
            if (dot != null) dot.SetActive(false);
            return;
        }
        if (dot == null)
        {
            // Built once and kept across scene loads; sortingOrder 1000 draws it above overlay
            // canvases with a lower order.
            dot = new GameObject("RE4 interaction dot", typeof(Canvas));
            UnityEngine.Object.DontDestroyOnLoad(dot);
            var canvas = dot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000;
            var image = UiArt.Image(dot.transform, null, 0, 0, DotSize, DotSize, Color.red);
            var rect = image.rectTransform;
            // Centre anchors and pivot with a zero position put the dot at the middle of the
            // screen.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
        }
        dot.SetActive(true);
    }

    public static void Clear()
    {
        // Forces the next Resolve to search again and drops the remembered view.
        frame = -1;
        viewOwner = null;
        if (dot != null) dot.SetActive(false);
    }
}
