using System.Collections;
using UnityEngine;

/// <summary>
/// THICKNESS - how open a texel is to its surroundings, measured with hemisphere rays cast inward from just below the surface.
/// Bright = open space all around, dark = enclosed.
///
/// The reach (maxDistance) is a single number for the whole bake: either the explicit reach, or a fraction of the model's
/// bounding-box diagonal.
/// </summary>
public class ThicknessBaker : MeshMapBaker
{
    /// <summary>Hemisphere rays per texel.</summary>
    public int   sampleCount     = 32;

    /// <summary>
    /// The FRACTION of the model's own bounding-box diagonal used as the reach when <see cref="reach"/> is 0.
    /// </summary>
    public float reachFraction   = 0.25f;

    /// <summary>How far below the surface rays start, as a fraction of the reach.</summary>
    public float insideBiasFraction = 0.002f;

    public float gamma           = 1f;

    public BakeRayBatch rayBatch;

    public float reach;

    /// <summary>Cavity: bright = shut in, for masking out the inside of a hollow shape.</summary>
    public bool  invert          = false;

    /// <summary>The reach the last bake actually used.</summary>
    public float lastReachUsed;

    public override string MapName
    {
        get { return "Thickness"; }
    }

    public override bool NeedsModelColliders
    {
        get { return true; }
    }
    private float runReach;

    protected override void OnBeforeBake(GameObject model)
    {
        float diagonal = MeshMapBaker.ModelBounds(model).size.magnitude;

        // An explicit reach wins; otherwise the diagonal times the fraction, with both floors
        // keeping the reach positive. A 4 x 3 x 0 box has diagonal 5, so the default 0.25 gives a
        // reach of 1.25.
        runReach = reach > 0f ? reach
                              : Mathf.Max(1e-4f, diagonal * Mathf.Max(0.001f, reachFraction));
        lastReachUsed = runReach;
        EnsureRayBatch();
    }

    private void EnsureRayBatch()
    {
        if (rayBatch != null) { return; }
        rayBatch = GetComponent<BakeRayBatch>();
        if (rayBatch == null) { rayBatch = FindObjectOfType<BakeRayBatch>(); }
        if (rayBatch == null) { rayBatch = gameObject.AddComponent<BakeRayBatch>(); }
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written,
        System.Action<float, string> onProgress, System.Action<bool> result)
    {
        var texels = rasterizer.texelWorldPos;
        var normals = rasterizer.texelWorldNormal;
        var mapped = rasterizer.texelMapped;

        int texCount = res * res;
        int mappedCount = 0;
        for (int i = 0; i < texCount; i++)
        {
            if (mapped[i]) { mappedCount++; }
        }
        // No texel of this submesh is mapped, so there is nothing to trace and the bake reports
        // failure.
        if (mappedCount == 0) { result(false); yield break; }

        int samples = Mathf.Clamp(sampleCount, 1, 1024);
        var dirs = HemisphereTracer.GenerateHemisphereSamples(samples);
        float inside = runReach * insideBiasFraction;

        var texelOfRow = new int[mappedCount];
        var origins = new Vector3[mappedCount];
        var frames = new Quaternion[mappedCount];
        int row = 0;
        for (int i = 0; i < texCount; i++)
        {
            if (!mapped[i]) { continue; }
            texelOfRow[row] = i;
            // Starting slightly inside the surface keeps the ray from hitting the texel's own face
            // at distance zero.
            origins[row] = texels[i] - normals[i] * inside;
            // Rotates the hemisphere's up axis onto the inward normal, so every sample points into
            // the model.
            frames[row] = Quaternion.FromToRotation(Vector3.up, -normals[i]);
            row++;
        }

        var sum = new float[mappedCount];
        float maxDist = runReach;
        long rays = (long)mappedCount * samples;

        var trace = rayBatch.TraceRoutine(rays, maxDist, true, Synchronous(),
            (int r, out Vector3 o, out Vector3 d) =>
            {
                // Rays are laid out texel-major: ray r belongs to row r / samples and uses
                // direction r % samples.
                int rw = r / samples;
                o = origins[rw];
                d = frames[rw] * dirs[r % samples];
            },
            (int r, bool hit, float dist) => { sum[r / samples] += hit ? Mathf.Min(dist, maxDist) : maxDist; },
            f => onProgress(f * 0.95f, ((long)(f * rays)) + " / " + rays + " rays"),
            () => Canceled());
        while (trace.MoveNext()) { yield return null; }

        if (Canceled()) { result(false); yield break; }

        float g = Mathf.Max(0.05f, gamma);
        var blank = new Color(0, 0, 0, 0);
        // Unmapped texels stay transparent black; only mapped ones are marked written.
        for (int i = 0; i < texCount; i++) { pixels[i] = blank; }
        for (int rw = 0; rw < mappedCount; rw++)
        {
            // Mean free distance over the reach. With 32 samples and reach 2, a sum of 32 gives 32
            // / 64 = 0.5.
            float l = Mathf.Clamp01(sum[rw] / (samples * maxDist));
            if (g != 1f) { l = Mathf.Pow(l, g); }
            if (invert) { l = 1f - l; }
            int i = texelOfRow[rw];
            pixels[i] = new Color(l, l, l, 1f);
            written[i] = true;
        }
        result(true);
    }
}
