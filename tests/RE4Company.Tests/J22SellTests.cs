/*
 * Tests selling to the Merchant. Each expected credit is computed with ContentRules.SalePrice from
 * the base value, the sale upgrades and the NonRE4Content setting. The first test sells through
 * page 2 of the shop. The second sends the "sell" and "sellfood" operations directly to check
 * one-at-a-time food sales and refusals.
 */
using System;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J22: the Sell page buys treasure, food and ammo for pesetas.</summary>
public class J22SellTests
{
    /// <summary>
    /// This index into GemRules.All also serves as the index argument of the "sell" operation.
    /// </summary>
    static readonly int Ruby = Array.FindIndex(GemRules.All, g => g.Kind == "Ruby");

    [Fact]
    public void SellsARubyFromTheSellPage()
    {
        var host = Company.Land();
        try
        {
            var state = Company.State;
            state.Pesetas = 1000; state.Add("Ruby", 1);
            int value = ContentRules.SalePrice(GemRules.All[Ruby].Value, state.SaleUpgrades, GameplaySettings.Current.NonRE4Content);
            Company.Open(host);
            Company.Page(host, 2);
            Assert.Equal("bio4evt_011", Company.Voice);         // the Sell page line
            // The offer's button label is the item's display name followed by its count, here "
            // x1".
            string offer = ItemNames.Display("Ruby") + " x1";
            // The first click selects the offer, the second asks its price, and Yes confirms the
            // sale.
            Company.Click(host, offer);
            Company.Click(host, offer);
            Company.Click(host, "Yes");
            Assert.Equal("Thank you!", Controller.Instance!.Notice);
            Assert.Equal(1000 + value, state.Pesetas);
            Assert.Equal(0, state.Count("Ruby"));
            Assert.Null(Company.Button(offer));                // nothing left to sell
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void FoodSellsOneAtATimeAndUnownedOrUncreditableGoodsAreRefused()
    {
        var host = Company.Land();
        try
        {
            var state = Company.State;
            void Sell(string op, int index) { Session.Request(op, index, default, ""); host.Frames(2); }
            state.Pesetas = 0; state.Add("Chicken egg", 2);
            // The index refers to FoodSaleRules.Kinds. Only one of the two eggs is sold, so one
            // remains and exactly one egg's price is credited.
            Sell("sellfood", Array.IndexOf(FoodSaleRules.Kinds, "Chicken egg"));
            Assert.Equal((1, ContentRules.SalePrice(FoodSaleRules.Price("Chicken egg"), state.SaleUpgrades, GameplaySettings.Current.NonRE4Content)),
                (state.Count("Chicken egg"), state.Pesetas));
            // No ruby is owned at this point, so the sale is refused.
            Sell("sell", Ruby);
            Assert.Equal("Insufficient pesetas, case space, or already owned/maxed", Controller.Instance!.Notice);
            // The balance sits 10 below int.MaxValue and the notice is cleared, so the refusal
            // checked next comes from this sale. The expected outcome is that both the ruby and
            // the balance stay unchanged.
            state.Add("Ruby", 1); state.Pesetas = int.MaxValue - 10; Controller.Instance.Notice = "";
            Sell("sell", Ruby);
            Assert.Equal((1, int.MaxValue - 10), (state.Count("Ruby"), state.Pesetas));
            Assert.Equal("Insufficient pesetas, case space, or already owned/maxed", Controller.Instance.Notice);
        }
        finally { host.Quit(); }
    }
}
