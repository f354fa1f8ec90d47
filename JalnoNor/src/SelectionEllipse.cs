/*
 * Builds a closed ellipse outline whose point count is the estimated circumference divided by the
 * requested spacing, clamped to a point range.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ellipse outline points for the selection, spaced roughly evenly along the circumference.
/// </summary>
public static class SelectionEllipse
{
    public static List<Vector2> Points(Vector2 center, float rx, float ry, float spacingPx, int minPoints, int maxPoints)
    {
        rx = Mathf.Abs(rx);
        ry = Mathf.Abs(ry);

        // Ramanujan ellipse circumference; no NaN at rx==ry.
        float hR = (rx - ry) * (rx - ry);
        float nR = (rx + ry) * (rx + ry);
        float h = hR / Mathf.Max(0.0001f, nR);
        // Clamping at 0 keeps the square root real.
        float hstar = Mathf.Max(0f, 4f - 3f * h);
        float circ = Mathf.PI * (rx + ry) * (1f + 3f * h / (10f + Mathf.Sqrt(hstar)));

        // Example: rx = ry = 10 gives h = 0 and circ ≈ 62.83; spacing 4 then gives ceil(15.7) = 16
        // points. Spacing is floored at 0.5 px and the count at 3, so zero radii give three points
        // at the center.
        int segs = Mathf.CeilToInt(circ / Mathf.Max(0.5f, spacingPx));
        int clamped = Mathf.Clamp(segs, Mathf.Max(3, minPoints), Mathf.Max(3, maxPoints));

        List<Vector2> pts = new List<Vector2>(clamped);
        for (int i = 0; i < clamped; i++)
        {
            // Equal angle steps starting at (center.x + rx, center.y), so on a stretched ellipse
            // the gaps along the curve are only roughly equal.
            float t = i * Mathf.PI * 2f / clamped;
            pts.Add(new Vector2(center.x + Mathf.Cos(t) * rx, center.y + Mathf.Sin(t) * ry));
        }
        return pts;
    }
}
