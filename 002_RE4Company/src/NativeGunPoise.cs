/*
 * Tracks per-enemy damage and stagger. FractionalDamageLedger turns fractional damage into whole
 * points and carries the remainder. NativeGunPoise builds a decaying poise value from distinct
 * shots, reports a stagger when it crosses a threshold, and then ignores build-up for 3.5 s.
 */
using System;
using System.Collections.Generic;

namespace RE4Company
{
    public sealed class FractionalDamageLedger
    {
        readonly Dictionary<ulong, double> fractions = new();

        public int Apply(ulong enemy, double damage)
        {
            if (double.IsNaN(damage) || double.IsInfinity(damage) || damage <= 0) return 0;
            fractions.TryGetValue(enemy, out var carried);
            var total = carried + damage;
            // The 1E-9 nudge lets sums that land just under a whole number count as that number,
            // and the clamp keeps the overshoot from leaving a negative carry. Damage 0.4 then 0.7
            // returns 0 and carries 0.4, then returns 1 and carries about 0.1.
            var whole = (int)Math.Min(int.MaxValue, Math.Floor(total + 1E-9));
            fractions[enemy] = Math.Max(0, total - whole);
            return whole;
        }

        public void Forget(ulong enemy) => fractions.Remove(enemy);
        public void Clear() => fractions.Clear();
    }

    public sealed class NativeGunPoise
    {
        sealed class State
        {
            public double Poise;
            public float Last;
            public float Recover;
            public readonly HashSet<long> Seen = new();
            public readonly Queue<long> Order = new();
        }

        readonly Dictionary<ulong, State> states = new();

        public bool Impact(ulong enemy, long shot, float now, float interval, string family, double force, bool resistant)
        {
            if (!states.TryGetValue(enemy, out var state)) states.Add(enemy, state = new State { Last = now });
            // A repeated shot id is ignored. Only the latest 64 ids are remembered, and ids are
            // recorded even during recovery.
            if (!state.Seen.Add(shot)) return false;
            state.Order.Enqueue(shot);
            if (state.Order.Count > 64) state.Seen.Remove(state.Order.Dequeue());
            if (now < state.Recover) return false;
            state.Poise = Math.Max(0, state.Poise - Math.Max(0, now - state.Last) * .35);
            state.Last = now;
            // Shotgun gives 1.5, blast 2, and an interval under 0.2 gives 0.12. Otherwise the
            // value is 0.35 + 0.2 per force, up to 1.5, so force 2 gives 0.75 and four quick hits
            // reach 3.
            var credit = family == "shotgun" ? 1.5 : family == "blast" ? 2.0 : interval < .2f ? .12 : Math.Min(1.5, .35 + Math.Max(0, force) * .2);
            state.Poise += credit;
            if (state.Poise < (resistant ? 5 : 3)) return false;
            state.Poise = 0;
            state.Recover = now + 3.5f;
            return true;
        }

        public void Forget(ulong enemy) => states.Remove(enemy);
        public void Clear() => states.Clear();
    }
}
