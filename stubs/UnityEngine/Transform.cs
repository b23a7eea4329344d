// Stand-in for Unity's Transform: local position/rotation/scale composed into world space through the parent chain.
using System.Collections.Generic;
namespace UnityEngine
{
    // An affine map: columns x, y, z and translation t.
    internal struct Affine
    {
        public Vector3 x, y, z, t;
        public Vector3 Vector(Vector3 v) => x * v.x + y * v.y + z * v.z;
        public Vector3 Point(Vector3 p) => Vector(p) + t;
        public static Affine operator *(Affine a, Affine b) => new() { x = a.Vector(b.x), y = a.Vector(b.y), z = a.Vector(b.z), t = a.Point(b.t) };
        public static Affine TRS(Vector3 p, Quaternion q, Vector3 s) => new() { x = q * Vector3.right * s.x, y = q * Vector3.up * s.y, z = q * Vector3.forward * s.z, t = p };
        public Affine Inverse()
        {
            Vector3 r0 = Vector3.Cross(y, z), r1 = Vector3.Cross(z, x), r2 = Vector3.Cross(x, y);
            float det = Vector3.Dot(x, r0); r0 /= det; r1 /= det; r2 /= det;
            var inv = new Affine { x = new(r0.x, r1.x, r2.x), y = new(r0.y, r1.y, r2.y), z = new(r0.z, r1.z, r2.z) };
            inv.t = -inv.Vector(t); return inv;
        }
        public Matrix4x4 Matrix()
        {
            var m = Matrix4x4.identity; Vector3[] c = [x, y, z, t];
            for (int i = 0; i < 4; i++) { m[0, i] = c[i].x; m[1, i] = c[i].y; m[2, i] = c[i].z; }
            return m;
        }
    }

    public class Transform : Component
    {
        // World values are cached; they are recomputed when this transform changed or its parent's world did (each computation gets a new stamp).
        static int stamps;
        int stamp, parentStamp = -1;
        bool dirty = true;
        Affine world, inverse;
        Quaternion worldRotation;
        Vector3 pos, scale = Vector3.one;
        Quaternion rot = Quaternion.identity;
        Transform parentTransform;
        internal readonly List<Transform> children = new();

        public Vector3 localPosition { get => pos; set { pos = value; dirty = true; } }
        public Quaternion localRotation { get => rot; set { rot = value; dirty = true; } }
        public Vector3 localScale { get => scale; set { scale = value; dirty = true; } }
        void Refresh()
        {
            var p = parentTransform; p?.Refresh();
            int ps = p?.stamp ?? 0; if (!dirty && ps == parentStamp) return;
            var local = Affine.TRS(pos, rot, scale);
            if (p != null) { world = p.world * local; worldRotation = p.worldRotation * rot; }
            else { world = local; worldRotation = rot; }
            inverse = world.Inverse(); parentStamp = ps; dirty = false; stamp = ++stamps;
        }
        internal Affine World { get { Refresh(); return world; } }
        public Vector3 position { get { Refresh(); return world.t; } set => localPosition = parentTransform is { } p ? p.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get { Refresh(); return worldRotation; } set => localRotation = parentTransform is { } p ? Quaternion.Inverse(p.rotation) * value : value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 lossyScale { get { Refresh(); var q = worldRotation; return new(Vector3.Dot(world.x, q * Vector3.right), Vector3.Dot(world.y, q * Vector3.up), Vector3.Dot(world.z, q * Vector3.forward)); } }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix { get { Refresh(); return world.Matrix(); } }
        public Matrix4x4 worldToLocalMatrix { get { Refresh(); return inverse.Matrix(); } }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 p) { Refresh(); return world.Point(p); }
        public Vector3 TransformVector(Vector3 v) { Refresh(); return world.Vector(v); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p) { Refresh(); return inverse.Point(p); }
        public Vector3 InverseTransformVector(Vector3 v) { Refresh(); return inverse.Vector(v); }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform is { } p ? p.root : this;
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list in this stub,
        /// whereas Unity throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentTransform)) return;
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            bool was = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this); parentTransform = parent; parent?.children.Add(this); dirty = true;
            if (worldPositionStays)
            {
                rotation = r; position = p;
                if (parent == null) localScale = s; else { var ps = parent.lossyScale; localScale = new(s.x / ps.x, s.y / ps.y, s.z / ps.z); }
            }
            if (was != gameObject.activeInHierarchy) GameObject.Activate(gameObject, !was);
        }
        internal void Detach() { parentTransform?.children.Remove(this); parentTransform = null; dirty = true; }
        // By direct child name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { t = t.children.Find(c => c.gameObject.name == part); if (t == null) return null; }
            return t;
        }
    }
}
