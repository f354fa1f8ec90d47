// Stand-in for UnityEngine.ColorUtility (Unity engine, not available here): HTML colour strings as Unity documents them.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        static readonly Dictionary<string, uint> namedColors = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", 0xFF0000FF },
            { "cyan", 0x00FFFFFF },
            { "blue", 0x0000FFFF },
            { "darkblue", 0x0000A0FF },
            { "lightblue", 0xADD8E6FF },
            { "purple", 0x800080FF },
            { "yellow", 0xFFFF00FF },
            { "lime", 0x00FF00FF },
            { "fuchsia", 0xFF00FFFF },
            { "white", 0xFFFFFFFF },
            { "silver", 0xC0C0C0FF },
            { "grey", 0x808080FF },
            { "black", 0x000000FF },
            { "orange", 0xFFA500FF },
            { "brown", 0xA52A2AFF },
            { "maroon", 0x800000FF },
            { "green", 0x008000FF },
            { "olive", 0x808000FF },
            { "navy", 0x000080FF },
            { "teal", 0x008080FF },
            { "aqua", 0x00FFFFFF },
            { "magenta", 0xFF00FFFF }
        };

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default(Color);
            if (string.IsNullOrEmpty(htmlString))
            {
                return false;
            }
            uint rgba;
            if (htmlString[0] != '#')
            {
                if (!namedColors.TryGetValue(htmlString, out rgba))
                {
                    return false;
                }
            }
            else
            {
                string hex = htmlString.Substring(1);
                if (hex.Length == 3 || hex.Length == 4)
                {
                    string wide = "";
                    foreach (char ch in hex)
                    {
                        wide += new string(ch, 2);
                    }
                    hex = wide;
                }
                if (hex.Length == 6)
                {
                    hex += "FF";
                }
                if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgba))
                {
                    return false;
                }
            }
            color = new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b);
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}{3:X2}", c.r, c.g, c.b, c.a);
        }
    }
}
