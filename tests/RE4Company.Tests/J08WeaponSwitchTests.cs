/*
 * Checks scroll-wheel switching between shortcut slots, both RE4 weapons in the case and native
 * items held in the player's ItemSlots. Wheel appends WheelUp or WheelDown to one frame's keys, so
 * a test can turn the wheel while holding other keys. QuickSlots binds a case record to a slot and
 * writes the binding to the client config file. QuickSlotRules orders the cycle from bound slots
 * and carried items. Switching is refused while a reload is pending.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.LowLevel;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J8: the scroll wheel steps through the shortcut slots and equips the weapon or native item there.</summary>
public class J08WeaponSwitchTests
{
    /// <summary>One frame in which the mouse wheel turns one notch up (y &gt; 0) or down.</summary>
    internal static void Wheel(GameHost host, float y, params string[] keys) => host.Frame(keys.Append(y > 0 ? "WheelUp" : "WheelDown").ToArray());

    /// <summary>
    /// Adds each named weapon to player 0's case, calls Session.Instance.Reply(0), then runs three
    /// frames before tests read the state.
    /// </summary>
    static GameHost Start(params string[] weapons)
    {
        var host = GameHost.Start();
        foreach (var weapon in weapons) Session.Instance.Players[0].Add(weapon, 1);  // bought at the Merchant
        Session.Instance.Reply(0);
        host.Frames(3);
        return host;
    }

    [Fact]
    public void WheelStepsBetweenCarriedWeapons()
    {
        var host = Start("Shotgun");
        try
        {
            Assert.Equal(0, Controller.Instance.State.Weapon);
            // Weapon 0 is the handgun and the added Shotgun is 1; WheelDown steps forward and arms
            // it.
            Wheel(host, -120);                       // NextWeapon = WheelDown
            host.Frames(2);
            Assert.Equal(1, Controller.Instance.State.Weapon);
            Assert.True(Controller.Instance.Armed);
            Wheel(host, 120);                        // PreviousWeapon = WheelUp
            host.Frames(2);
            Assert.Equal(0, Controller.Instance.State.Weapon);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void ShortcutSlotHoldsANativeItemAndIsWrittenToTheClientConfig()
    {
        var host = Start();
        try
        {
            var body = new GameObject("Shovel");
            body.AddComponent<NetworkObject>().Spawn();
            var shovel = body.AddComponent<Shovel>();
            shovel.itemProperties = ScriptableObject.CreateInstance<Item>(); shovel.itemProperties.itemName = "Shovel";
            host.Player.ItemSlots[1] = shovel;
            shovel.playerHeldBy = host.Player; shovel.isHeld = shovel.heldByPlayerOnServer = shovel.isPocketed = true;
            // The shovel is placed straight into ItemSlots[1]; the case record only exists after
            // these frames, so the Single lookup by NativeId must follow them.
            host.Frames(12);                   // host reconciliation records the carried item in the case
            var record = Controller.Instance.State.Items.Single(i => i.IsNative && i.NativeId == shovel.NetworkObjectId);

            QuickSlots.Assign(4, record);      // the case's Shortcut command, slot "5"
            Assert.Equal("Shovel", QuickSlots.Name(4));
            Assert.Contains("Slot5 = native:Shovel", File.ReadAllText(Path.Combine(Paths.ConfigPath, "re4gameplay.client.cfg")));

            Wheel(host, -120);                       // Handgun -> Shovel
            host.Frames(2);
            Assert.Same(shovel, host.Player.currentlyHeldObjectServer);
            Assert.False(Controller.Instance.Armed);
            // With Handgun and Shovel the cycle has two entries, so a second WheelDown wraps back.
            // The native item is put away: nothing is held and the gun is armed again.
            Wheel(host, -120);                       // Shovel -> Handgun: the native item is holstered
            host.Frames(2);
            Assert.True(Controller.Instance.Armed);
            Assert.Null(host.Player.currentlyHeldObjectServer);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void QueueKeepsBoundSlotsInOrderThenUnboundWeapons()
    {
        var handgun = new CaseItem("Handgun", 1); var rifle = new CaseItem("Rifle", 1); var herb = new CaseItem("Green herb", 1);
        var grenade = new CaseItem("Stun grenades", 1) { IsNative = true };
        // Tracing the queue: "native:stun grenade" matches the carried native "Stun grenades" and
        // comes first in canonical form; "" is skipped; the repeated Handgun appears once; Shotgun
        // is dropped because nothing carries it. The unbound Rifle is appended, while the herb
        // never is.
        Assert.Equal(new[] { "native:Stun grenade", "re4:Handgun", "re4:Rifle" },
            QuickSlotRules.Queue(new[] { "native:stun grenade", "", "re4:Handgun", "re4:Handgun", "re4:Shotgun" }, new[] { rifle, herb, handgun, grenade }));
        Assert.Equal("re4:Easter egg", QuickSlotRules.Normalize("re4:Easter egg"));
        // Next wraps from 0 to the last of three; an unknown current of -1 goes to the first true
        // entry; an empty list yields -1.
        Assert.Equal(2, QuickSlotRules.Next(0, -1, new[] { true, true, true }));   // wraps backwards
        Assert.Equal(0, QuickSlotRules.Next(-1, 1, new[] { true, false }));         // unknown current starts at the first
        Assert.Equal(-1, QuickSlotRules.Next(0, 1, Array.Empty<bool>()));
    }

    [Fact]
    public void SwitchingWaitsForTheReload()
    {
        var host = Start("Shotgun");
        try
        {
            host.Frame("MouseRight");
            host.Frame("MouseRight", "MouseLeft");     // fire one round
            for (int i = 0; i < 30; i++) host.Frame("MouseRight");   // the next action waits for the weapon interval
            host.Frame("MouseRight", "R");             // reload while aiming
            host.Frame("MouseRight");
            Assert.True(Time.time < Controller.Instance.ReloadUntil);
            // ReloadUntil lies ahead, so this wheel turn leaves weapon 0 selected.
            Wheel(host, -120, "MouseRight");
            host.Frame("MouseRight");
            Assert.Equal(0, Controller.Instance.State.Weapon);
            // The unequip request is refused with a notice, and the handgun stays armed.
            Session.Request("unequip", 0, default, Controller.Instance.State.Items.First(i => i.Kind == "Handgun").CaseId);  // case "Unequip"
            Assert.Equal("Wait for the reload to finish before unequipping", Controller.Instance.Notice);
            Assert.True(Controller.Instance.Armed);
        }
        finally { host.Quit(); }
    }
}
