/*
 * Tests that personal medallions are hung a few seconds after landing, that a shot, a knife stab
 * or a blast collects one, and that spending them at the merchant grants rewards. Progress reads
 * player 0's medallion record from the session, and Shown counts the medallion objects still
 * active in the scene. Collecting one must raise the count, update the notice and hide that
 * medallion.
 */
using System.Linq;
using RE4Company.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J28: each landing hangs personal blue medallions; shooting, knifing or blasting one collects it; seven buy a reward.</summary>
public class J28MedallionTests
{
    /// <summary>
    /// Player 0 is the host's own player.
    /// </summary>
    static MedallionProgress Progress => Session.Instance.Players[0].Medallions;

    /// <summary>Lands and waits the 5 s before generation plus the placement passes.</summary>
    static void LandAndPlace(GameHost host)
    {
        J24Facility.Land(host);
        Time.Step(5);
        host.Frames(120);
    }

    static Vector3 At(MedallionPosition m) => new(m.X, m.Y, m.Z);

    /// <summary>
    /// Only active objects are counted, so a collected medallion drops out of the result.
    /// </summary>
    static GameObject[] Shown() => Object.FindObjectsOfType<GameObject>().Where(g => g.name == "Personal RE4 medallion" && g.activeInHierarchy).ToArray();

    [Fact]
    public void ShootingAMedallionCollectsIt()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            J24Facility.Land(host);
            // Thirty frames are inside the 5 s generation delay, so no targets exist yet.
            host.Frames(30);
            Assert.Empty(Progress.Targets);
            Time.Step(5);
            host.Frames(120);
            // The number placed must equal what MedallionRules.TargetCount gives for this record,
            // and each target must have one visible object.
            Assert.Equal(MedallionRules.TargetCount(Progress), Progress.Targets.Count);
            Assert.Equal(Progress.Targets.Count, Shown().Length);
            var medallion = Progress.Targets[0];
            // The player stands at the point held in VX, VY and VZ, looks at the medallion and
            // holds MouseRight to aim.
            J24Facility.Stand(host, new Vector3(medallion.VX, medallion.VY, medallion.VZ), At(medallion), "MouseRight");
            host.Frame("MouseRight", "MouseLeft");
            // The extra frame lets the collection reach the controller's state and its notice.
            host.Frame();
            Assert.True(medallion.Collected);
            Assert.Equal(1, Controller.Instance.State.Medallions.Count);
            Assert.Equal("Blue medallions: 1", Controller.Instance.Notice);
            Assert.Equal(Progress.Targets.Count - 1, Shown().Length);
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void KnifeAndBlastCollectOnlyUncollectedMedallionsInReach()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            LandAndPlace(host);
            var first = Progress.Targets[0];
            // The horizontal part of the medallion's NX and NZ values gives the direction the
            // player steps back along.
            var normal = new Vector3(first.NX, 0, first.NZ);
            // The player stands 1.2 units out along that direction at floor height, close enough
            // to knife the medallion.
            var feet = At(first) + normal * 1.2f; feet.y = -50;
            J24Facility.Stand(host, feet, At(first));
            host.Frame("MouseLeft");
            host.Frames(40);
            Assert.True(first.Collected);
            Assert.Equal(1, Progress.Count);
            // Blasting a collected medallion must not count it a second time.
            Medallions.Blast(0, At(first), 1);
            // Three units below the next medallion is outside a radius of 1, so the count stays at
            // 1.
            Medallions.Blast(0, At(Progress.Targets[1]) + Vector3.down * 3, 1);
            Assert.Equal(1, Progress.Count);
            // Only 0.2 out from the medallion is well within the radius, so it is collected and
            // the count reaches 2.
            Medallions.Blast(0, At(Progress.Targets[1]) + normal * .2f, 1);
            Assert.Equal(2, Progress.Count);
            Assert.Equal("Blue medallions: 2", Controller.Instance.Notice);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void SevenMedallionsBuyARewardAtTheMerchant()
    {
        var host = Company.Land();
        try
        {
            // Fifteen medallions buy two rewards at seven each when the merchant opens, leaving
            // one.
            Company.State.Medallions.Count = 15;
            Company.Open(host);
            Assert.Equal(1, Company.State.Medallions.Count);
            var welcome = Object.FindObjectsOfType<TextMeshProUGUI>().Single(t => t.text.StartsWith("Medallion rewards:")).text.Split('\n');
            Assert.Equal(3, welcome.Length);
            var progress = Company.State.Medallions;
            // Exactly two rewards were granted, counted across the three unlock flags and the list
            // of discounts.
            Assert.Equal(2, new[] { progress.FightingUnlocked, progress.EliteUnlocked, progress.FreeUpgrade }.Count(b => b) + progress.Discounts.Count);
            Company.StandBeforeMerchant(host, 6);
            host.Frames(40);
            Company.StandBeforeMerchant(host, 2);
            // With one medallion left, reopening the merchant shows the plain welcome and no
            // reward list.
            Company.Open(host);
            Assert.Contains(Object.FindObjectsOfType<TextMeshProUGUI>(), t => t.text == "Welcome!");
        }
        finally { host.Quit(); }
    }
}
