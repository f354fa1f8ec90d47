using UnityEngine;

// A parametric mask generator. Subclasses compute a raw 0..1 mask from the signal library
// in MaskGenSignals; this class applies the shared post chain (blur, noise, levels,
// invert, opacity) and hands it to the runner to write into a layer.
// Generate and GenerateRaw are callable from editor test harnesses.
public abstract class MaskGenerator : MonoBehaviour
{
    public MaskGeneratorRunner runner;

    // ---------------- parameters (shared by every generator) ----------------

    // Diffuse before the rest of the post chain, bounded by the UV islands.
    public int blurPasses;
    public float noiseAmount;
    public float noiseScale = 0.5f;
    public float noiseContrast = 1.5f;
    public float noiseSeed;
    public float levelsInLow;
    public float levelsInHigh = 1f;
    public float levelsGamma = 1f;
    public float levelsOutLow;
    public float levelsOutHigh = 1f;
    public bool invert;
    public float opacity = 1f;

    public float lastGenerateMs;
    public float lastMean;
    public float lastCoverage;

    public abstract string DisplayName { get; }

    // Raw mask for one mapped vertex. 0..1. Called once per mapped vertex per positional.
    // part.ao and part.thickness are valid when the matching Needs flag is true.
    protected abstract float Raw(MaskGenInputs part, int i, MaskGenInputCache cache);

    public virtual bool NeedsOcclusion { get { return false; } }
    public virtual bool NeedsThickness { get { return false; } }

    // Called once per positional part before Raw; lets a generator hoist per-part constants.
    protected virtual void BeginPart(MaskGenInputs part, MaskGenInputCache cache) { }

    // The raw mask with no post processing. Pure function of part data and parameters,
    // safe to call from an editor test scene.
    public float[] GenerateRaw(MaskGenInputs part, MaskGenInputCache cache)
    {
        // The mask has one entry per vertex and unmapped entries stay 0. BeginPart runs even for a
        // part with no mapped vertices.
        int n = part.Total();
        float[] m = new float[n];
        BeginPart(part, cache);
        for (int i = 0; i < n; i++)
        {
            // Each raw value is sanitized, so NaN from a subclass becomes 0.
            if (part.mapped[i]) m[i] = MaskGenMath.Sanitize(Raw(part, i, cache));
        }
        return m;
    }

    // Raw + shared post chain. Writes 0 outside mapped islands.
    public float[] Generate(MaskGenInputs part, MaskGenInputCache cache)
    {
        float t0 = Time.realtimeSinceStartup;
        int n = part.Total();

        float[] m = GenerateRaw(part, cache);

        // Inside the UV islands only.
        if (blurPasses > 0)
            m = MaskGenMath.SurfaceBlur(m, part.mapped, part.neighbors, blurPasses);

        bool doNoise = noiseAmount > 0f;
        // Levels runs only when a value differs from its defaults (0, 1, 1, 0, 1), which keeps the
        // default chain a no-op.
        bool doLevels = levelsInLow != 0f || levelsInHigh != 1f ||
                        levelsGamma != 1f || levelsOutLow != 0f || levelsOutHigh != 1f;
        float op = Mathf.Clamp01(opacity);
        double sum = 0f;
        int above = 0;

        for (int i = 0; i < n; i++)
        {
            // Blur already leaves unmapped entries at 0; this keeps them at 0 after the rest of
            // the chain.
            if (!part.mapped[i]) { m[i] = 0f; continue; }
            float v = m[i];
            if (doNoise)
            {
                float nz = MaskGenMath.Noise(part.localPos[i], part.localDiag,
                                             noiseScale, noiseContrast, noiseSeed);
                // Noise is applied before levels, so levels can remap the noisy result.
                v *= MaskGenMath.NoiseMultiplier(nz, noiseAmount);
            }
            if (doLevels)
                v = MaskGenMath.Levels(v, levelsInLow, levelsInHigh, levelsGamma,
                                       levelsOutLow, levelsOutHigh);
            // Clamps before invert so that 1 - v stays within 0..1 after a levels output outside
            // that range.
            v = MaskGenMath.Sanitize(v);
            if (invert) v = 1f - v;
            if (op < 1f) v *= op;
            v = MaskGenMath.Sanitize(v);
            m[i] = v;
            sum += v;
            if (v > 0.5f) above++;
        }

        // The stats cover only the last part generated; they are overwritten on every call.
        lastMean = part.mappedCount > 0 ? (float)(sum / part.mappedCount) : 0f;
        lastCoverage = part.mappedCount > 0 ? above / (float)part.mappedCount : 0f;
        lastGenerateMs = (Time.realtimeSinceStartup - t0) * 1000f;
        return m;
    }

    // Post chain values in a fixed order that LoadPost reads back.
    public float[] SavePost()
    {
        // The order here is the wire format. Adding a field means appending it and raising the
        // length check in LoadPost.
        return new float[] { blurPasses, noiseAmount, noiseScale, noiseContrast, noiseSeed,
            levelsInLow, levelsInHigh, levelsGamma, levelsOutLow, levelsOutHigh,
            invert ? 1f : 0f, opacity };
    }
    public void LoadPost(float[] p)
    {
        // An array shorter than 12 is ignored as a whole, so no value is half-applied.
        if (p == null || p.Length < 12) return;
        blurPasses = Mathf.RoundToInt(p[0]); noiseAmount = p[1]; noiseScale = p[2]; noiseContrast = p[3];
        noiseSeed = p[4]; levelsInLow = p[5]; levelsInHigh = p[6]; levelsGamma = p[7];
        levelsOutLow = p[8]; levelsOutHigh = p[9]; invert = p[10] > 0.5f; opacity = p[11];
    }
    // Resets the post chain; noise scale, contrast and seed are kept.
    public void ResetPost()
    {
        blurPasses = 0; noiseAmount = 0f; levelsInLow = 0f; levelsInHigh = 1f;
        levelsGamma = 1f; levelsOutLow = 0f; levelsOutHigh = 1f; invert = false; opacity = 1f;
    }

    /// <summary>
    /// Finds the runner on first use; a later call reuses the stored reference.
    /// </summary>
    [ContextMenu("Generate Into Layer")]
    public void GenerateIntoLayer()
    {
        if (runner == null) runner = FindAnyObjectByType<MaskGeneratorRunner>();
        if (runner == null) { Debug.LogWarning("[MaskGenerator] No MaskGeneratorRunner in the scene."); return; }
        runner.StartGenerateIntoLayer(this, null, null);
    }
}
