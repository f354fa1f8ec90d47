/*
 * Sweeps a concrete barrier cross-section along the road's curve into a shared mesh buffer and
 * returns the number of triangles it added. The curve's noStripe flags go to
 * TerrainRoadProfiler.Runs, which yields start and length pairs. Each run of at least two nodes
 * becomes one sweep of frames built from the curve's positions, tangents and z values.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Разделитель: бетонная стенка по оси пути, профиль-трапеция со
/// ступенью (основание, верх и высота — из дизайна), протянутый вдоль
/// кривой. Узлы с noStripe пропускаются.
/// </summary>
public static class TerrainRoadMedianBuilder
{
    public static int Build(TerrainRoad road, TerrainRoadDesign d, TerrainRoadMeshBuffer buf)
    {
        TerrainRoadCurve c = road.curve;
        if (c == null || !c.Usable()) return 0;
        // The eight profile points are a footing of the base width rising to 0.076 m, sides
        // narrowing to 0.05 m outside the top half width at 0.33 m, and a top face at
        // barrierHeight.
        float h2 = d.medianBarrierBase * 0.5f;
        float h = d.barrierHeight;
        float ht = d.barrierTop * 0.5f;
        // Профиль (локально: x — в бок, y — вверх):
        Vector2[] p = new Vector2[] {
            new Vector2(-h2, 0f),
            new Vector2(h2, 0f),
            new Vector2(h2, 0.076f),
            new Vector2(ht + 0.05f, 0.33f),
            new Vector2(ht, h),
            new Vector2(-ht, h),
            new Vector2(-ht - 0.05f, 0.33f),
            new Vector2(-h2, 0.076f),
        };
        buf.uvScale = 0.25f;
        int before = buf.TriangleCount;
        int n = c.Count;
        bool[] interf = new bool[n];
        for (int i = 0; i < n; i++) interf[i] = c.noStripe[i];
        List<int[]> runs = TerrainRoadProfiler.Runs(interf, false, c.closed);
        for (int s = 0; s < runs.Count; s++)
        {
            int a = runs[s][0];
            int len = runs[s][1];
            // A closed curve whose run covers all n nodes is a full loop. Its frames go to n+1,
            // repeating the first node to close the ring, and both flags passed to AddSweep are
            // then false.
            bool closedArc = c.closed && !(len < n);
            if (len < 2) continue;
            List<TerrainRoadFrame> frs = new List<TerrainRoadFrame>();
            int count = closedArc ? n + 1 : len;
            for (int k = 0; k < count; k++)
            {
                int i = (a + k) % n;
                frs.Add(TerrainRoadFrame.OnRoad(c.pos[i], c.tan[i], c.z[i]));
            }
            buf.AddSweep(p, frs, !closedArc, !closedArc);
        }
        return buf.TriangleCount - before;
    }
}
