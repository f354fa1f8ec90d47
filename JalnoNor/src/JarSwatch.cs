using UnityEngine;
using UnityEngine.UIElements;

/// A paint jar on the bench: the paint it holds, where it sits (as
/// fractions of the free overlay area) and the elements JarSwatchArt built.
public class JarSwatch
{
    public string brand = "";
    public string line = "";
    public string code = "";
    public string paintName = "";
    public string hex = "";
    public Color color = Color.white;

    public float normX;
    public float normY;

    public VisualElement element;
    public VisualElement lid;
    public VisualElement fill;
    public VisualElement caret;

    /// Brand + line + code + name, as PaintEntry.DisplayName reads, with
    /// the empty parts left out.
    public string DisplayName()
    {
        string s = "";
        foreach (string part in new[] { brand, line, code, paintName })
        {
            if (string.IsNullOrEmpty(part)) continue;
            s = s.Length == 0 ? part : s + " " + part;
        }
        return s.Length > 0 ? s : (hex ?? "");
    }

    public static JarSwatch FromEntry(PaintEntry entry)
    {
        if (entry == null) return null;
        Color c = entry.rgb;
        c.a = 1f;
        return new JarSwatch
        {
            brand = entry.brand ?? "",
            line = entry.line ?? "",
            code = entry.code ?? "",
            paintName = entry.name ?? "",
            hex = entry.hex ?? "",
            color = c
        };
    }
}
