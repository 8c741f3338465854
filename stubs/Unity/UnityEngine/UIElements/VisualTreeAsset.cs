// Stand-in for UnityEngine.UIElements.VisualTreeAsset (Unity 6): a .uxml file read with System.Xml. Elements are made
// by tag local name (namespaces ignored; Style, Template and Instance tags skipped; an unknown tag makes a
// VisualElement) with the attributes name, class, style (inline display, sizes, flex grow/shrink), tooltip,
// picking-mode, focusable, tabindex, enabled, text, label, value, low-value, high-value, choices, index, multiline,
// password, max-length, readonly, is-delayed, mode, vertical/horizontal-scroller-visibility, fixed-item-height,
// selection-type, virtualization-method; other attributes (binding-path, ...) are ignored.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// An Object (not a ScriptableObject) so that Resources loads it through LoadFromResourceFile.
    public class VisualTreeAsset : Object
    {
        XElement _uxml;

        public static VisualTreeAsset LoadFromResourceFile(string fullPath)
        {
            if (!AssetFiles.HasExtension(fullPath, ".uxml")) return null;
            var asset = new VisualTreeAsset();
            asset.name = Path.GetFileNameWithoutExtension(fullPath);
            asset._uxml = XDocument.Load(fullPath).Root;
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        public TemplateContainer CloneTree() => Instantiate();

        public void CloneTree(VisualElement target)
        {
            // A null target just returns here, while Unity's CloneTree throws
            // ArgumentNullException for a null target.
            if (_uxml == null || target == null) return;
            var tops = _uxml.Name.LocalName == "UXML" ? _uxml.Elements() : new[] { _uxml };
            foreach (var x in tops) if (!Skipped(x)) target.Add(Build(x));
        }

        /// <summary>
        /// An Instance element is dropped along with all of its children, so a template used
        /// through Instance adds nothing to the tree here. Unity instead instantiates the
        /// referenced template at that spot.
        /// </summary>
        static bool Skipped(XElement x) => x.Name.LocalName is "Style" or "Template" or "Instance";

        static VisualElement Build(XElement x)
        {
            var e = Create(x.Name.LocalName);
            foreach (var a in x.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.LocalName == "value" ? 2 : a.Name.LocalName == "index" ? 1 : 0))
                Apply(e, a.Name.LocalName, a.Value);
            foreach (var c in x.Elements()) if (!Skipped(c)) e.Add(Build(c));
            if (e is RadioButtonGroup group) group.SetValueWithoutNotify(group.value);
            return e;
        }

        /// <summary>
        /// Any tag not in this list, such as Foldout, becomes a plain VisualElement with no inner
        /// parts. Unity builds the matching control for those tags.
        /// </summary>
        static VisualElement Create(string tag) => tag switch
        {
            "Label" => new Label(),
            "Button" => new Button(),
            "TextElement" => new TextElement(),
            "TextField" => new TextField(),
            "IntegerField" => new IntegerField(),
            "Toggle" => new Toggle(),
            "Slider" => new Slider(),
            "SliderInt" => new SliderInt(),
            "DropdownField" => new DropdownField(),
            "RadioButtonGroup" => new RadioButtonGroup(),
            "RadioButton" => new RadioButton(),
            "ScrollView" => new ScrollView(),
            "ListView" => new ListView(),
            "Image" => new Image(),
            _ => new VisualElement(),
        };

        static void Apply(VisualElement e, string attribute, string v)
        {
            switch (attribute)
            {
                case "name": e.name = v; break;
                case "class": foreach (var c in v.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c); break;
                case "style": ApplyInlineStyle(e.style, v); break;
                case "tooltip": e.tooltip = v; break;
                case "picking-mode": e.pickingMode = ParseEnum<PickingMode>(v); break;
                case "focusable": e.focusable = Bool(v); break;
                case "tabindex": e.tabIndex = (int)Number(v); break;
                case "enabled": e.SetEnabled(Bool(v)); break;
                case "label": if (e is IValueField field) field.label = v; break;
                case "value": if (e is IValueField valueField) valueField.SetValueFromText(v, false); break;
                case "text":
                    if (e is TextElement t) t.text = v;
                    else if (e is Toggle toggle) toggle.text = v;
                    else if (e is RadioButton radio) radio.text = v;
                    break;
                case "low-value":
                    if (e is Slider s1) s1.lowValue = Number(v); else if (e is SliderInt i1) i1.lowValue = (int)Number(v);
                    break;
                case "high-value":
                    if (e is Slider s2) s2.highValue = Number(v); else if (e is SliderInt i2) i2.highValue = (int)Number(v);
                    break;
                case "choices":
                    var list = v.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
                    if (e is DropdownField d1) d1.choices = list; else if (e is RadioButtonGroup g) g.choices = list;
                    break;
                case "index": if (e is DropdownField d2) d2.index = (int)Number(v); break;
                case "multiline": if (e is TextField t1) t1.multiline = Bool(v); break;
                case "password": if (e is TextField t2) t2.isPasswordField = Bool(v); break;
                case "max-length": if (e is TextField t3) t3.maxLength = (int)Number(v); break;
                case "readonly": if (e is TextField t4) t4.isReadOnly = Bool(v); break;
                case "is-delayed": if (e is TextField t5) t5.isDelayed = Bool(v); else if (e is IntegerField n5) n5.isDelayed = Bool(v); break;
                case "mode": if (e is ScrollView sv1) sv1.mode = ParseEnum<ScrollViewMode>(v); break;
                case "vertical-scroller-visibility":
                    if (e is ScrollView sv2) sv2.verticalScrollerVisibility = ParseEnum<ScrollerVisibility>(v);
                    else if (e is TextField t6) t6.verticalScrollerVisibility = ParseEnum<ScrollerVisibility>(v);
                    break;
                case "horizontal-scroller-visibility": if (e is ScrollView sv3) sv3.horizontalScrollerVisibility = ParseEnum<ScrollerVisibility>(v); break;
                case "fixed-item-height": if (e is ListView l1) l1.fixedItemHeight = Number(v); break;
                case "selection-type": if (e is ListView l2) l2.selectionType = ParseEnum<SelectionType>(v); break;
                case "virtualization-method": if (e is ListView l3) l3.virtualizationMethod = ParseEnum<CollectionVirtualizationMethod>(v); break;
            }
        }

        static void ApplyInlineStyle(IStyle s, string css)
        {
            foreach (var declaration in css.Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0) continue;
                string k = declaration.Substring(0, colon).Trim().ToLowerInvariant(), v = declaration.Substring(colon + 1).Trim();
                switch (k)
                {
                    case "display": s.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                    case "width": s.width = Len(v); break;
                    case "height": s.height = Len(v); break;
                    case "min-width": s.minWidth = Len(v); break;
                    case "min-height": s.minHeight = Len(v); break;
                    case "max-width": s.maxWidth = Len(v); break;
                    case "max-height": s.maxHeight = Len(v); break;
                    case "flex-grow": s.flexGrow = Number(v); break;
                    case "flex-shrink": s.flexShrink = Number(v); break;
                }
            }
        }

        static StyleLength Len(string v) =>
            v == "auto" ? new StyleLength(StyleKeyword.Auto)
            : v.EndsWith("%") ? Length.Percent(Number(v.TrimEnd('%')))
            : new StyleLength(Number(v.Replace("px", string.Empty)));

        static float Number(string v) => float.Parse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        static bool Bool(string v) => v.Trim().ToLowerInvariant() is "true" or "1";
        static T ParseEnum<T>(string v) where T : struct, Enum => System.Enum.TryParse<T>(v.Replace("-", string.Empty), true, out var r) ? r : default;
    }
}
