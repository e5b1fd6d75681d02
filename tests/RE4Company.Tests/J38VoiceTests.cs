using System;
using System.Linq;
using GameNetcodeStuff;
using RE4Company.Example;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace RE4Company.Tests;

public class J38VoiceTests
{
    readonly ITestOutputHelper output;
    public J38VoiceTests(ITestOutputHelper output) => this.output = output;

    [Fact]
    public void Explore()
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        try
        {
            host.Frames(3);
            host.Frame("B"); host.Frame();
            host.Frame("B"); host.Frame();
            host.Frames(200);
            host.Frame("B"); host.Frame();
            host.Player.DamagePlayer(10, force: Vector3.forward);
            host.Frames(70);
            host.Player.DamagePlayer(10);
            host.Frames(2);
            host.Player.KillPlayer(Vector3.zero);
            host.Frames(2);
            foreach (var s in UnityEngine.Object.FindObjectsOfType<AudioSource>(true)) output.WriteLine("src " + s.name + " " + s.clip?.name + " vol=" + s.volume + " blend=" + s.spatialBlend + " playing=" + s.isPlaying + " at " + s.transform.position);
            foreach (var l in host.Log) output.WriteLine(l);
        }
        finally { host.Quit(); }
    }
}
