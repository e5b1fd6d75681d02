/*
 * Tests that a landing fills the facility with floor loot, supply crates and hanging treasure only
 * after the supply delay, that takeoff clears them, that killed enemies drop loot where they fell,
 * and that the Company level gets nothing. Furnish and WaitForSupplies are shared with the crate
 * tests and must run in that order after J24Facility.Land, because the loot is built from the
 * markers and scrap that Furnish creates.
 */
using System.Linq;
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J26: the host fills the facility with supplies, crates and ceiling treasure, and killed enemies drop loot.</summary>
public class J26LootTests
{
    /// <summary>The level's scrap markers along both walls, and the scrap the level generated (the game's manifest call).</summary>
    internal static void Furnish(GameHost host, RoundManager manager, int markers = 30)
    {
        // The 20 references, with ids 100 to 119 and a value of zero each, are what the first
        // test's log reports as "20 LC scrap items".
        manager.LoadNewLevel(host.Round.randomMapSeed, host.Round.currentLevel);
        manager.SyncScrapValuesClientRpc(Enumerable.Range(0, 20).Select(i => new NetworkObjectReference { NetworkObjectId = (ulong)(100 + i) }).ToArray(), new int[20]);
        // Even markers go on the left wall and odd ones on the right, one unit further along z
        // each time, all at floor height: i=0 gives (-4,-50,5), i=1 gives (4,-50,6), and the
        // default 30 markers end at z=34.
        for (int i = 0; i < markers; i++)
            new GameObject("Scrap spot").AddComponent<RandomScrapSpawn>().transform.position = new Vector3(i % 2 == 0 ? -4 : 4, -50, 5 + i);
    }

    /// <summary>The supplies are placed 12 s after landing.</summary>
    internal static void WaitForSupplies(GameHost host) { Time.Step(12); host.Frames(30); }

    [Fact]
    public void LandingFillsTheFacilityAndTakeoffClearsIt()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            var manager = J24Facility.Land(host);
            Furnish(host, manager);
            // Five frames after landing are well inside the 12 s delay, so no loot may exist yet.
            host.Frames(5);
            Assert.Empty(Director.Instance.World.Loot);
            WaitForSupplies(host);
            // The counts in the log line match Furnish: 20 scrap items and 30 markers.
            Assert.Contains(host.Log, l => l.StartsWith("[Info:RE4 Gameplay] Facility loot: 20 LC scrap items, 30 unique markers, 20/20 shared-pool rolls"));
            var world = Director.Instance.World;
            // Floor loot sits at the markers' height of -50, and hanging treasure sits about four
            // units higher.
            Assert.Contains(world.Loot, l => !l.Hanging && l.Position.y > -50.01f && l.Position.y < -49.9f);
            Assert.Contains(world.Loot, l => l.Hanging && l.Position.y > -46.1f);
            Assert.NotEmpty(world.Crates);
            // Every loot entry must have exactly one matching target in the scene, either a pickup
            // or a hanging treasure.
            Assert.Equal(world.Loot.Count, Object.FindObjectsOfType<Re4PickupTarget>().Length + Object.FindObjectsOfType<Re4HangingTreasureTarget>().Length);
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
            // The world is read before takeoff, so the emptiness checks below apply to the same
            // instance that held the loot.
            host.Round.shipIsLeaving = true;
            host.Frame();
            Assert.Empty(world.Loot);
            Assert.Empty(world.Crates);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void KilledEnemiesDropLootWhereTheyFall()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            var manager = J24Facility.Land(host);
            // Eight crawlers stand in a row from x=-3 to x=4 at z=30, and a 5-damage hit kills
            // each one before the next is made.
            for (int i = 0; i < 8; i++)
            {
                var enemy = J24Facility.Enemy<CrawlerAI>(manager, new Vector3(-3 + i, -50, 30), Vector3.back);
                enemy.enemyType.PowerLevel = 3;
                host.Frame();
                enemy.HitEnemy(5, host.Player);
                Assert.True(enemy.isEnemyDead);
            }
            host.Frames(60);
            Assert.NotEmpty(Director.Instance.World.Loot);
            // Every drop must lie within 0.1 of z=30 and at floor height, which is where the
            // enemies died.
            Assert.All(Director.Instance.World.Loot, l => Assert.True(l.Position.z > 29.9f && l.Position.z < 30.1f && l.Position.y < -49.9f, l.Kind + " at " + l.Position));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void TheCompanyGetsNoSupplies()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            var manager = J24Facility.Land(host);
            // The scene name is changed after landing but before Furnish, so supply placement sees
            // the Company level and must neither place loot nor write its log line.
            host.Round.currentLevel.sceneName = "CompanyBuilding";
            Furnish(host, manager);
            WaitForSupplies(host);
            Assert.Empty(Director.Instance.World.Loot);
            Assert.DoesNotContain(host.Log, l => l.Contains("Facility loot"));
        }
        finally { host.Quit(); }
    }
}
