// Stand-in for UnityEngine.UIElements.Length (Unity UI Toolkit, not available here).
using System;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public struct Length : IEquatable<Length>
    {
        private readonly StyleKeyword keyword;

        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public Length(float value) : this(value, LengthUnit.Pixel)
        {
        }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
            keyword = StyleKeyword.Undefined;
        }

        private Length(StyleKeyword keyword)
        {
            value = 0f;
            unit = LengthUnit.Pixel;
            this.keyword = keyword;
        }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Auto() => new Length(StyleKeyword.Auto);
        public static Length None() => new Length(StyleKeyword.None);
        public bool IsAuto() => keyword == StyleKeyword.Auto;
        public bool IsNone() => keyword == StyleKeyword.None;

        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length other) => value == other.value && unit == other.unit && keyword == other.keyword;
        public override bool Equals(object obj) => obj is Length other && Equals(other);
        public override int GetHashCode() => value.GetHashCode() ^ ((int)unit << 8) ^ ((int)keyword << 12);

        public override string ToString()
        {
            if (IsAuto())
            {
                return "auto";
            }
            if (IsNone())
            {
                return "none";
            }
            return value.ToString(CultureInfo.InvariantCulture) + (unit == LengthUnit.Percent ? "%" : "px");
        }
    }
}
