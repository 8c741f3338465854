// Stand-in helper for UI Toolkit (not a Unity API), used by the example's console and the tests: prints the shown
// element tree and acts on an element as a user does. Dump lists each displayed element (a display: none element
// and its subtree are left out) one a line, indented two spaces a level: type, #name, text or value, and marks
// (disabled), (focused), (selected). FindByName also finds an unnamed element by its text or tooltip. Click, SetValue
// and SelectListItem act only on an element that is attached to a panel, enabled and shown, and return false
// otherwise (or when the value does not fit the field).
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public static class UITreeDump
    {
        public static string Dump(VisualElement root)
        {
            var sb = new StringBuilder();
            if (root != null) Write(sb, root, 0);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, VisualElement e, int depth)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            sb.Append(' ', depth * 2).Append(Describe(e)).Append('\n');
            foreach (var c in e.Children()) if (ShownWithin(c, e)) Write(sb, c, depth + 1);
        }

        /// The containers between a content child and its element (a ScrollView's content, ...) are displayed.
        static bool ShownWithin(VisualElement child, VisualElement owner)
        {
            for (var p = child.hierarchy.parent; p != null && p != owner; p = p.hierarchy.parent)
                if (p.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        /// One line: `Type #name "text" [label] = value (marks)`.
        public static string Describe(VisualElement e)
        {
            var sb = new StringBuilder(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
            string text = e switch
            {
                TextElement t => t.enableRichText ? PlainText(t.text) : t.text,
                Toggle t => t.text,
                RadioButton r => r.text,
                _ => null,
            };
            if (!string.IsNullOrEmpty(text)) sb.Append(' ').Append(Quote(text));
            if (e is IValueField field)
            {
                if (!string.IsNullOrEmpty(field.label)) sb.Append(" [").Append(field.label).Append(']');
                sb.Append(" = ").Append(field.ValueText);
            }
            if (e is ListView list)
                sb.Append(" = ").Append(list.itemsSource?.Count ?? 0).Append(" items, selected ").Append(list.selectedIndex.ToString(CultureInfo.InvariantCulture));
            if (!e.enabledSelf) sb.Append(" (disabled)");
            if (e.focusController != null && e.focusController.focusedElement == e) sb.Append(" (focused)");
            if (e.ClassListContains(ListView.SelectedItemClass)) sb.Append(" (selected)");
            return sb.ToString();
        }

        /// The element NAME; else, for an element built in code without a name, the first shown one whose text or tooltip
        /// is NAME, or with `NAME[N]` the N-th of them (from 0).
        public static VisualElement FindByName(VisualElement root, string name)
        {
            var found = root?.Q<VisualElement>(name);
            if (found != null || root == null) return found;
            var m = Regex.Match(name, @"^(.*)\[(\d+)\]$");
            string text = m.Success ? m.Groups[1].Value : name;
            return root.Query<VisualElement>().ToList().Where(e => IsShown(e) && ((e as TextElement)?.text == text || e.tooltip == text))
                .Skip(m.Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0).FirstOrDefault();
        }

        /// Clicks the element: the press moves the focus (to the element or its nearest focusable ancestor, else
        /// nowhere), then a ClickEvent is sent to it (a Button runs `clicked`, a Toggle flips, a RadioButton checks).
        public static bool Click(VisualElement e)
        {
            if (!Usable(e)) return false;
            Press(e);
            e.SendEvent(ClickEvent.GetPooled());
            return true;
        }

        /// Edits a field as a user does: focus, the new value (a ChangeEvent when it differs), then focus out.
        /// TextField / IntegerField / Slider / SliderInt / Toggle take the text as their value; a DropdownField takes a
        /// choice or its index; a RadioButtonGroup a choice or its index (its RadioButton is checked).
        public static bool SetValue(VisualElement e, string value)
        {
            if (!Usable(e) || !(e is IValueField field)) return false;
            if (e is TextInputBaseField<string> { isReadOnly: true } || e is TextInputBaseField<int> { isReadOnly: true }) return false;
            Press(e);
            bool ok;
            if (e is RadioButtonGroup group)
            {
                var radios = group.Query<RadioButton>().ToList();
                ok = group.TryParse(value, out int index) && index < radios.Count;
                if (ok && index >= 0) radios[index].value = true;
                else if (ok) group.value = index;
            }
            else ok = field.SetValueFromText(value, true);
            e.Blur();
            return ok;
        }

        /// Selects the item as a click on it does: the list takes the focus, the selection changes (with its
        /// events), and the item element gets the ClickEvent.
        public static bool SelectListItem(ListView list, int index)
        {
            if (!Usable(list) || list.selectionType == SelectionType.None || index < 0 || index >= (list.itemsSource?.Count ?? 0)) return false;
            Press(list);
            list.SetSelection(index);
            list.ItemAt(index)?.SendEvent(ClickEvent.GetPooled());
            return true;
        }

        /// Attached to a panel, and it and its ancestors displayed and visible.
        public static bool IsShown(VisualElement e)
        {
            if (e?.panel == null) return false;
            for (var p = e; p != null; p = p.hierarchy.parent)
                if (p.resolvedStyle.display == DisplayStyle.None || !p.visible) return false;
            return true;
        }

        static bool Usable(VisualElement e) => IsShown(e) && e.enabledInHierarchy;

        static void Press(VisualElement e)
        {
            var f = e;
            while (f != null && !(f.focusable && f.enabledInHierarchy)) f = f.hierarchy.parent;
            if (f != null) f.Focus();
            else e.focusController?.focusedElement?.Blur();
        }

        internal static string Quote(string s) => "\"" + (s ?? string.Empty).Replace("\r", "").Replace("\n", "\\n") + "\"";
        static string PlainText(string s) => Regex.Replace(s ?? string.Empty, "<[^>]+>", string.Empty).Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
    }
}
