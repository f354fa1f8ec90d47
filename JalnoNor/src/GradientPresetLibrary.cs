using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// One library shared by every gradient tool: the 9 built-ins below, plus any
/// the artist builds in the Gradient Builder and keeps as "My Gradients".
/// Combo order is built-ins first, then user gradients.
/// </summary>
public class GradientPresetLibrary : MonoBehaviour
{
    // 9 built-in gradients.
    public string[] presetNames = {
        "Steel Heat Tint", "Titanium Heat Tint",
        "Glowing Hot Metal", "Burnt Exhaust", "Rust", "Copper Patina", "Scorched Paint",
        "Synthwave Chrome", "Synthwave Sunset",
    };

    // Stop strings are "#RRGGBB@pos".
    static readonly string[][] Stops = new string[][]
    {
        new string[] { "#7E8A96@0","#5C88B5@0.12","#23397A@0.24","#5B2F66@0.36","#7A4A2C@0.48","#B98A3E@0.60","#D9BB6A@0.72","#E6DDB8@0.84","#A6A6A6@1" },
        new string[] { "#8A8C8E@0","#9EC7D9@0.14","#2C62C0@0.28","#5B3CA8@0.42","#9A3C9A@0.54","#A86A3A@0.66","#D8B048@0.80","#B8B8B4@1" },
        new string[] { "#FFF6E0@0","#FFD34A@0.15","#FF8A1E@0.32","#D0280E@0.50","#6E0E06@0.70","#2A0806@0.86","#0A0A0A@1" },
        new string[] { "#3E4452@0","#2E4C8A@0.20","#5E3A6E@0.40","#8A5A32@0.60","#C09A55@0.80","#9C9C9C@1" },
        new string[] { "#4A2210@0","#8B3A12@0.30","#C0641E@0.55","#B8875A@0.80","#8C8C8C@1" },
        new string[] { "#5FB39A@0","#3E8C74@0.35","#5A3A28@0.60","#9A5A34@0.80","#D08A5A@1" },
        new string[] { "#111111@0","#3A2618@0.30","#8A6A44@0.55","#C8B58A@0.80","#E8E8E0@1" },
        // Synthwave Chrome: a hard break between 0.495 and 0.505.
        new string[] { "#3A0F6E@0","#8A2BD6@0.18","#D64CF0@0.36","#F2A6FF@0.47","#F7D2FF@0.495","#1D1050@0.505","#2C7BE0@0.58","#38D8FF@0.72","#9AF4FF@0.88","#E8FDFF@1" },
        new string[] { "#FF2E9C@0","#FF5A6E@0.25","#FFA23A@0.45","#FFE45C@0.60","#FF8A3A@0.75","#C13A8A@0.90","#5A1E8C@1" },
    };

    /// <summary>
    /// Presets are counted by the shorter of the name list and the stop table, so a name without
    /// stops, or stops without a name, is never offered.
    /// </summary>
    public int BuiltInCount => Mathf.Min(presetNames.Length, Stops.Length);

    // "My Gradients": user-built gradients, kept in <PersistentData>/Gradients/MyGradients.txt.
    // Each line is NAME<TAB>STOPS-TEXT. Loaded lazily the first time any tool asks for a gradient.
    public bool userLoaded;
    public List<string> userNames = new List<string>();
    public List<string> userStops = new List<string>();

    // Fires after the user file is written so every open tool menu can rebuild.
    public static event Action UserGradientsChanged;

    public int Count
    {
        get
        {
            EnsureUserLoaded();
            return BuiltInCount + userNames.Count;
        }
    }

    /// <summary>
    /// User gradients occupy the indices from BuiltInCount up to Count, after every built-in.
    /// </summary>
    public bool IsUser(int i) => i >= BuiltInCount && i < Count;

    public string NameOf(int i)
    {
        if (i < 0 || i >= Count) return "";
        return i < BuiltInCount ? presetNames[i] : userNames[i - BuiltInCount];
    }

    public string StopsTextOf(int i)
    {
        // Built-in stops come back in the "r,g,b,p" text format too, so a built-in can be saved as
        // a user gradient through SaveUser.
        return GetPreset(i, out Color[] c, out float[] p) ? GradientRamp.ToText(c, p) : "";
    }

    /// <summary>
    /// Every library instance subscribes to the shared static event, so a save or delete in one
    /// tool reloads the user lists in all enabled instances.
    /// </summary>
    void OnEnable() => UserGradientsChanged += ReloadUser;
    void OnDisable() => UserGradientsChanged -= ReloadUser;

    public static string UserFile()
        => Path.Combine(Path.Combine(Application.persistentDataPath, "Gradients"), "MyGradients.txt");

    /// <summary>
    /// User gradient definitions live in one small local text file (NAME<TAB>STOPS), per
    /// machine. Read once per session; re-read whenever the user gradients change.
    /// </summary>
    public string userFilePath = "";
    public void EnsureUserLoaded() { if (!userLoaded) ReloadUser(); }

    public void ReloadUser()
    {
        // The flag is set before the read, so a missing or unreadable file still counts as loaded
        // and is not retried on every Count.
        userLoaded = true;
        userNames.Clear();
        userStops.Clear();
        userFilePath = UserFile();
        try
        {
            if (!File.Exists(userFilePath)) return;
            foreach (string raw in File.ReadAllLines(userFilePath))
            {
                int tab = raw.IndexOf('\t');
                // A tab at position 0 means an empty name, so those lines are skipped along with
                // lines that have no tab.
                if (tab <= 0) continue;
                string name = raw.Substring(0, tab).Trim();
                string stops = raw.Substring(tab + 1).Trim();
                // Lines whose stops do not parse are dropped, so a hand-edited bad line disappears
                // from the list and is left out when the file is next written.
                if (name.Length == 0 || !GradientRamp.TryParse(stops, out _, out _)) continue;
                userNames.Add(name);
                userStops.Add(stops);
            }
        }
        catch (Exception e) { Debug.LogWarning("[Gradients] Could not read " + userFilePath + ": " + e.Message); }
    }

    /// <summary>
    /// The whole file is rewritten from the in-memory lists, so those lists must already hold the
    /// full set before this is called.
    /// </summary>
    bool WriteUser()
    {
        try
        {
            string path = UserFile();
            // CreateDirectory does nothing if the folder already exists; the first save creates
            // the Gradients folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            for (int i = 0; i < userNames.Count; i++) lines.Add(userNames[i] + "\t" + userStops[i]);
            File.WriteAllLines(path, lines.ToArray());
            return true;
        }
        catch (Exception e) { Debug.LogWarning("[Gradients] Could not write My Gradients: " + e.Message); return false; }
    }

    public static string CleanName(string name)
    {
        if (name == null) return "";
        // Tabs and line breaks would split or shift the NAME<TAB>STOPS record, so they become
        // spaces before the name is stored.
        return name.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    public bool IsBuiltInName(string name)
    {
        for (int i = 0; i < BuiltInCount; i++)
            if (string.Equals(presetNames[i], name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Add or overwrite a user gradient (matching name); returns its combo index or -1.</summary>
    public int SaveUser(string name, string stopsText)
    {
        EnsureUserLoaded();
        name = CleanName(name);
        // A name matching a built-in, in any case, is refused, because IndexOf would find the
        // built-in first and the user entry could not be reached by name.
        if (name.Length == 0 || IsBuiltInName(name) ||
            !GradientRamp.TryParse(stopsText, out _, out _)) return -1;

        int existing = -1;
        for (int i = 0; i < userNames.Count; i++)
            if (string.Equals(userNames[i], name, StringComparison.OrdinalIgnoreCase)) { existing = i; break; }
        // A name that differs only by case replaces the existing entry and takes on the new
        // spelling.
        if (existing < 0) { userNames.Add(name); userStops.Add(stopsText); existing = userNames.Count - 1; }
        else { userNames[existing] = name; userStops[existing] = stopsText; }

        // If the write fails, the in-memory change stays but no event fires, so other tools keep
        // their older lists until the next reload.
        if (!WriteUser()) return -1;
        UserGradientsChanged?.Invoke();
        // The index is looked up again after the event, because the reload the event triggers
        // rebuilds the lists from the file just written.
        return IndexOf(name);
    }

    public bool DeleteUser(int i)
    {
        // Built-ins cannot be deleted; only indices in the user range are accepted.
        if (!IsUser(i)) return false;
        int u = i - BuiltInCount;
        userNames.RemoveAt(u);
        userStops.RemoveAt(u);
        if (!WriteUser()) return false;
        UserGradientsChanged?.Invoke();
        return true;
    }

    /// Parse the stops of built-in i, or of user gradient i, into colors and positions.
    public bool GetPreset(int i, out Color[] colors, out float[] positions)
    {
        colors = null; positions = null;
        if (i < 0 || i >= Count) return false;
        if (i >= BuiltInCount)
            return GradientRamp.TryParse(userStops[i - BuiltInCount], out colors, out positions);

        string[] parts = Stops[i];
        colors = new Color[parts.Length];
        positions = new float[parts.Length];
        for (int s = 0; s < parts.Length; s++)
        {
            string[] hp = parts[s].Split('@');
            if (!ColorUtility.TryParseHtmlString(hp[0], out Color c)) c = Color.magenta;
            colors[s] = c;
            // Built-in positions are parsed with the invariant culture, so "0.12" reads the same
            // on machines whose decimal separator is a comma.
            positions[s] = float.Parse(hp[1], CultureInfo.InvariantCulture);
        }
        return true;
    }

    public int IndexOf(string name)
    {
        // The match is exact and case-sensitive, and built-ins come first, so a built-in wins over
        // a user gradient with the same name.
        for (int i = 0; i < Count; i++) if (NameOf(i) == name) return i;
        return -1;
    }
}

/// <summary>
/// A stop ramp (colors at ascending positions 0..1) baked into a Width x 1 texture.
/// Either hand it stops directly (SetStops) or give it the two ends
/// (SetTwoColor) and it'll lay out a 2-stop ramp from those.
/// </summary>
public class GradientRamp : MonoBehaviour
{
    public const int  Width     = 256;
    /// <summary>
    /// TryParse also enforces this limit, so stored text never holds more stops than the ramp
    /// accepts.
    /// </summary>
    public const int  MaxStops  = 16;
    // Minimum distance of a middle stop from either end.
    public const float MinGap = 0.002f;

    public Color[] stopColors    = { Color.white, Color.black };
    public float[] stopPositions = { 0f, 1f };

    // Working texture, baked on the CPU.
    public Texture2D texture;
    // how many bakes have run -- lets the window tell whether a redraw showed a new frame.
    public int bakeCount;
    public int Count => (stopColors == null) ? 0 : stopColors.Length;

    // Live interpolated color.
    public Color EvaluateRGB(float t) => EvaluateStops(stopColors, stopPositions, t);

    /// <summary>Evaluate any stop ramp (also used by the library preview); the result is always opaque.</summary>
    public static Color EvaluateStops(Color[] colors, float[] positions, float t)
    {
        if (colors == null || colors.Length == 0) return Color.white;
        t = Mathf.Clamp01(t);
        int n = colors.Length;
        Color c;
        // Before the first stop and after the last the colour is held flat rather than
        // extrapolated.
        if (n == 1 || t <= positions[0]) c = colors[0];
        else if (t >= positions[n - 1]) c = colors[n - 1];
        else
        {
            c = colors[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                float p0 = positions[i], p1 = positions[i + 1];
                if (t <= p1)
                {
                    float span = p1 - p0;
                    // Two stops at the same position give a hard edge. For example, stops at 0.5
                    // and 0.5 give f = 0, so no division by zero occurs.
                    float f = span > 1e-6f ? (t - p0) / span : 0f;
                    c = Color.Lerp(colors[i], colors[i + 1], f);
                    break;
                }
            }
        }
        // Alpha is always forced to 1, so a ramp never carries transparency into the texture.
        c.a = 1f;
        return c;
    }

    /// <summary>Set the ramp from 2..MaxStops stops (positions ascending 0..1, colors sRGB).</summary>
    public void SetStops(Color[] colors, float[] positions)
    {
        int n = (colors != null && positions != null) ? Mathf.Min(colors.Length, positions.Length) : 0;
        n = Mathf.Min(n, MaxStops);
        // With fewer than two stops a valid two-stop ramp is built instead: one colour becomes a
        // flat ramp, and none becomes white to black.
        if (n < 2)
        {
            Color only = n == 1 ? colors[0] : Color.white;
            Color c2 = n == 1 ? colors[0] : Color.black;
            stopColors    = new[] { Opaque(only), Opaque(c2) };
            stopPositions = new[] { 0f, 1f };
            Bake();
            return;
        }
        stopColors    = new Color[n];
        stopPositions = new float[n];
        for (int i = 0; i < n; i++) { stopColors[i] = Opaque(colors[i]); stopPositions[i] = Mathf.Clamp01(positions[i]); }
        SortStops(-1);
        // After sorting, the ends are pinned to 0 and 1, so every ramp covers the whole texture
        // whatever positions it was given.
        stopPositions[0] = 0f;
        stopPositions[n - 1] = 1f;
        Bake();
    }

    /// <summary>Convenience: a plain two-color gradient.</summary>
    public void SetTwoColor(Color start, Color end)
    {
        SetStops(new[] { start, end }, new float[] { 0f, 1f });
    }

    /// <summary>Recolor stop i (keep its position) and re-bake.</summary>
    public void SetStopColor(int i, Color c)
    {
        if (i < 0 || i >= Count) return;
        stopColors[i] = Opaque(c);
        Bake();
    }

    /// <summary>Insert a stop at position t (its color sampled from the current ramp).
    /// Returns the new stop's index, or -1 if the ramp is at its max.</summary>
    public int AddStop(float t)
    {
        if (Count >= MaxStops) return -1;
        // The clamp keeps a new stop from landing on an end and taking index 0 or Count-1, where
        // it could not be moved or removed.
        t = Mathf.Clamp(t, MinGap, 1f - MinGap);
        Color c = EvaluateRGB(t);
        int n = Count;
        var nc = new Color[n + 1];
        var np = new float[n + 1];
        int at = n - 1;
        // The insert slot is before the first stop whose position is greater than t. A t equal to
        // a stop's position goes after it, and if nothing is greater it goes just before the last
        // end stop.
        for (int i = 1; i < n; i++) { if (t < stopPositions[i]) { at = i; break; } }
        int j = 0;
        for (int i = 0; i < n + 1; i++)
        {
            if (i == at) { nc[i] = c; np[i] = t; }
            else { nc[i] = stopColors[j]; np[i] = stopPositions[j]; j++; }
        }
        stopColors = nc; stopPositions = np;
        Bake();
        return at;
    }

    /// <summary>Remove a stop (the two ends are fixed). Returns true if it was removed.</summary>
    public bool RemoveStop(int i)
    {
        if (i <= 0 || i >= Count - 1) return false;
        int n = Count;
        var nc = new Color[n - 1];
        var np = new float[n - 1];
        int k = 0;
        for (int s = 0; s < n; s++)
        {
            if (s == i) continue;
            nc[k] = stopColors[s]; np[k] = stopPositions[s]; k++;
        }
        stopColors = nc; stopPositions = np;
        Bake();
        return true;
    }

    /// <summary>Drag a middle stop to position t (ends stay put). Keeps the sort order;
    /// returns the stop's (possibly new) index so the UI can re-home its handle.</summary>
    public int MoveStop(int i, float t)
    {
        // End stops are fixed, so an end index comes back unchanged without moving anything.
        if (i <= 0 || i >= Count - 1) return i;
        stopPositions[i] = Mathf.Clamp(t, MinGap, 1f - MinGap);
        // The stop may pass its neighbours, so the array is re-sorted and the stop's new index is
        // returned for the UI to follow.
        int at = SortStops(i);
        Bake();
        return at;
    }

    /// <summary>Reverse the ramp's direction.</summary>
    public void Reverse()
    {
        int n = Count;
        var nc = new Color[n];
        var np = new float[n];
        // Reversing maps each position p to 1-p and walks the stops backwards, so the positions
        // stay in ascending order.
        for (int i = 0; i < n; i++) { nc[i] = stopColors[n - 1 - i]; np[i] = 1f - stopPositions[n - 1 - i]; }
        // The ends are set again to exactly 0 and 1 so that float rounding in 1-p cannot move
        // them.
        np[0] = 0f; np[n - 1] = 1f;
        stopColors = nc; stopPositions = np;
        Bake();
    }

    // Re-draw after any edit. One texture is kept and re-uploaded with Apply.
    public void Bake()
    {
        if (texture == null)
        {
            // The texture is linear (last argument true) and has no mips, so stored sRGB values
            // are sampled unconverted, and the single row never blurs into a smaller mip.
            texture            = new Texture2D(Width, 1, TextureFormat.RGBA32, false, true);
            texture.name       = "GradientRamp";
            texture.wrapMode   = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags  = HideFlags.DontSave;
        }
        var px = new Color32[Width];
        for (int x = 0; x < Width; x++)
        {
            // Dividing by Width-1 makes the first and last pixels land exactly on t=0 and t=1. For
            // example, x = 255 gives t = 1.
            float t = x / 255f;
            Color c = EvaluateRGB(t);
            px[x] = new Color32(
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f),
                255);
        }
        texture.SetPixels32(px);
        // Apply is called without making the texture non-readable, so later bakes can write to the
        // same texture again.
        texture.Apply(false, false);
        bakeCount++;
    }

    void OnDestroy()
    {
        if (texture != null) Destroy(texture);
    }

    // ---- Text (the contract for user gradients) -----------------------------

    /// "r,g,b,p;r,g,b,p;..." -- the format user gradients are stored in.
    public string ToText() => ToText(stopColors, stopPositions);

    public static string ToText(Color[] colors, float[] positions)
    {
        if (colors == null || positions == null) return "";
        var sb = new System.Text.StringBuilder();
        int n = Mathf.Min(colors.Length, positions.Length);
        for (int i = 0; i < n; i++)
        {
            if (i > 0) sb.Append(';');
            sb.Append(F(colors[i].r)).Append(',').Append(F(colors[i].g)).Append(',')
              .Append(F(colors[i].b)).Append(',').Append(F(positions[i]));
        }
        return sb.ToString();
    }

    public static bool TryParse(string text, out Color[] colors, out float[] positions)
    {
        colors = new Color[0];
        positions = new float[0];
        if (string.IsNullOrEmpty(text)) return false;
        string[] stops = text.Split(';');
        // Stop counts outside 2..MaxStops are refused, which keeps files from asking for ramps
        // that SetStops would cut short.
        if (stops.Length < 2 || stops.Length > MaxStops) return false;
        var parsedColors = new Color[stops.Length];
        var parsedPositions = new float[stops.Length];
        for (int i = 0; i < stops.Length; i++)
        {
            string[] p = stops[i].Split(',');
            if (p.Length != 4) return false;
            // Numbers use the invariant culture, matching F in ToText, so a file written on one
            // locale reads back on another.
            if (!P(p[0], out float r) || !P(p[1], out float g) || !P(p[2], out float b) || !P(p[3], out float pos)) return false;
            // Out-of-range values are clamped rather than refused, and any alpha in the text is
            // ignored.
            parsedColors[i] = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1f);
            parsedPositions[i] = Mathf.Clamp01(pos);
        }
        colors = parsedColors;
        positions = parsedPositions;
        return true;
    }

    /// <summary>Load from the text format: parse, then SetStops.</summary>
    public bool SetFromText(string text)
    {
        if (!TryParse(text, out Color[] c, out float[] p)) return false;
        SetStops(c, p);
        return true;
    }

    // ---- Helpers -------------------------------------------------------------

    /// Insertion-sort stops by position and return where the tracked stop ended.
    int SortStops(int track)
    {
        int n = Count;
        int tracked = track;
        for (int i = 1; i < n; i++)
        {
            Color kc = stopColors[i];
            float kp = stopPositions[i];
            // The tracked stop is found by its starting index, so its new position can be reported
            // after the shifts.
            bool kt = (i == tracked);
            int j = i - 1;
            while (j >= 0 && stopPositions[j] > kp)
            {
                stopColors[j + 1] = stopColors[j];
                stopPositions[j + 1] = stopPositions[j];
                // When a shift moves the tracked stop up by one, its index follows it.
                if (j == tracked) tracked = j + 1;
                j--;
            }
            stopColors[j + 1] = kc;
            stopPositions[j + 1] = kp;
            if (kt) tracked = j + 1;
        }
        return tracked;
    }

    static Color Opaque(Color c) { c.a = 1f; return c; }
    /// <summary>
    /// At most four decimals are written. For example, 0.123456 is saved as "0.1235", so a text
    /// round trip can move a stop slightly.
    /// </summary>
    static string F(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    static bool P(string s, out float v) => float.TryParse(s,
        NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}
