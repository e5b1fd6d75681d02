/*
 * Checks dropping from the case. The G key and the case's Drop command turn a case item into a
 * Director.Instance.World.Loot entry that falls onto the ship floor, and refusals are shown as
 * text in the open case. BuildShipFloor must run before a drop is expected to succeed. The last
 * test calls EquipmentTransfer directly to show what a weapon or knife carries out of the loadout
 * and back in.
 */
using System.Linq;
using RE4Company.Example;
using TMPro;
using UnityEngine;
using Xunit;
using static RE4Company.Tests.J12CaseTests;

namespace RE4Company.Tests;

/// <summary>J14: case items dropped with G or the case's Drop command fall into the ship as pickups.</summary>
public class J14DropTests
{
    /// <summary>The game's ship: a floor at y 0 and the inner room's trigger bounds around it.</summary>
    internal static void BuildShipFloor(GameHost host)
    {
        // The floor box is 1 thick and centred 0.5 below the elevator's origin, so its top lies at
        // local y 0, where dropped loot comes to rest. The room trigger spans y 0 to 5 above it
        // and is 12 by 12 wide.
        var floor = new GameObject("Ship floor").AddComponent<BoxCollider>();
        floor.transform.SetParent(host.Round.elevatorTransform, false);
        floor.center = new Vector3(0, -.5f, 0); floor.size = new Vector3(12, 1, 12);
        var room = new GameObject("Ship inner room").AddComponent<BoxCollider>();
        room.transform.SetParent(host.Round.elevatorTransform, false);
        room.isTrigger = true; room.center = new Vector3(0, 2.5f, 0); room.size = new Vector3(12, 5, 12);
        host.Round.shipInnerRoomBounds = room;
    }

    [Fact]
    public void DropKeyThrowsTheArmedWeaponOntoTheShipFloor()
    {
        var host = new GameHost();
        try
        {
            host.LoadPlugin();
            host.BuildScene();
            BuildShipFloor(host);
            host.Frames(3);
            Assert.True(Controller.Instance.Armed);
            Session.Instance.Players[0].Loaded[0] = 5;
            // MouseRight with R and 5 rounds loaded starts a reload, so the G on the next frame is
            // refused.
            host.Frame("MouseRight", "R");
            host.Frame("G");                                  // refused mid-reload; the case shows why
            Assert.Empty(Director.Instance.World.Loot);
            host.Frame("Tab"); host.Frames(30);
            Assert.Contains(Object.FindObjectsOfType<TextMeshProUGUI>(), t => t.text == "Wait for this weapon to finish reloading");
            // Closing the case and waiting 90 frames lets the reload end, after which G drops the
            // handgun.
            host.Frame("Tab"); host.Frames(90);
            host.Frame("G");
            var loot = Director.Instance.World.Loot.Single();
            Assert.Equal(("Handgun", true), (loot.Kind, loot.InShip));
            // A dropped weapon is no longer owned or armed, and a pickup object named after the
            // loot's id represents it in the scene.
            Assert.False(Session.Instance.Players[0].Owns(0));
            Assert.False(Controller.Instance.Armed);
            Assert.NotNull(GameObject.Find("RE4 pickup " + loot.Id));
            host.Frames(60);
            Assert.False(loot.Falling);
            // After 60 frames it has landed at y 0, the top of the floor that BuildShipFloor made.
            Assert.Equal(0f, loot.RestPosition.y, 2);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void CaseDropNeedsShipFloorAndTellsThePlayerWhy()
    {
        var host = OpenCase();
        try
        {
            var state = Session.Instance.Players[0];
            var ammo = state.Items.First(i => i.Kind == "Handgun ammo");
            ClickAt(host, Item(ammo));
            ClickButton(host, "Drop");            // no ship floor under the player yet
            const string why = "Move farther inside the ship to drop this item";
            Assert.Contains(Object.FindObjectsOfType<TextMeshProUGUI>(), t => t.text == why);
            Assert.Contains(ammo, state.Items);
            BuildShipFloor(host);
            host.Frames(20);
            ClickAt(host, Item(ammo));
            ClickButton(host, "Drop");
            Assert.DoesNotContain(ammo, state.Items);
            // The whole stack of 30 falls as a single loot entry.
            Assert.Equal(("Handgun ammo", 30), Director.Instance.World.Loot.Select(l => (l.Kind, l.Count)).Single());
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void DroppedEquipmentKeepsItsAmmoAndUpgradesOnlyForAnUnchangedSlot()
    {
        var state = new Loadout();
        state.Loaded[0] = 7; state.PowerLevel[0] = 2;
        int gun = state.Items.FindIndex(i => i.Kind == "Handgun");
        var stored = EquipmentTransfer.Snapshot(state, gun);
        // A shot after Snapshot changes the loaded count, so Remove refuses the stale snapshot and
        // the weapon stays.
        state.Loaded[0] = 6;                                          // fired after the snapshot
        Assert.False(EquipmentTransfer.Remove(state, gun, stored));
        stored = EquipmentTransfer.Snapshot(state, gun);
        // A fresh snapshot is accepted. Remove clears ownership, loaded rounds and power level,
        // and Receive restores 6 and 2 from the snapshot.
        Assert.True(EquipmentTransfer.Remove(state, gun, stored));
        Assert.Equal((false, 0, 0), (state.Owns(0), state.Loaded[0], state.PowerLevel[0]));
        Assert.True(EquipmentTransfer.Receive(state, stored));
        Assert.Equal((true, 6, 2), (state.Owns(0), state.Loaded[0], state.PowerLevel[0]));
        Assert.False(EquipmentTransfer.Receive(state, stored));      // already carrying this weapon
        var knife = state.Items.First(KnifeRules.Is);
        knife.KnifeDurability = 40;
        var blade = EquipmentTransfer.Snapshot(state, state.Items.IndexOf(knife));
        Assert.True(EquipmentTransfer.Remove(state, state.Items.IndexOf(knife), blade));
        Assert.True(EquipmentTransfer.Receive(state, blade));
        Assert.Equal(40, state.Items.First(KnifeRules.Is).KnifeDurability);
    }
}
