// Stand-in for UI Toolkit events (Unity 6): EventBase with its propagation flags, EventBase<T>.GetPooled, EventCallback,
// ChangeEvent<T>, ClickEvent, KeyDownEvent, FocusInEvent / FocusOutEvent, GeometryChangedEvent, INotifyValueChanged<T>
// with Register/UnregisterValueChangedCallback; plus UnityEngine.EventModifiers. Events are plain objects (no pool);
// VisualElement.SendEvent dispatches them (trickle down from the root, the target, then bubble up).
using System;

namespace UnityEngine
{
    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
}

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public virtual bool bubbles => true;
        public virtual bool tricklesDown => true;
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public long timestamp { get; } = Environment.TickCount64;
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() => isPropagationStopped = isImmediatePropagationStopped = true;
        public void PreventDefault() => isDefaultPrevented = true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    public sealed class ClickEvent : EventBase<ClickEvent> { }

    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; private set; }
        public char character { get; private set; }
        public EventModifiers modifiers { get; private set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool actionKey => Application.platform == RuntimePlatform.OSXPlayer ? commandKey : ctrlKey;

        public static KeyDownEvent GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            var e = GetPooled();
            e.character = c;
            e.keyCode = keyCode;
            e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class FocusInEvent : EventBase<FocusInEvent>
    {
        public Focusable relatedTarget { get; private set; }
        internal static FocusInEvent GetPooled(Focusable target, Focusable relatedTarget)
        {
            var e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            return e;
        }
    }

    public sealed class FocusOutEvent : EventBase<FocusOutEvent>
    {
        public Focusable relatedTarget { get; private set; }
        internal static FocusOutEvent GetPooled(Focusable target, Focusable relatedTarget)
        {
            var e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            return e;
        }
    }

    /// Sent to an element (no trickle down, no bubbling) at the end of a frame in which its layout rectangle changed,
    /// including the first frame after it was attached to a panel.
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement e)) return false;
            e.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement e)) return false;
            e.UnregisterCallback(callback);
            return true;
        }
    }
}
