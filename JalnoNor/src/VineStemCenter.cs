using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Works out where the visible stem centre sits relative to the strand polyline:
/// the stem radius from the strand width and girth, and the stem axis lifted off
/// the surface along its normal.
/// </summary>
public static class VineStemCenter
{
    public static float minRadiusFraction = 0.12f;

    /// <summary>Radius of the stem cylinder at the given strand width.</summary>
    public static float Radius(float width, float girth)
    {
        // Girth is clamped to at least 0.05 and the result to at least 1e-7 so radius never
        // reaches zero.
        return Mathf.Max(1e-7f, width * 0.5f * Mathf.Max(0.05f, girth));
    }

    /// <summary>
    /// World position of the stem centre given the strand vertex position, its
    /// surface normal, the desired radius, and the lift fraction.
    /// </summary>
    public static Vector3 Axis(Vector3 surfacePos, Vector3 surfaceNormal, float radius, float lift)
    {
        // Lift 0 puts the axis half a radius above the surface and lift 1 a full radius, so the
        // stem rests on it.
        return surfacePos + surfaceNormal * (radius * (0.5f + 0.5f * Mathf.Clamp01(lift)));
    }

    /// <summary>
    /// Transform strand vertices into the local space of <paramref name="toLocal"/>,
    /// apply the shared stem‑centre logic, and return axis + radius + normal arrays.
    ///
    /// Pass <paramref name="toLocal"/> as null for world‑space use.
    /// </summary>
    public static void Build(
        VineStrand s, float girth, float lift,
        Transform toLocal,
        List<Vector3> pos, List<float> radius, List<Vector3> nrm)
    {
        pos.Clear();
        radius.Clear();
        nrm.Clear();

        if (s == null || s.Count < 2) { return; }

        // Floor is a fraction of the base radius, so tapering tips never shrink to nothing; with
        // width 0.2, girth 1 and fraction 0.12 the floor is 0.012.
        float rFloor = Radius(Mathf.Max(s.baseWidth, s.width[0]), girth) * minRadiusFraction;

        for (int i = 0; i < s.Count; i++)
        {
            float r = Mathf.Max(rFloor, Radius(s.width[i], girth));

            Vector3 n = s.nrm[i];
            if (n.sqrMagnitude < 1e-12f) { n = Vector3.up; }
            else { n.Normalize(); }

            Vector3 axis = Axis(s.pos[i], n, r, lift);

            if (toLocal != null)
            {
                axis = toLocal.InverseTransformPoint(axis);
                n = toLocal.InverseTransformDirection(n);
                if (n.sqrMagnitude > 1e-12f) { n.Normalize(); }
                else { n = Vector3.up; }

                // Radius in local space: divide by the average lossy scale.
                Vector3 ls = toLocal.lossyScale;
                float avgScale = (Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z)) / 3f;
                // Non-uniform scale is averaged, so local radius is approximate; scale (2,2,2)
                // halves it.
                if (avgScale > 1e-9f) { r /= avgScale; }
            }

            pos.Add(axis);
            radius.Add(r);
            nrm.Add(n);
        }
    }
}
