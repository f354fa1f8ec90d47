using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bent normal baking: for each mapped texel, cast a fixed set of hemisphere rays around the surface
/// normal and average the directions of the rays that escaped. The normalized average is written as a
/// colour (direction * 0.5 + 0.5), in tangent space when tangentSpace is set. Texels where no ray
/// escaped keep their surface normal and are counted in lastFullyEnclosedTexels.
/// </summary>
public class BentNormalBaker : MeshMapBaker
{
    /// <summary>Rays per texel over the upper hemisphere.</summary>
    public int sampleCount = 64;

    /// <summary>Ray reach as a fraction of the model's bounds diagonal, used when reach is 0.</summary>
    public float reachFraction = 0.25f;

    /// <summary>Ray reach; 0 means derived from reachFraction.</summary>
    public float reach;

    public BakeRayBatch rayBatch;

    /// <summary>Push the ray origin out along the texel normal by this much before casting.</summary>
    public float normalBias = 0.01f;
    public bool tangentSpace = true;

    /// <summary>When set, its tangent-space encoding is used for the bent normal.</summary>
    public NormalMapBaker normalBaker;

    /// <summary>Reach used by the last bake (auto or manual), for the panel to show.</summary>
    public float lastReachUsed;

    /// <summary>Texels no ray escaped in the last bake.</summary>
    public int lastFullyEnclosedTexels;

    private float runReach;

    public override string MapName => "Bent Normal";
    public override bool NeedsModelColliders => true;
    public override bool LinearTexture => true;

    protected override void OnBeforeBake(GameObject model)
    {
        float diag = MeshMapBaker.ModelBounds(model).size.magnitude;
        // Both the manual reach and the fraction have floors, so a zero-size model or a zero
        // fraction still casts rays of positive length.
        runReach = reach > 0f ? reach : Mathf.Max(0.0001f, diag * Mathf.Max(0.001f, reachFraction));
        lastReachUsed = runReach;
        // Reset per bake, then summed over every submesh the bake covers.
        lastFullyEnclosedTexels = 0;
        EnsureRayBatch();
    }

    void EnsureRayBatch()
    {
        if (rayBatch != null) return;
        rayBatch = GetComponent<BakeRayBatch>();
        if (rayBatch == null) rayBatch = FindObjectOfType<BakeRayBatch>();
        if (rayBatch == null) rayBatch = gameObject.AddComponent<BakeRayBatch>();
    }

    /// <summary>
    /// Reports false when the submesh maps no texels or the bake is cancelled. In those cases
    /// pixels and written are left untouched.
    /// </summary>
    protected override IEnumerator BakeSubmeshRoutine(
        MeshMapBakeTarget target, int res, Color[] pixels, bool[] written,
        System.Action<float, string> onProgress, System.Action<bool> result)
    {
        var rast = rasterizer;
        Vector3[] wp = rast.texelWorldPos;
        Vector3[] wn = rast.texelWorldNormal;
        Vector3[] wt = rast.texelWorldTangent;
        float[]   wg = rast.texelTangentSign;
        bool[]    mapped = rast.texelMapped;

        int total = res * res;
        int mappedCount = 0;
        for (int up = 0; up < total; up++) if (mapped[up]) mappedCount++;
        if (mappedCount == 0) { result(false); yield break; }

        // Clamped to 1..1024 to bound the ray count. mappedCount*samples rays are cast, kept in a
        // long.
        int samples = Mathf.Clamp(sampleCount, 1, 1024);
        Vector3[] dirs = HemisphereTracer.GenerateHemisphereSamples(samples);

        int[] idxOf = new int[mappedCount];
        Vector3[] origins = new Vector3[mappedCount];
        Quaternion[] frames = new Quaternion[mappedCount];
        int k = 0;
        for (int up = 0; up < total; up++)
        {
            if (!mapped[up]) continue;
            idxOf[k] = up;
            origins[k] = wp[up] + wn[up] * normalBias;
            // The sample directions are rotated from +Y onto each texel normal, so every texel's
            // hemisphere faces outward from its own surface.
            frames[k] = Quaternion.FromToRotation(Vector3.up, wn[up]);
            k++;
        }

        var open = new Vector3[mappedCount]; // summed world directions of unblocked rays
        long rays = (long)mappedCount * samples;

        // Ray r belongs to texel r / samples and uses sample direction r % samples. The result
        // callback below relies on the same mapping.
        BakeRayBatch.RayGen gen = (int r, out Vector3 o, out Vector3 d) =>
        {
            int t = r / samples;
            int s = r % samples;
            o = origins[t];
            d = frames[t] * dirs[s];
        };

        BakeRayBatch.RayResult rec = (r, hit, dist) =>
        {
            // Blocked rays add nothing. Only rays that reach runReach without a hit bend the
            // normal.
            if (hit) return;
            int t = r / samples;
            int s = r % samples;
            open[t] += frames[t] * dirs[s];
        };

        // Tracing reports up to 95% of the progress, leaving the rest for the pixel pass.
        System.Action<float> prog = f =>
            onProgress?.Invoke(f * 0.95f, ((long)(f * rays)) + " / " + rays + " rays");

        IEnumerator trace = rayBatch.TraceRoutine(
            rays, runReach, false, Synchronous(), gen, rec, prog, Canceled);
        while (trace.MoveNext()) yield return null;
        if (Canceled()) { result(false); yield break; }

        // Unmapped texels stay flat grey with zero alpha.
        Color flat = new Color(0.5f, 0.5f, 0.5f, 0f);
        // The whole buffer is cleared only after a finished trace, so a cancelled bake leaves the
        // earlier pixels intact.
        for (int up = 0; up < total; up++) pixels[up] = flat;

        for (int t = 0; t < mappedCount; t++)
        {
            int up = idxOf[t];
            Vector3 bend;
            // A zero sum means every ray was blocked. The texel falls back to its surface normal
            // and is counted as enclosed.
            if (open[t].sqrMagnitude > 1e-12f)
            {
                bend = open[t].normalized;
            }
            else
            {
                bend = wn[up];
                lastFullyEnclosedTexels++;
            }

            Vector3 unit = bend;
            if (tangentSpace)
            {
                // The tangent sign falls back to +1 when the rasterizer gives no sign array of the
                // right size.
                float sign = wg != null && wg.Length == total ? wg[up] : 1f;
                unit = Encode(bend, wn[up], wt[up], sign);
            }

            pixels[up] = new Color(unit.x * 0.5f + 0.5f, unit.y * 0.5f + 0.5f, unit.z * 0.5f + 0.5f, 1f);
            written[up] = true;
        }

        result(true);
    }

    /// <summary>The world direction in the texel's tangent frame. Uses the Normal Map baker's encoding
    /// when one is assigned, otherwise builds the frame from the normal, tangent and tangent sign.</summary>
    public Vector3 Encode(Vector3 worldDir, Vector3 lowNormal, Vector3 lowTangent, float tangentSign)
    {
        if (normalBaker != null)
        {
            bool _;
            return normalBaker.EncodeTexel(worldDir, lowNormal, lowTangent, tangentSign, out _);
        }

        Vector3 n = lowNormal.normalized;
        // The tangent is made orthogonal to the normal first, so the frame stays orthonormal even
        // with skewed tangents.
        Vector3 t = lowTangent - n * Vector3.Dot(n, lowTangent);
        if (t.sqrMagnitude < 1e-12f)
            t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right);
        // When even that fails, the texel encodes straight along the normal.
        if (t.sqrMagnitude < 1e-12f) return new Vector3(0f, 0f, 1f);
        t = t.normalized;
        // A negative tangent sign flips the bitangent for mirrored UVs.
        Vector3 b = Vector3.Cross(n, t) * (tangentSign < 0f ? -1f : 1f);
        Vector3 dir = worldDir.normalized;
        return new Vector3(Vector3.Dot(dir, t), Vector3.Dot(dir, b), Vector3.Dot(dir, n));
    }
}
