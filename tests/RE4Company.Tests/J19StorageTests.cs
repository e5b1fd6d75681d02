/*
 * Tests the Typewriter shared storage by driving a GameHost frame by frame. The first test builds
 * a ship terminal so that its purchase keyword is registered and spawns the bought unlockable's
 * prefab. It then presses E to open storage and sends storageput and storageget requests through
 * Session, checking both SharedStorage.Data and the player's case after each one. The second test
 * writes save keys under an older furniture name before the scene is built and expects them under
 * the Typewriter's name afterwards. The third test checks the refusal notices and that walking
 * away closes the case.
 */
using System.Linq;
using System.Reflection;
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static RE4Company.Tests.J16NativeCarryTests;

namespace RE4Company.Tests;

/// <summary>J19: the Typewriter, bought at the terminal and placed in the ship, holds case items for every player.</summary>
public class J19StorageTests
{
    /// <summary>
    /// Only the word is set, which is enough for the lookups below that pick keywords by their
    /// word.
    /// </summary>
    static TerminalKeyword Word(string word) { var k = ScriptableObject.CreateInstance<TerminalKeyword>(); k.word = word; return k; }

    /// <summary>The ship terminal with the game's buy/confirm/deny words; the engine calls its Start on the next frame.</summary>
    static Terminal ShipTerminal(GameHost host)
    {
        var terminal = new GameObject("Terminal").AddComponent<Terminal>();
        terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        terminal.terminalNodes.allKeywords = new[] { Word("buy"), Word("confirm"), Word("deny") };
        // The test reads allKeywords right after this and expects a "typewriter" keyword among
        // them, so this frame must run first to let Start add it.
        host.Frame();
        return terminal;
    }

    /// <summary>What the game does once the furniture is bought: the unlockable's prefab is spawned in the ship.</summary>
    static GameObject Place(GameHost host, int id, Vector3 at)
    {
        // An id outside the unlockables list makes the indexer throw. Spawn turns the copy into a
        // networked object, as a bought piece of furniture would be.
        var furniture = Object.Instantiate(host.Round.unlockablesList.unlockables[id].prefabObject, at, Quaternion.identity);
        furniture.GetComponent<NetworkObject>().Spawn();
        return furniture;
    }


    [Fact]
    public void BoughtTypewriterStoresAndReturnsCaseItems()
    {
        var host = Start();
        try
        {
            var terminal = ShipTerminal(host);
            // Single also asserts that exactly one keyword has this word, so a duplicate
            // registration fails here.
            var noun = terminal.terminalNodes.allKeywords.Single(k => k.word == "typewriter");
            var order = noun.specialKeywordResult;
            Assert.Equal(100, order.itemCost);
            // The confirm option's result node is the purchase node, and its shipUnlockableID
            // indexes the same unlockables list that Place reads.
            var bought = order.terminalOptions.Single(o => o.noun.word == "confirm").result;
            Assert.True(bought.buyUnlockable);
            Assert.Equal("Typewriter", host.Round.unlockablesList.unlockables[bought.shipUnlockableID].unlockableName);

            // The prefab is placed 2 units along +z. After two settling frames, E is pressed on a
            // frame of its own, and two more frames let the open take effect.
            Place(host, bought.shipUnlockableID, new Vector3(0, 0, 2f));
            host.Frames(2);
            host.Frame("E"); host.Frames(2);
            Assert.True(SharedStorage.Open);
            Assert.True(Controller.Instance.CaseOpen);

            // The item must be neither native nor locked, since only such items can be stored. It
            // is identified by CaseId in the put request.
            var item = Controller.Instance.State.Items.First(i => !i.IsNative && !i.Locked);
            string kind = item.Kind;
            Session.Request("storageput", 0, default, item.CaseId); host.Frames(2);
            // Assert.Single returns the only entry, so it also fails if the put created more than
            // one.
            var entry = Assert.Single(SharedStorage.Data.Items);
            Assert.Equal(kind, entry.Equipment.Kind);
            Assert.DoesNotContain(Controller.Instance.State.Items, i => i.CaseId == item.CaseId);

            // The get request names the storage entry's Id, not the CaseId the item had before it
            // was stored.
            Session.Request("storageget", 0, default, entry.Id); host.Frames(2);
            Assert.Empty(SharedStorage.Data.Items);
            Assert.Contains(Controller.Instance.State.Items, i => i.Kind == kind);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void OldStorageChestPlacementBecomesTheTypewritersAtTheRoundsStart()
    {
        // The test uses its own host rather than Start because the old keys must be saved after
        // the plugin loads but before BuildScene reads the save file.
        var host = new GameHost();
        host.LoadPlugin();
        // A previous session saved the furniture under its old name.
        ES3.Save("ShipUnlockMoved_RE4 Storage Chest", true, "LCSaveFile1");
        ES3.Save("ShipUnlockPos_RE4 Storage Chest", new Vector3(1, 0, 2), "LCSaveFile1");
        try
        {
            host.BuildScene("LCSaveFile1"); host.Frames(2);
            Assert.True(ES3.Load<bool>("ShipUnlockMoved_Typewriter", "LCSaveFile1"));
            Assert.Equal(new Vector3(1, 0, 2), ES3.Load<Vector3>("ShipUnlockPos_Typewriter", "LCSaveFile1"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void TypewriterRefusesNativeItemsAndClosesWhenLeft()
    {
        var host = Start();
        try
        {
            Prop<GrabbableObject>("Airhorn", new Vector3(0, 1.4f, 1f));
            Run(host, 40, "E");
            // Single requires exactly one native item in the case, which is the carried Airhorn.
            // Start, Run and Prop come from J16NativeCarryTests through the static import.
            var horn = Controller.Instance.State.Items.Single(i => i.IsNative);
            Place(host, host.Round.unlockablesList.unlockables.FindIndex(u => u.unlockableName == "Typewriter"), new Vector3(0, 0, 2f));
            host.Frames(2); host.Frame("E"); host.Frames(2);
            Assert.True(SharedStorage.Open);
            Session.Request("storageput", 0, default, horn.CaseId); host.Frames(2);
            Assert.Equal("The Typewriter only stores Resident Evil items", Controller.Instance.Notice);
            Assert.Contains(Controller.Instance.State.Items, i => i.CaseId == horn.CaseId);
            Assert.Empty(SharedStorage.Data.Items);
            // Blank entries are added straight to the data, bypassing requests, until the count
            // reaches Limit, so the next put meets a full store.
            for (int i = 0; i < SharedStorage.Limit; i++) SharedStorage.Data.Items.Add(new StorageEntry());
            Session.Request("storageput", 0, default, Controller.Instance.State.Items.First(i => !i.IsNative && !i.Locked).CaseId); host.Frames(2);
            Assert.Equal("Storage is full or inventory changed; try again", Controller.Instance.Notice);
            Assert.Equal(SharedStorage.Limit, SharedStorage.Data.Items.Count);
            // "gone" matches no entry Id, which is the same situation as an item another player
            // has already taken.
            Session.Request("storageget", 0, default, "gone"); host.Frames(2);
            Assert.Equal("Another player already took that item", Controller.Instance.Notice);
            // The player ends 7 units from the Typewriter at z 2, and after 12 frames the case
            // must have closed.
            host.Player.transform.position = new Vector3(0, 0, -5f); host.Frames(12);
            Assert.False(Controller.Instance.CaseOpen);
        }
        finally { host.Quit(); }
    }
}
