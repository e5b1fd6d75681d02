/*
 * Divides each hit's damage by four for each enemy id and keeps the remainder, so small hits add
 * up instead of being rounded away.
 */
using System.Collections.Generic;

namespace RE4Company;

public sealed class QuarterDamageLedger
{
    public const int DamageDivisor = 4;
    readonly Dictionary<ulong, int> remainder = new();

    public int Apply(ulong enemy, int original)
    {
        if (original <= 0) return 0;
        // Two hits of 3 show the carry: the first returns 0 and stores 3, and the second totals 6,
        // returns 1 and stores 2. The sum is done in long so adding the remainder cannot overflow.
        long total = (long)original + (remainder.TryGetValue(enemy, out int prior) ? prior : 0);
        int left = (int)(total % DamageDivisor);
        if (left == 0) remainder.Remove(enemy);
        else remainder[enemy] = left;
        return (int)(total / DamageDivisor);
    }

    public void Forget(ulong enemy) => remainder.Remove(enemy);
    public void Clear() => remainder.Clear();
}
