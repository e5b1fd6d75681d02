/*
 * Checks picking up mod loot with E. A handgun dropped with G, or a spray spawned through GameApi,
 * lies in the ship until E takes it into the case. The frame after the first pickup of a kind
 * raises PickupReveal. DropHandgun builds the scene and floor and waits for the drop to land,
 * while the tests own the host and quit it.
 */
using System.Linq;
using RE4Company.Example;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J15: E picks mod loot up into the case; the first pickup of a kind shows the full-screen reveal.</summary>
public class J15PickupTests
{
    /// <summary>Leon in the ship drops the handgun with G and waits for it to land.</summary>
    static GameHost DropHandgun()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        J14DropTests.BuildShipFloor(host);
        host.Frames(3);
        // The 60 frames after G let the handgun land, because E is refused while loot is still
        // falling.
        host.Frame("G");
        host.Frames(60);
        return host;
    }

    [Fact]
    public void InteractPicksTheLootUpAndRevealsANewKindOnce()
    {
        var host = DropHandgun();
        try
        {
            var state = Session.Instance.Players[0];
            host.Frame("E");
            Assert.Equal("Picked up Handgun ×1", Controller.Instance.Notice);
            Assert.True(state.Owns(0));
            Assert.Empty(Director.Instance.World.Loot);
            host.Frame();
            // The reveal is checked one frame after the pickup, not on the pickup's own frame.
            Assert.True(PickupReveal.Active);
            Assert.NotNull(GameObject.Find("Merc first pickup presentation"));
            host.Frames(15);
            host.Frame("E");                      // NextPickup closes it
            Assert.False(PickupReveal.Active);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void FirstSprayPickupShowsItsReveal()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        J14DropTests.BuildShipFloor(host);
        try
        {
            host.Frames(3);
            // The spray is spawned through the public API by its id rather than dropped by the
            // player.
            Assert.True(ResidentEvil.API.GameApi.SpawnPickup(AddonBridge.Id("First aid spray"), 1, new ResidentEvil.API.Position(0, .5f, 1)).Success);
            host.Frames(60);
            host.Frame("E"); host.Frame();
            Assert.Equal("Picked up First aid spray ×1", Controller.Instance.Notice);
            Assert.True(PickupReveal.Active);
            Assert.DoesNotContain(host.Log, l => l.Contains("Item preview unavailable"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void OnlyLandedLootWithinReachIsTakenAndASeenKindIsNotRevealedAgain()
    {
        var host = new GameHost();
        try
        {
            host.LoadPlugin();
            host.BuildScene();
            J14DropTests.BuildShipFloor(host);
            host.Frames(3);
            var state = Session.Instance.Players[0];
            // Marking the handgun's kind as seen beforehand is why no reveal follows the pickup at
            // the end.
            state.SeenPickups.Add("re4:Handgun");
            host.Frame("G");
            host.Frame("E");                      // still falling
            Assert.Single(Director.Instance.World.Loot);
            host.Frames(60);
            // Moved three units back from the origin, the player is out of reach of the landed
            // loot. Back at the origin, one frame passes before E.
            host.Player.transform.position = new Vector3(0, 0, -3);
            host.Frame("E");                      // out of reach
            Assert.Single(Director.Instance.World.Loot);
            host.Player.transform.position = Vector3.zero;
            host.Frame(); host.Frame("E");
            Assert.True(state.Owns(0));
            host.Frame();
            Assert.False(PickupReveal.Active);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void AFullCaseLeavesTheLootWhereItLies()
    {
        var host = DropHandgun();
        try
        {
            var state = Session.Instance.Players[0];
            // Add returns false once no green herb fits, which leaves the case full.
            while (state.Add("Green herb", 1)) { }
            host.Frame("E");
            Assert.Equal("Attaché case is full", Controller.Instance.Notice);
            Assert.Equal("Handgun", Director.Instance.World.Loot.Single().Kind);
            Assert.False(state.Owns(0));
            // The status HUD prompt resolves to the same refusal until it times out.
            Assert.Equal("Attaché case is full", StatusHud.ResolvePrompt(host.Player, Controller.Instance));
            host.Frames(181);                     // the failure shows for 3 s
            Assert.NotEqual("Attaché case is full", StatusHud.ResolvePrompt(host.Player, Controller.Instance));
        }
        finally { host.Quit(); }
    }
}
