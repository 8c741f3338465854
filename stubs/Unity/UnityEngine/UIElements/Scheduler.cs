// Stand-in for the UI Toolkit scheduler (Unity 6): VisualElement.schedule.Execute returning an
// IVisualElementScheduledItem (StartingIn, Until) and TimerState. Items run in
// real time at the end of each frame (EngineLoop.FrameEnded) while their element is attached to a panel; the same
// frame-end pass sends GeometryChangedEvent to the elements that listen for it when their layout changed.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine.UIElements
{
    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    /// <summary>
    /// Scheduled items in this stub offer only StartingIn and Until. Unity's scheduled item also
    /// has Every, ForDuration, Pause, Resume and ExecuteLater. Without Every, an item here runs its
    /// action once and then pauses.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement _element;
        internal Scheduler(VisualElement element) => _element = element;

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent)
        {
            var item = new ScheduledItem(_element, timerUpdateEvent);
            item.Resume();
            return item;
        }

        public IVisualElementScheduledItem Execute(Action updateEvent) => Execute(_ => updateEvent());
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action<TimerState> _action;
        long _start, _delay, _lastRun = -1;
        int _armed;
        Func<bool> _until;

        internal ScheduledItem(VisualElement element, Action<TimerState> action) { this.element = element; _action = action; }
        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            Arm();
            UIElementsRuntime.Add(this);
        }

        public void Pause() { isActive = false; UIElementsRuntime.Remove(this); }
        public IVisualElementScheduledItem StartingIn(long delayMs) { _delay = delayMs; return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { _until = stopCondition; return this; }
        void Arm() { _start = UIElementsRuntime.Now; _lastRun = -1; _armed++; }

        internal void Tick(long now)
        {
            if (!isActive || element.panel == null) return;
            if (_until != null && _until()) { Pause(); return; }
            if (now < (_lastRun < 0 ? _start + _delay : _lastRun)) return;
            int armed = _armed;
            try { _action?.Invoke(new TimerState { start = _start, now = now }); }
            catch (Exception e) { Debug.LogException(e); }
            if (armed != _armed) return;
            _lastRun = now;
            Pause();
        }
    }

    internal static class UIElementsRuntime
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly object Gate = new object();
        static readonly List<ScheduledItem> Items = new List<ScheduledItem>();
        static readonly List<VisualElement> Watched = new List<VisualElement>();
        static bool s_hooked;

        internal static long Now => Clock.ElapsedMilliseconds;

        static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            EngineLoop.FrameEnded += Tick;
        }

        internal static void Add(ScheduledItem item) { lock (Gate) { if (!Items.Contains(item)) Items.Add(item); Hook(); } }
        internal static void Remove(ScheduledItem item) { lock (Gate) Items.Remove(item); }
        internal static void Watch(VisualElement e) { lock (Gate) { if (!Watched.Contains(e)) Watched.Add(e); Hook(); } }

        static void Tick()
        {
            ScheduledItem[] items;
            lock (Gate) items = Items.ToArray();
            long now = Now;
            foreach (var item in items) item.Tick(now);
            VisualElement[] watched;
            lock (Gate)
            {
                Watched.RemoveAll(e => !e.HasCallbacks(typeof(GeometryChangedEvent)));
                watched = Watched.ToArray();
            }
            foreach (var e in watched) e.CheckGeometry();
        }
    }
}
