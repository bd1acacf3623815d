// Stand-in for Unity's player loop: the host API (StandIn.Engine) that runs the frame, messages, coroutines and destroys. Plain; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        public static bool QuitRequested;

        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<(Object o, float at)> s_pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        static bool s_dirty;

        internal static void Track(GameObject go) => s_objects.Add(go);
        internal static void Track(Object o)
        {
            if (s_assets.Count > 4096 && (s_assets.Count & 1023) == 0) s_assets.RemoveAll(w => !w.TryGetTarget(out var x) || x.m_destroyed);
            s_assets.Add(new WeakReference<Object>(o));
        }

        internal static List<T> FindAll<T>(bool all) where T : Object
        {
            var l = new List<T>();
            foreach (var go in s_objects)
            {
                if (go.m_destroyed || (!all && !go.activeInHierarchy)) continue;
                if (go is T g) l.Add(g);
                foreach (var c in go.m_components)
                    if (c is T t && !c.m_destroyed) l.Add(t);
            }
            if (typeof(T) != typeof(GameObject) && !typeof(Component).IsAssignableFrom(typeof(T)))
                foreach (var w in s_assets)
                    if (w.TryGetTarget(out var o) && o is T t && !o.m_destroyed) l.Add(t);
            return l;
        }

        // Messages: found by name on the class or a base class, any access, no parameters; cached per type.
        internal static MethodInfo Message(Type t, string name)
        {
            if (s_messages.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
            {
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            s_messages[(t, name)] = m;
            return m;
        }

        internal static void Send(MonoBehaviour b, string name)
        {
            var m = Message(b.GetType(), name);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException ?? e); }
        }

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour b) s_behaviours.Add(b);
            else if (c is Collider || c is Rigidbody) Physics.Added(c);
            Sync(c.m_go);
        }

        // Brings Awake/OnEnable/OnDisable of a subtree in line with its active and enabled state.
        internal static void Sync(GameObject go)
        {
            if (go == null || go.m_destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (var c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.m_destroyed || b.m_go != go) continue;
                if (active && !b.m_awoken) { b.m_awoken = true; Send(b, "Awake"); if (b.m_destroyed || !go.activeInHierarchy) continue; }
                bool run = active && b.enabled;
                if (run && !b.m_onEnabled) { b.m_onEnabled = true; Send(b, "OnEnable"); }
                else if (!run && b.m_onEnabled) { b.m_onEnabled = false; Send(b, "OnDisable"); }
                if (!active) { foreach (var co in b.m_coroutines) co.m_done = true; b.m_coroutines.Clear(); }
            }
            foreach (var ch in go.m_transform.m_children.ToArray()) Sync(ch.m_go);
        }

        internal static void QueueDestroy(Object o, float t) => s_pending.Add((o, Time.s_time + t));

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.m_destroyed) return;
            // A Transform given to DestroyNow removes its whole GameObject, whereas Unity refuses
            // to destroy a Transform component and logs an error.
            if (o is GameObject go)
            {
                go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                Kill(go);
            }
            else if (o is Transform tr) DestroyNow(tr.m_go);
            else if (o is Component c)
            {
                KillComponent(c);
                c.m_go?.m_components.Remove(c);
            }
            else o.m_destroyed = true;
        }

        static void Kill(GameObject go)
        {
            foreach (var ch in go.m_transform.m_children.ToArray()) Kill(ch.m_go);
            foreach (var c in go.m_components.ToArray()) KillComponent(c);
            go.m_destroyed = true;
            s_dirty = true;
        }

        static void KillComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.m_onEnabled) { b.m_onEnabled = false; Send(b, "OnDisable"); }
                foreach (var co in b.m_coroutines) co.m_done = true;
                b.m_coroutines.Clear();
                if (b.m_awoken) Send(b, "OnDestroy");
            }
            c.m_destroyed = true;
            s_dirty = true;
        }

        internal static void Step(Coroutine co)
        {
            while (!co.m_done && co.m_stack.Count > 0)
            {
                var it = co.m_stack.Peek();
                bool more;
                try { more = it.MoveNext(); }
                catch (Exception e) { Console.Error.WriteLine(e); co.m_done = true; break; }
                if (!more) { co.m_stack.Pop(); continue; }
                var y = it.Current;
                if (y is IEnumerator inner) { co.m_stack.Push(inner); continue; }
                co.m_wait = y;
                return;
            }
            co.m_done = true;
            co.m_owner.m_coroutines.Remove(co);
        }

        static bool Ready(object y) => y switch
        {
            Coroutine c => c.m_done,
            AsyncOperation a => a.isDone,
            _ => true,
        };

        static bool Live(MonoBehaviour b) => !b.m_destroyed && b.enabled && b.m_go.activeInHierarchy;

        static void Starts()
        {
            foreach (var b in s_behaviours.ToArray())
                if (!b.m_started && Live(b)) { b.m_started = true; Send(b, "Start"); }
        }

        static void Each(string name)
        {
            foreach (var b in s_behaviours.ToArray())
                if (b.m_started && Live(b)) Send(b, name);
        }

        static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        // Instantiate: a GameObject hierarchy is copied object by object, each component memberwise, then references that
        // point inside the copied hierarchy are rebound, and lists, arrays, collections and serializable data are copied, not shared.
        internal static T Clone<T>(T o, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? at) where T : Object
        {
            var src = o is GameObject g ? g : (o as Component)?.m_go;
            if (src == null)
            {
                // An object outside a hierarchy gets only a shallow copy, so its list and array
                // fields stay shared with the source, whereas Unity's Instantiate copies
                // serialized data into new containers.
                var copy = (Object)s_memberwise.Invoke(o, null);
                copy.m_id = Object.NextId();
                copy.name = o.name + "(Clone)";
                Track(copy);
                return (T)copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<Component>();
            var root = CopyTree(src, map, pairs);
            root.name = src.name + "(Clone)";
            var t = root.m_transform;
            Transform st = src.m_transform;
            // When a position and rotation are given, the parent argument is not used and the copy
            // stays at the root, whereas Unity's Instantiate also attaches it to the parent and
            // applies the pose in world space.
            if (at != null) { t.localPosition = at.Value.p; t.localRotation = at.Value.r; }
            else if (parent == null) { t.localPosition = st.position; t.localRotation = st.rotation; }
            else
            {
                t.m_parent = parent;
                parent.m_children.Add(t);
                if (worldStays) { t.position = st.position; t.rotation = st.rotation; t.localScale = DivScale(st.lossyScale, parent.lossyScale); }
            }
            foreach (var c in pairs) Fix(c, map, 0);
            Sync(root);
            return (T)map[o];
        }

        static Vector3 DivScale(Vector3 a, Vector3 s) => new Vector3(s.x != 0f ? a.x / s.x : 0f, s.y != 0f ? a.y / s.y : 0f, s.z != 0f ? a.z / s.z : 0f);

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<Component> pairs)
        {
            var go = new GameObject(src.name) { layer = src.layer };
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            var st = src.m_transform;
            if (st.GetType() != typeof(Transform))
            {
                go.AddComponent(st.GetType());
                for (var k = st.GetType(); k != typeof(Transform); k = k.BaseType)
                    foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(go.m_transform, f.GetValue(st));
            }
            var t = go.m_transform;
            map[st] = t;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                // Every field is copied, including private fields that are not serialized, whereas
                // Unity's Instantiate carries over only serialized fields and leaves the rest at
                // their initial values.
                var cc = (Component)s_memberwise.Invoke(c, null);
                cc.m_id = Object.NextId();
                if (cc is MonoBehaviour b)
                {
                    b.m_awoken = b.m_onEnabled = b.m_started = false;
                    b.m_coroutines = new List<Coroutine>();
                    s_behaviours.Add(b);
                }
                go.Attach(cc);
                map[c] = cc;
                pairs.Add(cc);
                if (cc is Collider || cc is Rigidbody) Physics.Added(cc);
            }
            foreach (var ch in st.m_children)
            {
                if (ch.m_go.m_destroyed) continue;
                var cg = CopyTree(ch.m_go, map, pairs);
                cg.m_transform.m_parent = t;
                t.m_children.Add(cg.m_transform);
            }
            return go;
        }

        static FieldInfo[] Fields(Type t)
        {
            if (s_fields.TryGetValue(t, out var f)) return f;
            var l = new List<FieldInfo>();
            for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(Behaviour) && k != typeof(Component) && k != typeof(Object) && k != typeof(object); k = k.BaseType)
                foreach (var fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.FieldType.IsPrimitive && !fi.FieldType.IsEnum && fi.FieldType != typeof(string)) l.Add(fi);
            return s_fields[t] = l.ToArray();
        }

        static void Fix(object obj, Dictionary<object, object> map, int depth)
        {
            foreach (var f in Fields(obj.GetType()))
            {
                var v = f.GetValue(obj);
                var n = Map(v, map, depth);
                if (!ReferenceEquals(v, n)) f.SetValue(obj, n);
            }
        }

        static object Map(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null || v is string || v is Type || v is Delegate || v is MemberInfo || v.GetType().IsValueType) return v;
            if (map.TryGetValue(v, out var m)) return m;
            if (v is Object) return v;
            var t = v.GetType();
            if (v is Array a)
            {
                var et = t.GetElementType();
                if (et.IsValueType) return map[v] = a.Clone();
                var na = Array.CreateInstance(et, a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(Map(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (var e in (IList)v) nl.Add(Map(e, map, depth + 1));
                return nl;
            }
            if (t.Assembly == typeof(object).Assembly || t.Namespace?.StartsWith("System") == true)
            {
                var ctor = t.GetConstructor(new[] { t });
                if (ctor == null)
                    foreach (var i in t.GetInterfaces())
                        if (i.IsGenericType && (ctor = t.GetConstructor(new[] { i })) != null) break;
                return ctor != null ? map[v] = ctor.Invoke(new[] { v }) : v;
            }
            // only data the engine would serialize is copied: [Serializable] classes and the stand-in's own (the game's) data
            if (!t.IsSerializable && t.Assembly != typeof(Engine).Assembly) return v;
            var copy = s_memberwise.Invoke(v, null);
            map[v] = copy;
            Fix(copy, map, depth + 1);
            return copy;
        }

        /// <summary>Runs one frame of dt seconds (real time): fixed steps, Update, coroutines, cloth hook, LateUpdate, OnGUI, destroys.</summary>
        public static void Frame(float dt)
        {
            dt = Mathf.Min(dt, 1f / 3f);
            Time.s_frameCount++;
            Time.s_unscaledDeltaTime = dt;
            Time.s_unscaledTime += dt;
            Time.s_deltaTime = dt * Time.timeScale;
            Time.s_time += Time.s_deltaTime;
            Starts();
            while (Time.fixedDeltaTime > 0f && Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-5f)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixed = true;
                try
                {
                    Starts();
                    Each("FixedUpdate");
                    Physics.Simulate(Time.fixedDeltaTime);
                }
                finally { Time.s_inFixed = false; }
            }
            Starts();
            Each("Update");
            foreach (var b in s_behaviours.ToArray())
                foreach (var co in b.m_coroutines.ToArray())
                    if (!co.m_done && Ready(co.m_wait)) Step(co);
            try { MagicaCloth2.MagicaManager.beforeLateUpdateDelegate?.Invoke(); }
            catch (Exception e) { Console.Error.WriteLine(e); }
            Each("LateUpdate");
            Event.current = new Event { type = EventType.Layout };
            Each("OnGUI");
            Event.current.type = EventType.Repaint;
            Each("OnGUI");
            Event.current = null;
            for (int i = 0; i < 8; i++)
            {
                var due = s_pending.FindAll(p => p.at <= Time.s_time);
                if (due.Count == 0) break;
                s_pending.RemoveAll(p => p.at <= Time.s_time);
                foreach (var p in due) DestroyNow(p.o);
            }
            if (s_dirty)
            {
                s_dirty = false;
                s_objects.RemoveAll(g => g.m_destroyed);
                s_behaviours.RemoveAll(b => b.m_destroyed);
                Physics.Compact();
            }
        }
    }
}
