// Stand-in for Unity's navigation (NavMesh, NavMeshAgent, NavMeshPath): walkable ground is declared boxes whose top faces are the surface; paths are straight where the ground is open; declared obstacles stop agents.
using System;
using System.Collections.Generic;
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    // Unity's modding reference assemblies strip a hit's private fields, so callers may read a hit that a short-circuited query never assigned.
    // The one private field here is a reference (which the compiler skips likewise in an imported struct), replaced on each set so copies stay apart.
    public struct NavMeshHit
    {
        record Data(Vector3 position, Vector3 normal, float distance, int mask, bool hit);
        Data data;
        Data D => data ?? new(default, default, 0, 0, false);
        public Vector3 position { get => D.position; set => data = D with { position = value }; }
        public Vector3 normal { get => D.normal; set => data = D with { normal = value }; }
        public float distance { get => D.distance; set => data = D with { distance = value }; }
        public int mask { get => D.mask; set => data = D with { mask = value }; }
        public bool hit { get => D.hit; set => data = D with { hit = value }; }
    }
    public struct OffMeshLinkData { public bool valid, activated; public Vector3 startPos, endPos; }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = [];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() => corners = [];
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // The highest step between two grounds that a walk crosses, and how far off the surface a point still maps onto it.
        internal const float Climb = .5f, Reach = 2;
        static readonly List<Bounds> ground = new();
        // Solid bodies (walls, closed doors) that stop an agent walking into them while their collider is enabled; paths still cross them.
        static readonly List<Collider> obstacles = new();
        public static void AddGround(Bounds area) => ground.Add(area);
        public static void AddObstacle(Collider body) => obstacles.Add(body);
        public static void Clear() { ground.Clear(); obstacles.Clear(); }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = Vector3.one * float.PositiveInfinity, distance = float.PositiveInfinity };
            if ((areaMask & 1) == 0) return false;
            foreach (var g in ground)
            {
                var p = new Vector3(Math.Clamp(sourcePosition.x, g.min.x, g.max.x), g.max.y, Math.Clamp(sourcePosition.z, g.min.z, g.max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < hit.distance) hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, mask = 1, hit = true };
            }
            return hit.hit;
        }
        // The surface height under (x, z) nearest to y, within a step of it.
        static float? Height(float x, float z, float y)
        {
            float? best = null;
            foreach (var g in ground)
                if (x >= g.min.x && x <= g.max.x && z >= g.min.z && z <= g.max.z && Math.Abs(g.max.y - y) <= Climb && (best == null || Math.Abs(g.max.y - y) < Math.Abs(best.Value - y))) best = g.max.y;
            return best;
        }
        // Walks the surface from the source toward the target; true, with the edge point, where the ground ends first.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            if (!SamplePosition(sourcePosition, out var start, Reach, areaMask)) { hit = new NavMeshHit { position = sourcePosition, hit = true }; return true; }
            Vector3 from = start.position, flat = new(targetPosition.x - from.x, 0, targetPosition.z - from.z);
            float length = flat.magnitude, y = from.y, done = 0; int steps = (int)Math.Ceiling(length / .05f);
            Vector3 At(float t, float h) => new(from.x + flat.x * t, h, from.z + flat.z * t);
            float? Under(float t) => Height(from.x + flat.x * t, from.z + flat.z * t, y);
            for (int i = 1; i <= steps; i++)
            {
                float t = (float)i / steps;
                if (Under(t) is { } h) { y = h; done = t; continue; }
                for (int k = 0; k < 20; k++) { float mid = (done + t) * .5f; if (Under(mid) != null) done = mid; else t = mid; }
                var edge = At(done, y);
                hit = new NavMeshHit { position = edge, normal = -flat.normalized, distance = Vector3.Distance(from, edge), mask = 1, hit = true };
                return true;
            }
            var end = At(1, y);
            hit = new NavMeshHit { position = end, normal = Vector3.up, distance = Vector3.Distance(from, end), mask = 1 };
            return false;
        }
        // How far an agent of that radius gets from one point toward another before it walks into an obstacle.
        internal static Vector3 Walk(Vector3 from, Vector3 to, float radius)
        {
            bool Blocked(Vector3 p) => obstacles.Exists(o => o != null && o.enabled && new Bounds(o.bounds.center, o.bounds.size + new Vector3(2 * radius, 0, 2 * radius)).Contains(p + Vector3.up * .5f));
            int steps = (int)Math.Ceiling(Vector3.Distance(from, to) / .05f);
            for (int i = 1; i <= steps; i++)
                if (Blocked(Vector3.Lerp(from, to, (float)i / steps))) return Vector3.Lerp(from, to, (float)(i - 1) / steps);
            return to;
        }
        // A straight path: complete where the ground between is open, else partial up to where it ends.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = []; path.status = NavMeshPathStatus.PathInvalid;
            if (!SamplePosition(sourcePosition, out var s, Reach, areaMask) || !SamplePosition(targetPosition, out var e, Reach, areaMask)) return false;
            // A walk that ends off the target's surface (under a ledge, say) reaches only that far.
            bool blocked = Raycast(s.position, e.position, out var edge, areaMask) || Math.Abs(edge.position.y - e.position.y) > Climb;
            path.corners = [s.position, blocked ? edge.position : e.position];
            path.status = blocked ? NavMeshPathStatus.PathPartial : NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    // Each frame (between Update and LateUpdate) an enabled agent with a path walks it at its speed; its transform is the agent's position.
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, acceleration = 8, angularSpeed = 120, stoppingDistance, radius = .5f, height = 2;
        public bool autoBraking = true, autoRepath = true, updatePosition = true, updateRotation = true, isStopped;
        public int areaMask = NavMesh.AllAreas;
        Vector3[] corners;
        int next;
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, NavMesh.Reach, areaMask);
        public bool hasPath => corners != null;
        public bool isOnOffMeshLink => false;
        public OffMeshLinkData currentOffMeshLinkData => default;
        public void CompleteOffMeshLink() { }
        public Vector3 steeringTarget => hasPath ? corners[next] : transform.position;
        public Vector3 destination { get => hasPath ? corners[^1] : transform.position; set => SetDestination(value); }
        public float remainingDistance
        {
            get { if (!hasPath) return 0; float d = Vector3.Distance(transform.position, corners[next]); for (int i = next + 1; i < corners.Length; i++) d += Vector3.Distance(corners[i - 1], corners[i]); return d; }
        }
        internal override void Toggle(bool on) { if (!on) ResetPath(); }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => isOnNavMesh && NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);
        public bool SetPath(NavMeshPath path)
        {
            if (!isOnNavMesh || path == null || path.status == NavMeshPathStatus.PathInvalid || path.corners.Length == 0) return false;
            corners = path.corners; next = Math.Min(1, corners.Length - 1); return true;
        }
        public bool SetDestination(Vector3 target) { var path = new NavMeshPath(); return CalculatePath(target, path) && SetPath(path); }
        public void ResetPath() { corners = null; velocity = Vector3.zero; }
        public bool Warp(Vector3 newPosition)
        {
            if (!isActiveAndEnabled || !NavMesh.SamplePosition(newPosition, out var hit, NavMesh.Reach, areaMask)) return false;
            transform.position = hit.position; ResetPath(); return true;
        }
        // Moves along the surface, stopping where the ground ends.
        public void Move(Vector3 offset)
        {
            if (!isOnNavMesh) return;
            var from = transform.position; NavMesh.Raycast(from, from + offset, out var hit, areaMask);
            if (updatePosition) transform.position = NavMesh.Walk(from, hit.position, radius);
        }
        internal void Step(float dt)
        {
            if (!hasPath || isStopped || !isOnNavMesh) { velocity = Vector3.zero; return; }
            Vector3 start = transform.position, pos = start; float budget = speed * dt;
            while (budget > 0 && corners != null)
            {
                bool last = next == corners.Length - 1; Vector3 corner = corners[next];
                float d = Vector3.Distance(pos, corner), stop = last ? stoppingDistance : 0;
                if (d - stop <= budget)
                {
                    float go = Math.Max(0, d - stop); if (d > 0) pos += (corner - pos) * (go / d); budget -= go;
                    if (!last) next++; else { if (stop <= 0) corners = null; break; }
                }
                else { pos += (corner - pos) * (budget / d); budget = 0; }
            }
            pos = NavMesh.Walk(start, pos, radius); velocity = (pos - start) / dt;
            if (updatePosition) transform.position = pos;
            var flat = new Vector3(velocity.x, 0, velocity.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
