using UnityEngine;

// The shared signal library for mask generators. Every value is 0..1 unless noted.
// A generator is pure data in, data out: change a slider and call Generate again.
public static class MaskGenSignals
{
    // Ridge lines where the surface rounds outward.
    public static float Convex(MaskGenInputs part, int i, float threshold, float softness)
    {
        // A missing curvature array reads as flat, so this signal gives 0 whenever the threshold
        // plus softness is above 0.
        float c = part.curvature != null ? part.curvature[i] : 0f;
        return MaskGenMath.Threshold(Mathf.Max(0f, c), threshold, softness);
    }

    // Silhouette and seam lines where the surface rounds inward.
    public static float Concave(MaskGenInputs part, int i, float threshold, float softness)
    {
        float c = part.curvature != null ? part.curvature[i] : 0f;
        // Curvature is negated, so only negative (inward) values can pass the threshold.
        return MaskGenMath.Threshold(Mathf.Max(0f, -c), threshold, softness);
    }

    // 1 in the creases, dropping off toward open ground.
    public static float Occlusion(MaskGenInputs part, int i, float strength, float contrast)
    {
        // A missing AO bake reads as fully open, which gives 0.
        float ao = part.ao != null ? part.ao[i] : 1f;
        float v = Mathf.Clamp01((1f - ao) * Mathf.Max(0f, strength));
        // Contrast stretches about 0.5 and is floored at 0.01, the same as the noise contrast.
        if (contrast != 1f)
            v = Mathf.Clamp01((v - 0.5f) * Mathf.Max(0.01f, contrast) + 0.5f);
        return v;
    }

    // 1 on thin geometry. Needs part.thickness filled.
    public static float Thin(MaskGenInputs part, int i)
    {
        float t = part.thickness != null ? part.thickness[i] : 1f;
        // With no thickness data this returns 0. The thickness value is not clamped here;
        // GenerateRaw sanitizes the result later.
        return 1f - t;
    }

    // 1 where the surface normal points along dir. angleDeg is the full cone, softDeg the
    // extra falloff past it.
    public static float Direction(MaskGenInputs part, int i, Vector3 dir, float angleDeg, float softDeg)
    {
        // A zero direction falls back to straight up, avoiding the normal of a zero vector.
        Vector3 d = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector3.up;
        // The dot product is clamped before Acos because rounding can push it just past ±1, which
        // would return NaN.
        float a = Mathf.Acos(Mathf.Clamp(Vector3.Dot(part.worldNormal[i], d), -1f, 1f)) * Mathf.Rad2Deg;
        float soft = Mathf.Max(0f, softDeg);
        return 1f - MaskGenMath.SmoothStep(angleDeg, angleDeg + soft, a);
    }

    // 1 inside the [start, end] band along axis. worldSpace uses the character's own bounds
    // (feet to head); otherwise the part's own local bounds, which is what lets a single
    // prop pick out its own top or bottom.
    public static float Position(MaskGenInputs part, int i, MaskGenInputCache cache,
                                 Vector3 axis, float start, float end, bool worldSpace)
    {
        Vector3 a = axis.sqrMagnitude > 1e-12f ? axis.normalized : Vector3.up;
        float lo, hi, coord;
        // A part with no xform always uses the world bounds, even when worldSpace is false.
        if (worldSpace || part.xform == null)
        {
            ProjectBounds(cache.boundsMin, cache.boundsMax, a, out lo, out hi);
            coord = Vector3.Dot(part.worldPos[i], a);
        }
        else
        {
            ProjectBounds(part.localMin, part.localMax, a, out lo, out hi);
            coord = Vector3.Dot(part.localPos[i], a);
        }
        float span = hi - lo;
        // When the bounds are flat along the axis, every point reads as 0.5.
        float height = span > 1e-6f ? (coord - lo) / span : 0.5f;
        float d = end - start;
        if (Mathf.Abs(d) < 1e-6f) return height >= start ? 1f : 0f;
        // With start above end the band flips, so the mask rises toward the low end.
        return Mathf.Clamp01((height - start) / d);
    }

    public static float Noise(MaskGenInputs part, int i, float scale, float contrast, float seed)
    {
        return MaskGenMath.Noise(part.localPos[i], part.localDiag, scale, contrast, seed);
    }

    // Direct light falloff. 1 = faces the light, 0 = points away.
    // wrap opens the terminator; occlusionInfluence > 0 lets the AO bake shade it down.
    public static float Light(MaskGenInputs part, int i, Vector3 fromDir,
                              float wrap, float occlusionInfluence)
    {
        Vector3 L = fromDir.sqrMagnitude > 1e-12f ? fromDir.normalized : Vector3.up;
        float w = Mathf.Clamp01(wrap);
        float ndl = Vector3.Dot(part.worldNormal[i], L);
        // Wrap-around lighting: with wrap 0.5, a normal at right angles to the light (ndl 0) still
        // gets 0.333.
        float lit = Mathf.Clamp01((ndl + w) / (1f + w));
        float ao = part.ao != null ? part.ao[i] : 1f;
        return lit * Mathf.Lerp(1f, ao, Mathf.Clamp01(occlusionInfluence));
    }

    private static void ProjectBounds(Vector3 mn, Vector3 mx, Vector3 a, out float lo, out float hi)
    {
        // The eight box corners are projected because axis-aligned bounds are not aligned with an
        // arbitrary axis.
        lo = float.MaxValue;
        hi = float.MinValue;
        for (int c = 0; c < 8; c++)
        {
            Vector3 corner = new Vector3((c & 1) == 0 ? mn.x : mx.x,
                                         (c & 2) == 0 ? mn.y : mx.y,
                                         (c & 4) == 0 ? mn.z : mx.z);
            float d = Vector3.Dot(corner, a);
            if (d < lo) lo = d;
            if (d > hi) hi = d;
        }
    }
}
