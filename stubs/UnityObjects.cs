// Stand-in for the Unity engine (UnityEngine): objects with instance ids that compare equal to null
// once destroyed, game objects, components, behaviours and transforms. Not Unity's code; written
// from what the plugin and the other stand-ins call. The player loop that drives them is Host.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int nextid;
        int id = ++nextid;
        internal bool destroyed;
        string objname = "";

        public virtual string name { get => objname; set => objname = value; }

        public int GetInstanceID() => id;

        static bool isnull(Object o) => (object)o == null || o.destroyed;

        public static bool operator ==(Object a, Object b) => isnull(a) || isnull(b) ? isnull(a) && isnull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !isnull(o);
        /// <summary>
        /// Equals only compares references, so a destroyed object's Equals(null) is false here;
        /// Unity's Equals goes through the same null check as ==, which makes it true.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;

        // takes effect at the end of the frame, like Unity's
        public static void Destroy(Object obj)
        {
            if (!isnull(obj)) Host.pendingdestroy.Add(obj);
        }

        // there is one scene and nothing ever unloads it
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject gobj) return (T)(Object)clone(gobj, null, null);
            Component comp = (Component)(Object)original;
            var map = new Dictionary<Component, Component>();
            clone(comp.gameObject, null, map);
            return (T)(Object)map[comp];
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform tr = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            tr.position = position;
            tr.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// The copy keeps its world position when parented here; Unity's Instantiate(original,
        /// parent) keeps the original's local position relative to the new parent unless
        /// instantiateInWorldSpace is passed as true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            Transform tr = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            tr.SetParent(parent);
            return copy;
        }

        // copies the hierarchy with its components; component fields are copied shallow
        static GameObject clone(GameObject src, Transform parent, Dictionary<Component, Component> map)
        {
            // Every copy keeps the source's name, while Unity appends "(Clone)" to the name of the
            // top copy.
            GameObject dst = new GameObject(src.name);
            dst.layer = src.layer;
            dst.activeself = src.activeself;
            dst.transform.SetParent(parent);
            dst.transform.position = src.transform.position;
            dst.transform.rotation = src.transform.rotation;
            var fresh = new List<MonoBehaviour>();
            foreach (Component c in src.components)
            {
                if (c is Transform) { if (map != null) map[c] = dst.transform; continue; }
                Component cc = (Component)((Object)c).MemberwiseClone();
                cc.id = ++nextid;
                cc.destroyed = false;
                if (cc is MonoBehaviour mb) { mb.awoken = false; mb.started = false; fresh.Add(mb); }
                dst.attach(cc);
                if (map != null) map[c] = cc;
            }
            foreach (Transform child in src.transform.children.ToArray())
                clone(child.gameObject, dst.transform, map);
            foreach (MonoBehaviour mb in fresh) Host.add(mb);
            return dst;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeself = true;
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            attach(transform);
        }

        public bool activeSelf => activeself;
        public bool activeInHierarchy => activeself && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This sets the flag and calls nothing else; Unity also calls OnEnable or OnDisable on the
        /// behaviours whose active state flips.
        /// </summary>
        public void SetActive(bool value) { activeself = value; }

        internal void attach(Component c)
        {
            c.go = this;
            components.Add(c);
            c.attached();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs at once, as in Unity
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            attach(c);
            if (c is MonoBehaviour mb) Host.add(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }

        // declared on GameObject itself, as the game's ProjectileHit.Hit calls it
        public T GetComponentInChildren<T>()
        {
            var list = new List<T>();
            collect(list, false, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            collect(list, includeInactive, false);
            return list.ToArray();
        }

        /// <summary>
        /// Inactive game objects are searched too, whereas Unity's GetComponentInParent&lt;T&gt;()
        /// skips components on inactive game objects unless includeInactive is passed.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // depth first, this object before its children
        internal bool collect<T>(List<T> list, bool includeInactive, bool firstonly)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    list.Add(t);
                    if (firstonly) return true;
                }
            }
            foreach (Transform child in transform.children)
                if (child.gameObject.collect(list, includeInactive, firstonly) && firstonly) return true;
            return false;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        internal virtual void attached() { }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            go.collect(result, includeInactive, false);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    // position is the parent's position plus the local offset; rotation is kept per transform
    public class Transform : Component
    {
        Transform parenttr;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localpos;

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent { get => parenttr; set => SetParent(value); }
        public Transform root => parenttr == null ? this : parenttr.root;

        public Vector3 position
        {
            get => parenttr == null ? localpos : parenttr.position + localpos;
            set => localpos = parenttr == null ? value : value - parenttr.position;
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Vector3 forward => rotation * Vector3.forward;

        // keeps the world position, as Unity's SetParent does by default
        public void SetParent(Transform newparent)
        {
            Vector3 world = position;
            if (parenttr != null) parenttr.children.Remove(this);
            parenttr = newparent;
            if (newparent != null) newparent.children.Add(this);
            position = world;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parenttr) if (t == other) return true;
            return false;
        }

        public void Rotate(Vector3 eulers) { rotation = rotation * Quaternion.Euler(eulers); }
    }
}
