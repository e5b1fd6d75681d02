/*
 * J05Level sets up a landed round with a floor and one crawler straight ahead, and the firearm
 * tests drive aim (MouseRight), fire (MouseLeft) and reload (R) frame by frame, reading the
 * controller's state, notice and log. Thirty frames span half a second here, as the automatic-fire
 * check (0.1 s interval over 0.5 s held) shows, so a frame is about 1/60 s.
 */
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>What J5-J7 need from the game: the round landed on a moon, the player inside the facility
/// on a floor, and a spawned enemy straight ahead of the camera.</summary>
static class J05Level
{
    public static EnemyAI Land(GameHost host, float distance = 5, int hp = 20)
    {
        // The round counts as landed, with doors open and the player inside the facility rather
        // than the ship.
        host.Round.inShipPhase = false; host.Round.shipHasLanded = true; host.Round.hangarDoorsClosed = false;
        host.Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        host.Round.currentLevel.PlanetName = "41 Experimentation"; host.Round.currentLevel.sceneName = "Level1Experimentation";
        host.Player.isInHangarShipRoom = false; host.Player.isInsideFactory = true;
        // A fresh round manager each time; Quit sets the static back to null.
        RoundManager.Instance = new GameObject("RoundManager").AddComponent<RoundManager>();
        // A 60 by 60 box, one unit thick and centred at y -0.5, puts its top surface at y 0.
        var floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.size = new Vector3(60, 1, 60); floor.transform.position = new Vector3(0, -.5f, 0);
        // The enemy body stands on the z axis at the given distance.
        var body = new GameObject("Crawler") { layer = 19 };
        body.transform.position = new Vector3(0, 0, distance);
        body.transform.rotation = Quaternion.Euler(0, 180, 0);
        // The box, 3 high and centred at 1.5, spans y 0 to 3, so a level shot from the player
        // meets it.
        var box = body.AddComponent<BoxCollider>(); box.size = new Vector3(2, 3, 1); box.center = new Vector3(0, 1.5f, 0);
        // The body is network-spawned before the AI component is added.
        body.AddComponent<NetworkObject>().Spawn();
        var enemy = body.AddComponent<CrawlerAI>();
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        // The HP argument sets how much damage the enemy takes before it dies.
        enemy.enemyHP = hp; enemy.postStunInvincibilityTimer = -1;
        // Listed among spawned enemies so the round holds it alongside the others.
        RoundManager.Instance.SpawnedEnemies.Add(enemy);
        return enemy;
    }

    /// <summary>Holds the given keys for a number of frames.</summary>
    public static void Hold(GameHost host, int frames, params string[] keys) { for (int i = 0; i < frames; i++) host.Frame(keys); }

    /// <summary>The host's own loadout (authoritative); the client's copy follows on the next reply.</summary>
    public static Loadout Host => Session.Instance.Players[0];

    /// <summary>
    /// Quit alone leaves the static RoundManager.Instance set, so it is cleared here.
    /// </summary>
    public static void Quit(GameHost host) { host.Quit(); RoundManager.Instance = null!; }
}

/// <summary>J5: aim, fire, reload firearms.</summary>
public class J05FirearmTests
{
    [Fact]
    public void AimedShotsHitTheEnemyAndReloadRefillsTheMagazine()
    {
        // The plug-in is loaded and the scene built by hand, before Land changes the round.
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            var enemy = J05Level.Land(host);
            // Three frames let the plug-in attach before any input.
            host.Frames(3);
            // Aiming alone on the first frame keeps the fire request from being dropped for coming
            // too soon.
            host.Frame("MouseRight");
            host.Frame("MouseRight", "MouseLeft");
            J05Level.Hold(host, 30, "MouseRight");          // handgun interval 0.47 s
            host.Frame("MouseRight", "MouseLeft");
            J05Level.Hold(host, 30, "MouseRight");          // a reload waits out the shot interval
            var c = Controller.Instance!;
            // Two shots take the handgun from 10 to 8; the log after the first shows 9.
            Assert.Equal(8, c.State.Loaded[0]);
            Assert.Contains(host.Log, l => l.Contains("Shot accepted: Handgun, sound wep02_011, magazine 9."));
            Assert.Equal(19, enemy.enemyHP);                 // 0.5 + 0.5 through the fractional ledger
            Assert.True(c.HitUntil > 0);                     // crosshair hit flash
            // R is accepted because aim is held on the same frame.
            host.Frame("MouseRight", "R");
            Assert.Equal("Reloading", c.Notice);
            Assert.True(c.Aiming && c.ReloadUntil > Time.time);
            // At about 1/60 s per frame, 110 frames are 1.83 s, longer than the 1.73 s reload.
            host.Frames(110);                                // reload 1.73 s keeps the aim without RMB
            // The magazine is back at its capacity of 10.
            Assert.Equal(10, c.State.Loaded[0]);
            // The two rounds moved into the magazine leave 28 in reserve.
            Assert.Equal(28, c.State.Count("Handgun ammo"));
        }
        finally { J05Level.Quit(host); }
    }

    [Fact]
    public void EmptyMagazineAndNeedlessReloadAnswerWithTheirMessages()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            J05Level.Land(host);
            host.Frames(3);
            var c = Controller.Instance!;
            host.Frame("R");                                 // reload needs the aim: ignored
            Assert.DoesNotContain("reload", c.Notice);
            host.Frame("MouseRight", "R");                   // full magazine
            Assert.Equal("No reload needed or no reserve ammo", c.Notice);
            Assert.Equal(0, c.ReloadUntil);
            // The host's authoritative loadout is emptied; the client state shows 0 once the next
            // reply arrives.
            J05Level.Host.Loaded[0] = 0;
            host.Frame("MouseRight");                        // requests closer than 0.025 s are dropped
            // The fire press fails on the empty magazine and shows its notice instead.
            host.Frame("MouseRight", "MouseLeft");
            Assert.Equal("Empty — press R to reload", c.Notice);
            Assert.Equal(0, c.State.Loaded[0]);
            Assert.DoesNotContain(host.Log, l => l.Contains("Shot accepted"));
        }
        finally { J05Level.Quit(host); }
    }

    [Fact]
    public void WallsStopShotsAndAutomaticWeaponsFireWhileHeld()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            var enemy = J05Level.Land(host, 8);
            // A 4 by 4 wall, 0.2 thick, at z 4 lies between the camera and the enemy at z 8.
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.size = new Vector3(4, 4, .2f); wall.transform.position = new Vector3(0, 1.5f, 4);
            host.Frames(3);
            var c = Controller.Instance!;
            // Add returns whether the item was taken, so TMP must fit the loadout.
            Assert.True(J05Level.Host.Add("TMP", 1));
            // Slot 3 holds the TMP with a full magazine of 30.
            J05Level.Host.Loaded[3] = 30;
            Session.Request("equip", 3);
            J05Level.Hold(host, 30, "MouseRight", "MouseLeft");
            Assert.Equal(3, c.State.Weapon);
            Assert.InRange(c.State.Loaded[3], 20, 27);       // interval 0.1 s over 0.5 s held
            // The enemy keeps all 20 HP.
            Assert.Equal(20, enemy.enemyHP);                 // nothing went through the wall
            // No hit flash, since no shot reached the enemy.
            Assert.Equal(0, c.HitUntil);
        }
        finally { J05Level.Quit(host); }
    }
}
