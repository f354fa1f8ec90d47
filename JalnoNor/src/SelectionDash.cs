using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Walks a closed polygon and draws fixed-length dashes along it, so a
/// selection outline can MARCH by advancing the phase.
/// </summary>
public static class SelectionDash
{
    public static void StrokeClosed(Painter2D p, List<Vector2> poly,
        float dash, float gap, float phase)
    {
        if (poly == null || poly.Count < 2 || dash <= 0f) return;
        float period = dash + gap;
        // Wraps any phase, negative included, into one period.
        float into = Mathf.Repeat(phase, period);

        int n = poly.Count;
        // The dash position carries across edges, so the pattern continues around corners. A dash
        // crossing a corner is drawn as two strokes.
        for (int i = 0; i < n; i++)
        {
            Vector2 a = poly[i];
            Vector2 b = poly[(i + 1) % n];
            float segLen = Vector2.Distance(a, b);
            // Zero-length edges are skipped, so duplicate points do not break the pattern.
            if (segLen < 0.0001f) continue;
            Vector2 dir = (b - a) / segLen;

            float along = 0f;
            while (along < segLen)
            {
                if (into < dash)
                {
                    float take = Mathf.Min(dash - into, segLen - along);
                    p.BeginPath();
                    p.MoveTo(a + dir * along);
                    p.LineTo(a + dir * (along + take));
                    p.Stroke();
                    along += take;
                    into += take;
                }
                else
                {
                    // In a gap - skip to the next dash.
                    float skip = Mathf.Min(period - into, segLen - along);
                    along += skip;
                    into += skip;
                }
                // Keeps the position within one period after a dash or gap ends exactly on its
                // boundary.
                if (into >= period) into -= period;
            }
        }
    }
}
