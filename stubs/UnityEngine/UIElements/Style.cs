// Stand-in for UI Toolkit's inline styles (UnityEngine.UIElements.IStyle and its style values):
// each element keeps the values set on it exactly as set; an unset property reads as
// StyleKeyword.Null. There are no style sheets: the layout and resolved styles read these values.
using System;
using System.Collections.Generic;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// IStyle here has only part of Unity's properties (maxHeight, for one, is missing), and
    /// IResolvedStyle has only the font definition, where Unity also resolves layout, colours and
    /// the other properties.
    /// </summary>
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

    /// <summary>
    /// Only a Texture2D or a RenderTexture can be held here; Unity's Background can also hold a
    /// Sprite or a VectorImage.
    /// </summary>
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

    /// <summary>The values set in code on one element, one slot per property; setting a StyleKeyword.Null value clears it.</summary>
    internal sealed class InlineStyle : IStyle
    {
        private readonly VisualElement owner;
        private const int PropertyCount = 55;
        private readonly object[] values = new object[PropertyCount];

        internal InlineStyle(VisualElement owner) => this.owner = owner;

        private T Get<T>(T unset, int property) => values[property] is T value ? value : unset;

        private void Set<T>(T value, StyleKeyword keyword, int property)
        {
            values[property] = keyword == StyleKeyword.Null ? (object)null : value;
            owner.MarkLayoutDirty();
        }

        private static readonly StyleLength NoLength = new StyleLength(StyleKeyword.Null);
        private static readonly StyleFloat NoFloat = new StyleFloat(StyleKeyword.Null);
        private static readonly StyleColor NoColor = new StyleColor(StyleKeyword.Null);

        public StyleEnum<Align> alignItems { get => Get(new StyleEnum<Align>(StyleKeyword.Null), 0); set => Set(value, value.keyword, 0); }
        public StyleEnum<Align> alignSelf { get => Get(new StyleEnum<Align>(StyleKeyword.Null), 1); set => Set(value, value.keyword, 1); }
        public StyleColor backgroundColor { get => Get(NoColor, 2); set => Set(value, value.keyword, 2); }
        public StyleBackground backgroundImage { get => Get(new StyleBackground(StyleKeyword.Null), 3); set => Set(value, value.keyword, 3); }
        public StyleColor borderBottomColor { get => Get(NoColor, 4); set => Set(value, value.keyword, 4); }
        public StyleLength borderBottomLeftRadius { get => Get(NoLength, 5); set => Set(value, value.keyword, 5); }
        public StyleLength borderBottomRightRadius { get => Get(NoLength, 6); set => Set(value, value.keyword, 6); }
        public StyleFloat borderBottomWidth { get => Get(NoFloat, 7); set => Set(value, value.keyword, 7); }
        public StyleColor borderLeftColor { get => Get(NoColor, 8); set => Set(value, value.keyword, 8); }
        public StyleFloat borderLeftWidth { get => Get(NoFloat, 9); set => Set(value, value.keyword, 9); }
        public StyleColor borderRightColor { get => Get(NoColor, 10); set => Set(value, value.keyword, 10); }
        public StyleFloat borderRightWidth { get => Get(NoFloat, 11); set => Set(value, value.keyword, 11); }
        public StyleColor borderTopColor { get => Get(NoColor, 12); set => Set(value, value.keyword, 12); }
        public StyleLength borderTopLeftRadius { get => Get(NoLength, 13); set => Set(value, value.keyword, 13); }
        public StyleLength borderTopRightRadius { get => Get(NoLength, 14); set => Set(value, value.keyword, 14); }
        public StyleFloat borderTopWidth { get => Get(NoFloat, 15); set => Set(value, value.keyword, 15); }
        public StyleLength bottom { get => Get(NoLength, 16); set => Set(value, value.keyword, 16); }
        public StyleColor color { get => Get(NoColor, 17); set => Set(value, value.keyword, 17); }
        public StyleEnum<DisplayStyle> display { get => Get(new StyleEnum<DisplayStyle>(StyleKeyword.Null), 18); set => Set(value, value.keyword, 18); }
        public StyleLength flexBasis { get => Get(NoLength, 19); set => Set(value, value.keyword, 19); }
        public StyleEnum<FlexDirection> flexDirection { get => Get(new StyleEnum<FlexDirection>(StyleKeyword.Null), 20); set => Set(value, value.keyword, 20); }
        public StyleFloat flexGrow { get => Get(NoFloat, 21); set => Set(value, value.keyword, 21); }
        public StyleFloat flexShrink { get => Get(NoFloat, 22); set => Set(value, value.keyword, 22); }
        public StyleEnum<Wrap> flexWrap { get => Get(new StyleEnum<Wrap>(StyleKeyword.Null), 23); set => Set(value, value.keyword, 23); }
        public StyleLength fontSize { get => Get(NoLength, 24); set => Set(value, value.keyword, 24); }
        public StyleLength height { get => Get(NoLength, 25); set => Set(value, value.keyword, 25); }
        public StyleEnum<Justify> justifyContent { get => Get(new StyleEnum<Justify>(StyleKeyword.Null), 26); set => Set(value, value.keyword, 26); }
        public StyleLength left { get => Get(NoLength, 27); set => Set(value, value.keyword, 27); }
        public StyleLength marginBottom { get => Get(NoLength, 28); set => Set(value, value.keyword, 28); }
        public StyleLength marginLeft { get => Get(NoLength, 29); set => Set(value, value.keyword, 29); }
        public StyleLength marginRight { get => Get(NoLength, 30); set => Set(value, value.keyword, 30); }
        public StyleLength marginTop { get => Get(NoLength, 31); set => Set(value, value.keyword, 31); }
        public StyleLength maxWidth { get => Get(NoLength, 32); set => Set(value, value.keyword, 32); }
        public StyleLength minHeight { get => Get(NoLength, 33); set => Set(value, value.keyword, 33); }
        public StyleLength minWidth { get => Get(NoLength, 34); set => Set(value, value.keyword, 34); }
        public StyleFloat opacity { get => Get(NoFloat, 35); set => Set(value, value.keyword, 35); }
        public StyleEnum<Overflow> overflow { get => Get(new StyleEnum<Overflow>(StyleKeyword.Null), 36); set => Set(value, value.keyword, 36); }
        public StyleLength paddingBottom { get => Get(NoLength, 37); set => Set(value, value.keyword, 37); }
        public StyleLength paddingLeft { get => Get(NoLength, 38); set => Set(value, value.keyword, 38); }
        public StyleLength paddingRight { get => Get(NoLength, 39); set => Set(value, value.keyword, 39); }
        public StyleLength paddingTop { get => Get(NoLength, 40); set => Set(value, value.keyword, 40); }
        public StyleEnum<Position> position { get => Get(new StyleEnum<Position>(StyleKeyword.Null), 41); set => Set(value, value.keyword, 41); }
        public StyleLength right { get => Get(NoLength, 42); set => Set(value, value.keyword, 42); }
        public StyleEnum<TextOverflow> textOverflow { get => Get(new StyleEnum<TextOverflow>(StyleKeyword.Null), 43); set => Set(value, value.keyword, 43); }
        public StyleTextShadow textShadow { get => Get(new StyleTextShadow(StyleKeyword.Null), 44); set => Set(value, value.keyword, 44); }
        public StyleLength top { get => Get(NoLength, 45); set => Set(value, value.keyword, 45); }
        public StyleList<TimeValue> transitionDuration { get => Get(new StyleList<TimeValue>(StyleKeyword.Null), 46); set => Set(value, value.keyword, 46); }
        public StyleList<StylePropertyName> transitionProperty { get => Get(new StyleList<StylePropertyName>(StyleKeyword.Null), 47); set => Set(value, value.keyword, 47); }
        public StyleTranslate translate { get => Get(new StyleTranslate(StyleKeyword.Null), 48); set => Set(value, value.keyword, 48); }
        public StyleFontDefinition unityFontDefinition { get => Get(new StyleFontDefinition(StyleKeyword.Null), 49); set => Set(value, value.keyword, 49); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get(new StyleEnum<FontStyle>(StyleKeyword.Null), 50); set => Set(value, value.keyword, 50); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get(new StyleEnum<TextAnchor>(StyleKeyword.Null), 51); set => Set(value, value.keyword, 51); }
        public StyleEnum<Visibility> visibility { get => Get(new StyleEnum<Visibility>(StyleKeyword.Null), 52); set => Set(value, value.keyword, 52); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get(new StyleEnum<WhiteSpace>(StyleKeyword.Null), 53); set => Set(value, value.keyword, 53); }
        public StyleLength width { get => Get(NoLength, 54); set => Set(value, value.keyword, 54); }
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
                // The search stops only at a plain value, so an element whose font definition is
                // set to a keyword such as Initial passes the search on to its parent, whereas in
                // Unity Initial gives the property's initial value.
                for (VisualElement e = owner; e != null; e = e.hierarchy.parent)
                    if (e.style.unityFontDefinition.keyword == StyleKeyword.Undefined) return e.style.unityFontDefinition.value;
                return default;
            }
        }
    }
}
