/*
 * Tests the movement rules the plug-in applies in its mode and how the game's own interactions
 * behave under them: weight-scaled hold times on facility doors and exits, lever animations
 * broadcast to another client, sprint limits around jumps and damage, walking speed taken from a
 * motion clip, and the order in which E takes native items and loose loot. Door builds a door or
 * exit with an interact trigger in the player's view and Carry grabs a scrap prop of a chosen
 * weight, so each door test sets the carried weight and then reads the trigger's hold settings a
 * frame later.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J44: movement rules in mod mode and the game's interactions under them.</summary>
public class J44MovementTests
{
    /// <summary>A facility door or exit with its interact trigger, 1.2 m in front of the player's eyes.</summary>
    static InteractTrigger Door<T>(System.Action<T>? set = null) where T : Component
    {
        // The trigger is made a child of the door, which is how the tests reach the door again
        // through transform.parent and GetComponentInParent.
        var door = new GameObject(typeof(T).Name).AddComponent<T>();
        set?.Invoke(door);
        var trigger = new GameObject("Trigger", typeof(BoxCollider), typeof(InteractTrigger));
        trigger.tag = "InteractTrigger"; trigger.layer = 9;
        trigger.transform.SetParent(door.transform, false);
        trigger.transform.position = new Vector3(0, 1.8f, 1.2f);
        trigger.GetComponent<BoxCollider>().size = new Vector3(1, 2, .2f);
        return trigger.GetComponent<InteractTrigger>();
    }

    /// <summary>The player grabs (E) a scrap item of that weight from in front of them.</summary>
    static void Carry(GameHost host, float weight)
    {
        J16NativeCarryTests.Prop<GrabbableObject>("Scrap", new Vector3(0, 1.4f, 1f), weight);
        J16NativeCarryTests.Run(host, 40, "E");
    }

    [Fact]
    public void CarriedWeightLengthensFacilityDoorHolds()
    {
        var host = GameHost.Start();
        try
        {
            // The door rules are checked with the player inside the facility.
            host.Player.isInsideFactory = true;
            Carry(host, 1.2f);   // 21 lb
            var door = Door<DoorLock>();
            host.Frame();
            Assert.True(door.holdInteraction);
            // With 21 lb carried, the interior door gets hold interaction and a 0.825 s hold.
            Assert.Equal(0.825f, door.timeToHold, 3);
            // Holding E opens the door once that hold has filled; open, it has the game's own timing back.
            for (int i = 0; i < 45; i++) host.Frame("E");
            // 45 held frames are not yet enough; 10 more complete the hold and the door opens.
            Assert.True(door.holdInteraction);
            for (int i = 0; i < 10; i++) host.Frame("E");
            Assert.False(door.holdInteraction);

            // An exit to the outside: 0.3 s + 0.1 s per lb, at most 15 s added.
            Object.Destroy(door.transform.parent.gameObject);
            var exit = Door<EntranceTeleport>(e => e.isEntranceToBuilding = false);
            host.Frame();
            // With 21 lb the exit needs 0.3 + 0.1 × 21 = 2.4 s.
            Assert.Equal(2.4f, exit.timeToHold, 3);
            Object.Destroy(exit.transform.parent.gameObject);
            Carry(host, 2.8f);   // 210 lb in all
            exit = Door<EntranceTeleport>(e => e.isEntranceToBuilding = false);
            host.Frame();
            // At 210 lb the formula would give 0.3 + 21 = 21.3 s, but the added part is capped at
            // 15, giving 15.3 s.
            Assert.Equal(15.3f, exit.timeToHold, 3);

            // The host setting off restores the game's own timing.
            Plugin.WeightDoorDelay.Value = false;
            host.Frame();
            Assert.False(exit.holdInteraction);
            // The exit is back to 0.5 s and no longer a hold interaction.
            Assert.Equal(0.5f, exit.timeToHold);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void DoorRulesSkipEntrancesLockedDoorsAndVanillaSuits()
    {
        var host = GameHost.Start();
        try
        {
            host.Player.isInsideFactory = true;
            Carry(host, 1.2f);
            // An entrance into the building is left alone even while weight is carried.
            var entrance = Door<EntranceTeleport>(e => e.isEntranceToBuilding = true);
            host.Frame();
            Assert.False(entrance.holdInteraction);
            Object.Destroy(entrance.transform.parent.gameObject);
            var locked = Door<DoorLock>(d => d.isLocked = true);
            host.Frame();
            Assert.False(locked.holdInteraction);
            // Unlocking the same door lets the rule apply to it on the next frame.
            locked.GetComponentInParent<DoorLock>().isLocked = false;
            host.Frame();
            Assert.True(locked.holdInteraction);
            // Taking the suit away turns the rule off again for that door.
            host.TakeSuit();
            host.Frame();
            Assert.False(locked.holdInteraction);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void LeverHoldAndPullAreShownToOtherPlayers()
    {
        var host = GameHost.Start();
        try
        {
            var received = new List<Packet>();
            var peer = new GameObject("Peer machine").AddComponent<NetworkManager>();
            peer.LocalClientId = 1;
            peer.CustomMessagingManager.RegisterNamedMessageHandler("re4company.overhaul.reply.v2", (_, reader) =>
            {
                // Each message is a length-prefixed UTF-8 JSON packet; only anim packets are kept.
                reader.ReadValueSafe(out int length); var bytes = new byte[length]; reader.ReadBytes(ref bytes, length);
                var packet = UiDataJson.Read<Packet>(Encoding.UTF8.GetString(bytes), "test");
                if (packet.Op == "anim") received.Add(packet);
            });
            CustomMessagingManager.Peers[1] = peer.CustomMessagingManager;
            // Client 1 must be listed as connected to be included in the host's broadcasts.
            host.Network.ConnectedClientsIds = new List<ulong> { 0, 1 };

            var lever = new GameObject("StartGameLever").AddComponent<StartMatchLever>();
            lever.transform.position = new Vector3(0, 1.8f, 1.5f);
            lever.triggerScript = new GameObject("LeverTrigger", typeof(BoxCollider)) { tag = "InteractTrigger", layer = 9 }.AddComponent<InteractTrigger>();
            lever.triggerScript.holdInteraction = true;
            lever.triggerScript.transform.SetParent(lever.transform, false);
            host.Frame(); host.Frame("E"); host.Frames(29);       // pointing at the lever, the player starts holding E
            lever.LeverAnimation();
            // Two anim packets are expected, the hold first and then the pull, with amounts 650
            // and 1200, both sent for client 0.
            Assert.Equal(new[] { ("lever", 650), ("leverpull", 1200) }, received.Select(p => (p.Text, p.Amount)));
            Assert.All(received, p => Assert.Equal(0UL, p.Client));

            // Out of reach of the lever nothing is shown.
            received.Clear();
            // The lever is moved 8 m ahead, and 30 frames pass before the pull is tried again.
            lever.transform.position = new Vector3(0, 1, 8);
            host.Frames(30);
            lever.LeverAnimation();
            Assert.Empty(received);
        }
        finally { CustomMessagingManager.Peers.Clear(); host.Quit(); }
    }

    [Fact]
    public void SprintSlowsWithWeightAndLandingStopsIt()
    {
        // A carry weight of 1.2 counts as 21 lb, and NaN counts as none.
        Assert.Equal(21f, MercTraversalRules.Pounds(1.2f), 3);
        Assert.Equal(0f, MercTraversalRules.Pounds(float.NaN));
        // A light load barely slows sprinting (0.96), a heavy one halves it, and with the flag
        // false the factor stays 1.
        Assert.Equal(0.96f, MercTraversalRules.SprintFactor(400, 0.1f, true), 3);
        Assert.Equal(0.5f, MercTraversalRules.SprintFactor(5000, 1f, true), 3);
        Assert.Equal(1f, MercTraversalRules.SprintFactor(5000, 1f, false));
        Assert.Equal(5.3f, MercTraversalRules.InteriorDoorSeconds(900), 3);
        // Both CanSprint cases are refused: a zero first argument, and a third argument above the
        // second.
        Assert.False(MercTraversalRules.CanSprint(0f, 5f, 0f));
        Assert.False(MercTraversalRules.CanSprint(1f, 5f, 5.1f));

        var host = GameHost.Start();
        try
        {
            // Two frames of W and Shift start the sprint.
            host.Frame("W", "LeftShift"); host.Frame("W", "LeftShift");
            Assert.True(host.Player.isSprinting);
            host.Frame("W", "LeftShift", "Space"); host.Frame("W", "LeftShift");
            Assert.True(Presentation.Get(host.Player.actualClientId).Airborne);   // the controller left the ground
            for (int i = 0; i < 60 && !host.Player.thisController.isGrounded; i++) host.Frame("W", "LeftShift");   // up and down
            Assert.False(Presentation.Get(host.Player.actualClientId).Airborne);   // clear on the landing frame itself
            for (int i = 0; i < 10; i++) host.Frame("W", "LeftShift");   // within 0.3 s of landing
            Assert.False(host.Player.isFallingFromJump);
            Assert.False(Presentation.Get(host.Player.actualClientId).Airborne);
            // Landing ends the sprint even though Shift is still held.
            Assert.False(host.Player.isSprinting);
            host.Player.isSprinting = true;
            // Fall damage stops a sprint; bludgeoning damage leaves it running.
            host.Player.DamagePlayer(5, causeOfDeath: CauseOfDeath.Gravity);
            Assert.False(host.Player.isSprinting);
            host.Player.isSprinting = true;
            host.Player.DamagePlayer(5, causeOfDeath: CauseOfDeath.Bludgeoning);
            Assert.True(host.Player.isSprinting);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void WalkingSpeedComesFromTheCharactersMotion()
    {
        var host = new GameHost();
        // Assets are copied into this host's own root, and the test clip overwrites the handgun
        // walk motion there.
        var assets = J33Scene.CopyAssets(host);
        // The handgun bank's walk: a root track (kind 1) moving 3 units over 30 frames. Header, padding to 8, one
        // skipped word, the track offset, then per axis two plain-float keys (format 15).
        var clip = new List<byte>();
        void U16(int v) => clip.AddRange(System.BitConverter.GetBytes((ushort)v));
        U16(30); clip.Add(1); U16(0xF001); clip.Add(0); clip.AddRange(new byte[6]); clip.AddRange(System.BitConverter.GetBytes(16u));
        foreach (float end in new[] { 0f, 0f, 3000f }) { U16(2); U16(0); U16(30); clip.AddRange(System.BitConverter.GetBytes(0f)); clip.AddRange(System.BitConverter.GetBytes(end)); }
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(assets, "motions", "wep02_walk.fcv"), clip.ToArray());
        // A new game process has loaded no motion yet (earlier tests in this process loaded the shipped placeholder).
        ((IDictionary<string, FcvClip>)typeof(OriginalMotion).GetField("clips", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!).Clear();
        // The plug-in is loaded from the copied root, so it reads the replaced clip.
        host.LoadPlugin(System.IO.Path.Combine(host.Root, "plugin", "RE4Company.dll")); host.BuildScene(); host.Frames(3);
        try
        {
            float native = host.Player.movementSpeed;
            host.Frame("W"); host.Frame("W");
            var walk = (Vector3)typeof(PlayerControllerB).GetField("walkForce", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(host.Player)!;
            // The clip's root moves 3 units, which the plug-in scales by ModelScale into the walk
            // force.
            Assert.Equal(3f * OriginalCamera.ModelScale, walk.magnitude, 3);
            Assert.Equal(native, host.Player.movementSpeed);      // restored after the frame
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void InteractPrefersANearbyNativeItemOverLooseLoot()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        J14DropTests.BuildShipFloor(host);
        host.Frames(3);
        host.Frame("G");                                           // the handgun lies on the floor as loot
        // Sixty frames pass after the drop before anything is picked up.
        host.Frames(60);
        try
        {
            var horn = J16NativeCarryTests.Prop<GrabbableObject>("Airhorn", new Vector3(0, 1.4f, 1f));
            J16NativeCarryTests.Run(host, 40, "E");
            // With both in reach, the first E grabs the native airhorn and the loot stays where it
            // lies.
            Assert.Equal(horn, host.Player.currentlyHeldObjectServer);
            Assert.Single(Director.Instance.World.Loot);
            // The next E takes the loot.
            host.Frame("E");
            Assert.Equal("Picked up Handgun ×1", Controller.Instance.Notice);
            Assert.Empty(Director.Instance.World.Loot);
        }
        finally { host.Quit(); }
    }
}
