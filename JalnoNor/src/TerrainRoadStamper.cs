using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Deterministic roadbed stamping straight into the local height[] field, recomputed from the
/// ORIGINAL base for the affected rect plus the rect stamped by the previous pass.
/// Each cell is owned by the road whose carried edge lies nearest to it.
/// </summary>
public static class TerrainRoadStamper {
    /// <summary>Recompute the local grid from base; then Stamp. Pavement only changes the
    /// surface lift of each road. Returns cells written this pass.</summary>
    public static int Stamp(List<TerrainRoad> roads, TerrainRoadSpace sp, float[] baseField,
            TerrainBuilderField field, TerrainRoadDesign d, bool pavementOn, int[] stamped) {
        if (sp == null || field == null || !field.HasField() || baseField == null
            || baseField.Length != field.height.Length) return 0;
        int w = sp.w, h = sp.h;

        // === 1. affected rect, from the road bounds ===
        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int r = 0; r < roads.Count; r++) {
            var road = roads[r];
            if (road == null || road.curve == null || !road.curve.Usable()) continue;
            road.curve.PlanBounds(road.HalfPaved(d) + Mathf.Max(road.curve.maxReach, 2f) + 2f, out var lo, out var hi);
            sp.MetersToGrid(lo, out float gx0, out float gy0);
            sp.MetersToGrid(hi, out float gx1, out float gy1);
            minX = Mathf.Min(minX, Mathf.FloorToInt(Mathf.Min(gx0, gx1)));
            maxX = Mathf.Max(maxX, Mathf.CeilToInt(Mathf.Max(gx0, gx1)));
            minY = Mathf.Min(minY, Mathf.FloorToInt(Mathf.Min(gy0, gy1)));
            maxY = Mathf.Max(maxY, Mathf.CeilToInt(Mathf.Max(gy0, gy1)));
        }
        minX = Mathf.Max(0, minX); minY = Mathf.Max(0, minY); maxX = Mathf.Min(w - 1, maxX); maxY = Mathf.Min(h - 1, maxY);
        bool any = maxX >= minX && maxY >= minY;
        // An empty road set gives an inverted rect, so only the previous pass's rect gets
        // restored.
        int rx0 = any ? minX : w, ry0 = any ? minY : h, rx1 = any ? maxX : -1, ry1 = any ? maxY : -1;
        // The rect stamped by the previous pass is merged in so cells a moved or deleted road left
        // behind return to base as well.
        if (stamped != null && stamped.Length == 4 && stamped[2] >= stamped[0] && stamped[3] >= stamped[1]) {
            rx0 = Mathf.Min(rx0, stamped[0]); ry0 = Mathf.Min(ry0, stamped[1]);
            rx1 = Mathf.Max(rx1, stamped[2]); ry1 = Mathf.Max(ry1, stamped[3]);
        }
        rx0 = Mathf.Max(0, rx0); ry0 = Mathf.Max(0, ry0);
        rx1 = Mathf.Min(w - 1, rx1); ry1 = Mathf.Min(h - 1, ry1);
        var arr = field.height;
        if (rx1 >= rx0 && ry1 >= ry0) {
            for (int j = ry0; j <= ry1; j++) {
                int row = j * w;
                // Every cell is rebuilt from the untouched base, never from the last result, so
                // repeated passes give the same heights.
                for (int i = rx0; i <= rx1; i++) arr[row + i] = baseField[row + i]; // restore the unstamped base
            }
        }
        if (stamped != null && stamped.Length == 4) {
            // Records only this pass's road rect for the next call; an empty pass stores the
            // inverted 0,0,-1,-1 so nothing is merged next time.
            stamped[0] = any ? minX : 0; stamped[1] = any ? minY : 0; stamped[2] = any ? maxX : -1; stamped[3] = any ? maxY : -1;
        }

        int written = 0;
        if (any) {
            int rcols = maxX - minX + 1, rrows = maxY - minY + 1;
            int rn = rcols * rrows;
            var cOff = new float[rn];
            var cZ = new float[rn];
            var cEdge = new float[rn];
            var cRoad = new short[rn];
            // cOff holds the smallest edge distance seen so far per cell; MaxValue means no road
            // has claimed it yet.
            for (int i = 0; i < rn; i++) { cOff[i] = float.MaxValue; cRoad[i] = -1; }
            var colX = new float[rcols];
            var rowY = new float[rrows];
            for (int i = 0; i < rcols; i++) colX[i] = sp.ColumnMeters(minX + i);
            for (int j = 0; j < rrows; j++) rowY[j] = sp.RowMeters(minY + j);

            // wing horizon: how far beyond the carried edge a bridge limb still grades.
            float wingHorizon = d.barrierBase + 0.3f;

            // The owning road index is stored in a short, so roads past index 32766 are never
            // stamped.
            for (int q = 0; q < roads.Count && q < 32767; q++) {
                var road = roads[q];
                if (road == null || road.curve == null || !road.curve.Usable()) continue;
                var c = road.curve;
                int nPos = c.Count;
                float half = road.HalfPaved(d);                 // carried = not yet cut/filled
                float lift = road.SurfaceLift(d, pavementOn);   // structure above this roadbed
                var reach = c.reach;                            // resolved ramp length per vertex
                int nSeg = c.SegmentCount;
                for (int s = 0; s < nSeg; s++) {
                    int s1 = c.Next(s);
                    // a segment that rides structure carries its own surface: no bed beneath it.
                    if (c.structure[s] || c.structure[s1]) continue;
                    // next to a structure segment, cells past the shared end are left to the structure.
                    bool aProf = (c.closed || s > 0) && c.structure[(s - 1 + nPos) % nPos];
                    bool bProf = (c.closed || s1 < nPos - 1) && c.structure[c.Next(s1)];
                    float radius = Mathf.Max(reach[s], reach[s1]);
                    float halfReach = half + radius;            // outer grading edge from the centerline
                    Vector2 A = c.pos[s], B = c.pos[s1];
                    Vector2 dir = B - A;
                    float len2 = dir.sqrMagnitude;
                    // A zero-length segment would divide by zero in the projection below.
                    if (len2 < 1e-10f) continue;
                    sp.MetersToGrid(Vector2.Min(A, B) - new Vector2(halfReach, halfReach), out float gxa, out float gya);
                    sp.MetersToGrid(Vector2.Max(A, B) + new Vector2(halfReach, halfReach), out float gxb, out float gyb);
                    int i0 = Mathf.Max(minX, Mathf.FloorToInt(Mathf.Min(gxa, gxb)));
                    int i1 = Mathf.Min(maxX, Mathf.CeilToInt(Mathf.Max(gxa, gxb)));
                    int j0 = Mathf.Max(minY, Mathf.FloorToInt(Mathf.Min(gya, gyb)));
                    int j1 = Mathf.Min(maxY, Mathf.CeilToInt(Mathf.Max(gya, gyb)));
                    if (i1 < i0 || j1 < j0) continue;

                    float segCut = c.cutDist[s];          // cut distance, wing trigger and clip
                    float wing = c.cutWing[s];            // window come from the end with the
                    Vector2 segCP = c.cutPoint[s];        // smaller cut distance
                    Vector2 segCI = c.cutInto[s];
                    if (c.cutDist[s1] < segCut) { segCut = c.cutDist[s1]; wing = c.cutWing[s1];
                        segCP = c.cutPoint[s1]; segCI = c.cutInto[s1]; }
                    bool wingOn = segCut < wing;          // bridge limb at this section
                    // Cut distances of 5e8 or more count as no cut, which turns off the clip
                    // half-plane test.
                    bool segCut2 = segCut < 5e8f;
                    float zA = c.z[s], zB = c.z[s1];      // per-vertex grade
                    float crA = c.crown[s], crB = c.crown[s1];

                    float inv = 1f / len2;
                    for (int j = j0; j <= j1; j++) {
                        float pyRow = rowY[j - minY];
                        int rowBase = (j - minY) * rcols;
                        for (int i = i0; i <= i1; i++) {
                            float px = colX[i - minX];
                            float vx = px - A.x, vy = pyRow - A.y;
                            float t = (vx * dir.x + vy * dir.y) * inv;   // unclamped, measured
                            // Cells projecting past an end that joins a structure segment are
                            // skipped so the bed stops where the structure begins.
                            if ((t < 0f && aProf) || (t > 1f && bProf)) continue;
                            // Cells on the cutInto side of the cut point are clipped away.
                            if (segCut2 && (px - segCP.x) * segCI.x + (pyRow - segCP.y) * segCI.y > 0f) continue;
                            float tc = t < 0f ? 0f : t > 1f ? 1f : t;
                            float nx = vx - dir.x * tc, ny = vy - dir.y * tc;
                            float dist = Mathf.Sqrt(nx * nx + ny * ny);
                            float e = dist - half;                       // > 0 = beyond the carried edge
                            if (e > radius) continue;                    // outside the road: untouched
                            // On a bridge limb the grading stops at the wing horizon plus a flare
                            // that widens with the cut distance.
                            if (wingOn && e > wingHorizon + segCut * d.wingwallFlare) continue;

                            int t2 = rowBase + (i - minX);
                            // Strictly nearer wins; on a tie the road or segment processed first
                            // keeps the cell.
                            if (e >= cOff[t2]) continue;                 // a nearer road already owns the cell
                            cOff[t2] = e;
                            cEdge[t2] = e;
                            cRoad[t2] = (short)q;
                            float bedZ = zA + (zB - zA) * tc;
                            float crown = crA + (crB - crA) * tc;
                            // Crown fall grows with distance out to the paved half-width and holds
                            // level beyond it, then the surface lift is taken off to reach the
                            // bed.
                            cZ[t2] = bedZ - d.crossSlope * crown * Mathf.Min(dist, half) - lift;
                        }
                    }
                }
            }

            for (int j = 0; j < rrows; j++) {
                int row = (minY + j) * w;
                for (int i = 0; i < rcols; i++) {
                    int k = j * rcols + i;
                    short owner = cRoad[k];
                    if (owner < 0) continue;
                    int cell = row + minX + i;
                    var road = roads[owner];
                    // The section is graded against the base ground, never against heights another
                    // road wrote this pass.
                    float ground = sp.LocalToMeters(baseField[cell]);
                    float target = CrossSection(road, cEdge[k], cZ[k], ground, d);
                    target = RoughCut(road, cEdge[k], cZ[k], ground, target, colX[i], rowY[j], d);
                    field.SetCell(cell, sp.MetersToLocal(target));
                    written++;
                }
            }
        }
        if (rx1 >= rx0 && ry1 >= ry0) field.MarkDirtyRect(rx0, ry0, rx1, ry1);
        // Recomputed over the whole field because fills can rise above every base cell.
        field.RecomputeRange(); // exact bounds: road fills can exceed every base cell
        return written;
    }

    /// <summary>Roughens a cut face with two octaves of Perlin noise plus a smoothed ledge
    /// pattern keyed to the section height. Fills, the pad and shallow cuts stay as they are;
    /// the result never drops below the bed nor rises above natural ground.</summary>
    public static float RoughCut(TerrainRoad road, float e, float rz, float ground, float hm, float mx, float my, TerrainRoadDesign d) {
        // The exact pad (e <= 0) and a zero roughness are returned unchanged.
        if (d.cutRoughness <= 0f || e <= 0f) return hm;       // e==0 is the exact pad
        // A 5 cm margin treats nearly flush sections as fills so they are not roughened.
        if (ground <= hm + 0.05f) return hm;                  // a fill: no rock face to roughen
        float maxCut = hm - rz;                               // the section's cut depth
        if (maxCut <= 0f) return hm;
        // Roughness fades in over the first 1.5 m of cut depth; a 0.75 m cut gets half strength.
        float blend = Mathf.Clamp01(maxCut / 1.5f);           // no roughness on a shallow ditch bank
        float scale = Mathf.Max(0.5f, d.cutRoughScale);       // metres: noise wavelength
        float n1 = Mathf.PerlinNoise(mx / scale + 17.3f, my / scale + 41.7f);
        float baseScale = scale * 0.35f;
        float n2 = Mathf.PerlinNoise(mx / baseScale + 3.1f, my / baseScale + 9.4f);
        // Weights 0.65 and 0.35 sum to 1, so the mix stays in [0,1] before it is mapped to [-1,1].
        float n = (n1 * 0.65f + n2 * 0.35f - 0.5f) * 2f;     // [-1,1]
        float ledgeSpacing = Mathf.Max(0.5f, d.cutLedgeSpacing);
        float f = Mathf.PerlinNoise(hm / ledgeSpacing + 5.5f, (mx + my) * 0.03f + 2.2f);
        // cubic-smooth the ledge phase
        f = f * f * (3f - 2f * f);
        float delta = d.cutRoughness * (n + (f - 0.5f)) * blend;
        // Roughness moves the sample distance along the section instead of offsetting height, so
        // the face keeps its slope shape.
        float endDepth = Mathf.Max(0f, e + delta);
        float shaped = CrossSection(road, endDepth, rz, ground, d);
        // The result always lies between the bed height and natural ground.
        return Mathf.Min(ground, Mathf.Max(rz, shaped)); // pad is the floor, ground the ceiling
    }

    /// <summary>Cross-section target height for the point exactly <c>e</c> meters beyond the
    /// carried edge, blended to natural ground across the last 20 percent of the reach
    /// (the road's edge reach for a fill, at least cutReach otherwise).</summary>
    public static float CrossSection(TerrainRoad road, float e, float rz, float ground, TerrainRoadDesign d) {
        if (e <= 0f) return rz;
        float target = CrossSectionRaw(road, e, rz, ground, d);  // the carrier's OWN section
        bool isFill = target > ground;
        // Fills blend over the road's edge reach; cuts over at least cutReach.
        float reach = Mathf.Max(0.01f, isFill ? road.EdgeReach(d) : Mathf.Max(road.EdgeReach(d), d.cutReach));
        float blendFrom = reach * 0.8f;
        if (e > blendFrom) {
            // With reach 10 the blend starts at 8 m and reaches ground at 10 m; smoothstep eases
            // both ends.
            float q = Mathf.Clamp01((e - blendFrom) / (reach - blendFrom));
            q = q * q * (3f - 2f * q);
            target = Mathf.Lerp(target, ground, q);  // ramp back to natural ground
        }
        return target;
    }

    /// <summary>The raw section by edge type, before the ground ramp-back.</summary>
    public static float CrossSectionRaw(TerrainRoad road, float e, float rz, float ground, TerrainRoadDesign d) {
        if (e <= 0f) return rz; // the paved-extent pad itself
        float cutRun = Mathf.Max(0.1f, d.cutSlopeRun);
        float fillRun = Mathf.Max(0.1f, d.sideSlopeRun);
        int type = road.edge;
        switch (type) {
            case 0: // no edge design
                if (ground >= rz) return Mathf.Min(ground, rz + e / cutRun); // hill above: cut back into it
                // ground below: blend smoothly from the bed down to the ground
                float noneBlend = Mathf.Clamp01(e / Mathf.Max(0.05f, d.noneBlend));
                noneBlend = noneBlend * noneBlend * (3f - 2f * noneBlend);
                return Mathf.Lerp(rz, ground, noneBlend);
            case 2: { // ditch
                float depth = Mathf.Max(0.05f, d.gutterDepth);
                float fore = d.foreslopeRun * depth;
                // Foreslope falls 1 m per foreslopeRun metres until the gutter depth is reached.
                if (e <= fore) return rz - e / Mathf.Max(0.1f, d.foreslopeRun);
                if (e <= fore + d.gutterBottom) return rz - depth;
                float backDist = e - fore - d.gutterBottom;
                float floor = rz - depth;
                // Ground below the gutter floor is met by a fill slope down from the floor.
                if (ground < floor) return Mathf.Max(ground, floor - backDist / fillRun);
                float backRun = Mathf.Max(0.1f, d.backslopeRun);
                float transitionRun = backRun * 1f;                      // back slope, then the cut slope
                // The back slope rises over its own run, then the steeper or shallower cut slope
                // takes over until ground is met.
                float meetDist = backDist <= transitionRun
                    ? backDist / backRun
                    : transitionRun / backRun + (backDist - transitionRun) / cutRun;
                return Mathf.Min(ground, floor + meetDist);
            }
            default: // flat-top bench
                if (ground >= rz) return Mathf.Min(ground, rz + e / cutRun); // hill above: bench back into it
                return Mathf.Max(ground, rz - e / fillRun); // hill below: fill slope down to the ground
        }
    }
}
