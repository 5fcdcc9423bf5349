// Stand-in for the Unity engine's player loop (frame loop, messages, destroy, instantiate, coroutines, Time), written from the game's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // stand-in-only: the player loop. Single-threaded: everything runs inside Step on the thread that calls it.
    public static class Engine
    {
        public static event Action BetweenFrames, EarlyUpdate, AfterUpdate, LateFrame;
        public static bool IsQuitting { get; private set; }
        static bool quitRequested, inStep;
        internal static bool InStep => inStep;
        internal static int MainThread, hold;   // hold > 0: a scene is being built, messages wait
        static readonly List<GameObject> objects = new();
        static readonly List<Component> comps = new();
        static readonly List<(Object obj, float at)> destroyQueue = new();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastStep = -1;

        public static IEnumerable<GameObject> GameObjects => objects.Where(g => !g.destroyed).ToArray();
        internal static IEnumerable<GameObject> Findable() => objects.Where(g => !g.destroyed && !g.IsPrefab).ToArray();
        // A prefab survives scene loads, is hidden from Find*, gets no messages; its Instantiate copies come out active.
        public static void MarkPrefab(GameObject go) { go.prefab = true; Refresh(go); }

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Added(Component c) { comps.Add(c); RefreshComponent(c); }

        // ---- messages, found by reflection (private ones too); an exception is logged and the loop goes on ----
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(F).Where(x => x.Name == name && x.GetParameters().Length <= 1).OrderByDescending(x => x.GetParameters().Length).FirstOrDefault();
            return methods[(type, name)] = m;
        }
        internal static void Send(Component c, string name, object[] args = null)
        {
            var m = FindMethod(c.GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(c, m.GetParameters().Length == 0 ? null : args ?? new object[1]);
                if (r is IEnumerator e && c is MonoBehaviour mb && mb.gameObject.activeInHierarchy) Coroutine.Start(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- activation: Awake (first time active), OnEnable / OnDisable as the live state changes ----
        internal static void Refresh(GameObject go)
        {
            if (hold > 0) return;
            foreach (var c in go.components.ToArray()) RefreshComponent(c);
            foreach (var ch in go.transform.children.ToArray()) Refresh(ch.gameObject);
        }
        internal static void RefreshComponent(Component c)
        {
            if (hold > 0 || c.destroyed) return;
            var go = c.gameObject;
            if (c is MonoBehaviour && !c.awake && !c.dying && go.activeInHierarchy) { c.awake = true; Send(c, "Awake"); }
            bool should = c.ShouldBeLive;
            if (should == c.live) return;
            c.live = should;
            try { c.OnLive(should); } catch (Exception e) { Debug.LogException(e); }
            if (c is MonoBehaviour mb)
            {
                Send(c, should ? "OnEnable" : "OnDisable");
                if (!go.activeInHierarchy || c.dying) Coroutine.StopAll(mb);
            }
        }

        // ---- destroy: at the end of the frame ----
        internal static void ScheduleDestroy(Object o, float t)
        {
            if (!o.dying && !destroyQueue.Any(d => ReferenceEquals(d.obj, o))) destroyQueue.Add((o, Time.time + t));
        }
        internal static void DestroyNow(Object o)
        {
            if (o.destroyed || o.dying) return;
            if (o is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            if (o is Component c)
            {
                c.dying = true;
                RefreshComponent(c);
                if (c.awake) Send(c, "OnDestroy");
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else if (o is GameObject go)
            {
                var all = new List<GameObject>(); Collect(go, all);
                foreach (var g in all) { g.dying = true; foreach (var k in g.components) k.dying = true; }
                foreach (var g in all) foreach (var k in g.components.ToArray()) RefreshComponent(k);
                foreach (var g in all) foreach (var k in g.components.ToArray()) if (k.awake) Send(k, "OnDestroy");
                go.transform.parentField?.children.Remove(go.transform);
                go.transform.parentField = null;
                foreach (var g in all) { g.destroyed = true; foreach (var k in g.components) k.destroyed = true; }
            }
            else o.destroyed = true;
        }
        static void Collect(GameObject g, List<GameObject> l) { l.Add(g); foreach (var c in g.transform.children) Collect(c.gameObject, l); }
        internal static void ProcessDestroys()
        {
            for (int guard = 0; guard < 10; guard++)
            {
                var due = destroyQueue.Where(d => d.at <= Time.time).ToList();
                if (due.Count == 0) break;
                destroyQueue.RemoveAll(d => d.at <= Time.time);
                foreach (var d in due) DestroyNow(d.obj);
            }
            Purge();
        }
        internal static void Purge() { objects.RemoveAll(g => g.destroyed); comps.RemoveAll(c => c.destroyed); }

        // ---- instantiate: deep copy of the hierarchy; fields copied shallowly, references into the copied hierarchy re-pointed ----
        internal static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? at)
        {
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            hold++;
            GameObject root;
            try
            {
                root = CloneTree(srcGo, map);
                root.name = srcGo.name + "(Clone)";
                // A copy of a prefab root always comes out active here, whereas Unity gives the
                // copy the same active state as the prefab root, so an inactive prefab yields an
                // inactive instance in Unity.
                if (srcGo.IsPrefab) root.activeSelfField = true;
                root.sceneField = parent != null ? parent.gameObject.sceneField : SceneManager.sceneForNewObjects;
                foreach (var kv in map) if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, kv.Value, map);
                foreach (var kv in map) if (kv.Key is Component sc) ((Component)kv.Value).AfterClone(sc);
                var t = root.transform;
                if (parent != null)
                {
                    t.parentField = parent; parent.children.Add(t);
                    if (worldStays) { t.position = srcGo.transform.position; t.rotation = srcGo.transform.rotation; }
                }
                if (at.HasValue) { t.position = at.Value.p; t.rotation = at.Value.r; }
            }
            finally { hold--; }
            Refresh(root);
            return map[original];
        }
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform) { tag = src.tag, layer = src.layer, activeSelfField = src.activeSelfField };
            map[src] = go; map[src.transform] = go.transform;
            var st = src.transform; var t = go.transform;
            t.localRot = st.localRot; t.localScl = st.localScl;
            if (st is RectTransform sr) ((RectTransform)t).CopyRect(sr); else t.localPos = st.localPos;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObjectField = go; go.components.Add(n); comps.Add(n);
                map[c] = n;
            }
            foreach (var ch in st.children)
            {
                var cg = CloneTree(ch.gameObject, map);
                cg.transform.parentField = t; t.children.Add(cg.transform);
            }
            return go;
        }
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var f)) return f;
            var l = new List<FieldInfo>();
            for (var t = type; t != typeof(Component) && t != typeof(Behaviour); t = t.BaseType)
                l.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            if (typeof(Behaviour).IsAssignableFrom(type)) l.Add(typeof(Behaviour).GetField(nameof(Behaviour.enabledField), BindingFlags.Instance | BindingFlags.NonPublic));
            return fieldCache[type] = l.ToArray();
        }
        static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            // Every instance field is copied, private and non-serialized ones included, and plain
            // class instances stay shared between original and copy; Unity copies only serialized
            // fields, gives serializable class instances their own copies and leaves
            // non-serialized fields at their defaults.
            foreach (var f in Fields(src.GetType())) if (!(f.IsInitOnly && f.FieldType.IsValueType)) f.SetValue(dst, Remap(f.GetValue(src), map));
        }
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var n) ? n : o;
                case UnityEventBase ev: return ev.Clone();
                case Array a when !a.GetType().GetElementType().IsValueType:
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map), i);
                    return na;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in list) nl.Add(Remap(x, map));
                    return nl;
                default: return v;
            }
        }

        // ---- frame loop ----
        public static void Step()
        {
            double now = clock.Elapsed.TotalSeconds;
            // The first frame counts as 1/60 s and later frames are capped at 0.1 s of real time;
            // Unity caps deltaTime with Time.maximumDeltaTime, which defaults to about 0.333 s, so
            // after a long stall this stub runs fewer FixedUpdate steps than Unity would.
            float dt = lastStep < 0 ? 1f / 60f : (float)Math.Min(now - lastStep, 0.1);
            lastStep = now;
            Step(dt);
        }
        public static void Step(float deltaTime)
        {
            if (IsQuitting || inStep) return;
            inStep = true; MainThread = Environment.CurrentManagedThreadId;
            try
            {
                Raise(BetweenFrames);
                Time.Advance(deltaTime);
                RunStarts();
                Time.fixedAccum += Time.deltaTime;
                while (Time.fixedAccum >= Time.fixedDeltaTime && !quitRequested)
                {
                    Time.fixedAccum -= Time.fixedDeltaTime;
                    Time.inFixed = true;
                    try { ForEach("FixedUpdate"); Physics2D.StepWorld(Time.fixedDeltaTime); }
                    finally { Time.inFixed = false; }
                }
                Raise(EarlyUpdate);
                RunStarts();
                ForEach("Update");
                Coroutine.Tick();
                Raise(AfterUpdate);
                ForEach("LateUpdate");
                Raise(LateFrame);
                ProcessDestroys();
                SceneManager.ProcessPending();
            }
            finally { inStep = false; }
            if (quitRequested) DoQuit();
        }
        static void Raise(Action ev)
        {
            if (ev != null) foreach (Action a in ev.GetInvocationList()) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
        }
        static void RunStarts()
        {
            for (int guard = 0; guard < 8; guard++)
            {
                var pending = comps.Where(c => c is MonoBehaviour && c.live && !c.started).ToArray();
                if (pending.Length == 0) return;
                foreach (var c in pending) if (c.live && !c.started) { c.started = true; Send(c, "Start"); }
            }
        }
        static void ForEach(string message)
        {
            foreach (var c in comps.ToArray()) if (c.live && c.started && c is MonoBehaviour) Send(c, message);
        }
        public static void Run()
        {
            while (!IsQuitting)
            {
                double t0 = clock.Elapsed.TotalSeconds;
                Step();
                double rest = 1.0 / 60 - (clock.Elapsed.TotalSeconds - t0);
                if (rest > 0.001) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }
        // Application.Quit: OnApplicationQuit to all, then everything is destroyed and Run returns (at the end of the frame when inside one).
        internal static void Quit() { quitRequested = true; if (!inStep) DoQuit(); }
        static void DoQuit()
        {
            if (IsQuitting) return;
            foreach (var c in comps.ToArray()) if (c is MonoBehaviour && c.awake && !c.destroyed) Send(c, "OnApplicationQuit");
            IsQuitting = true;
            DestroyAll();
        }
        static void DestroyAll()
        {
            hold = 0;
            foreach (var g in objects.ToArray()) if (!g.destroyed && g.transform.parentField == null) DestroyNow(g);
            objects.Clear(); comps.Clear(); destroyQueue.Clear(); Coroutine.all.Clear();
        }
        // Tests: destroy everything (DontDestroyOnLoad and prefabs too), time back to 0, prefs dropped from memory; scene registrations stay.
        public static void Reset()
        {
            DestroyAll();
            IsQuitting = quitRequested = inStep = false;
            lastStep = -1; MainThread = Environment.CurrentManagedThreadId;
            Time.Reset();
            PlayerPrefs.ResetMemory();
            Physics2D.ResetWorld();
            SceneManager.ResetScenes();
        }
    }

    public static class Time
    {
        internal static bool inFixed;
        internal static float fixedAccum, dt;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// In Unity this reads the wall clock on each call and moves within a frame; here it
        /// changes only when a frame starts, and under Step(float) it advances by the given delta
        /// rather than by real elapsed time.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;   // frames advance it by real elapsed time (Engine.Step())
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float d) { frameCount++; unscaledDeltaTime = d; dt = d * timeScale; time += dt; unscaledTime += d; }
        internal static void Reset() { time = unscaledTime = fixedAccum = dt = unscaledDeltaTime = 0; frameCount = 0; timeScale = 1; fixedDeltaTime = 0.02f; }
    }

    // ---- coroutines and yield instructions ----
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    // Custom yields run like nested routines: checked at once, then once a frame.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float wait; float until = -1;
        public WaitForSecondsRealtime(float time) { wait = time; }
        public override bool keepWaiting { get { if (until < 0) until = Time.unscaledTime + wait; if (Time.unscaledTime < until) return true; until = -1; return false; } }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => p(); }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool done;
        public virtual bool isDone => done;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> all = new();
        MonoBehaviour owner;
        bool done;
        readonly Stack<IEnumerator> stack = new();
        object wait; float until; int yieldFrame;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator e)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(e); all.Add(c); c.Advance();
            return c;
        }
        internal void Stop() => done = true;
        internal static void StopAll(MonoBehaviour owner) { foreach (var c in all) if (ReferenceEquals(c.owner, owner)) c.done = true; }
        // Every wait lasts at least to the next frame.
        bool Ready() => Time.frameCount > yieldFrame && wait switch
        {
            WaitForSeconds => Time.time >= until,
            Coroutine c => c.done,
            AsyncOperation a => a.isDone,
            _ => true,
        };
        void Advance()
        {
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; break; }
                if (!more) { stack.Pop(); if (stack.Count == 0) done = true; continue; }
                var cur = top.Current;
                if (cur is IEnumerator ie) { stack.Push(ie); continue; }   // nested routines and custom yields run at once
                wait = cur; yieldFrame = Time.frameCount;
                if (cur is WaitForSeconds w) until = Time.time + w.seconds;
                break;
            }
        }
        internal static void Tick()
        {
            foreach (var c in all.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed) { c.done = true; continue; }
                bool ready;
                try { ready = c.Ready(); } catch (Exception e) { Debug.LogException(e); c.done = true; continue; }
                if (ready) c.Advance();
            }
            all.RemoveAll(c => c.done);
        }
    }
}
