// Stand-in for UnityEngine.UIElements.StyleEnum<T> (Unity UI Toolkit, not available here).
using System;

namespace UnityEngine.UIElements
{
    public struct StyleEnum<T> : IStyleValue<T> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleEnum(T v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleEnum(StyleKeyword keyword)
        {
            value = default(T);
            this.keyword = keyword;
        }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleEnum<T> other && this == other;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
