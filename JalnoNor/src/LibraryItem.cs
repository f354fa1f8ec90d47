using System;
using UnityEngine;

/// <summary>
/// One thing kept in the Personal Library: its kind and name, the copied file (payload) and
/// thumbnail as paths relative to the library folder, and for colours and real paints the
/// colour as hex plus the paint's brand, line and code.
/// </summary>
[Serializable]
public class LibraryItem
{
    public string id = "";
    public LibraryItemKind kind;
    public string name = "";
    public string payload = "";
    public string thumb = "";
    public string hex = "";
    public string brand = "";
    public string line = "";
    public string code = "";
    public string tags = "";
    public long addedTicks;

    /// <summary>The item's colour from its hex; grey when it has none.</summary>
    public Color RgbColor()
    {
        Color c;
        if (string.IsNullOrEmpty(hex)) return Color.gray;
        string h = hex.StartsWith("#") ? hex : "#" + hex;
        return ColorUtility.TryParseHtmlString(h, out c) ? c : Color.gray;
    }

    /// <summary>"#RRGGBB" for a colour; alpha is not kept.</summary>
    public static string ColorToHex(Color c)
    {
        Color32 c32 = c;
        return "#" + c32.r.ToString("X2") + c32.g.ToString("X2") + c32.b.ToString("X2");
    }

    /// <summary>The kind as a user reads it.</summary>
    public static string KindLabel(LibraryItemKind kind)
    {
        switch (kind)
        {
            case LibraryItemKind.Texture: return "texture";
            case LibraryItemKind.Reference: return "reference image";
            case LibraryItemKind.Brush: return "brush";
            case LibraryItemKind.Color: return "color";
            case LibraryItemKind.RealPaint: return "real paint";
            case LibraryItemKind.Object: return "object";
            case LibraryItemKind.Material: return "material";
            default: return "item";
        }
    }
}
