using System;
using System.Collections.Generic;
using UnityEngine;

/// Welds coincident vertex positions within a <see cref="PrintSliceMesh"/> into one node each.
///
/// Charting splits UVs at every seam, so the raw mesh has the same 3D point emitted once
/// per atlas island that touches it. The displacement map and the selective solidifier
/// both work per projected texel, so feeding them the unwelded mesh makes every slice
/// exist several times over.
///
/// Welding is done by position alone and only MERGES: every triangle corner is re-pointed
/// at the surviving node, but no node is removed, so the per-corner UVs are untouched.
public static class PrintSliceWeld
{
    /// Merges coincident positions. Tolerance is relative to the mesh size (2e-6 of its
    /// longest extent), so coincidence is judged by where the model actually is rather
    /// than how it happens to be scaled.
    public static void Weld(PrintSliceMesh m)
    {
        // The weld is rebuilt from scratch, so any earlier mapping is discarded. An empty mesh
        // leaves all three empty with zero points.
        int count = m.pos.Count;
        m.point.Clear();
        m.pointPos.Clear();
        m.pointCount = 0;
        if (count == 0) return;

        // Bounds, for the relative tolerance.
        Vector3 mn = m.pos[0];
        Vector3 mx = m.pos[0];
        for (int i = 1; i < count; i++)
        {
            Vector3 p = m.pos[i];
            if (p.x < mn.x) mn.x = p.x;
            if (p.y < mn.y) mn.y = p.y;
            if (p.z < mn.z) mn.z = p.z;
            if (p.x > mx.x) mx.x = p.x;
            if (p.y > mx.y) mx.y = p.y;
            if (p.z > mx.z) mx.z = p.z;
        }
        float extent = Mathf.Max(mx.x - mn.x, Mathf.Max(mx.y - mn.y, mx.z - mn.z));
        // A mesh whose points all coincide has zero extent. Falling back to 1 keeps the cell size
        // finite, and every point then lands in one node.
        if (extent <= 0f) extent = 1f;

        // 2e-6 of the extent — far finer than any rig's voxel pitch, so welding never
        // merges two slices of the real print.
        double cell = 1.0 / (extent * 2e-6);

        var ids = new Dictionary<long, int>(count, MixedLongComparer.Instance);
        for (int i = 0; i < count; i++)
        {
            Vector3 p = m.pos[i];

            // Offsets from the minimum corner are never negative, so each index runs from 0 to
            // about 5e5. Example: an extent of 100 gives 5000 cells per unit, and a point 37.5
            // from the minimum gets index 187500.
            long x = (long)Math.Round((p.x - mn.x) * cell);
            long y = (long)Math.Round((p.y - mn.y) * cell);
            long z = (long)Math.Round((p.z - mn.z) * cell);

            // Pack the three cell indices into one long. Each fits in 21 bits at this cell
            // size, since the quantised range is at most 5e5 cells.
            long key = x | (y << 21) | (z << 42);

            int node;
            // The first position seen in a cell creates the node and keeps its own coordinates.
            // Later ones in the same cell only reuse it.
            if (!ids.TryGetValue(key, out node))
            {
                node = m.AddPoint(p);
                ids[key] = node;
            }

            // There is one entry per position, in order, so point[i] is the node that pos[i]
            // welded into.
            m.point.Add(node);
        }
    }
}
