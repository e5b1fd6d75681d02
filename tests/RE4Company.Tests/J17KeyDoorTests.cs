/*
 * Checks that holding E on a locked door spends a native key carried in the case: the door
 * unlocks, the key object is destroyed, and its case record goes some frames later. The second
 * test shows that with no carried key a locked door stays locked and no key request is logged. It
 * also shows that a carried key is kept when the door in reach is unlocked.
 */
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static RE4Company.Tests.J16NativeCarryTests;

namespace RE4Company.Tests;

/// <summary>J17: holding interact on a locked door spends a key carried in the case.</summary>
public class J17KeyDoorTests
{
    /// <summary>A locked facility door with its hold-to-open trigger, spawned as the level has it.</summary>
    static DoorLock Door(Vector3 at)
    {
        var body = new GameObject("SteelDoor") { tag = "InteractTrigger", layer = 9 };
        body.transform.position = at;
        var net = body.AddComponent<NetworkObject>();
        var door = body.AddComponent<DoorLock>(); door.isLocked = true;
        // The trigger is a hold interaction and starts not interactable, as on a locked door.
        var trigger = body.AddComponent<InteractTrigger>(); trigger.holdInteraction = true; trigger.interactable = false;
        body.AddComponent<BoxCollider>().size = new Vector3(1.2f, 2f, .2f);
        net.Spawn();
        return door;
    }

    [Fact]
    public void HoldingInteractOnALockedDoorSpendsACarriedKey()
    {
        var host = Start();
        try
        {
            var key = Prop<KeyItem>("Key", new Vector3(0, 1.4f, 1f));
            Run(host, 40, "E");
            ulong id = key.NetworkObjectId;
            Assert.Contains(Controller.Instance.State.Items, i => i.IsNative && i.NativeId == id);
            var door = Door(new Vector3(0, 1.6f, 1.5f));
            for (int i = 0; i < 5; i++) host.Frame("E");
            Assert.False(door.isLocked);
            Assert.Equal("Used key", Controller.Instance.Notice);
            // A destroyed Unity object compares equal to null, so this shows the key was
            // destroyed.
            Assert.True(key == null);
            // The record leaves the case only after these 20 frames.
            Run(host, 20);
            Assert.DoesNotContain(Controller.Instance.State.Items, i => i.IsNative && i.NativeId == id);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void WithoutAKeyOrALockedDoorNothingIsSpent()
    {
        var host = Start();
        try
        {
            var door = Door(new Vector3(0, 1.6f, 1.5f));
            for (int i = 0; i < 40; i++) host.Frame("E");        // the hold fills: the locked door gets it, no key to spend
            host.Frame();
            Assert.True(door.isLocked);
            Assert.DoesNotContain(host.Log, l => l.Contains("Case key request"));
            // The door is moved out of reach while E picks the key up, then brought back unlocked
            // and interactable.
            door.transform.position = new Vector3(0, 1.6f, 6f);
            var key = Prop<KeyItem>("Key", new Vector3(0, 1.4f, 1f));
            Run(host, 40, "E");
            door.transform.position = new Vector3(0, 1.6f, 1.5f);
            door.isLocked = false; door.GetComponent<InteractTrigger>().interactable = true;
            Run(host, 3, "E");
            Assert.Contains(host.Log, l => l.Contains("Case key interaction: carried key found, but no eligible locked door in reach."));
            Assert.Contains(key, host.Player.ItemSlots);
        }
        finally { host.Quit(); }
    }
}
