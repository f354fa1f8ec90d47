/*
 * Each frame, picks a meters-per-world-unit scale and pushes a matching minor grid spacing and
 * major-line interval to the grid renderer through a MaterialPropertyBlock. ComputeMetersPerUnit
 * tries three sources in turn: terrain export scale, then a taken measurement, then the ratio of
 * the import baseline scale to the current model scale. It records which one won in source. Apply
 * stores the inputs it used, so Update only reapplies when the scale or a setting changes.
 * MarkDirty clears that memory to force the next frame to apply.
 */
using UnityEngine;

public class GridRealScale : MonoBehaviour
{
    public Renderer gridRenderer;
    public AppManager appManager;
    public MeasureState measureState;
    public bool realScale = true;
    /// <summary>
    /// Outputs written by Apply for display: the scale used, the minor and major spacing in meters,
    /// and the minor spacing in world units.
    /// </summary>
    public float metersPerUnit;
    public float minorMeters;
    public float majorMeters;
    public float minorUnits;
    /// <summary>
    /// Lower bound on the minor spacing in world units; Apply rounds the spacing up from here to a
    /// power of ten in meters.
    /// </summary>
    public float minMinorUnits = 0.1f;
    public int majorEvery = 10;
    public string source = "";

    const string MinorSpacingProp = "_MinorSpacing";
    const string MajorEveryProp = "_MajorEvery";

    MaterialPropertyBlock block;
    bool haveApplied;
    bool lastRealScale;
    float lastMpu = -1f;
    float lastMinMinorUnits = -1f;
    int lastMajorEvery = -1;

    void Update()
    {
        if (gridRenderer == null) return;
        // Runs every frame even when nothing is applied, so source is refreshed each frame.
        float mpu = ComputeMetersPerUnit();
        if (haveApplied && realScale == lastRealScale
            && minMinorUnits == lastMinMinorUnits
            && majorEvery == lastMajorEvery
            && SameScale(mpu, lastMpu)) return;
        Apply(mpu);
    }

    public void MarkDirty()
    {
        haveApplied = false;
    }

    public float ComputeMetersPerUnit()
    {
        TerrainBuilderExportScale tbScale = TerrainBuilderExportScale.Instance;
        if (tbScale != null && tbScale.Applies(null))
        {
            // A non-positive terrain scale is ignored and falls through to the measured and
            // imported sources.
            float tbMpu = tbScale.MetersPerWorldUnit();
            if (tbMpu > 0f) { source = "terrain"; return tbMpu; }
        }
        if (measureState == null) measureState = FindFirstObjectByType<MeasureState>();
        if (JalnoNor.Export.ExportMeasuredScale.HasMeasure(measureState))
        {
            source = "measured";
            return JalnoNor.Export.ExportMeasuredScale.MetersPerUnit(measureState);
        }
        source = "imported";
        return ImportRatio();
    }

    public float ImportRatio()
    {
        if (appManager == null) appManager = FindFirstObjectByType<AppManager>();
        if (appManager == null || appManager.modelImporter == null) return 1f;
        GameObject model = appManager.modelImporter.currentModel;
        if (model == null) return 1f;
        float sx = model.transform.localScale.x;
        float bx = appManager.importBaselineScale.x;
        if (Mathf.Abs(sx) < 1e-12f || Mathf.Abs(bx) < 1e-12f) return 1f;
        // Only the x scale is used, e.g. baseline 1 and current 0.5 give 2. A near-zero scale on
        // either side returns 1 instead of dividing.
        return Mathf.Abs(bx / sx);
    }

    void Apply(float mpu)
    {
        if (block == null) block = new MaterialPropertyBlock();
        // Reads the renderer's current block first so other properties already set on it are kept.
        gridRenderer.GetPropertyBlock(block);
        int every = Mathf.Max(1, majorEvery);
        if (realScale && mpu > 1e-9f)
        {
            float floor = Mathf.Max(minMinorUnits, 1e-6f);
            // Smallest power of ten in meters not below floor*mpu. Example: minMinorUnits 0.1 and
            // mpu 0.3048 give log10(0.03048) = -1.516, ceil -1, 0.1 m, so minorUnits = 0.328. The
            // -1e-4 stops float error just above an exact power from rounding up a whole decade.
            float meters = Mathf.Pow(10f, Mathf.Ceil(Mathf.Log10(floor * mpu) - 1e-4f));
            minorMeters = meters;
            minorUnits = meters / mpu;
            block.SetFloat(MinorSpacingProp, minorUnits);
            block.SetFloat(MajorEveryProp, every);
        }
        else
        {
            Material mat = gridRenderer.sharedMaterial;
            // With real scale off, the material's own values (or defaults 1 and 5) are written
            // into the block, overriding any earlier real-scale spacing.
            float spacing = mat != null && mat.HasProperty(MinorSpacingProp) ? mat.GetFloat(MinorSpacingProp) : 1f;
            float mEvery = mat != null && mat.HasProperty(MajorEveryProp) ? mat.GetFloat(MajorEveryProp) : 5f;
            block.SetFloat(MinorSpacingProp, spacing);
            block.SetFloat(MajorEveryProp, mEvery);
            minorUnits = spacing;
            minorMeters = spacing * mpu;
            every = Mathf.Max(1, Mathf.RoundToInt(mEvery));
            source = "off";
        }
        gridRenderer.SetPropertyBlock(block);
        majorMeters = minorMeters * every;
        metersPerUnit = mpu;
        lastMpu = mpu;
        lastRealScale = realScale;
        lastMinMinorUnits = minMinorUnits;
        lastMajorEvery = majorEvery;
        haveApplied = true;
    }

    static bool SameScale(float a, float b)
    {
        // Non-positive values compare exactly; positive ones match within a relative 1e-5 to
        // absorb float jitter.
        if (a <= 0f || b <= 0f) return a == b;
        return Mathf.Abs(a - b) <= Mathf.Max(a, b) * 1e-5f;
    }
}
