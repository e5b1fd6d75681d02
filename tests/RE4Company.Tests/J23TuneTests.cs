/*
 * Tests tuning at the Merchant. The first test clicks rows on page 1 and checks the levels and the
 * pesetas spent. The expected prices come from MedallionRules.UpgradePrice over WeaponTunes quotes
 * and from KnifeRules.Quote. The second test sends the "power", "exclusive" and "knifetune"
 * operations directly, checking refusals, the exclusive upgrade once every stat is at its maximum,
 * and a knife repair.
 */
using System;
using System.Linq;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J23: the Tune page raises weapon and knife levels for pesetas.</summary>
public class J23TuneTests
{
    static readonly int Handgun = Array.FindIndex(WeaponSpec.All, w => w.Name == "Handgun");
    /// <summary>
    /// This is the single notice shared by every kind of refusal in these tests.
    /// </summary>
    const string Refused = "Insufficient pesetas, case space, or already owned/maxed";

    [Fact]
    public void TunesTheHandgunAndTheKnifeFromTheTunePage()
    {
        var host = Company.Land();
        try
        {
            var state = Company.State;
            state.Pesetas = 100000;
            // First throws if the case holds no non-disposable knife.
            var knife = state.Items.First(i => KnifeRules.Is(i) && !KnifeRules.Disposable(i.Kind));
            // Both quotes are taken at level 0, before anything is tuned, because tuning changes
            // what they return.
            int gunPrice = MedallionRules.UpgradePrice(state, WeaponTunes.Price(Handgun, 0, 0)), knifePrice = KnifeRules.Quote(state, knife, 0);
            Company.Open(host);
            Company.Page(host, 1);
            // Each row's label shows the level it will reach, with two spaces after the stat name.
            Company.Click(host, "Firepower  Lv 1");             // the Handgun is the first row
            Assert.Equal("Thank you!", Controller.Instance!.Notice);
            Assert.Equal(1, state.PowerLevel[Handgun]);
            Assert.NotNull(Company.Button("Firepower  Lv 2"));    // the preview moves on a level
            // Clicking the knife's display name selects its row before its Power button is
            // clicked.
            Company.Click(host, ItemNames.Display(knife.Kind));
            Company.Click(host, "Power  Lv 1");
            // The knife is looked up again by CaseId rather than through the earlier reference.
            Assert.Equal(1, state.Items.First(i => i.CaseId == knife.CaseId).KnifePower);
            Assert.Equal(100000 - gunPrice - knifePrice, state.Pesetas);
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void ExclusiveNeedsEveryStatMaxedAndTuningNeedsPesetas()
    {
        var host = Company.Land();
        try
        {
            var state = Company.State;
            // Notice is cleared before every request so each assert sees only that request's
            // message.
            void Tune(string op, int index, string text = "") { Controller.Instance!.Notice = ""; Session.Request(op, index, default, text); host.Frames(2); }
            state.Pesetas = 0;
            Tune("power", Handgun);
            Assert.Equal((Refused, 0), (Controller.Instance!.Notice, state.PowerLevel[Handgun]));
            state.Pesetas = 1_000_000;
            // Even with 1,000,000 pesetas the exclusive is refused while the stats are below their
            // maximum.
            Tune("exclusive", Handgun);
            Assert.Equal(Refused, Controller.Instance.Notice);
            // Each tuple pairs a level array with the stat index 0 to 3 that WeaponTunes.Maximum
            // expects.
            foreach (var (levels, c) in new[] { (state.PowerLevel, 0), (state.SpeedLevel, 1), (state.ReloadLevel, 2), (state.CapacityLevel, 3) })
                levels[Handgun] = WeaponTunes.Maximum(Handgun, c);
            // The price and the starting balance are captured before the purchase so the deduction
            // can be checked exactly.
            int price = MedallionRules.UpgradePrice(state, WeaponTunes.ExclusivePrice(Handgun)), before = state.Pesetas;
            Tune("exclusive", Handgun);
            Assert.Equal(("Thank you!", true, before - price), (Controller.Instance.Notice, state.HasExclusive(Handgun), state.Pesetas));
            var knife = state.Items.First(i => KnifeRules.Is(i) && !KnifeRules.Disposable(i.Kind));
            knife.KnifeDurability = 50;
            // Operation index 3 with the knife's CaseId as the text repairs it, bringing
            // durability from 50 back to 100.
            Tune("knifetune", 3, knife.CaseId);                  // repair
            Assert.Equal(100f, knife.KnifeDurability);
        }
        finally { host.Quit(); }
    }
}
