/*
 * Ladder yaw offset: 0 when going up, 180 when going down.
 */
namespace RE4Company;

public static class AshleyLadderRules
{
    public static float YawOffset(bool up) => up ? 0f : 180f;
}
