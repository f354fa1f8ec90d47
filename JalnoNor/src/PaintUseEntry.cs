using UnityEngine;

/// <summary>
/// One paint in the "paints used in this session" list.
///
/// Identity is brand + line + code + the paint name.
/// </summary>
public class PaintUseEntry
{
    public string DisplayName()
    {
        if (string.IsNullOrEmpty(code)) {
            return brand + " " + line + " " + paintName;
        }
        return brand + " " + line + " " + code + " " + paintName;
    }

    /// <summary>Line + code + name - the brand is dropped.</summary>
    public string ShortName()
    {
        if (string.IsNullOrEmpty(code)) {
            return line + " " + paintName;
        }
        return line + " " + code + " " +  paintName;
    }

    /// <summary>
    /// Case-insensitive identity key; hex and colour are not part of it.
    /// </summary>
    public string Key()
    {
        return (brand + "|" + line + "|" + code + "|" + paintName).ToLowerInvariant();
    }
    public string brand = "";
    public string line = "";
    public string code = "";
    public string paintName = "";
    public string hex = "";
    public Color color = Color.white;

    public int strokes = 0;
    public bool used = false;
}
