/*
 * Holds the fixed rules for thrown grenades and eggs. It decides which item kinds can be thrown
 * and how long they live, builds the launch velocity from the aim pitch and sideways input,
 * decides whether a bounce sets off the fuse, and reports whether the hand still holds the item at
 * a given throw frame.
 */
using System;
using System.Numerics;

namespace RE4Company;

public static class OriginalGrenadeRules
{
    /// <summary>
    /// One step at thirty steps per second.
    /// </summary>
    public const float Tick = 1f / 30f;
    public const float Gravity = 20f;
    public const float Restitution = 0.5f;
    public const float SpinRestitution = -0.8f;
    public const int ReleaseFrame = 5;
    public const int RearmFrame = 25;
    public const int RepeatEndFrame = 30;
    public const int LastEndFrame = 15;

    public static bool IsGrenade(string kind)
    {
        return kind == "Hand grenade" || kind == "Incendiary grenade" || kind == "Flash grenade";
    }

    public static bool IsThrowable(string kind)
    {
        return IsGrenade(kind) || OriginalPickupRules.Egg(kind);
    }

    public static int Lifetime(string kind)
    {
        // Hand grenade gives 45; every other string, eggs and unknown kinds included, gives 300.
        return kind == "Hand grenade" ? 45 : 300;
    }

    public static Vector3 Velocity(float rx, float lateral, bool egg = false)
    {
        // rx is clamped to [-1, 1]. Above 0.1 the base vector grows to double its size at rx = 1.
        // Below -0.2 it shrinks to 0.6 times its size at rx = -1. In the band between, it is
        // pitched instead of scaled.
        rx = Math.Max(-1f, Math.Min(1f, rx));
        Vector3 velocity = egg ? new Vector3(0f, 5f, 500f) : new Vector3(0f, 30.000002f, 283.5f);
        if (rx > .1f) velocity *= rx + 1f;
        else if (rx < -.2f) velocity *= rx * .4f + 1f;
        // Neutral throws leave the prepared fifteen-degree pitch in effect.
        else velocity = Pitch(velocity, -.2617994f);
        // Sideways input replaces X, so 1 gives 15. The result is then pitched by rx times -45
        // degrees.
        velocity.X = lateral * 15f;
        return Pitch(velocity, rx * -.7853982f);
    }

    /// <summary>
    /// Rotates v about the X axis by a radians and leaves X unchanged.
    /// </summary>
    private static Vector3 Pitch(Vector3 v, float a)
    {
        float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
        return new(v.X, cos * v.Y - sin * v.Z, sin * v.Y + cos * v.Z);
    }

    public static bool ImpactFuse(string kind, float normalY, float reflectedY)
    {
        // Hand grenades never fuse on impact. Other kinds fuse on a near-flat hit (normalY above
        // 0.7) when the reflected vertical speed is over 10. Eggs also fuse on any steeper
        // surface.
        return kind != "Hand grenade" && (normalY > .7f && Math.Abs(reflectedY) > 10f
            || OriginalPickupRules.Egg(kind) && normalY <= .7f);
    }

    public static bool InHand(float frame, bool spare)
    {
        // The item is held before frame 5. With a spare, it is held again from frame 25.
        return frame < ReleaseFrame || spare && frame >= RearmFrame;
    }
}
