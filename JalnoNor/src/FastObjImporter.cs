/*
 * Parses an OBJ file in one pass into a shared vertex list and per-material triangle groups. It
 * then builds a Mesh with one submesh per group and a GameObject with a MeshFilter, a MeshRenderer
 * and an optional MeshCollider. Every distinct face-corner token becomes one output vertex, so a
 * position used with different UVs or normals is split. Materials come from ReadMtl when the
 * mtllib file is found, otherwise from copies of baseMaterial. Each group's fanned triangles and
 * recorded face sizes stay in matching order, and the sizes are handed to SourcePolygons.Attach
 * per submesh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Managed Wavefront OBJ reader: v / vt / vn / f (polygons fanned into triangles, negative indices
/// allowed), one submesh per usemtl, materials from the mtllib (Kd color, and map_Kd when textures
/// are imported). The source face sizes are recorded (SourcePolygons) so quads can be written back.
/// </summary>
public static class FastObjImporter
{
    /// <summary>How OBJ axes map to Unity's.</summary>
    public enum AxisConversion
    {
        /// <summary>Coordinates taken as they are.</summary>
        YUp,
        /// <summary>X negated: right-handed Y-up to Unity's left-handed Y-up.</summary>
        FlipX,
        /// <summary>Y and Z swapped: Z-up files.</summary>
        RzyPlus,
        /// <summary>Z negated: OpenGL's right-handed Y-up to Unity.</summary>
        YZ_OPENGL_TO_UNITY,
    }

    /// <summary>
    /// One submesh: triangle indices into the shared output lists, plus the corner count of each
    /// source face in file order.
    /// </summary>
    private class Group
    {
        public string material;
        public List<int> triangles = new List<int>();
        public List<int> sizes = new List<int>();
    }

    public static GameObject Load(string path, Material baseMaterial, bool createCollider, AxisConversion axis, bool importTextures)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("OBJ file not found", path);
        var pos = new List<Vector3>();
        var tex = new List<Vector2>();
        var nrm = new List<Vector3>();
        var outPos = new List<Vector3>();
        var outUv = new List<Vector2>();
        var outNrm = new List<Vector3>();
        // Maps a corner token such as 3/7/2 to its output vertex, so repeated tokens reuse one
        // vertex.
        var corners = new Dictionary<string, int>();
        var groups = new List<Group>();
        Group current = null;
        string mtlFile = null;
        bool anyUv = false, anyNormal = false;
        // Each of these conversions negates or swaps one axis, a reflection that reverses winding,
        // so the last two corners of every triangle are swapped to keep faces front-facing.
        bool mirror = axis == AxisConversion.FlipX || axis == AxisConversion.RzyPlus || axis == AxisConversion.YZ_OPENGL_TO_UNITY;
        var face = new List<int>();

        foreach (string raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // A null separator splits on any whitespace, and empty entries are dropped.
            string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (p[0])
            {
                case "v":
                    pos.Add(Convert(new Vector3(F(p, 1), F(p, 2), F(p, 3)), axis));
                    break;
                case "vt":
                    tex.Add(new Vector2(F(p, 1), F(p, 2)));
                    break;
                case "vn":
                    nrm.Add(Convert(new Vector3(F(p, 1), F(p, 2), F(p, 3)), axis));
                    break;
                case "mtllib":
                    // Substring(6) skips the six-letter keyword and keeps a file name that
                    // contains spaces.
                    mtlFile = line.Substring(6).Trim();
                    break;
                case "usemtl":
                    string name = p.Length > 1 ? line.Substring(6).Trim() : "";
                    // A material named again reuses its group, so all faces under that usemtl land
                    // in one submesh wherever they appear.
                    current = groups.Find(g => g.material == name);
                    if (current == null)
                    {
                        current = new Group { material = name };
                        groups.Add(current);
                    }
                    break;
                case "f":
                    // Faces before any usemtl go into a group with an empty material name.
                    if (current == null)
                    {
                        current = new Group { material = "" };
                        groups.Add(current);
                    }
                    face.Clear();
                    for (int i = 1; i < p.Length; i++)
                    {
                        if (!corners.TryGetValue(p[i], out int index))
                        {
                            string[] c = p[i].Split('/');
                            int vi = Index(c[0], pos.Count);
                            int ti = c.Length > 1 && c[1].Length > 0 ? Index(c[1], tex.Count) : -1;
                            int ni = c.Length > 2 && c[2].Length > 0 ? Index(c[2], nrm.Count) : -1;
                            // A vertex index outside the positions read so far is an error, so v
                            // lines must precede the faces that use them.
                            if (vi < 0 || vi >= pos.Count) throw new FormatException("Face refers to a missing vertex: " + line);
                            index = outPos.Count;
                            outPos.Add(pos[vi]);
                            // Out-of-range UV or normal indices are not errors; that corner just
                            // gets a zero UV or normal.
                            bool hasT = ti >= 0 && ti < tex.Count, hasN = ni >= 0 && ni < nrm.Count;
                            outUv.Add(hasT ? tex[ti] : Vector2.zero);
                            outNrm.Add(hasN ? nrm[ni] : Vector3.zero);
                            anyUv |= hasT;
                            anyNormal |= hasN;
                            corners[p[i]] = index;
                        }
                        face.Add(index);
                    }
                    // Faces with fewer than three corners add no triangles and no size entry,
                    // though their corner vertices stay in the lists.
                    if (face.Count < 3) break;
                    // Fan from corner 0: quad a b c d gives a b c and a c d (mirrored a c b and a
                    // d c); n corners give n - 2 triangles.
                    for (int k = 1; k + 1 < face.Count; k++)
                    {
                        current.triangles.Add(face[0]);
                        current.triangles.Add(mirror ? face[k + 1] : face[k]);
                        current.triangles.Add(mirror ? face[k] : face[k + 1]);
                    }
                    current.sizes.Add(face.Count);
                    break;
            }
        }
        // Materials named but never used would leave empty submeshes, so those groups are dropped;
        // sizes travel with their group and stay aligned.
        groups.RemoveAll(g => g.triangles.Count == 0);
        if (groups.Count == 0) throw new FormatException("The OBJ file has no faces.");

        Mesh mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
        // More than 65535 vertices need 32-bit indices.
        if (outPos.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(outPos);
        if (anyUv) mesh.SetUVs(0, outUv);
        mesh.subMeshCount = groups.Count;
        for (int s = 0; s < groups.Count; s++) mesh.SetTriangles(groups[s].triangles, s);
        // File normals are used if any corner had one, with zero vectors for corners that had
        // none; otherwise normals are computed.
        if (anyNormal) mesh.SetNormals(outNrm);
        else mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // Tangents are computed only when UVs exist.
        if (anyUv) mesh.RecalculateTangents();

        GameObject root = new GameObject(mesh.name);
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = root.AddComponent<MeshRenderer>();
        Dictionary<string, Material> library = ReadMtl(path, mtlFile, baseMaterial, importTextures);
        Material[] mats = new Material[groups.Count];
        for (int s = 0; s < groups.Count; s++)
        {
            if (!library.TryGetValue(groups[s].material, out mats[s]))
            {
                // Materials the MTL did not define become fresh copies named after the group, or
                // Default for the unnamed group.
                mats[s] = NewMaterial(baseMaterial, string.IsNullOrEmpty(groups[s].material) ? "Default" : groups[s].material);
            }
        }
        renderer.sharedMaterials = mats;
        if (createCollider) root.AddComponent<MeshCollider>().sharedMesh = mesh;

        var sizes = new List<int[]>(groups.Count);
        for (int s = 0; s < groups.Count; s++) sizes.Add(groups[s].sizes.ToArray());
        // Sizes are in submesh order, the same group order used for SetTriangles.
        SourcePolygons.Attach(root, mesh, sizes);
        return root;
    }

    private static Vector3 Convert(Vector3 v, AxisConversion axis)
    {
        switch (axis)
        {
            case AxisConversion.FlipX: return new Vector3(-v.x, v.y, v.z);
            case AxisConversion.RzyPlus: return new Vector3(v.x, v.z, v.y);
            case AxisConversion.YZ_OPENGL_TO_UNITY: return new Vector3(v.x, v.y, -v.z);
            default: return v;
        }
    }

    private static int Index(string s, int count)
    {
        int i = int.Parse(s, CultureInfo.InvariantCulture);
        // OBJ indices are 1-based and negative ones count back from the end: with count 10, "3"
        // gives 2 and "-1" gives 9; "0" gives -1, which callers treat as missing.
        return i < 0 ? count + i : i - 1;
    }

    private static float F(string[] p, int i)
    {
        // A missing component reads as 0, so "vt 0.5" gives v = 0; invariant culture keeps '.' as
        // the decimal point in any locale.
        return i < p.Length ? float.Parse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture) : 0f;
    }

    private static Material NewMaterial(Material baseMaterial, string name)
    {
        // Without a base material the Standard shader is used.
        Material m = baseMaterial != null ? new Material(baseMaterial) : new Material(Shader.Find("Standard"));
        m.name = name;
        return m;
    }

    private static Dictionary<string, Material> ReadMtl(string objPath, string mtlFile, Material baseMaterial, bool importTextures)
    {
        var result = new Dictionary<string, Material>();
        if (string.IsNullOrEmpty(mtlFile)) return result;
        string folder = Path.GetDirectoryName(objPath) ?? "";
        // The MTL is resolved relative to the OBJ's folder; if absent, the library is empty and
        // every group gets a default material.
        string mtlPath = Path.Combine(folder, mtlFile);
        if (!File.Exists(mtlPath)) return result;
        Material current = null;
        foreach (string raw in File.ReadLines(mtlPath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (p[0] == "newmtl")
            {
                string name = line.Substring(6).Trim();
                current = NewMaterial(baseMaterial, name);
                // A repeated newmtl name replaces the earlier material.
                result[name] = current;
            }
            else if (current != null && p[0] == "Kd" && p.Length >= 4)
            {
                // Kd keeps the current alpha, so Kd and d may appear in either order.
                current.color = new Color(F(p, 1), F(p, 2), F(p, 3), current.color.a);
            }
            else if (current != null && p[0] == "d" && p.Length >= 2)
            {
                Color c = current.color;
                c.a = F(p, 1);
                current.color = c;
            }
            else if (current != null && importTextures && p[0] == "map_Kd" && p.Length >= 2)
            {
                // The file name is the rest of the line (it may hold spaces), else the last word after options.
                string reference = p[1][0] != '-' ? line.Substring(6).Trim() : p[p.Length - 1];
                string texPath = Path.Combine(folder, reference);
                // A missing texture file is skipped without error.
                if (!File.Exists(texPath)) continue;
                // 2×2 is a placeholder that LoadImage resizes; a texture that fails to decode is
                // never assigned.
                Texture2D t = new Texture2D(2, 2);
                if (t.LoadImage(File.ReadAllBytes(texPath)))
                {
                    t.name = Path.GetFileNameWithoutExtension(texPath);
                    current.mainTexture = t;
                    UdimTextureSourceTable.RegisterStatic(t, reference, texPath, folder, "obj");
                }
            }
        }
        return result;
    }
}
