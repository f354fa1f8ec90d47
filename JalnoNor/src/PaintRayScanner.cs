// The Diagnosis scans that look out along rays from points on each triangle: Paint Hidden and Paint Unlit.

using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Marks black, in the Diagnosis layer, every triangle that <see cref="Marks"/> picks from its world
/// corners and normal. Rays leave from inside the model too, so they meet the inner side of its faces.
/// </summary>
public abstract class PaintRayScanner : MeshMapBaker
{
    public static readonly Color MarkColor = Color.black;

    public StatusBarController statusBar;
    public PaintDiagnosisController diagnosis;
    public string lastReport = "";
    public int triangles, markedTriangles, markedTexels;

    protected float reach;

    public override bool NeedsModelColliders { get { return true; } }

    /// <summary>True when the triangle (world corners, unit normal) is to be marked.</summary>
    protected abstract bool Marks(Vector3 a, Vector3 b, Vector3 c, Vector3 normal);

    /// <summary>The status line the finished scan reports.</summary>
    protected abstract string Report();

    protected override void OnBeforeBake(GameObject model)
    {
        triangles = markedTriangles = markedTexels = 0;
        reach = Mathf.Max(1e-3f, ModelBounds(model).size.magnitude * 2f);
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
            bool savedBackfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            if (Marks(a, b, c, normal)) { colors[t] = MarkColor; markedTriangles++; }
            Physics.queriesHitBackfaces = savedBackfaces;
            if ((t & 63) == 63 && onProgress != null) onProgress((t + 1) / (float)colors.Length, MapName);
            if ((t & 63) == 63 && !Synchronous()) yield return null;
        }
        markedTexels += PaintDiagnosisController.PaintPolygons(rasterizer, colors, pixels, written);
        result(true);
    }

    protected override void OnAfterBake()
    {
        lastReport = Report();
        if (statusBar != null && diagnosis == null) statusBar.SetStatus(lastReport);
    }

    protected bool Blocked(Vector3 origin, Vector3 dir, float distance)
    {
        if (diagnosis != null) return diagnosis.Blocked(origin, dir, distance);
        return Physics.Raycast(origin, dir, distance);
    }
}
