// Stand-in for Unity's physics queries (Collider kinds, Physics, Rigidbody, CharacterController): shapes tested at their current world transform; nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    // A collider in world space: a box (the affine image of a local box) or a capsule (a segment grown by a radius; a sphere when a == b).
    internal struct Shape
    {
        public bool box;
        public Affine m, inv;
        public Vector3 lo, hi, a, b;
        public float r;
        public Bounds bounds;
        static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p) { var ab = b - a; float l = ab.sqrMagnitude; return l < 1e-12f ? a : a + ab * Clamp(Vector3.Dot(p - a, ab) / l, 0, 1); }
        // The point itself when inside.
        public Vector3 Closest(Vector3 p)
        {
            if (box) { var l = inv.Point(p); var c = new Vector3(Clamp(l.x, lo.x, hi.x), Clamp(l.y, lo.y, hi.y), Clamp(l.z, lo.z, hi.z)); return c.x == l.x && c.y == l.y && c.z == l.z ? p : m.Point(c); }
            var q = OnSegment(a, b, p); var d = p - q; float n = d.magnitude;
            return n <= r ? p : q + d * (r / n);
        }
        public float Distance(Vector3 p) => (p - Closest(p)).magnitude;
        // Outward normal at a surface point: the box face it lies nearest, or away from the capsule's core.
        public Vector3 Normal(Vector3 s)
        {
            if (!box) { var d = s - OnSegment(a, b, s); return d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up; }
            Vector3 q = inv.Point(s) - (lo + hi) * .5f, h = (hi - lo) * .5f;
            float rx = Math.Abs(q.x) / Math.Max(h.x, 1e-6f), ry = Math.Abs(q.y) / Math.Max(h.y, 1e-6f), rz = Math.Abs(q.z) / Math.Max(h.z, 1e-6f);
            int i = rx >= ry && rx >= rz ? 0 : ry >= rz ? 1 : 2; float sign = (i == 0 ? q.x : i == 1 ? q.y : q.z) >= 0 ? 1 : -1;
            Vector3 row = i == 0 ? new(inv.x.x, inv.y.x, inv.z.x) : i == 1 ? new(inv.x.y, inv.y.y, inv.z.y) : new(inv.x.z, inv.y.z, inv.z.z);
            return row.normalized * sign;
        }
        public static Shape Box(Transform t, Vector3 center, Vector3 size)
        {
            var s = new Shape { box = true, m = t.World, lo = center - size * .5f, hi = center + size * .5f }; s.inv = s.m.Inverse();
            s.bounds = new Bounds(s.m.Point(s.lo), Vector3.zero);
            for (int i = 1; i < 8; i++) s.bounds.Encapsulate(s.m.Point(new((i & 1) != 0 ? s.hi.x : s.lo.x, (i & 2) != 0 ? s.hi.y : s.lo.y, (i & 4) != 0 ? s.hi.z : s.lo.z)));
            return s;
        }
        // Unity scales the radius by the largest scale across the axis and the height by the scale along it.
        public static Shape Capsule(Transform t, Vector3 center, float radius, float height, int direction)
        {
            Vector3 ls = t.lossyScale, axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            float[] sc = [Math.Abs(ls.x), Math.Abs(ls.y), Math.Abs(ls.z)];
            float r = radius * (direction < 0 ? sc.Max() : Enumerable.Range(0, 3).Where(i => i != direction).Max(i => sc[i]));
            var c = t.TransformPoint(center); var along = direction < 0 ? Vector3.zero : t.TransformVector(axis).normalized * Math.Max(0, height * sc[direction] * .5f - r);
            var s = new Shape { a = c + along, b = c - along, r = r };
            s.bounds = new Bounds(s.a, Vector3.zero); s.bounds.Encapsulate(s.b); s.bounds.Expand(2 * r);
            return s;
        }
    }

    public abstract class Collider : Component
    {
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger;
        protected Collider() => Physics.colliders.Add(this);
        internal abstract Shape Shape();
        public Bounds bounds => Shape().bounds;
        public Vector3 ClosestPoint(Vector3 position) => Shape().Closest(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            var s = Shape(); float t = Physics.Sweep(s, ray.origin, ray.direction, 0, maxDistance);
            hitInfo = t > 0 ? Physics.Hit(this, s, ray.origin, ray.direction, 0, t) : default; return t > 0;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Shape Shape() => UnityEngine.Shape.Box(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        internal override Shape Shape() => UnityEngine.Shape.Capsule(transform, center, radius, 0, -1);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2;
        public int direction = 1;
        internal override Shape Shape() => UnityEngine.Shape.Capsule(transform, center, radius, height, direction);
    }

    // Treated as the box of its mesh's bounds.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Shape Shape() { var b = sharedMesh != null ? sharedMesh.bounds : default; return UnityEngine.Shape.Box(transform, b.center, b.size); }
    }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2;
        internal override Shape Shape() => UnityEngine.Shape.Capsule(transform, center, radius, height, 1);
        // Moves until the capsule's end spheres would touch a solid collider; no sliding.
        public CollisionFlags Move(Vector3 motion)
        {
            float length = motion.magnitude; if (length < 1e-6f) return CollisionFlags.None;
            Vector3 dir = motion / length, normal = Vector3.zero; float allowed = length; var s = Shape();
            foreach (var c in Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (c != this && !Physics.ignored.Contains((this, c)))
                {
                    var other = c.Shape();
                    foreach (var end in new[] { s.a, s.b })
                    {
                        float t = Physics.Sweep(other, end, dir, s.r, length);
                        if (t > 0 && t < allowed) { allowed = t; normal = Physics.Hit(c, other, end, dir, s.r, t).normal; }
                    }
                }
            transform.position += dir * Math.Max(0, allowed < length ? allowed - .001f : length);
            return allowed >= length ? CollisionFlags.None : normal.y > .7f ? CollisionFlags.Below : normal.y < -.7f ? CollisionFlags.Above : CollisionFlags.Sides;
        }
    }

    /// <summary>
    /// Unity's physics moves a non-kinematic body by its velocity and gravity every step. Here
    /// nothing is simulated, so mass and velocity are only stored.
    /// </summary>
    public class Rigidbody : Component
    {
        public float mass = 1;
        public Vector3 velocity;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        internal static readonly List<Collider> colliders = new();
        internal static readonly HashSet<(Collider, Collider)> ignored = new();
        internal static void Clear() { colliders.Clear(); ignored.Clear(); }
        /// <summary>
        /// Unity pushes pending transform changes to the physics scene here. This stub has nothing
        /// to sync, because every query builds its shapes from the transforms as they are at that
        /// moment.
        /// </summary>
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); } else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
        }
        internal static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction query)
        {
            colliders.RemoveAll(c => c.destroyed);
            // In Unity, UseGlobal follows Physics.queriesHitTriggers. This stub has no such
            // setting and treats UseGlobal like Collide, so only Ignore drops triggers.
            return colliders.Where(c => c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore)).ToArray();
        }

        // Where a sphere of radius r moving from o along the unit d first touches s within max: -1 for never, 0 when it starts touching.
        // The distance from a convex shape along a line is convex, so a ternary search finds where it dips to r and a bisection the first such point.
        internal static float Sweep(in Shape s, Vector3 o, Vector3 d, float r, float max)
        {
            const float eps = 1e-4f;
            float t0 = 0, t1 = max; Vector3 lo = s.bounds.min, hi = s.bounds.max; float grow = r + eps;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float l = (i == 0 ? lo.x : i == 1 ? lo.y : lo.z) - grow, h = (i == 0 ? hi.x : i == 1 ? hi.y : hi.z) + grow;
                if (Math.Abs(di) < 1e-9f) { if (oi < l || oi > h) return -1; continue; }
                float ta = (l - oi) / di, tb = (h - oi) / di; if (ta > tb) (ta, tb) = (tb, ta);
                t0 = Math.Max(t0, ta); t1 = Math.Min(t1, tb); if (t0 > t1) return -1;
            }
            var shape = s; float F(float t) => shape.Distance(o + d * t);
            if (t0 == 0 && F(0) <= r + eps) return 0;
            float a = t0, b = t1, outside = t0, inside = -1;
            for (int i = 0; i < 80 && inside < 0 && b - a > 1e-6f; i++)
            {
                float m1 = a + (b - a) / 3, m2 = b - (b - a) / 3, f1 = F(m1), f2 = F(m2);
                if (f1 <= r + eps) inside = m1;
                else if (f2 <= r + eps) { inside = m2; outside = m1; }
                else if (f1 <= f2) b = m2;
                else { a = m1; outside = m1; }
            }
            if (inside < 0) { if (F(a) > r + eps) return -1; inside = a; }
            for (int i = 0; i < 60 && inside - outside > 1e-5f; i++) { float mid = (outside + inside) * .5f; if (F(mid) <= r + 1e-6f) inside = mid; else outside = mid; }
            return Math.Max(inside, 1e-7f);
        }
        internal static RaycastHit Hit(Collider c, in Shape s, Vector3 o, Vector3 d, float r, float t)
        {
            Vector3 center = o + d * t, point = s.Closest(center), n = center - point;
            return new RaycastHit { collider = c, distance = t, point = point, normal = r > 0 && n.sqrMagnitude > 1e-10f ? n.normalized : s.Normal(point) };
        }
        static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction query, bool overlapping)
        {
            var d = direction.normalized; var hits = new List<RaycastHit>();
            if (d.sqrMagnitude == 0 || maxDistance < 0) return [];
            foreach (var c in Candidates(mask, query))
            {
                var s = c.Shape(); float t = Sweep(s, origin, d, radius, maxDistance);
                if (t > 0) hits.Add(Hit(c, s, origin, d, radius, t));
                else if (t == 0 && overlapping) hits.Add(new RaycastHit { collider = c, normal = -d });
            }
            return hits.ToArray();
        }
        static bool First(RaycastHit[] hits, out RaycastHit hit) { hit = hits.Length == 0 ? default : hits.MinBy(h => h.distance); return hits.Length > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, false);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        // Colliders the sphere already touches come first, at distance 0 with a zero point and the normal against the sweep.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.Shape().Distance(position) <= radius).ToArray();
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var axis = point1 - point0; float length = axis.magnitude;
            if (length < 1e-6f) return OverlapSphere(point0, radius, layerMask, queryTriggerInteraction);
            return Candidates(layerMask, queryTriggerInteraction).Where(c => Sweep(c.Shape(), point0, axis / length, radius, length) >= 0).ToArray();
        }
    }
}
