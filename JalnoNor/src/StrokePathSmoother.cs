// Smooths a brush stroke's pointer path into a curve and hands it back as evenly spaced points.

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Raw pointer samples are joined by a Catmull-Rom curve (pressure interpolated alongside) and emitted
/// every spacingPx pixels. A point is emitted only once the sample after it is known, so the curve lags
/// one sample behind; Flush emits the rest up to the last sample at the end of the stroke.
/// </summary>
public class StrokePathSmoother : MonoBehaviour
{
    public struct PathPoint
    {
        public Vector2 pos;
        public float pressure;

        public PathPoint(Vector2 pos, float pressure)
        {
            this.pos = pos;
            this.pressure = pressure;
        }
    }

    public float spacingPx = 2f;
    public float minSampleDistancePx = 1f;

    private readonly List<PathPoint> samples = new List<PathPoint>(4);
    private float carry;

    /// <summary>Starts a stroke at the first sample (which the caller draws itself).</summary>
    public void Begin(Vector2 pos, float pressure)
    {
        samples.Clear();
        samples.Add(new PathPoint(pos, pressure));
        carry = 0f;
    }

    public void AddPoint(Vector2 pos, float pressure, List<PathPoint> emitted)
    {
        if (samples.Count == 0)
        {
            Begin(pos, pressure);
            return;
        }
        if ((pos - samples[samples.Count - 1].pos).magnitude < minSampleDistancePx) return;
        samples.Add(new PathPoint(pos, pressure));
        if (samples.Count < 3) return;
        // Emit the segment between the second-to-last and last-but-two samples, now that both neighbours are known.
        int n = samples.Count;
        PathPoint p0 = n >= 4 ? samples[n - 4] : samples[n - 3];
        Emit(p0, samples[n - 3], samples[n - 2], samples[n - 1], emitted);
        if (samples.Count > 4) samples.RemoveAt(0);
    }

    public void Flush(List<PathPoint> emitted)
    {
        int n = samples.Count;
        if (n >= 2)
        {
            PathPoint p0 = n >= 3 ? samples[n - 3] : samples[n - 2];
            PathPoint last = samples[n - 1];
            Emit(p0, samples[n - 2], last, last, emitted);
            if (emitted.Count == 0 || emitted[emitted.Count - 1].pos != last.pos) emitted.Add(last);
        }
        samples.Clear();
        carry = 0f;
    }

    // Points along the Catmull-Rom segment p1..p2 at spacingPx, continuing the distance left over from the last segment.
    private void Emit(PathPoint p0, PathPoint p1, PathPoint p2, PathPoint p3, List<PathPoint> emitted)
    {
        float length = (p2.pos - p1.pos).magnitude;
        if (length <= 1e-4f) return;
        float step = Mathf.Max(0.25f, spacingPx);
        int steps = Mathf.Max(2, Mathf.CeilToInt(length / (step * 0.25f)));
        Vector2 prev = p1.pos;
        float travelled = carry;
        for (int i = 1; i <= steps; i++)
        {
            float t = i / (float)steps;
            Vector2 q = CatmullRom(p0.pos, p1.pos, p2.pos, p3.pos, t);
            travelled += (q - prev).magnitude;
            prev = q;
            if (travelled >= step)
            {
                emitted.Add(new PathPoint(q, Mathf.Lerp(p1.pressure, p2.pressure, t)));
                travelled = 0f;
            }
        }
        carry = travelled;
    }

    private static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
    }
}
