using System.Globalization;
using System.Text;
using UnityEngine;

namespace JalnoNor.SpaceMetal
{
    /// <summary>Small text helpers shared by every file the kit writes.</summary>
    public static class SpaceMetalKitText
    {
        /// <summary>
        /// Locale-proof float text. Python and GLSL both choke on "0,5" from a comma-decimal locale, so
        /// nothing the kit writes may go through plain ToString(). Always carries a decimal point.
        /// </summary>
        public static string F(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
            string s = v.ToString("0.######", CultureInfo.InvariantCulture);
            if (s.IndexOf('.') < 0 && s.IndexOf('E') < 0) s += ".0";
            return s;
        }

        /// <summary>GLSL/HLSL float literal. Guarantees a decimal point so the literal is not an int.</summary>
        public static string Ff(float v) { return F(v) + "f"; }

        public static string Q(string s)
        {
            if (s == null) return "None";
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>A quoted, escaped C# string literal. Same escape rules as Q.</summary>
        public static string Qc(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>A color as a Python linear-color tuple.</summary>
        public static string PyLinear(Color c)
        {
            Color l = c.linear;
            return "(" + F(l.r) + ", " + F(l.g) + ", " + F(l.b) + ")";
        }

        public static string PyBool(bool b) => b ? "True" : "False";

        /// <summary>
        /// A script-safe identifier: letters, digits and underscore only. Empty becomes "Surface".
        /// </summary>
        public static string Ident(string s)
        {
            if (string.IsNullOrEmpty(s)) return "Surface";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                bool ok = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_';
                sb.Append(ok ? ch : '_');
            }
            return sb.ToString();
        }
    }
}
