/*
 * Binds the feedback settings and plays a short camera kick. Impulse stores the start time on the
 * unscaled clock and a strength clamped to 0–1. Apply then adds a small pitch-and-roll rotation to
 * the given camera until the kick is 0.22 seconds old, and Clear cancels it. AudioGain returns the
 * audio multiplier, or 1 before Initialize has bound it.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RE4Company;

public static class PresentationFeedback
{
    public static ConfigEntry<float> Motion = null!;
    public static ConfigEntry<float> Audio = null!;
    public static ConfigEntry<bool> FirstPerson = null!, HealthPulse = null!;
    /// <summary>
    /// at starts at -100, so age is far past the window and Apply does nothing until the first
    /// Impulse.
    /// </summary>
    static float at = -100, amplitude;

    public static void Initialize(ConfigFile config)
    {
        Motion = config.Bind("Feedback", "CameraMotion", 0.35f, new ConfigDescription(
            "Restrained hit/melee/hurt camera feedback; zero disables it. LC adaptation.", new AcceptableValueRange<float>(0, 1)));
        FirstPerson = config.Bind("Feedback", "FirstPersonMotion", false, "Allow contextual camera feedback in first person. Off by default for motion sensitivity.");
        Audio = config.Bind("Feedback", "ContextualAudio", 1f, new ConfigDescription(
            "Multiplier for the existing quiet original exertion and nonfatal hurt clips; zero disables them. Dialogue/death and weapon sounds are unchanged.", new AcceptableValueRange<float>(0, 1)));
        HealthPulse = config.Bind("Feedback", "LowHealthPulse", true,
            "Animate the original HUD health-colour pulse; false keeps its status colour without pulsing.");
    }
    public static float AudioGain => Audio?.Value ?? 1f;

    public static void Impulse(float strength) { at = Time.unscaledTime; amplitude = Mathf.Clamp01(strength); }
    public static void Clear() { at = -100; amplitude = 0; }
    public static void Apply(Camera camera)
    {
        // Also returns before Initialize has run, and in first-person view unless FirstPerson is
        // on.
        if (Motion == null || Motion.Value <= 0 || (Plugin.UseFirstPersonView && !FirstPerson.Value)) return;
        float age = Time.unscaledTime - at;
        if (age < 0 || age >= .22f) return;
        float shape = age / .22f;
        // The envelope starts at zero, peaks early and returns to zero at the end. At age .055 the
        // shape is .25, and sin(π/4)·.75 ≈ .53; with amplitude 1 and Motion .35 that gives about
        // .186 degrees.
        float value = Mathf.Sin(shape * Mathf.PI) * (1 - shape) * amplitude * Motion.Value;
        // The kick is multiplied onto the camera's current rotation, so anything that sets the
        // rotation later in the frame replaces it.
        camera.transform.rotation *= Quaternion.Euler(-value * .8f, 0, value * .3f);
    }
}
