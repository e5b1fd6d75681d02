/*
 * Checks the public add-on API against a running plug-in, with the sample add-on as its user.
 * Start resets the API and the sample's recorded events, registers the sample and only then starts
 * the host, because modules must be registered before a session is joined. The tests then read and
 * change host-side player state through GameApi, send commands and wait for their replies, and
 * check which lifecycle events the sample saw. Each test resets the API again in finally so
 * registrations do not leak into later tests.
 */
using System;
using System.Linq;
using RE4Company.Example;
using ResidentEvil.API;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J39–J41: an add-on's content, queries, changes, commands and events, with the plug-in started.</summary>
public class J39AddonTests
{
    static GameHost Start()
    {
        GameApi.ResetForTests(); SampleAddon.Events.Clear();
        SampleAddon.Register();
        return GameHost.Start();
    }

    [Fact]
    public void J39_RegisteredContentJoinsTheGameAndThePeerIsTold()
    {
        var host = Start();
        try
        {
            // Sample content appears in the game's own tables: its weapon carries an Addon
            // reference, and its suit is listed as an unlockable under the add-on prefix.
            Assert.Contains(WeaponSpec.All, w => w.Name == "sample:pistol" && w.Addon != null);
            Assert.Contains(host.Round.unlockablesList.unlockables, u => u.unlockableName == "RE add-on: sample:rookie");
            Assert.True(GameApi.IsContentCompatible);
            // Once the session is running, a late registration throws instead of changing the
            // content set.
            var error = Assert.Throws<InvalidOperationException>(() => GameApi.RegisterModule("late", "Late", "1"));
            Assert.Equal("Register modules before joining a session", error.Message);
        }
        finally { host.Quit(); GameApi.ResetForTests(); }
    }

    [Fact]
    public void J40_AddonReadsAndChangesThePlayerOnTheHost()
    {
        var host = Start();
        try
        {
            var module = GameApi.Modules.Single();
            var player = GameApi.GetPlayer(0)!;
            Assert.True(player.IsResidentEvilMode);
            Assert.Contains(player.Items, i => i.Id == "re4:handgun");
            Assert.True(GameApi.GiveItem(0, "sample:bandage", 3).Success);
            // The given items reach the controller's loadout only after two frames.
            host.Frames(2);
            Assert.Equal(3, Controller.Instance.State.Count("sample:bandage"));
            // Consuming 2 of the 3 bandages leaves 1, so a second request for 2 fails with a
            // message.
            Assert.True(GameApi.ConsumeItem(0, "sample:bandage", 2).Success);
            Assert.Equal(1, Session.Instance.Players[0].Count("sample:bandage"));
            Assert.Equal("Not enough items", GameApi.ConsumeItem(0, "sample:bandage", 2).Message);
            Assert.True(GameApi.SetPlayerData(module, 0, "level=2").Success);
            Assert.Equal("level=2", GameApi.GetPlayerData(module, 0));
            // Player data is capped at 2048 characters, so 2049 is refused.
            Assert.Equal("Module player data maximum is 2048 characters", GameApi.SetPlayerData(module, 0, new string('x', 2049)).Message);
            // A floor collider is built under the spawn point before the pickup is placed just
            // above it.
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(20, 1, 20); floor.transform.position = new Vector3(0, -0.5f, 5);
            Assert.True(GameApi.SpawnPickup("sample:bandage", 1, new Position(0, 0.5f, 5)).Success);
            Assert.Contains(Director.Instance.World.Loot, l => l.Kind == "sample:bandage");
            // Shrinking the case to 1 × 1 leaves no room for the pistol.
            Session.Instance.Players[0].CaseWidth = 1; Session.Instance.Players[0].CaseHeight = 1;
            Assert.Equal("Attache case is full", GameApi.GiveItem(0, "sample:pistol").Message);
            // With IsHost cleared, the same GiveItem is refused for lack of host authority.
            host.Network.IsHost = false;
            Assert.Equal("Host authority required", GameApi.GiveItem(0, "sample:bandage").Message);
        }
        finally { host.Quit(); GameApi.ResetForTests(); }
    }

    [Fact]
    public void J41_CommandRunsOnTheHostAndTheReplyReachesTheSender()
    {
        var host = Start();
        try
        {
            var module = GameApi.Modules.Single();
            CommandReply? reply = null;
            GameApi.SubscribeCommandReplies(module, r => reply = r);
            // SendCommand returns a correlation id, and the reply must carry the same id back to
            // the subscriber.
            string correlation = GameApi.SendCommand(module, "greet", "stranger");
            host.Frames(2);
            Assert.NotNull(reply);
            Assert.Equal(correlation, reply!.Correlation);
            Assert.True(reply.Result.Success);
            Assert.Equal("Hello re4:leon, stranger", reply.Result.Message);
            // An unknown command still produces a reply, delivered to the same subscriber and
            // overwriting the first.
            GameApi.SendCommand(module, "missing");
            host.Frames(15);                                  // the mode scan runs four times a second
            Assert.Equal("Unknown add-on command", reply.Result.Message);
            Assert.Contains(ApiEventKind.ConnectionStarted, SampleAddon.Events);
            Assert.Contains(ApiEventKind.Update, SampleAddon.Events);
            Assert.Contains(ApiEventKind.ModeChanged, SampleAddon.Events);
            Assert.Contains(ApiEventKind.PlayerUpdated, SampleAddon.Events);
        }
        finally { host.Quit(); GameApi.ResetForTests(); }
    }
}
