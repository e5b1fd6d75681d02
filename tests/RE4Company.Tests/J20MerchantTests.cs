using System.Linq;
using RE4Company.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace RE4Company.Tests;

/// <summary>The round lands at the Company: its level, the sales desk on a floor, the ship's elevator 20 m away.</summary>
internal static class Company
{
    public static GameHost Land(bool floor = true)
    {
        var host = GameHost.Start();
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.sceneName = "CompanyBuilding"; level.PlanetName = "71 Gordion";
        host.Round.currentLevel = level;
        host.Round.inShipPhase = false; host.Round.shipHasLanded = true;
        host.Round.elevatorTransform.position = new Vector3(0, 0, -20);
        if (floor) { var ground = new GameObject("Floor").AddComponent<BoxCollider>(); ground.center = Vector3.down * .5f; ground.size = new Vector3(40, 1, 40); }
        new GameObject("DepositCounter").AddComponent<DepositItemsDesk>();
        host.Player.isInHangarShipRoom = false;
        SceneManager.RaiseSceneLoaded(new Scene { name = "CompanyBuilding" }, LoadSceneMode.Additive);
        host.Frames(2);
        StandBeforeMerchant(host, 2);
        return host;
    }

    /// <summary>The player walks up to the Merchant and looks at him (the camera looks along +z).</summary>
    public static void StandBeforeMerchant(GameHost host, float distance)
    {
        host.Player.transform.position = MerchantWorld.Position + Vector3.back * distance;
        host.Frames(2);
    }

    /// <summary>E facing the Merchant, then the half-second opening of the shop.</summary>
    public static void Open(GameHost host) { host.Frame("E"); host.Frames(30); }

    public static Loadout State => Session.Instance.Players[0];
    public static string Voice => GameObject.Find("RE4 Merchant dialogue")?.GetComponent<AudioSource>().clip?.name ?? "";
    public static Button? Button(string label) => Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == label);

    /// <summary>A mouse click on the button drawn at (x, y) of the 640×480 subscreen.</summary>
    public static void Click(GameHost host, float x, float y) =>
        J12CaseTests.ClickButton(host, Object.FindObjectsOfType<Button>().First(b => ((RectTransform)b.transform).anchoredPosition == new Vector2(x, -y)));
    public static void Click(GameHost host, string label) => J12CaseTests.ClickButton(host, Button(label)!);

    /// <summary>The Merchant's page hotspots.</summary>
    public static void Page(GameHost host, int page) => Click(host, page == 2 ? 173 : page == 0 ? 276 : 381, 188);
}

/// <summary>J20: landing at the Company places the Merchant; E facing him opens the shop, walking away closes it.</summary>
public class J20MerchantTests
{
    [Fact]
    public void MeetsTheMerchantAtTheCompany()
    {
        var host = Company.Land();
        try
        {
            Assert.Contains(host.Log, l => l.EndsWith("Prepared Merchant placed while Company scene loads."));
            Company.Open(host);
            Assert.True(Controller.Instance!.MerchantOpen);
            Assert.True(Director.Instance.World.MerchantTrading);
            Assert.Equal("em18_006", Company.Voice);            // greeting
            Company.Page(host, 0);
            Assert.Equal("bio4evt_012", Company.Voice);         // the Buy page line
            Assert.NotNull(Company.Button("Shotgun"));
            Company.StandBeforeMerchant(host, 6);                // walks away
            host.Frames(40);
            Assert.False(Controller.Instance.MerchantOpen);
            Assert.False(Director.Instance.World.MerchantTrading);
            Assert.Equal("em18_004", Company.Voice);            // farewell
            Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void EFromAfarOpensNothingAndEscStepsBackThenCloses()
    {
        var host = Company.Land();
        try
        {
            Company.StandBeforeMerchant(host, 4);
            Company.Open(host);
            Assert.False(Controller.Instance!.MerchantOpen);
            Company.StandBeforeMerchant(host, 2);
            Company.Open(host);
            Company.Page(host, 1);
            host.Frame("Escape"); host.Frames(2);
            Assert.True(Controller.Instance.MerchantOpen);          // back to the page choice
            Assert.Null(Company.Button("[Esc] Back"));
            host.Frame("Escape"); host.Frames(40);
            Assert.False(Controller.Instance.MerchantOpen);
            Assert.False(Director.Instance.World.MerchantTrading);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void WithoutFloorBesideTheDeskNoMerchantIsPlaced()
    {
        var host = Company.Land(floor: false);
        try
        {
            Assert.Equal(Vector3.zero, MerchantWorld.Position);
            Assert.DoesNotContain(host.Log, l => l.Contains("Prepared Merchant placed"));
        }
        finally { host.Quit(); }
    }
}
