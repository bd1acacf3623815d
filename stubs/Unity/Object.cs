// Stand-in for Unity's engine (UnityEngine): the object model (Object, GameObject, components, behaviours). Plain; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int s_nextId;
        internal bool m_destroyed;
        internal int m_id = NextId();
        internal static int NextId() => ++s_nextId;
        string m_name = "";

        public Object() { if (!(this is GameObject) && !(this is Component)) Engine.Track(this); }

        public string name
        {
            get => this is Component c && c.m_go != null ? c.m_go.name : m_name;
            set { if (this is Component c && c.m_go != null) c.m_go.name = value; else m_name = value ?? ""; }
        }
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => o is Object b ? this == b : o == null && m_destroyed;
        public override int GetHashCode() => m_id;

        static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (IsNull(o)) return;
            Engine.QueueDestroy(o, t);
        }
        public static void DestroyImmediate(Object o)
        {
            if (IsNull(o)) return;
            Engine.DestroyNow(o);
        }
        /// <summary>
        /// This stub does nothing here, while Unity moves the object's root out of the loaded scene
        /// so that it survives later scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode m) where T : Object => Engine.FindAll<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindAll<T>(false).ToArray();

        public static T Instantiate<T>(T o) where T : Object => Engine.Clone(o, null, false, null);
        public static T Instantiate<T>(T o, Transform p, bool w) where T : Object => Engine.Clone(o, p, w, null);
        public static T Instantiate<T>(T o, Vector3 p, Quaternion r) where T : Object => Engine.Clone(o, null, false, (p, r));
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindAll<T>(true).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal Transform m_transform;
        int m_layer;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
            Engine.Track(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        internal void Attach(Component c)
        {
            c.m_go = this;
            m_components.Add(c);
        }

        public Transform transform => m_transform;
        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and reports an error for
        /// any other value.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }
        // The stand-in has one scene and no asset bundles: every live object, prefabs too, is in it.
        static readonly UnityEngine.SceneManagement.Scene s_scene = new UnityEngine.SceneManagement.Scene(1);
        public UnityEngine.SceneManagement.Scene scene => m_destroyed ? default : s_scene;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (var t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_go.m_activeSelf) return false;
                return true;
            }
        }
        public void SetActive(bool v)
        {
            if (m_activeSelf == v) return;
            m_activeSelf = v;
            Engine.Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type t)
        {
            if (m_destroyed) return null;
            if (t.IsInstanceOfType(m_transform)) return m_transform;
            var c = (Component)Activator.CreateInstance(t);
            if (c is Transform nt)
            {
                // a RectTransform takes the plain Transform's place
                m_transform.Become(nt);
                m_components[m_components.IndexOf(m_transform)] = nt;
                nt.m_go = this;
                m_transform = nt;
                return nt;
            }
            Attach(c);
            Engine.Added(c);
            // as Unity requires it: a particle system comes with its renderer
            if (c is ParticleSystem) AddComponent(typeof(ParticleSystemRenderer));
            return c;
        }

        public static GameObject CreatePrimitive(PrimitiveType t)
        {
            var go = new GameObject(t.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            if (t == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        internal static bool Live(Component c) => !c.m_destroyed;

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
                if (c is T t && Live(c)) return t;
            return default;
        }
        public bool TryGetComponent<T>(out T c)
        {
            c = GetComponent<T>();
            return c != null;
        }
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (var c in m_components)
                if (c is T t && Live(c)) l.Add(t);
            return l.ToArray();
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool i)
        {
            var l = new List<T>();
            Collect(m_transform, i, l, true);
            return l.Count > 0 ? l[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool i)
        {
            var l = new List<T>();
            Collect(m_transform, i, l, false);
            return l.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> l, bool first)
        {
            var go = t.m_go;
            if (!inactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_components)
                if (c is T x && Live(c)) { l.Add(x); if (first) return; }
            foreach (var ch in t.m_children)
            {
                Collect(ch, inactive, l, first);
                if (first && l.Count > 0) return;
            }
        }
        public T GetComponentInParent<T>()
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                var c = t.m_go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    /// <summary>
    /// Only Sphere and Cube are defined in this stub; Unity's enum also has Capsule, Cylinder,
    /// Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cube = 3 }

    public class Component : Object
    {
        internal GameObject m_go;

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.m_transform;
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public bool TryGetComponent<T>(out T c) => m_go.TryGetComponent(out c);
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool i) => m_go.GetComponentInChildren<T>(i);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool i) => m_go.GetComponentsInChildren<T>(i);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_go != null) Engine.Sync(m_go);
            }
        }
    }

    public class YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Every operation here reports itself done at once, and the flag is internal. In Unity,
        /// isDone is public and turns true only when the operation has finished.
        /// </summary>
        internal virtual bool isDone => true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_owner;
        internal bool m_done;
        internal object m_wait;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_onEnabled, m_started;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator r)
        {
            var co = new Coroutine { m_owner = this };
            co.m_stack.Push(r);
            m_coroutines.Add(co);
            Engine.Step(co);
            return co;
        }
    }
}
