// Stand-in for UI Toolkit's inline styles (UnityEngine.UIElements.IStyle and its style values):
// each element keeps the values set on it exactly as set; an unset property reads as
// StyleKeyword.Null. There are no style sheets: the layout and resolved styles read these values.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum TimeUnit { Second, Millisecond }

    public struct Length : IEquatable<Length>
    {
        public Length(float value) : this(value, LengthUnit.Pixel) { }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new Length(value);

        public bool Equals(Length other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Length other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public static bool operator ==(Length lhs, Length rhs) => lhs.Equals(rhs);
        public static bool operator !=(Length lhs, Length rhs) => !lhs.Equals(rhs);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);

        public bool Equals(StyleLength other) => keyword == other.keyword && value == other.value;
        public override bool Equals(object obj) => obj is StyleLength other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleLength lhs, StyleLength rhs) => lhs.Equals(rhs);
        public static bool operator !=(StyleLength lhs, StyleLength rhs) => !lhs.Equals(rhs);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0f; this.keyword = keyword; }

        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);

        public bool Equals(StyleFloat other) => keyword == other.keyword && value == other.value;
        public override bool Equals(object obj) => obj is StyleFloat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleFloat lhs, StyleFloat rhs) => lhs.Equals(rhs);
        public static bool operator !=(StyleFloat lhs, StyleFloat rhs) => !lhs.Equals(rhs);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = Color.clear; this.keyword = keyword; }

        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);

        public bool Equals(StyleColor other) => keyword == other.keyword && value == other.value;
        public override bool Equals(object obj) => obj is StyleColor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleColor lhs, StyleColor rhs) => lhs.Equals(rhs);
        public static bool operator !=(StyleColor lhs, StyleColor rhs) => !lhs.Equals(rhs);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);

        public bool Equals(StyleEnum<T> other) => keyword == other.keyword && EqualityComparer<T>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleEnum<T> lhs, StyleEnum<T> rhs) => lhs.Equals(rhs);
        public static bool operator !=(StyleEnum<T> lhs, StyleEnum<T> rhs) => !lhs.Equals(rhs);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleList<T> : IEquatable<StyleList<T>>
    {
        public StyleList(List<T> v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleList(StyleKeyword keyword) { value = null; this.keyword = keyword; }

        public List<T> value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleList<T>(StyleKeyword keyword) => new StyleList<T>(keyword);
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);

        public bool Equals(StyleList<T> other) => keyword == other.keyword && ReferenceEquals(value, other.value);
        public override bool Equals(object obj) => obj is StyleList<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleList<T> lhs, StyleList<T> rhs) => lhs.Equals(rhs);
        public static bool operator !=(StyleList<T> lhs, StyleList<T> rhs) => !lhs.Equals(rhs);
    }

    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public RenderTexture renderTexture { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };

        public bool Equals(Background other) => ReferenceEquals(texture, other.texture) && ReferenceEquals(renderTexture, other.renderTexture);
        public override bool Equals(object obj) => obj is Background other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(texture, renderTexture);
    }

    public struct StyleBackground : IEquatable<StyleBackground>
    {
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);

        public bool Equals(StyleBackground other) => keyword == other.keyword && value.Equals(other.value);
        public override bool Equals(object obj) => obj is StyleBackground other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleBackground lhs, StyleBackground rhs) => lhs.Equals(rhs);
        public static bool operator !=(StyleBackground lhs, StyleBackground rhs) => !lhs.Equals(rhs);
    }

    public struct TextShadow : IEquatable<TextShadow>
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;

        public bool Equals(TextShadow other) => offset == other.offset && blurRadius == other.blurRadius && color == other.color;
        public override bool Equals(object obj) => obj is TextShadow other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(offset, blurRadius, color);
        public static bool operator ==(TextShadow lhs, TextShadow rhs) => lhs.Equals(rhs);
        public static bool operator !=(TextShadow lhs, TextShadow rhs) => !lhs.Equals(rhs);
    }

    public struct StyleTextShadow : IEquatable<StyleTextShadow>
    {
        public StyleTextShadow(TextShadow v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTextShadow(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public TextShadow value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleTextShadow(StyleKeyword keyword) => new StyleTextShadow(keyword);
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);

        public bool Equals(StyleTextShadow other) => keyword == other.keyword && value == other.value;
        public override bool Equals(object obj) => obj is StyleTextShadow other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleTextShadow lhs, StyleTextShadow rhs) => lhs.Equals(rhs);
        public static bool operator !=(StyleTextShadow lhs, StyleTextShadow rhs) => !lhs.Equals(rhs);
    }

    public struct Translate : IEquatable<Translate>
    {
        public Translate(Length x, Length y) : this(x, y, 0f) { }

        public Translate(Length x, Length y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }

        public bool Equals(Translate other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Translate other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static bool operator ==(Translate lhs, Translate rhs) => lhs.Equals(rhs);
        public static bool operator !=(Translate lhs, Translate rhs) => !lhs.Equals(rhs);
    }

    public struct StyleTranslate : IEquatable<StyleTranslate>
    {
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleTranslate(StyleKeyword keyword) => new StyleTranslate(keyword);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);

        public bool Equals(StyleTranslate other) => keyword == other.keyword && value == other.value;
        public override bool Equals(object obj) => obj is StyleTranslate other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleTranslate lhs, StyleTranslate rhs) => lhs.Equals(rhs);
        public static bool operator !=(StyleTranslate lhs, StyleTranslate rhs) => !lhs.Equals(rhs);
    }

    public struct StylePropertyName : IEquatable<StylePropertyName>
    {
        private readonly string propertyName;

        public StylePropertyName(string name) => propertyName = name;

        public static implicit operator StylePropertyName(string name) => new StylePropertyName(name);

        public bool Equals(StylePropertyName other) => propertyName == other.propertyName;
        public override bool Equals(object obj) => obj is StylePropertyName other && Equals(other);
        public override int GetHashCode() => propertyName?.GetHashCode() ?? 0;
        public override string ToString() => propertyName;
    }

    public struct TimeValue : IEquatable<TimeValue>
    {
        public TimeValue(float value) : this(value, TimeUnit.Second) { }

        public TimeValue(float value, TimeUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }
        public TimeUnit unit { get; set; }

        public static implicit operator TimeValue(float value) => new TimeValue(value);

        public bool Equals(TimeValue other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is TimeValue other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, unit);
    }

    public struct FontDefinition : IEquatable<FontDefinition>
    {
        public Font font { get; set; }
        public FontAsset fontAsset { get; set; }

        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f };

        public bool Equals(FontDefinition other) => ReferenceEquals(font, other.font) && ReferenceEquals(fontAsset, other.fontAsset);
        public override bool Equals(object obj) => obj is FontDefinition other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(font, fontAsset);
    }

    public struct StyleFontDefinition : IEquatable<StyleFontDefinition>
    {
        public StyleFontDefinition(FontDefinition f) { value = f; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFontDefinition(StyleKeyword keyword) => new StyleFontDefinition(keyword);
        public static implicit operator StyleFontDefinition(FontDefinition f) => new StyleFontDefinition(f);

        public bool Equals(StyleFontDefinition other) => keyword == other.keyword && value.Equals(other.value);
        public override bool Equals(object obj) => obj is StyleFontDefinition other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleFontDefinition lhs, StyleFontDefinition rhs) => lhs.Equals(rhs);
        public static bool operator !=(StyleFontDefinition lhs, StyleFontDefinition rhs) => !lhs.Equals(rhs);
    }

    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleTextShadow textShadow { get; set; }
        StyleLength top { get; set; }
        StyleList<TimeValue> transitionDuration { get; set; }
        StyleList<StylePropertyName> transitionProperty { get; set; }
        StyleTranslate translate { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    public interface IResolvedStyle
    {
        FontDefinition unityFontDefinition { get; }
    }

    /// <summary>The values set in code on one element; setting a StyleKeyword.Null value removes it.</summary>
    internal sealed class InlineStyle : IStyle
    {
        private readonly VisualElement owner;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal InlineStyle(VisualElement owner) => this.owner = owner;

        private T Get<T>(T unset, [CallerMemberName] string property = null) =>
            values.TryGetValue(property, out object value) ? (T)value : unset;

        private void Set<T>(T value, StyleKeyword keyword, [CallerMemberName] string property = null)
        {
            if (keyword == StyleKeyword.Null) values.Remove(property);
            else values[property] = value;
            owner.MarkLayoutDirty();
        }

        private static readonly StyleLength NoLength = new StyleLength(StyleKeyword.Null);
        private static readonly StyleFloat NoFloat = new StyleFloat(StyleKeyword.Null);
        private static readonly StyleColor NoColor = new StyleColor(StyleKeyword.Null);

        public StyleEnum<Align> alignItems { get => Get(new StyleEnum<Align>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleEnum<Align> alignSelf { get => Get(new StyleEnum<Align>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleColor backgroundColor { get => Get(NoColor); set => Set(value, value.keyword); }
        public StyleBackground backgroundImage { get => Get(new StyleBackground(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleColor borderBottomColor { get => Get(NoColor); set => Set(value, value.keyword); }
        public StyleLength borderBottomLeftRadius { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength borderBottomRightRadius { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleFloat borderBottomWidth { get => Get(NoFloat); set => Set(value, value.keyword); }
        public StyleColor borderLeftColor { get => Get(NoColor); set => Set(value, value.keyword); }
        public StyleFloat borderLeftWidth { get => Get(NoFloat); set => Set(value, value.keyword); }
        public StyleColor borderRightColor { get => Get(NoColor); set => Set(value, value.keyword); }
        public StyleFloat borderRightWidth { get => Get(NoFloat); set => Set(value, value.keyword); }
        public StyleColor borderTopColor { get => Get(NoColor); set => Set(value, value.keyword); }
        public StyleLength borderTopLeftRadius { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength borderTopRightRadius { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleFloat borderTopWidth { get => Get(NoFloat); set => Set(value, value.keyword); }
        public StyleLength bottom { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleColor color { get => Get(NoColor); set => Set(value, value.keyword); }
        public StyleEnum<DisplayStyle> display { get => Get(new StyleEnum<DisplayStyle>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleLength flexBasis { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleEnum<FlexDirection> flexDirection { get => Get(new StyleEnum<FlexDirection>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleFloat flexGrow { get => Get(NoFloat); set => Set(value, value.keyword); }
        public StyleFloat flexShrink { get => Get(NoFloat); set => Set(value, value.keyword); }
        public StyleEnum<Wrap> flexWrap { get => Get(new StyleEnum<Wrap>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleLength fontSize { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength height { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleEnum<Justify> justifyContent { get => Get(new StyleEnum<Justify>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleLength left { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength marginBottom { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength marginLeft { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength marginRight { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength marginTop { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength maxWidth { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength minHeight { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength minWidth { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleFloat opacity { get => Get(NoFloat); set => Set(value, value.keyword); }
        public StyleEnum<Overflow> overflow { get => Get(new StyleEnum<Overflow>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleLength paddingBottom { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength paddingLeft { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength paddingRight { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleLength paddingTop { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleEnum<Position> position { get => Get(new StyleEnum<Position>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleLength right { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleEnum<TextOverflow> textOverflow { get => Get(new StyleEnum<TextOverflow>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleTextShadow textShadow { get => Get(new StyleTextShadow(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleLength top { get => Get(NoLength); set => Set(value, value.keyword); }
        public StyleList<TimeValue> transitionDuration { get => Get(new StyleList<TimeValue>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleList<StylePropertyName> transitionProperty { get => Get(new StyleList<StylePropertyName>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleTranslate translate { get => Get(new StyleTranslate(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleFontDefinition unityFontDefinition { get => Get(new StyleFontDefinition(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get(new StyleEnum<FontStyle>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get(new StyleEnum<TextAnchor>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleEnum<Visibility> visibility { get => Get(new StyleEnum<Visibility>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get(new StyleEnum<WhiteSpace>(StyleKeyword.Null)); set => Set(value, value.keyword); }
        public StyleLength width { get => Get(NoLength); set => Set(value, value.keyword); }
    }

    /// <summary>Inherited values that an element shows: its own inline value, else its nearest ancestor's.</summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement owner;

        internal ResolvedStyle(VisualElement owner) => this.owner = owner;

        public FontDefinition unityFontDefinition
        {
            get
            {
                for (VisualElement e = owner; e != null; e = e.hierarchy.parent)
                    if (e.style.unityFontDefinition.keyword == StyleKeyword.Undefined) return e.style.unityFontDefinition.value;
                return default;
            }
        }
    }
}
