// Stand-in for UnityEngine (engine): physics queries against the world bounds of live colliders (no simulation), colliders, rigidbody.
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezeRotation = 112 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        /// <summary>The shape's box in local space: centre and half extents.</summary>
        internal virtual (Vector3 c, Vector3 e) LocalBox => (Vector3.zero, Vector3.zero);
        Bounds Box(Func<Vector3, Vector3> toWorld)
        {
            var (c, e) = LocalBox;
            var b = new Bounds(toWorld(c), Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(toWorld(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
        public Bounds bounds => Box(transform.TransformPoint);
        internal Bounds BoundsAt(Vector3 p, Quaternion r) { var s = transform.lossyScale; return Box(v => p + r * Vector3.Scale(s, v)); }
        /// <summary>
        /// The closest point is taken on the collider's world bounding box, so for spheres,
        /// capsules and rotated shapes it can lie off the surface, unlike Unity, which uses the
        /// collider's real shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.Cast(this, ray.origin, ray.direction, maxDistance, Vector3.zero, false, out hitInfo);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override (Vector3 c, Vector3 e) LocalBox => (center, size * .5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        internal override (Vector3 c, Vector3 e) LocalBox => (center, Vector3.one * radius);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2;
        public int direction { get; set; } = 1;
        internal override (Vector3 c, Vector3 e) LocalBox { get { var e = Vector3.one * radius; e[direction] = Mathf.Max(radius, height * .5f); return (center, e); } }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2;
        public float slopeLimit { get; set; } = 45;
        /// <summary>
        /// isGrounded and velocity are plain settable values that nothing here updates, unlike
        /// Unity, where both are read-only and are set by CharacterController.Move.
        /// </summary>
        public bool isGrounded { get; set; }
        public Vector3 velocity { get; set; }
        internal override (Vector3 c, Vector3 e) LocalBox => (center, new Vector3(radius, Mathf.Max(radius, height * .5f), radius));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override (Vector3 c, Vector3 e) LocalBox => sharedMesh ? (sharedMesh.bounds.center, sharedMesh.bounds.extents) : base.LocalBox;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// velocity is only stored: nothing here simulates, so it never moves the body, unlike
        /// Unity, where each physics step applies it.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            return Object.LiveOf<Collider>(false).Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0 && (triggers || !c.isTrigger)).ToList();
        }

        // Sweeps a box of half size `grow` from origin along dir against each collider's world bounds.
        // Overlaps at the start are kept (distance 0) only when `startHits` is set, as the engine's *CastAll does.
        static List<RaycastHit> Sweep(Vector3 origin, Vector3 dir, float max, Vector3 grow, int mask, QueryTriggerInteraction q, bool startHits)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(mask, q)) if (Cast(c, origin, dir, max, grow, startHits, out var hit)) hits.Add(hit);
            return hits;
        }
        /// <summary>
        /// Every cast tests a ray against the collider's world bounds grown by grow on each side,
        /// so sphere and capsule casts sweep a box against boxes, unlike Unity, which sweeps the
        /// actual shapes; normals therefore always come out axis-aligned.
        /// </summary>
        internal static bool Cast(Collider c, Vector3 origin, Vector3 dir, float max, Vector3 grow, bool startHits, out RaycastHit hit)
        {
            hit = default;
            dir = dir.normalized;
            if (dir == Vector3.zero || float.IsNaN(max) || max < 0) return false;
            var b = c.bounds;
            Vector3 lo = b.min - grow, hi = b.max + grow;
            float t0 = 0, t1 = float.PositiveInfinity; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-9f) { if (origin[i] < lo[i] || origin[i] > hi[i]) return false; continue; }
                float a = (lo[i] - origin[i]) / dir[i], z = (hi[i] - origin[i]) / dir[i];
                if (a > z) (a, z) = (z, a);
                if (a > t0) { t0 = a; axis = i; }
                t1 = Mathf.Min(t1, z);
                if (t0 > t1) return false;
            }
            if (t0 > max) return false;
            if (axis < 0) { hit = new RaycastHit { collider = c, normal = -dir, point = Vector3.zero, distance = 0 }; return startHits; }
            var n = Vector3.zero; n[axis] = dir[axis] > 0 ? -1 : 1;
            hit = new RaycastHit { collider = c, normal = n, distance = t0, point = b.ClosestPoint(origin + dir * t0) };
            return true;
        }
        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count == 0 ? default : hits.OrderBy(h => h.distance).First();
            return hits.Count > 0;
        }
        static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => First(Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction, false).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction, false);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => First(Sweep(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Sweep(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction, true).ToArray();
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Sweep((point1 + point2) * .5f, direction, maxDistance, Abs(point1 - point2) * .5f + Vector3.one * radius, layerMask, queryTriggerInteraction, true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++) box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            // The oriented query box is widened to the axis-aligned box around it before testing,
            // so a rotated box can report overlaps that Unity would not.
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Candidates(layerMask, queryTriggerInteraction).Where(c => SegmentSqrDistance(c.bounds, point0, point1) <= radius * radius).ToArray();
        // The distance from a box to a point moving along a segment is convex, so a ternary search finds its minimum.
        static float SegmentSqrDistance(Bounds b, Vector3 p0, Vector3 p1)
        {
            float lo = 0, hi = 1;
            for (int i = 0; i < 40; i++) { float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3; if (b.SqrDistance(Vector3.Lerp(p0, p1, m1)) <= b.SqrDistance(Vector3.Lerp(p0, p1, m2))) hi = m2; else lo = m1; }
            return b.SqrDistance(Vector3.Lerp(p0, p1, (lo + hi) * .5f));
        }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction) => OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;

        /// <summary>Box overlap of the two shapes at the given poses; the direction pushes A out of B along the shallowest axis.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // Both shapes are reduced to axis-aligned boxes at the given poses, so the push-out
            // runs only along x, y or z, unlike Unity, which resolves the real shapes.
            Bounds a = colliderA.BoundsAt(positionA, rotationA), b = colliderB.BoundsAt(positionB, rotationB);
            direction = Vector3.zero; distance = 0;
            int axis = -1; float best = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float o = Mathf.Min(a.max[i] - b.min[i], b.max[i] - a.min[i]);
                if (o <= 0) return false;
                if (o < best) { best = o; axis = i; }
            }
            direction[axis] = a.center[axis] >= b.center[axis] ? 1 : -1;
            distance = best;
            return true;
        }
        /// <summary>
        /// Does nothing: queries here read transforms directly on each call, whereas Unity copies
        /// pending transform changes into its physics scene here.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
