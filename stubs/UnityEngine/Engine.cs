// Stand-in for the engine's player loop, object copying and destruction, and Time. The Host calls
// Engine to run frames; the plugins only see Time and the messages it sends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    internal static class Engine
    {
        internal static readonly List<Object> all = new List<Object>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<string> guiLabels = new List<string>();
        internal static int sceneHandle = 1;
        /// <summary>Where an exception thrown by a message goes (the Host logs it).</summary>
        internal static Action<Exception> OnException = e => Console.WriteLine("! " + e);

        internal static IEnumerable<GameObject> SceneRoots() =>
            all.OfType<GameObject>().Where(g => g.InScene && g.transform.parent == null).ToArray();

        internal static IEnumerable<MonoBehaviour> ActiveBehaviours() =>
            SceneRoots().SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(false)).Where(b => b.enabled && b.awoken).ToArray();

        // ---- messages

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component c, string message)
        {
            Type t = c.GetType();
            if (!messages.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { OnException(e.InnerException ?? e); }
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed || !c.gameObject.InScene) return;
            if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
            if (mb.enabled && !mb.destroyed) Send(mb, "OnEnable");
        }

        internal static void Activate(GameObject g)
        {
            foreach (Component c in g.components.ToArray()) Wake(c);
            foreach (Transform child in g.transform.children.ToArray())
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject g)
        {
            foreach (Component c in g.components.ToArray())
                if (c is MonoBehaviour mb && mb.awoken && mb.enabled) Send(mb, "OnDisable");
            foreach (Transform child in g.transform.children.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }

        // ---- frames

        /// <summary>A new frame: frameCount advances and the clocks move by dt.</summary>
        internal static void BeginFrame(float dt)
        {
            Time.frameCount++;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
        }

        /// <summary>Start once for each behaviour, then Update of every active behaviour.</summary>
        internal static void Update()
        {
            // Only Start and Update are sent per frame here. Unity's player loop also sends
            // FixedUpdate and LateUpdate, which this stub never sends.
            foreach (MonoBehaviour b in ActiveBehaviours())
                if (!b.started && !b.destroyed) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in ActiveBehaviours())
                if (!b.destroyed && b.isActiveAndEnabled) Send(b, "Update");
        }

        internal static List<string> OnGUI()
        {
            // Each active behaviour gets OnGUI once per call. Unity may call OnGUI several times a
            // frame, once per GUI event such as layout and repaint.
            guiLabels.Clear();
            foreach (MonoBehaviour b in ActiveBehaviours()) if (!b.destroyed) Send(b, "OnGUI");
            return new List<string>(guiLabels);
        }

        /// <summary>Deferred Destroy takes effect.</summary>
        internal static void EndFrame()
        {
            while (pendingDestroy.Count > 0)
            {
                Object o = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (o is GameObject g)
            {
                if (g.activeInHierarchy) Deactivate(g);
                Kill(g);
                g.transform.parent?.children.Remove(g.transform);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    if (mb.enabled && c.gameObject.activeInHierarchy) Send(mb, "OnDisable");
                    Send(mb, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else { o.destroyed = true; all.Remove(o); }
        }

        static void Kill(GameObject g)
        {
            foreach (Transform child in g.transform.children.ToArray()) Kill(child.gameObject);
            foreach (Component c in g.components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.awoken) Send(mb, "OnDestroy");
                c.destroyed = true;
            }
            g.destroyed = true;
            all.Remove(g);
        }

        // ---- Instantiate

        internal static Object Clone(Object original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                map[so] = copy;
                CopyFields(so, copy, map);
                copy.name = so.name + "(Clone)";
                copy.hideFlags = so.hideFlags;
                all.Add(copy);
                return copy;
            }
            GameObject src = original as GameObject ?? ((Component)original).gameObject;
            GameObject root = Shell(src, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            root.name = src.name + "(Clone)";
            root.transform.SetParent(parent);
            root.transform.position = position ?? src.transform.position;
            root.transform.rotation = rotation ?? src.transform.rotation;
            if (root.activeInHierarchy) Activate(root);
            return (Object)map[original];
        }

        static GameObject Shell(GameObject src, Dictionary<object, object> map)
        {
            var copy = new GameObject(src.name) { activeSelfFlag = src.activeSelfFlag };
            map[src] = copy;
            map[src.transform] = copy.transform;
            copy.transform.localPosition = src.transform.localPosition;
            copy.transform.rotation = src.transform.rotation;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                Component made = copy.AttachNew(c.GetType());
                if (c is Behaviour b) ((Behaviour)made).CopyEnabledFlag(b);
                map[c] = made;
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject childCopy = Shell(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform);
                childCopy.transform.localPosition = child.localPosition;
            }
            return copy;
        }

        /// <summary>The object model's own bookkeeping, which a copy gets anew.</summary>
        static readonly Type[] Plumbing = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };

        /// <summary>
        /// Every instance field is copied, private and unserialized ones included, whereas Unity's
        /// Instantiate copies only serialized fields. System collections other than arrays and List
        /// stay shared with the original rather than copied.
        /// </summary>
        static void CopyFields(object from, object to, Dictionary<object, object> map, bool plain = false)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object) && (plain || !Plumbing.Contains(t)); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        /// <summary>Plain data is copied deep; references to objects inside the copy point at the copy.</summary>
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object u) return map.TryGetValue(u, out object m) ? m : u;
            Type t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate || v is Type) return v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array arr)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                map[v] = copy;
                foreach (object item in (IList)v) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (t.Assembly == typeof(object).Assembly || t.Namespace != null && t.Namespace.StartsWith("System")) return v;
            object obj = RuntimeHelpers.GetUninitializedObject(t);
            map[v] = obj;
            CopyFields(v, obj, map, true);
            return obj;
        }
    }
}
