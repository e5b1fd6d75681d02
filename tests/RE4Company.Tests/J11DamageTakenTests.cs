using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J11: a hit on the RE4 character is softened by the vest and plays a hurt reaction and voice; death has its own voice.</summary>
public class J11DamageTakenTests
{
    /// <summary>Starts the host with a second peer in the lobby whose reply channel records every broadcast.</summary>
    static GameHost Start(out List<Packet> heard)
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        var packets = heard = new List<Packet>();
        var peer = new CustomMessagingManager();
        peer.RegisterNamedMessageHandler("re4company.overhaul.reply.v2", (sender, reader) =>
        {
            reader.ReadValueSafe(out int length); var bytes = new byte[length]; reader.ReadBytes(ref bytes, length);
            packets.Add(UiDataJson.Read<Packet>(Encoding.UTF8.GetString(bytes), "test"));
        });
        CustomMessagingManager.Peers[1] = peer;
        host.Network.ConnectedClientsIds = new List<ulong> { 0, 1 };
        host.Frames(3);
        return host;
    }

    static void Stop(GameHost host) { host.Quit(); CustomMessagingManager.Peers.Remove(1); }

    [Fact]
    public void VestSoftensAHitThatPlaysAHurtReactionAndVoice()
    {
        var host = Start(out var heard);
        try
        {
            Session.Instance.Players[0].TacticalVest = true;   // bought at the Merchant
            host.Player.DamagePlayer(20, force: new Vector3(0, 0, 5));   // pushed forward: hit from behind
            Assert.Equal(86, host.Player.health);                         // 20 * 0.7 = 14
            Assert.Contains(heard, p => p.Op == "anim" && p.Client == 0 && p.Text == "hurt_back");
            Assert.Contains(heard, p => p.Op == "voice" && p.Client == 0 && p.Index is >= 37 and <= 39);
            Assert.Equal("hurt_back", Presentation.Get(0).Action);
        }
        finally { Stop(host); }
    }

    [Fact]
    public void DeathSpeaksOnceAndFallDamageStopsTheSprint()
    {
        var host = Start(out var heard);
        try
        {
            host.Player.isSprinting = true;
            host.Player.DamagePlayer(10, causeOfDeath: CauseOfDeath.Gravity);
            Assert.False(host.Player.isSprinting);
            host.Frames(70);                                               // the hurt voice waits 1 s
            host.Player.DamagePlayer(200, force: new Vector3(5, 0, 0));
            Assert.True(host.Player.isPlayerDead);
            host.Player.KillPlayer(Vector3.zero);                          // a second kill on the dead body stays quiet
            Assert.Single(heard, p => p.Op == "voice" && p.Index == 33);
            Assert.DoesNotContain(heard, p => p.Op == "anim" && p.Text == "hurt_left");   // no reaction once dead
        }
        finally { Stop(host); }
    }

    [Fact]
    public void ReactionFollowsTheSideOfTheHitAndVestRounds()
    {
        var host = Start(out var heard);
        try
        {
            foreach (var (force, side) in new[] { (new Vector3(0, 0, -5), "hurt_front"), (new Vector3(5, 0, 0), "hurt_left"), (new Vector3(-5, 0, 1), "hurt_right") })
            {
                host.Player.DamagePlayer(5, force: force);
                host.Frames(25);                                           // reactions are 0.35 s apart
                Assert.Equal(side, heard.Last(p => p.Op == "anim").Text);
            }
            Assert.Equal(85, host.Player.health);                          // no vest: full damage
            Assert.Equal(1, ArmorRules.Damage(1, true));                   // never below 1
            Assert.Equal(0, ArmorRules.Damage(0, true));
            Assert.Equal(4, ArmorRules.Damage(5, true));                   // 3.5 rounds up
        }
        finally { Stop(host); }
    }

    [Fact]
    public void AHarmlessHitPlaysNothing()
    {
        var host = Start(out var heard);
        try
        {
            host.Player.DamagePlayer(0, force: new Vector3(0, 0, 5));
            Assert.Equal(100, host.Player.health);
            Assert.DoesNotContain(heard, p => p.Op is "anim" or "voice");
        }
        finally { Stop(host); }
    }
}
