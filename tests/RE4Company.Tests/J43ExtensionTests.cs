/*
 * Drives the plug-in's extension points the way the game and an add-on would: an add-on item
 * bought, used and sold through the merchant screens, an enemy adapter deciding whether an enemy
 * hunts Ashley, and a flashlight adapter for a device the plug-in does not know. Trade is the
 * shared shop helper and scrolls until the wanted row is on screen before selecting it. The Ashley
 * adapter is registered through a static call and is unregistered in finally so it cannot reach
 * later tests.
 */
using System;
using System.Linq;
using RE4Company.Example;
using UnityEngine;
using ResidentEvil.API;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J43: the plug-in's extension points, driven as the game and the add-on drive them.</summary>
public class J43ExtensionTests
{
    /// <summary>Scroll the offer list down to the row, select it, confirm it, then "Yes".</summary>
    static void Trade(GameHost host, string label)
    {
        // Scrolls one step at a time, at most 80 steps, until a button with the label exists.
        for (int i = 0; i < 80 && Company.Button(label) == null; i++) Company.Click(host, "▼");
        Company.Click(host, label); Company.Click(host, label); Company.Click(host, "Yes");
    }

    [Fact]
    public void AddonItemIsBoughtUsedFromTheCaseAndSold()
    {
        GameApi.ResetForTests(); SampleAddon.Register();
        var host = Company.Land();
        try
        {
            Company.State.Pesetas = 5000;
            Company.Open(host);
            Company.Page(host, 0);
            // Buying one bandage costs 1000, taking 5000 pesetas down to 4000.
            Trade(host, "Bandage");
            Assert.Equal("Thank you!", Controller.Instance.Notice);
            Assert.Equal(4000, Company.State.Pesetas);
            // A second bandage is given, so after one is used below a single bandage remains to
            // sell.
            Assert.True(GameApi.GiveItem(0, "sample:bandage", 1).Success);
            var bandage = Company.State.Items.Find(i => i.Kind == "sample:bandage")!;
            host.Player.health = 50;
            // The use is requested by case id and handled within two frames, taking the count from
            // 2 to 1.
            Session.Request("addonuse", 0, default, bandage.CaseId); host.Frames(2);
            Assert.Equal("Bandage applied", Controller.Instance.Notice);
            Assert.Equal(1, Company.State.Count("sample:bandage"));
            Company.Click(host, "[Esc] Back");
            Company.Page(host, 2);
            Trade(host, "Bandage ×1");
            Assert.Equal(0, Company.State.Count("sample:bandage"));
            // Selling the last bandage adds SalePrice(300, 0, true) on top of the 4000 left after
            // buying.
            Assert.Equal(4000 + ContentRules.SalePrice(300, 0, true), Company.State.Pesetas);
            // An add-on item with nothing left to use is refused without a change.
            Session.Request("addonuse", 0, default, bandage.CaseId); host.Frames(2);
            Assert.Equal(4000 + ContentRules.SalePrice(300, 0, true), Company.State.Pesetas);
        }
        finally { host.Quit(); GameApi.ResetForTests(); }
    }

    [Fact]
    public void AshleyEnemyAdapterDecidesWhetherAnEnemyHuntsHer()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        int asked = 0;
        try
        {
            var manager = J24Facility.Land(host, insidePower: 100);
            J24Facility.Stand(host, J24Facility.Node + new Vector3(0, 0, -4.5f), J24Facility.Node + Vector3.up * 1.5f);
            host.Frame("B");
            J24Facility.Run(host, 30);
            // The adapter counts its calls and returns true; it is registered before the crawler
            // spawns, so it is consulted for that crawler.
            AshleyCompanion.RegisterEnemyAdapter(typeof(CrawlerAI), enemy => ++asked > 0);
            var crawler = J24Facility.Enemy<CrawlerAI>(manager, AshleyCompanion.Position + new Vector3(4, 0, 0), Vector3.left);
            J24Facility.Run(host, 15);
            Assert.True(asked > 0);
            // The adapter's answer takes the crawler off its native tracking.
            Assert.False(AshleyCompanion.NativeTracking(crawler));
            // An adapter that fails is reported, and the enemy keeps its own profile.
            AshleyCompanion.RegisterEnemyAdapter(typeof(CrawlerAI), enemy => throw new InvalidOperationException("broken"));
            J24Facility.Run(host, 15);
            // The failure is logged with the enemy type and the exception's message.
            Assert.Contains(host.Log, l => l.Contains("Ashley custom enemy adapter failed for CrawlerAI: broken"));
            Assert.True(AshleyCompanion.NativeTracking(crawler));
        }
        finally { AshleyCompanion.UnregisterEnemyAdapter(typeof(CrawlerAI)); host.Quit(); }
    }

    /// <summary>A third-party lantern whose light and battery the plug-in does not know.</summary>
    sealed class LanternItem : GrabbableObject { public Light Glow = null!; public bool Lit; }

    /// <summary>
    /// Reports no charge and refuses recharging, so the lantern is handled as a device without a
    /// battery; SetActive keeps the Lit flag and the light's enabled state in step.
    /// </summary>
    sealed class LanternAdapter : IMercenaryFlashlightAdapter
    {
        public bool Supports(GrabbableObject item) => item is LanternItem;
        public float? Charge(GrabbableObject item) => null;
        public bool CanActivate(GrabbableObject item) => true;
        public bool CanCharge(GrabbableObject item) => false;
        public void SetActive(GrabbableObject item, bool active) { var lantern = (LanternItem)item; lantern.Lit = lantern.Glow.enabled = active; }
        public void Recharge(GrabbableObject item) { }
        public Light[] Beams(GrabbableObject item) => new[] { ((LanternItem)item).Glow };
    }

    [Fact]
    public void RegisteredFlashlightAdapterMakesItsDeviceUsableInTheFlashlightSlot()
    {
        // The adapter is registered before the host starts and before the lantern is created.
        FlashlightAdapters.Register(new LanternAdapter());
        var host = J16NativeCarryTests.Start();
        try
        {
            var lantern = J16NativeCarryTests.Prop<LanternItem>("Lantern", new Vector3(0, 1.4f, 1f));
            lantern.Glow = new GameObject("Glow").AddComponent<Light>();
            lantern.Glow.transform.SetParent(lantern.transform, false);
            J16NativeCarryTests.Run(host, 40, "E");
            // Grabbed, it goes straight into the flashlight slot and lights through its adapter.
            Assert.Equal(lantern.NetworkObjectId, Controller.Instance.State.Flashlight?.NativeId);
            Assert.True(lantern.Lit);
        }
        finally { host.Quit(); }
    }
}
