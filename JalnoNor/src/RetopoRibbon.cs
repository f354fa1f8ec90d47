using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// Screen-space-ish line overlay for the candidate preview.
///
/// Unity has no Handles/Graphics.DrawLine at runtime, and LineRenderer draws
/// one world-thin line per segment with no constant apparent width - a 1-pixel
/// line vanishes behind fur and is unreadable in a screenshot. So the overlay
/// is ONE mesh of thin camera-facing ribbons: each segment becomes a quad
/// expanded perpendicular to both the segment and the view direction, with a
/// constant world width.
public static class RetopoRibbon
{
    /// Rebuilds the mesh from world-space segments (start,end pairs).
    /// Segments are CONTIGUOUS PAIRS; `points` are drawn as small camera-facing
    /// square marks sized to `dotSize`. Everything is tinted `color`.
    public static void Build(Mesh mesh, List<Vector3> segments, List<Vector3> points,
                             Vector3 cameraLocalPosition, float width,
                             float dotSize, Color color)
    {
        if (mesh == null)
        {
            return;
        }

        mesh.Clear();

        // An odd trailing entry has no partner and is dropped by the integer division.
        int segCount = segments != null ? segments.Count / 2 : 0;
        int ptCount = points != null ? points.Count : 0;
        if (segCount == 0 && ptCount == 0)
        {
            return;
        }

        // 4 verts + 2 triangles (6 indices) per ribbon.
        int quadCount = segCount + ptCount;
        Vector3[] verts = new Vector3[quadCount * 4];
        Color[] colors = new Color[quadCount * 4];
        int[] tris = new int[quadCount * 6];

        int v = 0;
        int t = 0;
        // Clamping keeps a zero or negative width from producing a collapsed or inverted ribbon.
        float half = Mathf.Max(width, 0.000001f) * 0.5f;

        for (int i = 0; i < segCount; i++)
        {
            Vector3 a = segments[i * 2];
            Vector3 b = segments[i * 2 + 1];
            Vector3 dir = b - a;
            if (dir.sqrMagnitude < 1e-12f)
            {
                // A zero-length segment gets an arbitrary direction so the side vector below still
                // has a length.
                dir = Vector3.right;
            }

            // Camera-facing side: perpendicular to the segment, then to the view.
            Vector3 toCam = cameraLocalPosition - (a + b) * 0.5f;
            // A side perpendicular to both the segment and the line to the camera makes the ribbon
            // face the viewer.
            Vector3 side = Vector3.Cross(dir, toCam);
            // The fallbacks cover a segment pointing straight at the camera, where the first cross
            // product is zero.
            if (side.sqrMagnitude < 1e-12f)
            {
                side = Vector3.Cross(dir, Vector3.up);
            }
            if (side.sqrMagnitude < 1e-12f)
            {
                side = Vector3.Cross(dir, Vector3.right);
            }
            side = side.normalized * half;

            EmitQuad(verts, colors, tris, ref v, ref t, color,
                a - side, a + side, b + side, b - side);
        }

        // Per-corner marks: one small camera-facing square at each point.
        // `dotSize` is the total span of each mark.
        float tick = Mathf.Max(dotSize, 0.000001f) * 0.5f;
        for (int i = 0; i < ptCount; i++)
        {
            Vector3 p = points[i];

            Vector3 toCam = cameraLocalPosition - p;
            if (toCam.sqrMagnitude < 1e-12f)
            {
                toCam = Vector3.forward;
            }
            // Crossing with the view vector makes both mark axes perpendicular to the line of
            // sight.
            Vector3 xAxis = Vector3.Cross(toCam, Vector3.right);
            if (xAxis.sqrMagnitude < 1e-12f)
            {
                xAxis = Vector3.Cross(toCam, Vector3.up);
            }
            xAxis = xAxis.normalized * tick;
            // yAxis is perpendicular to both toCam and xAxis, so the mark is a square in the view
            // plane.
            Vector3 yAxis = Vector3.Cross(toCam, xAxis);
            if (yAxis.sqrMagnitude < 1e-12f)
            {
                yAxis = Vector3.right;
            }
            yAxis = yAxis.normalized * tick;

            EmitQuad(verts, colors, tris, ref v, ref t, color,
                p - xAxis - yAxis, p - xAxis + yAxis, p + xAxis + yAxis, p + xAxis - yAxis);
        }

        // A 16-bit index reaches 65535, so larger meshes switch to 32-bit indices before the
        // vertices are assigned.
        mesh.indexFormat = verts.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.vertices = verts;
        mesh.colors = colors;
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
    }

    /// Appends a closed polyline as ribbon segments.
    public static void AppendClosedLoop(List<Vector3> segments, List<Vector3> loop)
    {
        if (segments == null || loop == null || loop.Count < 2)
        {
            return;
        }

        for (int i = 0; i < loop.Count; i++)
        {
            // The last pair wraps back to the first point to close the loop; a 3-point loop gives
            // three segments.
            segments.Add(loop[i]);
            segments.Add(loop[(i + 1) % loop.Count]);
        }
    }

    /// Emits one quad (4 verts, 2 tris) for a corner-ordered rectangle
    /// a -> b -> c -> d around itself.
    private static void EmitQuad(Vector3[] verts, Color[] colors, int[] tris,
                                 ref int v, ref int t, Color color,
                                 Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int i0 = v;
        verts[v] = a; colors[v] = color; v++;
        verts[v] = b; colors[v] = color; v++;
        verts[v] = c; colors[v] = color; v++;
        verts[v] = d; colors[v] = color; v++;

        // Both triangles share the a-c diagonal, so the corners must be given in rim order.
        tris[t++] = i0;     tris[t++] = i0 + 1; tris[t++] = i0 + 2;
        tris[t++] = i0;     tris[t++] = i0 + 2; tris[t++] = i0 + 3;
    }
}
