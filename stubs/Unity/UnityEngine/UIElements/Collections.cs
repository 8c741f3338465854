// Stand-in for UI Toolkit ScrollView and ListView (Unity 6). ScrollView: an inner content container, scroller
// visibility, mode, scrollOffset and ScrollTo. ListView: makeItem / bindItem / unbindItem over itemsSource,
// one item element per item under its content (no virtualization), selection with selectedIndicesChanged,
// SetSelection(WithoutNotify), ClearSelection, Rebuild, RefreshItems, RefreshItem.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum SelectionType { None, Single, Multiple }
    public enum CollectionVirtualizationMethod { FixedHeight, DynamicHeight }

    public class ScrollView : VisualElement
    {
        readonly VisualElement _content = new VisualElement { name = "unity-content-container" };

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode) { mode = scrollViewMode; hierarchy.Add(_content); }
        public override VisualElement contentContainer => _content;
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public Vector2 scrollOffset { get; set; }

        /// Scrolls so that the content child holding the element starts at the top (the heights of the children before it).
        public void ScrollTo(VisualElement child)
        {
            // This stub always moves the content child holding the element to the top. Unity
            // scrolls only as far as needed and leaves the offset alone when the element is
            // already in view.
            var top = child;
            while (top != null && top.hierarchy.parent != _content) top = top.hierarchy.parent;
            if (top == null) throw new ArgumentException("Cannot scroll to an element outside the ScrollView.");
            float y = 0f;
            for (int i = 0; i < _content.hierarchy.IndexOf(top); i++) y += _content.hierarchy[i].layout.height;
            scrollOffset = new Vector2(scrollOffset.x, y);
        }
    }

    public class ListView : VisualElement
    {
        internal const string ItemClass = "unity-collection-view__item";
        internal const string SelectedItemClass = "unity-collection-view__item--selected";
        readonly ScrollView _scroll = new ScrollView();
        readonly List<VisualElement> _items = new List<VisualElement>();
        readonly List<int> _selection = new List<int>();
        IList _itemsSource;

        public ListView() { focusable = true; hierarchy.Add(_scroll); }
        public override VisualElement contentContainer => _scroll.contentContainer;
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public Action<VisualElement, int> unbindItem { get; set; }
        public IList itemsSource { get => _itemsSource; set { _itemsSource = value; RefreshItems(); } }
        public float fixedItemHeight { get; set; } = 22f;
        public CollectionVirtualizationMethod virtualizationMethod { get; set; }
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public event Action<IEnumerable<int>> selectedIndicesChanged;

        int Count => _itemsSource?.Count ?? 0;
        public int selectedIndex { get => _selection.Count > 0 ? _selection[0] : -1; set => SetSelection(value); }
        public IEnumerable<int> selectedIndices => _selection.ToArray();

        public void SetSelection(int index) => SetSelection(index < 0 ? Array.Empty<int>() : new[] { index });
        public void SetSelection(IEnumerable<int> indices) => Select(indices, true);
        public void SetSelectionWithoutNotify(IEnumerable<int> indices) => Select(indices, false);
        public void ClearSelection() => Select(Array.Empty<int>(), true);

        void Select(IEnumerable<int> indices, bool notify)
        {
            var next = selectionType == SelectionType.None ? new List<int>() : (indices ?? Array.Empty<int>()).Where(i => i >= 0 && i < Count).Distinct().ToList();
            if (selectionType == SelectionType.Single && next.Count > 1) next = next.GetRange(next.Count - 1, 1);
            if (next.SequenceEqual(_selection)) return;
            _selection.Clear();
            _selection.AddRange(next);
            MarkSelected();
            if (!notify) return;
            selectedIndicesChanged?.Invoke(selectedIndices);
        }

        /// Unbinds and drops the item elements, then makes and binds one element per item of itemsSource.
        public void Rebuild()
        {
            for (int i = 0; i < _items.Count; i++) unbindItem?.Invoke(_items[i], i);
            _items.Clear();
            _scroll.Clear();
            for (int i = 0; i < Count; i++)
            {
                var item = makeItem != null ? makeItem() : new Label();
                item.AddToClassList(ItemClass);
                if (virtualizationMethod == CollectionVirtualizationMethod.FixedHeight) item.style.height = fixedItemHeight;
                _items.Add(item);
                _scroll.Add(item);
                Bind(i);
            }
            _selection.RemoveAll(i => i >= Count);
            MarkSelected();
        }

        public void RefreshItems()
        {
            if (_items.Count != Count) { Rebuild(); return; }
            for (int i = 0; i < _items.Count; i++) RefreshItem(i);
        }

        public void RefreshItem(int index)
        {
            if (index < 0 || index >= _items.Count) return;
            unbindItem?.Invoke(_items[index], index);
            Bind(index);
        }

        void Bind(int i)
        {
            if (bindItem != null) bindItem(_items[i], i);
            else if (_items[i] is Label label) label.text = _itemsSource[i]?.ToString() ?? string.Empty;
        }

        void MarkSelected() { for (int i = 0; i < _items.Count; i++) _items[i].EnableInClassList(SelectedItemClass, _selection.Contains(i)); }
        internal VisualElement ItemAt(int index) => index >= 0 && index < _items.Count ? _items[index] : null;
    }
}
