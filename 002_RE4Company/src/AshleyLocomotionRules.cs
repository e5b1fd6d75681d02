/*
 * Pure rules for the companion's body size, crouching, fleeing and speed. Also a swept-circle test
 * that gives how far a move can go before it touches another actor.
 */
using System;

namespace RE4Company;

public static class AshleyLocomotionRules
{
    public const float Radius = 0.27f;
    public const float StandingHeight = 2.05f;
    public const float CrouchingHeight = 1.30f;
    public const float QuietRadius = 24f;

    public static bool Quiet(bool dogAlive, bool sameArea, float distance)
        => dogAlive && sameArea && distance <= QuietRadius;

    /// <summary>
    /// &amp;&amp; binds tighter than ||: she crouches if a dog is near or her head is blocked, or
    /// if standing is blocked ahead while a crouched body fits.
    /// </summary>
    public static bool Crouch(bool dogNear, bool headBlocked,
        bool standingAheadBlocked, bool crouchedAheadClear)
        => dogNear || headBlocked || standingAheadBlocked && crouchedAheadClear;

    public static bool HearMovement(bool crouching, float speed)
        => !crouching && speed > 0.15f;

    public static float Speed(float following, bool fleeing, bool crouching, float scale)
        => crouching ? Math.Min(following, 1.1f * scale) : fleeing ? Math.Max(following, 4.8f * scale) : following;

    public static (float X, float Y, float Z) Column(float x, float z, float fromY, float toY, float progress)
        => (x, fromY + (toY - fromY) * Math.Clamp(progress, 0f, 1f), z);

    /// <summary>
    /// The flee gap is 18 for a dangerous pursuing threat, 12 for any other dangerous threat and 4
    /// otherwise; an unsensed threat never triggers it.
    /// </summary>
    public static bool Flee(bool dangerous, bool sensed, float gap, bool pursuing)
        => sensed && gap < (dangerous ? pursuing ? 18f : 12f : 4f);

    /// <summary>
    /// (x, z) is the start relative to the actor's centre and (dx, dz) is the move; the result is
    /// the fraction of the move before touching radius. Example: start (-2,0), move (4,0), radius 1
    /// gives (8-4)/16 = 0.25. Moving away or not moving gives 1, and starting inside gives 0.
    /// </summary>
    public static float ActorFraction(float x, float z, float dx, float dz, float radius)
    {
        float along = x * dx + z * dz;
        float span = dx * dx + dz * dz;
        float distance = x * x + z * z - radius * radius;
        if (span < 0.000001f || along >= 0f)
            return 1f;
        if (distance <= 0f)
            return 0f;
        float discriminant = along * along - span * distance;
        return discriminant <= 0f ? 1f : Math.Clamp((-along - (float)Math.Sqrt(discriminant)) / span, 0f, 1f);
    }
}
