// Stand-in for Unity's value types (Bounds, Color, Ray, RaycastHit, Random, AnimationCurve, Gradient): real formulas.
using System;
namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public Vector3 size { get => extents * 2; set => extents = value * .5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        void SetMinMax(Vector3 lo, Vector3 hi) { extents = (hi - lo) * .5f; center = lo + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float amount) => extents += new Vector3(amount, amount, amount) * .5f;
        public bool Contains(Vector3 p) { Vector3 lo = min, hi = max; return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z; }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public static Color red => new(1, 0, 0);
        public static Color white => new(1, 1, 1);
        public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    // Properties over one private reference field, as Unity's reference build shows them: the compiler does not ask for it to be assigned.
    public struct RaycastHit
    {
        record Data(Vector3 point, Vector3 normal, float distance, Collider collider);
        Data data; Data D => data ?? new(default, default, 0, null);
        public Vector3 point { get => D.point; set => data = D with { point = value }; }
        public Vector3 normal { get => D.normal; set => data = D with { normal = value }; }
        public float distance { get => D.distance; set => data = D with { distance = value }; }
        /// <summary>
        /// Settable in this stub; Unity's RaycastHit.collider has only a getter.
        /// </summary>
        public Collider collider { get => D.collider; set => data = D with { collider = value }; }
    }

    public static class Random
    {
        static System.Random rng = new();
        /// <summary>
        /// A seed here selects System.Random's sequence, so the same seed gives different numbers
        /// than Unity's generator gives.
        /// </summary>
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, so this value stays below 1, whereas Unity's Random.value
        /// can return both 0 and 1.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = (Keyframe[])keys.Clone(); Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time)); }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0 : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new(new Keyframe(timeStart, valueStart, 0, slope), new Keyframe(timeEnd, valueEnd, slope, 0));
        }
        // Cubic Hermite between the keys around t, held flat beyond the ends.
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i]; if (t > b.time) continue;
                float dt = b.time - a.time, s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
                if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
                return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
            }
            return keys[^1].value;
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new(new Color(1, 1, 1), 0), new(new Color(1, 1, 1), 1) };
        public GradientAlphaKey[] alphaKeys = { new(1, 0), new(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = (GradientColorKey[])colorKeys.Clone(); this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone(); }
    }
}
