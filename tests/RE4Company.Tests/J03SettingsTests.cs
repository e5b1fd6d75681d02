/*
 * Runs a second machine inside the same process to test the settings exchange: Machine gives it
 * its own NetworkManager and registers both it and the host in CustomMessagingManager.Peers under
 * their client ids, so a named message sent to an id reaches that manager's handlers. The host
 * answers a hello with a settings packet and sends one again after its config changes; a client
 * keeps the host's copy in GameplaySettings.Current apart from its own config, refuses
 * out-of-range copies and drops the copy on leaving.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J3: the host's gameplay settings reach every client, which then plays by them.</summary>
public class J03SettingsTests
{
    /// <summary>
    /// These names must equal the plug-in's channels, or no handler receives the packets.
    /// </summary>
    const string RequestChannel = "re4company.overhaul.request.v2", ReplyChannel = "re4company.overhaul.reply.v2";

    /// <summary>
    /// Packets travel as UiDataJson text wrapped in a buffer by the session tests' helper.
    /// </summary>
    static FastBufferWriter Wire(Packet packet) => J30SessionTests.Wire(UiDataJson.Write(packet));

    /// <summary>Another machine in this process: its own messaging manager, reachable under its client id.</summary>
    static (CustomMessagingManager peer, List<Packet> received) Machine(ulong id, string listensOn, GameHost host)
    {
        var network = new GameObject("Machine " + id).AddComponent<NetworkManager>();
        network.LocalClientId = id;
        var received = new List<Packet>();
        // Every packet arriving on the given channel is decoded and kept for the assertions.
        network.CustomMessagingManager.RegisterNamedMessageHandler(listensOn, (_, reader) => received.Add(J30SessionTests.Read(reader)));
        CustomMessagingManager.Peers[id] = network.CustomMessagingManager;
        // The host is registered too, so the peer's sends to id 0 reach the plug-in.
        CustomMessagingManager.Peers[host.Network.LocalClientId] = host.Network.CustomMessagingManager;
        return (network.CustomMessagingManager, received);
    }

    [Fact]
    public void HostSendsItsSettingsOnHelloAndAgainWhenEdited()
    {
        var host = GameHost.Start();
        try
        {
            var client = new GameObject("Client").AddComponent<PlayerControllerB>();
            // The second player counts as a connected, controlled player with client id 1.
            client.isPlayerControlled = true; client.actualClientId = 1; client.thisPlayerBody = client.transform;
            host.Round.allPlayerScripts = new[] { host.Player, client };
            host.Network.ConnectedClientsIds = new List<ulong> { 0, 1 };
            var (peer, received) = Machine(1, ReplyChannel, host);
            // A hello from client 1 is sent to the host, id 0.
            peer.SendNamedMessage(RequestChannel, 0, Wire(new Packet { Op = "hello", Index = 1 }));
            // Single also proves that exactly one settings packet answered the hello.
            var first = received.Single(p => p.Op == "settings").Settings;
            // Defaults: HiddenTreasures 3, non-RE4 content on, weight door delay on.
            Assert.Equal((3, true, true), (first.HiddenTreasures, first.NonRE4Content, first.WeightDoorDelay));

            received.Clear();
            Plugin.WeightDoorDelay.Value = false;
            Plugin.HiddenTreasures.Value = 40;
            // The resend is not immediate; 150 frames give the host time to notice the edit.
            host.Frames(150);
            var edited = received.Single(p => p.Op == "settings").Settings;
            Assert.False(edited.WeightDoorDelay);
            // The edited 40 arrives as 12, so the value is brought into range before it is sent.
            Assert.Equal(12, edited.HiddenTreasures);
        }
        finally { CustomMessagingManager.Peers.Clear(); host.Quit(); }
    }

    [Fact]
    public void ClientPlaysByValidHostSettingsOnly()
    {
        var host = new GameHost();
        try
        {
            // The local player is client 1 here, so the plug-in runs its client side.
            host.LoadPlugin(); host.BuildScene(client: 1);
            // Stands in for the host, listening on the request channel.
            var (server, requests) = Machine(0, RequestChannel, host);
            host.Frames(3);
            // Attaching to the network makes the client send hello unprompted.
            Assert.Contains(host.Log, l => l.Contains("RE4 client network attached."));
            Assert.Contains(requests, p => p.Op == "hello");

            server.SendNamedMessage(ReplyChannel, 1, Wire(new Packet { Op = "settings",
                Settings = new GameplayHostSettings { HiddenTreasures = 9, NonRE4Content = false, WeightDoorDelay = true, WeightSprintPenalty = false } }));
            // The client's own config keeps 3; the host's values are held only in
            // GameplaySettings.Current.
            Assert.Equal(3, Plugin.HiddenTreasures.Value);
            Assert.Equal((9, false, false), (GameplaySettings.Current.HiddenTreasures, GameplaySettings.Current.NonRE4Content, GameplaySettings.Current.WeightSprintPenalty));
            // Rules read the host's flag: with non-RE4 content off, blue use is refused.
            Assert.False(ContentRules.CanUseBlue(0, GameplaySettings.Current.NonRE4Content));

            // Out-of-range values are a broken packet: the last good copy stays.
            server.SendNamedMessage(ReplyChannel, 1, Wire(new Packet { Op = "settings", Settings = new GameplayHostSettings { HiddenTreasures = 40 } }));
            // The whole packet is refused, so every field of the previous copy remains.
            Assert.Equal(9, GameplaySettings.Current.HiddenTreasures);

            // Leaving the session forgets the host's copy.
            host.Network.IsListening = false;
            host.Frame();
            // One frame after listening stops, the local value 3 is back in force.
            Assert.Equal(3, GameplaySettings.Current.HiddenTreasures);
        }
        finally { CustomMessagingManager.Peers.Clear(); host.Quit(); }
    }
}
