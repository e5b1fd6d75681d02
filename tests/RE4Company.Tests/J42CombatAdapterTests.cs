/*
 * Checks that a combat adapter registered through GameApi can take over a real handgun hit, and
 * that the plug-in's own CombatImpact.Override is consulted before any adapter. The module and
 * adapter are registered before the plug-in loads; the test then aims, fires while holding aim,
 * keeps aiming while the shot resolves, and reads what the adapter was asked and how much health
 * the enemy kept.
 */
using System;
using System.Collections.Generic;
using RE4Company.Example;
using ResidentEvil.API;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J42: combat adapters and the CombatImpact hooks on a real shot.</summary>
public class J42CombatAdapterTests
{
    /// <summary>
    /// Wraps a lambda so a test can decide the claim and record the context it was given.
    /// </summary>
    sealed class Adapter(Func<DamageContext, bool> handle) : ICombatAdapter { public bool TryHandle(DamageContext c) => handle(c); }

    [Fact]
    public void AdapterThatClaimsAGunHitStopsNativeDamage()
    {
        GameApi.ResetForTests();
        var module = GameApi.RegisterModule("guard", "Guard", "1");
        var asked = new List<DamageContext>();
        GameApi.RegisterCombatAdapter(module, new Adapter(c => { asked.Add(c); return true; }));
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            var enemy = J05Level.Land(host);
            host.Frames(3);
            host.Frame("MouseRight");
            host.Frame("MouseRight", "MouseLeft");
            J05Level.Hold(host, 30, "MouseRight");
            var claim = Assert.Single(asked);
            Assert.Equal("re4:handgun", claim.WeaponId);
            Assert.Same(enemy, claim.Enemy);
            // The enemy keeps its health because the adapter returned true for the hit.
            Assert.Equal(20, enemy.enemyHP);
            // The plug-in's own override is asked before any adapter.
            int overridden = 0;
            // The override counts its calls and returns true; because the adapter list stays at
            // one entry, the adapter was not asked for this shot.
            CombatImpact.Override = (client, e, damage, direction, point, kind) => ++overridden > 0;
            host.Frame("MouseRight", "MouseLeft");
            J05Level.Hold(host, 30, "MouseRight");
            Assert.Equal(1, overridden);
            Assert.Single(asked);
            Assert.Equal(20, enemy.enemyHP);
        }
        finally { CombatImpact.Override = null!; J05Level.Quit(host); GameApi.ResetForTests(); }
    }
}
