/*
 * Sorts a hit point on an enemy into head, leg or body by its distance to named bones found in the
 * enemy's hierarchy. The bones found for each enemy are cached until Cleanup or Clear removes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RE4Company;

public static class NativeAnatomy
{
    private static readonly Dictionary<EnemyAI, Bones> bindings = new();
    private sealed class Bones { public Transform Head; public Transform[] Legs = Array.Empty<Transform>(); }

    public static NativeHitRegion Region(EnemyAI enemy, Vector3 point)
    {
        if (!bindings.TryGetValue(enemy, out Bones bones))
        {
            // The true argument makes inactive children searchable too.
            Transform[] all = enemy.GetComponentsInChildren<Transform>(true);
            bones = new Bones
            {
                Head = all.FirstOrDefault(t => t.name == "head" || t.name == "Head" || t.name == "spine.004"),
                Legs = all.Where(t => t.name == "thigh.L" || t.name == "thigh.R" || t.name == "shin.L" || t.name == "shin.R" || t.name == "foot.L" || t.name == "foot.R").ToArray()
            };
            bindings[enemy] = bones;
        }
        // Distances are compared squared, so the head radius is about 0.45 and the leg radius
        // about 0.35. Head is tested first, so a point inside both radii counts as head.
        if (bones.Head != null && (point - bones.Head.position).sqrMagnitude < 0.20249999f) return NativeHitRegion.Head;
        if (bones.Legs.Any(t => t != null && (point - t.position).sqrMagnitude < 0.122499995f)) return NativeHitRegion.Leg;
        return NativeHitRegion.Body;
    }
    public static void Cleanup()
    {
        // Keys are copied with ToArray first because the dictionary cannot be changed while it is
        // being enumerated.
        foreach (EnemyAI enemy in bindings.Keys.Where(e => e == null || e.isEnemyDead).ToArray())
            bindings.Remove(enemy);
    }
    public static void Clear() => bindings.Clear();
}
