/*
 * Tests how the game's hazards act on Ashley: a crawler, a landmine explosion, a turret, shotgun
 * blasts and a coil-head. Rescue lands with enough power for her to be placed, aims at her,
 * presses [B] and lets her follow for 30 frames. The tests then place each hazard beside her and
 * check her health, which starts at 400, and her mode. The shotgun test first fires before the
 * rescue to show that she is unharmed then.
 */
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J25: the game's enemies, turrets, mines, coil-heads and shotguns act on Ashley.</summary>
public class J25AshleyThreatTests
{
    /// <summary>Lands, lets the roll place her, and the player asks her to follow.</summary>
    internal static RoundManager Rescue(GameHost host, int seed = 1234)
    {
        // An inside power of 100 lets the rescue roll place her.
        var manager = J24Facility.Land(host, insidePower: 100, seed: seed);
        J24Facility.Stand(host, J24Facility.Node + new Vector3(0, 0, -4.5f), J24Facility.Node + Vector3.up * 1.5f);
        host.Frame("B");
        J24Facility.Run(host, 30);
        return manager;
    }

    [Fact]
    public void EnemyHuntsAndHurtsHerAndAMineKillsHer()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            var manager = Rescue(host);
            Assert.Equal(400, AshleyCompanion.State.Health);
            // The crawler starts 4 m east of her, facing west toward her.
            var crawler = J24Facility.Enemy<CrawlerAI>(manager, AshleyCompanion.Position + new Vector3(4, 0, 0), Vector3.left);
            J24Facility.Run(host, 15);
            Assert.True(AshleyCompanion.NativeTracking(crawler));
            // Even when sent toward the player, its destination must end up within 3 m of her.
            crawler.SetDestinationToPosition(host.Player.transform.position);
            Assert.True(Vector3.Distance(crawler.destination, AshleyCompanion.Position) < 3, "the crawler is sent after her, not the player");
            J24Facility.Run(host, 120);
            // After 120 frames the crawler's attacks have taken her from 400 to 360.
            Assert.Equal(360, AshleyCompanion.State.Health);
            // An explosion 0.1 m above her takes her health to 0 and sets her mode to Dead.
            Landmine.SpawnExplosion(AshleyCompanion.Position + Vector3.up * .1f, true, 5.7f, 6f, 50);
            Assert.Equal(0, AshleyCompanion.State.Health);
            Assert.Equal(AshleyMode.Dead, AshleyCompanion.State.Mode);
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void TurretLocksOnAndFiresAtHerUnlessANearerPlayerTakesTheShot()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            Rescue(host);
            var body = new GameObject("Turret");
            body.AddComponent<NetworkObject>().Spawn();
            var turret = body.AddComponent<Turret>();
            // Center and aim share one transform, so the turret sits 5 m east of her and 1 m up,
            // turned west toward her.
            turret.centerPoint = new GameObject("Center").transform; turret.aimPoint = turret.centerPoint;
            turret.centerPoint.position = AshleyCompanion.Position + new Vector3(5, 1, 0);
            turret.aimPoint.rotation = Quaternion.LookRotation(Vector3.left);
            host.Frame();
            Assert.Equal("Ashley turret aim (NPC, not a player)", turret.targetTransform?.name);
            turret.turretMode = TurretMode.Firing;
            // A single frame in Firing mode gives the first shot. It lowers her health and leaves
            // the player at 100.
            host.Frame();                                    // the first shot
            Assert.True(AshleyCompanion.State.Health < 400);
            Assert.Equal(100, host.Player.health);
            int health = AshleyCompanion.State.Health;
            // At 2.5 m east the player stands between her and the turret, so the next shot hits
            // the player and not her.
            host.Player.transform.position = AshleyCompanion.Position + new Vector3(2.5f, 0, 0);   // into the beam, nearer the turret
            J24Facility.Run(host, 15);                       // the next shot, 0.21 s later
            Assert.True(host.Player.health < 100);
            Assert.Equal(health, AshleyCompanion.State.Health);
            // In Berserk mode the turret must stop targeting her aim transform.
            turret.turretMode = TurretMode.Berserk;
            J24Facility.Run(host, 20);
            Assert.NotEqual("Ashley turret aim (NPC, not a player)", turret.targetTransform?.name);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void ShotgunBlastsHurtHerOnlyInsideTheConeAfterTheRescue()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            // This landing is not followed by [B], so she is not yet rescued.
            J24Facility.Land(host, insidePower: 100);
            var gun = new GameObject("Shotgun").AddComponent<ShotgunItem>();
            var muzzle = AshleyCompanion.Position + new Vector3(0, 1, -6);
            // Before the rescue, both the blast and the mine leave her at 400 and cowering.
            gun.ShootGun(muzzle, Vector3.forward);
            Landmine.SpawnExplosion(AshleyCompanion.Position, true, 5.7f, 6f, 50);
            Assert.Equal(400, AshleyCompanion.State.Health);
            Assert.Equal(AshleyMode.Cowering, AshleyCompanion.State.Mode);
            J24Facility.Stand(host, J24Facility.Node + new Vector3(0, 0, -4.5f), J24Facility.Node + Vector3.up * 1.5f);
            host.Frame("B");
            host.Frames(3);
            muzzle = AshleyCompanion.Position + new Vector3(0, 1, -6);
            // The muzzle is 6 m south of her and 1 m up. A shot to the right misses her, while a
            // shot forward takes 100 and sets her to Hurt.
            gun.ShootGun(muzzle, Vector3.right);
            Assert.Equal(400, AshleyCompanion.State.Health);
            gun.ShootGun(muzzle, Vector3.forward);
            Assert.Equal(300, AshleyCompanion.State.Health);
            Assert.Equal(AshleyMode.Hurt, AshleyCompanion.State.Mode);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void WatchedCoilHeadFreezesAndHerFlashlightNeverDrains()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            var manager = Rescue(host);
            var light = new GameObject("Flashlight");
            light.transform.position = AshleyCompanion.Position + new Vector3(1.5f, .3f, 0);
            light.AddComponent<BoxCollider>().size = new Vector3(.3f, .3f, .6f);
            light.AddComponent<NetworkObject>().Spawn();
            var flashlight = light.AddComponent<FlashlightItem>();
            flashlight.itemProperties = ScriptableObject.CreateInstance<Item>();
            // The flashlight needs a battery, and its battery is inserted fully charged.
            flashlight.itemProperties.requiresBattery = true; flashlight.itemProperties.batteryUsage = 100;
            flashlight.insertedBattery = new Battery(false, 1);
            J24Facility.Stand(host, host.Player.transform.position, light.transform.position);
            host.Frame("B");
            J24Facility.Run(host, 120);
            // She must be holding it switched on, with the charge still at 1 after 120 frames.
            Assert.Equal(light.GetComponent<NetworkObject>().NetworkObjectId, AshleyCompanion.State.Item);
            Assert.True(flashlight.isBeingUsed);
            Assert.Equal(1f, flashlight.insertedBattery.charge);

            var her = AshleyCompanion.Position;
            // The coil-head is placed 8 m from her along the line toward the player, facing her.
            var coil = J24Facility.Enemy<SpringManAI>(manager, her + (host.Player.transform.position - her).normalized * 8, her - host.Player.transform.position);
            // It is levelled to her height.
            coil.transform.position = new Vector3(coil.transform.position.x, her.y, coil.transform.position.z);
            J24Facility.Run(host, 30);
            // While she watches it, its agent is stopped.
            Assert.True(AshleyCompanion.Watches(coil));
            Assert.True(coil.agent.isStopped);
            // At her side, out of her sight and of the player's, it keeps coming.
            coil.transform.position = her + Vector3.left * 8;
            J24Facility.Run(host, 30);
            Assert.False(coil.agent.isStopped);
        }
        finally { host.Quit(); }
    }
}
