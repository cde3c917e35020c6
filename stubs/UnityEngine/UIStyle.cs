// Stands in for the Unity engine: UI Toolkit style values, inline styles, backgrounds and vector drawing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    // Null comes first, so a default (never set) value reads as keyword Null, as an unset inline style does;
    // a value set in code carries Undefined.
    public enum StyleKeyword { Null, Undefined, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum PickingMode { Position, Ignore }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float v) => new Length(v);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    /// <summary>
    /// Only x and y are kept here. Unity's Translate also carries a z offset.
    /// </summary>
    public struct Translate
    {
        public Length x, y;
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
    }

    public struct Background
    {
        public Texture2D texture;
        public VectorImage vectorImage;
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    public struct StyleTranslate
    {
        public Translate value;
        public StyleKeyword keyword;
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleKeyword keyword;
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct StyleEnum<T> where T : struct, System.IConvertible
    {
        public T value;
        public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> s && s == this;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    /// <summary>An element's inline style. Every property reads back as set; never set reads keyword Null.</summary>
    public interface IStyle
    {
        internal Dictionary<string, object> Values { get; }
        private T Get<T>([CallerMemberName] string n = null) => Values.TryGetValue(n, out var v) ? (T)v : default;
        private void Set<T>(T v, [CallerMemberName] string n = null) => Values[n] = v;

        StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value); }
        StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Set(value); }
        StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Set(value); }
        StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Set(value); }
        StyleFloat flexGrow { get => Get<StyleFloat>(); set => Set(value); }
        StyleFloat flexShrink { get => Get<StyleFloat>(); set => Set(value); }
        StyleFloat opacity { get => Get<StyleFloat>(); set => Set(value); }
        StyleLength width { get => Get<StyleLength>(); set => Set(value); }
        StyleLength height { get => Get<StyleLength>(); set => Set(value); }
        StyleLength left { get => Get<StyleLength>(); set => Set(value); }
        StyleLength top { get => Get<StyleLength>(); set => Set(value); }
        StyleLength right { get => Get<StyleLength>(); set => Set(value); }
        StyleLength bottom { get => Get<StyleLength>(); set => Set(value); }
        StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value); }
        StyleLength marginTop { get => Get<StyleLength>(); set => Set(value); }
        StyleLength marginRight { get => Get<StyleLength>(); set => Set(value); }
        StyleLength marginBottom { get => Get<StyleLength>(); set => Set(value); }
        StyleLength paddingLeft { get => Get<StyleLength>(); set => Set(value); }
        StyleLength paddingTop { get => Get<StyleLength>(); set => Set(value); }
        StyleLength paddingRight { get => Get<StyleLength>(); set => Set(value); }
        StyleLength paddingBottom { get => Get<StyleLength>(); set => Set(value); }
        StyleLength fontSize { get => Get<StyleLength>(); set => Set(value); }
        StyleColor color { get => Get<StyleColor>(); set => Set(value); }
        StyleColor borderTopColor { get => Get<StyleColor>(); set => Set(value); }
        StyleColor borderRightColor { get => Get<StyleColor>(); set => Set(value); }
        StyleColor borderBottomColor { get => Get<StyleColor>(); set => Set(value); }
        StyleColor borderLeftColor { get => Get<StyleColor>(); set => Set(value); }
        StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Set(value); }
        StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Set(value); }
        StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Set(value); }
        StyleTranslate translate { get => Get<StyleTranslate>(); set => Set(value); }
    }

    sealed class InlineStyle : IStyle
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        Dictionary<string, object> IStyle.Values => values;
    }

    /// <summary>Final values: the inline style where set, else the defaults (visibility is inherited).</summary>
    public interface IResolvedStyle
    {
        /// <summary>
        /// Only display, visibility, width and height can be read here. Unity's IResolvedStyle
        /// exposes most other style properties as resolved values too, such as margins, paddings,
        /// colors and flex values.
        /// </summary>
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float width { get; }
        float height { get; }
    }

    /// <summary>A vector image asset (loaded as a placeholder; nothing is drawn).</summary>
    public class VectorImage : Object { }

    public enum ArcDirection { Clockwise, CounterClockwise }

    public struct Angle
    {
        readonly float degrees;
        Angle(float d) { degrees = d; }
        public static Angle Degrees(float d) => new Angle(d);
        public float ToDegrees() => degrees;
    }

    /// <summary>Handed to generateVisualContent when an element repaints.</summary>
    public class MeshGenerationContext
    {
        internal MeshGenerationContext() { }
        public Painter2D painter2D { get; } = new Painter2D();
    }

    /// <summary>Vector drawing. Nothing is rasterised here (there is no screen), so paths are only accepted.</summary>
    public class Painter2D
    {
        public float lineWidth { get; set; } = 1;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public void BeginPath() { }
        public void MoveTo(Vector2 p) { }
        public void LineTo(Vector2 p) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void ClosePath() { }
        /// <summary>
        /// Fill and Stroke are empty and nothing is added to the element's mesh. Unity's Painter2D
        /// tessellates the current path into the mesh, and its Fill also takes an optional fill
        /// rule, which this stub lacks.
        /// </summary>
        public void Fill() { }
        public void Stroke() { }
    }
}
