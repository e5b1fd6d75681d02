using System.Linq;
using RE4Company.Example;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J29: the case's treasure wallet lists treasures and combines a pair into a finer one.</summary>
public class J29TreasureTests
{
    /// <summary>A click on the button that shows this text (the wallet's rows carry it on a child label).</summary>
    static void Click(GameHost host, string text) =>
        J12CaseTests.ClickButton(host, UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.GetComponentsInChildren<TextMeshProUGUI>().Any(t => t.text == text)));

    [Fact]
    public void CombinesABeersteinWithACatseyeInTheWallet()
    {
        var host = GameHost.Start();
        try
        {
            var state = Session.Instance.Players[0];
            state.Add("Beerstein", 1); state.Add("Green Catseye", 1); state.Add("Red Catseye", 1);
            host.Frame("Tab");
            host.Frames(30);
            Click(host, "Treasures: 3");
            Click(host, ItemNames.Display("Beerstein"));
            Click(host, "Combine");
            Click(host, ItemNames.Display("Green Catseye"));
            Click(host, ItemNames.Display("Green Catseye"));   // double-click
            Assert.Equal("Treasure combined", Controller.Instance!.Notice);
            Assert.Equal((0, 0, 1), (state.Count("Beerstein"), state.Count("Green Catseye"), state.Count("Beerstein (Green Catseye)")));
            var shown = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Select(t => t.text).ToList();
            Assert.Contains(GemRules.Get("Beerstein (Green Catseye)")!.Value.ToString("N0") + " ptas.", shown);  // the wallet now shows the result
            Click(host, "Combine");
            Click(host, ItemNames.Display("Red Catseye"));     // marks it and focuses its row
            host.Frame("Enter"); host.Frames(2);               // Enter on the focused row confirms
            Assert.Equal(1, state.Count("Beerstein (Green Catseye + Red Catseye)"));
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void UnmatchedOrUnownedTreasuresStayApart()
    {
        var host = GameHost.Start();
        try
        {
            var state = Session.Instance.Players[0];
            state.Add("Beerstein", 1); state.Add("Crown Jewel", 1);
            Session.Request("treasurecombine", 0, default, "Beerstein|Crown Jewel");
            host.Frames(2);
            Assert.Equal("These treasures cannot be combined", Controller.Instance!.Notice);
            Controller.Instance.Notice = "";
            Session.Request("treasurecombine", 0, default, "Crown|Crown Jewel");   // no Crown owned
            host.Frames(2);
            Assert.Equal("These treasures cannot be combined", Controller.Instance.Notice);
            Assert.Equal((1, 1, 0), (state.Count("Beerstein"), state.Count("Crown Jewel"), state.Count("Crown (Crown Jewel)")));
        }
        finally { host.Quit(); }
    }
}
