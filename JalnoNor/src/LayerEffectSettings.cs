using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// Per-layer effect settings (Shadow, Inner Shadow, Glow, Stroke, Overlay, Iridescence).
/// Kept out of the layer texture on purpose: the effects are drawn at display time from a
/// copy of the layer, so the layer's own pixels are identical whether or not effects exist.
///
/// Sizes are authored and stored in 1024-reference pixels (the renderer scales by layer-width/1024).
/// </summary>
public class LayerEffectSettings
{
    /// <summary>
    /// Master switch for the layer: IsActive needs it together with at least one effect, but
    /// Serialize also writes disabled effects.
    /// </summary>
    public bool enabled = true;

    // Drop Shadow
    public bool shadowOn;
    public Color shadowColor = Color.black;
    public float shadowOpacity = 0.75f;
    public float shadowAngle = 120f; // degrees
    public float shadowDistance = 5f; // px @1024
    public float shadowSize = 5f; // blur, px @1024
    public float shadowSpread = 0f; // 0..1 - fraction of the blur that is a hard core

    // Inner Shadow
    public bool innerOn;
    public Color innerColor = Color.black;
    public float innerOpacity = 0.75f;
    public float innerAngle = 120f;
    public float innerDistance = 5f;
    public float innerSize = 5f;

    // Outer Glow
    public bool glowOn;
    public Color glowColor = new Color(1f, 1f, 0.6f);
    public float glowOpacity = 0.75f;
    public float glowSize = 8f;
    public float glowSpread = 0f;

    // Stroke
    public bool strokeOn;
    public Color strokeColor = Color.white;
    public float strokeOpacity = 1f;
    public float strokeSize = 3f; // px @1024

    // Overlay: uniform color laid over the paint.
    public bool overlayOn;
    public Color overlayColor = new Color(1f, 0.3f, 0.2f, 1f);
    public float overlayOpacity = 1f;

    // Iridescence: a thin-film rainbow pass.
    public bool filmOn;
    public int filmMode;
    public float filmAngle = 45f;       // direction, degrees
    public float filmWidth = 200f;      // repeat distance, px @1024
    public float filmOffset = 0f;       // field offset (animate to sweep the rainbow)
    public float filmThickness = 250f;  // thin-film optical thickness, nm
    public float filmRange = 450f;      // nm mapped per full rainbow
    public float filmOpacity = 0.8f;
    public float filmSaturation = 1f;

    // Mode 1 edges-only: a soft band from the layer's alpha edge rather than the whole layer. Same
    // convention as the glow/inner-glow sizes (px @1024, resolution-scaled).
    public float filmEdgeSize = 20f;

    /// <summary>
    /// Limits for the UI; nothing here clamps stored values to them.
    /// </summary>
    public const float MaxSize = 100f;
    public const float MaxDistance = 100f;

    public bool HasAnyEffect()
    {
        return shadowOn || innerOn || glowOn || strokeOn || overlayOn || filmOn;
    }

    public bool IsActive()
    {
        return enabled && HasAnyEffect();
    }

    public LayerEffectSettings Clone()
    {
        // A deep copy made by a text round trip, so it carries the saved precision: three
        // decimals, and colours with alpha reset to 1.
        return FromText(ToText());
    }

    /// <summary>UV-space offset for a distance authored in 1024-px units.</summary>
    public static Vector2 OffsetUv(float angleDeg, float distancePx1K, int width, int height)
    {
        // Layers narrower than 1024 use the same pixel distance as 1024, so effects never shrink
        // below their authored size.
        float scale = Mathf.Max(1f, width / 1024f);
        // The shadow sits behind the layer: sample the mask upstream of the light direction.
        float a = angleDeg * Mathf.Deg2Rad;
        float dxPx = -Mathf.Cos(a) * distancePx1K * scale;
        float dyPx = -Mathf.Sin(a) * distancePx1K * scale;
        // With angle 0 and distance 5 on a 2048-wide layer, dx is -10 px, so -10/2048 in UV.
        return new Vector2(dxPx / Mathf.Max(1, width), dyPx / Mathf.Max(1, height));
    }

    public static float TexelsFor(float px1K, int width)
    {
        // 5 px at 1024 gives 10 texels at 2048 wide, and still 5 at 512 wide.
        return px1K * Mathf.Max(1f, width / 1024f);
    }

    /// <summary>
    /// Thin-film interference color from a three-wavelength pseudo-spectrum. Large thicknesses fade
    /// toward a neutral gray.
    /// </summary>
    public static Color ThinFilmColor(float thicknessNm)
    {
        const float n = 1.33f;
        // Light crosses the film twice, so the path difference is 2·n·d with n = 1.33 (water); 250
        // nm gives 665 nm.
        float opd = 2f * n * thicknessNm; // optical path difference, nm
        // R, G, B nominal wavelengths
        float[] lambdas = new float[] { 650f, 540f, 450f };
        float[] c = new float[3];
        for (int i = 0; i < 3; i++)
        {
            // The added half turn gives the reflection phase flip, so a zero-thickness film is
            // dark.
            float phase = 6.2831855f * opd / lambdas[i] + 3.1415927f;
            // Pseudo spectrum: fundamental plus a light second harmonic.
            float a = 0.5f - 0.5f * Mathf.Cos(phase);
            float b = 0.5f - 0.5f * Mathf.Cos(2f * phase);
            // Dividing by 1.35 keeps the weighted sum within 0..1.
            c[i] = (a + 0.35f * b) / 1.35f;
        }
        // High thicknesses wrap around the color wheel multiple times and wash back out; fade them.
        float fade = Mathf.Clamp01(1f - thicknessNm / 2500f);
        return new Color(Mathf.Lerp(0.6f, c[0], fade), Mathf.Lerp(0.6f, c[1], fade),
            Mathf.Lerp(0.6f, c[2], fade), 1f);
    }

    // --- persistence: one deterministic string per layer (see ToText/FromText) ---

    public string ToText()
    {
        StringBuilder sb = new StringBuilder();
        Put(sb, "on", enabled);
        Put(sb, "sh", shadowOn); Put(sb, "shc", shadowColor); Put(sb, "sho", shadowOpacity);
        Put(sb, "sha", shadowAngle); Put(sb, "shd", shadowDistance); Put(sb, "shs", shadowSize);
        Put(sb, "shp", shadowSpread);
        Put(sb, "in", innerOn); Put(sb, "inc", innerColor); Put(sb, "ino", innerOpacity);
        Put(sb, "ina", innerAngle); Put(sb, "ind", innerDistance); Put(sb, "ins", innerSize);
        Put(sb, "gl", glowOn); Put(sb, "glc", glowColor); Put(sb, "glo", glowOpacity);
        Put(sb, "gls", glowSize); Put(sb, "glp", glowSpread);
        Put(sb, "st", strokeOn); Put(sb, "stc", strokeColor); Put(sb, "sto", strokeOpacity);
        Put(sb, "sts", strokeSize);
        Put(sb, "ov", overlayOn); Put(sb, "ovc", overlayColor); Put(sb, "ovo", overlayOpacity);
        // Written as a float and rounded back on load.
        Put(sb, "fi", filmOn); Put(sb, "fim", (float)filmMode); Put(sb, "fia", filmAngle);
        Put(sb, "fiw", filmWidth); Put(sb, "fio", filmOffset); Put(sb, "fit", filmThickness);
        Put(sb, "fir", filmRange); Put(sb, "fip", filmOpacity); Put(sb, "fis", filmSaturation);
        Put(sb, "fie", filmEdgeSize);
        return sb.ToString();
    }

    public static LayerEffectSettings FromText(string text)
    {
        LayerEffectSettings s = new LayerEffectSettings();
        if (string.IsNullOrEmpty(text)) return s;
        Dictionary<string, string> map = new Dictionary<string, string>();
        // Malformed pairs, or ones without a key, are skipped; keys that are missing or do not
        // parse keep their default, so older strings still load.
        string[] pairs = text.Split(';');
        for (int i = 0; i < pairs.Length; i++)
        {
            int eq = pairs[i].IndexOf('=');
            if (eq > 0) map[pairs[i].Substring(0, eq)] = pairs[i].Substring(eq + 1);
        }
        s.enabled = GetB(map, "on", s.enabled);
        s.shadowOn = GetB(map, "sh", s.shadowOn); s.shadowColor = GetC(map, "shc", s.shadowColor);
        s.shadowOpacity = GetF(map, "sho", s.shadowOpacity); s.shadowAngle = GetF(map, "sha", s.shadowAngle);
        s.shadowDistance = GetF(map, "shd", s.shadowDistance); s.shadowSize = GetF(map, "shs", s.shadowSize);
        s.shadowSpread = GetF(map, "shp", s.shadowSpread);
        s.innerOn = GetB(map, "in", s.innerOn); s.innerColor = GetC(map, "inc", s.innerColor);
        s.innerOpacity = GetF(map, "ino", s.innerOpacity); s.innerAngle = GetF(map, "ina", s.innerAngle);
        s.innerDistance = GetF(map, "ind", s.innerDistance); s.innerSize = GetF(map, "ins", s.innerSize);
        s.glowOn = GetB(map, "gl", s.glowOn); s.glowColor = GetC(map, "glc", s.glowColor);
        s.glowOpacity = GetF(map, "glo", s.glowOpacity); s.glowSize = GetF(map, "gls", s.glowSize);
        s.glowSpread = GetF(map, "glp", s.glowSpread);
        s.strokeOn = GetB(map, "st", s.strokeOn); s.strokeColor = GetC(map, "stc", s.strokeColor);
        s.strokeOpacity = GetF(map, "sto", s.strokeOpacity); s.strokeSize = GetF(map, "sts", s.strokeSize);
        s.overlayOn = GetB(map, "ov", s.overlayOn); s.overlayColor = GetC(map, "ovc", s.overlayColor);
        s.overlayOpacity = GetF(map, "ovo", s.overlayOpacity);
        s.filmOn = GetB(map, "fi", s.filmOn); s.filmMode = Mathf.RoundToInt(GetF(map, "fim", s.filmMode));
        s.filmAngle = GetF(map, "fia", s.filmAngle);
        s.filmWidth = GetF(map, "fiw", s.filmWidth); s.filmOffset = GetF(map, "fio", s.filmOffset);
        s.filmThickness = GetF(map, "fit", s.filmThickness); s.filmRange = GetF(map, "fir", s.filmRange);
        s.filmOpacity = GetF(map, "fip", s.filmOpacity); s.filmSaturation = GetF(map, "fis", s.filmSaturation);
        s.filmEdgeSize = GetF(map, "fie", s.filmEdgeSize);
        return s;
    }

    private static void Put(StringBuilder sb, string key, bool v) { sb.Append(key).Append('=').Append(v ? "1" : "0").Append(';'); }
    private static void Put(StringBuilder sb, string key, float v) { sb.Append(key).Append('=').Append(v.ToString("0.###", CultureInfo.InvariantCulture)).Append(';'); }
    /// <summary>
    /// Stores RGB only; alpha is lost and GetC sets it back to 1.
    /// </summary>
    private static void Put(StringBuilder sb, string key, Color c) { sb.Append(key).Append('=').Append(ColorUtility.ToHtmlStringRGB(c)).Append(';'); }

    private static bool GetB(Dictionary<string, string> map, string key, bool def)
    {
        string v;
        if (!map.TryGetValue(key, out v)) return def;
        // Any other value, including a malformed one, reads as false rather than falling back to
        // the default.
        return v == "1" || v == "true" || v == "True";
    }
    private static float GetF(Dictionary<string, string> map, string key, float def)
    {
        string v;
        if (!map.TryGetValue(key, out v)) return def;
        float r;
        return float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : def;
    }
    private static Color GetC(Dictionary<string, string> map, string key, Color def)
    {
        string v;
        if (!map.TryGetValue(key, out v)) return def;
        Color parsed;
        if (ColorUtility.TryParseHtmlString("#" + v, out parsed))
        {
            parsed.a = 1f;
            return parsed;
        }
        return def;
    }
}
