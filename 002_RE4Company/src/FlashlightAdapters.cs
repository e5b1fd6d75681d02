using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace RE4Company;

/// <summary>
/// Optional mercenary flashlight compatibility. An adapter may understand a
/// held-device mod's battery manager; the native <c>FlashlightItem</c> covers
/// stock and old battery-less mods. Resolution must never require a hard
/// dependency on every flashlight mod.
/// </summary>
public interface IMercenaryFlashlightAdapter
{
    bool Supports(GrabbableObject item);
    /// <summary>Null when the device is battery-less.</summary>
    float? Charge(GrabbableObject item);
    bool CanActivate(GrabbableObject item);
    /// <summary>Owner only; may be false while using a third-party drain.</summary>
    bool CanCharge(GrabbableObject item);
    void SetActive(GrabbableObject item, bool active);
    void Recharge(GrabbableObject item);
    Light[] Beams(GrabbableObject item);
}

/// <summary>
/// Public flashlight contract for mods whose device or battery truth lives
/// outside vanilla <c>FlashlightItem</c>/<c>Battery</c>. Third-party code may
/// call this before RE4 Company initializes; the built-in vanilla adapter is
/// intentionally last and can never shadow a richer match.
/// </summary>
public static class FlashlightAdapters
{
    /// <summary>
    /// Vanilla starts in the list and Register always inserts at the front, so later registrations
    /// take priority and Vanilla stays last.
    /// </summary>
    private static readonly List<IMercenaryFlashlightAdapter> adapters = new() { new Vanilla() };

    public static void Register(IMercenaryFlashlightAdapter adapter)
    {
        if (adapter == null) throw new ArgumentNullException(nameof(adapter));
        adapters.Insert(0, adapter);
    }

    /// <summary>
    /// Returns the first adapter that supports the item, or null for a null item or no match.
    /// </summary>
    public static IMercenaryFlashlightAdapter Find(GrabbableObject item)
    {
        if (item == null) return null;
        foreach (IMercenaryFlashlightAdapter a in adapters)
            if (a.Supports(item)) return a;
        return null;
    }

    /// <summary>
    /// Native battery objects are the only source RE4 Company ever collects.
    /// Never copy or move a third-party device manager's charge meter.
    /// </summary>
    private sealed class Vanilla : IMercenaryFlashlightAdapter
    {
        public bool Supports(GrabbableObject item) =>
            item is FlashlightItem f && f.flashlightBulb != null;

        public float? Charge(GrabbableObject item)
        {
            // No inserted battery gives null, an empty battery 0, otherwise the charge clamped to
            // 0..1. Items that need no battery give -1.
            if (item.itemProperties.requiresBattery)
                return item.insertedBattery == null
                    ? null
                    : (item.insertedBattery.empty ? 0f : Mathf.Clamp01(item.insertedBattery.charge));
            return -1f;
        }

        /// <summary>
        /// Interference level 2 or more blocks the light, as does a missing, empty or zero-charge
        /// battery on items that need one.
        /// </summary>
        public bool CanActivate(GrabbableObject item) =>
            item is FlashlightItem f && f.flashlightInterferenceLevel < 2 &&
            (!item.itemProperties.requiresBattery || (item.insertedBattery != null &&
             !item.insertedBattery.empty && item.insertedBattery.charge > 0f));

        public bool CanCharge(GrabbableObject item) =>
            item.itemProperties.requiresBattery && item.insertedBattery != null;

        public void SetActive(GrabbableObject item, bool active)
        {
            // Does nothing when the item is already in the requested state.
            if (item.isBeingUsed == active) return;
            // Turning off goes through UseItemOnClient unless the charge is exactly 0, where the
            // light is switched off directly. A light that cannot activate is switched off too.
            bool activate = active
                ? CanActivate(item)
                : Charge(item) != 0f;
            if (activate)
                item.UseItemOnClient(true);
            else if (item is FlashlightItem f)
                f.SwitchFlashlight(false);
        }

        public void Recharge(GrabbableObject item)
        {
            if (!item.IsOwner || !CanCharge(item)) return;
            // Only the owner recharges: the battery is replaced with a full one, then 100 is
            // synced to the server.
            item.insertedBattery = new(false, 1f);
            item.SyncBatteryServerRpc(100);
        }

        public Light[] Beams(GrabbableObject item)
        {
            // The cast holds because Supports accepts only FlashlightItem.
            FlashlightItem f = (FlashlightItem)item;
            return f.flashlightBulbGlow == null ?
                new[] { f.flashlightBulb } : new[] { f.flashlightBulb, f.flashlightBulbGlow };
        }
    }
}
