// Stand-in for the UnityEngine.UIElements style values (StyleLength, StyleFloat, StyleColor ..., Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public interface IStyleValue<T>
    {
        T value { get; set; }
        StyleKeyword keyword { get; set; }
    }

    public struct StyleLength : IStyleValue<Length>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleLength(Length v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleLength(StyleKeyword keyword)
        {
            value = default(Length);
            this.keyword = keyword;
        }

        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public StyleLength(float v) : this(new Length(v))
        {
        }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static bool operator ==(StyleLength a, StyleLength b) => a.keyword == b.keyword && Equals(a.value, b.value);
        public static bool operator !=(StyleLength a, StyleLength b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleLength other && this == other;
        public override int GetHashCode() => (((object)value)?.GetHashCode() ?? 0) ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IStyleValue<float>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFloat(float v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleFloat(StyleKeyword keyword)
        {
            value = default(float);
            this.keyword = keyword;
        }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.keyword == b.keyword && Equals(a.value, b.value);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleFloat other && this == other;
        public override int GetHashCode() => (((object)value)?.GetHashCode() ?? 0) ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }


    public struct StyleColor : IStyleValue<Color>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleColor(Color v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleColor(StyleKeyword keyword)
        {
            value = default(Color);
            this.keyword = keyword;
        }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public static bool operator ==(StyleColor a, StyleColor b) => a.keyword == b.keyword && Equals(a.value, b.value);
        public static bool operator !=(StyleColor a, StyleColor b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleColor other && this == other;
        public override int GetHashCode() => (((object)value)?.GetHashCode() ?? 0) ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleTranslate : IStyleValue<Translate>
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTranslate(Translate v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleTranslate(StyleKeyword keyword)
        {
            value = default(Translate);
            this.keyword = keyword;
        }

        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword keyword) => new StyleTranslate(keyword);
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.keyword == b.keyword && Equals(a.value, b.value);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleTranslate other && this == other;
        public override int GetHashCode() => (((object)value)?.GetHashCode() ?? 0) ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleRotate : IStyleValue<Rotate>
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleRotate(Rotate v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleRotate(StyleKeyword keyword)
        {
            value = default(Rotate);
            this.keyword = keyword;
        }

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
        public static bool operator ==(StyleRotate a, StyleRotate b) => a.keyword == b.keyword && Equals(a.value, b.value);
        public static bool operator !=(StyleRotate a, StyleRotate b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleRotate other && this == other;
        public override int GetHashCode() => (((object)value)?.GetHashCode() ?? 0) ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleScale : IStyleValue<Scale>
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleScale(Scale v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleScale(StyleKeyword keyword)
        {
            value = default(Scale);
            this.keyword = keyword;
        }

        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword keyword) => new StyleScale(keyword);
        public static bool operator ==(StyleScale a, StyleScale b) => a.keyword == b.keyword && Equals(a.value, b.value);
        public static bool operator !=(StyleScale a, StyleScale b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleScale other && this == other;
        public override int GetHashCode() => (((object)value)?.GetHashCode() ?? 0) ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }


    public struct StyleBackgroundSize : IStyleValue<BackgroundSize>
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackgroundSize(BackgroundSize v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleBackgroundSize(StyleKeyword keyword)
        {
            value = default(BackgroundSize);
            this.keyword = keyword;
        }

        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword keyword) => new StyleBackgroundSize(keyword);
        public static bool operator ==(StyleBackgroundSize a, StyleBackgroundSize b) => a.keyword == b.keyword && Equals(a.value, b.value);
        public static bool operator !=(StyleBackgroundSize a, StyleBackgroundSize b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleBackgroundSize other && this == other;
        public override int GetHashCode() => (((object)value)?.GetHashCode() ?? 0) ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }



    public struct StyleBackground : IStyleValue<Background>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackground(Background v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleBackground(StyleKeyword keyword)
        {
            value = default(Background);
            this.keyword = keyword;
        }

        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v))
        {
        }
        public StyleBackground(Sprite v) : this(Background.FromSprite(v))
        {
        }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v))
        {
        }
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.keyword == b.keyword && Equals(a.value, b.value);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleBackground other && this == other;
        public override int GetHashCode() => (((object)value)?.GetHashCode() ?? 0) ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
