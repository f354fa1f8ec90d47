// The project's GLB writer for a rigged UV rebuild: the rebuilt meshes with their skins and the model's bone hierarchy.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Saves a rigged model's UV rebuild as glTF binary. Every transform under the loaded model
/// becomes a node (local TRS); each rebuilt submesh becomes a skinned mesh (positions, normals,
/// UVs, JOINTS_0 / WEIGHTS_0) with a skin of its bones and inverse bind matrices. Unity's
/// left-handed space is mirrored on X into glTF's right-handed one (winding flipped, V flipped).
/// With textures, each part's painted composite is embedded as its base colour.
/// </summary>
public class SkinnedRebuildGlbSaver : MonoBehaviour
{
    public LayeredTextureExporter layeredExporter;
    public ModelImporter modelImporter;
    public string lastReport = "";
    public long lastFileSize;

    /// <summary>
    /// Binary chunk plus the JSON for its bufferViews and accessors. View and Accessor fill these,
    /// Save resets them, and each index handed out is the count before it is incremented.
    /// </summary>
    readonly List<byte> bin = new List<byte>();
    readonly StringBuilder accessors = new StringBuilder();
    readonly StringBuilder views = new StringBuilder();
    int accessorCount, viewCount;

    /// <summary>
    /// Uses the round-trip format with the invariant culture, so floats keep full precision and
    /// always use a dot as the decimal separator.
    /// </summary>
    static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }

    public bool Save(string baseName, List<UVUnwrapSubmeshResult> results, string path, bool withTextures)
    {
        // Looked up when not assigned; the loaded model supplies the node hierarchy.
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>();
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null) { lastReport = "no model is loaded"; return false; }
        var parts = new List<UVUnwrapSubmeshResult>();
        if (results != null)
            foreach (var r in results)
                if (r != null && r.newMesh != null && r.skin != null && r.skin.IsValid()) parts.Add(r);
        if (parts.Count == 0) { lastReport = "no rebuilt submesh carries a skin"; return false; }

        bin.Clear(); accessors.Length = 0; views.Length = 0; accessorCount = 0; viewCount = 0;
        var nodes = new List<Transform>();
        var nodeIndex = new Dictionary<Transform, int>();
        // Walks depth-first, parent before children, so the model root is node 0 and each
        // transform's index is its position in nodes.
        Collect(model.transform, nodes, nodeIndex);

        var meshes = new StringBuilder();
        var skins = new StringBuilder();
        var materials = new StringBuilder();
        var images = new StringBuilder();
        var textures = new StringBuilder();
        int imageCount = 0;
        var meshNodes = new List<string>();
        for (int p = 0; p < parts.Count; p++)
        {
            UVUnwrapSubmeshResult r = parts[p];
            // Materials, meshes and skins are written one per part, so part p uses material p,
            // mesh p and skin p.
            int mat = p;
            string tex = "";
            if (withTextures)
            {
                Texture2D comp = Composite(r);
                if (comp != null)
                {
                    // A target of -1 leaves the target field out of the image's bufferView.
                    int view = View(comp.EncodeToPNG(), -1);
                    // The composite is destroyed once encoded; only the PNG bytes are kept.
                    Destroy(comp);
                    Sep(images).Append("{\"bufferView\":").Append(view).Append(",\"mimeType\":\"image/png\"}");
                    Sep(textures).Append("{\"source\":").Append(imageCount).Append("}");
                    tex = ",\"baseColorTexture\":{\"index\":" + imageCount + "}";
                    imageCount++;
                }
            }
            Sep(materials).Append("{\"name\":\"").Append(Esc(r.baseName)).Append("\",\"pbrMetallicRoughness\":{\"metallicFactor\":0,\"roughnessFactor\":1").Append(tex).Append("}}");
            Sep(meshes).Append(Primitive(r, mat));
            var joints = new StringBuilder();
            var ibm = new float[r.skin.bindposes.Length * 16];
            for (int j = 0; j < r.skin.bones.Length; j++)
            {
                Transform b = r.skin.bones[j];
                // A null bone, or one outside the model hierarchy, is written as joint node 0.
                Sep(joints).Append(b != null && nodeIndex.TryGetValue(b, out int ni) ? ni : 0);
                // Each bind pose is mirrored and stored column-major, 16 floats per joint.
                if (j < r.skin.bindposes.Length) WriteMatrix(Mirror(r.skin.bindposes[j]), ibm, j * 16);
            }
            // 5126 is glTF's float component type; the count is the number of bind poses.
            int ibmAcc = Accessor(FloatBytes(ibm), -1, 5126, r.skin.bindposes.Length, "MAT4", null);
            Sep(skins).Append("{\"joints\":[").Append(joints).Append("],\"inverseBindMatrices\":").Append(ibmAcc);
            // skeleton is written only when the root bone is in the hierarchy.
            if (r.skin.rootBone != null && nodeIndex.TryGetValue(r.skin.rootBone, out int root)) skins.Append(",\"skeleton\":").Append(root);
            skins.Append("}");
            // Mesh nodes come after all transform nodes, so part p becomes node nodes.Count + p.
            meshNodes.Add("{\"name\":\"" + Esc(r.baseName) + "\",\"mesh\":" + p + ",\"skin\":" + p + "}");
        }

        var nodeJson = new StringBuilder();
        for (int i = 0; i < nodes.Count; i++)
        {
            Transform t = nodes[i];
            Vector3 pos = t.localPosition;
            Quaternion q = t.localRotation;
            Vector3 s = t.localScale;
            // Mirroring on X negates the position's x and the rotation's y and z; scale is left
            // unchanged.
            Sep(nodeJson).Append("{\"name\":\"").Append(Esc(t.name)).Append("\",\"translation\":[").Append(F(-pos.x)).Append(',').Append(F(pos.y)).Append(',').Append(F(pos.z))
                .Append("],\"rotation\":[").Append(F(q.x)).Append(',').Append(F(-q.y)).Append(',').Append(F(-q.z)).Append(',').Append(F(q.w))
                .Append("],\"scale\":[").Append(F(s.x)).Append(',').Append(F(s.y)).Append(',').Append(F(s.z)).Append(']');
            var kids = new StringBuilder();
            foreach (Transform c in t) if (nodeIndex.TryGetValue(c, out int ci)) Sep(kids).Append(ci);
            // Mesh nodes hang under node 0. With 10 transforms and 2 parts, the root gets children
            // 10 and 11 after its own.
            if (i == 0) for (int m = 0; m < meshNodes.Count; m++) Sep(kids).Append(nodes.Count + m);
            if (kids.Length > 0) nodeJson.Append(",\"children\":[").Append(kids).Append(']');
            nodeJson.Append('}');
        }
        foreach (string mn in meshNodes) Sep(nodeJson).Append(mn);

        var json = new StringBuilder();
        // The scene lists only node 0; every other node is reached through children.
        json.Append("{\"asset\":{\"version\":\"2.0\",\"generator\":\"JalnoNor UV rebuild\"},\"scene\":0,\"scenes\":[{\"name\":\"").Append(Esc(baseName)).Append("\",\"nodes\":[0]}]");
        json.Append(",\"nodes\":[").Append(nodeJson).Append("],\"meshes\":[").Append(meshes).Append("],\"skins\":[").Append(skins).Append("],\"materials\":[").Append(materials).Append(']');
        if (imageCount > 0) json.Append(",\"images\":[").Append(images).Append("],\"textures\":[").Append(textures).Append(']');
        // One buffer holds the whole binary chunk, whose length is bin.Count at this point.
        json.Append(",\"accessors\":[").Append(accessors).Append("],\"bufferViews\":[").Append(views).Append("],\"buffers\":[{\"byteLength\":").Append(bin.Count).Append("}]}");
        try
        {
            byte[] glb = JalnoNor.Gltf.GlbContainerWriter.Build(json.ToString(), bin.ToArray());
            File.WriteAllBytes(path, glb);
            lastFileSize = glb.Length;
        }
        catch (IOException e)
        {
            lastReport = "could not write " + Path.GetFileName(path) + ": " + e.Message;
            return false;
        }
        lastReport = parts.Count + " skinned mesh(es), " + nodes.Count + " node(s)" + (imageCount > 0 ? ", " + imageCount + " texture(s)" : "");
        return true;
    }

    static void Collect(Transform t, List<Transform> nodes, Dictionary<Transform, int> index)
    {
        index[t] = nodes.Count;
        nodes.Add(t);
        foreach (Transform c in t) Collect(c, nodes, index);
    }

    string Primitive(UVUnwrapSubmeshResult r, int material)
    {
        Mesh m = r.newMesh;
        Vector3[] v = m.vertices;
        Vector3[] n = m.normals;
        Vector2[] uv = m.uv;
        // Uses the skin's weights when they match the vertex count, otherwise the new mesh's own.
        BoneWeight[] w = r.skin.boneWeights != null && r.skin.boneWeights.Length == v.Length ? r.skin.boneWeights : m.boneWeights;
        int count = v.Length;
        var pos = new float[count * 3];
        var nor = new float[count * 3];
        var tex = new float[count * 2];
        var wts = new float[count * 4];
        var jnt = new byte[count * 8];
        // min starts at float.MaxValue and max at its negation, so the first vertex sets both.
        Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
        for (int i = 0; i < count; i++)
        {
            Vector3 p = new Vector3(-v[i].x, v[i].y, v[i].z);
            min = Vector3.Min(min, p); max = Vector3.Max(max, p);
            pos[i * 3] = p.x; pos[i * 3 + 1] = p.y; pos[i * 3 + 2] = p.z;
            // Missing or mismatched normals become up; UVs become zero in the same case.
            Vector3 nn = n != null && n.Length == count ? n[i] : Vector3.up;
            nor[i * 3] = -nn.x; nor[i * 3 + 1] = nn.y; nor[i * 3 + 2] = nn.z;
            Vector2 u = uv != null && uv.Length == count ? uv[i] : Vector2.zero;
            // V is flipped for glTF, so a Unity v of 0.25 is written as 0.75.
            tex[i * 2] = u.x; tex[i * 2 + 1] = 1f - u.y;
            BoneWeight b = w != null && w.Length == count ? w[i] : default(BoneWeight);
            float sum = b.weight0 + b.weight1 + b.weight2 + b.weight3;
            // A vertex with no weight is bound fully to its first bone index.
            if (sum <= 0f) { sum = 1f; b.weight0 = 1f; }
            // Weights are scaled to sum to 1, so weights of 0.5 and 0.3 become 0.625 and 0.375.
            wts[i * 4] = b.weight0 / sum; wts[i * 4 + 1] = b.weight1 / sum; wts[i * 4 + 2] = b.weight2 / sum; wts[i * 4 + 3] = b.weight3 / sum;
            int[] bi = { b.boneIndex0, b.boneIndex1, b.boneIndex2, b.boneIndex3 };
            for (int k = 0; k < 4; k++)
            {
                // Negative indices become 0. Each index is stored as two little-endian bytes,
                // eight bytes per vertex, to match the 5123 unsigned short type below.
                int j = Mathf.Max(0, bi[k]);
                jnt[i * 8 + k * 2] = (byte)(j & 0xFF);
                jnt[i * 8 + k * 2 + 1] = (byte)(j >> 8);
            }
        }
        // Only submesh 0 of the new mesh is read.
        int[] tris = m.GetTriangles(0);
        // Four bytes per index, for the 5125 unsigned int type.
        var idx = new byte[tris.Length * 4];
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            // Mirroring X flips the winding, so two corners swap.
            WriteUInt(idx, t * 4, tris[t]);
            WriteUInt(idx, (t + 1) * 4, tris[t + 2]);
            WriteUInt(idx, (t + 2) * 4, tris[t + 1]);
        }
        // POSITION gets min and max because glTF requires bounds on that accessor.
        string bounds = "\"min\":[" + F(min.x) + "," + F(min.y) + "," + F(min.z) + "],\"max\":[" + F(max.x) + "," + F(max.y) + "," + F(max.z) + "]";
        // The target 34962 marks vertex data; the index accessor below uses 34963.
        int aPos = Accessor(FloatBytes(pos), 34962, 5126, count, "VEC3", bounds);
        int aNor = Accessor(FloatBytes(nor), 34962, 5126, count, "VEC3", null);
        int aTex = Accessor(FloatBytes(tex), 34962, 5126, count, "VEC2", null);
        int aJnt = Accessor(jnt, 34962, 5123, count, "VEC4", null);
        int aWts = Accessor(FloatBytes(wts), 34962, 5126, count, "VEC4", null);
        int aIdx = Accessor(idx, 34963, 5125, tris.Length, "SCALAR", null);
        return "{\"name\":\"" + Esc(r.baseName) + "\",\"primitives\":[{\"attributes\":{\"POSITION\":" + aPos + ",\"NORMAL\":" + aNor
            + ",\"TEXCOORD_0\":" + aTex + ",\"JOINTS_0\":" + aJnt + ",\"WEIGHTS_0\":" + aWts + "},\"indices\":" + aIdx + ",\"material\":" + material + "}]}";
    }

    Texture2D Composite(UVUnwrapSubmeshResult r)
    {
        // Uses the paint manager whose submesh and mesh match the part's source; that manager's
        // position in activePaintManagers is the index passed on.
        if (layeredExporter == null || layeredExporter.paintEngine == null) return null;
        var pms = layeredExporter.paintEngine.activePaintManagers;
        for (int i = 0; i < pms.Count; i++)
            if (pms[i] != null && pms[i].SubMesh == r.sourceSubmeshIndex && PaintEngine.GetPaintManagerMesh(pms[i]) == r.sourceMesh)
                return layeredExporter.GetSubmeshComposite(i, false);
        // No match gives a material without a texture.
        return null;
    }

    int View(byte[] data, int target)
    {
        while (bin.Count % 4 != 0) bin.Add(0);
        Sep(views).Append("{\"buffer\":0,\"byteOffset\":").Append(bin.Count).Append(",\"byteLength\":").Append(data.Length);
        if (target > 0) views.Append(",\"target\":").Append(target);
        views.Append('}');
        bin.AddRange(data);
        return viewCount++;
    }

    int Accessor(byte[] data, int target, int componentType, int count, string type, string extra)
    {
        // Each accessor gets its own bufferView.
        int view = View(data, target);
        Sep(accessors).Append("{\"bufferView\":").Append(view).Append(",\"componentType\":").Append(componentType)
            .Append(",\"count\":").Append(count).Append(",\"type\":\"").Append(type).Append('"');
        if (extra != null) accessors.Append(',').Append(extra);
        accessors.Append('}');
        return accessorCount++;
    }

    /// <summary>S * m * S with S = diag(-1, 1, 1, 1): a Unity matrix in glTF's mirrored space.</summary>
    static Matrix4x4 Mirror(Matrix4x4 m)
    {
        // S * m * S negates row 0 and column 0 except m[0,0], which is negated twice and so keeps
        // its sign.
        var s = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
        return s * m * s;
    }

    static void WriteMatrix(Matrix4x4 m, float[] into, int at)
    {
        // Column-major, as glTF stores matrices: element (r, c) goes to at + c*4 + r.
        for (int c = 0; c < 4; c++)
            for (int r = 0; r < 4; r++)
                into[at + c * 4 + r] = m[r, c];
    }

    static byte[] FloatBytes(float[] f)
    {
        var b = new byte[f.Length * 4];
        // Copies the raw float bits in the platform's byte order.
        System.Buffer.BlockCopy(f, 0, b, 0, b.Length);
        return b;
    }

    static void WriteUInt(byte[] b, int at, int v)
    {
        // Little-endian, lowest byte first.
        b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24);
    }

    static StringBuilder Sep(StringBuilder sb)
    {
        // Puts a comma before every item but the first, so each builder must hold only one JSON
        // list.
        if (sb.Length > 0) sb.Append(',');
        return sb;
    }

    static string Esc(string s)
    {
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again.
        return string.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
