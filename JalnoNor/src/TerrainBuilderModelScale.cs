using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// The scale the model is built at - what the terrain becomes on the way out.
//
// The terrain is always worked out in real metres. Only the export changes:
//
//       model = real / Ratio
//
// So "1:87" is a terrain of the same proportions 87 times smaller.
//
// The units written to the file are a choice of their own (m, cm, mm, in);
// formats that state their own unit are always written in metres.
public class TerrainBuilderModelScale : MonoBehaviour
{
    public const int UnitAuto = 0;
    public const int UnitM = 1;
    public const int UnitCm = 2;
    public const int UnitMm = 3;
    public const int UnitIn = 4;

    public const int FormatFbx = 1;
    public const int FormatGlb = 2;

    public const float StandardGaugeMeters = 1.435f;

    public TerrainBuilderSize size;
    public TerrainBuilderTool tool;

    public int scaleIndex;                 // an index into Entries()
    public float customRatio = 87.1f;      // the ratio used by the custom entry
    public int fileUnit;                   // UnitAuto, or one of the four above
    public float printBedMeters = 0.25f;   // model metres on the bed, for the warning

    public float minRatio = 0.001f;        // a 1000:1 enlargement
    public float maxRatio = 100000f;

    private List<TerrainBuilderModelScaleEntry> entries;

    private const string KeyName = "smp.terrain.model.scale";
    private const string KeyCustom = "smp.terrain.model.custom";
    private const string KeyUnit = "smp.terrain.model.unit";

    public event Action OnChanged;

    private void Awake()
    {
        LoadOptions();
    }

    // ---------------------------------------------------------------------
    // THE SCALES
    // ---------------------------------------------------------------------

    public List<TerrainBuilderModelScaleEntry> Entries()
    {
        if (entries == null) entries = TerrainBuilderModelScales.All();
        return entries;
    }

    public void LoadOptions()
    {
        List<TerrainBuilderModelScaleEntry> all = Entries();
        // Saved by name rather than index, so a reordered list still restores the scale. An
        // unknown name falls back to entry 0.
        string name = PlayerPrefs.GetString(KeyName, "Real size");
        scaleIndex = 0;
        for (int i = 0; i < all.Count; i++) if (all[i].name == name) scaleIndex = i;

        customRatio = Mathf.Clamp(PlayerPrefs.GetFloat(KeyCustom, customRatio), minRatio, maxRatio);
        fileUnit = Mathf.Clamp(PlayerPrefs.GetInt(KeyUnit, fileUnit), UnitAuto, UnitIn);
    }

    public void SaveOptions()
    {
        PlayerPrefs.SetString(KeyName, Current().name);
        PlayerPrefs.SetFloat(KeyCustom, customRatio);
        PlayerPrefs.SetInt(KeyUnit, fileUnit);
    }

    public void Changed()
    {
        SaveOptions();
        if (OnChanged != null) OnChanged();
        if (size != null) size.Changed();
    }

    public TerrainBuilderModelScaleEntry Current()
    {
        List<TerrainBuilderModelScaleEntry> all = Entries();
        return all[Mathf.Clamp(scaleIndex, 0, all.Count - 1)];
    }

    public bool IsCustom()
    {
        return Current().IsCustom();
    }

    // how many real metres one model metre is
    public float Ratio()
    {
        TerrainBuilderModelScaleEntry c = Current();
        // The custom ratio is clamped here as well as when it is set, so a value written to the
        // field directly is still bounded.
        return Mathf.Clamp(c.IsCustom() ? customRatio : c.ratio, minRatio, maxRatio);
    }

    public bool IsRealSize()
    {
        return Mathf.Abs(Ratio() - 1f) < 1e-6f;
    }

    // ---------------------------------------------------------------------
    // THE RATIO
    // ---------------------------------------------------------------------

    public static string RatioText(float r)
    {
        // Ratios of 1 or more read as reductions, e.g. 87 gives "1:87". Smaller ratios read as
        // enlargements, e.g. 0.1 gives "10:1".
        if (r >= 1f) return "1:" + Trim(r);
        return Trim(1f / r) + ":1";
    }

    public string RatioText()
    {
        return RatioText(Ratio());
    }

    public string ScaleName()
    {
        return IsRealSize() && !IsCustom() ? "Real size" : Current().name + " " + RatioText();
    }

    // real metres -> model metres
    public float ModelMeters(float realMeters)
    {
        return realMeters / Ratio();
    }

    // model metres -> real metres
    public float RealMeters(float modelMeters)
    {
        return modelMeters * Ratio();
    }

    // ---------------------------------------------------------------------
    // THE FILE UNIT
    // ---------------------------------------------------------------------

    // Auto is metres for a real-size model and millimetres for any other scale.
    public int EffectiveUnit()
    {
        if (fileUnit != UnitAuto) return fileUnit;
        // With Auto, 1:87 exports in mm. A custom ratio of exactly 1 counts as real size and gets
        // metres.
        return IsRealSize() ? UnitM : UnitMm;
    }

    public static float UnitsPerMeter(int unit)
    {
        if (unit == UnitCm) return 100f;
        if (unit == UnitMm) return 1000f;
        if (unit == UnitIn) return 39.37008f;
        return 1f;
    }

    public static string UnitWord(int unit)
    {
        if (unit == UnitCm) return "cm";
        if (unit == UnitMm) return "mm";
        if (unit == UnitIn) return "in";
        return "m";
    }

    // a file that says how big it is - there is nothing to choose
    public static bool FormatStatesUnit(int meshFormat)
    {
        return meshFormat == FormatFbx || meshFormat == FormatGlb;
    }

    public int UnitFor(int meshFormat)
    {
        if (!FormatStatesUnit(meshFormat)) return EffectiveUnit();
        return UnitM;
    }

    // how many file units go into one real metre
    public float FileFactor(int meshFormat)
    {
        int u = UnitFor(meshFormat);
        // Example: 1:87 with mm gives 1000/87 ≈ 11.49 file units per real metre.
        return UnitsPerMeter(u) / Ratio();
    }

    // the plate, in real metres, quoted in file units for the export dialog
    public string FileSizeText(float realW, float realL, int meshFormat)
    {
        float f = FileFactor(meshFormat);
        return UnitDisplay.Sig3(realW * f) + " x " + UnitDisplay.Sig3(realL * f) + " " + UnitWord(UnitFor(meshFormat));
    }

    public string Describe(int meshFormat)
    {
        string word = UnitWord(UnitFor(meshFormat));
        return (IsRealSize() ? "real size" : ScaleName() + " model") + ", 1 unit = 1 " + word;
    }

    // standard gauge at this scale
    public float GaugeModelMeters()
    {
        return ModelMeters(StandardGaugeMeters);
    }

    // ---------------------------------------------------------------------
    // THE BOUNDARIES
    // ---------------------------------------------------------------------

    public bool BiggerThanPrintBed()
    {
        if (size == null || IsRealSize()) return false;
        // Real-size models never warn. Example: a 20 m board at 1:87 is 0.23 m, which is under the
        // 0.25 m bed.
        return ModelMeters(size.LongMeters()) > printBedMeters;
    }

    // ---------------------------------------------------------------------
    // COMMANDS
    // ---------------------------------------------------------------------

    public void SetScaleIndex(int i)
    {
        List<TerrainBuilderModelScaleEntry> all = Entries();
        if (i < 0 || i >= all.Count) return;
        scaleIndex = i;
        Changed();
        Say("Terrain: exports at " + ScaleName() + "." + (IsRealSize() ? "" : " The terrain is still designed in real meters."));
    }

    // "87", "87.1", "1:87", "87:1", "1/87"
    // Two numbers with a colon or slash are a ratio, one number is the
    // ratio itself.
    public static bool TryParseRatio(string text, out float ratio)
    {
        ratio = 0f;
        if (string.IsNullOrEmpty(text)) return false;

        string s = text.Trim().Replace(" ", "");
        int colon = s.IndexOf(':');
        // A colon takes precedence; the slash is only looked for when there is no colon.
        if (colon < 0) colon = s.IndexOf('/');

        var inv = CultureInfo.InvariantCulture;
        float a, b;
        if (colon < 0)
        {
            // The invariant culture means a comma decimal separator is rejected rather than read
            // locally.
            if (!float.TryParse(s, NumberStyles.Float, inv, out a) || a <= 0f) return false;
            ratio = a;
            return true;
        }

        if (!float.TryParse(s.Substring(0, colon), NumberStyles.Float, inv, out a) || a <= 0f) return false;
        if (!float.TryParse(s.Substring(colon + 1), NumberStyles.Float, inv, out b) || b <= 0f) return false;
        // "a:b" means a model units to b real units, so 1:87 gives 87 and 10:1 gives 0.1. A bare
        // "87" is taken as 1:87.
        ratio = b / a;
        return true;
    }

    public bool SetCustomRatio(string text)
    {
        float r;
        if (!TryParseRatio(text, out r))
        {
            Say("Terrain: \"" + text + "\" is not a scale - try 87, 1:87 or 10:1.");
            return false;
        }

        customRatio = Mathf.Clamp(r, minRatio, maxRatio);

        // show whichever fixed scale it now is, if it is one
        List<TerrainBuilderModelScaleEntry> all = Entries();
        // When no fixed entry matches, the last entry is assumed to be the custom one. This
        // depends on the order in the scale list.
        int found = all.Count - 1;
        for (int i = 0; i < all.Count; i++)
            if (!all[i].IsCustom() && Mathf.Abs(all[i].ratio / customRatio - 1f) < 1e-4f)
            {
                found = i;
                break;
            }
        scaleIndex = found;

        Changed();
        Say("Terrain: exports at " + ScaleName() + ".");
        return true;
    }

    public void SetFileUnit(int unit)
    {
        fileUnit = Mathf.Clamp(unit, UnitAuto, UnitIn);
        Changed();
    }

    // size fields, in model metres -> real metres
    public bool SetModelSize(float modelW, float modelL, bool confirmed)
    {
        if (size == null) return false;
        // Model sizes are converted back to real metres, since the size object works only in real
        // metres.
        return size.Apply(RealMeters(modelW), RealMeters(modelL), confirmed);
    }

    // ---------------------------------------------------------------------

    private static string Trim(float v)
    {
        // Large ratios keep one decimal and small ones two, e.g. 87.1 and 1.25.
        if (v >= 100f) return v.ToString("0.#", CultureInfo.InvariantCulture);
        return v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void Say(string msg)
    {
        if (tool != null) tool.Say(msg);
    }
}

public class TerrainBuilderModelScaleEntry
{
    public string name;
    public float ratio;      // real metres -> 1 model metre; <= 0 asks the user
    public string note;

    public TerrainBuilderModelScaleEntry(string n, float r, string why)
    {
        name = n;
        ratio = r;
        note = why;
    }

    public bool IsCustom()
    {
        // Zero or a negative ratio marks the custom entry. Its effective ratio comes from
        // customRatio.
        return ratio <= 0f;
    }

    public string Label()
    {
        if (IsCustom()) return name;
        return ratio == 1f ? name : name + " (" + TerrainBuilderModelScale.RatioText(ratio) + ")";
    }
}
