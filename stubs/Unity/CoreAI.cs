// Stand-in for UnityEngine.AI (engine): a navigation mesh that covers everywhere; agents walk straight to their destination when the host ticks them.
#nullable disable
using System;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct OffMeshLinkData
    {
        public Vector3 startPos { get; set; }
        public Vector3 endPos { get; set; }
        public bool valid { get; set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public sealed class NavMeshPath
    {
        Vector3[] points = Array.Empty<Vector3>();
        public Vector3[] corners { get => (Vector3[])points.Clone(); internal set => points = value; }
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { points = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Every position counts as on the mesh, whatever maxDistance and areaMask are, unlike
            // Unity, which returns false when no mesh lies within maxDistance.
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, hit = true };
            return true;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // The path is a straight line from source to target, unlike Unity, which routes around
            // the baked mesh and can report a partial or invalid path.
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        /// <summary>Nothing on the open mesh stops the ray: returns false with the target as the hit.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.up, distance = Vector3.Distance(sourcePosition, targetPosition) };
            return false;
        }
        /// <summary>
        /// Returns no vertices or indices, unlike Unity, which returns the baked mesh.
        /// </summary>
        public static NavMeshTriangulation CalculateTriangulation() => new() { vertices = Array.Empty<Vector3>(), indices = Array.Empty<int>() };
    }

    public class NavMeshAgent : Behaviour
    {
        NavMeshPath route;
        Vector3 next;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120;
        public float acceleration { get; set; } = 8;
        public float stoppingDistance { get; set; }
        public float baseOffset { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        bool followTransform = true;
        public bool updatePosition { get => followTransform; set { if (followTransform && !value && transform != null) next = transform.position - Vector3.up * baseOffset; followTransform = value; } }
        public bool updateRotation { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        /// <summary>
        /// Always false because paths are made at once, unlike Unity, where SetDestination may
        /// leave a path pending.
        /// </summary>
        public bool pathPending => false;
        public bool isOnOffMeshLink => false;
        public OffMeshLinkData currentOffMeshLinkData => default;
        public void CompleteOffMeshLink() { }
        /// <summary>
        /// True whenever the agent is active and enabled, unlike Unity, which also requires the
        /// agent to stand on the mesh.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool hasPath => route != null;
        public NavMeshPath path { get => route; set => SetPath(value); }
        public Vector3 destination { get => route != null ? route.corners.Last() : nextPosition; set => SetDestination(value); }
        /// <summary>The agent's own position; with updatePosition on it follows the transform.</summary>
        public Vector3 nextPosition
        {
            get => updatePosition ? transform.position - Vector3.up * baseOffset : next;
            set { next = value; if (updatePosition) transform.position = value + Vector3.up * baseOffset; }
        }
        public Vector3 steeringTarget => route != null ? route.corners.Last() : nextPosition;
        public float remainingDistance => route != null ? Vector3.Distance(nextPosition, destination) : 0;
        public Vector3 desiredVelocity => route != null && !isStopped && remainingDistance > stoppingDistance ? (destination - nextPosition).normalized * speed : Vector3.zero;
        public bool SetDestination(Vector3 target) { var p = new NavMeshPath(); return CalculatePath(target, p) && SetPath(p); }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(nextPosition, targetPosition, areaMask, path);
        public bool SetPath(NavMeshPath path) { if (path == null || path.status == NavMeshPathStatus.PathInvalid) return false; route = path; return true; }
        public void ResetPath() => route = null;
        public bool Warp(Vector3 newPosition) { next = newPosition; transform.position = newPosition + Vector3.up * baseOffset; route = null; velocity = Vector3.zero; return true; }

        /// <summary>Host: walks straight toward the destination at speed for dt seconds.</summary>
        public void Tick(float dt)
        {
            if (!isActiveAndEnabled || dt <= 0) return;
            var from = nextPosition;
            var step = desiredVelocity * dt;
            if (step.sqrMagnitude > (destination - from).sqrMagnitude) step = destination - from;
            velocity = step / dt;
            next = from + step;
            if (updatePosition) transform.position = next + Vector3.up * baseOffset;
            if (updateRotation && new Vector3(step.x, 0, step.z).sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(new Vector3(step.x, 0, step.z));
        }
        public static void TickAll(float dt) { foreach (var a in Object.FindObjectsOfType<NavMeshAgent>()) a.Tick(dt); }
    }
}
