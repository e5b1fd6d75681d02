/*
 * Tests the checkpoint save, the network session with a second in-process peer, and what happens
 * when a peer leaves. Wire and Read frame packets as a length followed by UTF-8 JSON, mirroring
 * each other. Join builds client 1 with its own NetworkManager, lists it in the round and
 * registers both messaging managers in CustomMessagingManager.Peers so that named messages pass
 * between them. Join must run before the peer sends anything, and Leave clears Peers in each
 * finally block so that no peer carries over into the next test. The save tests start a second
 * host on the first one's root so that it reads the file the first wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using RE4Company.Example;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J30–J32: checkpoint saves, the network session with a second peer, and a peer leaving.</summary>
public class J30SessionTests
{
    /// <summary>
    /// Requests go from a peer to the server on the first channel, and replies come back on the
    /// second.
    /// </summary>
    const string RequestChannel = "re4company.overhaul.request.v2", ReplyChannel = "re4company.overhaul.reply.v2";

    /// <summary>A packet as Session puts it on the wire: its length, then its UTF-8 JSON.</summary>
    internal static FastBufferWriter Wire(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        // The eight bytes of extra capacity leave room for the four-byte int length: the two-byte
        // "{}" makes a six-byte packet in a ten-byte buffer.
        var writer = new FastBufferWriter(bytes.Length + 8, Allocator.Temp, -1);
        writer.WriteValueSafe(bytes.Length); writer.WriteBytesSafe(bytes);
        return writer;
    }

    internal static Packet Read(FastBufferReader reader)
    {
        // The int length is read first and then exactly that many bytes, in the order Wire writes
        // them.
        reader.ReadValueSafe(out int length);
        var bytes = new byte[length]; reader.ReadBytes(ref bytes, length);
        return UiDataJson.Read<Packet>(Encoding.UTF8.GetString(bytes), "test");
    }

    /// <summary>A second player, client 1, reachable through its own in-process messaging manager.</summary>
    static (PlayerControllerB player, CustomMessagingManager peer, List<Packet> received) Join(GameHost host)
    {
        var player = new GameObject("Peer").AddComponent<PlayerControllerB>();
        // Client 1 must be player-controlled and have a body and health so that the session treats
        // it as a live player.
        player.isPlayerControlled = true; player.actualClientId = 1; player.playerClientId = 1; player.playerUsername = "Peer";
        player.thisPlayerBody = player.transform; player.health = 100;
        // The round's player array and client map list host and peer as slots 0 and 1, and both
        // ids are reported as connected.
        host.Round.allPlayerScripts = new[] { host.Player, player };
        host.Round.ClientPlayerList = new Dictionary<ulong, int> { [0] = 0, [1] = 1 };
        host.Network.ConnectedClientsIds = new List<ulong> { 0, 1 };
        // The peer gets its own NetworkManager with LocalClientId 1 so that its sends come from
        // client 1.
        var peerNetwork = new GameObject("PeerNetwork").AddComponent<NetworkManager>();
        peerNetwork.LocalClientId = 1;
        var peer = peerNetwork.CustomMessagingManager;
        var received = new List<Packet>();
        // Every reply that reaches the peer is decoded with Read and kept in received, in arrival
        // order.
        peer.RegisterNamedMessageHandler(ReplyChannel, (sender, reader) => received.Add(Read(reader)));
        CustomMessagingManager.Peers[0] = host.Network.CustomMessagingManager; CustomMessagingManager.Peers[1] = peer;
        return (player, peer, received);
    }

    static void Leave() => CustomMessagingManager.Peers.Clear();

    [Fact]
    public void J30_CheckpointIsWrittenRestoredAndReset()
    {
        var host = GameHost.Start("LCSaveFile1");
        try
        {
            Session.Instance.Players[0].Pesetas = 4321;
            GameNetworkManager.Instance.SaveGame();
            Assert.Contains(host.Log, l => l.Contains("Merc checkpoint written"));
            // ES3 stores the checkpoint under MercSaves.Key in the named save file, and the stored
            // text must contain the pesetas value.
            Assert.Contains("4321", ES3.Load<string>(MercSaves.Key, "LCSaveFile1"));
        }
        finally { host.Quit(); }
        // Passing the first host's root makes the new start read the same save folder.
        var again = GameHost.Start("LCSaveFile1", host.Root);
        try
        {
            Assert.Contains(again.Log, l => l.Contains("Merc checkpoint loaded"));
            Assert.Equal(4321, Session.Instance.Players[0].Pesetas);
            // A reset deletes the key and clears the pesetas to 0, so the key is absent before the
            // challenge-file save below.
            GameNetworkManager.Instance.ResetSavedGameValues();
            Assert.False(ES3.KeyExists(MercSaves.Key, "LCSaveFile1"));
            Assert.Equal(0, Session.Instance.Players[0].Pesetas);
            // A challenge file is never written.
            again.Round.isChallengeFile = true;
            GameNetworkManager.Instance.SaveGame();
            Assert.False(ES3.KeyExists(MercSaves.Key, "LCSaveFile1"));
        }
        finally { again.Quit(); }
    }

    /// <summary>A start on the save whose game knows one item, a scrap airhorn, spawned from its prefab.</summary>
    static GameHost StartWithAirhorn(string? root = null)
    {
        var host = new GameHost(root);
        host.LoadPlugin(); host.BuildScene("LCSaveFile1");
        // The template sits under an inactive parent so that it never acts as a live item itself.
        var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false);
        var body = new GameObject("Airhorn") { tag = "PhysicsProp", layer = 6 };
        body.transform.SetParent(prefabs.transform, false);
        body.AddComponent<NetworkObject>(); body.AddComponent<BoxCollider>().size = Vector3.one * .3f;
        var horn = body.AddComponent<GrabbableObject>().itemProperties = ScriptableObject.CreateInstance<Item>();
        horn.name = horn.itemName = "Airhorn"; horn.isScrap = true; horn.spawnPrefab = body;
        // Registering the item in allItemsList lets the save refer to it and spawn it again from
        // its prefab.
        host.Round.allItemsList.itemsList.Add(horn);
        host.Frames(3);
        return host;
    }

    [Fact]
    public void J30_GameItemCarriedInTheCaseIsBackInTheCaseAfterASaveAndANewStart()
    {
        var host = StartWithAirhorn();
        try
        {
            var horn = UnityEngine.Object.Instantiate(host.Round.allItemsList.itemsList[0].spawnPrefab, new Vector3(0, 1.4f, 1f), Quaternion.identity).GetComponent<GrabbableObject>();
            // The horn has a scrap value of 52 and is marked as in the ship room before it is
            // spawned, and the 40 frames holding E put it in the case.
            horn.scrapValue = 52; horn.isInShipRoom = true; horn.NetworkObject.Spawn();
            J16NativeCarryTests.Run(host, 40, "E");
            Assert.Contains(Controller.Instance.State.Items, i => i.IsNative && i.NativeId == horn.NetworkObjectId);
            GameNetworkManager.Instance.SaveGame();
        }
        finally { host.Quit(); }
        var again = StartWithAirhorn(host.Root);
        try
        {
            again.Frames(60);
            // After the new start exactly one grabbable is spawned, and it must be the horn
            // rebuilt from the save.
            var horn = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Single(g => g.IsSpawned);
            Assert.Equal(52, horn.scrapValue);
            Assert.Contains(horn, again.Player.ItemSlots);
            // The case entry now points at the new object's NetworkObjectId, not the one from the
            // first run.
            Assert.Contains(Controller.Instance.State.Items, i => i.IsNative && i.NativeId == horn.NetworkObjectId);
        }
        finally { again.Quit(); }
    }

    [Fact]
    public void J31_SecondPeerIsAnsweredOverTheWire()
    {
        var host = GameHost.Start();
        try
        {
            var (_, peer, received) = Join(host);
            // The hello carries Index 7, and the final helloack must echo it back.
            peer.SendNamedMessage(RequestChannel, 0, Wire(UiDataJson.Write(new Packet { Op = "hello", Index = 7 })));
            var ops = received.Select(p => p.Op).ToList();
            Assert.Equal("helloack", ops.Last());
            Assert.Equal(7, received.Last().Index);
            // The settings must arrive before the state, and the state before the world.
            Assert.True(ops.IndexOf("settings") < ops.IndexOf("state") && ops.IndexOf("state") < ops.IndexOf("world"));
            Assert.Contains("addoncompat", ops);

            // More than 80 messages in a second: the excess is dropped before it is parsed.
            host.Log.Clear(); Time.Step(1f);
            // After the one-second step, each of the first 80 malformed packets is parsed and logs
            // one rejection, and the last 20 leave no log line, so the count is 80, not 100.
            for (int i = 0; i < 100; i++) peer.SendNamedMessage(RequestChannel, 0, Wire("{"));
            Assert.Equal(80, host.Log.Count(l => l.Contains("Rejected malformed RE4 request")));

            // An oversized state goes out in parts, which a client joins again.
            received.Clear();
            // Three thousand padded entries make the state large enough to need splitting into
            // several parts.
            Session.Instance.Players[1].SeenPickups.AddRange(Enumerable.Range(0, 3000).Select(i => "pickup-" + i + new string('x', 20)));
            Session.Instance.Reply(1);
            Assert.True(received.Count > 1 && received.All(p => p.Op == "replypart"));
            // Clearing IsHost makes the host's controller handle the parts as a client would when
            // they are fed back through its own manager.
            host.Network.IsHost = false;
            foreach (var part in received) host.Network.CustomMessagingManager.SendNamedMessage(ReplyChannel, 0, Wire(UiDataJson.Write(part)));
            // All 3000 entries must come through after the parts are joined.
            Assert.Equal(3000, Controller.Instance.State.SeenPickups.Count(s => s.StartsWith("pickup-")));

            // A reply that does not come from the server is ignored.
            peer.SendNamedMessage(ReplyChannel, 0, Wire(UiDataJson.Write(new Packet { Op = "state", State = new Loadout { Pesetas = 999 } })));
            // The fake state is sent from client 1 rather than the server, so the pesetas must not
            // become 999.
            Assert.NotEqual(999, Controller.Instance.State.Pesetas);
        }
        finally { Leave(); host.Quit(); }
    }

    [Fact]
    public void J31_RequestWithoutASessionAsksForALobby()
    {
        var host = GameHost.Start();
        try
        {
            // With the network not listening there is no session, so the request must give the
            // lobby notice and leave no players.
            host.Network.IsListening = false;
            host.Frames(2);
            Session.Request("autosort");
            Assert.Equal("Host a lobby with RE4 Gameplay installed to start.", Controller.Instance.Notice);
            Assert.Empty(Session.Instance.Players);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void J32_LeavingPeerIsDroppedButKeepsItsCheckpointForTheSaveAndItsReturn()
    {
        var host = GameHost.Start("LCSaveFile1");
        try
        {
            var (player, peer, _) = Join(host);
            peer.SendNamedMessage(RequestChannel, 0, Wire(UiDataJson.Write(new Packet { Op = "hello", Index = 1 })));
            Assert.True(Session.Instance.Players.ContainsKey(1));
            Session.Instance.Players[1].Medallions.Count = 5;
            Session.Instance.Players[1].Pesetas = 777;
            // The server drops the peer: its slot is freed and the plug-in forgets it.
            NetworkManager.Singleton.DisconnectClient(1);
            // The disconnect must free client 1's round slot and stop treating that player as
            // player-controlled.
            Assert.False(player.isPlayerControlled || host.Round.ClientPlayerList.ContainsKey(1));
            Assert.False(Session.Instance.Players.ContainsKey(1));
            GameNetworkManager.Instance.SaveGame();
            // The departed peer's checkpoint, including its medallion count of 5, is still written
            // into the save.
            Assert.Contains("\"Count\":5", ES3.Load<string>(MercSaves.Key, "LCSaveFile1"));
            // Joining again, the peer gets its checkpoint back.
            host.Frames(2);
            (_, peer, _) = Join(host);
            // Joining again and saying hello restores the 777 pesetas stored before the peer left.
            peer.SendNamedMessage(RequestChannel, 0, Wire(UiDataJson.Write(new Packet { Op = "hello", Index = 1 })));
            Assert.Equal(777, Session.Instance.Players[1].Pesetas);
            // A player still listed in the round is not retired.
            host.Round.ClientPlayerList[0] = 0;
            // Client 0 is still mapped in ClientPlayerList, so Retire must keep its session entry.
            PeerLifecycle.Retire(host.Round, 0, host.Player);
            Assert.True(Session.Instance.Players.ContainsKey(0));
        }
        finally { Leave(); host.Quit(); }
    }
}
