using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Catenary between a dot pair: y = c cosh((x - x0) / c) in the vertical plane
/// through both dots, x along the horizontal part of the chord, y against gravity.
/// With the arc length L fixed, the horizontal span w and height difference h give
///   sqrt(L^2 - h^2) / w = sinh(t) / t,  t = w / (2c)      (solved by bisection)
///   h / L = tanh((w/2 - x0) / c)                          (closed form for x0)
/// and each sample is placed at an equal arc-length step along the curve.
/// </summary>
public static class CableCatenary
{
    private static double Asinh(double x) { return System.Math.Log(x + System.Math.Sqrt(x * x + 1)); }
    /// <summary>
    /// Only reached with |x| below 1, because the caller clamps the slope first.
    /// </summary>
    private static double Atanh(double x) { return 0.5 * System.Math.Log((1 + x) / (1 - x)); }

    /// <summary>
    /// Arc length over chord for a level catenary whose mid-span sag is 'sag' times
    /// the chord: solves (cosh u - 1) / (2u) = sag by bisection and returns sinh(u) / u.
    /// </summary>
    public static float LengthRatio(float sag)
    {
        if (sag <= 1e-5f) return 1f;
        // (cosh u - 1) / (2u) rises with u, so bisection holds; hi = 40 caps the sag that can be
        // matched.
        double lo = 1e-6, hi = 40;
        for (int it = 0; it < 80; it++)
        {
            double u = 0.5 * (lo + hi);
            // For sag 0.12 this settles near u 0.95, giving a length ratio of about 1.04.
            if ((System.Math.Cosh(u) - 1) / (2 * u) < sag) lo = u; else hi = u;
        }
        double uSol = 0.5 * (lo + hi);
        return (float)(System.Math.Sinh(uSol) / uSol);
    }

    /// <summary>
    /// Appends to 'into' the dot positions of the catenary between A and B under
    /// gravity 'down': both ends exact dots, equal arc-length steps of about 'step'
    /// between, the count clamped to [minSamples, maxSamples]. False when there is no
    /// sag to draw (near-vertical or too short a chord, ratio too close to 1); the
    /// caller should then keep its straight segment.
    /// </summary>
    public static bool Sample(Vector3 A, Vector3 B, Vector3 down, float lengthRatio,
                              float step, int minSamples, int maxSamples, List<Vector3> into)
    {
        Vector3 up = -down.normalized;
        Vector3 b = B - A;
        float bz = Vector3.Dot(b, up);
        Vector3 bPerp = b - up * bz;
        float bNorm = bPerp.magnitude, chord = b.magnitude;
        // A near-vertical chord has almost no horizontal span to hang a curve in, and a ratio at 1
        // has no slack.
        if (chord < 1e-7f || lengthRatio <= 1f + 5e-4f || bNorm < chord * 0.01f) return false;

        Vector3 n = bPerp / bNorm;
        double L = (double)chord * lengthRatio;
        // The arc must be longer than the straight-line height difference; lateral at or below 1
        // means no sag fits.
        double lateral = System.Math.Sqrt(L * L - (double)bz * bz) / bNorm;
        if (lateral <= 1) return false;

        // sinh(t) / t = lateral, t = half the horizontal span over the catenary parameter
        double lo = 1e-6, hi = 60;
        // sinh(t)/t rises from 1, so lo and hi bracket the root; hi = 60 bounds the largest ratio
        // solved.
        for (int it = 0; it < 90; it++)
        {
            double t = 0.5 * (lo + hi);
            if (System.Math.Sinh(t) / t < lateral) lo = t; else hi = t;
        }
        double half = 0.5 * (lo + hi);
        double c = bNorm / (2 * half);
        // Clamped just inside (-1, 1) so Atanh stays finite when the arc barely exceeds the height
        // difference.
        double slope = System.Math.Max(-0.999999, System.Math.Min(0.999999, bz / L));
        double x0 = bNorm * 0.5 - c * Atanh(slope); // horizontal offset of the lowest point from A
        double vA = -x0 / c;
        double sinhA = System.Math.Sinh(vA), coshA = System.Math.Cosh(vA);

        // Sample count is arc length over step, rounded up and clamped; a 1 m arc with 0.05 step
        // gives 20.
        int samples = Mathf.Clamp(Mathf.CeilToInt((float)(L / Mathf.Max(1e-7f, step))), minSamples, maxSamples);
        for (int s = 0; s <= samples; s++)
        {
            // The ends are added as A and B exactly rather than evaluated, so rounding never moves
            // the fixed dots.
            if (s == 0) into.Add(A);
            else if (s == samples) into.Add(B);
            else
            {
                // arc length from A: c (sinh v - sinh vA) = L * s / samples
                double v = Asinh(L * s / samples / c + sinhA);
                double x = x0 + c * v;
                double y = c * (System.Math.Cosh(v) - coshA);
                into.Add(A + n * (float)x + up * (float)y);
            }
        }
        return true;
    }
}
