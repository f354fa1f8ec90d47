/*
 * Builds one OBJ text and one MTL text in memory from a list of parts. Each part adds its used
 * vertices transformed by its matrix, optional UVs and normals, one object with its own material,
 * and an optional albedo PNG. Face indices are offset by the vertex counts of earlier parts. PNGs
 * are written as each part is reached, but the MTL and OBJ files are written only after every part
 * passes its checks. lastError holds the reason for the latest failure and is empty after a
 * success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes mesh parts as a right-handed OBJ (x mirrored, winding reversed, as OBJ readers
/// expect) with an MTL beside it: one object and one material per part, the part's albedo
/// saved as a PNG next to them when one is given.
/// </summary>
public static class MeshGroupObjWriter
{
    public class Part
    {
        public Mesh mesh;
        public int submesh;
        public Matrix4x4 matrix = Matrix4x4.identity;
        public string materialName = "";
        public Texture2D albedo;
    }

    /// <summary>
    /// Static and overwritten by each Write, so read it right after the failed call.
    /// </summary>
    public static string lastError = "";

    /// <summary>One submesh as an OBJ; <paramref name="albedo"/> (optional) is written as
    /// <paramref name="textureFileName"/> (default: the OBJ name plus "_albedo.png").</summary>
    public static bool WriteObjWithMtl(Mesh mesh, int submesh, Matrix4x4 matrix, string objPath, string materialName,
        Texture2D albedo, string textureFileName)
    {
        var part = new Part { mesh = mesh, submesh = submesh, matrix = matrix, materialName = materialName, albedo = albedo };
        return Write(new List<Part> { part }, objPath, textureFileName);
    }

    public static bool Write(List<Part> parts, string objPath, string singleTextureName = null)
    {
        lastError = "";
        if (parts == null || parts.Count == 0 || string.IsNullOrEmpty(objPath)) { lastError = "nothing to write"; return false; }
        // Invariant culture keeps '.' as the decimal separator whatever the system locale.
        var inv = CultureInfo.InvariantCulture;
        string dir = Path.GetDirectoryName(objPath);
        string stem = Path.GetFileNameWithoutExtension(objPath);
        string mtlName = stem + ".mtl";
        var obj = new StringBuilder();
        var mtl = new StringBuilder();
        obj.Append("# JalnoNor mesh group export\nmtllib ").Append(mtlName).Append('\n');
        int offset = 0;
        var usedNames = new HashSet<string>();
        try
        {
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            for (int p = 0; p < parts.Count; p++)
            {
                Part part = parts[p];
                // A single bad part fails the whole write.
                if (part == null || part.mesh == null || !part.mesh.isReadable) { lastError = "part " + (p + 1) + " has no readable mesh"; return false; }
                if (part.submesh < 0 || part.submesh >= part.mesh.subMeshCount) { lastError = "part " + (p + 1) + " has no submesh " + part.submesh; return false; }
                // Material names must be unique in the MTL, so a repeat gets "_" plus the part
                // number appended until it is free.
                string mat = ObjNameSanitizer.MaterialName(part.materialName, "material" + (p + 1));
                while (!usedNames.Add(mat)) mat += "_" + (p + 1);

                int[] tris = part.mesh.GetTriangles(part.submesh);
                Vector3[] v = part.mesh.vertices;
                Vector3[] n = part.mesh.normals;
                Vector2[] uv = part.mesh.uv;
                bool hasN = n != null && n.Length == v.Length, hasUv = uv != null && uv.Length == v.Length;
                var map = new Dictionary<int, int>();
                var order = new List<int>();
                // Keeps only the vertices the submesh uses, in first-use order, so the part's v,
                // vt and vn lines match one-to-one.
                foreach (int i in tris) if (!map.ContainsKey(i)) { map[i] = order.Count; order.Add(i); }
                Matrix4x4 nm = part.matrix.inverse.transpose;
                foreach (int i in order)
                {
                    Vector3 w = part.matrix.MultiplyPoint3x4(v[i]);
                    // x is negated to mirror into right-handed space; "R" formatting round-trips
                    // the float.
                    obj.Append("v ").Append((-w.x).ToString("R", inv)).Append(' ').Append(w.y.ToString("R", inv)).Append(' ').Append(w.z.ToString("R", inv)).Append('\n');
                }
                if (hasUv) foreach (int i in order) obj.Append("vt ").Append(uv[i].x.ToString("R", inv)).Append(' ').Append(uv[i].y.ToString("R", inv)).Append('\n');
                if (hasN)
                    foreach (int i in order)
                    {
                        // Normals get the same inverse-transpose transform and x mirroring as the
                        // positions.
                        Vector3 wn = nm.MultiplyVector(n[i]).normalized;
                        obj.Append("vn ").Append((-wn.x).ToString("R", inv)).Append(' ').Append(wn.y.ToString("R", inv)).Append(' ').Append(wn.z.ToString("R", inv)).Append('\n');
                    }
                obj.Append("o ").Append(ObjNameSanitizer.FileBase(mat)).Append("\nusemtl ").Append(mat).Append('\n');
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    obj.Append('f');
                    // Corner order 0, 2, 1 reverses the winding that mirroring x would otherwise
                    // turn inside out.
                    foreach (int k in new[] { 0, 2, 1 })
                    {
                        // OBJ indices are 1-based and count across the whole file; e.g. after a
                        // first part of 100 vertices, the second part starts at 101.
                        int idx = offset + map[tris[t + k]] + 1;
                        obj.Append(' ').Append(idx);
                        // With v, vt and vn sharing numbering, one index serves all three; normals
                        // without UVs give "i//i".
                        if (hasUv || hasN) obj.Append('/').Append(hasUv ? idx.ToString(inv) : "");
                        if (hasN) obj.Append('/').Append(idx);
                    }
                    obj.Append('\n');
                }
                offset += order.Count;

                // Plain white diffuse, no ambient or specular, fully opaque, illumination model 1.
                mtl.Append("newmtl ").Append(mat).Append("\nKd 1 1 1\nKa 0 0 0\nKs 0 0 0\nd 1\nillum 1\n");
                if (part.albedo != null && part.albedo.isReadable)
                {
                    // The given texture name applies only to a single-part write; otherwise the
                    // OBJ stem plus material name keeps the files apart.
                    string tex = parts.Count == 1 && !string.IsNullOrEmpty(singleTextureName) ? singleTextureName
                        : stem + "_" + ObjNameSanitizer.FileBase(mat) + "_albedo.png";
                    // GetDirectoryName returns null for a root path, hence the empty-string
                    // fallback.
                    File.WriteAllBytes(Path.Combine(dir ?? "", tex), part.albedo.EncodeToPNG());
                    mtl.Append("map_Kd ").Append(tex).Append('\n');
                }
                mtl.Append('\n');
            }
            File.WriteAllText(Path.Combine(dir ?? "", mtlName), mtl.ToString());
            File.WriteAllText(objPath, obj.ToString());
            return true;
        }
        catch (Exception e)
        {
            lastError = e.Message;
            Debug.LogWarning("[MeshGroupObjWriter] " + objPath + ": " + e.Message);
            return false;
        }
    }
}
