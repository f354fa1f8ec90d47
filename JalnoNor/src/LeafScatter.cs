using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Leaves mode: plants each leaf as a small curved grid of triangles on the
/// snow surface. Every leaf gets its own place, size, tilt, curl and droop,
/// and samples its own loose-leaf atlas cell, shaped by that cell's leaf type.
/// </summary>
public class LeafScatter : MonoBehaviour
{
    public LeafLook look;                 // supplies the dead-leaf scale, density, cap, OPTIONS
    public int stations = 7;              // along a leaf, base to tip
    public int across = 5;                // across its width (odd keeps the middle)
    public float minDepthLeaves = 0.25f;  // snow depth, in leaf sizes, for full cover
    public float maxTiltDeg = 22f;        // how far from straight up a leaf's flat side lies
    public float lumpLeaves = 3.5f;       // lump wavelength, in leaf sizes
    public int lastLeaves;
    public int lastTriangles;
    public bool capped;
    public int lastBuildMs;

    /// <summary>
    /// The LUMPS slider: scales each cell's depth by a two-octave noise field,
    /// so the litter gathers unevenly instead of lying as an even sheet.
    /// </summary>
    public void ApplyLumps(SnowField f, bool[] ok, float[] d)
    {
        if (look == null || f == null || d == null || look.lumps <= 0f) return;
        // The leaf size in model units is never taken below one cell, so the noise step per cell
        // stays bounded for tiny leaves.
        float leafM = Mathf.Max(f.cell, look.leafSize * f.modelSize);
        float station = f.cell / (leafM * Mathf.Max(0.5f, lumpLeaves));
        float amt = Mathf.Clamp01(look.lumps);
        // The seed picks the noise offsets, so each Reseed moves the lumps as well as the leaves.
        float phase = look.seed % 997 * 13.17f + 3.1f, phase2 = look.seed % 991 * 7.31f + 8.7f;
        int nx = f.nx, ny = f.ny;
        for (int k = 0; k < nx * ny; k++)
        {
            if (!ok[k] || d[k] <= 0f) continue;
            int i = k % nx, j = k / nx;
            float a = Mathf.PerlinNoise(i * station + phase, j * station + phase2);
            float b = Mathf.PerlinNoise(i * station * 2.3f + phase2, j * station * 2.3f + phase);
            // The mix spans roughly -0.5..0.5; at full lumps the depth scales between about 0.2
            // and 1.8 and is floored at zero.
            float nz = a * 0.7f + b * 0.3f - 0.5f;
            d[k] = Mathf.Max(0f, d[k] * (1f + amt * nz * 1.6f));
        }
    }

    public void BuildLeaves(SnowField f, SnowRim r, float[] d, bool[] ok, float lift,
                            List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs, List<int> tris)
    {
        lastLeaves = 0;
        lastTriangles = 0;
        capped = false;
        if (look == null || f == null || d == null || look.loose <= 0f) return;
        Stopwatch sw = Stopwatch.StartNew();

        int nx = f.nx, ny = f.ny, n = nx * ny;
        float cell = f.cell;
        float leafM = Mathf.Max(cell * 0.5f, look.leafSize * f.modelSize);
        float area = 0.3f * leafM * leafM;     // mean fingerprint area
        // Expected leaves per cell at full cover: looseness times 1.3 cell areas over one mean
        // leaf footprint.
        float per = look.loose * 1.3f * cell * cell / area;
        // Cover ramps 0 => full as a cell's snow deepens - a bare spot stays bare.
        float minDepth = Mathf.Max(1e-6f, leafM * minDepthLeaves);

        // ---- global leaf cap, so "more" never means "too many leaves to draw" ----
        double target = 0;
        // The expected total is summed first so the density can be scaled down uniformly instead
        // of the cap cutting off cells late in the scan.
        for (int k = 0; k < n; k++)
            if (ok[k] && d[k] > 0f) target += per * Cover(d[k], minDepth);
        if (target <= 0) return;
        float keep = 1f;
        int cap = Mathf.Max(1, look.maxLeaves);
        if (target > cap) { keep = (float)(cap / target); capped = true; }
        float scatter = per * keep;
        // Each cell makes up to 6 trials; at most one leaf per trial, so chance times S reproduces
        // the scaled density, up to 6 leaves a cell.
        int S = Mathf.Clamp(Mathf.CeilToInt(scatter), 1, 6);   // leaves scattered per trial
        float chance = scatter / S;                            // scatter x (S x chance) ~= 1

        // Across is forced odd, e.g. 4 becomes 5, so a middle column lies on the leaf's centre
        // line.
        int L = Mathf.Max(3, stations), A = Mathf.Max(3, across | 1);
        Vector3[] P = new Vector3[L * A];
        uint seed = (uint)look.seed;
        float tilt = maxTiltDeg;

        for (int k = 0; k < n; k++)
        {
            if (!ok[k] || d[k] <= 0f) continue;
            float cover = Cover(d[k], minDepth);
            if (cover <= 0f) continue;
            int i = k % nx, j = k / nx;
            for (int t = 0; t < S; t++)
            {
                // The generator is reseeded from cell, trial and seed, so each leaf is the same
                // across rebuilds whatever the order or count of earlier leaves.
                rng = Hash((uint)k, (uint)t, seed);
                if (Rnd() >= chance * cover) continue;
                // The hard cap still holds even when the scaled estimate is exceeded by chance.
                if (lastLeaves >= cap) break;

                float fi = i + (Rnd() - 0.5f), fj = j + (Rnd() - 0.5f);
                float dTop = TopAt(f, r, ok, d, k, fi, fj);
                Vector3 up = SlopeUp(f, r, ok, d, k);
                float a0 = Rnd() * Mathf.PI * 2f;
                Vector3 outPoint = f.axisU * Mathf.Cos(a0) + f.axisV * Mathf.Sin(a0);
                Vector3 spin = outPoint;
                Vector3 tang = spin - up * Vector3.Dot(spin, up);
                // Falls back to the U axis when the random direction is almost parallel to the
                // slope normal.
                if (tang.sqrMagnitude < 1e-10f) tang = f.axisU;
                tang.Normalize();
                Vector3 fN = Quaternion.AngleAxis((Rnd() - 0.5f) * 2f * tilt, tang) * up;
                Vector3 bitan = Vector3.Cross(fN, tang).normalized;

                int type = Mathf.Min(15, (int)(Rnd() * 16f));
                int leafType = look.atlasTypes[type % look.atlasTypes.Length];
                float ratio = LeafLitterPattern.Ratio(leafType);
                // Each leaf is a little bigger or smaller than the average one.
                float size = leafM * Mathf.Lerp(0.75f, 1.25f, Rnd());
                float roll = Mathf.Lerp(0.05f, 0.45f, Rnd());     // the leaf's own arc, across its width
                float drape = (Rnd() - 0.35f) * 0.25f;            // the tip leans over as the leaf drapes
                // Raising by twice the lift plus 2% of the size keeps the leaf above the snow mesh
                // to avoid z-fighting.
                Vector3 cpt = f.PointAtF(fi, fj, dTop + lift * 2f + size * 0.02f);

                int vBase = verts.Count;
                for (int ls = 0; ls < L; ls++)
                {
                    float s = ls / (float)(L - 1);
                    float halfL = LeafLitterPattern.HalfWidth(leafType, s) * ratio * 0.5f * size;
                    float along = (s - 0.5f) * size;       // base to tip, along tang
                    float bend = 2f * s - 1f;
                    float camber = drape * bend * bend * size; // the arc - base and tip sit down, middle lifts
                    for (int js = 0; js < A; js++)
                    {
                        float yv = -1f + 2f * js / (A - 1);           // -1 left .. +1 right across the leaf
                        float across = yv * halfL;
                        float roo = roll * yv * yv * halfL + camber;
                        Vector3 p = cpt + tang * along + bitan * across + fN * roo;
                        P[ls * A + js] = p;
                        verts.Add(p);
                        uvs.Add(LeafLitterPattern.AtlasUV(type, s, yv, leafType));
                    }
                }
                for (int ls = 0; ls < L; ls++)
                {
                    for (int js = 0; js < A; js++)
                    {
                        // Normals use central differences over the leaf grid, one-sided at the
                        // edges, and are turned to face the leaf's side of the snow.
                        Vector3 tu = P[Mathf.Min(L - 1, ls + 1) * A + js] - P[Mathf.Max(0, ls - 1) * A + js];
                        Vector3 tv = P[ls * A + Mathf.Min(A - 1, js + 1)] - P[ls * A + Mathf.Max(0, js - 1)];
                        Vector3 nn = Vector3.Cross(tu, tv);
                        if (nn.sqrMagnitude < 1e-20f) nn = fN;
                        else if (Vector3.Dot(nn, fN) < 0f) nn = -nn;
                        normals.Add(nn.normalized);
                    }
                }
                // The winding is chosen from the frame's handedness so the triangles' front faces
                // point along the leaf normal.
                bool flip = Vector3.Dot(Vector3.Cross(tang, bitan), fN) > 0f;
                for (int ls = 0; ls < L - 1; ls++)
                {
                    for (int js = 0; js < A - 1; js++)
                    {
                        int i0 = vBase + ls * A + js, i1 = i0 + A, i2 = i0 + 1, i3 = i1 + 1;
                        if (flip)
                        {
                            tris.Add(i0); tris.Add(i1); tris.Add(i3);
                            tris.Add(i0); tris.Add(i3); tris.Add(i2);
                        }
                        else
                        {
                            tris.Add(i0); tris.Add(i3); tris.Add(i1);
                            tris.Add(i0); tris.Add(i2); tris.Add(i3);
                        }
                    }
                }
                lastLeaves++;
            }
            if (lastLeaves >= cap) break;
        }
        lastTriangles = tris.Count / 3;
        lastBuildMs = (int)sw.ElapsedMilliseconds;
    }

    // depth -> how many leaves a cell of it has: smoothly from none on bare
    // ground up to the full count once the snow is minDepth deep
    static float Cover(float depth, float minD)
    {
        float t = Mathf.Clamp01(depth / minD);
        // Smoothstep: a cell at half of minDepth gets 0.5 of the full count.
        return t * t * (3f - 2f * t);
    }

    // the BASE height of a leaf scattered at a point, on the same linear surface
    // the mesh interpolates (cell centres through its corners or edges), top
    // heights - a leaf stands on what is there and sinks into a rut
    static float TopAt(SnowField f, SnowRim r, bool[] ok, float[] d, int k, float fi, float fj)
    {
        int nx = f.nx, ny = f.ny;
        // Clamping to nx - 2 and ny - 2 keeps all four corners of the bilinear patch inside the
        // grid.
        int i = Mathf.Clamp(Mathf.FloorToInt(fi), 0, nx - 2);
        int j = Mathf.Clamp(Mathf.FloorToInt(fj), 0, ny - 2);
        float ti = Mathf.Clamp01(fi - i), tj = Mathf.Clamp01(fj - j);
        float num = 0f, den = 0f;
        for (int s = 0; s < 4; s++)
        {
            int ii = i + (s & 1);
            int kk = (j + (s >> 1)) * nx + ii;
            // Only corners that are usable and joined to the leaf's own cell count, so a leaf does
            // not take height from across a break in the surface.
            if (!ok[kk] || !(kk == k || r == null || r.Joined(k, kk))) continue;
            float wgt = ((s & 1) == 1 ? ti : 1f - ti) * ((s >> 1) == 1 ? tj : 1f - tj);
            num += (f.surfH[kk] + d[kk]) * wgt;
            den += wgt;
        }
        // With no usable corner the cell's own top is used.
        return den < 1e-5f ? f.surfH[k] + d[k] : num / den;
    }

    // The snow's slope as a surface normal in world space: with h = dTop(x,z)
    // over the ground plane, n = (-dh/du, -dh/dv, 1) normalised along the
    // ground's own axes.
    static Vector3 SlopeUp(SnowField f, SnowRim r, bool[] ok, float[] d, int k)
    {
        int nx = f.nx, ny = f.ny;
        int i = k % nx, j = k / nx;
        float hk = f.surfH[k] + d[k];
        float dhdu = Grad(f, r, ok, d, k, i > 0 ? k - 1 : -1, i < nx - 1 ? k + 1 : -1, hk);
        float dhdv = Grad(f, r, ok, d, k, j > 0 ? k - nx : -1, j < ny - 1 ? k + nx : -1, hk);
        float invCell = 1f / Mathf.Max(1e-6f, f.cell);
        Vector3 raw = f.axisUp - f.axisU * (dhdu * invCell) - f.axisV * (dhdv * invCell);
        return raw.sqrMagnitude > 1e-10f ? raw.normalized : f.axisUp;
    }

    static float Grad(SnowField f, SnowRim r, bool[] ok, float[] d, int k, int lo, int hi, float hk)
    {
        bool hasL = lo >= 0 && ok[lo] && (r == null || r.Joined(k, lo));
        bool hasH = hi >= 0 && ok[hi] && (r == null || r.Joined(k, hi));
        // Central difference when both neighbours count, one-sided otherwise, and flat when the
        // cell stands alone.
        if (hasL && hasH) return ((f.surfH[hi] + d[hi]) - (f.surfH[lo] + d[lo])) * 0.5f;
        if (hasH) return (f.surfH[hi] + d[hi]) - hk;
        if (hasL) return hk - (f.surfH[lo] + d[lo]);
        return 0f;
    }

    uint rng;
    float Rnd()
    {
        rng = rng * 1664525u + 1013904223u;
        uint h = (rng ^ (rng >> 15)) * 2246822519u;
        // The top 24 bits become a float in 0..1, never reaching 1, so the (int)(Rnd() * 16) in
        // BuildLeaves stays below 16.
        return ((h ^ (h >> 13)) & 0xFFFFFFu) / 16777216f;
    }

    static uint Hash(uint a, uint b, uint c)
    {
        uint h = a * 374761393u + b * 668265263u + c * 1274126177u + 2654435769u;
        h = (h ^ (h >> 13)) * 1274126177u;
        return h ^ (h >> 16);
    }
}
