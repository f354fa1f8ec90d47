// Scans the painted model for paint that lands on hidden parts.

using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Paint Hidden: marks black, in the Diagnosis layer, every triangle where some of its area
/// cannot be seen from outside the model. A few points on each triangle look out over the
/// hemisphere above it; a point is seen when one of those rays leaves the model without meeting
/// an opaque part (Transparent parts let rays through).
/// </summary>
public class PaintHiddenScanner : MeshMapBaker
{
    public static readonly Color HiddenColor = Color.black;

    public StatusBarController statusBar;
    public PaintDiagnosisController diagnosis;
    public int directions = 24;
    public string lastReport = "";
    public int triangles, hiddenTriangles, markedTexels;

    float reach;
    Vector3[] hemisphere;

    public override string MapName { get { return "Paint Hidden"; } }
    public override bool NeedsModelColliders { get { return true; } }

    protected override void OnBeforeBake(GameObject model)
    {
        triangles = hiddenTriangles = markedTexels = 0;
        reach = Mathf.Max(1e-3f, ModelBounds(model).size.magnitude * 2f);
        hemisphere = Hemisphere(Mathf.Max(4, directions));
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written,
        Action<float, string> onProgress, Action<bool> result)
    {
        int[] tris = target.mesh.GetTriangles(target.submesh);
        Vector3[] v = target.mesh.vertices;
        Matrix4x4 m = target.transform.localToWorldMatrix;
        var colors = new Color[tris.Length / 3];
        for (int t = 0; t < colors.Length; t++)
        {
            Vector3 a = m.MultiplyPoint3x4(v[tris[t * 3]]), b = m.MultiplyPoint3x4(v[tris[t * 3 + 1]]), c = m.MultiplyPoint3x4(v[tris[t * 3 + 2]]);
            Vector3 normal = Vector3.Cross(b - a, c - a);
            if (normal.sqrMagnitude < 1e-20f) continue;
            normal.Normalize();
            triangles++;
            // Rays leave from inside the model too, so they must meet the inner side of its faces.
            bool savedBackfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            if (!AllSeen(a, b, c, normal)) { colors[t] = HiddenColor; hiddenTriangles++; }
            Physics.queriesHitBackfaces = savedBackfaces;
            if ((t & 63) == 63 && onProgress != null) onProgress((t + 1) / (float)colors.Length, "looking out");
            if ((t & 63) == 63 && !Synchronous()) yield return null;
        }
        markedTexels += PaintDiagnosisController.PaintPolygons(rasterizer, colors, pixels, written);
        result(true);
    }

    protected override void OnAfterBake()
    {
        lastReport = "Paint Hidden: " + hiddenTriangles + " of " + triangles + " triangles cannot be seen from outside, in part or whole (black, "
            + markedTexels + " texels).";
        if (statusBar != null && diagnosis == null) statusBar.SetStatus(lastReport);
    }

    /// <summary>True when every sample point of the triangle can see out of the model.</summary>
    bool AllSeen(Vector3 a, Vector3 b, Vector3 c, Vector3 normal)
    {
        Quaternion frame = Quaternion.FromToRotation(Vector3.up, normal);
        float bias = reach * 1e-5f;
        Vector3[] points = { (a + b + c) / 3f, a * 0.7f + b * 0.15f + c * 0.15f, a * 0.15f + b * 0.7f + c * 0.15f, a * 0.15f + b * 0.15f + c * 0.7f };
        foreach (Vector3 p in points)
        {
            bool seen = false;
            for (int d = 0; d < hemisphere.Length && !seen; d++)
                seen = !Blocked(p + normal * bias, frame * hemisphere[d]);
            if (!seen) return false;
        }
        return true;
    }

    bool Blocked(Vector3 origin, Vector3 dir)
    {
        if (diagnosis != null) return diagnosis.Blocked(origin, dir, reach);
        return Physics.Raycast(origin, dir, reach);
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
