/*
 * Exercises character voice playback across a simulated two-client lobby. Listen wires a second
 * NetworkManager into the in-process CustomMessagingManager.Peers routing and collects every
 * reply-channel packet it receives, so each test can check both what plays locally and what is
 * broadcast. One test drives the local player's callout key and its pause; the other acts as the
 * peer's client, sending voice requests to the host, and checks the positional source the host
 * creates where the peer stands. Both tests clear Peers in finally so the routing does not carry
 * into other tests.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J38: character voices, heard on every client.</summary>
public class J38VoiceTests
{
    /// <summary>
    /// Clients send requests to the host on the first channel; the host's broadcasts come back on
    /// the second, which is the one Listen records.
    /// </summary>
    const string RequestChannel = "re4company.overhaul.request.v2", ReplyChannel = "re4company.overhaul.reply.v2";

    /// <summary>A second client in the lobby: its own messaging manager records every broadcast it receives.</summary>
    static (NetworkManager peerNetwork, List<Packet> received) Listen(GameHost host)
    {
        // Listing client 1 as connected is what makes the host include the peer when it
        // broadcasts.
        host.Network.ConnectedClientsIds = new List<ulong> { 0, 1 };
        var peerNetwork = new GameObject("PeerNetwork").AddComponent<NetworkManager>();
        peerNetwork.LocalClientId = 1;
        var received = new List<Packet>();
        peerNetwork.CustomMessagingManager.RegisterNamedMessageHandler(ReplyChannel, (_, reader) => received.Add(J30SessionTests.Read(reader)));
        // Peers maps each client id to the manager that receives its messages, so a send to 0 or 1
        // is delivered in-process.
        CustomMessagingManager.Peers[0] = host.Network.CustomMessagingManager; CustomMessagingManager.Peers[1] = peerNetwork.CustomMessagingManager;
        return (peerNetwork, received);
    }

    [Fact]
    public void J38_CalloutIsHeardEverywhereAndAlternatesAfterTheHostsPause()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            var (_, received) = Listen(host);
            // Three idle frames let the plug-in settle; no weapon audio object exists before the
            // first callout.
            host.Frames(3);
            Assert.Null(GameObject.Find("RE4 local weapon audio"));
            host.Frame("B");
            // The local player's own voice plays unpositioned, through one local source; the peer is told too.
            Assert.NotNull(GameObject.Find("RE4 local weapon audio"));
            Assert.Single(received, p => p.Op == "voice" && p.Client == 0 && p.Index == 20);
            // A second B a frame later is swallowed, so there is still exactly one voice packet.
            host.Frame(); host.Frame("B");
            Assert.Single(received, p => p.Op == "voice");
            // After 180 idle frames the pause has passed, and the next callout uses clip index 30
            // instead of 20.
            host.Frames(180);
            host.Frame("B");
            Assert.Contains(received, p => p.Op == "voice" && p.Index == 30);
        }
        finally { CustomMessagingManager.Peers.Clear(); host.Quit(); }
    }

    [Fact]
    public void J38_RemotePlayersHurtVoiceIsHeardWhereTheyStand()
    {
        var host = GameHost.Start();
        try
        {
            var peer = new GameObject("Peer").AddComponent<PlayerControllerB>();
            peer.isPlayerControlled = true; peer.actualClientId = 1; peer.playerClientId = 1; peer.health = 100;
            peer.thisPlayerBody = peer.transform; peer.transform.position = new Vector3(6, 0, 2);
            peer.currentSuitID = PlayableCharacters.All[0].SuitId;
            host.Round.allPlayerScripts = new[] { host.Player, peer };
            host.Round.ClientPlayerList = new Dictionary<ulong, int> { [0] = 0, [1] = 1 };
            var (peerNetwork, received) = Listen(host);
            void Send(Packet p) => peerNetwork.CustomMessagingManager.SendNamedMessage(RequestChannel, 0, J30SessionTests.Wire(UiDataJson.Write(p)));
            // The peer introduces itself first, and two frames let the host handle that before any
            // voice request.
            Send(new Packet { Op = "hello", Index = 1 });
            host.Frames(2);

            // Asking for a death cry while alive is ignored by the host.
            received.Clear();
            // No frame passes before the assertions, so the request is handled while it is being
            // sent; index 1 is refused because the peer's health is 100.
            Send(new Packet { Op = "voice", Index = 1 });
            Assert.DoesNotContain(received, p => p.Op == "voice");

            // The peer's client reports a hit: every client hears one of Leon's three hurt clips where the peer stands.
            Send(new Packet { Op = "voice", Index = 0 });
            var hurt = received.Single(p => p.Op == "voice");
            Assert.True(hurt.Client == 1 && hurt.Index is >= 37 and <= 39);
            var voice = Object.FindObjectsOfType<AudioSource>().Single(s => s.name.StartsWith("RE4 sound pl00_03"));
            // The clip name comes from the broadcast index: index 38, for example, gives pl00_038.
            Assert.Equal($"pl00_0{hurt.Index}", voice.clip.name);
            Assert.Equal(new Vector3(6, 0, 2), voice.transform.position);
            Assert.True(voice.isPlaying);
            // Full spatial blend, a 0.2 volume and a 35 m reach make the cry positional rather
            // than a flat local sound.
            Assert.Equal(1, voice.spatialBlend);
            Assert.Equal(.2f, voice.volume, 3);
            Assert.Equal(35, voice.maxDistance);
        }
        finally { CustomMessagingManager.Peers.Clear(); host.Quit(); }
    }
}
