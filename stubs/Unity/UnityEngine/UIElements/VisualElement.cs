// Stand-in for UnityEngine.UIElements.VisualElement and its tree (Unity 6 UI Toolkit): Focusable, IEventHandler, the
// element hierarchy (content containers, logical parent), names and USS classes, inline style / resolvedStyle / layout,
// enabled state, callbacks with trickle-down and bubble dispatch, focus through the panel's FocusController,
// schedule, style sheets, Q / Query (UQueryBuilder, UQueryState) and IPanel. A tree, not a renderer: events reach
// callbacks only while the element is attached to a panel, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Builds and walks a UI Toolkit element tree with Unity's member names, but unlike Unity it
    /// runs no flexbox layout: sizes come only from inline width and height, and style sheets
    /// supply only display.
    /// </summary>
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class Focusable : IEventHandler
    {
        public bool focusable { get; set; }
        public int tabIndex { get; set; }
        public abstract void Focus();
        public abstract void Blur();
        public abstract void SendEvent(EventBase e);
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    public sealed class FocusController
    {
        public Focusable focusedElement { get; private set; }

        /// <summary>
        /// Focus changes here send only FocusOutEvent and FocusInEvent; Unity also sends BlurEvent
        /// and FocusEvent.
        /// </summary>
        internal void SwitchFocus(Focusable next)
        {
            var old = focusedElement;
            if (old == next) return;
            if (old != null) old.SendEvent(FocusOutEvent.GetPooled(old, next));
            focusedElement = next;
            if (next != null) next.SendEvent(FocusInEvent.GetPooled(next, old));
        }
    }

    /// One panel per UIDocument: its visualTree holds the document's root; the theme comes from the PanelSettings.
    internal sealed class Panel : IPanel
    {
        readonly UIDocument _document;
        internal Panel(UIDocument document)
        {
            _document = document;
            visualTree = new VisualElement { name = "panel-root" };
            visualTree.SetPanel(this);
        }
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();
        internal StyleSheet theme => _document != null && _document.panelSettings != null ? _document.panelSettings.themeStyleSheet : null;
    }

    public sealed class VisualElementStyleSheetSet
    {
        internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
        public int count => sheets.Count;
        public StyleSheet this[int index] => sheets[index];
        public void Add(StyleSheet styleSheet) { if (styleSheet != null && !sheets.Contains(styleSheet)) sheets.Add(styleSheet); }
        public bool Remove(StyleSheet styleSheet) => sheets.Remove(styleSheet);
        public bool Contains(StyleSheet styleSheet) => sheets.Contains(styleSheet);
        public void Clear() => sheets.Clear();
    }

    public class VisualElement : Focusable
    {
        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly List<string> _classes = new List<string>();
        readonly List<(Type type, Delegate key, TrickleDown phase, Action<EventBase> run)> _callbacks =
            new List<(Type, Delegate, TrickleDown, Action<EventBase>)>();
        readonly InlineStyle _style = new InlineStyle();
        VisualElement _parent, _logicalParent;
        Panel _panel;
        bool _enabledSelf = true;
        IVisualElementScheduler _schedule;
        VisualElementStyleSheetSet _styleSheets;
        Rect? _lastLayout;

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool visible { get; set; } = true;
        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public IVisualElementScheduler schedule => _schedule ??= new Scheduler(this);
        public VisualElementStyleSheetSet styleSheets => _styleSheets ??= new VisualElementStyleSheetSet();
        public IPanel panel => _panel;
        public FocusController focusController => _panel?.focusController;

        // ---- hierarchy ----
        public VisualElement parent => _logicalParent ?? _parent;
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer._children.Count;
        public VisualElement this[int index] => contentContainer._children[index];
        public IEnumerable<VisualElement> Children() => contentContainer._children.ToArray();
        public int IndexOf(VisualElement element) => contentContainer._children.IndexOf(element);
        public void Add(VisualElement child) => Insert(childCount, child);
        public void Insert(int index, VisualElement child)
        {
            var c = contentContainer;
            c.InsertChild(index, child);
            if (c != this) child._logicalParent = this;
        }
        public void Remove(VisualElement child) => contentContainer.hierarchy.Remove(child);
        public void RemoveAt(int index) => contentContainer.hierarchy.RemoveAt(index);
        public void Clear() => contentContainer.hierarchy.Clear();
        public void RemoveFromHierarchy() => _parent?.hierarchy.Remove(this);
        public void BringToFront() => Move(p => p.Add(this));
        void Move(Action<List<VisualElement>> put) { if (_parent == null) return; _parent._children.Remove(this); put(_parent._children); }

        public readonly struct Hierarchy
        {
            readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) => _owner = owner;
            public VisualElement parent => _owner._parent;
            public int childCount => _owner._children.Count;
            public VisualElement this[int index] => _owner._children[index];
            public void Add(VisualElement child) => _owner.InsertChild(_owner._children.Count, child);
            public void Insert(int index, VisualElement child) => _owner.InsertChild(index, child);
            /// <summary>
            /// A child that belongs to another parent is silently ignored here; Unity throws an
            /// ArgumentException for an element that is not its child.
            /// </summary>
            public void Remove(VisualElement child) { if (child != null && child._parent == _owner) RemoveAt(_owner._children.IndexOf(child)); }
            public void RemoveAt(int index) => _owner.RemoveChildAt(index);
            public void Clear() { for (int i = _owner._children.Count - 1; i >= 0; i--) RemoveAt(i); }
            public int IndexOf(VisualElement element) => _owner._children.IndexOf(element);
            public IEnumerable<VisualElement> Children() => _owner._children.ToArray();
        }

        void InsertChild(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child._parent == this && _children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            // An index past the end is clamped to an append in this stub, while Unity rejects an
            // out-of-range index with an exception.
            _children.Insert(Math.Min(index, _children.Count), child);
            child._parent = this;
            child.SetPanel(_panel);
        }

        void RemoveChildAt(int index)
        {
            var child = _children[index];
            child.SetPanel(null);
            _children.RemoveAt(index);
            child._parent = child._logicalParent = null;
        }

        internal void SetPanel(Panel p)
        {
            if (_panel == p) return;
            if (p == null && _panel.focusController.focusedElement is VisualElement f && (f == this || IsAncestorOf(f)))
                _panel.focusController.SwitchFocus(null);
            _panel = p;
            if (p == null) _lastLayout = null;
            foreach (var c in _children.ToArray()) c.SetPanel(p);
        }

        bool IsAncestorOf(VisualElement e) { for (var p = e._parent; p != null; p = p._parent) if (p == this) return true; return false; }

        // ---- classes and enabled state ----
        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className); }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string className) => _classes.Contains(className);
        public bool enabledSelf => _enabledSelf;
        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);
        /// <summary>
        /// This stub only stores the flag, so enabledInHierarchy turns false for descendants; Unity
        /// also sets the disabled pseudo-state on the element and its descendants.
        /// </summary>
        public void SetEnabled(bool value) => _enabledSelf = value;

        // ---- resolved display and layout ----
        internal DisplayStyle ResolveDisplay()
        {
            var inline = style.display;
            if (inline.keyword == StyleKeyword.Undefined) return inline.value;
            var chain = new List<VisualElement>();
            for (var p = this; p != null; p = p._parent) chain.Add(p);
            var sheets = new List<StyleSheet> { _panel?.theme };
            for (int i = chain.Count - 1; i >= 0; i--) if (chain[i]._styleSheets != null) sheets.AddRange(chain[i]._styleSheets.sheets);
            var result = DisplayStyle.Flex;
            foreach (var s in sheets) if (s != null && s.TryGetDisplay(this, out var d)) result = d;
            return result;
        }

        internal static float Px(StyleLength l, float basis) =>
            l.keyword != StyleKeyword.Undefined ? float.NaN : l.value.unit == LengthUnit.Percent ? basis * l.value.value / 100f : l.value.value;

        static float Size(float auto, StyleLength v, StyleLength min, StyleLength max, float basis)
        {
            float r = Px(v, basis), lo = Px(min, basis), hi = Px(max, basis);
            if (float.IsNaN(r)) r = auto;
            if (!float.IsNaN(hi)) r = Math.Min(r, hi);
            if (!float.IsNaN(lo)) r = Math.Max(r, lo);
            return r;
        }

        /// Width and height from the inline style (px or % of the parent); an auto width stretches to the parent's width,
        /// an auto height is 0; a panel's root is the screen; an element with display: none is empty.
        public Rect layout
        {
            get
            {
                // The root is always the full screen in pixels here, whatever the PanelSettings
                // scaleMode, whereas Unity scales the panel according to that mode.
                if (_parent == null && _panel != null) return new Rect(0f, 0f, Screen.width, Screen.height);
                if (ResolveDisplay() == DisplayStyle.None) return new Rect(0f, 0f, 0f, 0f);
                var b = _parent != null ? _parent.layout : new Rect(0f, 0f, 0f, 0f);
                // x and y are always 0 here; in Unity, layout gives the element's position within
                // its parent.
                return new Rect(0f, 0f, Size(b.width, style.width, style.minWidth, style.maxWidth, b.width),
                    Size(0f, style.height, style.minHeight, style.maxHeight, b.height));
            }
        }

        internal void CheckGeometry()
        {
            if (_panel == null) { _lastLayout = null; return; }
            var now = layout;
            var old = _lastLayout ?? new Rect(0f, 0f, 0f, 0f);
            if (_lastLayout.HasValue && old.x == now.x && old.y == now.y && old.width == now.width && old.height == now.height) return;
            _lastLayout = now;
            SendEvent(GeometryChangedEvent.GetPooled(old, now));
        }

        // ---- focus ----
        public override void Focus()
        {
            if (focusable && _panel != null && enabledInHierarchy && visible && ResolveDisplay() != DisplayStyle.None)
                _panel.focusController.SwitchFocus(this);
        }

        public override void Blur()
        {
            if (_panel != null && _panel.focusController.focusedElement == this) _panel.focusController.SwitchFocus(null);
        }

        // ---- events ----
        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new()
        {
            if (callback == null || _callbacks.Exists(c => c.type == typeof(T) && c.phase == useTrickleDown && c.key.Equals(callback))) return;
            _callbacks.Add((typeof(T), callback, useTrickleDown, e => callback((T)e)));
            if (typeof(T) == typeof(GeometryChangedEvent)) UIElementsRuntime.Watch(this);
        }

        public void UnregisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new()
            => _callbacks.RemoveAll(c => c.type == typeof(T) && c.phase == useTrickleDown && c.key.Equals(callback));

        internal bool HasCallbacks(Type eventType) => _callbacks.Exists(c => c.type == eventType);

        public override void SendEvent(EventBase e)
        {
            if (e == null || _panel == null) return;
            e.target ??= this;
            var path = new List<VisualElement>();
            for (var p = _parent; p != null; p = p._parent) path.Add(p);
            if (e.tricklesDown)
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, TrickleDown.TrickleDown);
            if (!e.isPropagationStopped)
            {
                Invoke(e, TrickleDown.TrickleDown);
                Invoke(e, TrickleDown.NoTrickleDown);
            }
            if (e.bubbles)
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].Invoke(e, TrickleDown.NoTrickleDown);
            e.currentTarget = null;
        }

        void Invoke(EventBase e, TrickleDown phase)
        {
            e.currentTarget = this;
            foreach (var c in _callbacks.Where(c => c.phase == phase && c.type == e.GetType()).ToArray())
            {
                try { c.run(e); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        // ---- queries ----
        public T Q<T>(string name = null, string className = null) where T : VisualElement => Find<T>(name, className).FirstOrDefault();
        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(this, name, className);
        public UQueryBuilder<VisualElement> Query(string name = null, string className = null) => Query<VisualElement>(name, className);

        /// The element itself and its descendants (whole hierarchy, depth first) that match type, name and class.
        internal IEnumerable<T> Find<T>(string name, string className) where T : VisualElement
        {
            if (this is T t && (name == null || this.name == name) && (className == null || _classes.Contains(className))) yield return t;
            foreach (var c in _children.ToArray())
                foreach (var d in c.Find<T>(name, className)) yield return d;
        }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement _root;
        readonly string _name, _className;
        internal UQueryBuilder(VisualElement root, string name, string className) { _root = root; _name = name; _className = className; }
        public UQueryState<T> Build() => new UQueryState<T>(_root, _name, _className);
        public void ForEach(Action<T> action) => Build().ForEach(action);
        public List<T> ToList() => Build().ToList();
        public T First() => Build().First();
    }

    /// A reusable query: every call runs it again over the current tree.
    public struct UQueryState<T> : IEnumerable<T> where T : VisualElement
    {
        readonly VisualElement _root;
        readonly string _name, _className;
        internal UQueryState(VisualElement root, string name, string className) { _root = root; _name = name; _className = className; }
        public List<T> ToList() => _root.Find<T>(_name, _className).ToList();
        public void ForEach(Action<T> action) { foreach (var e in ToList()) action(e); }
        public T First() => _root.Find<T>(_name, _className).FirstOrDefault();
        public IEnumerator<T> GetEnumerator() => ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
