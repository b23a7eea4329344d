// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Resources): hierarchy, components, lifecycle, destroy and clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal static readonly SortedDictionary<int, Object> all = new();
        int id;
        internal bool destroyed, persistent;
        string objectName = "";
        public Object() { id = ++nextId; all[id] = this; }
        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => id;

        public static void Destroy(Object obj, float t = 0)
        {
            if (!Alive(obj)) return;
            // Unity always delays destruction until the end of the current frame, even with no
            // delay. This stub destroys the object at once when t is 0, so it is already dead on
            // the caller's next line.
            if (t > 0) Engine.delayed.Add((Time.time + t, obj)); else DestroyNow(obj);
        }
        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) GameObject.Activate(go, false);
                Dispose(go); go.transform.Detach();
            }
            else if (obj is Component c && c is not Transform)
            {
                if (c is Behaviour { enabled: true } && c.awoken && c.gameObject.activeInHierarchy) c.Toggle(false);
                if (c.awoken) c.Destroyed();
                c.gameObject.components.Remove(c); c.Forget();
            }
            else if (obj is not Component) { if (obj is ScriptableObject) { Engine.Send(obj, "OnDisable"); Engine.Send(obj, "OnDestroy"); } obj.Forget(); }
        }
        static void Dispose(GameObject go)
        {
            foreach (var c in go.components.ToArray()) { if (c.awoken) c.Destroyed(); c.Forget(); }
            foreach (var child in go.transform.children.ToArray()) Dispose(child.gameObject);
            go.Forget();
        }
        internal void Forget() { destroyed = true; all.Remove(id); }
        public static void DontDestroyOnLoad(Object target) { if (target is Component c) target = c.gameObject; if (target is GameObject g) g.transform.root.gameObject.persistent = true; else if (target is not null) target.persistent = true; }

        public static T[] FindObjectsOfType<T>() where T : Object => all.Values.OfType<T>().Where(o => o is GameObject g ? g.activeInHierarchy : o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Instantiate(original, parent, true, (position, rotation));
        static T Instantiate<T>(T original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)original.MemberwiseClone(); copy.id = ++nextId; all[copy.id] = copy; copy.persistent = false;
                copy.name = original.name + "(Clone)"; CopyFields(original, copy, typeof(Object), new());
                return (T)copy;
            }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = Build(source, map);
            foreach (var pair in map) if (pair.Key is Component from && from is not Transform) CopyFields(from, pair.Value, typeof(Component), map);
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldStays);
            if (pose.HasValue) root.transform.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            else if (parent == null) root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            if (root.activeInHierarchy) GameObject.Activate(root, true);
            return (T)map[original];
        }
        static GameObject Build(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag }; go.active = source.active; map[source] = go;
            Transform from = source.transform, to = go.transform; map[from] = to;
            to.localPosition = from.localPosition; to.localRotation = from.localRotation; to.localScale = from.localScale;
            foreach (var c in source.components) if (c is not Transform) map[c] = go.Attach(c.GetType());
            foreach (var child in from.children) Build(child.gameObject, map).transform.SetParent(to, false);
            return go;
        }
        // Unity copies a component's serialized state: every field declared below `stop`, references into the cloned hierarchy re-pointed.
        static void CopyFields(Object from, Object to, Type stop, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != stop && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute)) && !typeof(Delegate).IsAssignableFrom(f.FieldType) && !(f.IsInitOnly && stop == typeof(Component))) f.SetValue(to, Remap(f.GetValue(from), map));
        }
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a: { var r = (Array)a.Clone(); if (!a.GetType().GetElementType().IsValueType) for (int i = 0; i < r.Length; i++) r.SetValue(Remap(a.GetValue(i), map), i); return r; }
                case IList l when v.GetType().IsGenericType: { var r = (IList)Activator.CreateInstance(v.GetType()); foreach (var e in l) r.Add(Remap(e, map)); return r; }
                case ICollection when v.GetType().IsGenericType && v.GetType().Namespace == "System.Collections.Generic": return Activator.CreateInstance(v.GetType(), v);
                default: return v;
            }
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = (Transform)Attach(typeof(Transform)); }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is not { } p || p.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool was = activeInHierarchy; active = value;
            if (was != activeInHierarchy) Activate(this, value);
        }
        // Runs Awake/OnEnable (or OnDisable) down a subtree whose effective activity just changed.
        internal static void Activate(GameObject go, bool on)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed) continue;
                if (on && !c.awoken) { c.awoken = true; c.Awaken(); }
                if (c is Behaviour { enabled: true } && c.awoken && !c.destroyed) c.Toggle(on);
            }
            foreach (var child in go.transform.children.ToArray()) if (child.gameObject.active) Activate(child.gameObject, on);
        }
        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true); c.gameObject = this; components.Add(c); return c;
        }
        public Component AddComponent(Type type)
        {
            var c = Attach(type);
            if (activeInHierarchy) { c.awoken = true; c.Awaken(); if (c is Behaviour { enabled: true } && !c.destroyed && activeInHierarchy) c.Toggle(true); }
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); Collect(list, includeInactive); return list.ToArray(); }
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(list, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag) => all.Values.OfType<GameObject>().Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity builds every primitive type, but this stub throws for all of them except the
            // quad.
            if (type != PrimitiveType.Quad) throw new NotSupportedException("Only the quad primitive is stood in for.");
            var go = new GameObject("Quad");
            var mesh = new Mesh { name = "Quad" };
            mesh.vertices = [new(-.5f, -.5f, 0), new(.5f, -.5f, 0), new(-.5f, .5f, 0), new(.5f, .5f, 0)];
            mesh.normals = [Vector3.back, Vector3.back, Vector3.back, Vector3.back];
            mesh.uv = [new(0, 0), new(1, 0), new(0, 1), new(1, 1)];
            mesh.triangles = [0, 3, 1, 3, 0, 2];
            go.AddComponent<MeshFilter>().sharedMesh = mesh; go.AddComponent<MeshRenderer>(); go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        internal virtual void Awaken() { }
        internal virtual void Toggle(bool on) { }
        internal virtual void Destroyed() { }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (awoken && !destroyed && gameObject.activeInHierarchy) Toggle(value); }
        }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() => Engine.behaviours.Add(this);
        internal override void Awaken() => Engine.Send(this, "Awake");
        internal override void Toggle(bool on) => Engine.Send(this, on ? "OnEnable" : "OnDisable");
        internal override void Destroyed() => Engine.Send(this, "OnDestroy");
        /// <summary>
        /// Unity stops the running coroutines here, but in this stub the call does nothing.
        /// </summary>
        public void StopAllCoroutines() { }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true); Engine.Send(o, "Awake"); Engine.Send(o, "OnEnable"); return o;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.Values.OfType<T>().ToArray();
    }
}
