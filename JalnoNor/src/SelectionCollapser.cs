using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shrinks a drawn lasso down to the object it was loosely put around.
///
/// How it works
/// ------------
/// 1. Render the view over just the lasso's bounding square to a small
///    square texture (via <see cref="ScreenshotCapture.RenderRegion"/>).
/// 2. From each lasso vertex, walk toward the lasso's centroid, sampling
///    that texture.
/// 3. The first pixel whose colour differs from the colour being tracked
///    is where that vertex moves to. A vertex whose walk finds no change
///    stays where it was drawn.
///
/// Pixels are read once as Color32; there is no per-pixel allocation.
/// </summary>
public class SelectionCollapser : MonoBehaviour
{
    public ScreenshotCapture screenshotCapture;
    public OrbitCamera orbitCamera;

    /// <summary>Colour distance above which a pixel counts as different,
    /// measured on the channel that differs most. 0.1 is roughly 25 of 255.</summary>
    public float colorThreshold = 0.1f;

    /// <summary>How strongly the tracked colour drifts toward the colour the
    /// walk is actually standing on, so a gradual fade is not mistaken for
    /// an edge. 0 compares every pixel strictly to the vertex's own colour.</summary>
    public float referenceFollow = 0.08f;

    /// <summary>Fraction of vertices that must find an edge, otherwise the
    /// lasso is left exactly as drawn. Stops a stray click on empty
    /// background from shrinking the selection to nothing.</summary>
    public float minFoundFraction = 0.3f;

    /// <summary>Texture size cap. The render is square and sized to the
    /// lasso's own bounds.</summary>
    public int maxCaptureSize = 1024;

    /// <summary>Lasso vertex budget. The drawn path can be thousands of
    /// points; everything downstream is O(vertices), so we cap the work.</summary>
    public int maxVertices = 240;

    /// <summary>How far each vertex is nudged toward the shape's own centroid
    /// before raycasting for its depth, in screen pixels, so a vertex sitting
    /// right on the object's silhouette still hits it.</summary>
    public float insideNudgePx = 2f;

    /// <summary>Hits so far in the last collapse. Inspector-visible.</summary>
    public int lastFound;
    public int lastTotal;
    public bool lastUsedCapture;
    public bool lastCollapsed;

    /// <summary>
    /// Returns a new polygon, collapsed toward the object. Always returns
    /// something usable: on any failure path the (downsampled) input is
    /// handed back unchanged.
    /// </summary>
    public List<Vector2> CollapseScreen(List<Vector2> lasso, Camera cam)
    {
        // Always a new list, so the caller's lasso is never modified.
        List<Vector2> poly = Downsample(lasso, maxVertices);
        lastFound = 0;
        lastTotal = poly.Count;
        lastUsedCapture = false;
        lastCollapsed = false;
        if (poly.Count < 3 || cam == null) return poly;

        Vector2 centroid = Centroid(poly);
        Rect lb = Bounds(poly);
        // A 4 px margin keeps vertices on the bounds inside the capture. Example: a 300x200 lasso
        // gives a 304 px square rendered at 304 texels.
        float size = Mathf.Max(lb.width, lb.height) + 4f;
        Rect square = new Rect(lb.center.x - size * 0.5f, lb.center.y - size * 0.5f, size, size);
        // Larger lassos render at maxCaptureSize, so one texel then covers more than one screen
        // pixel.
        int px = Mathf.Clamp(Mathf.CeilToInt(size), 16, maxCaptureSize);

        if (screenshotCapture == null) { screenshotCapture = FindObjectOfType<ScreenshotCapture>(true); }
        if (screenshotCapture == null) return poly;

        Texture2D tex = screenshotCapture.RenderRegion(square, px);
        if (tex == null) return poly;
        lastUsedCapture = true;

        Color32[] pixels = tex.GetPixels32();
        int w = tex.width, h = tex.height;
        float sxPerPx = w / square.width;   // square, so same either axis

        List<Vector2> result = new List<Vector2>(poly.Count);
        for (int i = 0; i < poly.Count; i++)
        {
            Vector2 v = poly[i];
            Vector2 toCentre = centroid - v;
            float toCentreLen = toCentre.magnitude;
            if (toCentreLen < 1f)
            {
                // Vertex on the centroid - no direction to walk.
                result.Add(v);
                continue;
            }
            Vector2 dir = toCentre / toCentreLen;
            // Example: a 2048 px lasso capped at 1024 texels steps about 2 px. Steps never go
            // below 0.5 px.
            float step = Mathf.Max(0.5f, 1f / sxPerPx);   // roughly one texel

            Vector3 track = Sample(pixels, w, h, square, v);
            bool found = false;
            Vector2 edge = v;
            for (float travelled = step; travelled < toCentreLen; travelled += step)
            {
                Vector2 probe = v + dir * travelled;
                Vector3 c = Sample(pixels, w, h, square, probe);
                // The largest single-channel RGB difference. Alpha is ignored.
                float delta = Mathf.Max(Mathf.Abs(c.x - track.x),
                    Mathf.Max(Mathf.Abs(c.y - track.y), Mathf.Abs(c.z - track.z)));
                if (delta > colorThreshold)
                {
                    edge = probe;
                    found = true;
                    break;
                }
                // With 0.08 the tracked colour moves 8% toward each pixel it passes.
                track = Vector3.Lerp(track, c, referenceFollow);
            }
            if (found) lastFound++;
            // No edge down this ray - the vertex stays where it was drawn.
            result.Add(edge);
        }

        // Only reached after a successful render, so the earlier returns have no texture to free.
        UnityEngine.Object.Destroy(tex);

        // Better a generous lasso than a pinpoint one sitting on empty
        // background somewhere.
        if (lastFound < Mathf.CeilToInt(poly.Count * minFoundFraction)) return poly;
        lastCollapsed = true;
        return result;
    }

    /// <summary>
    /// Drops collapsed screen vertices onto the painted object itself, so
    /// the fill sits on the surface instead of standing in space at the
    /// lasso's depth. A vertex that misses the model takes the median depth
    /// of the ones that hit.
    /// </summary>
    public List<Vector3> ToWorld(List<Vector2> screen, Camera cam)
    {
        var result = new List<Vector3>(screen.Count);
        if (cam == null || screen.Count == 0) return result;

        Vector2 c = Centroid(screen);
        int mask = OrientationGizmo.PaintRaycastMask();
        // Replace a missed depth with the median of the hits, so one bad
        // corner lands on the object instead of vanishing.
        float[] depth = new float[screen.Count];
        bool[] ok = new bool[screen.Count];
        var hits = new List<float>();
        for (int i = 0; i < screen.Count; i++)
        {
            Vector2 v = screen[i];
            Vector2 inward = c - v;
            // Vertices within 0.1 px of the centroid are not nudged.
            Vector2 probe = inward.sqrMagnitude > 0.01f ? v + inward.normalized * insideNudgePx : v;
            if (Physics.Raycast(cam.ScreenPointToRay(probe), out RaycastHit hit,
                float.PositiveInfinity, mask))
            {
                // Depth along the camera's forward axis, which is the z ScreenToWorldPoint
                // expects.
                float d = Vector3.Dot(hit.point - cam.transform.position, cam.transform.forward);
                // Hits at or in front of the near plane are discarded.
                if (d > cam.nearClipPlane) { depth[i] = d; ok[i] = true; hits.Add(d); }
            }
        }
        float fallback;
        if (hits.Count > 0)
        {
            hits.Sort();
            // The middle element. For an even count this is the upper of the two middle values.
            fallback = hits[hits.Count / 2];
        }
        else
        {
            // With no hits at all, the orbit distance is used, never less than twice the near
            // plane. Without an orbit camera the depth is 5 units.
            fallback = orbitCamera != null ? Mathf.Max(cam.nearClipPlane * 2f, orbitCamera.GetDistance()) : 5f;
        }
        for (int i = 0; i < screen.Count; i++)
        {
            float z = ok[i] ? depth[i] : fallback;
            result.Add(cam.ScreenToWorldPoint(new Vector3(screen[i].x, screen[i].y, z)));
        }
        return result;
    }

    static Vector3 Sample(Color32[] px, int w, int h, Rect sq, Vector2 screen)
    {
        // Clamped, so probes outside the square read the nearest edge texel.
        int x = Mathf.Clamp((int)((screen.x - sq.x) / sq.width * w), 0, w - 1);
        int y = Mathf.Clamp((int)((screen.y - sq.y) / sq.height * h), 0, h - 1);
        Color32 c = px[y * w + x];
        return new Vector3(c.r / 255f, c.g / 255f, c.b / 255f);
    }

    public static Vector2 Centroid(List<Vector2> pts)
    {
        Vector2 s = Vector2.zero;
        for (int i = 0; i < pts.Count; i++) { s += pts[i]; }
        // An empty list gives the zero vector.
        return pts.Count > 0 ? s / pts.Count : s;
    }

    public static Rect Bounds(List<Vector2> pts)
    {
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < pts.Count; i++)
        {
            min = Vector2.Min(min, pts[i]);
            max = Vector2.Max(max, pts[i]);
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    static List<Vector2> Downsample(List<Vector2> src, int max)
    {
        if (src.Count <= max) return new List<Vector2>(src);
        var result = new List<Vector2>(max);
        for (int i = 0; i < max; i++)
        {
            // Example: 1000 points down to 240 takes indices 0, 4, 8, 12, 16... (i * 1000 / 240).
            // The long multiply avoids int overflow.
            result.Add(src[(int)((long)i * src.Count / max)]);
        }
        return result;
    }
}
