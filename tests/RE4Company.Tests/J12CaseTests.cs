using System.Linq;
using RE4Company.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J12: the attaché case opens with Tab and its items are moved, sorted and split with the mouse.</summary>
public class J12CaseTests
{
    /// <summary>The player's part: the pointer moves over a screen point, presses for one frame, releases, then looks.</summary>
    internal static void ClickAt(GameHost host, Vector2 point)
    {
        Mouse.current.position.Set(point);
        host.Frame();
        host.Frame("MouseLeft");
        host.Frame();
        host.Frame();
    }

    static Vector2 Center(RectTransform r) => r.TransformPoint(r.rect.center);

    /// <summary>A click on a widget: the pointer over its centre, pressed for one frame, released; the engine's UI input delivers it.</summary>
    internal static void Click(GameHost host, Component widget)
    {
        Mouse.current.position.Set(Center((RectTransform)widget.transform));
        host.Frame("MouseLeft");
        host.Frame();
    }

    /// <summary>A click on a visible button, then the frames that rebuild the screen.</summary>
    internal static void ClickButton(GameHost host, string name) => ClickButton(host, Object.FindObjectsOfType<Button>().First(b => b.name == name));
    internal static void ClickButton(GameHost host, Button button) { Click(host, button); host.Frames(2); }

    /// <summary>Screen point of an item as the case board shows it.</summary>
    internal static Vector2 Item(CaseItem item)
    {
        int i = Controller.Instance.State.Items.IndexOf(item);
        return Center((RectTransform)GameObject.Find("Case item " + i).transform);
    }

    /// <summary>Screen centre of a board cell, measured from the drawn first item.</summary>
    static Vector2 Cell(int x, int y)
    {
        var first = Controller.Instance.State.Items[0];
        var r = (RectTransform)GameObject.Find("Case item 0").transform;
        float w = r.rect.width / first.Size.Width, h = r.rect.height / first.Size.Height;
        return r.TransformPoint(new Vector2(r.rect.xMin + (x - first.X + .5f) * w, r.rect.yMax - (y - first.Y + .5f) * h));
    }

    /// <summary>Starts the plug-in with the Leon suit and opens the case with Tab; the board takes input after 0.4 s.</summary>
    internal static GameHost OpenCase()
    {
        var host = GameHost.Start();
        host.Frame("Tab");
        host.Frames(30);
        return host;
    }

    [Fact]
    public void TabOpensTheCaseWhereItemsMoveAndSort()
    {
        var host = OpenCase();
        try
        {
            Assert.True(Controller.Instance.CaseOpen);
            var state = Session.Instance.Players[0];
            var spray = state.Items.First(i => i.Kind == "First aid spray");
            ClickAt(host, Item(spray));
            ClickAt(host, Item(spray));           // double click carries it
            ClickAt(host, Cell(8, 4));            // an empty cell
            host.Frames(2);
            Assert.Equal((8, 4), (spray.X, spray.Y));
            ClickButton(host, "Auto-sort");
            Assert.Equal("Case sorted", Controller.Instance.Notice);
            Assert.NotEqual((8, 4), (spray.X, spray.Y));
            host.Frame("Escape");
            host.Frames(35);             // the case fades out over half a second
            Assert.False(Controller.Instance.MenuOpen);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void WithWikiIconsOffTheCaseShowsANativeItemWithoutAWebRequest()
    {
        var host = J16NativeCarryTests.Start();
        try
        {
            Assert.False(Plugin.EnableWikiItemIcons.Value);     // the default
            J16NativeCarryTests.Prop<GrabbableObject>("Airhorn", new Vector3(0, 1.4f, 1f));
            J16NativeCarryTests.Run(host, 40, "E");
            host.Frame("Tab");
            host.Frames(30);
            Assert.True(Controller.Instance.CaseOpen);
            Assert.NotNull(GameObject.Find("Case item " + Controller.Instance.State.Items.FindIndex(i => i.IsNative)));
            // A sent request fails at once in the stand-in and the plug-in logs "Wiki icon unavailable: …".
            Assert.DoesNotContain(host.Log, l => l.Contains("Wiki icon"));
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void TheSplitDialogHalvesAmmoAndTheHostRefusesAWholeStack()
    {
        var host = OpenCase();
        try
        {
            var state = Session.Instance.Players[0];
            var ammo = state.Items.First(i => i.Kind == "Handgun ammo");
            ClickAt(host, Item(ammo));            // one click opens the item's commands
            ClickButton(host, "Split");
            ClickButton(host, "+");               // the dialog starts at half: 15, now 16
            ClickButton(host, "Split");
            Assert.Equal("Ammo split", Controller.Instance.Notice);
            Assert.Equal(new[] { 14, 16 }, state.Items.Where(i => i.Kind == "Handgun ammo").Select(i => i.Count).OrderBy(c => c));
            Session.Request("splitammo", ammo.Count, default, ammo.CaseId);
            host.Frame();
            Assert.Equal("Cannot split ammo: check amount and free case space", Controller.Instance.Notice);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void MovesSwapOnlyAnExactlyCoveredItemThatFitsTheOldPlace()
    {
        var state = new Loadout();
        state.Items.Clear();
        state.Add("Handgun", 1); state.Add("Handgun ammo", 10); state.Add("Green herb", 1); state.Add("Red herb", 1);
        var (gun, ammo, green, red) = (state.Items[0], state.Items[1], state.Items[2], state.Items[3]);
        var (greenAt, redAt) = ((green.X, green.Y), (red.X, red.Y));
        Assert.False(InventoryActions.MoveOrSwap(state, ammo, state.CaseWidth - 1, 0, false));   // past the right edge
        Assert.False(InventoryActions.MoveOrSwap(state, gun, ammo.X, ammo.Y, false));             // over several items
        Assert.True(InventoryActions.MoveOrSwap(state, green, red.X, red.Y, false));              // same footprint: swap
        Assert.Equal((greenAt, redAt), ((red.X, red.Y), (green.X, green.Y)));
        var ammoAt = (ammo.X, ammo.Y);
        Assert.True(InventoryActions.MoveOrSwap(state, ammo, red.X, red.Y, true));               // upright ammo onto red: red turns
        Assert.Equal((ammoAt.X, ammoAt.Y, true), (red.X, red.Y, red.Rotated));
        Assert.False(InventoryActions.MoveOrSwap(state, ammo, green.X, green.Y, true, allowSwap: false));
    }
}
