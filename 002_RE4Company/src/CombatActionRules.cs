/*
 * Pure boolean gates: a kick needs every precondition true at once, and movement stays locked only
 * while the kick's age is within [0, duration).
 */
namespace RE4Company;

/// <summary>Pure action-state rules for kick movement restraint.</summary>
public static class CombatActionRules
{
    public static bool CanKick(bool character, bool alive, bool blocked, bool busy, bool target)
        => character && alive && !blocked && !busy && target;

    public static bool MovementLocked(string action, float age, float duration)
        => action == "kick" && duration > 0f && age >= 0f && age < duration;
}
