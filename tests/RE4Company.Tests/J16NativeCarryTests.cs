/*
 * Checks that a native GrabbableObject grabbed with E takes room in the case as a native record
 * keyed by its NetworkObjectId. It also checks that G drops the held item and re-equips the
 * previous one, and that grabs are refused once the case or the native slots are full. Prop spawns
 * props within the player's reach, Run presses keys on one frame and then advances, and Start
 * builds the scene. J17 and J18 reuse all three.
 */
using System.Linq;
using GameNetcodeStuff;
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J16: native items grabbed in mod mode take room in the attaché case.</summary>
public class J16NativeCarryTests
{
    /// <summary>A spawned native prop on the props layer, as the game places scrap.</summary>
    internal static T Prop<T>(string name, Vector3 at, float weight = 1f) where T : GrabbableObject
    {
        // The PhysicsProp tag and layer 6 are set before spawning, matching how the game places
        // scrap.
        var body = new GameObject(name) { tag = "PhysicsProp", layer = 6 };
        body.transform.position = at;
        var net = body.AddComponent<NetworkObject>();
        var item = body.AddComponent<T>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name; item.itemProperties.weight = weight;
        body.AddComponent<BoxCollider>().size = Vector3.one * .3f;
        // Spawn gives the object its NetworkObjectId, which native case records store as NativeId.
        net.Spawn();
        return item;
    }

    /// <summary>Frames, with the keys pressed on the first.</summary>
    internal static void Run(GameHost host, int frames, params string[] keys)
    {
        // Keys are pressed only on the first frame. The remaining frames pass with no keys, which
        // gives the plug-in time to act.
        for (int i = 0; i < frames; i++) host.Frame(i == 0 ? keys : new string[0]);
    }

    internal static GameHost Start(System.Action<GameHost>? scene = null)
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        // The scene callback runs after BuildScene and before the first frames, so anything it
        // adds exists when the plug-in starts updating.
        scene?.Invoke(host);
        host.Frames(3);
        return host;
    }

    [Fact]
    public void GrabbedNativeItemGoesIntoTheCase()
    {
        var host = Start();
        try
        {
            var horn = Prop<GrabbableObject>("Airhorn", new Vector3(0, 1.4f, 1f), 1.05f);
            Run(host, 40, "E");
            Assert.Equal(horn, host.Player.currentlyHeldObjectServer);
            var record = Assert.Single(Controller.Instance.State.Items, i => i.IsNative);
            // An airhorn takes a 2 by 2 footprint, and the player's ItemSlots holds 48.
            Assert.Equal((horn.NetworkObjectId, "Airhorn", 2, 2), (record.NativeId, record.Kind, record.NativeWidth, record.NativeHeight));
            Assert.Equal(48, host.Player.ItemSlots.Length);
            Run(host, 40, "Tab");                                 // the open case shows the weight carried
            Assert.Contains(Object.FindObjectsOfType<TMPro.TextMeshProUGUI>(), t => t.text == "5 lb");
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void DropKeyDropsTheHeldItemAndReequipsTheNextOne()
    {
        var host = Start();
        try
        {
            var horn = Prop<GrabbableObject>("Airhorn", new Vector3(0, 1.4f, 1f));
            Run(host, 40, "E");
            var bell = Prop<GrabbableObject>("Brass bell", new Vector3(.2f, 1.4f, 1f));
            Run(host, 40, "E");
            Assert.Equal(bell, host.Player.currentlyHeldObjectServer);
            // Dropping the bell removes its native record and slot and puts the horn back in hand.
            Run(host, 40, "G");
            Assert.False(bell.isHeld);
            Assert.DoesNotContain(Controller.Instance.State.Items, i => i.IsNative && i.NativeId == bell.NetworkObjectId);
            Assert.DoesNotContain(bell, host.Player.ItemSlots);
            Assert.Equal(horn, host.Player.currentlyHeldObjectServer);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void GrabWithAFullCaseIsRefused()
    {
        var host = Start();
        try
        {
            GrabbableObject ladder = null!;
            for (int i = 0; i < 3; i++)
            {
                ladder = Prop<GrabbableObject>("Extension ladder", new Vector3(.2f * i, 1.4f, 1f));
                Run(host, 40, "E");
            }
            Assert.Equal("Attache case is full", Controller.Instance.Notice);
            Assert.False(ladder.isHeld);
            // Two ladders fit and the third is refused, so two native records remain.
            Assert.Equal(2, Controller.Instance.State.Items.Count(i => i.IsNative));
            var slots = host.Player.ItemSlots;                // every native slot taken (a 15x8 case holds 48 eggs)
            // Filling every null slot with an egg placed far below the player produces the
            // slot-full refusal that the next E reports.
            for (int i = 0; i < slots.Length; i++) slots[i] ??= Prop<GrabbableObject>("Easter egg", new Vector3(0, -20, 0));
            Run(host, 40, "E");
            Assert.Equal("Native carry slots are full", Controller.Instance.Notice);
            Assert.False(ladder.isHeld);
        }
        finally { host.Quit(); }
    }
}
