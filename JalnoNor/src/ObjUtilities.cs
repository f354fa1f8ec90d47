/*
 * Three OBJ helpers. ObjWeldPool gathers corners into position, uv and normal pools without
 * repeats and records, for each corner, its index in each pool, or -1 when a uv or normal is
 * missing. ObjMaterialWriter writes a white albedo PNG next to an OBJ, plus a one-material MTL
 * that points to it, both named from the OBJ file name through ObjNameSanitizer;
 * WriteAlbedoTexture can later overwrite that PNG. ObjUvReader reads an OBJ's vt list and faces
 * and fan-splits each face into triangles that carry three UVs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Pools positions, uvs and normals separately, the way OBJ stores them. Every added corner gets one
/// index into each pool, so equal values are written only once.
/// </summary>
public class ObjWeldPool
{
    /// <summary>
    /// The pools hold distinct values in the order they were first added.
    /// </summary>
    public List<Vector3> positions = new List<Vector3>();
    public List<Vector2> uvs = new List<Vector2>();
    public List<Vector3> normals = new List<Vector3>();
    /// <summary>
    /// These lists grow by one entry on every Add call, so index i in each of the three describes
    /// the same corner.
    /// </summary>
    public List<int> vOf = new List<int>();
    public List<int> vtOf = new List<int>();
    public List<int> vnOf = new List<int>();

    /// <summary>
    /// The w component of the key holds the twin number.
    /// </summary>
    private Dictionary<Vector4, int> positionIndex = new Dictionary<Vector4, int>();
    private Dictionary<Vector2, int> uvIndex = new Dictionary<Vector2, int>();
    private Dictionary<Vector3, int> normalIndex = new Dictionary<Vector3, int>();

    public void Add(Vector3 position, Vector2 uv, bool hasUv, Vector3 normal, bool hasNormal)
    {
        Add(position, 0, uv, hasUv, normal, hasNormal);
    }

    /// twin = 0 is the plain case. Another number keeps the position apart from an equal one with
    /// another twin, so it gets a position entry of its own.
    public void Add(Vector3 position, int twin, Vector2 uv, bool hasUv, Vector3 normal, bool hasNormal)
    {
        Vector3 p = Clean(position);
        // Example: the same position added once with twin 0 and once with twin 1 gets two position
        // entries. The uv and normal pools ignore twin and still share their entries.
        Vector4 vKey = new Vector4(p.x, p.y, p.z, twin);
        int vIdx;
        if (!positionIndex.TryGetValue(vKey, out vIdx))
        {
            vIdx = positions.Count;
            positions.Add(p);
            positionIndex[vKey] = vIdx;
        }

        vOf.Add(vIdx);
        // When hasUv or hasNormal is false, -1 is recorded and that pool is left unchanged.
        vtOf.Add(hasUv ? IndexOf(Clean(uv), uvs, uvIndex) : -1);
        vnOf.Add(hasNormal ? IndexOf(Clean(normal), normals, normalIndex) : -1);
    }

    public int WeldedCount()
    {
        // Corners minus distinct positions. Example: two triangles sharing an edge have 6 corners
        // and 4 positions, giving 2. Corners with different twin numbers do not count as welded.
        return vOf.Count - positions.Count;
    }

    /// <summary>
    /// The dictionary gives the lookup and the list keeps the order, so a value's index is its
    /// position in the list.
    /// </summary>
    private static int IndexOf<T>(T value, List<T> list, Dictionary<T, int> index)
    {
        int found;
        if (!index.TryGetValue(value, out found))
        {
            found = list.Count;
            list.Add(value);
            index[value] = found;
        }
        return found;
    }

    // Adding +0f turns -0 into +0, so both weld to the same entry.
    private static Vector3 Clean(Vector3 v) { return new Vector3(v.x + 0f, v.y + 0f, v.z + 0f); }
    private static Vector2 Clean(Vector2 v) { return new Vector2(v.x + 0f, v.y + 0f); }
}

/// Blank material and albedo image for a single-material OBJ export.
public static class ObjMaterialWriter
{
    private const string LogPrefix = "[ObjMaterialWriter]";

    /// Single-material path. Writes the blank texture and the .mtl, returns the mtl file name and the material name.
    public static bool WriteBlankMaterial(string objPath, string materialName, int resolution,
                                          out string mtlFileName, out string safeMaterialName)
    {
        mtlFileName = null;
        safeMaterialName = null;
        if (string.IsNullOrEmpty(objPath)) return false;

        string dir = Path.GetDirectoryName(objPath);
        if (string.IsNullOrEmpty(dir)) dir = Directory.GetCurrentDirectory();

        string objBase = Path.GetFileNameWithoutExtension(objPath);
        // If the material name is empty after cleaning, the OBJ file's base name is used instead.
        safeMaterialName = SanitizeMaterialName(materialName, objBase);

        string fileBase = SanitizeFileBase(objBase);
        // Example: "my rock.obj" gives "my_rock_albedo.png" and "my_rock.mtl" in the same folder.
        string texFileName = fileBase + "_albedo.png";
        mtlFileName = fileBase + ".mtl";
        string texPath = Path.Combine(dir, texFileName);
        string mtlPath = Path.Combine(dir, mtlFileName);

        try
        {
            // The texture is written first. If it fails, no MTL is written. An exception from
            // either write is logged and returns false.
            if (!WriteBlankTexture(texPath, resolution)) return false;
            var mtl = new StringBuilder(160);
            mtl.Append("# JalnoNor blank material\n");
            mtl.Append("newmtl ").Append(safeMaterialName).Append('\n');
            mtl.Append("Ka 0 0 0\n");
            mtl.Append("Kd 1 1 1\n");
            mtl.Append("d 1\n");
            mtl.Append("illum 1\n");
            // map_Kd gets the bare file name, so the texture is found relative to the MTL's
            // folder.
            mtl.Append("map_Kd ").Append(texFileName).Append('\n');
            File.WriteAllText(mtlPath, mtl.ToString());
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError(LogPrefix + " Failed to write material for '" + objPath + "': " + ex.Message);
            return false;
        }
    }

    /// Writes the given texture as the albedo PNG next to the OBJ.
    public static bool WriteAlbedoTexture(string objPath, Texture2D tex)
    {
        if (string.IsNullOrEmpty(objPath) || tex == null) return false;
        try
        {
            // This is the same path WriteBlankMaterial wrote to, so it replaces the white
            // placeholder image.
            File.WriteAllBytes(AlbedoPathFor(objPath), tex.EncodeToPNG());
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError(LogPrefix + " Failed to write albedo for '" + objPath + "': " + ex.Message);
            return false;
        }
    }

    /// Path the matching albedo PNG of an OBJ lives at.
    public static string AlbedoPathFor(string objPath)
    {
        if (string.IsNullOrEmpty(objPath)) return null;
        string dir = Path.GetDirectoryName(objPath);
        if (string.IsNullOrEmpty(dir)) dir = Directory.GetCurrentDirectory();
        string objBase = Path.GetFileNameWithoutExtension(objPath);
        return Path.Combine(dir, SanitizeFileBase(objBase) + "_albedo.png");
    }

    private static bool WriteBlankTexture(string texPath, int resolution)
    {
        // A resolution of zero or less becomes 1024, and the value is then clamped: 100 gives 256
        // and 8192 gives 4096.
        int res = Mathf.Clamp(resolution > 0 ? resolution : 1024, 256, 4096);
        var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
        try
        {
            var pixels = new Color32[res * res];
            Color32 white = new Color32(255, 255, 255, 255);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = white;
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            byte[] bytes = tex.EncodeToPNG();
            File.WriteAllBytes(texPath, bytes);
            return true;
        }
        finally
        {
            // The finally block frees the temporary texture even when encoding or writing throws;
            // the exception still reaches the caller's catch.
            UnityEngine.Object.Destroy(tex);
        }
    }

    private static string SanitizeMaterialName(string raw, string fallback)
    {
        return ObjNameSanitizer.MaterialName(raw, fallback);
    }

    private static string SanitizeFileBase(string raw)
    {
        return ObjNameSanitizer.FileBase(raw);
    }
}

/// Read the UVs of an existing .obj. Every face is fan-triangulated and each triangle gets the
/// UVs of its corners from the obj's vertex-texture-coordinate list.
public static class ObjUvReader
{
    public struct TriUV
    {
        public Vector2 uv0, uv1, uv2;
    }

    /// Returns false with `error` set if the file is missing, unreadable or has no UV-mapped triangles.
    public static bool Read(string filePath, out List<TriUV> triangles, out string error)
    {
        // The list is created before any check, so it is never null, even when false is returned.
        triangles = new List<TriUV>();
        error = null;
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            error = "OBJ not found: " + filePath;
            return false;
        }

        var uvs = new List<Vector2>();
        var cornerUv = new List<int>(16);

        string[] lines;
        try { lines = File.ReadAllLines(filePath); }
        catch (Exception ex)
        {
            error = "Could not read OBJ: " + ex.Message;
            return false;
        }

        for (int L = 0; L < lines.Length; L++)
        {
            string ln = lines[L];
            if (ln.Length < 2) continue;
            // "vt" must be followed by a space or tab, so that other lines starting with v do not
            // count. A missing or unreadable component stays 0.
            if (ln[0] == 'v' && ln[1] == 't' && ln.Length > 2 && (ln[2] == ' ' || ln[2] == '\t'))
            {
                string[] tok = ln.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                float u = 0f, v = 0f;
                if (tok.Length > 1) float.TryParse(tok[1], NumberStyles.Float, CultureInfo.InvariantCulture, out u);
                if (tok.Length > 2) float.TryParse(tok[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
                uvs.Add(new Vector2(u, v));
            }
            else if (ln[0] == 'f' && (ln[1] == ' ' || ln[1] == '\t'))
            {
                string[] tok = ln.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                cornerUv.Clear();
                for (int k = 1; k < tok.Length; k++)
                {
                    // A corner without a usable vt records -1. Negative indices are resolved
                    // against the UVs read so far in the file.
                    int vtIdx = ParseCornerVt(tok[k], uvs.Count);
                    cornerUv.Add(vtIdx);
                }
                if (cornerUv.Count >= 3)
                {
                    // Each triangle uses corners 0, c-1 and c; a quad gives (0,1,2) and (0,2,3).
                    // Only triangles that touch a corner without a valid vt are skipped; other
                    // triangles of the same face are kept.
                    for (int c = 2; c < cornerUv.Count; c++) // fan triangulate
                    {
                        int i0 = cornerUv[0];
                        int i1 = cornerUv[c - 1];
                        int i2 = cornerUv[c];
                        if (i0 >= 0 && i1 >= 0 && i2 >= 0 && i0 < uvs.Count && i1 < uvs.Count && i2 < uvs.Count)
                        {
                            var t = new TriUV { uv0 = uvs[i0], uv1 = uvs[i1], uv2 = uvs[i2] };
                            triangles.Add(t);
                        }
                    }
                }
            }
        }

        // A file with faces but no usable vt references ends up here and returns false.
        if (triangles.Count == 0)
        {
            error = "OBJ has no UV-mapped triangles: " + Path.GetFileName(filePath);
            return false;
        }
        return true;
    }

    /// Token formats: v, v/, v/vt, v/vt/vn, v//vn. Returns 0-based vt index or -1.
    private static int ParseCornerVt(string token, int uvCount)
    {
        // Examples: "3" gives -1, "3//2" gives -1, "3/7/2" gives 6, "3/0" gives -1, and "3/-1"
        // with 5 UVs read so far gives 4.
        int firstSlash = token.IndexOf('/');
        if (firstSlash < 0) return -1;
        int secondSlash = token.IndexOf('/', firstSlash + 1);
        string vtStr = secondSlash < 0 ? token.Substring(firstSlash + 1) : token.Substring(firstSlash + 1, secondSlash - firstSlash - 1);
        if (string.IsNullOrEmpty(vtStr)) return -1;
        int v;
        if (!int.TryParse(vtStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return -1;
        if (v > 0) return v - 1;
        if (v < 0) return uvCount + v;
        return -1;
    }
}
