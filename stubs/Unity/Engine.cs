// Stand-in for Unity's engine: the frame loop (host API `Engine`), Time, coroutines, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using DG.Tweening;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame;
        internal float until;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Engine
    {
        private sealed class InvokeEntry
        {
            public MonoBehaviour owner;
            public string method;
            public float time;
            public float rate;
            public bool cancelled;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly Dictionary<Transform, Tweener> tweens = new Dictionary<Transform, Tweener>(ReferenceEqualityComparer.Instance);
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        private static HashSet<(GameObject, Collider)> inside = new HashSet<(GameObject, Collider)>();
        private static readonly Dictionary<Component, string> shown = new Dictionary<Component, string>(ReferenceEqualityComparer.Instance);
        private static readonly List<(int, AsyncOperation)> loads = new List<(int, AsyncOperation)>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double lastFrame;
        private static float fixedTime;

        public static bool QuitRequested { get; set; }

        public static Action<int> SceneLoader { get; set; }

        public static int ActiveSceneIndex { get; set; }

        public static int RecenterCount { get; internal set; }

        public static GameObject MakePrefab(GameObject root)
        {
            root.isPrefab = true;
            return root;
        }

        public static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            // Frame time is capped at 0.1 seconds in this stub, while Unity's default maximum
            // delta time is about a third of a second.
            float dt = (float)Math.Min(now - lastFrame, 0.1);
            lastFrame = now;
            Time.frameCount++;
            Time.time += dt;
            Time.deltaTime = dt;
            float frameTime = Time.time;

            foreach (MonoBehaviour mb in Live())
            {
                if (!mb.started && Alive(mb))
                {
                    mb.started = true;
                    // The return value is dropped, so an IEnumerator Start does not run as a
                    // coroutine here, as it would in Unity.
                    Send(mb, "Start");
                }
            }
            while (fixedTime + 0.02f <= frameTime)
            {
                fixedTime += 0.02f;
                Time.time = fixedTime;
                Time.deltaTime = 0.02f;
                foreach (MonoBehaviour mb in Live())
                {
                    if (mb.started && Alive(mb)) Send(mb, "FixedUpdate");
                }
            }
            Time.time = frameTime;
            Time.deltaTime = dt;
            foreach (MonoBehaviour mb in Live())
            {
                if (mb.started && Alive(mb)) Send(mb, "Update");
            }
            // No LateUpdate is sent by this loop, while Unity calls LateUpdate each frame after
            // Update and the coroutines.
            RunCoroutines();
            RunInvokes();
            RunTweens(dt);
            CheckTriggers();
            RunLoads();
            PrintScreen();
        }

        public static bool Run(Func<bool> until = null, double timeoutSeconds = double.MaxValue)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                double start = watch.Elapsed.TotalSeconds;
                Frame();
                if (until != null && until()) return true;
                if (QuitRequested) return until == null;
                if (watch.Elapsed.TotalSeconds >= timeoutSeconds) return false;
                double wait = 1.0 / 60 - (watch.Elapsed.TotalSeconds - start);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        public static void Reset()
        {
            DestroyScene();
            objects.Clear();
            coroutines.Clear();
            invokes.Clear();
            tweens.Clear();
            inside.Clear();
            shown.Clear();
            loads.Clear();
            QuitRequested = false;
            ActiveSceneIndex = 0;
            RecenterCount = 0;
            VR.VRSettings.Reset();
            Time.time = 0;
            Time.deltaTime = 0;
            Time.frameCount = 0;
            fixedTime = 0;
            lastFrame = clock.Elapsed.TotalSeconds;
        }

        public static bool Click(string name)
        {
            GameObject go = GameObject.Find(name);
            Button button = go is null ? null : go.GetComponent<Button>();
            if (button is null || !button.interactable || !button.enabled)
            {
                Debug.LogWarning("Click: no active interactable button named " + name);
                return false;
            }
            try
            {
                button.onClick.Invoke();
            }
            catch (Exception e)
            {
                LogException(e);
            }
            return true;
        }

        internal static void LogException(Exception e)
        {
            string at = e.StackTrace == null ? "" : " " + e.StackTrace.Split('\n')[0].Trim();
            Debug.LogError(e.GetType().Name + ": " + e.Message + at);
        }

        internal static MethodInfo FindMethod(Type type, string name, int argc)
        {
            if (methods.TryGetValue((type, name, argc), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length == argc && !m.IsGenericMethodDefinition)
                    {
                        found = m;
                        break;
                    }
                }
            }
            methods[(type, name, argc)] = found;
            return found;
        }

        internal static void Send(Component target, string name, params object[] args)
        {
            MethodInfo m = FindMethod(target.GetType(), name, args.Length);
            if (m == null) return;
            try
            {
                m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        private static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in objects)
            {
                if (!go.activeInHierarchy || !go.inScene) continue;
                foreach (Component c in go.components)
                {
                    if (c is MonoBehaviour mb && mb.awoken && mb.enabled) list.Add(mb);
                }
            }
            return list;
        }

        private static bool Alive(MonoBehaviour mb)
        {
            return !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy;
        }

        internal static void AwakeTree(GameObject go)
        {
            if (go.activeInHierarchy && go.inScene) AwakeAll(go);
        }

        private static void AwakeAll(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.awoken && !mb.destroyed && go.activeInHierarchy)
                {
                    mb.awoken = true;
                    // Awake is not followed by OnEnable here, whereas Unity sends OnEnable right
                    // after Awake to an enabled behaviour.
                    Send(mb, "Awake");
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) AwakeAll(child.gameObject);
            }
        }

        // Instantiate and Destroy

        internal static Object Instantiate(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src is null) return original.CloneAsset();
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(src, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            }
            copy.name = src.name + "(Clone)";
            Transform t = copy.transform;
            // With a parent given, the placed position and rotation are ignored here, whereas
            // Unity's Instantiate with position, rotation and parent sets them in world space.
            if (parent is not null)
            {
                t.SetParent(parent, false);
            }
            else
            {
                t.position = placed ? position : src.transform.position;
                t.rotation = placed ? rotation : src.transform.rotation;
            }
            AwakeTree(copy);
            return map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            bool rect = src.transform is RectTransform;
            GameObject go = rect ? new GameObject(src.name, typeof(RectTransform)) : new GameObject(src.name);
            go.tag = src.tag;
            go.m_active = src.m_active;
            Transform s = src.transform, d = go.transform;
            d.localPosition = s.localPosition;
            d.localRotation = s.localRotation;
            d.localScale = s.localScale;
            if (rect) ((RectTransform)d).sizeDelta = ((RectTransform)s).sizeDelta;
            map[src] = go;
            map[s] = d;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in s.children)
            {
                GameObject cg = CopyTree(child.gameObject, map);
                cg.transform.m_parent = d;
                d.children.Add(cg.transform);
            }
            return go;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every field is copied here, including private and unserialized ones, and
                    // delegate fields are not copied, while Unity's Instantiate copies only
                    // serialized fields.
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
            if (dst is MonoBehaviour mb)
            {
                mb.awoken = false;
                mb.started = false;
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            // A UnityEvent becomes a new empty one, dropping the persistent listeners that Unity's
            // Instantiate would copy.
            if (value is UnityEvent) return Activator.CreateInstance(value.GetType(), true);
            if (value is Array a)
            {
                Array na = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < na.Length; i++) na.SetValue(Remap(a.GetValue(i), map), i);
                }
                return na;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(Remap(item, map));
                return list;
            }
            return value;
        }

        private static void DestroyScene()
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.transform.m_parent is null) Destroy(go);
            }
        }

        /// <summary>
        /// Objects are marked destroyed and dropped at once in this stub, while Unity delays
        /// destruction until after the current Update loop.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            // Destroying a Transform is ignored silently here, while Unity logs an error for it.
            if (Object.Dead(obj) || obj is Transform) return;
            var dead = new List<Object>();
            if (obj is GameObject go)
            {
                Transform p = go.transform.m_parent;
                if (p is not null) p.children.Remove(go.transform);
                go.transform.m_parent = null;
                DestroyTree(go, dead);
            }
            else if (obj is Component c)
            {
                // No OnDisable is sent before OnDestroy here, unlike Unity for an enabled
                // behaviour on an active object.
                if (c is MonoBehaviour mb && mb.awoken) Send(mb, "OnDestroy");
                c.gameObject.components.Remove(c);
                dead.Add(c);
            }
            else
            {
                dead.Add(obj);
            }
            foreach (Object o in dead)
            {
                o.destroyed = true;
                if (o is GameObject g) objects.Remove(g);
            }
        }

        private static void DestroyTree(GameObject go, List<Object> dead)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Send(mb, "OnDestroy");
                dead.Add(c);
            }
            foreach (Transform child in go.transform.children.ToArray()) DestroyTree(child.gameObject, dead);
            dead.Add(go);
        }

        // Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            while (true)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e);
                    co.done = true;
                    return;
                }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        co.done = true;
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.wait = y;
                co.frame = Time.frameCount;
                if (y is WaitForSeconds w) co.until = Time.time + w.seconds;
                return;
            }
        }

        private static bool Ready(Coroutine co)
        {
            if (Time.frameCount <= co.frame) return false;
            switch (co.wait)
            {
                case WaitForSeconds _:
                    return Time.time >= co.until;
                case WWW www:
                    return www.isDone;
                case AsyncOperation op:
                    return op.isDone;
                case Coroutine other:
                    return other.done;
                default:
                    return true;
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (Object.Dead(co.owner) || !co.owner.gameObject.activeInHierarchy) co.done = true;
                else if (Ready(co)) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // Invoke / InvokeRepeating

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate)
        {
            invokes.Add(new InvokeEntry { owner = owner, method = method, time = Time.time + time, rate = rate });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string method)
        {
            foreach (InvokeEntry e in invokes)
            {
                if (ReferenceEquals(e.owner, owner) && e.method == method) e.cancelled = true;
            }
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in invokes.ToArray())
            {
                while (!e.cancelled && Time.time >= e.time)
                {
                    if (Object.Dead(e.owner))
                    {
                        e.cancelled = true;
                        break;
                    }
                    if (e.rate > 0) e.time += e.rate;
                    else e.cancelled = true;
                    if (FindMethod(e.owner.GetType(), e.method, 0) == null)
                    {
                        Debug.LogError("Trying to Invoke method: " + e.owner.GetType().Name + "." + e.method + " couldn't be called.");
                        e.cancelled = true;
                        break;
                    }
                    Send(e.owner, e.method);
                }
            }
            invokes.RemoveAll(e => e.cancelled);
        }

        // DOTween moves, triggers, scene loads and the screen

        private static void RunTweens(float dt)
        {
            foreach (KeyValuePair<Transform, Tweener> pair in new List<KeyValuePair<Transform, Tweener>>(tweens))
            {
                if (!ReferenceEquals(tweens.GetValueOrDefault(pair.Key), pair.Value)) continue;
                if (Object.Dead(pair.Key) || pair.Value.Step(dt)) tweens.Remove(pair.Key);
            }
        }

        /// <summary>
        /// Triggers are checked once a frame by testing each receiver's position against trigger
        /// colliders, and only OnTriggerEnter is sent, to the receiver alone; Unity tests collider
        /// overlap in the physics step, needs a Rigidbody on one side, and also sends OnTriggerStay
        /// and OnTriggerExit to both objects.
        /// </summary>
        private static void CheckTriggers()
        {
            var colliders = new List<Collider>();
            var receivers = new List<GameObject>();
            foreach (GameObject go in objects)
            {
                if (!go.activeInHierarchy || !go.inScene) continue;
                bool receiver = false;
                foreach (Component c in go.components)
                {
                    if (c is Collider col && col.isTrigger) colliders.Add(col);
                    else if (c is MonoBehaviour mb && mb.started && FindMethod(c.GetType(), "OnTriggerEnter", 1) != null) receiver = true;
                }
                if (receiver) receivers.Add(go);
            }
            var now = new HashSet<(GameObject, Collider)>();
            foreach (GameObject go in receivers)
            {
                foreach (Collider col in colliders)
                {
                    if (ReferenceEquals(col.gameObject, go) || go.destroyed || col.destroyed) continue;
                    if (!col.Contains(go.transform.position)) continue;
                    now.Add((go, col));
                    if (inside.Contains((go, col))) continue;
                    foreach (Component c in go.components.ToArray())
                    {
                        if (!c.destroyed) Send(c, "OnTriggerEnter", col);
                    }
                }
            }
            inside = now;
        }

        internal static void QueueLoad(int index, AsyncOperation op)
        {
            loads.Add((index, op));
        }

        private static void RunLoads()
        {
            while (loads.Count > 0)
            {
                (int index, AsyncOperation op) = loads[0];
                loads.RemoveAt(0);
                // The old scene goes and the new one loads within the frame the load was queued
                // in, while Unity's asynchronous loading finishes on a later frame.
                DestroyScene();
                ActiveSceneIndex = index;
                try
                {
                    SceneLoader?.Invoke(index);
                }
                catch (Exception e)
                {
                    LogException(e);
                }
                op.isDone = true;
            }
        }

        private static void PrintScreen()
        {
            foreach (GameObject go in objects)
            {
                if (!go.activeInHierarchy || !go.inScene) continue;
                foreach (Component c in go.components)
                {
                    string s;
                    if (c is Text t && t.enabled) s = t.text;
                    else if (c is TextMesh m) s = m.text;
                    else continue;
                    s = s ?? "";
                    if (shown.TryGetValue(c, out string old) ? old == s : s.Length == 0) continue;
                    shown[c] = s;
                    Console.Out.WriteLine("[screen] " + go.name + ": " + s);
                }
            }
        }
    }
}
