// Stand-in for UI Toolkit styling (Unity 6): IStyle (an element's inline style), IResolvedStyle, the style value
// types (StyleLength, Length, StyleFloat, StyleColor, StyleEnum<T>, StyleKeyword, StyleBackground, StyleBackgroundSize,
// StyleFontDefinition, FontDefinition) and the style enums; plus UnityEngine.TextAnchor and UnityEngine.FontStyle.
// Values are stored, not drawn. resolvedStyle.display follows the inline display, else the `display` rules of the
// loaded style sheets; sizes come from the inline width/height (an auto width stretches to the parent's).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.TextCore.Text;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
}

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum LengthUnit { Pixel, Percent }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum BackgroundSizeType { Length, Cover, Contain }

    internal interface IStyleValue { StyleKeyword keyword { get; } }

    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct StyleLength : IStyleValue
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public struct StyleFloat : IStyleValue
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0f; this.keyword = keyword; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }

    public struct StyleColor : IStyleValue
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    public struct StyleEnum<T> : IStyleValue where T : struct, Enum
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
    }

    public struct Background
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
    }

    public struct StyleBackground : IStyleValue
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(new Background { texture = v }) { }
        public StyleBackground(Sprite v) : this(new Background { sprite = v }) { }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct BackgroundSize
    {
        public BackgroundSizeType sizeType { get; set; }
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; }
    }

    public struct StyleBackgroundSize : IStyleValue
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
    }

    public struct FontDefinition
    {
        public Font font { get; set; }
        public FontAsset fontAsset { get; set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f };
    }

    public struct StyleFontDefinition : IStyleValue
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
    }

    /// The inline style of an element: a property not set reads as StyleKeyword.Null; setting StyleKeyword.Null clears it.
    public interface IStyle
    {
        internal T Get<T>([CallerMemberName] string property = null) where T : struct;
        internal void Set<T>(T value, [CallerMemberName] string property = null) where T : struct;

        /// <summary>
        /// This holds only part of Unity's IStyle. Properties such as top, right, bottom,
        /// marginRight and the border radii are absent here.
        /// </summary>
        StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value); }
        StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Set(value); }
        StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(); set => Set(value); }
        StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Set(value); }
        StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>(); set => Set(value); }
        StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(); set => Set(value); }
        StyleFloat flexGrow { get => Get<StyleFloat>(); set => Set(value); }
        StyleFloat flexShrink { get => Get<StyleFloat>(); set => Set(value); }
        StyleLength width { get => Get<StyleLength>(); set => Set(value); }
        StyleLength height { get => Get<StyleLength>(); set => Set(value); }
        StyleLength minWidth { get => Get<StyleLength>(); set => Set(value); }
        StyleLength minHeight { get => Get<StyleLength>(); set => Set(value); }
        StyleLength maxWidth { get => Get<StyleLength>(); set => Set(value); }
        StyleLength maxHeight { get => Get<StyleLength>(); set => Set(value); }
        StyleLength left { get => Get<StyleLength>(); set => Set(value); }
        StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value); }
        StyleLength marginTop { get => Get<StyleLength>(); set => Set(value); }
        StyleLength marginBottom { get => Get<StyleLength>(); set => Set(value); }
        StyleLength paddingLeft { get => Get<StyleLength>(); set => Set(value); }
        StyleLength paddingRight { get => Get<StyleLength>(); set => Set(value); }
        StyleLength paddingTop { get => Get<StyleLength>(); set => Set(value); }
        StyleLength paddingBottom { get => Get<StyleLength>(); set => Set(value); }
        StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Set(value); }
        StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Set(value); }
        StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Set(value); }
        StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Set(value); }
        StyleColor borderTopColor { get => Get<StyleColor>(); set => Set(value); }
        StyleColor borderRightColor { get => Get<StyleColor>(); set => Set(value); }
        StyleColor borderBottomColor { get => Get<StyleColor>(); set => Set(value); }
        StyleColor borderLeftColor { get => Get<StyleColor>(); set => Set(value); }
        StyleColor color { get => Get<StyleColor>(); set => Set(value); }
        StyleColor backgroundColor { get => Get<StyleColor>(); set => Set(value); }
        StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Set(value); }
        StyleBackgroundSize backgroundSize { get => Get<StyleBackgroundSize>(); set => Set(value); }
        StyleLength fontSize { get => Get<StyleLength>(); set => Set(value); }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(); set => Set(value); }
        StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(); set => Set(value); }
        StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(); set => Set(value); }
    }

    internal sealed class InlineStyle : IStyle
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        T IStyle.Get<T>(string property) =>
            _values.TryGetValue(property, out var v) ? (T)v : (T)Activator.CreateInstance(typeof(T), StyleKeyword.Null);

        void IStyle.Set<T>(T value, string property)
        {
            if (((IStyleValue)value).keyword == StyleKeyword.Null) _values.Remove(property);
            else _values[property] = value;
        }
    }

    /// <summary>
    /// This exposes seven resolved properties. Unity's IResolvedStyle also has others, such as
    /// color, flexGrow and the left and right margins, which are absent here.
    /// </summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float width { get; }
        float height { get; }
        float marginTop { get; }
        float marginBottom { get; }
        float paddingTop { get; }
        float paddingBottom { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement _e;
        internal ResolvedStyle(VisualElement e) => _e = e;
        public DisplayStyle display => _e.ResolveDisplay();
        public float width => _e.layout.width;
        public float height => _e.layout.height;
        /// <summary>
        /// Margins and paddings here come only from the inline style, with percentages taken of the
        /// parent's layout width (0 without a parent). A value for which VisualElement.Px gives NaN
        /// reads as 0. Unity also resolves these from style sheets.
        /// </summary>
        public float marginTop => Px(_e.style.marginTop);
        public float marginBottom => Px(_e.style.marginBottom);
        public float paddingTop => Px(_e.style.paddingTop);
        public float paddingBottom => Px(_e.style.paddingBottom);
        float Px(StyleLength l) => VisualElement.Px(l, _e.hierarchy.parent != null ? _e.hierarchy.parent.layout.width : 0f) is var v && float.IsNaN(v) ? 0f : v;
    }
}
