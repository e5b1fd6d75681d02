/*
 * Checks the rifle scope: aiming opens ScopeView, the wheel zooms, and an infrared scope is
 * combined and detached as a case item. The setup sets a default TextMeshPro font and an HDRP
 * pipeline asset, buys the rifle, loads five rounds into slot 2 and equips it. Stop clears those
 * statics again. The zoom caption is read by scanning every TextMeshProUGUI for text ending in
 * "x". Thermal grading is observed through ComputeLUTHash on an HDCamera wrapping the player's
 * camera. Pure ScopeRules checks pin zoom bounds, sensitivity and eligibility.
 */
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using RE4Company.Example;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J9: a scoped rifle shows the scope when aimed, the wheel zooms, an infrared scope grades the view.</summary>
public class J09ScopeTests
{
    /// <summary>The game ships a TextMeshPro default font and renders with HDRP; the Rifle and a scope were bought.</summary>
    static GameHost Start(bool infrared = false)
    {
        var host = new GameHost();
        host.LoadPlugin();
        host.BuildScene();
        // These globals are set before any frames run, so the scope caption and grading code have
        // a font and a pipeline when they first build.
        TMP_Settings.defaultFontAsset = ScriptableObject.CreateInstance<TMP_FontAsset>();
        GraphicsSettings.currentRenderPipeline = new HDRenderPipelineAsset();
        host.Frames(3);
        var state = Session.Instance.Players[0];
        // Loaded[2] = 5 fills the rifle's magazine, weapon index 2, before it is equipped.
        state.Add("Rifle", 1); state.Loaded[2] = 5;
        if (infrared) state.Add(ThermalScopes.Kind, 1);
        Session.Request("equip", 2);
        host.Frames(3);
        return host;
    }

    /// <summary>
    /// The font and pipeline are process-wide statics, so they are reset after Quit or later tests
    /// would inherit them.
    /// </summary>
    static void Stop(GameHost host) { host.Quit(); TMP_Settings.defaultFontAsset = null!; GraphicsSettings.currentRenderPipeline = null!; }

    /// <summary>
    /// Returns the first on-screen text ending in "x", such as "2.0x" or "IR 2.0x", or "" when no
    /// caption exists.
    /// </summary>
    static string Caption => Object.FindObjectsOfType<TextMeshProUGUI>().Select(t => t.text).FirstOrDefault(t => t.EndsWith("x")) ?? "";
    static void Aim(GameHost host, int frames) { for (int i = 0; i < frames; i++) host.Frame("MouseRight"); }

    [Fact]
    public void AimingTheRifleOpensTheScopeAndTheWheelZooms()
    {
        var host = Start();
        try
        {
            host.Frame();
            Assert.False(ScopeView.Active);
            Aim(host, 2);
            Assert.True(ScopeView.Active);
            Assert.Equal("2.0x", Caption);
            // While aiming, WheelUp zooms the scope from 2.0x to 3.0x instead of changing weapons,
            // so the weapon stays 2.
            J08WeaponSwitchTests.Wheel(host, 120, "MouseRight");   // ScopeZoomIn, not PreviousWeapon
            Aim(host, 30);
            Assert.Equal("3.0x", Caption);
            Assert.Equal(2, Controller.Instance.State.Weapon);
            // The camera's field of view must match ScopeRules.FieldOfView(3) to one decimal
            // place.
            Assert.Equal(ScopeRules.FieldOfView(3), host.Player.gameplayCamera.fieldOfView, 1);
        }
        finally { Stop(host); }
    }

    [Fact]
    public void InfraredScopeAttachesGradesTheViewAndComesOff()
    {
        var host = Start(infrared: true);
        try
        {
            var state = Controller.Instance.State;
            var rifle = state.Items.First(i => i.Kind == "Rifle");
            // The mix request takes both CaseIds joined by "|"; success sets ThermalScope on the
            // rifle record.
            Session.Request("mix", 0, default, rifle.CaseId + "|" + state.Items.First(i => i.Kind == ThermalScopes.Kind).CaseId);  // case "Attach scope"
            Assert.Equal("Items combined", Controller.Instance.Notice);
            Assert.True(rifle.ThermalScope);

            var pipeline = new HDRenderPipeline(); var view = new HDCamera { camera = host.Player.gameplayCamera };
            int plain = pipeline.ComputeLUTHash(view);
            Aim(host, 2);
            Assert.Equal("IR 2.0x", Caption);
            Assert.True(Object.FindObjectOfType<CustomPassVolume>().gameObject.activeSelf);
            // The hash differs from the unaimed value only while the thermal grade is applied.
            Assert.NotEqual(plain, pipeline.ComputeLUTHash(view));     // thermal LUT swapped in while grading
            Assert.Equal(TonemappingMode.None, view.volumeStack.GetComponent<Tonemapping>().mode.value);   // and given back
            // Three frames without MouseRight end the aim, and the hash returns to the plain
            // value.
            host.Frames(3);
            Assert.Equal(plain, pipeline.ComputeLUTHash(view));

            Session.Request("scopedetach", 0, default, rifle.CaseId);    // case "Remove scope"
            Assert.Equal("Infrared scope removed", Controller.Instance.Notice);
            Assert.False(rifle.ThermalScope);
            Assert.Equal(1, Controller.Instance.State.Count(ThermalScopes.Kind));
        }
        finally { Stop(host); }
    }

    [Fact]
    public void ScopedLookTurnsSlowerByTheZoom()
    {
        var host = Start();
        try
        {
            // Measures the yaw change over one frame with the given keys, using DeltaAngle so a
            // wrap past 360 does not distort it.
            float Turn(params string[] keys) { float before = host.Player.transform.eulerAngles.y; host.Frame(keys); return Mathf.DeltaAngle(before, host.Player.transform.eulerAngles.y); }
            float free = Turn("Look:10,0");
            Assert.NotEqual(0, free);
            Aim(host, 2);
            Assert.Equal(free * ScopeRules.Sensitivity(2), Turn("MouseRight", "Look:10,0"), 3);
            // Zoom steps are clamped: stepping down at 2 stays 2, a value of 15 with a maximum of
            // 4 gives 4, and a NaN zoom clamps to 2.
            Assert.Equal(2, ScopeRules.Step(2, 2, -1));     // zoom stays within 2..6, 2..4 for the mine thrower
            Assert.Equal(4, ScopeRules.Step(15, 4, 1));
            Assert.Equal(2, ScopeRules.Clamp(2, float.NaN));
            Assert.False(ScopeRules.Eligible(0, true, true, true, false, false, false));  // the handgun has no scope
            // Index 2 is eligible by itself, but setting the sixth flag to true refuses the scope.
            Assert.False(ScopeRules.Eligible(2, true, true, true, false, true, false));   // nor while reloading
        }
        finally { Stop(host); }
    }

    [Fact]
    public void RemovingAScopeThatIsNotThereIsRefused()
    {
        var host = Start();
        try
        {
            var rifle = Controller.Instance.State.Items.First(i => i.Kind == "Rifle");
            // The rifle has no scope, so the request is refused and only the asserted notice
            // changes.
            Session.Request("scopedetach", 0, default, rifle.CaseId);
            Assert.Equal("Cannot remove scope: case space is required", Controller.Instance.Notice);
            host.Frames(3);
            Session.Request("mix", 0, default, rifle.CaseId + "|" + Controller.Instance.State.Items.First(i => i.Kind == "Handgun ammo").CaseId);
            Assert.Equal("These selected items cannot be combined", Controller.Instance.Notice);
        }
        finally { Stop(host); }
    }
}
