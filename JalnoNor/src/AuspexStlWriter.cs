/*
 * Collects the triangles of all parts into one flat list of converted corners before opening the
 * file, so the triangle count is known up front. Only then does it stream the binary STL: an
 * 80-byte header, a uint count, and one 50-byte record per triangle. LastError is a single static
 * shared by every call, and each Write clears it at the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.Gltf;
using UnityEngine;

/// <summary>
/// Writes parts as one binary STL for 3D printing: every triangle of every part, placed by its
/// root-local matrix and multiplied by scale (1000 turns metres into the millimetres slicers
/// expect). Unity's Y-up axes become Z-up, with the winding turned to keep faces outward.
/// Returns the triangle count, or -1 with LastError set.
/// </summary>
public static class AuspexStlWriter
{
    /// <summary>
    /// Not tied to a path or a call; read it right after a -1 return, because the next Write resets
    /// it.
    /// </summary>
    public static string LastError = "";

    public static int Write(string path, List<GlbExportPart> parts, float scale)
    {
        LastError = "";
        if (string.IsNullOrEmpty(path) || parts == null)
        {
            LastError = "Nothing to write.";
            return -1;
        }
        List<Vector3> tris = new List<Vector3>();
        foreach (GlbExportPart part in parts)
        {
            if (part == null || part.mesh == null) continue;
            Mesh mesh = part.mesh;
            Vector3[] v = mesh.vertices;
            // Clamps into 0..subMeshCount-1: index 5 on a three-submesh mesh reads submesh 2, and
            // a negative index reads submesh 0.
            int sub = Mathf.Clamp(part.submeshIndex, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            int[] idx = mesh.GetTriangles(sub);
            // Stops at the last whole triple, so one or two trailing indices are ignored.
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                Vector3 a = ToStl(part.toRootLocal.MultiplyPoint3x4(v[idx[t]]) * scale);
                Vector3 b = ToStl(part.toRootLocal.MultiplyPoint3x4(v[idx[t + 1]]) * scale);
                Vector3 c = ToStl(part.toRootLocal.MultiplyPoint3x4(v[idx[t + 2]]) * scale);
                // Storing a, c, b swaps two corners. The y/z swap in ToStl mirrors the model, and
                // this swap puts the winding back.
                tris.Add(a);
                tris.Add(c);
                tris.Add(b);
            }
        }
        // Every pass above adds exactly three vectors, so this division is exact.
        int count = tris.Count / 3;
        if (count == 0)
        {
            LastError = "The parts hold no triangles.";
            return -1;
        }
        try
        {
            string dir = Path.GetDirectoryName(path);
            // An empty dir means a bare file name, so no folder is created.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                byte[] header = new byte[80];
                // Invariant culture keeps a dot as the decimal mark on any locale; scale 1000 ends
                // the text in "x 1000".
                byte[] text = System.Text.Encoding.ASCII.GetBytes("JalnoNor STL, units: mm x " + scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                // Text longer than 80 bytes is cut off, and shorter text leaves the remaining
                // bytes zero.
                Array.Copy(text, header, Math.Min(text.Length, header.Length));
                w.Write(header);
                w.Write((uint)count);
                for (int i = 0; i < tris.Count; i += 3)
                {
                    Vector3 a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    // A zero-area triangle gets a zero normal rather than the result of
                    // normalizing a zero vector.
                    n = n.sqrMagnitude > 0f ? n.normalized : Vector3.zero;
                    Put(w, n);
                    Put(w, a);
                    Put(w, b);
                    Put(w, c);
                    // Attribute byte count, which is zero in plain STL.
                    w.Write((ushort)0);
                }
            }
        }
        catch (Exception e)
        {
            // The exception message becomes LastError, so the caller sees the IO reason.
            LastError = e.Message;
            return -1;
        }
        return count;
    }

    static Vector3 ToStl(Vector3 p)
    {
        // A point (1, 2, 3) becomes (1, 3, 2).
        return new Vector3(p.x, p.z, p.y);
    }

    static void Put(BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }
}
