// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), written for this project so the mod
// can build and run here without Unity. It is not part of the mod. Inline style values with
// Unity's keyword rules, the resolved style, and the style enums the mod uses.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// How a style value reads: Undefined means "the number or value given", Null means "never set".
    /// </summary>
    public enum StyleKeyword
    {
        Undefined,
        Null,
        Auto,
        None,
        Initial,
    }

    public enum DisplayStyle { Flex, None }

    public enum Visibility { Visible, Hidden }

    public enum Position { Relative, Absolute }

    /// <summary>
    /// Unity's Align also has FlexStart and Stretch; this stub has only these three members.
    /// </summary>
    public enum Align { Auto, Center, FlexEnd }

    public enum Justify { FlexStart, Center, FlexEnd }

    /// <summary>
    /// Unity's FlexDirection also has ColumnReverse and RowReverse, which this stub lacks.
    /// </summary>
    public enum FlexDirection { Column, Row }

    public enum WhiteSpace { Normal, NoWrap }

    public enum Overflow { Visible, Hidden }

    public enum TextOverflow { Clip, Ellipsis }

    public enum BackgroundSizeType { Contain }

    public enum Repeat { NoRepeat }

    public readonly struct StyleLength
    {
        public StyleLength(float value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        internal StyleLength(StyleKeyword keyword)
        {
            value = 0f;
            this.keyword = keyword;
        }

        /// <summary>
        /// Here value is a plain float. In Unity, StyleLength.value is a Length, a number with a
        /// unit such as pixels or percent.
        /// </summary>
        public float value { get; }
        public StyleKeyword keyword { get; }

        public static implicit operator StyleLength(float value) => new StyleLength(value);

        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
    }

    /// <summary>
    /// Unity converts a StyleKeyword implicitly to this type and to the colour and enum types
    /// below; this stub does not. A keyword value must therefore be built with the internal
    /// constructor.
    /// </summary>
    public readonly struct StyleFloat
    {
        public StyleFloat(float value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        internal StyleFloat(StyleKeyword keyword)
        {
            value = 0f;
            this.keyword = keyword;
        }

        public float value { get; }
        public StyleKeyword keyword { get; }

        public static implicit operator StyleFloat(float value) => new StyleFloat(value);
    }

    public readonly struct StyleColor
    {
        public StyleColor(Color value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        internal StyleColor(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Color value { get; }
        public StyleKeyword keyword { get; }

        public static implicit operator StyleColor(Color value) => new StyleColor(value);
    }

    public readonly struct StyleEnum<T> where T : struct
    {
        public StyleEnum(T value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        internal StyleEnum(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public T value { get; }
        public StyleKeyword keyword { get; }

        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);
    }

    public readonly struct StyleBackground
    {
        public StyleBackground(Background value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        internal StyleBackground(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Background value { get; }
        public StyleKeyword keyword { get; }
    }

    public readonly struct StyleBackgroundSize
    {
        public StyleBackgroundSize(BackgroundSize value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        internal StyleBackgroundSize(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public BackgroundSize value { get; }
        public StyleKeyword keyword { get; }
    }

    public readonly struct StyleBackgroundRepeat
    {
        public StyleBackgroundRepeat(BackgroundRepeat value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        internal StyleBackgroundRepeat(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public BackgroundRepeat value { get; }
        public StyleKeyword keyword { get; }
    }

    public readonly struct BackgroundSize
    {
        public BackgroundSize(BackgroundSizeType sizeType)
        {
            this.sizeType = sizeType;
        }

        public BackgroundSizeType sizeType { get; }
    }

    public readonly struct BackgroundRepeat
    {
        public BackgroundRepeat(Repeat repeatX, Repeat repeatY)
        {
            x = repeatX;
            y = repeatY;
        }

        public Repeat x { get; }
        public Repeat y { get; }
    }

    /// <summary>A background image: at most one of the four assets is set.</summary>
    public struct Background
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public RenderTexture renderTexture { get; set; }

        public static Background FromTexture2D(Texture2D texture) => new Background { texture = texture };

        public static Background FromVectorImage(VectorImage vectorImage) => new Background { vectorImage = vectorImage };
    }

    public class VectorImage : Object
    {
    }

    /// <summary>
    /// An element's inline style (a reference type, so <c>element.style.x = ...</c> sticks). Every
    /// property starts with keyword Null, meaning "not set".
    /// </summary>
    public sealed class InlineStyle
    {
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength minHeight { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;

        public StyleFloat borderTopWidth { get; set; } = new(StyleKeyword.Null);
        public StyleFloat borderBottomWidth { get; set; } = new(StyleKeyword.Null);
        public StyleFloat borderLeftWidth { get; set; } = new(StyleKeyword.Null);
        public StyleFloat borderRightWidth { get; set; } = new(StyleKeyword.Null);
        public StyleFloat flexShrink { get; set; } = new(StyleKeyword.Null);
        public StyleFloat opacity { get; set; } = new(StyleKeyword.Null);

        public StyleEnum<DisplayStyle> display { get; set; } = new(StyleKeyword.Null);
        public StyleEnum<Visibility> visibility { get; set; } = new(StyleKeyword.Null);
        public StyleEnum<Position> position { get; set; } = new(StyleKeyword.Null);
        public StyleEnum<Align> alignSelf { get; set; } = new(StyleKeyword.Null);
        public StyleEnum<Align> alignItems { get; set; } = new(StyleKeyword.Null);
        public StyleEnum<Justify> justifyContent { get; set; } = new(StyleKeyword.Null);
        public StyleEnum<FlexDirection> flexDirection { get; set; } = new(StyleKeyword.Null);
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = new(StyleKeyword.Null);
        public StyleEnum<Overflow> overflow { get; set; } = new(StyleKeyword.Null);
        public StyleEnum<TextOverflow> textOverflow { get; set; } = new(StyleKeyword.Null);

        public StyleColor backgroundColor { get; set; } = new(StyleKeyword.Null);
        public StyleColor color { get; set; } = new(StyleKeyword.Null);
        public StyleColor unityBackgroundImageTintColor { get; set; } = new(StyleKeyword.Null);
        public StyleColor borderTopColor { get; set; } = new(StyleKeyword.Null);
        public StyleColor borderBottomColor { get; set; } = new(StyleKeyword.Null);
        public StyleColor borderLeftColor { get; set; } = new(StyleKeyword.Null);
        public StyleColor borderRightColor { get; set; } = new(StyleKeyword.Null);

        public StyleBackground backgroundImage { get; set; } = new(StyleKeyword.Null);
        public StyleBackgroundSize backgroundSize { get; set; } = new(StyleKeyword.Null);
        public StyleBackgroundRepeat backgroundRepeat { get; set; } = new(StyleKeyword.Null);
    }

    /// <summary>
    /// The values in effect: the inline value when one was given, else Unity's default; sizes and
    /// left come from the stand-in's layout (see VisualElement).
    /// </summary>
    public sealed class ResolvedStyle
    {
        private readonly VisualElement m_element;

        internal ResolvedStyle(VisualElement element)
        {
            m_element = element;
        }

        /// <summary>
        /// Only the inline style is read here. Unity also applies style sheets before resolving.
        /// </summary>
        private InlineStyle Inline => m_element.style;

        public DisplayStyle display => Given(Inline.display.keyword) ? Inline.display.value : DisplayStyle.Flex;

        /// <summary>
        /// Unity's visibility is inherited, so an unset element takes its parent's value there.
        /// This stub falls back to Visible without looking at the parent.
        /// </summary>
        public Visibility visibility =>
            Given(Inline.visibility.keyword) ? Inline.visibility.value : Visibility.Visible;

        public float opacity => Given(Inline.opacity.keyword) ? Inline.opacity.value : 1f;

        /// <summary>
        /// Unity's color is also inherited from the parent when unset. This stub gives opaque black
        /// instead.
        /// </summary>
        public Color color => Given(Inline.color.keyword) ? Inline.color.value : new Color(0f, 0f, 0f, 1f);

        public Color unityBackgroundImageTintColor => Given(Inline.unityBackgroundImageTintColor.keyword)
            ? Inline.unityBackgroundImageTintColor.value
            : Color.white;

        public Background backgroundImage =>
            Given(Inline.backgroundImage.keyword) ? Inline.backgroundImage.value : default;

        public float width => m_element.LayoutSize().x;

        public float height => m_element.LayoutSize().y;

        public float left => m_element.LayoutPosition().x
            - (m_element.parent == null ? 0f : m_element.parent.LayoutPosition().x);

        private static bool Given(StyleKeyword keyword) => keyword == StyleKeyword.Undefined;
    }
}
