// The stand-in's frame loop (not a Unity API; the example and tests drive it). It owns the main thread's
// SynchronizationContext (posted continuations run inside the next RunFrame on the main thread), the live GameObjects
// and Behaviours, the message calls and coroutines. One frame: Time advances, FrameStarted, Start for new behaviours,
// Update, coroutines, LateUpdate, posted actions, WaitForEndOfFrame coroutines, FrameEnded, end-of-frame destroys.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => EngineLoop.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                Exception error = null;
                using var done = new ManualResetEventSlim();
                EngineLoop.Post(() => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
                if (error != null) throw error;
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>
        /// This loop sends only these messages. FixedUpdate, OnApplicationPause, OnGUI and other
        /// Unity messages are never called here.
        /// </summary>
        enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationFocus, OnApplicationQuit }
        static readonly Dictionary<Type, MethodInfo[]> s_messages = new Dictionary<Type, MethodInfo[]>();

        static readonly MainThreadContext s_context = new MainThreadContext();
        static readonly ConcurrentQueue<Action> s_posted = new ConcurrentQueue<Action>();
        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float time)> s_destroys = new List<(Object, float)>();
        static int s_mainThread, s_seq;
        static double s_lastFrame;
        static bool s_focusSent;

        public static event Action FrameStarted;
        public static event Action FrameEnded;

        internal static bool IsMainThread => s_mainThread != 0 && Environment.CurrentManagedThreadId == s_mainThread;

        public static void Initialize()
        {
            SynchronizationContext.SetSynchronizationContext(s_context);
            if (s_mainThread == Environment.CurrentManagedThreadId) return;
            s_mainThread = Environment.CurrentManagedThreadId;
            s_lastFrame = Time.Realtime;
        }

        public static void Post(Action action) { if (action != null) s_posted.Enqueue(action); }

        public static void RunFrame()
        {
            Initialize();
            double now = Time.Realtime;
            Time.unscaledDeltaTime = Time.deltaTime = (float)Math.Min(now - s_lastFrame, 1.0 / 3.0);
            Time.time += Time.deltaTime;
            Time.frameCount++;
            s_lastFrame = now;

            Guard(FrameStarted);
            for (bool any = true; any;)
            {
                any = false;
                foreach (var b in s_behaviours.ToArray())
                    if (!b.m_Started && b.m_Live && !b.m_Destroyed) { b.m_Started = true; any = true; Send(b, Msg.Start); }
            }
            if (!s_focusSent)
            {
                s_focusSent = true;
                foreach (var b in s_behaviours.ToArray()) if (b.m_Live && !b.m_Destroyed) Send(b, Msg.OnApplicationFocus, true);
            }
            Pass(Msg.Update);
            foreach (var c in s_coroutines.ToArray()) if (!(c.m_Wait is WaitForEndOfFrame) && Ready(c)) Step(c);
            Pass(Msg.LateUpdate);
            for (int n = s_posted.Count; n > 0 && s_posted.TryDequeue(out var action); n--) Guard(action);
            foreach (var c in s_coroutines.ToArray()) if (!c.m_Done && c.m_Wait is WaitForEndOfFrame) Step(c);
            Guard(FrameEnded);

            foreach (var d in s_destroys.ToArray())
                if (d.time <= Time.time) { s_destroys.Remove(d); if (!d.obj.m_Destroyed) DestroyNow(d.obj); }
            s_coroutines.RemoveAll(c => c.m_Done);
        }

        public static void Run()
        {
            Initialize();
            while (!Application.s_quitRequested) Paced(RunFrame);
            foreach (var b in s_behaviours.ToArray()) if (!b.m_Destroyed && b.m_GameObject.activeInHierarchy) Send(b, Msg.OnApplicationQuit);
            foreach (var go in s_objects.ToArray()) if (!go.m_Destroyed && go.transform.m_Parent is null) DestroyNow(go);
        }

        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            Initialize();
            double end = Time.Realtime + timeoutSeconds;
            while (!condition())
            {
                if (Time.Realtime >= end) return false;
                Paced(RunFrame);
            }
            return true;
        }

        public static void RunFrames(int count) { for (int i = 0; i < count; i++) RunFrame(); }

        static void Paced(Action frame)
        {
            double start = Time.Realtime;
            frame();
            // When targetFrameRate is not positive, this loop paces frames to 30 a second. Unity's
            // desktop players then run at the platform's default rate rather than a fixed 30.
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 30;
            int ms = (int)((start + 1.0 / fps - Time.Realtime) * 1000);
            if (ms > 0) Thread.Sleep(ms);
        }

        public static void Reset()
        {
            foreach (var go in s_objects.ToArray()) if (!go.m_Destroyed && go.transform.m_Parent is null) DestroyNow(go);
            s_objects.Clear(); s_behaviours.Clear(); s_coroutines.Clear(); s_destroys.Clear();
            while (s_posted.TryDequeue(out _)) { }
            Resources.ClearCache();
            Application.s_quitRequested = false;
            s_focusSent = false;
            Time.time = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            s_lastFrame = Time.Realtime;
        }

        static void Guard(Action a)
        {
            if (a == null) return;
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        // ---- messages ----
        static MethodInfo[] Messages(Type type)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue(type, out var ms)) return ms;
                var names = Enum.GetNames(typeof(Msg));
                ms = new MethodInfo[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    var args = i == (int)Msg.OnApplicationFocus ? new[] { typeof(bool) } : Type.EmptyTypes;
                    for (var t = type; t != null && ms[i] == null; t = t.BaseType)
                        ms[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                }
                return s_messages[type] = ms;
            }
        }

        static void Send(Object target, Msg msg, object arg = null)
        {
            var m = Messages(target.GetType())[(int)msg];
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, arg == null ? null : new[] { arg }, null);
                // In this stub, any message that returns an IEnumerator starts a coroutine. Unity
                // allows this for Start and some event messages, but not for Awake or Update.
                if (r is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void Pass(Msg msg)
        {
            foreach (var b in s_behaviours.ToArray())
                if (b.m_Started && b.m_Live && !b.m_Destroyed) Send(b, msg);
        }

        internal static void SendCreated(ScriptableObject so) { Send(so, Msg.Awake); Send(so, Msg.OnEnable); }

        // ---- objects ----
        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static GameObject[] AllGameObjects() => s_objects.ToArray();

        internal static List<Object> FindObjects(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            foreach (var go in s_objects.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) list.Add(go);
                foreach (var c in go.m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add(c);
            }
            return list;
        }

        internal static void ComponentAdded(Component c)
        {
            if (!(c is Behaviour b)) return;
            var t = b.GetType();
            b.m_Order = (t.GetCustomAttribute(typeof(DefaultExecutionOrder), true) as DefaultExecutionOrder)?.order ?? 0;
            b.m_Seq = ++s_seq;
            int i = s_behaviours.FindIndex(x => x.m_Order > b.m_Order);
            s_behaviours.Insert(i < 0 ? s_behaviours.Count : i, b);
            if (b.m_GameObject.activeInHierarchy) Activate(b);
        }

        static void Activate(Behaviour b)
        {
            if (b.m_Destroyed) return;
            if (!b.m_Awoken) { b.m_Awoken = true; Send(b, Msg.Awake); }
            if (!b.m_Live && b.m_Enabled && !b.m_Destroyed && b.m_GameObject.activeInHierarchy) { b.m_Live = true; Send(b, Msg.OnEnable); }
        }

        static void Deactivate(Behaviour b, bool stopCoroutines)
        {
            if (stopCoroutines && b is MonoBehaviour mb) StopCoroutines(mb);
            if (b.m_Live) { b.m_Live = false; Send(b, Msg.OnDisable); }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_Destroyed || !b.m_Awoken || !b.m_GameObject.activeInHierarchy) return;
            if (b.m_Enabled) Activate(b); else Deactivate(b, false);
        }

        // The GameObject's activeInHierarchy changed to `active`: wake / enable or disable everything below it.
        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (var c in go.m_Components.ToArray())
                if (c is Behaviour b) { if (active) Activate(b); else Deactivate(b, true); }
            foreach (var child in go.transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf) ActiveChanged(child.gameObject, active);
        }

        internal static void ScheduleDestroy(Object obj, float t) => s_destroys.Add((obj, Time.time + Math.Max(0f, t)));

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) ActiveChanged(go, false);
                    DestroyTree(go);
                    go.transform.m_Parent?.m_Children.Remove(go.transform);
                    go.transform.m_Parent = null;
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.m_GameObject.m_Components.Remove(c);
                    break;
                case ScriptableObject so:
                    Send(so, Msg.OnDisable);
                    Send(so, Msg.OnDestroy);
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.m_Children.ToArray()) DestroyTree(child.gameObject);
            foreach (var c in go.m_Components.ToArray()) DestroyComponent(c);
            go.m_Destroyed = true;
            s_objects.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                Deactivate(b, true);
                if (b.m_Awoken) Send(b, Msg.OnDestroy);
                s_behaviours.Remove(b);
            }
            c.m_Destroyed = true;
        }

        // ---- coroutines ----
        internal static void AddCoroutine(Coroutine c) { s_coroutines.Add(c); Step(c); }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in s_coroutines)
                if (c.m_Owner == (object)owner) c.m_Done = true;
        }

        static bool Ready(Coroutine c)
        {
            if (c.m_Done) return false;
            if (c.m_Owner.m_Destroyed) { c.m_Done = true; return false; }
            switch (c.m_Wait)
            {
                case Coroutine other: return other.m_Done;
                case AsyncOperation op: return op.isDone;
                case WaitForSeconds w: return Time.frameCount > c.m_WaitFrame && Time.time >= c.m_Until;
                default: return Time.frameCount > c.m_WaitFrame;
            }
        }

        static void Step(Coroutine c)
        {
            while (!c.m_Done)
            {
                var top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.m_Done = true; return; }
                if (c.m_Done) return;
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) c.m_Done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                c.m_Wait = y;
                c.m_WaitFrame = Time.frameCount;
                if (y is WaitForSeconds w) c.m_Until = Time.time + w.m_Seconds;
                return;
            }
        }
    }
}
