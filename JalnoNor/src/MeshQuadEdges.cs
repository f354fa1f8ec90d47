using UnityEngine;

/// <summary>
/// Kept on an imported part whose file had quads and n-gons: the polygon outline edges per
/// submesh (vertex index pairs), so the wireframe draws the source polygons instead of every
/// triangle edge.
/// </summary>
public class MeshQuadEdges : MonoBehaviour
{
    public PolygonEdgeSet edges;

    public void SetEdges(PolygonEdgeSet set)
    {
        edges = set;
    }

    /// <summary>The outlines kept on this object, or null.</summary>
    public static MeshQuadEdges Find(GameObject go)
    {
        return go != null ? go.GetComponent<MeshQuadEdges>() : null;
    }

    public bool HasSubmesh(int submesh)
    {
        return edges != null && edges.HasSubmesh(submesh);
    }

    /// <summary>Whether the edge between the two vertices is a source polygon edge (not a
    /// diagonal the triangulation added).</summary>
    public bool IsPolygonEdge(int submesh, int a, int b)
    {
        return edges != null && edges.Contains(submesh, a, b);
    }
}
