using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Everything a web spinner reads: the web's settings, its anchor dots in world space (with
/// surface normals and which ones float free), the model's size, surface and down direction,
/// the seeded random stream, and helpers for random ranges and sagging threads.
/// </summary>
public class WebSpinInput
{
    public SpiderWebData data;
    public List<Vector3> anchors = new List<Vector3>();
    public List<Vector3> anchorNormals = new List<Vector3>();
    public List<bool> anchorFloating = new List<bool>();
    public float modelSize = 1f;
    public VineSurface surface;
    public VineNoise rng;
    /// <summary>Thread radius, world units.</summary>
    public float thickness;
    public Vector3 down = Vector3.down;
    public Vector3 hubOffsetWorld;

    /// <summary>The web's sag setting, never negative.</summary>
    public float Sag => data != null ? Mathf.Max(0f, data.sag) : 0f;

    /// <summary>A random value between a and b from the web's stream.</summary>
    public float Range(float a, float b)
    {
        return a + (b - a) * rng.Next();
    }

    /// <summary>A random unit direction, uniform over the sphere.</summary>
    public Vector3 RandomDirection()
    {
        float z = rng.Next() * 2f - 1f;
        float a = rng.Next() * Mathf.PI * 2f;
        float r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
        return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
    }

    /// <summary>The mean of the anchor normals, or up when they cancel out.</summary>
    public Vector3 AverageNormal()
    {
        Vector3 s = Vector3.zero;
        foreach (Vector3 n in anchorNormals) s += n;
        return s.sqrMagnitude > 1e-12f ? s.normalized : Vector3.up;
    }

    /// <summary>
    /// A thread from a to b in segs pieces that droops toward down by sag times its length
    /// (a parabola, deepest mid-way), each inner point pushed sideways at random by up to
    /// wobble times the length.
    /// </summary>
    public WebThread Sagged(Vector3 a, Vector3 b, int segs, float sag, float wobble, int role, float radius)
    {
        var t = new WebThread(role, radius);
        segs = Mathf.Max(1, segs);
        float len = Vector3.Distance(a, b);
        for (int i = 0; i <= segs; i++)
        {
            float f = (float)i / segs;
            Vector3 p = Vector3.Lerp(a, b, f) + down * (sag * len * 4f * f * (1f - f));
            if (i > 0 && i < segs && wobble > 0f) p += RandomDirection() * (wobble * len * rng.Next());
            t.pos.Add(p);
        }
        return t;
    }
}
