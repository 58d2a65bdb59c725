// Stand-in for UI Toolkit's inline styles (IStyle, IResolvedStyle and the style value types),
// written from the TalleNo client's callers. Every property the client sets is stored and read back;
// resolvedStyle reads the inline values back, or Unity's defaults where none is set. A Style* value
// made from a keyword (Null, Auto, ...) holds no value: the property counts as not set inline.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Style values are plain structs that keep what they were given. One InlineStyle object per
    /// element serves both as its inline style and, through explicit interface members, as its
    /// resolved style, which takes sizes and positions from the element's layout. Unlike Unity, no
    /// style sheet or cascade feeds the resolved values. Of the eleven resolved properties, only
    /// colour looks at the parent.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum Position { Relative, Absolute }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Overflow { Visible, Hidden }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum Repeat { NoRepeat, Space, Round, Repeat }

    public struct Length
    {
        internal LengthUnit unit;
        bool none;

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; none = false; }

        public float value { get; set; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length None() => new Length { none = true };
        public static implicit operator Length(float value) => new Length(value);

        /// <summary>Pixels, a percent taken of <paramref name="of"/>; null for none.</summary>
        internal float? Px(float of) => none ? (float?)null : unit == LengthUnit.Percent ? of * value / 100f : value;
    }

    public struct Angle
    {
        readonly float value;
        readonly AngleUnit unit;

        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }

        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static Angle Turns(float value) => new Angle(value, AngleUnit.Turn);
        public static implicit operator Angle(float value) => new Angle(value);

        internal float ToDegrees() =>
            unit == AngleUnit.Turn ? value * 360f : unit == AngleUnit.Radian ? value * Mathf.Rad2Deg
            : unit == AngleUnit.Gradian ? value * 0.9f : value;
    }

    public struct Translate
    {
        internal readonly Length x, y;
        internal readonly float z;

        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Translate(Length x, Length y) : this(x, y, 0f) { }
    }

    public struct Rotate
    {
        internal readonly Angle angle;

        public Rotate(Angle angle) { this.angle = angle; }
    }

    public struct Scale
    {
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
        public Scale(Vector3 scale) { value = scale; }

        public Vector3 value { get; set; }
    }

    public struct TransformOrigin
    {
        internal readonly Length x, y;
        internal readonly float z;

        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public TransformOrigin(Length x, Length y) : this(x, y, 0f) { }
    }

    public struct BackgroundSize
    {
        internal readonly BackgroundSizeType sizeType;
        internal readonly Length x, y;

        public BackgroundSize(Length sizeX, Length sizeY) { sizeType = BackgroundSizeType.Length; x = sizeX; y = sizeY; }
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = y = default; }
    }

    public struct BackgroundPosition
    {
        internal readonly BackgroundPositionKeyword keyword;
        internal readonly Length offset;

        public BackgroundPosition(BackgroundPositionKeyword keyword) : this(keyword, default) { }
        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; }
    }

    public struct BackgroundRepeat
    {
        internal readonly Repeat x, y;

        public BackgroundRepeat(Repeat repeatX, Repeat repeatY) { x = repeatX; y = repeatY; }
    }

    public struct TextShadow
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;
    }

    public struct FontDefinition
    {
        internal Font font;
        internal TextCore.Text.FontAsset fontAsset;

        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(TextCore.Text.FontAsset f) => new FontDefinition { fontAsset = f };
    }

    // ── the Style* wrappers: `set` is true when made from a value, false from a keyword ──

    public struct StyleLength
    {
        internal readonly bool set;

        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; set = true; }
        /// <summary>
        /// The keyword argument is dropped, and the implicit conversion below does the same, so
        /// Auto, None and Initial all become one unset value. Unity keeps the keyword so it can be
        /// read back.
        /// </summary>
        public StyleLength(StyleKeyword keyword) { value = default; set = false; }

        public Length value { get; }

        public static implicit operator StyleLength(StyleKeyword keyword) => default;
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);

        internal float? Px(float of) => set ? value.Px(of) : null;
    }

    public struct StyleFloat
    {
        internal readonly bool set;

        public StyleFloat(float v) { value = v; set = true; }

        public float value { get; }

        public static implicit operator StyleFloat(StyleKeyword keyword) => default;
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);

        internal float Or(float dflt) => set ? value : dflt;
    }

    public struct StyleColor
    {
        internal readonly bool set;

        public StyleColor(Color v) { value = v; set = true; }

        public Color value { get; }

        public static implicit operator StyleColor(StyleKeyword keyword) => default;
        public static implicit operator StyleColor(Color v) => new StyleColor(v);

        internal Color Or(Color dflt) => set ? value : dflt;
    }

    /// <summary>
    /// Unlike Unity's StyleEnum, this one has no StyleKeyword conversion and no keyword property,
    /// so default is the only unset value. Because == also compares the set flag, default is never
    /// equal to a set value, even one holding the enum's first member; for example, default differs
    /// from (StyleEnum&lt;DisplayStyle&gt;)DisplayStyle.Flex.
    /// </summary>
    public struct StyleEnum<T> : System.IEquatable<StyleEnum<T>> where T : struct, System.IConvertible
    {
        readonly T value;
        readonly bool set;

        StyleEnum(T v) { value = v; set = true; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.set == b.set && a.value.Equals(b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);

        public bool Equals(StyleEnum<T> other) => this == other;
        public override bool Equals(object obj) => obj is StyleEnum<T> s && this == s;
        public override int GetHashCode() => set ? value.GetHashCode() : -1;

        internal T Or(T dflt) => set ? value : dflt;
    }

    public struct StyleBackground
    {
        internal readonly Texture2D texture;

        public StyleBackground(Texture2D v) { texture = v; }

        public static implicit operator StyleBackground(StyleKeyword keyword) => default;
    }

    public struct StyleTranslate
    {
        internal readonly Translate value;
        internal readonly bool set;

        public StyleTranslate(Translate v) { value = v; set = true; }

        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public struct StyleRotate
    {
        internal readonly Rotate value;

        public StyleRotate(Rotate v) { value = v; }

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }

    public struct StyleScale
    {
        internal readonly bool set;

        public StyleScale(Scale v) { value = v; set = true; }
        public StyleScale(Vector2 v) : this(new Scale(v)) { }

        public Scale value { get; }

        public static implicit operator StyleScale(StyleKeyword keyword) => default;
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
    }

    public struct StyleTransformOrigin
    {
        internal readonly TransformOrigin value;

        public StyleTransformOrigin(TransformOrigin v) { value = v; }

        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
    }

    public struct StyleBackgroundSize
    {
        internal readonly BackgroundSize value;

        public StyleBackgroundSize(BackgroundSize v) { value = v; }

        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
    }

    public struct StyleBackgroundPosition
    {
        internal readonly BackgroundPosition value;

        public StyleBackgroundPosition(BackgroundPosition v) { value = v; }
    }

    public struct StyleBackgroundRepeat
    {
        internal readonly BackgroundRepeat value;

        public StyleBackgroundRepeat(BackgroundRepeat v) { value = v; }

        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
    }

    public struct StyleTextShadow
    {
        internal readonly TextShadow value;

        StyleTextShadow(TextShadow v) { value = v; }

        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
    }

    public struct StyleFontDefinition
    {
        internal readonly FontDefinition value;

        public StyleFontDefinition(FontDefinition f) { value = f; }

        public static implicit operator StyleFontDefinition(StyleKeyword keyword) => default;
    }

    /// <summary>The inline style of an element.</summary>
    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
        StyleBackgroundPosition backgroundPositionY { get; set; }
        StyleBackgroundRepeat backgroundRepeat { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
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
        StyleLength maxHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTextShadow textShadow { get; set; }
        StyleLength top { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    /// <summary>Final values of an element's style: the inline values, or Unity's defaults.</summary>
    public interface IResolvedStyle
    {
        Color backgroundColor { get; }
        Color color { get; }
        DisplayStyle display { get; }
        float height { get; }
        float left { get; }
        float opacity { get; }
        float paddingBottom { get; }
        float paddingTop { get; }
        float top { get; }
        Vector3 translate { get; }
        float width { get; }
    }

    sealed class InlineStyle : IStyle, IResolvedStyle
    {
        readonly VisualElement owner;

        internal InlineStyle(VisualElement owner) { this.owner = owner; }

        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleBackgroundPosition backgroundPositionX { get; set; }
        public StyleBackgroundPosition backgroundPositionY { get; set; }
        public StyleBackgroundRepeat backgroundRepeat { get; set; }
        public StyleBackgroundSize backgroundSize { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleLength bottom { get; set; }
        public StyleColor color { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength height { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleLength left { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength right { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleScale scale { get; set; }
        public StyleTextShadow textShadow { get; set; }
        public StyleLength top { get; set; }
        public StyleTransformOrigin transformOrigin { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleColor unityBackgroundImageTintColor { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleLength width { get; set; }

        // Sizes come from the element's layout; colours are inherited as in USS; the rest are the inline values or the defaults.
        Color IResolvedStyle.backgroundColor => backgroundColor.Or(Color.clear);
        /// <summary>
        /// With no inline colour, the element takes its parent's resolved colour, recursing up to a
        /// root with none, which gives black. A colour that a USS rule would give in Unity never
        /// enters this chain.
        /// </summary>
        Color IResolvedStyle.color => color.Or(owner.parent != null ? owner.parent.resolvedStyle.color : Color.black);
        DisplayStyle IResolvedStyle.display => display.Or(DisplayStyle.Flex);
        float IResolvedStyle.height => owner.layout.height;
        float IResolvedStyle.left => owner.layout.x;
        float IResolvedStyle.opacity => opacity.Or(1f);
        /// <summary>
        /// Only inline padding counts here, so padding that Unity would take from a style sheet
        /// reads as 0. A percent is taken of the parent's width: 10% under a 300-wide parent gives
        /// 30.
        /// </summary>
        float IResolvedStyle.paddingBottom => paddingBottom.Px(owner.ParentWidth) ?? 0f;
        float IResolvedStyle.paddingTop => paddingTop.Px(owner.ParentWidth) ?? 0f;
        float IResolvedStyle.top => owner.layout.y;
        float IResolvedStyle.width => owner.layout.width;

        Vector3 IResolvedStyle.translate
        {
            get
            {
                if (!translate.set) return new Vector3(0f, 0f, 0f);
                var t = translate.value;
                var r = owner.layout;
                return new Vector3(t.x.Px(r.width) ?? 0f, t.y.Px(r.height) ?? 0f, t.z);
            }
        }
    }
}
