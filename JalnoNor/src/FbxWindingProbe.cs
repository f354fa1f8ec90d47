using System.Collections.Generic;
using UnityEngine;

/// counts faces whose winding disagrees with their averaged vertex normals, on the source mesh
/// and on what is written, and notes the first parts where that happens.
/// these only report.
public static class FbxWindingProbe
{
    // faces measured, and how many of them were flipped

    public static int srcTri, srcTriFlipped, srcQuad, srcQuadFlipped;
    public static int outTri, outTriFlipped, outQuad, outQuadFlipped;
    public static string flippedParts = "";
    static readonly HashSet<string> partsSeen = new HashSet<string>();

    /// <summary>
    /// Call before each export; the counters are static and accumulate across meshes until reset.
    /// </summary>
    public static void Reset()
    {
        srcTri = srcTriFlipped = srcQuad = srcQuadFlipped = 0;
        outTri = outTriFlipped = outQuad = outQuadFlipped = 0;
        flippedParts = "";
        partsSeen.Clear();
    }

    public static void MeasureSource(Mesh mesh, int[] tris, int[] sizes, Vector3[] verts, Vector3[] normals)
    {
        if (tris == null || sizes == null || verts == null || normals == null || normals.Length != verts.Length) return;
        int cur = 0;
        for (int i = 0; i < sizes.Length; i++)
        {
            int n = sizes[i];
            Vector3 geo = Vector3.zero, nrm = Vector3.zero;
            // A face of n corners is fanned into n-2 triangles; a quad uses 6 indices. Sizes below
            // 3 add no triangles and count as unflipped.
            for (int j = 0; j < (n - 2) * 3; j += 3)
            {
                int a = tris[cur + j], b = tris[cur + j + 1], c = tris[cur + j + 2];
                geo += Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                nrm += normals[a] + normals[b] + normals[c];
            }
            cur += (n - 2) * 3;
            // A negative dot means the face's cross-product normal points against its averaged
            // vertex normals.
            bool flipped = Vector3.Dot(geo, nrm) < 0f;
            // Faces of 5 or more corners are checked and noted but add to neither tally.
            if (n == 3) { srcTri++;  if (flipped) srcTriFlipped++; }
            else if (n == 4) { srcQuad++; if (flipped) srcQuadFlipped++; }
            if (flipped) Note(mesh, "src" + n);
        }
    }

    /// measure written quads. a quad whose last index repeats the third or the first is counted as
    /// a triangle from its first three corners, everything else as the sum of its two triangles.
    public static void MeasureWritten(Mesh mesh, int[] quads, Vector3[] verts, Vector3[] normals)
    {
        if (quads == null || verts == null || normals == null || normals.Length != verts.Length) return;
        // A trailing group of fewer than four indices is ignored.
        for (int i = 0; i + 3 < quads.Length; i += 4)
        {
            int a = quads[i], b = quads[i + 1], c = quads[i + 2], d = quads[i + 3];
            // A repeated last corner marks a triangle packed into a quad slot, e.g. a,b,c,c.
            bool degenerate = d == c || d == a;
            Vector3 geo = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            Vector3 nrm = normals[a] + normals[b] + normals[c];
            if (!degenerate)
            {
                geo += Vector3.Cross(verts[c] - verts[a], verts[d] - verts[a]);
                nrm += normals[d];
            }
            bool flipped = Vector3.Dot(geo, nrm) < 0f;
            if (degenerate) { outTri++;  if (flipped) outTriFlipped++; }
            else { outQuad++; if (flipped) outQuadFlipped++; }
            if (flipped) Note(mesh, degenerate ? "out3" : "out4");
        }
    }

    static void Note(Mesh mesh, string tag)
    {
        string key = (mesh != null ? mesh.name : "?") + ":" + tag;
        // At most 12 distinct mesh:tag keys are listed, and each only once, to keep the report
        // short.
        if (partsSeen.Count >= 12 || !partsSeen.Add(key)) return;
        flippedParts += (flippedParts.Length > 0 ? ", " : "") + key;
    }

    public static string Describe() =>
        "SOURCE tris flipped " + srcTriFlipped + "/" + srcTri + " quads " + srcQuadFlipped + "/" + srcQuad
        + " | WRITTEN tris flipped " + outTriFlipped + "/" + outTri + " quads " + outQuadFlipped + "/" + outQuad
        + (flippedParts.Length > 0 ? " | parts: " + flippedParts : "");

}
