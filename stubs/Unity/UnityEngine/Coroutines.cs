// Stand-in for Unity's coroutine and async types (Unity 6): YieldInstruction, Coroutine, WaitForSeconds (scaled
// Time), WaitForSecondsRealtime, WaitForEndOfFrame, WaitUntil, CustomYieldInstruction, AsyncOperation
// (completed on the main thread), and Awaitable.MainThreadAsync.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_WaitFrame;
        internal float m_Until;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Stack.Push(routine); }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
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
        double m_WaitUntil = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0) m_WaitUntil = Time.Realtime + waitTime;
                bool wait = Time.Realtime < m_WaitUntil;
                if (!wait) m_WaitUntil = -1; // ready to be yielded again
                return wait;
            }
        }
        public override void Reset() => m_WaitUntil = -1;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    /// <summary>
    /// Unlike Unity's AsyncOperation, this one has no progress, priority or allowSceneActivation.
    /// It reports only isDone and the completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_Completed;
        public bool isDone { get; private set; }

        // Added after completion, a handler is called at once (as in Unity).
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else m_Completed += value; }
            remove => m_Completed -= value;
        }

        internal static AsyncOperation Done() { var op = new AsyncOperation(); op.isDone = true; return op; }

        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            var handlers = m_Completed;
            m_Completed = null;
            try { handlers?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>
    /// Unity's Awaitable also offers waits such as NextFrameAsync and WaitForSecondsAsync. This
    /// stub has only MainThreadAsync and GetAwaiter.
    /// </summary>
    public class Awaitable
    {
        readonly bool m_Ready;
        Awaitable(bool ready) { m_Ready = ready; }

        // Completes at once on the main thread; elsewhere the continuation runs inside the next frame.
        public static Awaitable MainThreadAsync() => new Awaitable(EngineLoop.IsMainThread);
        public Awaiter GetAwaiter() => new Awaiter(m_Ready);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly bool m_Ready;
            internal Awaiter(bool ready) { m_Ready = ready; }
            public bool IsCompleted => m_Ready;
            public void OnCompleted(Action continuation) => EngineLoop.Post(continuation);
            public void GetResult() { }
        }
    }
}
