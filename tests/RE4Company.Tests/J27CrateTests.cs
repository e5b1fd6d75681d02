/*
 * Tests that shots, knife stabs, shovel swings and blasts break supply crates and knock hanging
 * treasure to the floor. Supplied reuses the loot helpers to land and wait for the supplies. Face
 * places the player across the hall from a point, TakeShovel puts a shovel in hand, and Swing
 * presses the attack button. Reach is tested by striking the same target from too far away and
 * then from close up.
 */
using System.Linq;
using RE4Company.Example;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J27: shots, knives, shovels and blasts break supply crates and knock hanging treasure down.</summary>
public class J27CrateTests
{
    static RoundManager Supplied(GameHost host)
    {
        var manager = J24Facility.Land(host);
        J26LootTests.Furnish(host, manager);
        J26LootTests.WaitForSupplies(host);
        return manager;
    }

    /// <summary>The player stands across the hall from the crate (markers line both walls) and looks at it.</summary>
    static void Face(GameHost host, Vector3 point, float distance, params string[] hold)
    {
        // Markers line both walls, so the player steps toward the middle of the hall: a crate at
        // x=-4 with distance 3 puts the player at x=-1, facing it.
        var side = point.x < 0 ? 1 : -1;
        J24Facility.Stand(host, new Vector3(point.x + side * distance, -50, point.z), point, hold);
    }

    /// <summary>The player picks up a shovel lying just ahead of the view (E); the attack button swings it.</summary>
    static void TakeShovel(GameHost host)
    {
        var eye = host.Player.gameplayCamera.transform;
        // The shovel is placed one unit along the camera's forward direction so that the E presses
        // in Run pick it up.
        var shovel = J16NativeCarryTests.Prop<Shovel>("Shovel", eye.position + eye.forward);
        J16NativeCarryTests.Run(host, 40, "E");
        Assert.Same(shovel, host.Player.currentlyHeldObjectServer);
    }

    /// <summary>
    /// Two frames with MouseLeft held are taken as one swing.
    /// </summary>
    static void Swing(GameHost host) => J16NativeCarryTests.Run(host, 2, "MouseLeft");

    [Fact]
    public void ShotBreaksACrateAndAShovelKnocksTreasureDown()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            Supplied(host);
            var crate = Director.Instance.World.Crates[0];
            // The aim point is 0.35 above the crate's position, and MouseRight is held while the
            // player is placed so that the next frame, which adds MouseLeft, fires an aimed shot.
            Face(host, crate.Position + Vector3.up * .35f, 3, "MouseRight");
            host.Frame("MouseRight", "MouseLeft");
            Assert.True(crate.Broken);
            // A broken crate loses its target component and leaves plank debris in the scene.
            Assert.DoesNotContain(Object.FindObjectsOfType<Re4CrateTarget>(), t => t.Id == crate.Id);
            Assert.Contains(Object.FindObjectsOfType<GameObject>(), g => g.name == "RE4 fractured plank");

            var treasure = Director.Instance.World.Loot.First(l => l.Hanging);
            TakeShovel(host);
            Face(host, treasure.Position, 3);
            Swing(host);
            Assert.True(treasure.Hanging);                              // out of the shovel's reach
            // At half a unit the swing reaches the treasure that stayed hanging at three units.
            Face(host, treasure.Position, .5f);
            Swing(host);
            Assert.False(treasure.Hanging);
            // Ninety frames let the treasure fall and settle; once landed it becomes an ordinary
            // pickup with the same Id.
            host.Frames(90);
            Assert.False(treasure.Falling);
            Assert.True(treasure.Position.y < -49.9f, "on the floor: " + treasure.Position);
            Assert.Contains(Object.FindObjectsOfType<Re4PickupTarget>(), t => t.Id == treasure.Id);
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void MeleeBreaksOnlyWithinReach()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            Supplied(host);
            var knifed = Director.Instance.World.Crates[0];
            // MouseLeft without aiming is a knife stab, tried from 1.3 units, and the 40 frames
            // give it time to land.
            Face(host, knifed.Position + Vector3.up * .35f, 1.3f);
            host.Frame("MouseLeft");
            host.Frames(40);
            Assert.True(knifed.Broken);

            TakeShovel(host);
            // The first crate that is still whole is used, because the knife has already broken
            // one.
            var far = Director.Instance.World.Crates.First(c => !c.Broken);
            // Four units is beyond the shovel's reach, so the first swing must miss and the one
            // from 1.3 units must break it.
            Face(host, far.Position + Vector3.up * .35f, 4);
            Swing(host);
            Assert.False(far.Broken);
            Face(host, far.Position + Vector3.up * .35f, 1.3f);
            Swing(host);
            Assert.True(far.Broken);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void BlastsReachOnlyWhatNoWallShields()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            Supplied(host);
            var crates = Director.Instance.World.Crates;
            // Every pair of crates on the same wall with the second further along z is checked,
            // and the pair closest together is kept.
            var (crate, shielded) = crates.SelectMany(a => crates.Where(b => b.Position.x == a.Position.x && b.Position.z > a.Position.z).Select(b => (a, b)))
                .OrderBy(p => p.b.Position.z - p.a.Position.z).First();
            var gap = shielded.Position.z - crate.Position.z;
            // The wall stands halfway between the two crates, 2 wide, 3 high and 0.2 thick, and
            // its centre at -48.5 spans heights -50 to -47.
            J24Facility.Box("Blast wall", new Vector3(crate.Position.x, -48.5f, crate.Position.z + gap / 2), new Vector3(2, 3, .2f));
            var treasure = Director.Instance.World.Loot.First(l => l.Hanging);
            // The radius is the gap plus 0.3, so the shielded crate is within range by distance
            // alone and only the wall can keep it whole.
            Director.Instance.BlastCrates(crate.Position + Vector3.up * .35f, gap + .3f);
            // This blast goes off one unit below the treasure with a radius of 1.5, so the
            // treasure is in range.
            Director.Instance.BlastCrates(treasure.Position + Vector3.down, 1.5f);
            Assert.True(crate.Broken);
            Assert.False(treasure.Hanging);
            Assert.False(shielded.Broken);
        }
        finally { host.Quit(); }
    }
}
