// The round-trip feature suite's readers: triangles, pieces, face records, textures and file contents of a written or reimported model.
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Measurements the feature checks compare before and after a round trip. Geometry is read in
/// the space of the root (or of the test parts' own matrices), the same space
/// <see cref="RoundTripFingerprint"/> uses.
/// </summary>
public static class RoundTripTopology
{
    /// <summary>
    /// Colour property names tried in this order on each material before its mainTexture; the first
    /// one holding a texture wins.
    /// </summary>
    static readonly string[] ColorSlots = { "_MainTex", "_BaseMap", "_BaseColorMap", "_BaseColorTexture", "_Albedo" };

    /// <summary>Counts the "f" lines of an OBJ file by corner count; false when the file can't be read.</summary>
    public static bool CountObjFaces(string path, out int triangles, out int quads, out int ngons)
    {
        // Zeroed first so the out values are defined even when false is returned.
        triangles = quads = ngons = 0;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        try
        {
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                // The f must be followed by a space or tab, so other records that begin with f are
                // skipped.
                if (!line.StartsWith("f ") && !line.StartsWith("f\t")) continue;
                // Corners are the whitespace-separated tokens after the f, whatever their v/vt/vn
                // form: "f 1/1 2/2 3/3 4/4" has 4 corners and counts as a quad. Lines with fewer
                // than three corners are counted nowhere.
                int corners = line.Substring(2).Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
                if (corners == 3) triangles++;
                else if (corners == 4) quads++;
                else if (corners > 4) ngons++;
            }
            return true;
        }
        catch (IOException)
        {
            // Only IOException is turned into false; any other exception reaches the caller.
            return false;
        }
    }

    /// <summary>Every triangle under the root as three corners in root space; unreadable meshes are counted in bad.</summary>
    public static List<Vector3[]> Triangles(GameObject root, out int bad)
    {
        List<Vector3[]> list = new List<Vector3[]>();
        bad = 0;
        foreach (KeyValuePair<Mesh, Matrix4x4> m in MeshesUnder(root))
        {
            // A mesh without CPU-readable data can't supply vertices, so it is tallied in bad
            // instead; a caller can then tell an unreadable model from one with few triangles.
            if (!m.Key.isReadable) { bad++; continue; }
            AddTriangles(m.Key, m.Value, list);
        }
        return list;
    }

    /// <summary>
    /// Same corner triples for test parts, each placed by its own matrix; null parts and parts
    /// without a mesh are skipped, and readability isn't checked here.
    /// </summary>
    public static List<Vector3[]> Triangles(List<RoundTripTestPart> parts)
    {
        List<Vector3[]> list = new List<Vector3[]>();
        if (parts == null) return list;
        foreach (RoundTripTestPart p in parts)
            if (p != null && p.mesh != null) AddTriangles(p.mesh, p.matrix, list);
        return list;
    }

    /// <summary>
    /// Number of face records (<see cref="SourcePolygons"/>) under the root; quads counts their
    /// faces with more than three sides, polys all their faces.
    /// </summary>
    public static int CountFaceRecords(GameObject root, out int quads, out int polys)
    {
        quads = polys = 0;
        if (root == null) return 0;
        List<SourcePolygons> records = SourcePolygons.Under(root);
        foreach (SourcePolygons r in records)
        {
            // A record with no polygon sizes adds nothing to quads or polys but still counts in
            // the return value.
            if (r == null || r.polygonSizes == null) continue;
            foreach (int[] sizes in r.polygonSizes)
            {
                if (sizes == null) continue;
                for (int i = 0; i < sizes.Length; i++)
                {
                    polys++;
                    // Any size over three counts in quads: sizes {3, 4, 5} give polys 3 and quads
                    // 2.
                    if (sizes[i] > 3) quads++;
                }
            }
        }
        return records.Count;
    }

    /// <summary>The centroid of every connected piece (triangles joined through shared vertex indices).</summary>
    public static List<Vector3> ComponentCentroids(List<RoundTripTestPart> parts)
    {
        List<Vector3> list = new List<Vector3>();
        if (parts == null) return list;
        foreach (RoundTripTestPart p in parts)
            if (p != null && p.mesh != null) AddCentroids(p.mesh, p.matrix, list);
        return list;
    }

    public static List<Vector3> ComponentCentroids(GameObject root, out int bad)
    {
        List<Vector3> list = new List<Vector3>();
        bad = 0;
        foreach (KeyValuePair<Mesh, Matrix4x4> m in MeshesUnder(root))
        {
            // Unreadable meshes are counted in bad and skipped, as in Triangles.
            if (!m.Key.isReadable) { bad++; continue; }
            AddCentroids(m.Key, m.Value, list);
        }
        return list;
    }

    /// <summary>The first colour texture on a material under the root; where names the object and slot.</summary>
    public static Texture FindColorTexture(GameObject root, out string where)
    {
        where = "";
        // where stays empty whenever null is returned.
        if (root == null) return null;
        // Passing true includes inactive renderers; renderers, materials and slots are visited in
        // order and the first hit returns.
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = r.sharedMaterials;
            if (mats == null) continue;
            foreach (Material mat in mats)
            {
                if (mat == null) continue;
                foreach (string slot in ColorSlots)
                {
                    // Slots that the material's shader lacks are skipped before reading.
                    if (!mat.HasProperty(slot)) continue;
                    Texture t = mat.GetTexture(slot);
                    if (t == null) continue;
                    where = r.name + " / " + mat.name + " / " + slot;
                    return t;
                }
                // mainTexture is the fallback only when none of the listed slots on this material
                // holds a texture.
                if (mat.mainTexture != null)
                {
                    where = r.name + " / " + mat.name + " / main texture";
                    return mat.mainTexture;
                }
            }
        }
        return null;
    }

    /// <summary>The colours at the centres of the bottom-left, bottom-right, top-left and top-right quadrants.</summary>
    public static Color32[] SampleQuadrants(Texture texture)
    {
        if (texture == null) throw new System.ArgumentNullException("texture");
        Texture2D readable = texture as Texture2D;
        bool temporary = false;
        // A texture that isn't a Texture2D, or whose pixels aren't CPU-readable, is copied through
        // a temporary render target into a new RGBA32 Texture2D so GetPixel can read it.
        if (readable == null || !readable.isReadable)
        {
            RenderTexture rt = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
            // ReadPixels reads from the active render target, so the previous target is saved here
            // and put back afterwards.
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(texture, rt);
            RenderTexture.active = rt;
            readable = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            readable.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            temporary = true;
        }
        Color32[] result = new Color32[4];
        for (int i = 0; i < 4; i++)
        {
            // Index parity picks u and index half picks v: 0 bottom-left, 1 bottom-right, 2
            // top-left, 3 top-right. A 256x128 texture is sampled at (64,32), (192,32), (64,96)
            // and (192,96).
            float u = (i % 2 == 0) ? 0.25f : 0.75f;
            float v = (i < 2) ? 0.25f : 0.75f;
            result[i] = readable.GetPixel((int)(u * readable.width), (int)(v * readable.height));
        }
        // Only the copy made above is destroyed; the caller's texture is left alone.
        if (temporary) Object.Destroy(readable);
        return result;
    }

    /// <summary>True when every channel (alpha ignored) differs by at most tolerance.</summary>
    public static bool ColorClose(Color32 a, Color32 b, int tolerance)
    {
        // Example with tolerance 2: (10,20,30) and (12,18,30) are close, but (10,20,30) and
        // (13,20,30) are not.
        return Mathf.Abs(a.r - b.r) <= tolerance && Mathf.Abs(a.g - b.g) <= tolerance && Mathf.Abs(a.b - b.b) <= tolerance;
    }

    /// <summary>
    /// Formats only r, g and b, for status messages that sit next to ColorClose results.
    /// </summary>
    public static string C(Color32 c)
    {
        return "(" + c.r + ", " + c.g + ", " + c.b + ")";
    }

    /// <summary>Whether the file's bytes hold the text (read as Latin-1, so binary files work too).</summary>
    public static bool FileContainsText(string path, string text)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(text) || !File.Exists(path)) return false;
        try
        {
            // Latin-1 maps every byte to exactly one char, so any file decodes and Contains
            // searches its raw bytes; text with characters outside that range never matches.
            return Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(path)).Contains(text);
        }
        catch (IOException)
        {
            return false;
        }
    }

    public static bool FileContainsPng(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        // Fixed eight-byte sequence to look for; it may start at any offset, so an image stored
        // inside a larger file is found too.
        byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (IOException) { return false; }
        // At each offset, bytes are compared until the first mismatch; the bound i + sig.Length <=
        // data.Length keeps data[i + k] in range.
        for (int i = 0; i + sig.Length <= data.Length; i++)
        {
            int k = 0;
            while (k < sig.Length && data[i + k] == sig[k]) k++;
            if (k == sig.Length) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads a GLB's JSON chunk: bufferViews counts images stored in a buffer view, external
    /// those with a uri that isn't a data: URI. True when the file has at least one image.
    /// </summary>
    public static bool GlbImages(string path, out int bufferViews, out int external, out string what)
    {
        bufferViews = external = 0;
        what = "";
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { what = "no file"; return false; }
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (IOException e) { what = e.Message; return false; }
        // Needs at least 20 bytes, and the first four must equal the expected constant; bytes 12
        // to 15 then give the JSON length and bytes 16 to 19 its type.
        if (data.Length < 20 || System.BitConverter.ToUInt32(data, 0) != 0x46546C67u) { what = "not a GLB file"; return false; }
        int jsonLength = (int)System.BitConverter.ToUInt32(data, 12);
        // The chunk type must match and its stated length must fit in the file, so the UTF-8
        // decode of the JSON, starting at byte 20, stays in range.
        if (System.BitConverter.ToUInt32(data, 16) != 0x4E4F534Au || 20 + jsonLength > data.Length) { what = "no JSON chunk"; return false; }
        string json = Encoding.UTF8.GetString(data, 20, jsonLength);
        // Only the text between the brackets after the first "images" key is examined.
        string images = JsonArray(json, "\"images\"");
        if (images == null) { what = "the file lists no images"; return false; }
        int depth = 0, start = -1, count = 0;
        for (int i = 0; i < images.Length; i++)
        {
            char ch = images[i];
            // Brace depth is tracked so that each top-level object in the array is cut out whole,
            // even when it holds nested objects.
            if (ch == '{') { if (depth == 0) start = i; depth++; }
            else if (ch == '}')
            {
                depth--;
                if (depth != 0 || start < 0) continue;
                string image = images.Substring(start, i - start + 1);
                count++;
                // An image with a bufferView key counts as stored in the file; otherwise a uri
                // that isn't a data: URI counts as external. A data: URI image adds to count only.
                if (image.Contains("\"bufferView\"")) bufferViews++;
                else if (image.Contains("\"uri\"") && !image.Contains("\"data:")) external++;
            }
        }
        // For example, two images both held in buffer views give "2 image(s): 2 in a buffer view,
        // 0 referenced outside the file".
        what = count + " image(s): " + bufferViews + " in a buffer view, " + external + " referenced outside the file";
        return count > 0;
    }

    /// <summary>
    /// Finds the key by plain text search and returns the inside of the first [ after it, matching
    /// nested brackets; returns null when the key, the bracket or its closing partner is missing.
    /// </summary>
    static string JsonArray(string json, string key)
    {
        int k = json.IndexOf(key, System.StringComparison.Ordinal);
        if (k < 0) return null;
        int open = json.IndexOf('[', k);
        if (open < 0) return null;
        int depth = 0;
        for (int i = open; i < json.Length; i++)
        {
            if (json[i] == '[') depth++;
            else if (json[i] == ']' && --depth == 0) return json.Substring(open + 1, i - open - 1);
        }
        return null;
    }

    /// <summary>
    /// For each wanted triangle, whether a got triangle has the same three corners (any order)
    /// within tolerance. When mirroring one axis matches more, that result is returned and
    /// mirrored names the axis; otherwise mirrored is null.
    /// </summary>
    public static bool[] BestTriangleMatch(List<Vector3[]> want, List<Vector3[]> got, float tolerance, out string mirrored)
    {
        mirrored = null;
        // The unmirrored match is tried first and kept on ties, so a mirror is reported only when
        // it matches strictly more triangles.
        bool[] best = Match(want, got, tolerance, Vector3.one);
        int bestCount = Count(best);
        string[] names = { "X", "Y", "Z" };
        Vector3[] flips = { new Vector3(-1f, 1f, 1f), new Vector3(1f, -1f, 1f), new Vector3(1f, 1f, -1f) };
        // Stops once every wanted triangle is matched: with 10 wanted, 6 found unmirrored and 10
        // found with Y flipped, the Y result is returned, mirrored is "Y", and Z is never tried.
        for (int a = 0; a < 3 && bestCount < best.Length; a++)
        {
            bool[] m = Match(want, got, tolerance, flips[a]);
            int c = Count(m);
            if (c > bestCount) { best = m; bestCount = c; mirrored = names[a]; }
        }
        return best;
    }

    /// <summary>
    /// Each wanted corner is scaled by flip, so (-1,1,1) negates X. A got triangle matches when
    /// each of the three wanted corners lies within tol of one of its corners, in any order. The
    /// search for each wanted triangle stops at the first hit.
    /// </summary>
    static bool[] Match(List<Vector3[]> want, List<Vector3[]> got, float tol, Vector3 flip)
    {
        // A null want gives an empty array; a null got leaves every entry false.
        bool[] found = new bool[want != null ? want.Count : 0];
        if (got == null) return found;
        for (int i = 0; i < found.Length; i++)
        {
            Vector3[] w = want[i];
            for (int j = 0; j < got.Count && !found[i]; j++)
            {
                Vector3[] g = got[j];
                bool all = true;
                for (int c = 0; c < 3 && all; c++)
                {
                    Vector3 p = Vector3.Scale(w[c], flip);
                    all = (g[0] - p).magnitude <= tol || (g[1] - p).magnitude <= tol || (g[2] - p).magnitude <= tol;
                }
                found[i] = all;
            }
        }
        return found;
    }

    static int Count(bool[] flags)
    {
        int n = 0;
        for (int i = 0; i < flags.Length; i++) if (flags[i]) n++;
        return n;
    }

    static List<KeyValuePair<Mesh, Matrix4x4>> MeshesUnder(GameObject root)
    {
        List<KeyValuePair<Mesh, Matrix4x4>> list = new List<KeyValuePair<Mesh, Matrix4x4>>();
        if (root == null) return list;
        // Each matrix maps mesh vertices into world space and then into root space, so results
        // don't depend on where the root sits in the scene.
        Matrix4x4 toRoot = root.transform.worldToLocalMatrix;
        foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
            if (f.sharedMesh != null) list.Add(new KeyValuePair<Mesh, Matrix4x4>(f.sharedMesh, toRoot * f.transform.localToWorldMatrix));
        // Skinned meshes are read from their shared mesh with the renderer's transform, not from a
        // posed result.
        foreach (SkinnedMeshRenderer s in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (s.sharedMesh != null) list.Add(new KeyValuePair<Mesh, Matrix4x4>(s.sharedMesh, toRoot * s.transform.localToWorldMatrix));
        return list;
    }

    static void AddTriangles(Mesh mesh, Matrix4x4 matrix, List<Vector3[]> into)
    {
        Vector3[] v = mesh.vertices;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            int[] t = mesh.GetTriangles(s);
            // Reads each submesh's index list in threes; the i + 2 bound drops a trailing
            // incomplete group.
            for (int i = 0; i + 2 < t.Length; i += 3)
                into.Add(new[] { matrix.MultiplyPoint3x4(v[t[i]]), matrix.MultiplyPoint3x4(v[t[i + 1]]), matrix.MultiplyPoint3x4(v[t[i + 2]]) });
        }
    }

    /// <summary>
    /// Union-find over vertex indices: every triangle joins its three vertices, then each used
    /// vertex's transformed position is summed into its piece's slot and averaged. Only shared
    /// indices connect triangles, so duplicated vertices at the same position still leave separate
    /// pieces. Two disjoint triangles give two centroids, each the mean of its three corners.
    /// </summary>
    static void AddCentroids(Mesh mesh, Matrix4x4 matrix, List<Vector3> into)
    {
        Vector3[] v = mesh.vertices;
        int[] parent = new int[v.Length];
        bool[] used = new bool[v.Length];
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            int[] t = mesh.GetTriangles(s);
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                used[t[i]] = used[t[i + 1]] = used[t[i + 2]] = true;
                Union(parent, t[i], t[i + 1]);
                Union(parent, t[i], t[i + 2]);
            }
        }
        Dictionary<int, int> slot = new Dictionary<int, int>();
        List<Vector3> sums = new List<Vector3>();
        List<int> counts = new List<int>();
        for (int i = 0; i < v.Length; i++)
        {
            // Vertices no triangle refers to belong to no piece and are left out of every
            // centroid.
            if (!used[i]) continue;
            int r = Find(parent, i);
            int k;
            // Slots are numbered in the order pieces are first met, so centroids come out ordered
            // by each piece's lowest vertex index.
            if (!slot.TryGetValue(r, out k)) { k = sums.Count; slot[r] = k; sums.Add(Vector3.zero); counts.Add(0); }
            sums[k] += matrix.MultiplyPoint3x4(v[i]);
            counts[k]++;
        }
        // Every slot was created for a vertex it then counted, so counts[k] is at least 1.
        for (int k = 0; k < sums.Count; k++) into.Add(sums[k] / counts[k]);
    }

    static int Find(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            // Path halving: each visited entry is pointed at its grandparent, which shortens later
            // lookups.
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    static void Union(int[] parent, int a, int b)
    {
        int ra = Find(parent, a), rb = Find(parent, b);
        // Hangs a's root under b's root; no rank or size is kept.
        if (ra != rb) parent[ra] = rb;
    }
}
