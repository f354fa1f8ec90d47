using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What one spin of a web produced: its threads, sheet triangles and dew beads, the hub and
/// plane of an orb, the web's size and thread radius, and the run's figures (rays cast,
/// milliseconds). problem is set, and the rest empty, when the dots could not make a web.
/// </summary>
public class WebSpinResult
{
    public List<WebThread> threads = new List<WebThread>();
    public List<WebSheet> sheets = new List<WebSheet>();
    public List<WebBead> beads = new List<WebBead>();
    public bool hasHub;
    public Vector3 hub;
    public Vector3 planeCenter;
    public Vector3 planeNormal = Vector3.up;
    /// <summary>Radius of the web, world units.</summary>
    public float webSize;
    /// <summary>Thread radius, world units.</summary>
    public float thickness;
    public string problem = "";
    public string note = "";
    public int rays;
    public float ms;

    /// <summary>Line segments over all threads.</summary>
    public int SegmentCount()
    {
        int n = 0;
        foreach (WebThread t in threads)
            if (t != null && t.Count > 1) n += t.Count - 1;
        return n;
    }

    /// <summary>The box around every thread point, sheet corner and bead; false when there is none.</summary>
    public bool Bounds(out Bounds b)
    {
        b = new Bounds();
        bool any = false;
        foreach (WebThread t in threads)
            if (t != null)
                foreach (Vector3 p in t.pos) Grow(ref b, ref any, p);
        foreach (WebSheet s in sheets)
        {
            Grow(ref b, ref any, s.a);
            Grow(ref b, ref any, s.b);
            Grow(ref b, ref any, s.c);
        }
        foreach (WebBead d in beads) Grow(ref b, ref any, d.pos);
        return any;
    }

    static void Grow(ref Bounds b, ref bool any, Vector3 p)
    {
        if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
        else b.Encapsulate(p);
    }
}
