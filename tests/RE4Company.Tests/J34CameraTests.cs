using RE4Company.Example;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J34: the camera — over the shoulder from the original tables, first person, ADS, menu freeze, shake.</summary>
public class J34CameraTests
{
    /// <summary>One frame; the engine's LateUpdate of the player moves the game's camera.</summary>
    static void Step(GameHost host, params string[] keys) => host.Frame(keys);
    static void Hold(GameHost host, int frames, params string[] keys) { for (int i = 0; i < frames; i++) Step(host, keys); }

    /// <summary>Row 1 of the travel table ((-500, 1765, -1190) units, 0.0013600353 m each), mirrored in x.</summary>
    static readonly Vector3 Shoulder = new(.680f, 2.400f, -1.618f);

    static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.Equal(expected.x, actual.x, 2); Assert.Equal(expected.y, actual.y, 2); Assert.Equal(expected.z, actual.z, 2);
    }

    [Fact]
    public void J34_ShoulderViewAimsFirstPersonFreezesForTheCaseAndYieldsToTheGame()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            var camera = host.Player.gameplayCamera;
            host.Frames(3);
            Step(host);
            Near(Shoulder, camera.transform.position);
            Assert.Equal(50, camera.fieldOfView);
            Hold(host, 40, "MouseRight");
            Assert.InRange(camera.fieldOfView, 45, 45.2f);

            Step(host, "F5"); Step(host);
            Assert.True(Plugin.FirstPersonCamera.Value);
            Near(new Vector3(0, 1.8f, 0), camera.transform.position);
            Assert.Equal(60, camera.fieldOfView);
            Step(host, "MouseRight");
            Assert.Equal(55, camera.fieldOfView);
            Step(host, "F5"); Step(host);

            // The open case holds the view where it was, turning with the body.
            Step(host, "Tab");
            host.Player.transform.Rotate(0, 90, 0);
            Step(host);
            Assert.True(Controller.Instance!.CaseOpen);
            Near(host.Player.transform.TransformPoint(Shoulder), camera.transform.position);

            // Getting into the cruiser gives the game back its own camera.
            Step(host, "Tab"); Hold(host, 3);
            new GameObject("Cruiser").AddComponent<VehicleController>().SetPlayerInCar(host.Player);
            Near(new Vector3(0, 1.8f, 0), camera.transform.localPosition);
            Assert.Equal(60, camera.fieldOfView);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void J34_HitsShakeTheShoulderViewAndAimingCanUseFirstPerson()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            var camera = host.Player.gameplayCamera;
            host.Frames(3);
            Step(host);
            Assert.Equal(0, camera.transform.rotation.eulerAngles.z, 3);
            host.Player.DamagePlayer(5);
            Step(host);
            Assert.InRange(camera.transform.rotation.eulerAngles.z, .001f, .1f);

            // With camera motion at zero a hit leaves the view still.
            Hold(host, 30);
            PresentationFeedback.Motion.Value = 0;
            host.Player.DamagePlayer(5);
            Step(host);
            Assert.Equal(0, camera.transform.rotation.eulerAngles.z, 3);

            // First person only for the length of the aim.
            Plugin.UseFirstPersonForADS.Value = true;
            Step(host, "MouseRight"); Step(host, "MouseRight");
            Near(new Vector3(0, 1.8f, 0), camera.transform.position);
            Assert.Equal(55, camera.fieldOfView);
            Hold(host, 2);
            Near(Shoulder, camera.transform.position);

            // At the terminal the F5 key and the camera are left to the game.
            host.Player.inTerminalMenu = true;
            Step(host, "F5"); Step(host);
            Assert.False(Plugin.FirstPersonCamera.Value);
            Near(new Vector3(0, 1.8f, 0), camera.transform.localPosition);
        }
        finally { host.Quit(); }
    }
}
