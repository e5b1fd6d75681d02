/*
 * Exercises healing and herb use at three levels: the H key in a running scene, the case board's
 * Use and Combine commands driven through the J12 click helpers, and the Loadout, InventoryActions
 * and ContentRules calls with no scene at all. The scene tests read their results from
 * Controller.Instance.Notice, the player's health and the item counts in
 * Session.Instance.Players[0], all of which the plug-in changes as it handles each input.
 */
using System.Linq;
using Xunit;
using static RE4Company.Tests.J12CaseTests;

namespace RE4Company.Tests;

/// <summary>J13: healing with H, and herbs used, combined and a Blue Herb spent from the case.</summary>
public class J13UseItemTests
{
    [Fact]
    public void HealKeyUsesTheBestHealingItemAndRaisesHealth()
    {
        var host = new Example.GameHost();
        try
        {
            host.LoadPlugin();
            host.BuildScene();
            host.Frames(3);
            var state = Session.Instance.Players[0];
            state.Add("Green herb", 1);
            // With health at 40, the herb lifts it to 90. The spray then stops at 100, and a third
            // H finds health full and leaves the last spray unused.
            host.Player.health = 40;
            host.Frame("H");                      // a green herb goes before a spray
            Assert.Equal(("Used Green Herb", 90), (Controller.Instance.Notice, host.Player.health));
            host.Frames(2);
            host.Frame("H");
            Assert.Equal(("Used First Aid Spray", 100), (Controller.Instance.Notice, host.Player.health));
            Assert.Equal((0, 1), (state.Count("Green herb"), state.Count("First aid spray")));
            host.Frames(2);
            host.Frame("H");
            Assert.Equal("Health is full", Controller.Instance.Notice);
            Assert.Equal(1, state.Count("First aid spray"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void CaseCommandsUseAHerbMixTwoAndSpendABlueHerb()
    {
        var host = OpenCase();
        try
        {
            var state = Session.Instance.Players[0];
            state.Add("Green herb", 2); state.Add("Red herb", 1); state.Add("Blue herb", 1);
            // Reply(0) and the two frames after it come before any click, because Item finds each
            // herb by looking up its drawn "Case item" object by index.
            Session.Instance.Reply(0);
            host.Frames(2);
            host.Player.health = 60;
            // Of the two green herbs, this one is used and the other is mixed below, which is why
            // the green herb count ends at 0.
            ClickAt(host, Item(state.Items.First(i => i.Kind == "Green herb")));
            ClickButton(host, "Use");
            Assert.Equal("Used Green Herb", Controller.Instance.Notice);
            Assert.Equal(100, host.Player.health);
            host.Frames(20);                      // a pause, so the next click is not a double click
            ClickAt(host, Item(state.Items.First(i => i.Kind == "Green herb")));
            ClickButton(host, "Combine");
            ClickAt(host, Item(state.Items.First(i => i.Kind == "Red herb")));   // drop the green herb onto the red one
            Assert.Equal("Items combined", Controller.Instance.Notice);
            Assert.Equal((1, 0, 0), (state.Count("Mixed herbs"), state.Count("Green herb"), state.Count("Red herb")));
            ClickAt(host, Item(state.Items.First(i => i.Kind == "Blue herb")));
            ClickButton(host, "Use");
            Assert.Equal("Merchant sale bonus: +5%", Controller.Instance.Notice);
            Assert.Equal((1, 0), (state.SaleUpgrades, state.Count("Blue herb")));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void YellowMixesRaiseMaximumHealthAndBlueHerbsStopAtTheCap()
    {
        var state = new Loadout();
        state.Add("Green herb", 1); state.Add("Yellow herb", 1); state.Add("Blue herb", 2);
        var green = state.Items.First(i => i.Kind == "Green herb");
        var yellow = state.Items.First(i => i.Kind == "Yellow herb");
        Assert.False(InventoryActions.UseHerb(state, green.CaseId, out _, out _, 100));      // full health
        Assert.False(state.Mix(green.CaseId, green.CaseId));
        // Mixing keeps the green herb's record and renames its kind, and it removes the yellow
        // herb.
        Assert.True(state.Mix(green.CaseId, yellow.CaseId));
        Assert.Equal(("Mixed herbs (G+Y)", 0), (green.Kind, state.Count("Yellow herb")));
        // Used at full health of 100, the G+Y mix still succeeds: maximum health rises to 105,
        // HerbUpgrades rises to 1, and heal reports 50.
        Assert.True(InventoryActions.UseHerb(state, green.CaseId, out _, out var heal, 100)); // a yellow mix works at full health
        Assert.Equal((105, 1, 50), (state.MaximumHealth, state.HerbUpgrades, heal));
        var blue = state.Items.First(i => i.Kind == "Blue herb");
        Assert.False(InventoryActions.UseBlue(state, blue.CaseId, false));                     // content switched off
        // One below the cap, so the first Blue herb reaches the cap and the second is refused and
        // stays, leaving one of the two.
        state.SaleUpgrades = ContentRules.MaximumSaleUpgrades - 1;
        Assert.True(InventoryActions.UseBlue(state, blue.CaseId, true));
        Assert.False(InventoryActions.UseBlue(state, state.Items.First(i => i.Kind == "Blue herb").CaseId, true));   // at the cap
        Assert.Equal((ContentRules.MaximumSaleUpgrades, 1), (state.SaleUpgrades, state.Count("Blue herb")));
    }
}
