using UnityEngine;
public class SandstormSmoother : MonoBehaviour {
    public SandstormField field;
    public SandstormMeshBuilder meshBuilder;
    public SandstormRim rim;
    public int smoothDabs, topHits, topMisses;

    // Ray against the SHOWN top (surface + settled heaps), per layer. No Rebuild,
    // no geometry cap, hills included. Ray in world space, result in world space.
    public bool RaycastTop(Ray worldRay, out Vector3 worldPoint) {
        worldPoint = Vector3.zero;
        if (field == null || meshBuilder == null || rim == null) return false;
        Transform tr = field.root;
        float[] shown = meshBuilder.shownDepth;
        int nx = field.nx, ny = field.ny;
        if (tr == null || shown == null || field.surfH == null || shown.Length != nx * ny) return false;
        if (!rim.Ensure() || rim.valid.Length != shown.Length) return false;

        Vector3 o = tr.InverseTransformPoint(worldRay.origin);
        Vector3 d = tr.InverseTransformVector(worldRay.direction);
        if (d.sqrMagnitude < 1e-12f) return false;
        d.Normalize();
        float cell = field.cell;

        // Grid coords = local dotted with the (unit) axes.
        Vector3 w = o - field.origin;
        float x0 = Vector3.Dot(w, field.axisU);
        float y0 = Vector3.Dot(w, field.axisV);
        float z0 = Vector3.Dot(w, field.axisUp);
        float dx = Vector3.Dot(d, field.axisU);
        float dy = Vector3.Dot(d, field.axisV);
        float dz = Vector3.Dot(d, field.axisUp);

        // Height bounds across layers -> shared z range.
        float zmin = float.MaxValue, zmax = float.MinValue;
        for (int i = 0; i < shown.Length; i++) {
            // Only cells inside the rim with shown material set the z range, so bare cells cannot
            // stretch it.
            if (!rim.valid[i] || shown[i] <= 0f) continue;
            float ht = field.surfH[i] + shown[i];
            if (ht > zmax) zmax = ht;
            if (field.surfH[i] < zmin) zmin = field.surfH[i];
        }
        // zmax stays below zmin only when no cell passed the filter above.
        if (zmax < zmin) { topMisses++; return false; } // nothing shown
        // One cell of slack on both ends keeps the slab test from clipping tops that sit near the
        // bounds, including the added lift.
        zmax += cell; zmin -= cell;

        float lift = cell * meshBuilder.liftFraction;
        int rows = field.RowsIn();
        float best = float.MaxValue;
        for (int L = 0; L < field.LayerCount(); L++) {
            if (MarchLayer(field.RowStart(L), rows, x0, y0, z0, dx, dy, dz, zmin, zmax,
                           shown, lift, out float th)) {
                // The nearest hit over all layers wins, so a nearer layer hides the ones behind
                // it.
                if (th < best) best = th;
            }
        }
        if (best == float.MaxValue) { topMisses++; return false; }
        // best is measured along the normalized local direction, so it is turned back into a point
        // in local space before mapping to world.
        worldPoint = tr.TransformPoint(o + d * best);
        topHits++;
        return true;
    }

    // Parametric march of one layer's shown top from tmin to tmax, ~0.4-cell steps
    // then bisection; rowOff is the layer's row offset.
    bool MarchLayer(int rowOff, int rows, float x0, float y0, float z0, float dx, float dy, float dz,
                    float zmin, float zmax, float[] shown, float lift, out float tHit) {
        tHit = 0f;
        int nx = field.nx; float cell = field.cell;
        float tmin = 0f, tmax = float.MaxValue;
        if (!Slab(x0, dx, 0f, (nx - 1) * cell, ref tmin, ref tmax)) return false;
        if (!Slab(y0, dy, 0f, (rows - 1) * cell, ref tmin, ref tmax)) return false;
        if (!Slab(z0, dz, zmin, zmax, ref tmin, ref tmax)) return false;

        float step = cell * 0.4f;
        float prevT = tmin, prevG = float.NaN;
        int guard = 0;
        // The extra step lets the last sample clamp onto tmax; guard caps the loop at 200000
        // samples.
        for (float t = tmin; t <= tmax + step && guard < 200000; t += step, guard++) {
            float tc = Mathf.Min(t, tmax);
            if (!TopAt((x0 + dx * tc) / cell, (y0 + dy * tc) / cell, rowOff, rows, shown, lift, out float topz)) {
                // Resetting prevG stops a crossing being inferred across a stretch with no valid
                // top.
                prevG = float.NaN; prevT = tc;
                continue;
            }
            float gap = z0 + dz * tc - topz;
            // A hit needs a sign change from above to at-or-below between two valid samples;
            // starting inside sand, or stepping in across a gap, yields no hit for that stretch.
            if (gap <= 0f && !float.IsNaN(prevG) && prevG > 0f) {
                float lo = prevT, hi = tc;
                for (int it = 0; it < 10; it++) {
                    float mid = 0.5f * (lo + hi);
                    // A sample that leaves the layer is treated as still above the surface, so
                    // bisection keeps the crossing on the near side.
                    if (!TopAt((x0 + dx * mid) / cell, (y0 + dy * mid) / cell, rowOff, rows, shown, lift, out float mz))
                        lo = mid;
                    else if (z0 + dz * mid - mz > 0f) lo = mid;
                    else hi = mid;
                }
                // hi is the first parameter known at or under the surface; ten halvings of a
                // 0.4-cell step leave about 0.0004 cell of error.
                tHit = hi;
                return true;
            }
            prevG = gap; prevT = tc;
            if (tc >= tmax) break;
        }
        return false;
    }

    static bool Slab(float p, float d, float lo, float hi, ref float t0, ref float t1) {
        // A ray parallel to the band only passes if its start lies inside it.
        if (Mathf.Abs(d) < 1e-9f) return p >= lo && p <= hi;
        // Entry and exit parameters of the ray against one axis band; they are swapped when the
        // direction is negative.
        float a = (lo - p) / d, b = (hi - p) / d;
        if (a > b) { float t = a; a = b; b = t; }
        t0 = Mathf.Max(t0, a); t1 = Mathf.Min(t1, b);
        // An exit behind the origin means the band lies wholly behind the ray.
        return t1 >= t0 && t1 >= 0f;
    }

    // Top height of this layer's shown surface at grid coords (fi across, fjReal along),
    // bilinear over the four cells (rowOff = layer row start); false when off the layer, a
    // corner is outside the rim, or no corner holds shown material.
    bool TopAt(float fi, float fjReal, int rowOff, int rows, float[] shown, float lift, out float top) {
        top = 0f;
        int nx = field.nx;
        if (fi < 0f || fjReal < 0f || fi > nx - 1 || fjReal > rows - 1) return false;
        // Clamping to nx-2 and rows-2 keeps the far edge inside the last quad, so fx or fz reaches
        // 1 there.
        int i = Mathf.Min((int)fi, nx - 2), j = Mathf.Min((int)fjReal, rows - 2);
        int a = (j + rowOff) * nx + i, b = a + 1, c = a + nx, d = c + 1;
        if (d >= shown.Length) return false;
        if (!rim.valid[a] || !rim.valid[b] || !rim.valid[c] || !rim.valid[d]) return false;
        if (shown[a] <= 0f && shown[b] <= 0f && shown[c] <= 0f && shown[d] <= 0f) return false;
        float fx = fi - i, fz = fjReal - j;
        float[] surf = field.surfH;
        float h0 = Mathf.Lerp(surf[a] + shown[a], surf[b] + shown[b], fx);
        float h1 = Mathf.Lerp(surf[c] + shown[c], surf[d] + shown[d], fx);
        top = Mathf.Lerp(h0, h1, fz) + lift;
        return true;
    }

    /// <summary>Smooth the field near a world hit. True when anything was smoothed.</summary>
    public int maxPasses = 12;          // ceiling on relaxation passes for the widest dabs
    public bool SmoothAt(Vector3 worldPoint, float worldRadius, float strength) {
        if (field == null || field.root == null || field.depth == null || rim == null) return false;
        if (!rim.Ensure()) return false;
        Transform tr = field.root;
        float cell = field.cell;
        Vector3 local = tr.InverseTransformPoint(worldPoint);
        float sUnit = tr.TransformVector(field.axisU).magnitude;
        // The brush radius is scaled by the length of axisU in world space; this assumes the root
        // scales its axes evenly.
        float rLocal = worldRadius / Mathf.Max(1e-6f, sUnit);   // brush radius in local units
        if (rLocal <= 0f) return false;
        float fi = Vector3.Dot(local - field.origin, field.axisU) / cell;
        float fj = Vector3.Dot(local - field.origin, field.axisV) / cell;
        float hp = Vector3.Dot(local - field.origin, field.axisUp);
        bool any = false;
        for (int L = 0; L < field.LayerCount(); L++)
            if (SmoothLayer(L, fi, fj + field.RowStart(L), hp, rLocal, strength)) any = true;
        // version only changes when some depth value really moved.
        if (any) { field.version++; smoothDabs++; }
        return any;
    }

    bool SmoothLayer(int L, float fi, float fj, float hp, float rLocal, float strength) {
        int nx = field.nx, ny = field.ny; float cell = field.cell;
        int rowLo = field.RowStart(L), rowHi = Mathf.Min(ny - 1, rowLo + field.RowsIn() - 1);
        float rCells = rLocal / cell;
        // Two spare cells beyond the radius give the falloff cells neighbours to pull from.
        int pad = Mathf.CeilToInt(rCells) + 2;
        int i0 = Mathf.Max(0, Mathf.FloorToInt(fi) - pad), i1 = Mathf.Min(nx - 1, Mathf.CeilToInt(fi) + pad);
        int j0 = Mathf.Max(rowLo, Mathf.FloorToInt(fj) - pad), j1 = Mathf.Min(rowHi, Mathf.CeilToInt(fj) + pad);
        int wd = i1 - i0 + 1, ht = j1 - j0 + 1;
        if (wd < 1 || ht < 1) return false;

        float[] sh = field.surfH, depth = field.depth;
        // Relaxation on the top height wTop = sh + depth; only depth is written back.
        float[] wTop = new float[wd * ht];
        var w = new float[wd * ht];
        // Height band around the hit: cells whose top lies farther than this from the
        // hit height are left alone.
        float maxDev = rLocal * 1.5f + cell * 2f;
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++) {
                int a = j * nx + i, p = (j - j0) * wd + (i - i0);
                wTop[p] = sh[a] + depth[a];
                if (!rim.valid[a]) continue;
                float dx = (i - fi) * cell, dz = (j - fj) * cell;
                float r = Mathf.Sqrt(dx * dx + dz * dz);
                // Cells far above or below the hit are skipped, so a brush on one level does not
                // flatten a cliff next to it.
                if (r > rLocal || Mathf.Abs(wTop[p] - hp) > maxDev) continue;
                // Full weight out to 40% of the radius, then a smoothstep fade to zero at the rim.
                // At r/rLocal 0.7, u is 0.5 and the weight is half of strength.
                float u = Mathf.Clamp01((r / rLocal - 0.4f) / 0.6f);
                w[p] = (1f - Mathf.SmoothStep(0f, 1f, u)) * Mathf.Clamp01(strength);
            }
        // Adaptive pass count: a wide brush needs more relaxation iterations to diffuse the
        // edge pull out to where it fades.
        int passes = Mathf.Clamp(Mathf.RoundToInt(rCells * 0.5f), 2, Mathf.Max(2, maxPasses));
        var nxt = new float[wTop.Length];
        for (int pass = 0; pass < passes; pass++) {
            // Cells with zero weight must keep their values in nxt, because the buffers are
            // swapped after each pass.
            System.Array.Copy(wTop, nxt, wTop.Length);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++) {
                    int p = (j - j0) * wd + (i - i0);
                    if (w[p] <= 0f) continue;
                    int a = j * nx + i;
                    // The centre cell counts with weight 1; edge neighbours weigh 1 and diagonals
                    // 0.7.
                    float sum = wTop[p], wt = 1f;
                    for (int oj = -1; oj <= 1; oj++)
                        for (int oi = -1; oi <= 1; oi++) {
                            if (oi == 0 && oj == 0) continue;
                            int ii = i + oi, jj = j + oj;
                            if (ii < i0 || jj < j0 || ii > i1 || jj > j1) continue;
                            int b = jj * nx + ii;
                            // Neighbours not joined by the rim are left out, so sand does not flow
                            // across borders.
                            if (!rim.Joined(a, b)) continue;
                            float q = oi == 0 || oj == 0 ? 1f : 0.7f;   // diagonals weigh less
                            sum += wTop[(jj - j0) * wd + (ii - i0)] * q; wt += q;
                        }
                    nxt[p] = Mathf.Lerp(wTop[p], sum / wt, w[p]);
                }
            (wTop, nxt) = (nxt, wTop);
        }
        // Back to depth; only cells the dab actually moved count as changed.
        bool changed = false;
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++) {
                int p = (j - j0) * wd + (i - i0);
                if (w[p] <= 0f) continue;
                int a = j * nx + i;
                // Smoothing can pull the top below the ground surface; depth is clamped at zero
                // there.
                float d = Mathf.Max(0f, wTop[p] - sh[a]);
                if (Mathf.Abs(d - depth[a]) > 1e-7f) { depth[a] = d; changed = true; }
            }
        return changed;
    }
}
