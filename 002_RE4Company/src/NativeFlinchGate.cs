/*
 * Keeps one ready time per enemy id so flinches can't overlap: Claim validates the timing, refuses
 * calls that come too early, and otherwise records the next allowed time.
 */
using System.Collections.Generic;

namespace RE4Company
{
    public sealed class NativeFlinchGate
    {
        readonly Dictionary<ulong, double> ready = new();

        public bool Claim(ulong enemy, double now, float duration, float interval)
        {
            // Duration must be positive and at most 45% of interval, with a small float tolerance.
            if (!double.IsFinite(now) || !float.IsFinite(duration) || !float.IsFinite(interval) || duration <= 0 || interval <= 0 || duration > interval * .45f + .00001f) return false;
            if (ready.TryGetValue(enemy, out var until) && now < until) return false;
            // For example, duration 0.45 at interval 1 blocks this enemy until now + 1.45.
            ready[enemy] = now + duration + NativeFlinchRules.Recovery(duration, interval);
            return true;
        }
        public void Forget(ulong id) => ready.Remove(id);
        public void Clear() => ready.Clear();
    }
}
