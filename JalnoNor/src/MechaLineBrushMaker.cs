using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Turns a mecha line track's recipe into its brush: the pattern (MechaLinePattern) at the
/// track's own length-to-width aspect, filled into a hidden library brush as height, mask and
/// a normal made from the height. The recipe is read into the scratch settings so the live
/// settings are never disturbed.
/// </summary>
public class MechaLineBrushMaker : MonoBehaviour
{
    public const string GeneratedPrefix = "mecha:";

    public string namePrefix = "Mecha Line";
    public float normalStrength = 0.07f;
    public float heightAmount = 0.25f;

    public RibbonBrushLibrary library;
    public MechaLineSettings scratch;

    public int builds;
    public float lastMs;
    public MechaLinePattern.Result lastResult;
    public string lastProblem = "";

    /// <summary>Track length over its width on the model: how much longer than wide the
    /// strip has to be.</summary>
    public static float AspectFor(RibbonPathData d, RibbonPathCurve curve)
    {
        if (d == null || curve == null || !curve.Usable) return 1f;
        return Mathf.Max(0.25f, curve.length / RibbonPathBaker.WidthWorld(d, curve));
    }

    /// <summary>Whether the brush's strip still fits the track's aspect within the relative
    /// tolerance (it need not be rebuilt).</summary>
    public static bool AspectOk(RibbonBrush brush, RibbonPathData d, RibbonPathCurve curve, float tolerance)
    {
        if (brush == null || brush.heightTex == null || brush.heightTex.height <= 0) return false;
        float have = (float)brush.heightTex.width / brush.heightTex.height;
        float want = Mathf.Min(AspectFor(d, curve), (float)MechaLinePattern.MaxAlong / MechaLinePattern.MinAcross);
        return Mathf.Abs(have - want) <= want * Mathf.Max(0f, tolerance);
    }

    /// <summary>The track's generated brush, or null when its brush is not a hidden mecha brush.</summary>
    public RibbonBrush BrushOf(RibbonPathData d)
    {
        if (d == null || library == null) return null;
        RibbonBrush b = library.Find(d.brushName);
        return b != null && b.hiddenFromMenu && b.generatedFrom != null && b.generatedFrom.StartsWith(GeneratedPrefix) ? b : null;
    }

    public static string Key(RibbonPathData d)
    {
        return GeneratedPrefix + MechaLineSettings.PatternKey(d != null ? d.mechaLine : "");
    }

    /// <summary>Builds (or refills) the track's brush from its recipe; null with lastProblem
    /// when it cannot.</summary>
    public RibbonBrush Build(RibbonPathData d, RibbonPathCurve curve)
    {
        lastProblem = "";
        if (d == null || library == null) { lastProblem = "not wired"; return null; }
        if (string.IsNullOrEmpty(d.mechaLine)) { lastProblem = "the track has no mecha line recipe"; return null; }
        if (curve == null || !curve.Usable) { lastProblem = "the track has no curve yet"; return null; }
        if (scratch == null) scratch = gameObject.AddComponent<MechaLineSettings>();
        var sw = Stopwatch.StartNew();
        int seed, prevFit, prevTiling;
        string prevBrush;
        float prevWidth;
        scratch.FromText(d.mechaLine, out seed, out prevBrush, out prevFit, out prevTiling, out prevWidth);
        MechaLinePattern.Result r = MechaLinePattern.Build(scratch, seed, AspectFor(d, curve), curve.IsClosedLoop());
        lastResult = r;
        if (r.height == null) { lastProblem = r.problem; return null; }

        RibbonBrush brush = BrushOf(d);
        if (brush == null)
        {
            library.EnsureLoaded();
            var host = new GameObject("RibbonBrush " + namePrefix);
            host.transform.SetParent(library.transform, false);
            brush = host.AddComponent<RibbonBrush>();
            brush.brushName = library.UniqueName(namePrefix);
            brush.builtIn = false;
            brush.hiddenFromMenu = true;
            library.Register(brush);
        }
        Fill(brush, r, scratch);
        brush.generatedFrom = Key(d);
        d.brushName = brush.brushName;
        d.fitMode = 0;
        d.tiling = 0;
        d.colorFill = scratch.color;
        sw.Stop();
        builds++;
        lastMs = (float)sw.Elapsed.TotalMilliseconds;
        lastProblem = r.problem;
        return brush;
    }

    void Fill(RibbonBrush b, MechaLinePattern.Result r, MechaLineSettings s)
    {
        if (b.heightTex != null) Destroy(b.heightTex);
        if (b.maskTex != null) Destroy(b.maskTex);
        if (b.normalTex != null) Destroy(b.normalTex);
        b.normalTex = null;
        b.normalGenerated = false;
        b.heightTex = RibbonBrush.MakeStrip(r.w, r.h, r.height, true, b.brushName + "_height");
        b.maskTex = RibbonBrush.MakeStrip(r.w, r.h, r.mask, true, b.brushName + "_mask");
        b.normalFromHeightStrength = normalStrength * Mathf.Max(0f, s.normal);
        b.BuildNormalFromHeight();
        b.heightAmount = heightAmount * Mathf.Max(0f, s.depth);
        b.normalAmount = 1f;
        b.startOffset = 0f;
        b.endOffset = 1f;
        b.tileable = false;
        b.defaultFit = 0;
        b.defaultTiling = 0;
        b.edgeSoftness = 0f;
    }
}
