using GameNetcodeStuff;
using HarmonyLib;
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J10: kicking out of a masked grab; a clinging snare flea or tulip snake sits on the RE4 body and is kicked off.</summary>
public class J10BreakFreeTests
{
    /// <summary>A round on a moon: the player is inside the facility, standing on its floor.</summary>
    static GameHost Start()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        host.Round.inShipPhase = false; host.Player.isInHangarShipRoom = false; host.Player.isInsideFactory = true;
        var floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.size = new Vector3(40, 1, 40); floor.center = new Vector3(0, -.5f, 0);
        RoundManager.Instance = new GameObject("RoundManager").AddComponent<RoundManager>();
        host.Frames(3);
        return host;
    }

    static void Stop(GameHost host) { host.Quit(); RoundManager.Instance = null!; }

    static T Enemy<T>(Vector3 at) where T : EnemyAI
    {
        var body = new GameObject(typeof(T).Name);
        body.transform.position = at;
        body.AddComponent<NetworkObject>().Spawn();
        var enemy = body.AddComponent<T>();
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>(); enemy.enemyHP = 10;
        RoundManager.Instance.SpawnedEnemies.Add(enemy);
        return enemy;
    }

    /// <summary>The masked enemy's kill animation takes hold of the player (the game's own grab).</summary>
    static MaskedPlayerEnemy Grab(GameHost host)
    {
        var masked = Enemy<MaskedPlayerEnemy>(new Vector3(0, 0, 1));
        AccessTools.Field(typeof(MaskedPlayerEnemy), "inKillAnimation").SetValue(masked, true);
        masked.inSpecialAnimationWithPlayer = host.Player; host.Player.inAnimationWithEnemy = true;
        host.Frames(2);
        return masked;
    }

    static void Kick(GameHost host, int gap) { host.Frame("Q"); host.Frames(gap); }

    [Fact]
    public void FourKicksBreakAMaskedGrab()
    {
        var host = Start();
        try
        {
            var masked = Grab(host);
            Assert.Equal("enemy animation", Controller.Instance.BlockReason);
            Assert.Equal("[Q] Break Free", StatusHud.ResolvePrompt(host.Player, Controller.Instance));
            for (int i = 0; i < 4; i++) Kick(host, 6);
            Assert.Null(masked.inSpecialAnimationWithPlayer);          // the native grab let go
            Assert.True(masked.stunNormalizedTimer > .8f);         // stunned 1 s at the release, 6 frames ago
            Assert.True(MercRestraints.Escaping(0));
            Assert.Equal("kick", MercRestraints.Pose(0, new ActorPose()).Action);
            Assert.Equal("", StatusHud.ResolvePrompt(host.Player, Controller.Instance));
            host.Frames(60);                                          // the 0.85 s kick plays out: the controls come back
            Assert.Equal("", Controller.Instance.BlockReason);
            var from = host.Player.transform.position;
            for (int i = 0; i < 10; i++) host.Frame("W");
            Assert.True(Vector3.Distance(from, host.Player.transform.position) > .1f);
        }
        finally { Stop(host); }
    }

    [Fact]
    public void MashingFasterThanTheThrottleCountsOnce()
    {
        var host = Start();
        try
        {
            var masked = Grab(host);
            for (int i = 0; i < 4; i++) Kick(host, 1);                 // presses 1/30 s apart: only the 1st and 4th count
            Assert.Same(host.Player, masked.inSpecialAnimationWithPlayer);
            Assert.False(MercRestraints.Escaping(0));
            host.Frames(6);
            Kick(host, 6);                                            // the third counted press
            Assert.Same(host.Player, masked.inSpecialAnimationWithPlayer);
            Kick(host, 6);
            Assert.Null(masked.inSpecialAnimationWithPlayer);
        }
        finally { Stop(host); }
    }

    [Fact]
    public void KickedSnareFleaDropsBackOntoNavigation()
    {
        var host = Start();
        try
        {
            var flea = Enemy<CentipedeAI>(new Vector3(0, 2, 0));
            flea.agent = flea.gameObject.AddComponent<NavMeshAgent>(); flea.agent.enabled = false;   // off while clinging
            flea.clingingToPlayer = host.Player; flea.inSpecialAnimation = true;
            host.Frame();
            Assert.Equal(Controller.CombatOrigin(host.Player), flea.transform.position);  // on Leon's head
            Assert.Equal("[Q] Kick", StatusHud.ResolvePrompt(host.Player, Controller.Instance));
            Kick(host, 30);                                           // the kick lands 0.3 s later
            Assert.Null(flea.clingingToPlayer);
            Assert.True(flea.agent.enabled);
            Assert.False(flea.inSpecialAnimation);
            Assert.Equal(0, flea.transform.position.y, 2);            // grounded at the player's feet
            Assert.Contains(host.Log, l => l.Contains("Centipede returned to nearby navigation after Leon detach."));
        }
        finally { Stop(host); }
    }

    [Fact]
    public void TulipSnakeRidesTheHeadOrTheSpine()
    {
        var host = Start();
        try
        {
            host.Player.transform.position = new Vector3(15, 0, 10);     // away from where the character models are built
            host.Frames(2);
            var snake = Enemy<FlowerSnakeEnemy>(new Vector3(5, 0, 5));
            snake.clingingToPlayer = host.Player; snake.clingPosition = 4;
            host.Frame();
            Assert.Equal(Avatars.Attachment(host.Player, true).position, snake.transform.position);
            Assert.True(Vector3.Distance(host.Player.transform.position, snake.transform.position) < 2.5f);   // on the player's body
            snake.clingPosition = 1;
            host.Frame();
            Assert.Equal(Avatars.Attachment(host.Player, false).position, snake.transform.position);
            Assert.True(Vector3.Distance(host.Player.transform.position, snake.transform.position) < 2.5f);
        }
        finally { Stop(host); }
    }
}
