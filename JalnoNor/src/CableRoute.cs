using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The routed path of a cable: its strands and the centre line (axis) along the model.
/// </summary>
public class CableRoute
{
    // Radius of the cable at the time of routing.
    public float radius;

    /// <summary>Rays shot while routing; reported so a slow cable can be explained.</summary>
    public int rays;

    /// <summary>Milliseconds the routing took.</summary>
    public float ms;

    /// <summary>
    /// Both length and the test for a missing route.
    /// </summary>
    public float Length
    {
        // This is 0 for an empty axis and also for a one-point axis.
        get => axisDist.Count > 0 ? axisDist[axisDist.Count - 1] : 0f;
    }

    /// <summary>
    /// One path per strand of the bundle.
    /// </summary>
    public List<CableStrand> strands = new List<CableStrand>();

    /// <returns>
    /// Total number of segments over all strands.
    /// </returns>
    public int SegmentCount()
    {
        int n = 0;
        for (int i = 0; i < strands.Count; i++)
            n += Mathf.Max(0, strands[i].Count - 1);

        return n;
    }

    // ------------------------------------------------------- wrap

    /// <summary>
    /// The middle line of a bundle, with the running arc length at every point.
    /// </summary>
    public List<Vector3> axis = new List<Vector3>();
    /// <summary>
    /// axisDist runs parallel to axis, starts at 0 and never decreases.
    /// </summary>
    public List<float> axisDist = new List<float>();

    /// <summary>Axis index of every stored dot.</summary>
    public List<int> dotAxis = new List<int>();

    /// <summary>World position of every stored dot as it was when routed.</summary>
    public List<Vector3> dotWorld = new List<Vector3>();
    public float modelSize = 1f;

    /// <summary>
    /// Empty on success; otherwise what stopped the route, kept so a dot that goes
    /// missing can be explained rather than only having a colour.
    /// </summary>
    public string problem = "";
    public string note = "";

    /// <summary>
    /// Append a point to the axis; a point on top of the previous one is skipped.
    /// </summary>
    public void AddAxis(Vector3 p)
    {
        if (axis.Count > 0)
        {
            float step = (p - axis[axis.Count - 1]).magnitude;
            // Skipping near-duplicate points keeps every distance step positive, which PointAt
            // needs for its division.
            if (step < 1e-7f) return;
            axisDist.Add(axisDist[axisDist.Count - 1] + step);
        }
        else
        {
            axisDist.Add(0f);
        }
        axis.Add(p);
    }

    /// <returns>
    /// Fraction of the route length at parameter t along axis segment seg.
    /// </returns>
    public float FractionAt(int seg, float t)
    {
        float L = Length;
        // The result is 0 for a zero-length route or a segment index with no following point.
        if (L <= 1e-9f || seg < 0 || seg + 1 >= axis.Count) return 0f;

        // For example, with axisDist [0, 2, 6], seg 1 and t 0.5, the point lies at distance 4,
        // giving 4/6 ≈ 0.667.
        return Mathf.Clamp01(Mathf.Lerp(axisDist[seg], axisDist[seg + 1], Mathf.Clamp01(t)) / L);
    }

    /// <summary>
    /// Position and tangent a given fraction along the route, by interpolating along the
    /// axis.
    /// </summary>
    public bool PointAt(float frac, out Vector3 pos, out Vector3 tangent)
    {
        pos = Vector3.zero;
        tangent = Vector3.forward;
        if (axis.Count == 0) return false;

        if (axis.Count == 1) { pos = axis[0]; return true; }

        float L = Length;
        // The fraction is turned into a distance, then clamped so values outside 0..1 land on the
        // ends.
        float f = Mathf.Clamp01(frac) * L;

        for (int i = 1; i < axis.Count; i++)
        {
            // The loop takes the first segment whose end reaches f. The last segment catches
            // anything past it.
            if (axisDist[i] < f && i < axis.Count - 1) continue;

            float a = axisDist[i - 1];
            float b = axisDist[i];
            float t = b - a > 1e-9f ? Mathf.Clamp01((f - a) / (b - a)) : 0f;

            pos = Vector3.Lerp(axis[i - 1], axis[i], t);
            Vector3 d = axis[i] - axis[i - 1];
            // A degenerate segment falls back to forward.
            tangent = d.sqrMagnitude > 1e-14f ? d.normalized : Vector3.forward;
            return true;
        }

        pos = axis[axis.Count - 1];
        return true;
    }
}

/// <summary>
/// Everything a route needs to raycast against a model.
/// </summary>
public class CableRouteContext
{
    public SubmeshVisibilityController visibility;

    // Number of rays cast through this context.
    public int rays;

    /// <param name="dist">
    /// How far the ray may travel.
    /// </param>
    public bool Raycast(Ray ray, float dist, out RaycastHit hit)
    {
        // Every ray is counted, whichever path casts it.
        rays++;

        // When a visibility controller is present it does the casting instead of Physics.Raycast.
        if (visibility != null)
            return visibility.RaycastVisible(ray, dist, raycastMask, out hit);

        return Physics.Raycast(ray, out hit, dist, raycastMask);
    }

    // What another cable's centre is on, and whether this cable's two ends are already
    // sitting on that host. Set by CableTool when routing a spur; otherwise the route
    // behaves exactly as it always has.
    public Func<int, CableRoute> hostRoute;
    public List<CableRoute> crossTargets = new List<CableRoute>();
    /// <summary>
    /// Index 0 and index 1 stand for the cable's two ends.
    /// </summary>
    public bool[] joinedEnds = new bool[2];

    // The default reaches every layer.
    public int raycastMask = -1;

    /// <summary>
    /// A uid of 0 means no host, and so does a missing lookup.
    /// </summary>
    public CableRoute Host(int uid) { if (uid == 0 || hostRoute == null) return null; return hostRoute(uid); }
}
