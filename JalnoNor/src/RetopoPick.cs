using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Screen-space picking for the retopo tools: the nearest cage vertex or boundary edge under
/// the cursor. The cage lives in model space while the camera and cursor are in world space,
/// so everything is projected into screen space before any distance test.
/// </summary>
public static class RetopoPick
{
    /// <summary>Project a model-space point to screen. False when it is behind the camera.</summary>
    public static bool ScreenPoint(Camera cam, Transform space, Vector3 localPoint, out Vector2 screen)
    {
        screen = Vector2.zero;
        if (cam == null) return false;
        Vector3 world = space != null ? space.TransformPoint(localPoint) : localPoint;
        Vector3 projected = cam.WorldToScreenPoint(world);
        // A point behind the camera projects with z <= 0 to a mirrored screen position, so it has
        // to be rejected.
        if (projected.z <= 0f) return false;
        screen = new Vector2(projected.x, projected.y);
        return true;
    }

    /// <summary>
    /// The vertex whose displayed position is nearest the cursor within
    /// <paramref name="radiusPixels"/>, skipping any index in <paramref name="exclude"/>.
    /// -1 when none qualifies.
    /// </summary>
    public static int NearestVertex(Camera cam, Transform space, RetopoMeshBuilder builder, float offset,
        Vector2 cursor, float radiusPixels, List<int> exclude)
    {
        if (builder == null) return -1;
        // Squared distances are compared throughout, which avoids a square root. With <=, a later
        // equally close candidate replaces an earlier one.
        float best = radiusPixels * radiusPixels;
        int found = -1;
        for (int i = 0; i < builder.VertexCount; i++)
        {
            // List.Contains is linear, so the cost grows with exclude size times vertex count.
            if (exclude != null && exclude.Contains(i)) continue;
            if (!ScreenPoint(cam, space, builder.Displayed(i, offset), out Vector2 screen)) continue;
            float d = (screen - cursor).sqrMagnitude;
            if (d <= best)
            {
                best = d;
                found = i;
            }
        }

        return found;
    }

    /// <summary>
    /// The boundary edge nearest the cursor, or false when none lies within the radius.
    /// </summary>
    public static bool NearestEdge(Camera cam, Transform space, RetopoMeshBuilder builder, float offset,
        Vector2 cursor, float radiusPixels, out int a, out int b)
    {
        a = -1;
        b = -1;
        if (builder == null) return false;
        List<int> edges = builder.BoundaryEdges();
        float best = radiusPixels * radiusPixels;
        for (int i = 0; i + 1 < edges.Count; i += 2)
        {
            // An edge is skipped as soon as either end is behind the camera, even if part of it is
            // visible.
            if (!ScreenPoint(cam, space, builder.Displayed(edges[i], offset), out Vector2 pa)) continue;
            if (!ScreenPoint(cam, space, builder.Displayed(edges[i + 1], offset), out Vector2 pb)) continue;
            float d = SegmentDistanceSqr(cursor, pa, pb);
            if (d <= best)
            {
                best = d;
                a = edges[i];
                b = edges[i + 1];
            }
        }

        return a >= 0;
    }

    /// <summary>Squared distance from a point to a segment, in whatever space the points share.</summary>
    public static float SegmentDistanceSqr(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float len2 = ab.sqrMagnitude;
        // A degenerate segment is treated as a single point, which avoids dividing by zero.
        if (len2 < 1e-8f) return (p - a).sqrMagnitude;
        // t is clamped so that beyond the ends the nearest point is the endpoint itself.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
        return (p - (a + ab * t)).sqrMagnitude;
    }
}
