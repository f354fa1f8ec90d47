// The painted source a streak stroke draws its water from: spots that thin out while the stroke stays down.

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each spot the brush touches holds water (1 = full). While the stroke continues, every spot drains
/// towards minThickness over thinSeconds (scaled by the fade); passing the brush over a spot again refills
/// it. KeepAt is the water left at a screen point (1 where no spot lies).
/// </summary>
public class StreakSourceDrain : MonoBehaviour
{
    public float minThickness = 0.25f;
    public float thinSeconds = 0.8f;

    private class Spot
    {
        public Vector2 center;
        public float radius;
        public float keep = 1f;
    }

    private readonly List<Spot> spots = new List<Spot>();

    public void BeginStroke()
    {
        spots.Clear();
    }

    /// <summary>Refills the spot under the brush, or adds one there.</summary>
    public void Touch(Vector2 screenPos, float radiusPx)
    {
        float r = Mathf.Max(1f, radiusPx);
        for (int i = 0; i < spots.Count; i++)
        {
            Spot s = spots[i];
            if ((s.center - screenPos).magnitude <= Mathf.Max(s.radius, r) * 0.5f)
            {
                s.center = screenPos;
                s.radius = r;
                s.keep = 1f;
                return;
            }
        }
        spots.Add(new Spot { center = screenPos, radius = r });
    }

    public float KeepAt(Vector2 screenPos)
    {
        float keep = 1f;
        for (int i = 0; i < spots.Count; i++)
        {
            if ((spots[i].center - screenPos).magnitude <= spots[i].radius && spots[i].keep < keep) keep = spots[i].keep;
        }
        return keep;
    }

    public int SpotCount()
    {
        return spots.Count;
    }

    /// <summary>
    /// Drains spot i by dt. Returns false when it has nothing left to lose; otherwise gives its centre,
    /// radius and the share of its remaining paint to erase this step.
    /// </summary>
    public bool StepSpot(int i, float fade, float dt, out Vector2 center, out float radius, out float remove)
    {
        center = Vector2.zero;
        radius = 0f;
        remove = 0f;
        if (i < 0 || i >= spots.Count || fade <= 0f || dt <= 0f) return false;
        Spot s = spots[i];
        float floor = Mathf.Clamp01(minThickness);
        if (s.keep <= floor + 1e-4f) return false;
        float before = s.keep;
        float rate = (1f - floor) * Mathf.Clamp01(fade) / Mathf.Max(0.02f, thinSeconds);
        s.keep = Mathf.Max(floor, s.keep - rate * dt);
        center = s.center;
        radius = s.radius;
        remove = before > 0f ? 1f - s.keep / before : 0f;
        return remove > 0f;
    }
}
