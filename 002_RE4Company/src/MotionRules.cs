/*
 * Stateless math for procedural animation: ladder and gait phase, crouch drop, eased curves,
 * weapon grip and wrist offsets, and an elbow solve. Callers keep the running frame or phase and
 * pass the returned value back in on the next update. Nothing here reads game state.
 */
using System;

namespace RE4Company;

public static class MotionRules
{
	public const float StandingHeight = 2.5f;

	public const float CrouchingHeight = 1.5f;

	public static float AdvanceLadder(float frame, float travel, float sourceDistance, int maxFrame)
	{
		// A travel magnitude above 1 in one call, or one that is not finite, leaves the frame
		// unchanged.
		if (float.IsNaN(travel) || float.IsInfinity(travel) || Math.Abs(travel) > 1f)
		{
			return frame;
		}
		// Adds the travelled fraction of sourceDistance times maxFrame, then wraps; e.g. travel
		// 0.5 over distance 2 with 40 frames adds 10.
		return (frame + Math.Abs(travel) / Math.Max(0.1f, sourceDistance) * (float)maxFrame) % (float)Math.Max(1, maxFrame);
	}

	public static float CrouchDrop(float controllerHeight, float modelScale)
	{
		if (float.IsNaN(controllerHeight) || float.IsInfinity(controllerHeight))
		{
			controllerHeight = StandingHeight;
		}
		// Height is clamped to 1.5..2.5, so the drop runs 0..1 before it is divided by scale; e.g.
		// height 1.5 at scale 0.5 gives 2.
		return (StandingHeight - Math.Clamp(controllerHeight, CrouchingHeight, StandingHeight)) / Math.Max(0.01f, modelScale);
	}

	public static float Progress(float now, float start, float duration)
	{
		if (duration <= 0f)
		{
			return 1f;
		}
		return Math.Clamp((now - start) / duration, 0f, 1f);
	}

	/// <summary>
	/// Weapons 1 and 2 share one set of values, 3 has its own, and any other number gets the third
	/// set; aiming moves the grip further forward and lower.
	/// </summary>
	public static (float offset, float forward, float downward) Grip(int weapon, bool aiming)
	{
		bool sharedGrip = weapon == 1 || weapon == 2;
		if (!aiming)
		{
			return (offset: -0.18f, forward: sharedGrip ? 1.36f : ((weapon == 3) ? 1.3f : 1.26f), downward: sharedGrip ? (-0.03f) : ((weapon == 3) ? (-0.13f) : (-0.23f)));
		}
		return (offset: -0.17f, forward: 1.45f, downward: sharedGrip ? (-0.11f) : ((weapon == 3) ? (-0.23f) : (-0.37f)));
	}

	public static (float x, float y, float z) Wrist => (x: 0f, y: 0f, z: 0f);

	public static (float x, float y, float z) SupportWrist(int weapon)
	{
		return (x: -0.055f, y: -0.02f, z: weapon == 1 || weapon == 2 ? 0.25f : ((weapon == 3) ? 0.16f : (-0.005f)));
	}

	public static float Smooth(float t)
	{
		t = Math.Clamp(t, 0f, 1f);
		return t * t * (3f - 2f * t);
	}

	public static float AdvanceGait(float phase, float distance, float dt, float crouch)
	{
		if (dt <= 0f || distance <= 0f)
		{
			return phase;
		}
		crouch = Math.Clamp(crouch, 0f, 1f);
		float stride = 1.55f - 0.55f * crouch;
		float maxRate = 1.15f - 0.3f * crouch;
		// Phase advances in radians by the strides covered, capped at maxRate cycles per second;
		// the stride shrinks from 1.55 standing to 1.0 fully crouched.
		return phase + Math.Min(distance / stride, dt * maxRate) * ((float)Math.PI * 2f);
	}

	public static (float sway, float bob) FootStep(float phase, float weight, float crouch)
	{
		crouch = Math.Clamp(crouch, 0f, 1f);
		weight = Math.Clamp(weight, 0f, 1f);
		// Only the positive half of the cosine lifts, so bob stays zero for half of each cycle
		// while sway runs the whole cycle.
		float lift = Math.Max(0f, (float)Math.Cos((double)phase));
		return (sway: (float)Math.Sin((double)phase) * (0.23f - 0.155f * crouch) * weight, bob: lift * lift * (0.045f - 0.025f * crouch) * weight);
	}

	public static float Strike(float progress, float contact)
	{
		progress = Math.Clamp(progress, 0f, 1f);
		if (!(progress <= contact))
		{
			// Smoothstep rises to 1 at the contact point, then falls back to 0 at progress 1.
			return 1f - Smooth((progress - contact) / (1f - contact));
		}
		return Smooth(progress / contact);
	}

	public static float ElbowAlong(float upper, float lower, float reach)
	{
		// Law of cosines: how far along the reach line the elbow projects from the upper segment's
		// root, for the given segment lengths.
		return (upper * upper - lower * lower + reach * reach) / (2f * Math.Max(0.0001f, reach));
	}
}
