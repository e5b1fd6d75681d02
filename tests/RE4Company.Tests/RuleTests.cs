/*
 * Unit-checks the pure rules that the job tests rely on, without starting a host: packing the
 * attaché case, sale and ammo prices, knife wear, splitting and mixing items, aligning a weapon to
 * its target, and keeping motion and scope values in range. Each test builds a fresh Loadout or
 * calls static rule classes directly, so the tests share no state.
 */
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
        // Every pair of packed items is checked for overlapping rectangles.
        for (int i = 0; i < items.Length; i++)
            for (int j = i + 1; j < items.Length; j++)
                Assert.False(InventoryActions.Rect(items[i].X, items[i].Y, items[i].Size.Width, items[i].Size.Height,
                    items[j].X, items[j].Y, items[j].Size.Width, items[j].Size.Height));
        // The clone keeps the same case id, and the sort refuses a case with a repeated id.
        state.Items.Add(state.Items[0].Clone());  // repeated case id
        Assert.False(CaseSort.Apply(state));
    }

    [Fact]
    public void SalePricesScaleWithUpgradesAndRefuseOverflow()
    {
        // With the flag set, 5 upgrades lift 100 to 125; without it the base price stands; 99
        // upgrades stop at double, 200; a price of -1 is passed through unchanged.
        Assert.Equal(125, ContentRules.SalePrice(100, 5, true));
        Assert.Equal(100, ContentRules.SalePrice(100, 5, false));
        Assert.Equal(200, ContentRules.SalePrice(100, 99, true));
        Assert.Equal(-1, ContentRules.SalePrice(-1, 0, true));
        // Crediting 1 to int.MaxValue would overflow, so it is refused.
        Assert.False(ContentRules.CanCredit(int.MaxValue, 1));
        var state = new Loadout { Pesetas = 0 };
        // Starting from 0 pesetas, selling all handgun ammo credits the buy price times the count;
        // a second sale has nothing left and fails.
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
        // A hit on a box returns false and leaves durability unchanged.
        Assert.False(KnifeRules.SuccessfulHit(knife, true));
        Assert.Equal(before, knife.KnifeDurability);
        bool hit = KnifeRules.SuccessfulHit(knife);
        // A normal hit lowers durability only when it counts as a hit and the knife's wear is
        // above zero.
        Assert.Equal(KnifeRules.Wear(knife) > 0 && hit, knife.KnifeDurability < before);
    }

    [Fact]
    public void AmmoSplitsLeaveOneBehindAndHerbsMix()
    {
        var state = new Loadout();
        var pile = state.Items.First(i => i.Kind == "Handgun ammo");
        // Splitting off the whole pile is refused, because one must be left behind; splitting 10
        // from the pile leaves piles of 10 and 20.
        Assert.False(InventoryActions.SplitAmmo(state, pile.CaseId, pile.Count));
        Assert.True(InventoryActions.SplitAmmo(state, pile.CaseId, 10));
        Assert.Equal(new[] { 10, 20 }, state.Items.Where(i => i.Kind == "Handgun ammo").Select(i => i.Count).OrderBy(c => c));
        state.Add("Green herb", 1); state.Add("Red herb", 1);
        // A green and a red herb mix into one mixed herb; no red herb remains, so a second mix
        // fails.
        Assert.True(state.Mix());
        Assert.Equal(1, state.Count("Mixed herbs"));
        Assert.Equal(0, state.Count("Red herb"));
        Assert.False(state.Mix());
    }

    [Fact]
    public void AimAlignmentTurnsTheMuzzleRayOntoTheTarget()
    {
        var hand = new System.Numerics.Vector3(0, 1, 0);
        var target = new System.Numerics.Vector3(0, 1, -5);   // straight behind a weapon that points along +z
        var muzzle = new System.Numerics.Vector3(.05f, .1f, .3f);
        var rotation = AimMath.Align(hand, target, muzzle, System.Numerics.Vector3.Zero, System.Numerics.Quaternion.Identity, 1f);
        // The muzzle's sideways and vertical offsets are applied from the hand; its forward offset
        // is left out of the origin.
        var origin = hand + System.Numerics.Vector3.Transform(new System.Numerics.Vector3(muzzle.X, muzzle.Y, 0), rotation);
        var forward = System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitZ, rotation);
        // The rotated forward axis must point from that origin to the target behind the weapon, to
        // within a cosine of 0.9999.
        Assert.True(System.Numerics.Vector3.Dot(forward, System.Numerics.Vector3.Normalize(target - origin)) > .9999f);
    }

    [Fact]
    public void MotionAndScopeRulesStayInRange()
    {
        Assert.Equal(7.5f, MotionRules.AdvanceLadder(0, .5f, 2, 30), 3);
        Assert.Equal(5.5f, MotionRules.AdvanceLadder(28, .5f, 2, 30), 3);   // wraps at the last frame
        Assert.Equal(28f, MotionRules.AdvanceLadder(28, 3f, 2, 30));        // a jump leaves the frame
        Assert.Equal(2f, MotionRules.CrouchDrop(0, .5f));                   // clamped to full crouch
        Assert.Equal(1f, MotionRules.Progress(5, 0, 0));
        int rifle = System.Array.FindIndex(WeaponSpec.All, w => w.Name == "Rifle");
        // A NaN zoom clamps to the rifle's minimum, and stepping up from the maximum stays at the
        // maximum.
        Assert.Equal(ScopeRules.Minimum(rifle), ScopeRules.Clamp(rifle, float.NaN));
        Assert.Equal(ScopeRules.Maximum(rifle), ScopeRules.Step(rifle, ScopeRules.Maximum(rifle), 1));
        // Zoom 1 gives a 50° field of view, and an infinite input gives a sensitivity of 0.5.
        Assert.Equal(50f, ScopeRules.FieldOfView(1), 3);
        Assert.Equal(.5f, ScopeRules.Sensitivity(float.PositiveInfinity));
    }
}
