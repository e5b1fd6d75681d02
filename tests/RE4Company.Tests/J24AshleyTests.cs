/*
 * J24Facility builds a minimal landed moon. It provides a RoundManager with one inside AI node, a
 * hall made of box colliders, an entrance pair and the landing flags. It also offers mouse-driven
 * aiming and enemy spawning. The tests build their own host with LoadPlugin and BuildScene, land,
 * and check that Ashley is placed cowering, that [B] aimed at her or at an item switches between
 * following, waiting and collecting, and the debug spawn's log messages.
 */
using System.Linq;
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RE4Company.Tests;

/// <summary>The game's landed moon as J24–J28 need it: a generated facility below the ship, its nodes and doors.</summary>
static class J24Facility
{
    /// <summary>
    /// The node lies on the hall floor at y -50, halfway along its 0 to 40 length.
    /// </summary>
    public static readonly Vector3 Node = new(0, -50, 20);

    /// <summary>Lands the round on a moon whose facility is a hall (x -6..6, z 0..40, floor y -50, ceiling y -46) with one
    /// inside AI node and an entrance pair.</summary>
    public static RoundManager Land(GameHost host, float insidePower = 0, int seed = 1234)
    {
        host.Frames(2);
        // Assigning Instance makes code that reads the static see this manager.
        var manager = new GameObject("RoundManager").AddComponent<RoundManager>(); RoundManager.Instance = manager;
        // The tests pass 100 when they expect the rescue to be placed. With the default 0, the
        // debug test instead logs "not selected".
        manager.currentMaxInsidePower = insidePower;
        var node = new GameObject("AINode") { tag = "AINode" }; node.transform.position = Node;
        manager.insideAINodes = new[] { node };
        // The floor's top is at -50 and the ceiling's underside at -46. The walls' inner faces lie
        // at x ±6, and every box spans z 0 to 40.
        Box("Facility floor", new Vector3(0, -50.5f, 20), new Vector3(12, 1, 40));
        Box("Facility ceiling", new Vector3(0, -45.5f, 20), new Vector3(12, 1, 40));
        Box("West wall", new Vector3(-6.5f, -48, 20), new Vector3(1, 4, 40));
        Box("East wall", new Vector3(6.5f, -48, 20), new Vector3(1, 4, 40));
        // The entrance stands on the surface at z 10, and its matching exit is inside the hall at
        // y -50, z 8.
        Door(true, new Vector3(0, 0, 10)); Door(false, new Vector3(0, -50, 8));
        host.Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        // randomMapSeed comes from the caller, which lets Rescue vary it.
        host.Round.currentLevel.PlanetName = "41 Experimentation"; host.Round.randomMapSeed = seed;
        host.Round.inShipPhase = false; host.Round.shipHasLanded = true; host.Player.isInHangarShipRoom = false;
        // Two frames let the plugin respond to the landing before the manager is returned.
        host.Frames(2);
        return manager;
    }

    public static BoxCollider Box(string name, Vector3 center, Vector3 size)
    {
        var box = new GameObject(name).AddComponent<BoxCollider>();
        // The collider's center stays zero, so the GameObject's position serves as the box's
        // centre and the size spans the box about it.
        box.transform.position = center; box.size = size;
        return box;
    }

    static void Door(bool outside, Vector3 at)
    {
        var door = new GameObject(outside ? "Main entrance" : "Main exit").AddComponent<EntranceTeleport>();
        door.isEntranceToBuilding = outside; door.entrancePoint = door.transform; door.transform.position = at;
    }

    /// <summary>The player walks into the facility and turns the mouse until the view's centre is on a point, holding the given keys.</summary>
    public static void Stand(GameHost host, Vector3 feet, Vector3 look, params string[] hold)
    {
        host.Player.isInsideFactory = true;
        host.Player.transform.position = feet;
        // Each pass turns the target into camera space. Yaw is atan2(x, z) and pitch is atan2(y,
        // horizontal distance), both in degrees. Mouse counts are degrees / 0.192, so a target
        // 9.6° to the right sends 50 counts.
        for (int i = 0; i < 40; i++)
        {
            var eye = host.Player.gameplayCamera.transform;
            var at = Quaternion.Inverse(eye.rotation) * (look - eye.position);
            float yaw = Mathf.Atan2(at.x, at.z) * Mathf.Rad2Deg, pitch = Mathf.Atan2(at.y, new Vector2(at.x, at.z).magnitude) * Mathf.Rad2Deg;
            // The loop stops once both angles fall below 0.02°. The i > 0 check makes sure the
            // held keys are sent on at least one frame, and aiming gives up after 40 frames.
            if (i > 0 && Mathf.Abs(yaw) < .02f && Mathf.Abs(pitch) < .02f) return;
            // The invariant culture keeps a '.' as the decimal point in the Look command.
            host.Frame(hold.Append(System.FormattableString.Invariant($"Look:{yaw / .192f},{pitch / .192f}")).ToArray());   // 0.192° a mouse count
        }
    }

    /// <summary>Frames with the engine's navigation step, which moves every enabled agent.</summary>
    public static void Run(GameHost host, int frames)
    {
        // Navigation advances only as frames run, so this simply runs the frames.
        host.Frames(frames);
    }

    public static T Enemy<T>(RoundManager manager, Vector3 at, Vector3 facing) where T : EnemyAI
    {
        var body = new GameObject(typeof(T).Name);
        body.transform.position = at; body.transform.rotation = Quaternion.LookRotation(facing);
        // The NetworkObject is spawned before the AI component is added.
        body.AddComponent<NetworkObject>().Spawn();
        var enemy = body.AddComponent<T>();
        // The enemy gets a fresh EnemyType, 3 HP and a finished vent animation. It is listed in
        // SpawnedEnemies so that code scanning the manager finds it.
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>(); enemy.enemyHP = 3; enemy.ventAnimationFinished = true;
        enemy.agent = body.AddComponent<NavMeshAgent>();
        manager.SpawnedEnemies.Add(enemy);
        return enemy;
    }
}

/// <summary>J24: Ashley is rescued inside the facility and follows, waits and collects on [B]; F8+F9 spawns her for testing.</summary>
public class J24AshleyTests
{
    /// <summary>
    /// This matches any log line that contains the text anywhere.
    /// </summary>
    static bool Logged(GameHost host, string text) => host.Log.Any(l => l.Contains(text));

    [Fact]
    public void RescuedAshleyFollowsAndWaitsOnVoice()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            J24Facility.Land(host, insidePower: 100);
            Assert.True(Logged(host, "Ashley rescue spawned"));
            Assert.Equal(AshleyMode.Cowering, AshleyCompanion.State.Mode);
            var eye = J24Facility.Node + Vector3.up * 1.5f;
            // The player stands 4.5 m south of the node and looks 1.5 m above it, where Ashley is
            // expected to be.
            J24Facility.Stand(host, J24Facility.Node + new Vector3(0, 0, -4.5f), eye);
            Assert.Equal("[B] Follow me", AshleyCompanion.Prompt(host.Player));
            // The revision is captured so the test can confirm that [B] increases it.
            int revision = AshleyCompanion.State.Revision;
            host.Frame("B");
            Assert.Equal(AshleyMode.Following, AshleyCompanion.State.Mode);
            Assert.True(AshleyCompanion.State.Rescued);
            // The leader is recorded as id 0.
            Assert.Equal(0ul, AshleyCompanion.State.Leader);
            Assert.True(AshleyCompanion.State.Revision > revision);
            J24Facility.Run(host, 60);
            // After the player moves 10 m south of the node, 90 frames must bring her more than 3
            // m south of it.
            host.Player.transform.position = J24Facility.Node + new Vector3(0, 0, -10);
            J24Facility.Run(host, 90);
            Assert.True(AshleyCompanion.Position.z < J24Facility.Node.z - 3, "she follows: " + AshleyCompanion.Position);
            J24Facility.Stand(host, host.Player.transform.position, AshleyCompanion.Position + Vector3.up * 1.5f);
            Assert.Equal("[B] Wait", AshleyCompanion.Prompt(host.Player));
            host.Frame("B");
            Assert.Equal(AshleyMode.Waiting, AshleyCompanion.State.Mode);
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void DebugSpawnNeedsALandedFacilityAndSpawnsOnce()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            host.Frames(2);
            host.Frame("F8", "F9");
            // Pressing F8 and F9 before landing only logs that a landed facility is needed.
            Assert.True(Logged(host, "Ashley spawn test: Land on a moon with a generated facility first."));
            J24Facility.Land(host);
            Assert.True(Logged(host, "not selected"));
            Assert.False(AshleyCompanion.Active);
            // With the player standing on the only node, placement fails: its log counts 1 blocked
            // candidate.
            host.Player.transform.position = J24Facility.Node;
            host.Frame("F8", "F9");
            Assert.True(Logged(host, "No valid interior rescue location: 1 nodes. See log."));
            Assert.True(Logged(host, "Ashley rescue placement pending: 1 nodes, 1 mapped interior entrances; rejected 0 unmapped, 1 blocked, 0 disconnected."));
            // Once the player moves away to the origin, the next F8+F9 chord spawns her cowering.
            host.Player.transform.position = Vector3.zero;
            host.Frame("F8");
            host.Frame("F8", "F9");
            Assert.True(Logged(host, "Ashley spawn test: Ashley spawned inside the facility. Locator enabled."));
            Assert.Equal(AshleyMode.Cowering, AshleyCompanion.State.Mode);
            host.Frame();
            // A second chord reports that she already exists instead of spawning another.
            host.Frame("F8", "F9");
            Assert.True(Logged(host, "Ashley already exists. Locator enabled."));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void LeaderSendsHerToCollectScrap()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            J24Facility.Land(host, insidePower: 100);
            J24Facility.Stand(host, J24Facility.Node + new Vector3(0, 0, -4.5f), J24Facility.Node + Vector3.up * 1.5f);
            host.Frame("B");
            // The scrap is a spawned, grabbable, 0.6 m box marked isScrap. It sits 3 m east of the
            // node and 0.3 m up.
            var scrap = new GameObject("Large axle");
            scrap.transform.position = J24Facility.Node + new Vector3(3, .3f, 0);
            scrap.AddComponent<BoxCollider>().size = new Vector3(.6f, .6f, .6f);
            scrap.AddComponent<NetworkObject>().Spawn();
            var item = scrap.AddComponent<GrabbableObject>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>(); item.itemProperties.isScrap = true;
            J24Facility.Run(host, 30);
            // Aiming at the scrap and pressing [B] sends her to collect it.
            J24Facility.Stand(host, host.Player.transform.position, scrap.transform.position);
            host.Frame("B");
            Assert.Equal(AshleyMode.Collecting, AshleyCompanion.State.Mode);
            // After 180 frames she must hold the scrap, marked as held by an enemy, and be
            // following again.
            J24Facility.Run(host, 180);
            Assert.Equal(scrap.GetComponent<NetworkObject>().NetworkObjectId, AshleyCompanion.State.Item);
            Assert.True(item.isHeldByEnemy);
            Assert.Equal(AshleyMode.Following, AshleyCompanion.State.Mode);
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
        }
        finally { host.Quit(); }
    }
}
