// The project's retopo edge extrusion: the two new corners of a quad grown from an edge toward the cursor.
using UnityEngine;

public static class RetopoEdgeExtruder
{
    /// <summary>
    /// Moves edge a-b sideways to the cursor: the offset is the part of (cursor - edge midpoint)
    /// across the edge, so the new edge stays parallel to a-b and the quad keeps its width.
    /// </summary>
    public static void Extrude(Vector3 a, Vector3 b, Vector3 cursor, out Vector3 cornerA, out Vector3 cornerB)
    {
        Vector3 edge = b - a;
        Vector3 mid = (a + b) * 0.5f;
        Vector3 toCursor = cursor - mid;
        Vector3 offset = edge.sqrMagnitude > 1e-12f ? toCursor - Vector3.Project(toCursor, edge.normalized) : toCursor;
        cornerA = a + offset;
        cornerB = b + offset;
    }
}
