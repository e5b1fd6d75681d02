/*
 * Turns health, ammo and reload timing into HUD values, and hides a changing set of objects while
 * remembering each one's earlier visibility. HudRules is pure arithmetic. HudVisibilityMask keeps
 * per-target state across Apply calls until Restore hands every live target back its saved state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace RE4Company;

public static class HudRules
{
    public static float Health(int health, int maximum = 100) =>
        Math.Clamp(health, 0, maximum) / (float)maximum;

    /// <summary>
    /// Returns 2 at or below a quarter of maximum, 1 at or below half, otherwise 0; health 30 of
    /// 100 gives 1.
    /// </summary>
    public static int Condition(int health, int maximum = 100) =>
        health <= maximum * 0.25f ? 2 : health <= maximum * 0.5f ? 1 : 0;

    public static string ConditionText(int health) => health <= 0 ? "DEAD" : Condition(health, 100) switch
    {
        2 => "DANGER",
        1 => "CAUTION",
        _ => "FINE",
    };

    public static string Magazine(int amount) => Math.Clamp(amount, 0, 999)
        .ToString("D2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Elapsed fraction of the reload, clamped to 0..1: end 3, now 2, duration 2 gives 1 - 0.5 =
    /// 0.5. A non-positive duration counts as finished.
    /// </summary>
    public static float ReloadProgress(float now, float end, float duration) =>
        duration <= 0f ? 1f : Math.Clamp(1f - (end - now) / duration, 0f, 1f);
}

internal sealed class HudVisibilityMask<T> where T : class
{
    private readonly Func<T, bool> enabled;
    private readonly Func<T, bool> alive;
    private readonly Action<T, bool> set;
    private readonly Dictionary<T, bool> previous = new();

    public HudVisibilityMask(Func<T, bool> enabled, Action<T, bool> set, Func<T, bool> alive) =>
        (this.enabled, this.set, this.alive) = (enabled, set, alive);

    /// <summary>
    /// Targets that leave the set get back the state saved when first hidden, if still alive; dead
    /// ones are just forgotten.
    /// </summary>
    public void Apply(IEnumerable<T> targets)
    {
        HashSet<T> current = new(targets.Where(alive));
        foreach (T target in previous.Keys.ToArray())
            if (!alive(target) || !current.Contains(target))
            {
                if (alive(target))
                    set(target, previous[target]);
                previous.Remove(target);
            }
        foreach (T target in current)
        {
            if (!previous.ContainsKey(target))
                previous[target] = enabled(target);
            set(target, false);
        }
    }

    public void Restore() => Apply(Array.Empty<T>());
}
