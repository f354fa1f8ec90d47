using System.Collections.Generic;
using System.Text;

/// <summary>
/// Writes the "f" lines of one OBJ part. When the part carries the sizes of its source polygons
/// (and they fit the triangle list), each polygon is written as one n-gon through
/// PolygonRebuilder; otherwise every triangle is its own face.
/// </summary>
public static class ObjFaceLines
{
    /// <summary>
    /// Appends the faces and returns how many were written. Corners are mesh vertex indices,
    /// mapped through byMainVertex and shifted by offset to the 1-based OBJ index; position, vt and
    /// vn share that index. rightHanded reverses each face's corner order, as the x mirror of a
    /// right-handed file flips the winding. splitFaces counts source polygons left as triangles.
    /// </summary>
    public static int Append(StringBuilder sb, int[] triangles, int[] polygonSizes, Dictionary<int, int> byMainVertex,
        int offset, bool rightHanded, bool withUv, bool withNormal, out int splitFaces)
    {
        splitFaces = 0;
        if (triangles == null || triangles.Length == 0) return 0;

        int[] corners = triangles;
        int[] sizes = null;
        if (polygonSizes != null)
        {
            int[] rebuilt = PolygonRebuilder.Rebuild(triangles, polygonSizes, out sizes, out splitFaces);
            if (rebuilt != null) corners = rebuilt;
            else sizes = null;
        }

        int faces = 0;
        int start = 0;
        int faceCount = sizes != null ? sizes.Length : triangles.Length / 3;
        for (int f = 0; f < faceCount; f++)
        {
            int n = sizes != null ? sizes[f] : 3;
            sb.Append('f');
            for (int k = 0; k < n; k++)
            {
                int corner = corners[start + (rightHanded ? n - 1 - k : k)];
                int index = byMainVertex[corner] + offset + 1;
                sb.Append(' ').Append(index);
                if (withUv && withNormal) sb.Append('/').Append(index).Append('/').Append(index);
                else if (withUv) sb.Append('/').Append(index);
                else if (withNormal) sb.Append("//").Append(index);
            }
            sb.Append('\n');
            start += n;
            faces++;
        }
        return faces;
    }
}
