/*
 * Drives the simulated game through suits and key presses to check how a character is chosen: the
 * suit a joiner receives, the rack of character suits, the F6 current-outfit toggle and its
 * conditions, and a saved character restored in a second session on the same root.
 */
using System.Linq;
using RE4Company.Example;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J4: character suits on the rack, the automatic suit on joining, and outfit mode (F6).</summary>
public class J04CharacterTests
{
    [Fact]
    public void JoinerWearsLeonRackOffersCharactersAndF6KeepsTheOutfit()
    {
        var host = GameHost.Start();
        try
        {
            // The log reports each character suit's rack slot; Ada takes slot 2.
            Assert.Contains(host.Log, l => l.Contains("Ada suit registered at slot 2"));
            // A joining player is put in Leon's suit, the first character.
            Assert.Equal("Leon", PlayableCharacters.For(host.Player)!.Name);
            Assert.Equal(PlayableCharacters.All[0].SuitId, host.Player.currentSuitID);

            var rack = UnityEngine.Object.FindObjectsOfType<UnlockableSuit>();
            // The rack holds one suit per character plus the vanilla suit 0, in any order.
            Assert.Equal(PlayableCharacters.All.Select(c => c.SuitId).Prepend(0).OrderBy(i => i), rack.Select(s => s.suitID).OrderBy(i => i));
            var ada = rack.Single(s => s.suitID == PlayableCharacters.All[1].SuitId);
            // The prompt names the character and the interact key.
            Assert.Equal("Change to Ada : [E]", ada.GetComponentInChildren<InteractTrigger>().hoverTip);

            // The plain suit (E on it) leaves the mode until F6 turns on current-outfit mode.
            host.TakeSuit();
            host.Frames(2);
            // With the plain suit the mode is blocked and the reason is shown.
            Assert.Equal("normal suit equipped", Controller.Instance.BlockReason);
            // F6 and one more frame switch to current-outfit mode while keeping suit 0 and
            // clearing the block.
            host.Frame("F6"); host.Frame();
            Assert.Equal("RE4 mode — current outfit", Controller.Instance.Notice);
            Assert.Equal(0, host.Player.currentSuitID);
            Assert.Equal("", Controller.Instance.BlockReason);

            // Taking Ada from the rack (E facing her suit) ends outfit mode: the character is played instead.
            host.TakeSuit(ada.suitID);
            // Outfit mode is tracked per client id; taking a character suit turns it off for
            // client 0.
            Assert.False(OutfitMode.Enabled(0UL));
            Assert.Equal("Ada", PlayableCharacters.For(host.Player)!.Name);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void OutfitModeToggleNeedsTheShipAndAVanillaSuit()
    {
        var host = GameHost.Start();
        try
        {
            // A character suit has no outfit mode: F6 does nothing.
            host.Frames(2);
            // Pressed while a character suit is worn, F6 leaves outfit mode off.
            host.Frame("F6"); host.Frame();
            Assert.False(OutfitMode.Enabled(0UL));

            host.TakeSuit();
            // Off the ship the toggle is refused with a notice and the player stays out of Leon
            // mode.
            host.Player.isInHangarShipRoom = false;
            host.Frames(2);
            host.Frame("F6"); host.Frame();
            Assert.Equal("Return to the ship to change RE4 outfit mode", Controller.Instance.Notice);
            Assert.False(LeonSuit.IsLeon(host.Player));

            host.Player.isInHangarShipRoom = true;
            host.Frame("F6"); host.Frame();
            // Back on the ship, the same key turns the vanilla-suited player into Leon.
            Assert.True(LeonSuit.IsLeon(host.Player));
            host.Frames(2);
            host.Frame("F6"); host.Frame();
            // A second press turns the mode off again.
            Assert.Equal("Current-outfit RE4 mode disabled", Controller.Instance.Notice);
            Assert.False(LeonSuit.IsLeon(host.Player));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void SavedCharacterIsWornAgainOnJoin()
    {
        // The named save file is written under this host's root.
        var host = GameHost.Start("LCSaveFile1");
        try
        {
            // Index 2 is HUNK, whose suit is stored when the game is saved.
            host.TakeSuit(PlayableCharacters.All[2].SuitId);
            GameNetworkManager.Instance.SaveGame();
        }
        finally { host.Quit(); }
        // The second session reuses the first host's root, so it loads the same save file.
        var again = GameHost.Start("LCSaveFile1", host.Root);
        try { Assert.Equal("HUNK", PlayableCharacters.For(again.Player)!.Name); }
        finally { again.Quit(); }
    }
}
