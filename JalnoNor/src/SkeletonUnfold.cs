using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Flattens an outline or a face selection that wraps over an edge: the points or triangles
/// whose normals lean away from the main face (more than FoldDegrees) are turned about the
/// crease, the line where the two faces meet, into the main face's plane, as paper unfolds.
/// The lists are edited in place; the return is how many points or triangles moved.
/// </summary>
public static class SkeletonUnfold
{
    public const float FoldDegrees = 30f;

    public static int UnfoldPoints(List<Vector3> pts, List<Vector3> nrm, out Vector3 mainNormal, out Vector3 crease)
    {
        int n = Mathf.Min(pts.Count, nrm.Count);
        var normals = new List<Vector3>(n);
        for (int i = 0; i < n; i++) normals.Add(nrm[i]);
        int moved = Unfold(pts, normals, 1, out mainNormal, out crease);
        for (int i = 0; i < n; i++)
            if (Vector3.Angle(nrm[i], mainNormal) > FoldDegrees) nrm[i] = mainNormal;
        return moved;
    }

    /// <summary>pts holds triangles, three corners each.</summary>
    public static int UnfoldTriangles(List<Vector3> pts, out Vector3 mainNormal, out Vector3 crease)
    {
        var normals = new List<Vector3>(pts.Count / 3);
        for (int t = 0; t + 2 < pts.Count; t += 3)
            normals.Add(Vector3.Cross(pts[t + 1] - pts[t], pts[t + 2] - pts[t]).normalized);
        return Unfold(pts, normals, 3, out mainNormal, out crease);
    }

    // Each item is `stride` consecutive points sharing normals[item].
    static int Unfold(List<Vector3> pts, List<Vector3> normals, int stride, out Vector3 mainNormal, out Vector3 crease)
    {
        mainNormal = Dominant(normals);
        crease = Vector3.zero;
        if (mainNormal == Vector3.zero) return 0;

        // The folded side: the mean of the normals that lean away from the main face.
        Vector3 side = Vector3.zero;
        var main = new List<Vector3>();
        var off = new List<int>();
        for (int k = 0; k < normals.Count; k++)
        {
            if (Vector3.Angle(normals[k], mainNormal) > FoldDegrees) { side += normals[k]; off.Add(k); }
            else for (int j = 0; j < stride; j++) main.Add(pts[k * stride + j]);
        }
        if (off.Count == 0 || main.Count == 0 || side == Vector3.zero) return 0;
        side.Normalize();
        Vector3 axis = Vector3.Cross(side, mainNormal);
        if (axis.sqrMagnitude < 1e-10f) return 0;
        crease = axis.normalized;

        // The hinge: the main-face point nearest the folded points.
        Vector3 foldCentre = Vector3.zero;
        foreach (int k in off)
            for (int j = 0; j < stride; j++) foldCentre += pts[k * stride + j];
        foldCentre /= off.Count * stride;
        Vector3 pivot = main[0];
        foreach (Vector3 p in main)
            if ((p - foldCentre).sqrMagnitude < (pivot - foldCentre).sqrMagnitude) pivot = p;

        Quaternion turn = Quaternion.FromToRotation(side, mainNormal);
        foreach (int k in off)
            for (int j = 0; j < stride; j++)
            {
                int i = k * stride + j;
                pts[i] = pivot + turn * (pts[i] - pivot);
            }
        return off.Count;
    }

    // The normal shared by most items: each normal scores the items within FoldDegrees of it.
    static Vector3 Dominant(List<Vector3> normals)
    {
        Vector3 best = Vector3.zero;
        int bestCount = 0;
        // At most 256 candidates are scored, so big selections stay quick.
        int step = Mathf.Max(1, normals.Count / 256);
        for (int a = 0; a < normals.Count; a += step)
        {
            if (normals[a] == Vector3.zero) continue;
            int c = 0;
            Vector3 sum = Vector3.zero;
            foreach (Vector3 b in normals)
                if (b != Vector3.zero && Vector3.Angle(normals[a], b) <= FoldDegrees) { c++; sum += b; }
            if (c > bestCount) { bestCount = c; best = sum.normalized; }
        }
        return best;
    }
}
