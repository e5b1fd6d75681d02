/*
 * Declares two enums, AshleyMode and AshleyPairStage, whose members name states and stages; no
 * logic is attached.
 */
namespace RE4Company;

public enum AshleyMode
{
    Absent,
    Cowering,
    Following,
    Waiting,
    Collecting,
    Hurt,
    Dead,
    Climbing
}

public enum AshleyPairStage
{
    None,
    VillageLift,
    VillageCarry,
    VillageDrop,
    RegeneratorHit,
    RegeneratorFatal,
    VillageExit
}
