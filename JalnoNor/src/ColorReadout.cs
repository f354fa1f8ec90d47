using UnityEngine;
using UnityEngine.UIElements;
using System;
using System.Globalization;

// ---------------------------------------------------------------
// The brush color readout: a hex code field, straight RGB (red/green/blue)
// 0..255 fields, and optionally all three as 0.000-1.000 floats.
//
//   The hex and RGB fields are typeable. They are delayed fields, so a value lands
//   when the edit is committed (Enter or leaving the field). Input that cannot be read
//   puts the fields back to the current color.
// ---------------------------------------------------------------
public class ColorReadout : MonoBehaviour
{
    public Action<Color> onColorEntered;
    private TextField hexField, rField, gField, bField;
    private Label floatLabel;
    private Color current = Color.red;

    public void Bind(TextField hex, TextField r, TextField g, TextField b, Label floats)
    {
        hexField   = hex;   rField   = r;
        gField  = g;
        bField  = b;
        floatLabel = floats;

        if (hexField != null)
        {
            hexField.isDelayed = true;
            // Delayed fields raise this only on commit, so half-typed hex is never parsed.
            hexField.RegisterValueChangedCallback(evt => OnHexEntered(evt.newValue));
        }
        WireRgb(rField);
        WireRgb(gField);
        WireRgb(bField);

        SetColor(current);
    }

    private void WireRgb(TextField f)
    {
        if (f == null) return;
        f.isDelayed = true;
        f.RegisterValueChangedCallback(evt => OnRgbEntered());
    }

    // Hex color, with or without the leading '#'; a value that does not parse restores the fields
    private void OnHexEntered(string text)
    {
        string t = (text ?? "").Trim();
        // A missing '#' is added, so "ff0000" and "#ff0000" both parse the same way.
        if (t.Length > 0 && t[0] != '#') t = "#" + t;
        if (ColorUtility.TryParseHtmlString(t, out Color parsed))
        {
            // Alpha is dropped, so a typed 8-digit hex still gives an opaque color.
            current = new Color(parsed.r, parsed.g, parsed.b, 1f);
            SetColor(current);
            if (onColorEntered != null) onColorEntered(current);
        }
        else SetColor(current);
    }

    // Red/green/blue: invalid if a field is empty or not a whole number; values are clamped to 0..255
    private void OnRgbEntered()
    {
        // All three fields have to parse; one bad field restores all of them from the last good
        // color.
        if (!TryParseByte(rField, out int r) || !TryParseByte(gField, out int g) || !TryParseByte(bField, out int b))
        {
            SetColor(current);
            return;
        }
        current = new Color(r / 255f, g / 255f, b / 255f);
        SetColor(current);
        if (onColorEntered != null) onColorEntered(current);
    }

    private static bool TryParseByte(TextField f, out int value)
    {
        value = 0;
        if (f == null) return false;
        // The invariant culture means the same digits read the same on every system locale.
        if (!int.TryParse(f.value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int p))
            return false;
        // Out-of-range numbers are clamped, not rejected, so 300 becomes 255 and -5 becomes 0.
        value = Mathf.Clamp(p, 0, 255);
        return true;
    }

    // Writes the hex and components without raising change events.
    public void SetColor(Color c)
    {
        current = new Color(c.r, c.g, c.b, 1f);
        // Channels are clamped to 0..1 before rounding; for example 0.5 becomes 128, since 127.5
        // rounds up.
        int ri = Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f);
        int gi = Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f);
        int bi = Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f);

        // The writes do not notify, so the change callbacks above do not fire again on their own
        // output.
        if (hexField != null) hexField.SetValueWithoutNotify("#" + ColorUtility.ToHtmlStringRGB(current));
        if (rField != null)   rField.SetValueWithoutNotify(ri.ToString(CultureInfo.InvariantCulture));
        if (gField != null)   gField.SetValueWithoutNotify(gi.ToString(CultureInfo.InvariantCulture));
        if (bField != null)   bField.SetValueWithoutNotify(bi.ToString(CultureInfo.InvariantCulture));

        // the float label is optional and only updated when one was bound
        if (floatLabel != null)
            floatLabel.text = (ri / 255f).ToString("0.000", CultureInfo.InvariantCulture) + ",  " + (gi / 255f).ToString("0.000", CultureInfo.InvariantCulture) + ",  " + (bi / 255f).ToString("0.000", CultureInfo.InvariantCulture);
    }
}
