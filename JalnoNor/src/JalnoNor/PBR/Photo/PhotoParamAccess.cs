// Reads and writes one PhotoParams setting by section and field name.
using System;
using System.Globalization;
using System.Reflection;

namespace JalnoNor.PBR.Photo
{
    public static class PhotoParamAccess
    {
        /// <summary>
        /// Looks the setting up in two reflection steps: first a public field named section on
        /// PhotoParams, then a public field named field on the object it holds, looked up on that
        /// object's runtime type. owner is that section object; when any step fails, owner and the
        /// result are both null.
        /// </summary>
        public static FieldInfo Field(PhotoParams p, string section, string field, out object owner)
        {
            owner = null;
            if (p == null) return null;
            FieldInfo s = typeof(PhotoParams).GetField(section);
            if (s == null) return null;
            owner = s.GetValue(p);
            if (owner == null) return null;
            return owner.GetType().GetField(field);
        }

        public static object Get(PhotoParams p, string section, string field)
        {
            object owner;
            FieldInfo f = Field(p, section, field, out owner);
            return f != null ? f.GetValue(owner) : null;
        }

        /// <summary>Stores value converted to the field's type; false when there is no such field.</summary>
        public static bool Set(PhotoParams p, string section, string field, object value)
        {
            object owner;
            FieldInfo f = Field(p, section, field, out owner);
            if (f == null) return false;
            // Ints go through double and Math.Round, so 2.6 becomes 3 and, by banker's rounding,
            // 2.5 becomes 2. Strings are parsed with the invariant culture, so "0.5" needs a dot.
            // Field types other than these four return false without writing.
            if (f.FieldType == typeof(int)) value = (int)Math.Round(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            else if (f.FieldType == typeof(float)) value = Convert.ToSingle(value, CultureInfo.InvariantCulture);
            else if (f.FieldType == typeof(bool)) value = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            else if (f.FieldType == typeof(string)) value = value != null ? value.ToString() : "";
            else return false;
            f.SetValue(owner, value);
            return true;
        }

        /// <summary>The value as shown in a readout.</summary>
        public static string Describe(PhotoParams p, string section, string field)
        {
            object v = Get(p, section, field);
            // Missing sections or fields, and null values, show as "-".
            if (v == null) return "-";
            // A float[][] field is treated as perspective corners and described by whether it is
            // the identity.
            if (v is float[][])
            {
                return PhotoPerspective.IsIdentity((float[][])v) ? "None" : "Straightened (4 corners)";
            }
            // Floats show two decimals: 0.5 gives "0.50".
            if (v is float) return ((float)v).ToString("0.00", CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? "On" : "Off";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
