using System.Linq;
using Xunit;

namespace RE4Company.Tests;

/// <summary>Rules of the case, the shop and the knife that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void CaseSortPacksEverythingWithoutOverlapOrRefuses()
    {
        var state = new Loadout();
        state.Add("Shotgun", 1); state.Add("Rifle ammo", 10);
        Assert.True(CaseSort.Apply(state));
        var items = state.Items.ToArray();
        for (int i = 0; i < items.Length; i++)
            for (int j = i + 1; j < items.Length; j++)
                Assert.False(InventoryActions.Rect(items[i].X, items[i].Y, items[i].Size.Width, items[i].Size.Height,
                    items[j].X, items[j].Y, items[j].Size.Width, items[j].Size.Height));
        state.Items.Add(state.Items[0].Clone());  // repeated case id
        Assert.False(CaseSort.Apply(state));
    }

    [Fact]
    public void SalePricesScaleWithUpgradesAndRefuseOverflow()
    {
        Assert.Equal(125, ContentRules.SalePrice(100, 5, true));
        Assert.Equal(100, ContentRules.SalePrice(100, 5, false));
        Assert.Equal(200, ContentRules.SalePrice(100, 99, true));
        Assert.Equal(-1, ContentRules.SalePrice(-1, 0, true));
        Assert.False(ContentRules.CanCredit(int.MaxValue, 1));
        var state = new Loadout { Pesetas = 0 };
        int ammo = ShopRules.AmmoCount(state, "Handgun ammo");
        Assert.True(ShopRules.SellAllAmmo(state, "Handgun ammo", false));
        Assert.Equal(ShopRules.AmmoBuyPrice("Handgun ammo") * ammo, state.Pesetas);
        Assert.False(ShopRules.SellAllAmmo(state, "Handgun ammo", false));
    }

    [Fact]
    public void KnifeWearsPerHitButNotOnBoxes()
    {
        var state = new Loadout();
        var knife = KnifeRules.Active(state) ?? state.Items.First(KnifeRules.Is);
        float before = knife.KnifeDurability;
        Assert.False(KnifeRules.SuccessfulHit(knife, true));
        Assert.Equal(before, knife.KnifeDurability);
        bool hit = KnifeRules.SuccessfulHit(knife);
        Assert.Equal(KnifeRules.Wear(knife) > 0 && hit, knife.KnifeDurability < before);
    }

    [Fact]
    public void AmmoSplitsLeaveOneBehindAndHerbsMix()
    {
        var state = new Loadout();
        var pile = state.Items.First(i => i.Kind == "Handgun ammo");
        Assert.False(InventoryActions.SplitAmmo(state, pile.CaseId, pile.Count));
        Assert.True(InventoryActions.SplitAmmo(state, pile.CaseId, 10));
        Assert.Equal(new[] { 10, 20 }, state.Items.Where(i => i.Kind == "Handgun ammo").Select(i => i.Count).OrderBy(c => c));
        state.Add("Green herb", 1); state.Add("Red herb", 1);
        Assert.True(state.Mix());
        Assert.Equal(1, state.Count("Mixed herbs"));
        Assert.Equal(0, state.Count("Red herb"));
        Assert.False(state.Mix());
    }
}
