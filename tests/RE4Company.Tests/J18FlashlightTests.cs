/*
 * Checks lighting in two parts. The plug-in's built-in beam is two lights, RE4 focused beam and
 * RE4 soft spill, toggled with F and set through MercenaryLightSettings. A native battery
 * flashlight goes into the case's flashlight slot instead of the items; while it is there, its
 * bulb lights and the built-in beam is off. An ItemCharger's ChargeItem tops its battery up, and
 * the flashlightunequip request returns it to the items and relights the beam.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static RE4Company.Tests.J16NativeCarryTests;

namespace RE4Company.Tests;

/// <summary>J18: the built-in shoulder beam, the case's flashlight slot and charging it at the coil.</summary>
public class J18FlashlightTests
{
    /// <summary>
    /// Passing true includes inactive objects, so a beam light is found even while switched off.
    /// </summary>
    static Light Beam(string name) => Object.FindObjectsOfType<Light>(true).Single(l => l.name == name);

    /// <summary>A native battery flashlight with its bulb, as the game spawns one.</summary>
    static FlashlightItem Flashlight(Vector3 at, float charge)
    {
        var light = Prop<FlashlightItem>("Pro-flashlight", at);
        light.itemProperties.requiresBattery = true; light.itemProperties.batteryUsage = 300;
        // The battery starts at the given charge, which ChargeLabel reports as a percentage, so
        // 0.3 shows as 30%.
        light.insertedBattery = new Battery(false, charge);
        light.flashlightBulb = new GameObject("Bulb").AddComponent<Light>();
        light.flashlightBulb.transform.SetParent(light.transform, false);
        return light;
    }

    [Fact]
    public void FlashlightKeyTogglesTheBuiltInBeam()
    {
        var host = Start();
        try
        {
            var core = Beam("RE4 focused beam");
            Assert.True(core.enabled && Beam("RE4 soft spill").enabled);
            Assert.Equal(90f, core.intensity);
            host.Frame("F"); host.Frames(2);
            Assert.False(Controller.Instance.State.FlashlightEnabled);
            Assert.False(core.enabled);
            host.Frame("F"); host.Frames(2);
            Assert.True(core.enabled);
            MercenaryLightSettings.Intensity.Value = 200f; host.Frames(2);
            // An intensity setting of 200 yields 150 on the beam, not 200. ResetDefaults restores
            // 90 and then clears itself.
            Assert.Equal(150f, core.intensity);
            MercenaryLightSettings.ResetDefaults.Value = true; host.Frames(2);
            Assert.Equal(90f, core.intensity);
            Assert.False(MercenaryLightSettings.ResetDefaults.Value);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void CarriedFlashlightTakesTheSlotLightsTheBeamAndChargesAtTheCoil()
    {
        var host = Start();
        try
        {
            var light = Flashlight(new Vector3(0, 1.4f, 1f), .3f);
            Run(host, 40, "E");
            Assert.Equal(light.NetworkObjectId, Controller.Instance.State.Flashlight?.NativeId);
            // While in the slot, the flashlight is neither a case item nor held in hand.
            Assert.DoesNotContain(Controller.Instance.State.Items, i => i.IsNative);
            Assert.Null(host.Player.currentlyHeldObjectServer);
            Assert.True(light.isBeingUsed && light.flashlightBulb.enabled);
            Assert.False(Beam("RE4 focused beam").enabled);
            Assert.Equal("30%", MercenaryLights.ChargeLabel);

            var coil = new GameObject("ChargeStation").AddComponent<ItemCharger>();
            coil.transform.position = new Vector3(1, 0, 0);
            // ChargeItem is called directly. The label reads Charging until the charge completes
            // over the next 60 frames.
            coil.ChargeItem();
            Assert.Equal("Charging", MercenaryLights.ChargeLabel);
            Run(host, 60);
            Assert.Equal(1f, light.insertedBattery.charge, 2);   // full, less the lit beam's drain since
            Assert.Equal("100%", MercenaryLights.ChargeLabel);

            Session.Request("flashlightunequip"); Run(host, 3);
            Assert.Null(Controller.Instance.State.Flashlight);
            Assert.Contains(Controller.Instance.State.Items, i => i.IsNative && i.NativeId == light.NetworkObjectId);
            Assert.True(Beam("RE4 focused beam").enabled);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void OnlyAFlashlightGoesIntoTheFlashlightSlot()
    {
        var host = Start();
        try
        {
            Prop<GrabbableObject>("Airhorn", new Vector3(0, 1.4f, 1f));
            Run(host, 40, "E");
            var horn = Controller.Instance.State.Items.Single(i => i.IsNative);
            // Equipping the horn's case record by CaseId is refused with a notice and leaves the
            // slot empty.
            Session.Request("flashlightequip", 0, default, horn.CaseId); Run(host, 2);
            Assert.Equal("This item has no supported flashlight adapter or is not owned by you", Controller.Instance.Notice);
            Assert.Null(Controller.Instance.State.Flashlight);
        }
        finally { host.Quit(); }
    }
}
