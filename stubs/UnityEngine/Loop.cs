// Stand-in of Unity: the engine's inside. Components' lifecycle (Awake, OnEnable, Start, Update, LateUpdate,
// OnDisable, OnDestroy, OnApplicationQuit, found by reflection), coroutines and yield instructions, Time,
// deferred Destroy, Instantiate and the frame loop. StandIn (Commands.cs) drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Every frame advances by this fixed step, so deltaTime never reflects measured frame time
        /// as it does in Unity.
        /// </summary>
        internal const float Step = 1f / 60f;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// This advances by the fixed step each frame rather than reading the wall clock as Unity
        /// does, so real-time waits finish in frames, not seconds.
        /// </summary>
        public static float realtimeSinceStartup => (float)Engine.realtime;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Stored but never read by the frame loop; in Unity a nonzero value fixes deltaTime at one
        /// over it.
        /// </summary>
        public static int captureFramerate { get; set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float waitTime;
        float until = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal Func<bool> doneCheck;
        public bool isDone => doneCheck == null || doneCheck();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        // What the routine waits for before its next step.
        internal int waitFrame;            // resume on a frame after this one
        internal float waitUntilTime = -1; // scaled game time (WaitForSeconds)
        internal bool waitEndOfFrame;
        internal Coroutine waitCoroutine;
        internal AsyncOperation waitOp;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }
        internal void Stop() { done = true; stack.Clear(); }
    }

    /// <summary>The engine's state and frame loop.</summary>
    internal static class Engine
    {
        internal static GameObject constructing;
        internal static readonly List<Transform> roots = new List<Transform>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> startQueue = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        internal static double realtime;
        internal static int realOpsInFlight;
        internal static bool quitRequested, quitDone;
        static bool inEndOfFrame;

        // ---- objects ----

        internal static T Make<T>(GameObject go) where T : Component => (T)Make(typeof(T), go);
        internal static Component Make(Type type, GameObject go)
        {
            var prev = constructing;
            constructing = go;
            try { return (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
            finally { constructing = prev; }
        }

        internal static void AddRoot(Transform t) => roots.Add(t);

        internal static void Detach(Transform t)
        {
            if (t.parentT != null) t.parentT.children.Remove(t); else roots.Remove(t);
            t.parentT = null;
        }

        /// <summary>Puts a RectTransform where the plain Transform was (UI components need one).</summary>
        internal static RectTransform UpgradeToRect(GameObject go)
        {
            var old = go.transform;
            var rt = Make<RectTransform>(go);
            rt.parentT = old.parentT;
            rt.lpos = old.lpos; rt.lrot = old.lrot; rt.lscale = old.lscale;
            var list = old.parentT != null ? old.parentT.children : roots;
            int i = list.IndexOf(old);
            if (i >= 0) list[i] = rt;
            foreach (var c in old.children) { c.parentT = rt; rt.children.Add(c); }
            old.children.Clear();
            old.destroyed = true;
            go.comps[0] = rt;
            return rt;
        }

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.msgs = Messages.For(mb.GetType());
                behaviours.Add(mb);
            }
            Refresh(c);
        }

        internal static void Collect<T>(GameObject go, Type type, List<T> into, bool onlyActive, bool all)
        {
            if (onlyActive && !go.activeInHierarchy) return;
            foreach (var c in go.comps)
                if (!c.destroyed && type.IsInstanceOfType(c)) { into.Add((T)(object)c); if (!all) return; }
        }

        /// <summary>The object searched from is always searched (as Unity documents); below it, inactive children
        /// (activeSelf off) are skipped with their subtrees unless includeInactive. From a root this is activeInHierarchy.</summary>
        internal static void CollectChildren<T>(Transform t, Type type, List<T> into, bool includeInactive, bool firstOnly, bool top = true)
        {
            if (!includeInactive && !top && !t.gameObject.activeSelf) return;
            Collect(t.gameObject, type, into, false, true);
            if (firstOnly && into.Count > 0) return;
            for (int i = 0; i < t.children.Count; i++)
            {
                CollectChildren(t.children[i], type, into, includeInactive, firstOnly, false);
                if (firstOnly && into.Count > 0) return;
            }
        }

        /// <summary>Every live object of a type, in hierarchy order.</summary>
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            foreach (var r in roots.ToArray()) CollectChildren(r, typeof(Component), l, includeInactive, false, false);
            foreach (var c in l)
            {
                if (type == typeof(GameObject)) { if (c is Transform) yield return c.gameObject; }
                else if (type.IsInstanceOfType(c)) yield return c;
            }
        }

        /// <summary>All transforms in hierarchy order (roots in order, depth first).</summary>
        internal static void Walk(Transform t, int depth, Action<Transform, int> f)
        {
            f(t, depth);
            for (int i = 0; i < t.children.Count; i++) Walk(t.children[i], depth + 1, f);
        }

        // ---- lifecycle ----

        internal sealed class Messages
        {
            static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
            /// <summary>
            /// Only these messages are looked up, so FixedUpdate, physics and trigger callbacks
            /// never run here, though Unity sends them.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;
            public static Messages For(Type t)
            {
                if (cache.TryGetValue(t, out var m)) return m;
                m = new Messages
                {
                    Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"),
                    Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"),
                    OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"), OnApplicationQuit = Find(t, "OnApplicationQuit"),
                };
                cache[t] = m;
                return m;
            }
            static MethodInfo Find(Type t, string name)
            {
                for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (mi != null) return mi;
                }
                return null;
            }
        }

        internal static void Call(MonoBehaviour mb, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                var r = m.Invoke(mb, null);
                // Any message returning IEnumerator becomes a coroutine here, Awake and Update
                // included; Unity runs Start that way but not Awake or Update.
                if (r is IEnumerator e) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Refresh(Transform t)
        {
            var g = t.gameObject;
            if (g.destroyed) return;
            foreach (var c in g.comps.ToArray()) if (!c.destroyed) Refresh(c);
            foreach (var ch in t.children.ToArray()) Refresh(ch);
        }

        /// <summary>Brings one component's Awake/OnEnable/OnDisable state in line with its object's activity.</summary>
        internal static void Refresh(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed || mb.go == null) return;
            bool active = mb.go.activeInHierarchy;
            if (active && !mb.awoken)
            {
                mb.awoken = true;
                Call(mb, mb.msgs.Awake);
                if (mb.destroyed) return;
                active = mb.go.activeInHierarchy;
            }
            bool shouldLive = active && mb.enabledFlag;
            if (shouldLive && !mb.live)
            {
                mb.live = true;
                Call(mb, mb.msgs.OnEnable);
                if (!mb.started && !mb.startQueued) { mb.startQueued = true; startQueue.Add(mb); }
            }
            else if (!shouldLive && mb.live)
            {
                mb.live = false;
                Call(mb, mb.msgs.OnDisable);
            }
            if (!active) StopAllCoroutines(mb);
        }

        // ---- destroy ----

        internal static void DestroyLater(Object o, float delay)
        {
            destroyQueue.Add((o, Time.time + delay));
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g) DestroyObject(g, true);
            else if (o is Transform t) DestroyObject(t.gameObject, true);
            else if (o is Component c) DestroyComponent(c);
            else o.destroyed = true;
        }

        static void DestroyObject(GameObject g, bool detach)
        {
            if (g.destroyed) return;
            var t = g.transform;
            foreach (var c in g.comps.ToArray())
                if (c is MonoBehaviour mb && mb.live) { mb.live = false; Call(mb, mb.msgs.OnDisable); }
            foreach (var ch in t.children.ToArray()) DestroyObject(ch.gameObject, false);
            foreach (var c in g.comps.ToArray()) EndComponent(c);
            g.destroyed = true;
            if (detach) Detach(t);
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.live) { mb.live = false; Call(mb, mb.msgs.OnDisable); }
            EndComponent(c);
            c.go.comps.Remove(c);
        }

        static void EndComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                StopAllCoroutines(mb);
                if (mb.awoken) Call(mb, mb.msgs.OnDestroy);
            }
            c.destroyed = true;
        }

        // ---- Instantiate ----

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var copyGo = CloneTree(srcGo.transform, map, out var pending);
            copyGo.name = srcGo.name + "(Clone)";
            var ct = copyGo.transform;
            // Copy the fields now that every object of the copy exists (references are mapped into it).
            foreach (var (src, dst) in pending) CopyFields(src, dst, map);
            if (parent != null)
            {
                var wp = srcGo.transform.position; var wr = srcGo.transform.rotation;
                ct.SetParentQuiet(parent);
                if (worldPositionStays) { ct.position = wp; ct.rotation = wr; }
            }
            // The copy was built inactive; now it wakes as the original's activity says.
            copyGo.activeFlag = srcGo.activeFlag;
            foreach (var (src, dst) in pending) if (dst is MonoBehaviour mb) { mb.msgs = Messages.For(mb.GetType()); behaviours.Add(mb); }
            Refresh(ct);
            return map[original];
        }

        static GameObject CloneTree(Transform src, Dictionary<Object, Object> map, out List<(Component, Component)> pending)
        {
            pending = new List<(Component, Component)>();
            return CloneNode(src, null, map, pending);
        }

        static GameObject CloneNode(Transform src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pending)
        {
            var sg = src.gameObject;
            var g = new GameObject(sg.name);
            g.activeFlag = parent == null ? false : sg.activeFlag;
            g.layer = sg.layer;
            map[sg] = g;
            if (src is RectTransform) UpgradeToRect(g);
            var t = g.transform;
            map[src] = t;
            pending.Add((src, t));
            if (parent != null) t.SetParentQuiet(parent);
            foreach (var c in sg.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var d = Make(c.GetType(), g);
                g.comps.Add(d);
                map[c] = d;
                pending.Add((c, d));
            }
            foreach (var ch in src.children) CloneNode(ch, t, map, pending);
            return g;
        }

        static readonly HashSet<Type> baseTypes = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Transform st)
            {
                var dt = (Transform)dst;
                dt.lpos = st.lpos; dt.lrot = st.lrot; dt.lscale = st.lscale;
                if (st is RectTransform sr) ((RectTransform)dt).CopyFrom(sr);
                return;
            }
            if (src is Behaviour sb) ((Behaviour)dst).enabledFlag = sb.enabledFlag;
            for (var type = src.GetType(); type != null && !baseTypes.Contains(type); type = type.BaseType)
            {
                bool ownType = type.Assembly == typeof(Engine).Assembly;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    // Private fields of game types are never copied, even with [SerializeField],
                    // which Unity's Instantiate does copy.
                    if (!ownType && !f.IsPublic) continue;
                    var ft = f.FieldType;
                    if (typeof(Delegate).IsAssignableFrom(ft) || typeof(Events.UnityEventBase).IsAssignableFrom(ft)) continue;
                    if (!ownType && !Serializable(ft)) continue;
                    f.SetValue(dst, MapValue(f.GetValue(src), map));
                }
            }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            // Any struct passes here; Unity serializes a custom struct only when it carries
            // [Serializable].
            return t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object MapValue(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
            {
                var c = (Array)a.Clone();
                for (int i = 0; i < c.Length; i++) c.SetValue(MapValue(c.GetValue(i), map), i);
                return c;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var c = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in l) c.Add(MapValue(x, map));
                return c;
            }
            // Other values, including arrays of non-Object elements and instances of
            // [Serializable] classes, are shared with the original; Unity's Instantiate gives the
            // copy its own instances.
            return v;
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (mb.go == null || !mb.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(mb, routine);
            mb.hasCoroutines = true;
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            foreach (var co in coroutines) if (co.owner == mb && co.root == routine) co.Stop();
        }

        internal static void StopAllCoroutines(MonoBehaviour mb)
        {
            if (!mb.hasCoroutines) return;
            mb.hasCoroutines = false;
            foreach (var co in coroutines) if (co.owner == mb) co.Stop();
        }

        /// <summary>Runs a coroutine until it waits for something or ends.</summary>
        static void Step(Coroutine co)
        {
            co.waitFrame = -1; co.waitUntilTime = -1; co.waitEndOfFrame = false; co.waitCoroutine = null; co.waitOp = null;
            while (!co.done)
            {
                if (co.stack.Count == 0) { co.done = true; return; }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.Stop(); return; }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        co.waitFrame = Time.frameCount;
                        return;
                    case WaitForSeconds w:
                        co.waitUntilTime = Time.time + w.seconds;
                        co.waitFrame = Time.frameCount;
                        return;
                    case WaitForEndOfFrame _:
                        co.waitEndOfFrame = true;
                        co.waitFrame = inEndOfFrame ? Time.frameCount : Time.frameCount - 1;
                        return;
                    case Coroutine c:
                        if (c.done) continue;
                        co.waitCoroutine = c;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.waitOp = op;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    default:
                        co.waitFrame = Time.frameCount;
                        return;
                }
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            if (co.owner.destroyed || co.owner.go == null || !co.owner.go.activeInHierarchy) { co.Stop(); return false; }
            if (co.waitEndOfFrame != endOfFrame) return false;
            if (co.waitCoroutine != null) return co.waitCoroutine.done;
            if (co.waitOp != null) return co.waitOp.isDone;
            if (Time.frameCount <= co.waitFrame) return false;
            if (co.waitUntilTime >= 0 && Time.time < co.waitUntilTime) return false;
            return true;
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
                if (!co.done && Ready(co, endOfFrame)) Step(co);
            coroutines.RemoveAll(c => c.done);
        }


        // ---- the frame ----

        internal static void Frame()
        {
            if (quitDone) return;
            Pace();
            Time.frameCount++;
            Time.unscaledDeltaTime = Time.Step;
            Time.deltaTime = Time.Step * Time.timeScale;
            Time.unscaledTime += Time.Step;
            Time.time += Time.deltaTime;
            realtime += Time.Step;
            Input.BeginFrame();
            LowLevel.PlayerLoop.RunCustom();

            // Start for components enabled since the last frame (and those their Start enables).
            while (startQueue.Count > 0)
            {
                var batch = startQueue.ToArray();
                startQueue.Clear();
                foreach (var mb in batch)
                {
                    mb.startQueued = false;
                    if (mb.destroyed || mb.started) continue;
                    if (!mb.live) continue;
                    mb.started = true;
                    Call(mb, mb.msgs.Start);
                }
            }

            EventSystems.EventSystem.Process();

            behaviours.RemoveAll(b => b.destroyed);
            var all = behaviours.ToArray();
            foreach (var mb in all) if (mb.live && mb.started && mb.msgs.Update != null && !mb.destroyed) Call(mb, mb.msgs.Update);

            RunCoroutines(false);

            foreach (var mb in all) if (mb.live && mb.started && mb.msgs.LateUpdate != null && !mb.destroyed) Call(mb, mb.msgs.LateUpdate);

            foreach (var (o, at) in destroyQueue.ToArray())
                if (at <= Time.time) { destroyQueue.Remove((o, at)); DestroyNow(o); }

            Canvas.SendWillRender();
            inEndOfFrame = true;
            try { RunCoroutines(true); }
            finally { inEndOfFrame = false; }
            Input.EndFrame();

            if (quitRequested) QuitNow();
        }

        static readonly System.Diagnostics.Stopwatch wall = System.Diagnostics.Stopwatch.StartNew();
        static double paceWall = -1, paceVirtual;
        static int threadBaseline = -1, threadCheckFrame = -100;
        static bool threadsBusy;

        /// <summary>
        /// Frames run without sleeping, except while something runs on real time beside them: a web request, work on
        /// the thread pool, or a thread the game started (its waits are in real milliseconds). Then each frame waits
        /// until the wall clock has caught up with the game's clock.
        /// </summary>
        static void Pace()
        {
            if (Time.frameCount - threadCheckFrame >= 10) { threadCheckFrame = Time.frameCount; threadsBusy = GameThreads(); }
            if (!(realOpsInFlight > 0 || PoolBusy() || threadsBusy)) { paceWall = -1; return; }
            double now = wall.Elapsed.TotalSeconds;
            if (paceWall < 0 || now - (paceWall + realtime - paceVirtual) > 0.1) { paceWall = now; paceVirtual = realtime; }
            double ahead = paceWall + (realtime + Time.Step - paceVirtual) - now;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }

        /// <summary>Whether background work (Task.Run, ThreadPool) is running.</summary>
        static bool PoolBusy()
        {
            ThreadPool.GetMaxThreads(out int max, out _);
            ThreadPool.GetAvailableThreads(out int free, out _);
            return max - free > 0 || ThreadPool.PendingWorkItemCount > 0;
        }

        /// <summary>More threads than at the start that are not the runtime's own (those are named ".NET ...").</summary>
        static bool GameThreads()
        {
            if (!System.IO.Directory.Exists("/proc/self/task")) return false;
            int n = 0;
            try
            {
                foreach (var d in System.IO.Directory.GetDirectories("/proc/self/task"))
                    if (!System.IO.File.ReadAllText(System.IO.Path.Combine(d, "comm")).StartsWith(".NET")) n++;
            }
            catch (System.IO.IOException) { return threadsBusy; }
            if (threadBaseline < 0) threadBaseline = n;
            return n > threadBaseline;
        }

        internal static void QuitNow()
        {
            if (quitDone) return;
            quitDone = true;
            // Only OnApplicationQuit is sent; Unity then also disables and destroys every object,
            // calling OnDisable and OnDestroy, which this stub does not do on quit.
            foreach (var mb in behaviours.ToArray())
                if (!mb.destroyed && mb.awoken) Call(mb, mb.msgs.OnApplicationQuit);
        }

        /// <summary>Destroys every object and clears the loop (tests that start the game twice).</summary>
        internal static void Reset()
        {
            foreach (var r in roots.ToArray()) if (!r.destroyed) DestroyNow(r.gameObject);
            roots.Clear(); behaviours.Clear(); startQueue.Clear(); coroutines.Clear(); destroyQueue.Clear();
            quitRequested = quitDone = false;
            Time.timeScale = 1f;
            Input.Clear();
        }
    }
}
