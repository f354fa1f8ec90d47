using UnityEngine;

    /// <summary>
    /// Brush smoothing for the snow: relaxes each sample's depth toward its in-plane
    /// neighbours' surface, with a smoothstep falloff toward the brush rim. The brush position
    /// comes from a screen ray, not the height raycast, because once the snow is sculpted there
    /// is nothing under the cursor for that raycast to hit. The tool must be able to keep
    /// working on what it has made.
    /// </summary>
    public class SnowSmoother : MonoBehaviour {
        public SnowField field;
        public SnowMeshBuilder meshBuilder;
        public SnowRim rim;

        public int smoothDabs;   // successful smooth calls
        public int topHits;      // successful RaycastTop calls
        public int topMisses;

        #region Raycasting

        /// <summary>
        /// Finds where a world-space ray meets the VISIBLE snow top — depth included, via the
        /// same buffers and lift as the rendered mesh. Slab-clipped to the depth grid, then
        /// marched and refined.
        /// </summary>
        public bool RaycastTop(Ray worldRay, out Vector3 worldPoint) {
            worldPoint = Vector3.zero;
            if (field == null || meshBuilder == null || rim == null) { return false; }

            Transform t = field.root;
            float[] shown = meshBuilder.shownDepth;
            int nx = field.nx, ny = field.ny;
            if (t == null || shown == null || field.surfH == null || shown.Length != nx * ny) {
                return false;
            }
            if (!rim.Ensure() || rim.valid.Length != shown.Length) { return false; }

            Vector3 lo = t.InverseTransformPoint(worldRay.origin);
            Vector3 ld = t.InverseTransformVector(worldRay.direction);
            if (ld.sqrMagnitude < 1e-12f) { return false; }
            ld.Normalize();

            float cell = field.cell;

            // Start from the visible surface regions only: anything above the highest live
            // crest+depth, below the lowest live surface, or outside the grid cannot be hit, so
            // clip the ray against those bounds up front. Slab-clip against the grid's
            // footprint and its height band, from the surface min/max (so empty field bails).
            Vector3 q = lo - field.origin;
            float spu = Vector3.Dot(q, field.axisU);
            float spv = Vector3.Dot(q, field.axisV);
            float spup = Vector3.Dot(q, field.axisUp);
            float sdu = Vector3.Dot(ld, field.axisU);
            float sdv = Vector3.Dot(ld, field.axisV);
            float sdup = Vector3.Dot(ld, field.axisUp);

            float yLo = float.MaxValue, yHi = float.MinValue;
            for (int i = 0; i < shown.Length; i++) {
                if (!rim.valid[i] || shown[i] <= 0f) { continue; }
                float h = field.surfH[i] + shown[i];
                if (h > yHi) { yHi = h; }
                if (field.surfH[i] < yLo) { yLo = field.surfH[i]; }
            }
            // With no valid sample holding snow, yHi stays at MinValue and yLo at MaxValue, so
            // this is the empty case.
            if (yHi < yLo) { topMisses++; return false; }   // empty field
            // The band is widened by a whole cell each way so the mesh lift and interpolation
            // between samples stay inside it.
            yHi += cell;    // allow for the lift above the crest sample
            yLo -= cell;

            float t0 = 0f, t1 = float.MaxValue;
            if (!Slab(spu, sdu, 0f, (nx - 1) * cell, ref t0, ref t1)) { topMisses++; return false; }
            if (!Slab(spv, sdv, 0f, (ny - 1) * cell, ref t0, ref t1)) { topMisses++; return false; }
            if (!Slab(spup, sdup, yLo, yHi, ref t0, ref t1)) { topMisses++; return false; }

            float dt = cell * 0.4f;
            float lift = cell * meshBuilder.liftFraction;
            float prevT = t0, prevS = float.NaN;

            int steps = 0;
            // The march step is 0.4 of a cell, so no bilinear patch is skipped; the 200000-step
            // cap bounds the loop on a huge grid, and the extra dt lets one last sample land
            // exactly on t1.
            for (float tt = t0; tt <= t1 + dt && steps < 200000; tt += dt, steps++) {
                // Clamping to t1 makes the final sample sit on the clip boundary rather than past
                // it.
                float sample = Mathf.Min(tt, t1);
                if (!TopAt((spu + sdu * sample) / cell,
                           (spv + sdv * sample) / cell, shown, lift, out float top)) {
                    prevS = float.NaN;   // surface discontinuity: restart sign tracking
                    prevT = sample;
                    continue;
                }
                float s = (spup + sdup * sample) - top;
                // A hit needs a sign change from above (prevS > 0) to on or below; a ray that
                // starts already under the top never reports a hit until it first rises above it.
                if (s <= 0f && !float.IsNaN(prevS) && prevS > 0f) {
                    // crossed the interpolated top between prevT and sample: bisect
                    float lo2 = prevT, hi2 = sample;
                    for (int b = 0; b < 10; b++) {
                        float mid = (lo2 + hi2) * 0.5f;
                        if (!TopAt((spu + sdu * mid) / cell, (spv + sdv * mid) / cell,
                                   shown, lift, out float topMid)) {
                            // An unsampleable midpoint is treated as still above, so the bisection
                            // only closes onto the side where the top exists.
                            lo2 = mid;
                        } else if (spup + sdup * mid - topMid > 0f) {
                            lo2 = mid;
                        } else {
                            hi2 = mid;
                        }
                    }
                    // hi2 is the side known to be on or below the top; ten halvings shrink the
                    // bracket to 1/1024 of one step, about 0.0004 of a cell.
                    worldPoint = t.TransformPoint(lo + ld * hi2);
                    topHits++;
                    return true;
                }
                prevS = s;
                prevT = sample;
                if (sample >= t1) { break; }
            }
            topMisses++;
            return false;
        }

        /// <summary>Slab intersection: keeps the parametric interval where coordinate (pos + dir*t) is within [lo, hi].</summary>
        static bool Slab(float p, float d, float lo, float hi, ref float t0, ref float t1) {
            // A ray parallel to the slab either lies inside it for all t or never enters.
            if (Mathf.Abs(d) < 1e-9f) { return p >= lo && p <= hi; }
            float a = (lo - p) / d, b = (hi - p) / d;
            if (a > b) { float s = a; a = b; b = s; }
            t0 = Mathf.Max(t0, a);
            t1 = Mathf.Min(t1, b);
            // An interval wholly behind the origin (t1 < 0) is a miss; t0 may stay negative only
            // until the start at 0 clamps it.
            return t1 >= t0 && t1 >= 0f;
        }

        /// <summary>Bilinear visible top (surfH + shown) at fractional grid coords; ground-only corners allowed.</summary>
        bool TopAt(float fi, float fj, float[] shown, float lift, out float top) {
            top = 0f;
            int nx = field.nx, ny = field.ny;
            if (fi < 0f || fj < 0f || fi > nx - 1 || fj > ny - 1) { return false; }
            // Clamping to nx - 2 lets fi == nx - 1 use the last cell with u == 1 instead of
            // reading past the row.
            int i0 = Mathf.Min((int)fi, nx - 2);
            int j0 = Mathf.Min((int)fj, ny - 2);
            int a = j0 * nx + i0, b = a + 1, c = a + nx, d = c + 1;
            // The rendered mesh only has geometry between samples iff both are joined; a march
            // across a sculpted gap must treat the surface as the same no-wall ground the mesh
            // shows, not as a cliff the cursor can pick.
            if (!rim.valid[a] || !rim.valid[b] || !rim.valid[c] || !rim.valid[d]) { return false; }
            // Corners with only ground still count when at least one corner has snow, so the top
            // slopes down to bare ground at the snow edge.
            if (shown[a] <= 0f && shown[b] <= 0f && shown[c] <= 0f && shown[d] <= 0f) {
                return false;   // no snow here at all
            }

            float u = fi - i0, v = fj - j0;
            float[] sh = field.surfH;
            float h0 = Mathf.Lerp(sh[a] + shown[a], sh[b] + shown[b], u);
            float h1 = Mathf.Lerp(sh[c] + shown[c], sh[d] + shown[d], u);
            top = Mathf.Lerp(h0, h1, v) + lift;
            return true;
        }

        #endregion

        #region Smoothing

        /// <summary>Upper bound on relaxation passes per dab (the version is bumped once per dab that changed).</summary>
        public int maxPasses = 12;

        /// <summary>
        /// Smooths the snow's depth with a strength that follows 1 - smoothstep over the brush:
        /// full strength inside 40% of the radius, fading to zero at the rim. Each pass moves the
        /// visible top of a sample toward the weighted average of its joined grid neighbours by
        /// that strength.
        /// </summary>
        /// <returns>True if the field changed (version bumped).</returns>
        public bool SmoothAt(Vector3 worldPoint, float worldRadius, float strength) {
            if (field == null || field.root == null || field.depth == null ||
                rim == null || !rim.Ensure()) {
                return false;
            }
            Transform t = field.root;
            int nx = field.nx, ny = field.ny;
            float cell = field.cell;

            Vector3 lp = t.InverseTransformPoint(worldPoint);
            // Converts a world radius to local units using the scale along axisU only; the floor
            // avoids division by zero on a collapsed transform.
            float scale = Mathf.Max(1e-6f, t.TransformVector(field.axisU).magnitude);
            float r = worldRadius / scale;          // radius in local units
            if (r <= 0f) { return false; }

            Vector3 q = lp - field.origin;
            float gu = Vector3.Dot(q, field.axisU) / cell;
            float gv = Vector3.Dot(q, field.axisV) / cell;
            float up = Vector3.Dot(q, field.axisUp);
            float rCells = r / cell;                // radius in grid cells

            // Two extra cells beyond the radius keep the neighbour reads of the rim samples inside
            // the window.
            int pad = Mathf.CeilToInt(rCells) + 2;
            int i0 = Mathf.Max(0, Mathf.FloorToInt(gu) - pad);
            int i1 = Mathf.Min(nx - 1, Mathf.CeilToInt(gu) + pad);
            int j0 = Mathf.Max(0, Mathf.FloorToInt(gv) - pad);
            int j1 = Mathf.Min(ny - 1, Mathf.CeilToInt(gv) + pad);
            int w = i1 - i0 + 1, h = j1 - j0 + 1;
            if (w < 1 || h < 1) { return false; }

            float[] sh = field.surfH;
            float[] dep = field.depth;

            float[] top = new float[w * h];
            float[] strs = new float[w * h];
            // The height band rejects samples far above or below the hit point, e.g. r = 1, cell =
            // 0.25 gives 2.0, so a sheet on another level under the brush is left alone.
            float band = r * 1.5f + cell * 2f;
            for (int j = j0; j <= j1; j++) {
                for (int i = i0; i <= i1; i++) {
                    int c = j * nx + i, lc = (j - j0) * w + (i - i0);
                    // Top is filled for every window sample, including invalid ones, so neighbours
                    // always read a defined height.
                    top[lc] = sh[c] + dep[c];
                    if (!rim.valid[c]) { continue; }    // never pull depth in from outside the snow sheet
                    float dx = (i - gu) * cell, dz = (j - gv) * cell;
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);
                    if (dist > r || Mathf.Abs(top[lc] - up) > band) { continue; }
                    // Example: at dist/r = 0.7 the clamp gives 0.5, smoothstep 0.5, strength f =
                    // 0.5; at 0.4 or less f is 1, at the rim 0.
                    float f = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist / r - 0.4f) / 0.6f));
                    strs[lc] = f * Mathf.Clamp01(strength);
                }
            }

            // The larger the brush (in cells), the more relaxation passes: a tiny brush settles
            // over a couple of passes, a big brush over many.
            int passes = Mathf.Clamp(Mathf.RoundToInt(rCells * 0.5f), 2, Mathf.Max(2, maxPasses));
            float[] next = new float[top.Length];
            for (int pass = 0; pass < passes; pass++) {
                // Each pass reads only the previous top and writes next, so the update order
                // within a pass does not bias the result.
                System.Array.Copy(top, next, top.Length);
                for (int j = j0; j <= j1; j++) {
                    for (int i = i0; i <= i1; i++) {
                        int lc = (j - j0) * w + (i - i0);
                        if (strs[lc] <= 0f) { continue; }
                        int c = j * nx + i;
                        // The sample itself weighs 1, edge neighbours 1 and diagonals 0.7; a
                        // sample with no joined neighbours keeps its height.
                        float avg = top[lc], wsum = 1f;
                        for (int dj = -1; dj <= 1; dj++) {
                            for (int di = -1; di <= 1; di++) {
                                if (di == 0 && dj == 0) { continue; }
                                int ii = i + di, jj = j + dj;
                                // Neighbours outside the window are skipped, which slightly
                                // weakens smoothing at a clipped window edge.
                                if (ii < i0 || jj < j0 || ii > i1 || jj > j1) { continue; }
                                int nc = jj * nx + ii;
                                // only relax against neighbours the rendered mesh actually joins
                                // to this one — a gap sample is not a witness
                                if (!rim.Joined(c, nc)) { continue; }
                                float wn = (di == 0 || dj == 0) ? 1f : 0.7f;
                                avg += top[(jj - j0) * w + (ii - i0)] * wn;
                                wsum += wn;
                            }
                        }
                        next[lc] = Mathf.Lerp(top[lc], avg / wsum, strs[lc]);
                    }
                }
                // After the swap, top holds the latest pass, which the write-back reads.
                float[] swap = top; top = next; next = swap;
            }

            // Write back the bounded result, only over snow and only where it changed.
            bool changed = false;
            for (int j = j0; j <= j1; j++) {
                for (int i = i0; i <= i1; i++) {
                    int lc = (j - j0) * w + (i - i0);
                    if (strs[lc] <= 0f) { continue; }
                    int c = j * nx + i;
                    // Depth is clamped at zero so smoothing can never push the snow top below the
                    // ground surface.
                    float nd = Mathf.Max(0f, top[lc] - sh[c]);
                    // Changes under 1e-7 are ignored so a settled area does not bump the version
                    // on every dab.
                    if (Mathf.Abs(nd - dep[c]) > 1e-7f) {
                        dep[c] = nd;
                        changed = true;
                    }
                }
            }

            if (changed) {
                field.version++;
                smoothDabs++;
            }
            return changed;
        }

        #endregion
    }
