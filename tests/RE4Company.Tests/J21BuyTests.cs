/*
 * Tests the Merchant's Buy page through the Company helpers. Each test lands at the Company, sets
 * the player's pesetas directly, opens the shop and turns to page 0, the Buy page. Offers are
 * bought with select, price and Yes clicks, and the expected cost is taken from MedallionRules
 * before buying. The last test bypasses the buttons and sends the "case" and "buyspray" operations
 * straight to Session.
 */
using System;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J21: the Buy page sells weapons and goods for pesetas.</summary>
public class J21BuyTests
{
    /// <summary>
    /// This index into WeaponSpec.All is computed once, when the type initialises, and is shared by
    /// the price and ownership checks.
    /// </summary>
    static readonly int Shotgun = Array.FindIndex(WeaponSpec.All, w => w.Name == "Shotgun");

    /// <summary>Click the offer to select it, click again to ask the price, then "Yes".</summary>
    static void BuyShotgun(Example.GameHost host)
    {
        Company.Open(host);
        Company.Page(host, 0);
        Buy(host, "Shotgun");
    }

    /// <summary>On the open Buy page: scroll down with ▼ until the offer shows, select it, ask the price, "Yes".</summary>
    static void Buy(Example.GameHost host, string label)
    {
        // The cap of 40 ▼ clicks keeps the loop bounded when the offer never shows.
        for (int i = 0; i < 40 && Company.Button(label) == null; i++) Company.Click(host, "▼");
        // The first click selects the offer and the second asks its price, which makes the Yes
        // button appear.
        Company.Click(host, label);
        Company.Click(host, label);
        Company.Click(host, "Yes");
    }

    [Fact]
    public void BuysAShotgunFromTheBuyPage()
    {
        var host = Company.Land();
        try
        {
            Company.State.Pesetas = 20000;
            // The price is read from the state before buying, because ownership and the balance
            // change afterwards.
            int price = MedallionRules.WeaponPrice(Company.State, Shotgun);
            BuyShotgun(host);
            Assert.Equal("Thank you!", Controller.Instance!.Notice);
            Assert.Equal(20000 - price, Company.State.Pesetas);
            Assert.True(Company.State.Owns(Shotgun));
            Assert.Equal("bio4evt_005", Company.Voice);          // the thanks line
            // The owned weapon's button stays on the page but is disabled, whereas the Tactical
            // Vest's button is removed entirely.
            Assert.False(Company.Button("Shotgun")!.interactable); // owned: no longer offered for sale
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void BuysAHerbAndTheTacticalVest()
    {
        var host = Company.Land();
        try
        {
            var state = Company.State;
            // The total of 75000 lets both balances be checked exactly: the herb leaves 60000 and
            // the vest leaves 0.
            state.Pesetas = 15000 + 60000;
            int herbs = state.Count("Yellow herb");
            Company.Open(host);
            Company.Page(host, 0);
            Buy(host, "Yellow Herb");
            Assert.Equal((herbs + 1, 60000), (state.Count("Yellow herb"), state.Pesetas));
            Buy(host, "Tactical Vest");
            Assert.Equal("Thank you!", Controller.Instance!.Notice);
            Assert.Equal((true, 0), (state.TacticalVest, state.Pesetas));
            Assert.Null(Company.Button("Tactical Vest"));          // bought once: no longer offered
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void WithoutPesetasTheMerchantRefuses()
    {
        var host = Company.Land();
        try
        {
            // With only 500 pesetas the purchase is refused, and both the balance and ownership
            // must stay unchanged.
            Company.State.Pesetas = 500;
            BuyShotgun(host);
            Assert.Equal("Insufficient pesetas, case space, or already owned/maxed", Controller.Instance!.Notice);
            Assert.Equal("bio4evt_009", Company.Voice);          // "Not enough cash, stranger"
            Assert.Equal(500, Company.State.Pesetas);
            Assert.False(Company.State.Owns(Shotgun));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void CaseGrowsThreeTimesSprayOnceADayAndTradeNeedsTheMerchant()
    {
        var host = Company.Land();
        try
        {
            var state = Company.State;
            // This local Buy hides the static one. It sends the operation with index 0 and empty
            // text and then waits two frames.
            void Buy(string op) { Session.Request(op, 0, default, ""); host.Frames(2); }
            // The total is 147000. The three case upgrades cost 24000, 40000 and 73000, which
            // leaves 10000 for two sprays of 5000 each.
            state.Pesetas = 24000 + 40000 + 73000 + 10000;
            // Each upgrade must produce the next listed size, from 12×7 up to 15×8. A fourth
            // upgrade is refused as already maxed.
            foreach (var (w, h) in new[] { (12, 7), (14, 8), (15, 8) }) { Buy("case"); Assert.Equal((w, h), (state.CaseWidth, state.CaseHeight)); }
            Assert.Equal(10000, state.Pesetas);
            Buy("case");
            Assert.Equal("Insufficient pesetas, case space, or already owned/maxed", Controller.Instance!.Notice);
            int sprays = state.Count("First aid spray");
            // Only the first spray of the day goes through: the count rises by one and 5000
            // pesetas remain.
            Buy("buyspray"); Buy("buyspray");
            Assert.Equal((sprays + 1, 5000), (state.Count("First aid spray"), state.Pesetas));
            // Advancing daysSpent starts a new day, so one more spray is allowed and the balance
            // reaches 0.
            host.Round.gameStats.daysSpent++;
            Buy("buyspray");
            Assert.Equal((sprays + 2, 0), (state.Count("First aid spray"), state.Pesetas));
            // Once the player stands 6 m away, the request is refused with the Merchant notice
            // rather than the generic refusal.
            Company.StandBeforeMerchant(host, 6);
            Buy("buyspray");
            Assert.Equal("Interact with the Merchant at the Company", Controller.Instance.Notice);
        }
        finally { host.Quit(); }
    }
}
