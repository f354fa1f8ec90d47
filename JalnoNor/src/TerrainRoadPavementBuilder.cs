using UnityEngine;

// Road pavement builder: appends the paved strip along a road's curve to a
// TerrainRoadMeshBuffer and returns the number of triangles added.
public static class TerrainRoadPavementBuilder
{
    public const int Across = 4;       // quad strips across the width

    /// <summary>
    /// Requires a curve that reports Usable; otherwise adds nothing and returns 0.
    /// </summary>
    public static int Build(TerrainRoad road, TerrainRoadDesign d,
                            TerrainRoadMeshBuffer buf)
    {
        TerrainRoadCurve c = road.curve;
        if (c == null || !c.Usable()) return 0;
        float half = road.HalfPaved(d);
        // Dash cycle is held at least 1 metre so the V coordinate never divides by zero or blows
        // up.
        float cycle = Mathf.Max(1f, d.dashCycle);
        int tri0 = buf.TriangleCount;

        // SEGMENT-wise: kept segments only, so a mid-road gap is a real gap.
        for (int seg = 0, n = c.SegmentCount; seg < n; seg++)
        {
            int j = c.Next(seg);
            // A segment is skipped when either end is marked no-pave, leaving a true hole in the
            // mesh.
            if (c.noPave[seg] || c.noPave[j]) continue;
            // The half-width U offset selects the other half of the texture for segments with no
            // stripe.
            float sp = (c.noStripe[seg] || c.noStripe[j]) ? 0.5f : 0f;
            float v0 = c.s[seg];
            // On a closed curve the wrap segment ends at the full length rather than s[0] = 0, so
            // V keeps rising.
            float v1 = c.closed && j == 0 ? c.length : c.s[j];
            // Grade of the segment; the tiny floor guards against zero-length segments.
            float dzds = (c.z[j] - c.z[seg]) / Mathf.Max(0.0001f, v1 - v0);
            int at = buf.verts.Count;
            AddRow(buf, c, seg, v0, half, sp, cycle, dzds, d);
            AddRow(buf, c, j, v1, half, sp, cycle, dzds, d);
            int rowV1 = at + Across + 1;
            for (int k = 0; k < Across; k++)
            {
                int a = at + k, b = at + k + 1, cc = rowV1 + k + 1, dd = rowV1 + k;
                // Winding follows the sign of the quad's z normal so triangles always face +z even
                // when the tangent flips.
                if (Vector3.Cross(buf.verts[b] - buf.verts[a],
                                  buf.verts[cc] - buf.verts[a]).z >= 0f)
                {
                    buf.tris.Add(a); buf.tris.Add(b); buf.tris.Add(cc);
                    buf.tris.Add(a); buf.tris.Add(cc); buf.tris.Add(dd);
                }
                else
                {
                    buf.tris.Add(a); buf.tris.Add(cc); buf.tris.Add(b);
                    buf.tris.Add(a); buf.tris.Add(dd); buf.tris.Add(cc);
                }
            }
        }
        return buf.TriangleCount - tri0;
    }

    // One row of Across + 1 vertices across the paved width, crowned by the cross slope.
    // U = u0 + half the cross position; V = sv / cycle along the road.
    static void AddRow(TerrainRoadMeshBuffer buf, TerrainRoadCurve c, int i, float sv, float hp, float u0,
                              float cycle, float dzds, TerrainRoadDesign d)
    {
        // Side points to the right of the tangent, so k = 0 is the left edge at -hp.
        Vector2 nn = c.tan[i];
        Vector3 tan = new Vector3(nn.x, nn.y, 0f);
        Vector3 side = new Vector3(nn.y, -nn.x, 0f);
        float cs = c.crown[i];
        for (int k = 0; k <= Across; k++)
        {
            float along = Mathf.Lerp(-hp, hp, k / (float)Across);
            // Each vertex drops by crossSlope times crown times its distance from the centreline.
            float dz = c.z[i] - d.crossSlope * cs * Mathf.Abs(along);
            Vector3 p = new Vector3(c.pos[i].x + side.x * along, c.pos[i].y + side.y * along, dz);
            float e = -d.crossSlope * cs * Mathf.Sign(along);
            // k == 2 is the centre vertex only while Across is 4.
            if (k == 2) e = 0f;                   // flat centre strip
            // The normal tilts against the grade along the road and against the crown slope across
            // it.
            Vector3 nm = (new Vector3(0f, 0f, 1f) - tan * dzds - side * e).normalized;
            buf.verts.Add(p);
            buf.normals.Add(nm);
            buf.uvs.Add(new Vector2(u0 + 0.5f * (k / (float)Across), sv / cycle));
        }
    }
}
