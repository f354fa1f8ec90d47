using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// Mecha Line's adjustable amounts: the defaults live on this component, every change is kept
/// between sessions, and a pattern can be carried as a short text recipe.
/// </summary>
public class MechaLineSettings : MonoBehaviour
{
    //The values on this component are the defaults, off a fresh install.

    //Profile names, one per cross-section the lines are swept with: a rounded bead, or the 45-degree
    //chamfer
    public const int ProfileRound = 0;
    public const int ProfileChamfer = 1;

    public static readonly string[] ProfileNames = { "Round", "Chamfer" };

    //End-cap names, one per line end the recipe's End option picks from
    public const int EndsOff = 0;
    public const int EndsPads = 1;
    public const int EndsDots = 2;
    public const int EndsSquares = 3;
    public const int EndsBars = 4;
    public const int EndsArrows = 5;
    public const int EndsMixed = 6;
    public const int EndsTaper = 7;
    public static readonly string[] EndNames = { "Off", "Pads", "Dots", "Squares", "Bars", "Arrows", "Mixed", "Taper" };

    //The shape a jog is cut as: one 45-degree run, one long run, one steep one, or a different one
    //each at random
    public const int Step45 = 0;
    public const int StepLong = 1;
    public const int StepSteep = 2;
    public const int StepMixed = 3;
    public static readonly string[] StepNames = { "45 deg", "Long", "Steep", "Mixed" };

    //Treatment preset: what the cuts/endcaps scatter defaults to
    public const int TreatUniform = 0;        //the clean look: all-45 connections, uniform caps
    public const int TreatHeavyDiagonal = 1;  //many diagonal links
    public const int TreatHeavySide = 2;      //diagonal-cut ends on one side
    public const int TreatNub = 3;            //all-nub endcaps: a part ends by splitting into a Y
    public const int TreatMixed = 4;          //every feature mixed
    public static readonly string[] TreatmentNames = { "Uniform", "Heavy diagonal", "Heavy one side", "Y nub", "Mixed" };

    public int lines = 3;
    public int lanes = 1;
    public float spacing = 0.75f;
    public float jogs = 0.35f;
    public int jogSize = 2;
    public int straights = 7;
    public float hexSplits = 0.06f;
    public int ends = 1;
    public float vias = 0.06f;
    public float weight = 1f;
    public bool vary = true;
    //how much of the line is the round bead (0) versus flat land (1)
    public float mix = 0.5f;
    //the slowly continuous thickness along a line, 0 off
    public float swells = 0.4f;
    public int profile;
    public bool raised;
    public bool color;
    public float depth = 1f;
    public float normal = 1f;
    public int detail = 128;
    //what each jog is cut as
    public int stepShape;
    //what the cuts are made of
    public int treatment = TreatHeavyDiagonal;
    //the avoid-end control
    public float focus = 0.5f;
    private const string P = "smp.mechaline.";

    /// <summary>Read the kept amounts back; the component's own values are the fallback.</summary>
    public void Load()
    {
        // Missing keys fall back to the current field values, so a first run keeps the component's
        // defaults; Clamp at the end repairs anything stored out of range.
        lines = PlayerPrefs.GetInt(P + "lines", lines);
        lanes = PlayerPrefs.GetInt(P + "lanes", lanes);
        spacing = PlayerPrefs.GetFloat(P + "spacing", spacing);
        jogs = PlayerPrefs.GetFloat(P + "jogs", jogs);
        jogSize = PlayerPrefs.GetInt(P + "jogsize", jogSize);
        straights = PlayerPrefs.GetInt(P + "straights", straights);
        hexSplits = PlayerPrefs.GetFloat(P + "hex", hexSplits);
        ends = PlayerPrefs.GetInt(P + "ends", ends);
        vias = PlayerPrefs.GetFloat(P + "vias", vias);
        weight = PlayerPrefs.GetFloat(P + "weight", weight);
        vary = PlayerPrefs.GetInt(P + "vary", vary ? 1 : 0) != 0;
        mix = PlayerPrefs.GetFloat(P + "mix", mix);
        swells = PlayerPrefs.GetFloat(P + "swells", swells);
        profile = PlayerPrefs.GetInt(P + "profile", profile);
        raised = PlayerPrefs.GetInt(P + "raised", raised ? 1 : 0) != 0;
        color = PlayerPrefs.GetInt(P + "color", color ? 1 : 0) != 0;
        depth = PlayerPrefs.GetFloat(P + "depth", depth);
        normal = PlayerPrefs.GetFloat(P + "normal", normal);
        detail = PlayerPrefs.GetInt(P + "detail", detail);
        stepShape = PlayerPrefs.GetInt(P + "step", stepShape);
        treatment = PlayerPrefs.GetInt(P + "treat", treatment);
        focus = PlayerPrefs.GetFloat(P + "focus", focus);
        // flow is declared below this method but is still loaded and saved like the rest; a
        // field's position in the class does not matter here.
        flow = PlayerPrefs.GetInt(P + "flow", flow ? 1 : 0) != 0;
        Clamp();
    }
    public bool flow = true;

    /// <summary>Keep the amounts between sessions.</summary>
    public void Save()
    {
        // Clamp runs before writing, so the stored values are always in range, whatever the fields
        // held.
        Clamp();
        PlayerPrefs.SetInt(P + "lines", lines);
        PlayerPrefs.SetInt(P + "lanes", lanes);
        PlayerPrefs.SetFloat(P + "spacing", spacing);
        PlayerPrefs.SetFloat(P + "jogs", jogs);
        PlayerPrefs.SetInt(P + "jogsize", jogSize);
        PlayerPrefs.SetInt(P + "straights", straights);
        PlayerPrefs.SetFloat(P + "hex", hexSplits);
        PlayerPrefs.SetInt(P + "ends", ends);
        PlayerPrefs.SetFloat(P + "vias", vias);
        PlayerPrefs.SetFloat(P + "weight", weight);
        PlayerPrefs.SetInt(P + "vary", vary ? 1 : 0);
        PlayerPrefs.SetFloat(P + "mix", mix);
        PlayerPrefs.SetFloat(P + "swells", swells);
        PlayerPrefs.SetInt(P + "profile", profile);
        PlayerPrefs.SetInt(P + "raised", raised ? 1 : 0);
        PlayerPrefs.SetInt(P + "color", color ? 1 : 0);
        PlayerPrefs.SetFloat(P + "depth", depth);
        PlayerPrefs.SetFloat(P + "normal", normal);
        PlayerPrefs.SetInt(P + "detail", detail);
        PlayerPrefs.SetInt(P + "step", stepShape);
        PlayerPrefs.SetInt(P + "treat", treatment);
        PlayerPrefs.SetFloat(P + "focus", focus);
        PlayerPrefs.SetInt(P + "flow", flow ? 1 : 0);
        // PlayerPrefs.Save flushes to disk now rather than waiting for a normal quit, so a crash
        // does not lose the change.
        PlayerPrefs.Save();
    }

    /// <summary>Keep every amount inside range.</summary>
    public void Clamp()
    {
        lines = Mathf.Clamp(lines, 1, 8);
        lanes = Mathf.Clamp(lanes, 1, 4);
        spacing = Mathf.Clamp(spacing, 0.4f, 3f);
        jogs = Mathf.Clamp01(jogs);
        jogSize = Mathf.Clamp(jogSize, 1, 4);
        straights = Mathf.Clamp(straights, 2, 30);
        hexSplits = Mathf.Clamp(hexSplits, 0f, 0.4f);
        // Index ranges come from the name arrays, so adding a name to an array widens the accepted
        // range with it.
        ends = Mathf.Clamp(ends, 0, EndNames.Length - 1);
        vias = Mathf.Clamp(vias, 0f, 0.4f);
        weight = Mathf.Clamp(weight, 0.3f, 3f);
        mix = Mathf.Clamp01(mix);
        swells = Mathf.Clamp01(swells);
        profile = Mathf.Clamp(profile, 0, ProfileNames.Length - 1);
        depth = Mathf.Clamp(depth, 0f, 2f);
        normal = Mathf.Clamp(normal, 0f, 3f);
        // detail only ever takes 64, 128 or 256: 100 becomes 128, 40 becomes 64 and 300 becomes
        // 256.
        detail = detail <= 64 ? 64 : detail >= 256 ? 256 : 128;
        stepShape = Mathf.Clamp(stepShape, 0, StepNames.Length - 1);
        treatment = Mathf.Clamp(treatment, 0, TreatmentNames.Length - 1);
        focus = Mathf.Clamp01(focus);
    }

    /// <summary>Fill in the guide's recipe values.</summary>
    public void ApplyGuideRecipe()
    {
        flow = true;
        focus = 0.6f;
        stepShape = 3;  //mixed jog shapes
        treatment = 1;  //heavy diagonal
        //taper ends, an even mix, and runs of at least 8
        ends = 7;
        mix = 0.5f;
        jogs = 0.30f;
        // Max keeps a longer run the user already set; 12 stays 12 while 5 becomes 8.
        straights = Mathf.Max(straights, 8);
        swells = 0.30f;
        hexSplits = 0.06f; //the hex joins' break lines
        vias = 0.04f;
        Clamp();
    }

    /// <summary>Copy another setup's amounts into this one.</summary>
    public void CopyFrom(MechaLineSettings o)
    {
        if (o == null) return;
        lines = o.lines; lanes = o.lanes; spacing = o.spacing; jogs = o.jogs; jogSize = o.jogSize;
        straights = o.straights; hexSplits = o.hexSplits; ends = o.ends; vias = o.vias; weight = o.weight;
        vary = o.vary; mix = o.mix; swells = o.swells; profile = o.profile; raised = o.raised;
        color = o.color; depth = o.depth; normal = o.normal; detail = o.detail; stepShape = o.stepShape;
        treatment = o.treatment; focus = o.focus; flow = o.flow;
    }

    /// <summary>Carry the whole pattern as a short text line (the seed and the previous brush included).</summary>
    public string ToText(int seed, string prevBrush, int prevFit, int prevTiling, float prevWidth)
    {
        Clamp();
        StringBuilder sb = new StringBuilder();
        // The version tag comes first, and every later field is written as ";key=value" by Kv.
        sb.Append("v=1");
        Kv(sb, "seed", seed.ToString(CultureInfo.InvariantCulture));
        Kv(sb, "lines", lines.ToString(CultureInfo.InvariantCulture));
        Kv(sb, "lanes", lanes.ToString(CultureInfo.InvariantCulture));
        // N writes at most four decimals with invariant culture, so 0.35 is "0.35", 1 is "1" and
        // 0.123456 is "0.1235", never "0,35".
        Kv(sb, "sp", N(spacing));
        Kv(sb, "jog", N(jogs));
        Kv(sb, "jmax", jogSize.ToString(CultureInfo.InvariantCulture));
        Kv(sb, "run", straights.ToString(CultureInfo.InvariantCulture));
        Kv(sb, "hex", N(hexSplits));
        Kv(sb, "ends", ends.ToString(CultureInfo.InvariantCulture));
        Kv(sb, "vias", N(vias));
        Kv(sb, "wt", N(weight));
        Kv(sb, "vary", vary ? "1" : "0");
        Kv(sb, "mix", N(mix));
        Kv(sb, "swell", N(swells));
        Kv(sb, "prof", profile.ToString(CultureInfo.InvariantCulture));
        Kv(sb, "raise", raised ? "1" : "0");
        Kv(sb, "color", color ? "1" : "0");
        Kv(sb, "depth", N(depth));
        Kv(sb, "nrm", N(normal));
        Kv(sb, "detail", detail.ToString(CultureInfo.InvariantCulture));
        Kv(sb, "step", stepShape.ToString(CultureInfo.InvariantCulture));
        Kv(sb, "treat", treatment.ToString(CultureInfo.InvariantCulture));
        Kv(sb, "focus", N(focus));
        Kv(sb, "flow", flow ? "1" : "0");
        // prev must stay the first placement field; PatternKey cuts the text at ";prev=" and drops
        // everything after it.
        Kv(sb, "prev", EscName(prevBrush));
        Kv(sb, "prevFit", prevFit.ToString(CultureInfo.InvariantCulture));
        Kv(sb, "prevTiling", prevTiling.ToString(CultureInfo.InvariantCulture));
        Kv(sb, "prevWidth", N(prevWidth));
        return sb.ToString();
    }

    /// <summary>Apply a text line. Unknown fields are ignored, missing ones keep their defaults.</summary>
    public bool FromText(string text, out int seed, out string prevBrush, out int prevFit, out int prevTiling, out float prevWidth)
    {
        seed = 1;
        prevBrush = "";
        prevFit = 1;
        prevTiling = 1;
        prevWidth = 0.03f;
        // On empty text the out values get their defaults, but the settings themselves are left
        // untouched.
        if (string.IsNullOrEmpty(text)) return false;
        // These fields are reset before parsing, so a recipe that lacks them reads as plain round,
        // uniform, no-flow lines instead of keeping whatever was set before.
        mix = 0f;
        swells = 0.4f;
        profile = ProfileRound;
        stepShape = Step45;
        treatment = TreatUniform;
        focus = 0f;
        flow = false;
        string[] fields = text.Split(';');
        for (int i = 0; i < fields.Length; i++)
        {
            int eq = fields[i].IndexOf('=');
            // Fields with no '=' or an empty key are skipped; the leading "v=1" is read but
            // matched by no case.
            if (eq <= 0) continue;
            string key = fields[i].Substring(0, eq);
            string val = fields[i].Substring(eq + 1);
            switch (key)
            {
                case "seed": seed = I(val, seed); break;
                case "lines": lines = I(val, lines); break;
                case "lanes": lanes = I(val, lanes); break;
                case "sp": spacing = F(val, spacing); break;
                case "jog": jogs = F(val, jogs); break;
                case "jmax": jogSize = I(val, jogSize); break;
                case "run": straights = I(val, straights); break;
                case "hex": hexSplits = F(val, hexSplits); break;
                case "ends": ends = I(val, ends); break;
                case "vias": vias = F(val, vias); break;
                case "wt": weight = F(val, weight); break;
                // Flags are true only for exactly "1"; any other value reads as false.
                case "vary": vary = val == "1"; break;
                case "mix": mix = F(val, mix); break;
                case "swell": swells = F(val, swells); break;
                case "prof": profile = I(val, profile); break;
                case "raise": raised = val == "1"; break;
                case "color": color = val == "1"; break;
                case "depth": depth = F(val, depth); break;
                case "nrm": normal = F(val, normal); break;
                case "detail": detail = I(val, detail); break;
                case "step": stepShape = I(val, stepShape); break;
                case "treat": treatment = I(val, treatment); break;
                case "focus": focus = F(val, focus); break;
                case "flow": flow = val == "1"; break;
                case "prev": prevBrush = UnescName(val); break;
                case "prevFit": prevFit = I(val, prevFit); break;
                case "prevTiling": prevTiling = I(val, prevTiling); break;
                case "prevWidth": prevWidth = F(val, prevWidth); break;
            }
        }
        Clamp();
        return true;
    }

    /// <summary>The part of a pattern text that keys the pattern - the pattern, not its placement record.</summary>
    public static string PatternKey(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Two texts that differ only in the preview brush, fit, tiling or width give the same key.
        int i = text.IndexOf(";prev=");
        return i < 0 ? text : text.Substring(0, i);
    }

    private static void Kv(StringBuilder sb, string k, string v) { sb.Append(';').Append(k).Append('=').Append(v); }
    private static string N(float f) { return f.ToString("0.####", CultureInfo.InvariantCulture); }
    private static int I(string s, int fb) { int v; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fb; }
    private static float F(string s, float fb) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fb; }
    /// <summary>
    /// '%' is escaped first so the later "%3B" and "%3D" escapes are not themselves escaped again;
    /// newlines become spaces and carriage returns are dropped.
    /// </summary>
    private static string EscName(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D").Replace("\n", " ").Replace("\r", ""); }
    /// <summary>
    /// '%25' is undone last, so a name that held a literal "%3B" comes back as it was written.
    /// </summary>
    private static string UnescName(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace("%3B", ";").Replace("%3D", "=").Replace("%25", "%"); }
}
