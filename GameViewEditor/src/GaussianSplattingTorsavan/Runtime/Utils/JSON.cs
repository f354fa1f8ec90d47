/*
 * Reads JSON text into a tree of Variant nodes: Load passes non-empty text to Decoder.Decode and
 * returns null for null or empty input. Variant's indexers, Count and enumeration throw
 * NotSupportedException unless a subclass overrides them. Its implicit conversions turn any node
 * into a primitive by parsing the node's ToString text with the invariant culture.
 */
using System.Collections;
using System.Globalization;
using System;

namespace GaussianSplattingTorsavan.Runtime.Utils
{
    public static class JSON
    {
        public static Variant Load(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            return Decoder.Decode(json);
        }
    }

    public abstract class Variant : IEnumerable
    {
        public virtual Variant this[string key]
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public virtual Variant this[int index]
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public virtual int Count { get { throw new NotSupportedException(); } }
        public virtual IEnumerator GetEnumerator() { throw new NotSupportedException(); }
        public static implicit operator string(Variant variant)
        {
            return variant == null ? null : variant.ToString();
        }
        public static implicit operator float(Variant variant)
        {
            // A null node gives 0 instead of throwing. Text that is not a number makes Convert
            // throw FormatException. With the invariant culture, "1.5" parses the same under any
            // locale.
            return variant == null ? 0f : Convert.ToSingle(variant.ToString(), CultureInfo.InvariantCulture);
        }
        public static implicit operator double(Variant variant)
        {
            return variant == null ? 0d : Convert.ToDouble(variant.ToString(), CultureInfo.InvariantCulture);
        }
        public static implicit operator int(Variant variant)
        {
            return variant == null ? 0 : Convert.ToInt32(variant.ToString(), CultureInfo.InvariantCulture);
        }
        public static implicit operator bool(Variant variant)
        {
            // A null node gives false. Otherwise the text must read true or false, in any letter
            // case, or Convert throws.
            return variant != null && Convert.ToBoolean(variant.ToString(), CultureInfo.InvariantCulture);
        }
    }
}
