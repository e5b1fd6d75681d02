/*
 * Provides two array leases keyed to a minimum width of MercSlots. NativeSlotHudLease pads an
 * array out to a requested length and remembers the original so it can return it.
 * NativeSlotStorage widens an array to at least MercSlots and puts back items parked earlier. Its
 * Exit parks anything stored past the original length and then shrinks the array back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RE4Company;

public static class NativeSlotRules
{
    public const int MercSlots = 48;
    /// <summary>
    /// Example: 4 becomes 48, while 60 stays 60.
    /// </summary>
    public static int Expanded(int original) => System.Math.Max(original, MercSlots);
}

/// Reference-preserving HUD/bookkeeping lease. It owns no item slots.
public sealed class NativeSlotHudLease<T> where T : class
{
    private T[] original, expanded;

    public T[] Grow(T[] current, int count) => Grow(current, count, null);

    public T[] Grow(T[] current, int count, T fallback)
    {
        // Without a fallback, an empty array has no element to pad with, so it is returned
        // untouched.
        if (current.Length == 0 || current.Length >= count) return current;
        // Growing the lease's own expanded copy keeps the first original. For example, 4 grown to
        // 6 and then to 48 still restores the 4-entry array.
        if (current != expanded) original = current;
        T[] grown = new T[count];
        Array.Copy(current, grown, current.Length);
        T value = fallback ?? current[0];
        for (int i = current.Length; i < count; i++) grown[i] = value;
        expanded = grown;
        return grown;
    }

    public T[] Restore(T[] current)
    {
        // The original is returned only if the caller still holds the latest expanded copy.
        // Bookkeeping is cleared either way, so a second Restore returns its input unchanged.
        T[] result = original != null && current == expanded ? original : current;
        original = expanded = null;
        return result;
    }
}

/// Owner lease and item-preserving temporary slot retirement.
public sealed class NativeSlotStorage<T> where T : class
{
    /// <summary>
    /// Items taken from slots beyond the original length, keyed by the index they occupied.
    /// </summary>
    public readonly Dictionary<int, T> Parked = [];
    public int OriginalCount { get; private set; }
    public bool Expanded { get; private set; }

    public T[] Enter(T[] current)
    {
        // The original length is captured only on the first Enter, so entering again while
        // expanded keeps the true original size.
        if (!Expanded) OriginalCount = current.Length;
        // The HUD and every event path may then select the entire inventory.
        int width = Math.Max(NativeSlotRules.Expanded(current.Length),
            OriginalCount + Parked.Count);
        // Example: an original length of 4 with 2 parked items gives max(48, 6) = 48.
        Array.Resize(ref current, width);
        // Add before clearing: an exception retains the authoritative items' owner.
        foreach (KeyValuePair<int, T> item in Parked)
            if (Array.IndexOf(current, item.Value) < 0)
            {
                // A parked item goes back to its old index if that slot is free, otherwise to the
                // first empty slot. Items already present in the array are skipped.
                int index = item.Key < current.Length && current[item.Key] == null
                    ? item.Key
                    : Array.FindIndex(current, value => value == null);
                if (index < 0) throw new InvalidOperationException("No native slot available for stored item");
                current[index] = item.Value;
            }
        Parked.Clear();
        Expanded = true;
        return current;
    }

    public T[] Exit(T[] current)
    {
        if (!Expanded) return current;
        // A pickup during the lease may occupy an extension beyond the original size.
        for (int i = OriginalCount; i < current.Length; i++)
            if (current[i] != null) Parked[i] = current[i];
        Array.Resize(ref current, OriginalCount);
        Expanded = false;
        return current;
    }

    public void Prune(Func<T, bool> valid)
    {
        // The keys are copied with ToArray before removal, so the dictionary is not modified while
        // it is being enumerated.
        foreach (int key in Parked.Where(pair => !valid(pair.Value)).Select(pair => pair.Key).ToArray())
            Parked.Remove(key);
    }
}
