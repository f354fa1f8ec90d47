using System.Collections.Generic;
using UnityEngine;

// Gives the cell size at a retopo vertex: the exact size of the brush
// tree's leaf that sits on the vertex's position, else the mean distance to
// the vertex's neighbours.
public static class RetopoCellPicker
{
    /// <summary>
    /// Set by each Pick call: true only when a tree leaf matched; static, so shared by all callers.
    /// </summary>
    public static bool LastWasExact;

    public static float Pick(RetopoMeshBuilder builder, RetopoGridBrush brush, int vertex)
    {
        LastWasExact = false;
        // 0 means no size: a missing builder, an out-of-range vertex, or, below, a vertex with no
        // neighbours.
        if (builder == null || vertex < 0 || vertex >= builder.VertexCount) return 0f;

        Vector3 point = builder.vertices[vertex].basePosition;

        // Exact: a leaf of the brush's tree holds this very point.
        if (brush != null && brush.tree != null)
        {
            foreach (RetopoOctreeNode leaf in brush.tree.leaves.Values)
            {
                // Exact Vector3 equality, so a leaf point that differs by rounding falls through
                // to the neighbour mean.
                if (leaf.hasPoint && leaf.point == point)
                {
                    LastWasExact = true;
                    return brush.tree.Size(leaf.level);
                }
            }
        }

        // Fallback: mean distance to the vertex's graph neighbours.
        List<int> neighbours = builder.NeighborsOf(vertex);
        if (neighbours.Count == 0) return 0f;
        float sum = 0f;
        for (int i = 0; i < neighbours.Count; i++)
            sum += (builder.vertices[neighbours[i]].basePosition - point).magnitude;
        // Neighbours at distances 1 and 3 give a cell size of 2.
        return sum / neighbours.Count;
    }
}
