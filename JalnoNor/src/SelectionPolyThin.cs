/*
 * Reduces a polygon in two stages. First it keeps only points at least minSpacingPx from the last
 * kept point, and drops a closing point that nearly repeats the first. Then, if more than
 * maxPoints remain, it keeps evenly spaced indices. Null or empty input gives an empty list, and a
 * maxPoints below 3 skips resampling.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Thins a raw polygon for storage: screen-distance decimation, then uniform
/// resampling down to at most maxPoints.
/// </summary>
public static class SelectionPolyThin
{
    public static List<Vector2> Thin(List<Vector2> pts, int maxPoints, float minSpacingPx)
    {
        var outPts = new List<Vector2>();
        if (pts == null || pts.Count == 0) return outPts;

        float s2 = minSpacingPx * minSpacingPx;
        outPts.Add(pts[0]);
        for (int i = 1; i < pts.Count; i++)
            if ((pts[i] - outPts[outPts.Count - 1]).sqrMagnitude >= s2) outPts.Add(pts[i]);
        if (outPts.Count > 3 && (outPts[outPts.Count - 1] - outPts[0]).sqrMagnitude < s2)
            outPts.RemoveAt(outPts.Count - 1);
        if (maxPoints < 3 || outPts.Count <= maxPoints) return outPts;

        var outPts2 = new List<Vector2>(maxPoints);
        // For example, 10 points with maxPoints 4 give a step of 2.5, which keeps indices 0, 2, 5
        // and 7.
        float step = (float)outPts.Count / maxPoints;
        for (int i = 0; i < maxPoints; i++) outPts2.Add(outPts[Mathf.Min(outPts.Count - 1, Mathf.FloorToInt(i * step))]);
        return outPts2;
    }
}
