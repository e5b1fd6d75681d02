/*
 * Searches a bounded grid around a start point for a walkable route toward a target, spreading the
 * work across calls. Points are fetched lazily through the sampler and cached, and each candidate
 * step must pass both the height limits and the edge callback. The caller constructs the path,
 * then calls Advance with a node budget until Status leaves Waiting. On success, Points holds the
 * route in order from the first step after the start. If the goal is not reached, the path instead
 * ends at the closest node found, provided that node is meaningfully nearer.
 */
using System;
using System.Collections.Generic;

namespace RE4Company
{
    public sealed class AshleyShipPath
    {
        public const float Spacing = .5f;
        public const float Radius = 8f;
        public const float MaxDrop = 3f;

        /// <summary>
        /// Half cells of Spacing each side: 16 × 0.5 = 8, matching Radius, so Width 33 = 2 × 16 + 1
        /// with the start in the middle cell.
        /// </summary>
        const int Half = 16;
        const int Width = 33;
        readonly ShipPathPoint origin;
        readonly ShipPathPoint goal;
        readonly Func<float, float, ShipPathPoint?> sample;
        readonly Func<ShipPathPoint, ShipPathPoint, bool> edge;
        /// <summary>
        /// Nulls are cached as well, so an unwalkable cell calls the sampler only once.
        /// </summary>
        readonly Dictionary<int, ShipPathPoint?> samples = new();
        readonly Dictionary<int, float> costs = new();
        readonly Dictionary<int, int> parents = new();
        readonly HashSet<int> closed = new();
        /// <summary>
        /// Ordered by estimated total cost first; the ever-increasing serial breaks ties, so equal
        /// scores don't collapse into one set entry, and earlier entries pop first.
        /// </summary>
        readonly SortedSet<(float, int, int)> open = new();
        int serial;
        /// <summary>
        /// Closest node expanded so far, used as a partial destination when the open set runs dry.
        /// </summary>
        int best;
        float bestDistance;

        public ShipPathStatus Status { get; private set; }
        public IReadOnlyList<ShipPathPoint> Points { get; private set; } = Array.Empty<ShipPathPoint>();
        public int Expanded { get; private set; }

        public AshleyShipPath(
            ShipPathPoint start,
            ShipPathPoint target,
            Func<float, float, ShipPathPoint?> sampler,
            Func<ShipPathPoint, ShipPathPoint, bool> edgeCheck)
        {
            origin = start;
            sample = sampler;
            edge = edgeCheck;
            float dx = target.X - start.X;
            float dz = target.Z - start.Z;
            float length = ShipPathPoint.Horizontal(start, target);
            // Keeps the goal within 7 units, inside the 8-unit grid radius. For a target 14 units
            // away, scale is 0.5 and the goal lands halfway. Y is taken from the target unchanged.
            float scale = length > 7f ? 7f / length : 1f;
            goal = new(start.X + dx * scale, target.Y, start.Z + dz * scale);
            // Centre cell: 16 × 33 + 16 = 544.
            int startID = Half * Width + Half;
            samples[startID] = start;
            costs[startID] = 0f;
            best = startID;
            bestDistance = ShipPathPoint.Horizontal(start, goal);
            open.Add((bestDistance, serial++, startID));
        }

        ShipPathPoint? Sample(int id)
        {
            if (samples.TryGetValue(id, out ShipPathPoint? result)) return result;
            // Decodes the cell id: column = id % 33 and row = id / 33, shifted by Half. So 544
            // gives i = 0, j = 0, which is the origin.
            int i = id % Width - Half;
            int j = id / Width - Half;
            result = sample(
                origin.X + i * Spacing,
                origin.Z + j * Spacing);
            samples[id] = result;
            return result;
        }

        public void Advance(int budget)
        {
            while (Status == ShipPathStatus.Waiting && budget-- > 0)
            {
                if (open.Count == 0)
                {
                    // Accepts the best partial node only if it is more than 1 unit horizontally
                    // closer to the goal than the start was; otherwise the search fails.
                    Finish(bestDistance < ShipPathPoint.Horizontal(origin, goal) - 1f
                        ? best : -1);
                    return;
                }
                (float _, int _, int id) = open.Min;
                open.Remove(open.Min);
                // An id can be queued several times as its cost improves; later copies are skipped
                // once it is closed.
                if (!closed.Add(id)) continue;
                Expanded++;
                // Only the start and non-null samples are ever queued, so this value exists.
                ShipPathPoint current = Sample(id)!.Value;
                float distance = ShipPathPoint.Horizontal(current, goal);
                if (distance < bestDistance) { best = id; bestDistance = distance; }
                // Arrival tolerance is 0.4 units horizontally and 0.6 vertically.
                if (distance <= .4f && Math.Abs(current.Y - goal.Y) <= .6f)
                {
                    Finish(id);
                    return;
                }
                int column = id % Width;
                int row = id / Width;
                for (int i = -1; i <= 1; i++)
                {
                    for (int j = -1; j <= 1; j++)
                    {
                        if (i == 0 && j == 0) continue;
                        int nextColumn = column + i;
                        int nextRow = row + j;
                        if (nextColumn < 0 || nextColumn >= Width
                            || nextRow < 0 || nextRow >= Width) continue;
                        int next = nextRow * Width + nextColumn;
                        if (closed.Contains(next)) continue;
                        ShipPathPoint? nextPoint = Sample(next);
                        if (nextPoint == null) continue;
                        ShipPathPoint value = nextPoint.Value;
                        float rise = value.Y - current.Y;
                        // Steps may climb at most 0.35 units and drop at most MaxDrop (3).
                        if (rise > .35f || rise < -MaxDrop) continue;
                        // Cost is the horizontal distance plus 0.35 per unit of height change, so
                        // a 0.5 step with a 0.2 rise adds 0.57.
                        float cost = costs[id] + ShipPathPoint.Horizontal(current, value)
                            + Math.Abs(rise) * .35f;
                        if (costs.TryGetValue(next, out float known) && known <= cost) continue;
                        // The edge callback runs only after a step has proved cheaper, sparing
                        // calls for rejected steps.
                        if (!edge(current, value)) continue;
                        costs[next] = cost;
                        parents[next] = id;
                        // Priority is the cost so far plus the straight horizontal distance left.
                        open.Add((cost + ShipPathPoint.Horizontal(value, goal), serial++, next));
                    }
                }
            }
        }

        /// <summary>
        /// Walks parent links back from id. The start has no parent, so it never appears in Points.
        /// If id is the start itself, the list stays empty and the search counts as failed.
        /// </summary>
        void Finish(int id)
        {
            if (id < 0)
            {
                Status = ShipPathStatus.Failed;
                return;
            }
            var reversed = new List<ShipPathPoint>();
            while (parents.TryGetValue(id, out int parent))
            {
                reversed.Add(Sample(id)!.Value);
                id = parent;
            }
            reversed.Reverse();
            if (reversed.Count == 0)
            {
                Status = ShipPathStatus.Failed;
                return;
            }
            Points = reversed;
            Status = ShipPathStatus.Ready;
        }
    }
}
