/*
 * Turns a retopo builder into Wavefront OBJ text and writes it to one path in a single call. Write
 * first refuses a missing builder, an empty mesh or an empty path, leaving the reason in
 * LastError. It then lists every point at its lifted position, every stored normal in the same
 * order, and each face as a line of point indices. LastQuadCount and LastTriangleCount are tallied
 * as the faces are written.
 */
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes the retopo builder out as a plain Wavefront OBJ: the points, their
/// normals, and the faces - quad or three-sided, as each face is.
///
/// Indices are global (1-based across the whole file).
/// </summary>
public static class RetopoObjWriter
{
    public static string LastError = "";
    public static int LastQuadCount;
    public static int LastTriangleCount;

    /// <summary>
    /// lift  the same lift the view uses, so the file is what is on screen.
    /// </summary>
    public static bool Write(RetopoMeshBuilder builder, float lift, string objPath)
    {
        // Counters and the error are reset first, so an early return never reports figures from an
        // earlier export.
        LastQuadCount = 0;
        LastTriangleCount = 0;
        LastError = "";

        if (builder == null)
        {
            LastError = "No retopo mesh.";
            return false;
        }
        if (builder.FaceCount == 0 || builder.VertexCount == 0)
        {
            LastError = "The retopo mesh is empty - build a face first.";
            return false;
        }
        if (string.IsNullOrEmpty(objPath))
        {
            LastError = "No file path.";
            return false;
        }

        // The invariant culture keeps '.' as the decimal point on any machine locale, and the "R"
        // format writes floats that read back to the same value.
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder sb = new StringBuilder(builder.VertexCount * 64 + builder.FaceCount * 24);

        sb.Append("# JalnoNor - Retopo export\n");
        sb.Append("# ").Append(builder.VertexCount).Append(" vertices, ")
          .Append(builder.FaceCount).Append(" faces, lift ")
          .Append(lift.ToString("0.0000", inv)).Append('\n');
        sb.Append("o RetopoMesh\n");

        for (int i = 0; i < builder.VertexCount; i++)
        {
            Vector3 p = builder.vertices[i].Displayed(lift);
            sb.Append("v ")
              .Append(p.x.ToString("R", inv)).Append(' ')
              .Append(p.y.ToString("R", inv)).Append(' ')
              .Append(p.z.ToString("R", inv)).Append('\n');
        }

        // Normals follow the same order as the points, so point i pairs with the i-th vn line;
        // they are written as stored, without the lift.
        for (int i = 0; i < builder.VertexCount; i++)
        {
            Vector3 n = builder.vertices[i].normal;
            sb.Append("vn ")
              .Append(n.x.ToString("R", inv)).Append(' ')
              .Append(n.y.ToString("R", inv)).Append(' ')
              .Append(n.z.ToString("R", inv)).Append('\n');
        }

        for (int f = 0; f < builder.FaceCount; f++)
        {
            int[] idx = builder.faces[f].indices;
            if (idx == null || idx.Length < 3) continue;
            sb.Append('f');
            for (int i = 0; i < idx.Length; i++)
            {
                // OBJ counts from 1, so point 4 is written as " 5//5", the same number naming both
                // its v and vn lines.
                int gi = idx[i] + 1;
                sb.Append(' ').Append(gi).Append("//").Append(gi);
            }
            sb.Append('\n');

            if (idx.Length == 4) LastQuadCount++;
            else if (idx.Length == 3) LastTriangleCount++;
        }

        // The whole text is built in memory and only then written; on failure the message goes to
        // LastError and the log, and no counts are cleared.
        try
        {
            File.WriteAllText(objPath, sb.ToString());
            return true;
        }
        catch (System.Exception ex)
        {
            LastError = ex.Message;
            Debug.LogError("[RetopoObjWriter] Failed to write '" + objPath + "': " + ex.Message);
            return false;
        }
    }
}
