// Scans the painted model for paint that lands on hidden parts.

using UnityEngine;

/// <summary>
/// Paint Hidden: marks black, in the Diagnosis layer, every triangle where some of its area
/// cannot be seen from outside the model. A few points on each triangle look out over the
/// hemisphere above it; a point is seen when one of those rays leaves the model without meeting
/// an opaque part (Transparent parts let rays through).
/// </summary>
public class PaintHiddenScanner : PaintRayScanner
{
    public int directions = 24;

    Vector3[] hemisphere;

    public override string MapName { get { return "Paint Hidden"; } }

    protected override void OnBeforeBake(GameObject model)
    {
        base.OnBeforeBake(model);
        hemisphere = Hemisphere(Mathf.Max(4, directions));
    }

    protected override string Report()
    {
        return "Paint Hidden: " + markedTriangles + " of " + triangles + " triangles cannot be seen from outside, in part or whole (black, "
            + markedTexels + " texels).";
    }

    /// <summary>Marks the triangle unless every sample point of it can see out of the model.</summary>
    protected override bool Marks(Vector3 a, Vector3 b, Vector3 c, Vector3 normal)
    {
        Quaternion frame = Quaternion.FromToRotation(Vector3.up, normal);
        float bias = reach * 1e-5f;
        Vector3[] points = { (a + b + c) / 3f, a * 0.7f + b * 0.15f + c * 0.15f, a * 0.15f + b * 0.7f + c * 0.15f, a * 0.15f + b * 0.15f + c * 0.7f };
        foreach (Vector3 p in points)
        {
            bool seen = false;
            for (int d = 0; d < hemisphere.Length && !seen; d++)
                seen = !Blocked(p + normal * bias, frame * hemisphere[d], reach);
            if (!seen) return true;
        }
        return false;
    }

    /// <summary>Directions over the +Y hemisphere, straight up first, then a golden-angle spiral.</summary>
    public static Vector3[] Hemisphere(int count)
    {
        var dirs = new Vector3[count];
        dirs[0] = Vector3.up;
        for (int k = 1; k < count; k++)
        {
            float y = 1f - (k - 0.5f) / (count - 1);
            float r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
            float phi = k * 2.39996323f;
            dirs[k] = new Vector3(r * Mathf.Cos(phi), Mathf.Max(0.02f, y), r * Mathf.Sin(phi)).normalized;
        }
        return dirs;
    }
}
