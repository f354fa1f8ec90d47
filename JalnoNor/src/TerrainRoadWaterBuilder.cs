/*
 * Appends the water surface for one road to a shared mesh buffer and returns how many triangles it
 * added. For each curve segment whose two ends are both paved, Row writes a row of Across+1
 * vertices across the water at each end, and the quads between the rows become triangles wound to
 * face up (+z). Each segment writes its own pair of rows, so neighbouring segments share no
 * vertices. When a colour list is given, its grey fades from 0 at the water's edges to 1 at the
 * centre.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Builds the water surface of a road: one row of verts across the water
/// at each curve point, joined segment by segment along the road.</summary>
public static class TerrainRoadWaterBuilder
{
    /// <summary>
    /// Quads across the water; each row has Across+1 = 5 vertices.
    /// </summary>
    public const int Across = 4;

    public static int Build(TerrainRoad road, TerrainRoadDesign d, TerrainRoadMeshBuffer buf, List<Color> colors)
    {
        TerrainRoadCurve r = road.curve;
        if (r == null || !r.Usable()) return 0;
        float half = road.HalfPaved(d), depth = road.WaterDepth(d);
        float bankDepth = depth + d.waterFreeboard;
        // The water is narrowed by depth over bank depth; for example, half 4, depth 1 and
        // freeboard 1 give 4*1/2 = 2. The Max keeps the division off zero.
        float waterHalf = half * depth / Mathf.Max(0.001f, bankDepth);
        // The water's full width, at least 0.5, serves as the length of one texture repeat along
        // the road.
        float foamWidth = Mathf.Max(0.5f, 2f * waterHalf);
        int before = buf.TriangleCount;
        for (int count = r.SegmentCount, n = 0; n < count; n++)
        {
            int next = r.Next(n);
            if (r.noPave[n] || r.noPave[next]) continue;
            // On a closed road the last segment wraps to point 0 but uses the total length, so v
            // keeps rising instead of jumping back to 0.
            float sv = r.s[n], sv1 = r.closed && next == 0 ? r.length : r.s[next];
            int i0 = buf.verts.Count;
            Row(buf, colors, r, n, sv, waterHalf, foamWidth);
            Row(buf, colors, r, next, sv1, waterHalf, foamWidth);
            // The second row starts Across+1 vertices after the first.
            int a0 = i0, b0 = i0 + Across + 1;
            for (int j = 0; j < Across; j++)
            {
                int A0 = a0 + j, A1 = a0 + j + 1, B1 = b0 + j + 1, B0 = b0 + j;
                // The z sign of the quad's cross product tells which winding makes it face +z; the
                // other order is used when it is negative.
                Vector3 came = Vector3.Cross(buf.verts[A1] - buf.verts[A0], buf.verts[B1] - buf.verts[A0]);
                if (came.z >= 0f) { buf.tris.Add(A0); buf.tris.Add(A1); buf.tris.Add(B1); buf.tris.Add(A0); buf.tris.Add(B1); buf.tris.Add(B0); }
                else { buf.tris.Add(A0); buf.tris.Add(B1); buf.tris.Add(A1); buf.tris.Add(A0); buf.tris.Add(B0); buf.tris.Add(B1); }
            }
        }
        return buf.TriangleCount - before;
    }

    static void Row(TerrainRoadMeshBuffer buf, List<Color> colors, TerrainRoadCurve c, int i, float sv, float half, float width)
    {
        Vector2 t = c.tan[i];
        // The tangent turned a quarter turn clockwise, pointing across the road.
        Vector2 n = new Vector2(t.y, -t.x);
        for (int j = 0; j <= Across; j++)
        {
            // u runs 0..1 across the row, and off runs from -half to +half metres from the centre
            // line.
            float u = j / (float)Across, off = Mathf.Lerp(-half, half, u);
            buf.verts.Add(new Vector3(c.pos[i].x + n.x * off, c.pos[i].y + n.y * off, c.z[i]));
            buf.normals.Add(new Vector3(0f, 0f, 1f));
            // uv repeats along the road every width metres; uvs1 keeps the raw offset and
            // distance, and uvs2 the tangent.
            buf.uvs.Add(new Vector2(u, sv / width));
            buf.uvs1.Add(new Vector2(off, sv));
            buf.uvs2.Add(t);
            // 0 at both edges and 1 at the centre; for example, u = 0.25 gives 0.5.
            float across = 1f - Mathf.Abs(u * 2f - 1f);
            if (colors != null) colors.Add(new Color(across, across, across, 1f));
        }
    }
}
