// Stand-in for UI Toolkit events (Unity 6): EventBase with its propagation flags, EventBase<T>.GetPooled, EventCallback,
// ChangeEvent<T>, ClickEvent, KeyDownEvent, FocusInEvent / FocusOutEvent, GeometryChangedEvent, INotifyValueChanged<T>
// with Register/UnregisterValueChangedCallback. Events are plain objects (no pool);
// VisualElement.SendEvent dispatches them (trickle down from the root, the target, then bubble up).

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
        public void StopPropagation() => isPropagationStopped = true;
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
