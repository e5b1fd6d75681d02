/*
 * Covers grenades and throwables: selecting a case grenade, aiming, throwing, the fuse and the
 * effects of hand and flash grenades on a landed enemy. The case count, the selected grenade and
 * Director.Instance.World.Grenades are read after fixed frame runs. Flash stuns open the kick
 * prompt until the stun ends, and the last grenade thrown clears the selection. A carried native
 * stun grenade is thrown with an attack press, after which the next held one takes the hand.
 * Throwing without a landed level is refused.
 */
using System.Linq;
using RE4Company.Example;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J7: grenades and throwables.</summary>
public class J07GrenadeTests
{
    /// <summary>
    /// Adds count grenades of the kind to the host case and equips the first matching item by
    /// CaseId. It then runs one aiming frame and returns the item, so callers can throw on their
    /// next press.
    /// </summary>
    static CaseItem Equip(GameHost host, string kind, int count)
    {
        Assert.True(J05Level.Host.Add(kind, count));
        var item = J05Level.Host.Items.First(i => i.Kind == kind);
        Session.Request("grenadeequip", 0, default, item.CaseId);   // case command "Equip"
        host.Frame("MouseRight");
        return item;
    }

    [Fact]
    public void ThrownHandGrenadeExplodesOnTheEnemy()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            var enemy = J05Level.Land(host, 5);
            host.Frames(3);
            var c = Controller.Instance!;
            Equip(host, "Hand grenade", 2);
            Assert.Equal("Hand grenade", c.State.Grenade);
            Assert.False(c.Armed);                           // the gun is put away
            // Aim and fire in the same frame: the presentation switches to "grenade" at once,
            // while release and case removal come later.
            host.Frame("MouseRight", "MouseLeft");
            Assert.Equal("grenade", Presentation.Get(0).Action);
            host.Frames(12);                                 // released 5 frames (at 30 per second) into the wind-up
            Assert.Equal(1, c.State.Count("Hand grenade"));
            Assert.Single(Director.Instance.World.Grenades);
            host.Frames(100);                                // the fuse runs 46 ticks at 30 per second
            Assert.Empty(Director.Instance.World.Grenades);
            // Only the hand grenade's blast explains the drop; the grenade list is empty again
            // once the fuse has run.
            Assert.Equal(15, enemy.enemyHP);
            Assert.Equal("Hand grenade", c.State.Grenade);   // one left: still selected
        }
        finally { J05Level.Quit(host); }
    }

    [Fact]
    public void FlashStunsForAKickAgainOnceTheStunEndsAndTheLastClearsTheSelection()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            var enemy = J05Level.Land(host, 2);
            host.Frames(3);
            var c = Controller.Instance!;
            Equip(host, "Flash grenade", 2);
            // Before any flash there is no opening, so no kick is offered.
            Assert.False(KickAction.CanOffer(host.Player));
            host.Frame("MouseRight", "MouseLeft");
            host.Frames(70);                                 // the throw takes 1 s with a grenade to spare
            Assert.Empty(Director.Instance.World.Grenades);  // flash fuses on the floor
            Assert.True(enemy.stunNormalizedTimer > 0);
            Assert.Equal(KickAction.Prompt, StatusHud.ResolvePrompt(host.Player, c));
            host.Frame("Q");
            host.Frames(20);
            Assert.Equal(19, enemy.enemyHP);
            host.Frames(120);                                // the 2 s stun wears off
            Assert.Equal(0, enemy.stunNormalizedTimer);
            // One aiming frame precedes the aim-and-fire frame, as in Equip, before the second
            // throw.
            host.Frame("MouseRight");
            host.Frame("MouseRight", "MouseLeft");
            // The second flash is the last of the two, so the action is "grenadelast" and the
            // selection later becomes "".
            Assert.Equal("grenadelast", Presentation.Get(0).Action);
            host.Frames(60);
            Assert.True(enemy.stunNormalizedTimer > 0);      // stunned again
            Assert.Equal("", c.State.Grenade);
            Assert.Equal(0, c.State.Count("Flash grenade"));
        }
        finally { J05Level.Quit(host); }
    }

    [Fact]
    public void AttackThrowsAHeldStunGrenadeAndTheNextOneIsArmed()
    {
        var host = J16NativeCarryTests.Start();
        try
        {
            var first = J16NativeCarryTests.Prop<StunGrenadeItem>("Stun grenade", new Vector3(0, 1.4f, 1f));
            J16NativeCarryTests.Run(host, 40, "E");
            var second = J16NativeCarryTests.Prop<StunGrenadeItem>("Stun grenade", new Vector3(.2f, 1.4f, 1f));
            J16NativeCarryTests.Run(host, 40, "E");
            // The second pickup is the one in hand; the first stays carried.
            Assert.Same(second, host.Player.currentlyHeldObjectServer);
            // An attack press with a held stun grenade throws it, and the first grenade then
            // becomes the held object.
            J16NativeCarryTests.Run(host, 40, "MouseLeft");
            Assert.False(second.isHeld);                     // thrown: it left the hand
            Assert.Same(first, host.Player.currentlyHeldObjectServer);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void ThrowInOrbitIsRefused()
    {
        // GameHost.Start without J05Level.Land gives the orbit case: the throw is refused with a
        // notice, the count stays 1 and no world grenade appears.
        var host = GameHost.Start();
        try
        {
            var c = Controller.Instance!;
            Equip(host, "Hand grenade", 1);
            host.Frame("MouseRight", "MouseLeft");
            Assert.Equal("Cannot throw a grenade here", c.Notice);
            host.Frames(20);
            Assert.Equal(1, c.State.Count("Hand grenade"));
            Assert.Empty(Director.Instance.World.Grenades);
        }
        finally { J05Level.Quit(host); }
    }
}
