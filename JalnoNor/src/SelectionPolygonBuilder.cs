using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Click-to-add polygon; a double-click or a click near the first point closes
/// it, RemoveLast drops the last point. Points are screen-space positions.
/// </summary>
public class SelectionPolygonBuilder : MonoBehaviour
{
    public List<Vector2> points = new List<Vector2>();

    public float closeSnapPx = 9f;      // click within this of first point closes
    public float doubleClickSec = 0.35f;
    public float doubleClickPx = 6f;
    public float minEdgePx = 2f;        // drop duplicate near-coincident clicks
    /// <summary>
    /// Starts far in the past so the first click can never count as a double-click.
    /// </summary>
    public float lastClickTime = -10f;

    public Vector2 lastClickPos;
    public ClickResult lastResult;
    public enum ClickResult { Added, Close, Ignored }

    public int Count { get { return points.Count; } }

    public void Begin(Vector2 pos)
    {
        points.Clear();
        points.Add(pos);
        lastClickTime = Time.unscaledTime;
        lastClickPos = pos;
        lastResult = ClickResult.Added;
    }

    // snap a tentative position to 45-degree multiples of the last placed point
    public Vector2 Snap45(Vector2 pos)
    {
        if (points.Count == 0) return pos;
        Vector2 origin = points[points.Count - 1];
        Vector2 d = pos - origin;
        if (d.magnitude < 0.001f) return pos;
        // Rounds the angle to the nearest multiple of 45 degrees, then projects d onto that axis,
        // keeping its signed length along it.
        float ang = Mathf.Round(Mathf.Atan2(d.y, d.x) / (45f * Mathf.Deg2Rad)) * 45f * Mathf.Deg2Rad;
        Vector2 axis = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
        return origin + axis * Vector2.Dot(d, axis);
    }

    public bool NearFirst(Vector2 pos)
    {
        // Needs at least 3 points so closing always leaves a polygon.
        if (points.Count < 3) return false;
        return (pos - points[0]).sqrMagnitude <= closeSnapPx * closeSnapPx;
    }

    public ClickResult Click(Vector2 pos)
    {
        float now = Time.unscaledTime;
        // A double-click needs both time and position within limits; the close check runs before
        // the near-duplicate check.
        bool dbl = (now - lastClickTime) <= doubleClickSec
                   && (pos - lastClickPos).sqrMagnitude <= doubleClickPx * doubleClickPx;
        lastClickTime = now;
        lastClickPos = pos;

        if (NearFirst(pos) || dbl)
        {
            lastResult = ClickResult.Close;
            return ClickResult.Close;
        }

        if (points.Count > 0 && (pos - points[points.Count - 1]).sqrMagnitude < minEdgePx * minEdgePx)
        {
            lastResult = ClickResult.Ignored;
            return ClickResult.Ignored;
        }

        points.Add(pos);
        lastResult = ClickResult.Added;
        return ClickResult.Added;
    }

    public bool RemoveLast()
    {
        // The first point is never removed; use Cancel for that.
        if (points.Count <= 1) return false;
        points.RemoveAt(points.Count - 1);
        lastClickTime = -10f;   // don't let the next click count as part of a stale dbl-click
        return true;
    }

    /// <summary>
    /// Returns a copy and empties the builder.
    /// </summary>
    public List<Vector2> Finish()
    {
        var result = new List<Vector2>(points);
        points.Clear();
        return result;
    }

    public void Cancel()
    {
        points.Clear();
    }
}
