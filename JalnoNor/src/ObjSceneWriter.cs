// The project's whole-scene OBJ export: every part as its own object and material, optional point welding, original polygons kept, and an MTL naming each part's maps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using JalnoNor.Gltf;
using UnityEngine;

/// <summary>
/// Writes "&lt;file&gt;.obj" and "&lt;file&gt;.mtl". Points go through each part's toRootLocal, X
/// negated for OBJ's right-handed axes and faces reversed. With <see cref="WeldVertices"/> the
/// corners that land on exactly the same point share one "v" line (UVs and normals stay per corner).
/// Faces come back as the source's quads and n-gons when a <see cref="SourcePolygons"/> record fits,
/// each written from the corner whose fan gives back the source's triangles (a reader splits a
/// polygon as a fan from its first corner); a face that is no fan from any corner stays triangles.
/// The MTL names the colour map (map_Kd, else the PBR plan's base colour) and, from the PBR plan,
/// normal (norm), roughness (map_Pr) and metallic (map_Pm) maps.
/// </summary>
public static class ObjSceneWriter
{
    public static bool WeldVertices = true;
    public static int LastWeldedCount;
    public static int LastPolygonCount;
    public static int LastSplitFaceCount;
    public static string LastError = "";

    public static bool Write(string path, List<GlbExportPart> parts, List<string> mapNames,
        List<PbrSubmeshFiles> pbrPlans, List<SourcePolygons> polygons)
    {
        LastWeldedCount = 0;
        LastPolygonCount = 0;
        LastSplitFaceCount = 0;
        LastError = "";
        if (string.IsNullOrEmpty(path) || parts == null || parts.Count == 0)
        {
            LastError = "nothing to write";
            return false;
        }
        CultureInfo inv = CultureInfo.InvariantCulture;
        string dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir)) dir = Directory.GetCurrentDirectory();
        string mtlName = Path.GetFileNameWithoutExtension(path) + ".mtl";

        StringBuilder obj = new StringBuilder(1 << 16);
        StringBuilder mtl = new StringBuilder(1024);
        obj.Append("# JalnoNor scene export (").Append(parts.Count).Append(" parts)\nmtllib ").Append(mtlName).Append('\n');
        mtl.Append("# JalnoNor scene materials\n");

        Dictionary<Vector3, int> welded = new Dictionary<Vector3, int>();
        int vCount = 0, vtCount = 0, vnCount = 0, corners = 0;
        HashSet<string> usedNames = new HashSet<string>();
        for (int p = 0; p < parts.Count; p++)
        {
            GlbExportPart part = parts[p];
            if (part == null || part.mesh == null || part.submeshIndex < 0 || part.submeshIndex >= part.mesh.subMeshCount) continue;
            Mesh mesh = part.mesh;
            string matName = ObjNameSanitizer.MaterialName(part.name, "Part" + (p + 1));
            string unique = matName;
            for (int k = 2; !usedNames.Add(unique); k++) unique = matName + "_" + k;

            mtl.Append("\nnewmtl ").Append(unique).Append("\nKa 0 0 0\nKd 1 1 1\nd 1\nillum 2\n");
            string map = mapNames != null && p < mapNames.Count ? mapNames[p] : null;
            PbrSubmeshFiles pbr = pbrPlans != null && p < pbrPlans.Count ? pbrPlans[p] : null;
            if (string.IsNullOrEmpty(map) && pbr != null) map = pbr.baseColor;
            if (!string.IsNullOrEmpty(map)) mtl.Append("map_Kd ").Append(Path.GetFileName(map)).Append('\n');
            if (pbr != null)
            {
                if (!string.IsNullOrEmpty(pbr.normal)) mtl.Append("norm ").Append(Path.GetFileName(pbr.normal)).Append('\n');
                if (!string.IsNullOrEmpty(pbr.roughness)) mtl.Append("map_Pr ").Append(Path.GetFileName(pbr.roughness)).Append('\n');
                if (!string.IsNullOrEmpty(pbr.metallic)) mtl.Append("map_Pm ").Append(Path.GetFileName(pbr.metallic)).Append('\n');
            }

            Vector3[] v = mesh.vertices;
            Vector3[] n = mesh.normals;
            Vector2[] uv = mesh.uv;
            bool hasN = n != null && n.Length == v.Length;
            bool hasUV = uv != null && uv.Length == v.Length;
            int[] tris = mesh.GetTriangles(part.submeshIndex);
            int[] sizes = null;
            int[] faces = tris;
            SourcePolygons record = SourcePolygons.For(polygons, mesh, part.submeshIndex);
            int[] table = record != null ? record.SizesFor(part.submeshIndex) : null;
            if (table != null && PolygonRebuilder.SizesFit(table, tris.Length))
            {
                int split;
                faces = PolygonRebuilder.Rebuild(tris, table, out sizes, out split);
                faces = StartOnFan(tris, table, faces, ref sizes, ref split);
                LastSplitFaceCount += split;
                LastPolygonCount += PolygonRebuilder.CountPolygons(sizes);
            }
            if (sizes == null)
            {
                sizes = new int[tris.Length / 3];
                for (int i = 0; i < sizes.Length; i++) sizes[i] = 3;
            }

            obj.Append("o ").Append(unique).Append('\n');
            Matrix4x4 m = part.toRootLocal;
            Matrix4x4 nm = m.inverse.transpose;
            int[] vIndex = new int[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 q = m.MultiplyPoint3x4(v[i]);
                q.x = -q.x;
                int at;
                if (WeldVertices && welded.TryGetValue(q, out at))
                {
                    vIndex[i] = at;
                    continue;
                }
                vCount++;
                vIndex[i] = vCount;
                if (WeldVertices) welded[q] = vCount;
                obj.Append("v ").Append(q.x.ToString("R", inv)).Append(' ').Append(q.y.ToString("R", inv)).Append(' ').Append(q.z.ToString("R", inv)).Append('\n');
            }
            int vtBase = vtCount, vnBase = vnCount;
            if (hasUV)
            {
                for (int i = 0; i < uv.Length; i++) obj.Append("vt ").Append(uv[i].x.ToString("R", inv)).Append(' ').Append(uv[i].y.ToString("R", inv)).Append('\n');
                vtCount += uv.Length;
            }
            if (hasN)
            {
                for (int i = 0; i < n.Length; i++)
                {
                    Vector3 d = nm.MultiplyVector(n[i]).normalized;
                    obj.Append("vn ").Append((-d.x).ToString("R", inv)).Append(' ').Append(d.y.ToString("R", inv)).Append(' ').Append(d.z.ToString("R", inv)).Append('\n');
                }
                vnCount += n.Length;
            }
            obj.Append("usemtl ").Append(unique).Append('\n');
            int f0 = 0;
            for (int f = 0; f < sizes.Length; f++)
            {
                obj.Append('f');
                for (int k = sizes[f] - 1; k >= 0; k--)
                {
                    int src = faces[f0 + k];
                    obj.Append(' ').Append(vIndex[src]);
                    if (hasUV || hasN) obj.Append('/').Append(hasUV ? (vtBase + src + 1).ToString(inv) : "");
                    if (hasN) obj.Append('/').Append(vnBase + src + 1);
                }
                obj.Append('\n');
                f0 += sizes[f];
            }
            corners += v.Length;
        }
        LastWeldedCount = WeldVertices ? corners - vCount : 0;
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, obj.ToString());
            File.WriteAllText(Path.Combine(dir, mtlName), mtl.ToString());
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }
    /// <summary>
    /// Reorders each rebuilt polygon so that the corner written first (the faces are written last
    /// corner first) is one whose fan has exactly the source triangles; with none, the face goes
    /// back to its triangles and counts as split.
    /// </summary>
    static int[] StartOnFan(int[] tris, int[] table, int[] faces, ref int[] sizes, ref int split)
    {
        if (faces == null) return null;
        var outFaces = new List<int>(faces.Length);
        var outSizes = new List<int>(sizes.Length);
        var source = new HashSet<(int, int, int)>();
        int t = 0, f0 = 0, o = 0;
        for (int f = 0; f < table.Length; f++)
        {
            int n = table[f];
            int count = (n - 2) * 3;
            if (n > 3 && sizes[o] == n)
            {
                source.Clear();
                for (int k = 0; k < count; k += 3) source.Add(TriangleKey(tris[t + k], tris[t + k + 1], tris[t + k + 2]));
                int apex = -1;
                for (int j = 0; j < n && apex < 0; j++)
                {
                    bool fan = true;
                    for (int i = 1; i + 1 < n && fan; i++)
                        fan = source.Contains(TriangleKey(faces[f0 + j], faces[f0 + (j + i) % n], faces[f0 + (j + i + 1) % n]));
                    if (fan) apex = j;
                }
                if (apex >= 0)
                {
                    for (int k = 0; k < n; k++) outFaces.Add(faces[f0 + (apex + 1 + k) % n]);
                    outSizes.Add(n);
                }
                else
                {
                    for (int k = 0; k < count; k++) outFaces.Add(tris[t + k]);
                    for (int k = 0; k < n - 2; k++) outSizes.Add(3);
                    split++;
                }
                f0 += n;
                o++;
            }
            else
            {
                // A triangle, or a face the rebuild already left as its triangles.
                int kept = n > 3 ? n - 2 : 1;
                for (int k = 0; k < kept; k++)
                {
                    for (int c = 0; c < 3; c++) outFaces.Add(faces[f0 + c]);
                    outSizes.Add(3);
                    f0 += 3;
                    o++;
                }
            }
            t += count;
        }
        sizes = outSizes.ToArray();
        return outFaces.ToArray();
    }

    /// <summary>The three corners of a triangle in any order, as one key.</summary>
    static (int, int, int) TriangleKey(int a, int b, int c)
    {
        int lo = Math.Min(a, Math.Min(b, c)), hi = Math.Max(a, Math.Max(b, c));
        return (lo, a + b + c - lo - hi, hi);
    }
}
