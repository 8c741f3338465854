// Stand-in for UnityEngine.UIElements.UIDocument, PanelSettings, StyleSheet and ThemeStyleSheet (Unity 6).
// UIDocument: one rootVisualElement for the component's life, attached to its own panel (with a FocusController)
// while the component is enabled; setting visualTreeAsset clears the root and clones the asset into it.
// StyleSheet: the `display` declarations of the rules whose selectors are classes / names (`.a`, `.a.b`, `#n`,
// comma-separated lists) from a .uss / .tss file; other rules are ignored, as nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public float sortingOrder { get; set; }
        public ThemeStyleSheet themeStyleSheet { get; set; }
    }

    public class UIDocument : MonoBehaviour
    {
        VisualTreeAsset _visualTreeAsset;
        TemplateContainer _root;
        Panel _panel;

        public PanelSettings panelSettings { get; set; }
        public float sortingOrder { get; set; }

        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set
            {
                _visualTreeAsset = value;
                var root = rootVisualElement;
                root.Clear();
                if (value != null) value.CloneTree(root);
            }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (_root != null) return _root;
                _root = new TemplateContainer { name = gameObject.name + "-container" };
                _panel = new Panel(this);
                _panel.visualTree.Add(_root);
                return _root;
            }
        }

        void OnEnable() { if (_root != null && _root.panel == null) _panel.visualTree.Add(_root); }
        void OnDisable() => _root?.RemoveFromHierarchy();
        void OnDestroy() => _root?.RemoveFromHierarchy();
    }

    /// An Object (not a ScriptableObject) so that Resources loads it through LoadFromResourceFile.
    public class StyleSheet : Object
    {
        readonly List<(string[] selector, DisplayStyle display)> _displayRules = new List<(string[], DisplayStyle)>();

        public static StyleSheet LoadFromResourceFile(string fullPath) => Load<StyleSheet>(fullPath);

        internal static T Load<T>(string fullPath) where T : StyleSheet, new()
        {
            if (!AssetFiles.HasExtension(fullPath, ".uss", ".tss")) return null;
            var sheet = new T();
            sheet.name = Path.GetFileNameWithoutExtension(fullPath);
            sheet.Parse(File.ReadAllText(fullPath));
            return sheet;
        }

        void Parse(string uss)
        {
            uss = Regex.Replace(uss, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
            foreach (Match rule in Regex.Matches(uss, @"([^{}]+)\{([^{}]*)\}"))
            {
                var d = Regex.Match(rule.Groups[2].Value, @"(?:^|;)\s*display\s*:\s*(none|flex)\b", RegexOptions.IgnoreCase);
                if (!d.Success) continue;
                var display = d.Groups[1].Value.Equals("none", StringComparison.OrdinalIgnoreCase) ? DisplayStyle.None : DisplayStyle.Flex;
                string selectors = rule.Groups[1].Value;
                foreach (var s in selectors.Substring(selectors.LastIndexOf(';') + 1).Split(','))
                    if (Regex.IsMatch(s.Trim(), @"^(?:[.#][\w-]+)+$"))
                        _displayRules.Add((Regex.Matches(s, @"[.#][\w-]+").Select(m => m.Value).ToArray(), display));
            }
        }

        /// The display of the last rule of this sheet whose selector matches the element.
        internal bool TryGetDisplay(VisualElement e, out DisplayStyle display)
        {
            display = DisplayStyle.Flex;
            bool found = false;
            foreach (var (selector, value) in _displayRules)
                if (selector.All(t => t[0] == '.' ? e.ClassListContains(t.Substring(1)) : e.name == t.Substring(1))) { display = value; found = true; }
            return found;
        }
    }

    public class ThemeStyleSheet : StyleSheet
    {
        public static new ThemeStyleSheet LoadFromResourceFile(string fullPath) => Load<ThemeStyleSheet>(fullPath);
    }

    internal static class AssetFiles
    {
        /// Resources offers every file of the requested name: a loader takes only its own kinds of file.
        internal static bool HasExtension(string path, params string[] extensions) =>
            extensions.Any(x => path.EndsWith(x, StringComparison.OrdinalIgnoreCase));
    }
}
