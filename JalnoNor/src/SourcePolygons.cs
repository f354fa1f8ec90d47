/*
 * Keeps the per-face polygon sizes of triangulated meshes so their triangle lists can be folded
 * back into n-gons. PolygonRebuilder checks that a size table fits a triangle list and rewrites
 * each face either as its outline vertex loop or as its original triangles. SourcePolygons
 * components hold one size table per submesh: Attach validates and stores them, and the lookup
 * helpers find a record later by mesh reference, or by vertex count plus a fitting index count,
 * either among everything under a root or by walking up the parents. SourcePolygonsAudit compares
 * the two triangle normals of each recorded quad and can write the geometry to a text file.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Rebuilds polygon faces from a triangle list, using the recorded size of each original face.
public static class PolygonRebuilder
{
    /// <summary>
    /// A face of n vertices fans into n-2 triangles, so it takes (n-2)*3 indices; sizes {3,4,5}
    /// need 3+6+9 = 18. Null or any size under 3 fails, and an empty table fits only an empty list.
    /// </summary>
    public static bool SizesFit(int[] sizes, int triangleIndexCount)
    {
        if (sizes == null) return false;
        // Summed as long so a huge table cannot overflow before the comparison.
        long need = 0;
        for (int i = 0; i < sizes.Length; i++)
        {
            if (sizes[i] < 3) return false;
            need += (long)(sizes[i] - 2) * 3;
        }
        return need == triangleIndexCount;
    }

    // out sizes: every polygon whose outline can be walked becomes one n-gon entry; any other face keeps its
    // triangles as n x 3 entries and is counted in splitFaces. null if the sizes do not fit the list.
    public static int[] Rebuild(int[] triangles, int[] sizes, out int[] outSizes, out int splitFaces)
    {
        outSizes = null;
        splitFaces = 0;
        if (triangles == null || !SizesFit(sizes, triangles.Length)) return null;
        var newTriangles = new List<int>(triangles.Length);
        var newSizes = new List<int>(sizes.Length);
        var cycle = new List<int>(8);
        var edgeTo = new Dictionary<long, int>();
        var next = new Dictionary<int, int>();
        // Start of the current face's indices in the input; it advances by (n-2)*3 per face, which
        // SizesFit guarantees ends exactly at triangles.Length.
        int t = 0;
        for (int f = 0; f < sizes.Length; f++)
        {
            int n = sizes[f];
            int count = (n - 2) * 3;
            if (n == 3)
            {
                newTriangles.Add(triangles[t]);
                newTriangles.Add(triangles[t + 1]);
                newTriangles.Add(triangles[t + 2]);
                newSizes.Add(3);
            }
            else if (WalkBoundary(triangles, t, n, edgeTo, next, cycle))
            {
                // An n-gon entry is the n outline vertices in walk order, so the returned array
                // mixes triangle triples and longer loops and must be read together with outSizes.
                for (int i = 0; i < n; i++) newTriangles.Add(cycle[i]);
                newSizes.Add(n);
            }
            else
            {
                // Fallback keeps each triangle as its own size-3 entry so outSizes still fits the
                // returned list; a quad that cannot be walked becomes two entries of 3 and adds 1
                // to splitFaces.
                for (int j = 0; j < count; j += 3)
                {
                    newTriangles.Add(triangles[t + j]);
                    newTriangles.Add(triangles[t + j + 1]);
                    newTriangles.Add(triangles[t + j + 2]);
                    newSizes.Add(3);
                }
                splitFaces++;
            }
            t += count;
        }
        outSizes = newSizes.ToArray();
        return newTriangles.ToArray();
    }

    // Faces that are not plain triangles.
    public static int CountPolygons(int[] sizes)
    {
        if (sizes == null) return 0;
        int n = 0;
        for (int i = 0; i < sizes.Length; i++) if (sizes[i] > 3) n++;
        return n;
    }

    // Walks one face's outline (the edges with no reversed neighbour) in a triangle list.
    public static bool TryFoldFace(int[] triangles, int start, int n,
        Dictionary<long, int> edgeScratch, Dictionary<int, int> nextScratch, List<int> cycle)
    {
        // WalkBoundary indexes without bounds checks, so start plus the face's (n-2)*3 indices
        // must lie inside the list here.
        if (triangles == null || n < 3 || start < 0 || start + (n - 2) * 3 > triangles.Length) return false;
        return WalkBoundary(triangles, start, n, edgeScratch, nextScratch, cycle);
    }

    // edgeTo/next/cycle are caller-owned scratch collections (Clear()ed here) so a call doesn't allocate.
    private static bool WalkBoundary(int[] tris, int t, int n, Dictionary<long, int> edgeTo, Dictionary<int, int> next, List<int> cycle)
    {
        int count = (n - 2) * 3;
        edgeTo.Clear();
        next.Clear();
        cycle.Clear();
        // Each directed edge may be added once; a degenerate triangle or a directed edge used
        // twice (neighbours wound the same way) means the face is not a consistent fan, and the
        // walk fails.
        for (int j = 0; j < count; j += 3)
        {
            int a = tris[t + j], b = tris[t + j + 1], c = tris[t + j + 2];
            if (a == b || b == c || c == a) return false;
            if (!AddEdge(edgeTo, a, b)) return false;
            if (!AddEdge(edgeTo, b, c)) return false;
            if (!AddEdge(edgeTo, c, a)) return false;
        }
        // Consistently wound neighbours share an interior edge in both directions, so only edges
        // without their reverse are outline.
        int boundary = 0;
        foreach (var kv in edgeTo)
        {
            int from = (int)(kv.Key >> 32);
            int to = kv.Value;
            if (edgeTo.ContainsKey(Key(to, from))) continue;
            // A vertex starting two outline edges means the outline is not one simple loop.
            if (next.ContainsKey(from)) return false;
            next[from] = to;
            boundary++;
        }
        // Quad (0,1,2),(0,2,3) gives edges 0-1,1-2,2-0,0-2,2-3,3-0; 2-0 and 0-2 cancel, leaving
        // 0-1,1-2,2-3,3-0, which is 4 = n.
        if (boundary != n) return false;
        // Starts the loop at the face's first index so it begins where the fan began, or at any
        // outline vertex if that one starts no outline edge.
        int start = tris[t];
        if (!next.ContainsKey(start))
        {
            foreach (var kv in next) { start = kv.Key; break; }
        }
        int cur = start;
        // Exactly n steps without a repeat or dead end, ending back at the start, proves one loop
        // covers all n edges rather than several smaller loops.
        for (int k = 0; k < n; k++)
        {
            if (cycle.Contains(cur)) return false;
            cycle.Add(cur);
            if (!next.TryGetValue(cur, out int nx)) return false;
            cur = nx;
        }
        return cur == start;
    }

    private static bool AddEdge(Dictionary<long, int> edgeTo, int a, int b)
    {
        long key = Key(a, b);
        if (edgeTo.ContainsKey(key)) return false;
        edgeTo[key] = b;
        return true;
    }

    private static long Key(int a, int b) { return ((long)a << 32) | (uint)b; }
}

[DisallowMultipleComponent]
public class SourcePolygons : MonoBehaviour
{
    /// <summary>
    /// Indexed by submesh; a slot is null when that submesh's sizes did not fit when Attach ran.
    /// </summary>
    public List<int[]> polygonSizes = new List<int[]>();
    public Mesh mesh;
    /// <summary>
    /// Used by the lookups to match meshes other than the recorded one.
    /// </summary>
    public int vertexCount;
    /// <summary>
    /// Faces with more than 3 vertices, summed over the submeshes whose sizes fit.
    /// </summary>
    public int polygonFaceCount;
    public int faceCount;

    // The candidate need not be the recorded mesh, so match what the record actually describes: the same
    // vertex count and a size table that fits that submesh.
    public bool AppliesTo(Mesh candidate, int submesh)
    {
        // The cheap vertex-count test runs before building any submesh data.
        if (candidate == null || candidate.vertexCount != vertexCount) return false;
        if (submesh < 0 || submesh >= candidate.subMeshCount) return false;
        int[] sz = SizesFor(submesh);
        if (sz == null) return false;
        return PolygonRebuilder.SizesFit(sz, candidate.GetSubMesh(submesh).indexCount);
    }

    public int[] SizesFor(int submesh)
    {
        // Out-of-range submeshes yield null instead of throwing.
        return submesh >= 0 && submesh < polygonSizes.Count ? polygonSizes[submesh] : null;
    }

    public static List<SourcePolygons> Under(GameObject root)
    {
        var all = new List<SourcePolygons>();
        // Includes inactive children; a null or destroyed root gives an empty list.
        if (root) root.GetComponentsInChildren(true, all);
        return all;
    }

    // A record listing `mesh` itself wins outright; failing that, a unique record with matching vertices and a
    // fitting submesh.
    public static SourcePolygons For(List<SourcePolygons> records, Mesh mesh, int submesh)
    {
        if (records == null || mesh == null) return null;
        SourcePolygons only = null;
        int distinct = 0;
        for (int i = 0; i < records.Count; i++)
        {
            SourcePolygons r = records[i];
            if (r == null || !r.AppliesTo(mesh, submesh)) continue;
            if (r.mesh == mesh) return r;
            // Two different fitting records, neither listing the mesh itself, make the result null
            // because no single record can be chosen.
            if (only == null || only != r) { only = r; distinct++; }
        }
        return distinct == 1 ? only : null;
    }

    // Convenience for per-submesh paths: resolves the sizes from the records under a root.
    public static int[] SizesUnder(GameObject root, Mesh mesh, int submesh)
    {
        SourcePolygons r = For(Under(root), mesh, submesh);
        return r != null ? r.SizesFor(submesh) : null;
    }

    // Walks up from the renderer's object and returns the first level's unique fitting record.
    public static SourcePolygons ForRendererObject(GameObject go, Mesh mesh, int submesh)
    {
        if (go == null || mesh == null) return null;
        var recordsHere = new List<SourcePolygons>();
        for (Transform node = go.transform; node != null; node = node.parent)
        {
            // GetComponents refills the list with only this node's records, so a nearer record
            // wins over an ancestor's.
            node.GetComponents(recordsHere);
            SourcePolygons hit = For(recordsHere, mesh, submesh);
            if (hit != null) return hit;
        }
        return null;
    }

    // For shared meshes: pick the unique local record whose source topology actually fits the given
    // triangle index count.
    public static SourcePolygons ForRendererObjectWithIndexCount(GameObject go, Mesh mesh, int submesh, int indexCount)
    {
        if (go == null || mesh == null) return null;
        var recordsHere = new List<SourcePolygons>();
        for (Transform node = go.transform; node != null; node = node.parent)
        {
            node.GetComponents(recordsHere);
            SourcePolygons only = null;
            int distinct = 0;
            for (int i = 0; i < recordsHere.Count; i++)
            {
                SourcePolygons rec = recordsHere[i];
                // Unlike AppliesTo, fit is checked against the caller's indexCount instead of the
                // mesh's own submesh index count, and the submesh is not range-checked against the
                // mesh.
                if (rec == null || mesh.vertexCount != rec.vertexCount) continue;
                int[] sizes = rec.SizesFor(submesh);
                if (sizes == null || !PolygonRebuilder.SizesFit(sizes, indexCount)) continue;
                if (rec.mesh == mesh) return rec;
                if (only == null || only != rec) { only = rec; distinct++; }
            }
            // Two distinct fitting records at one level give nothing there, and the search moves
            // on to the parent.
            if (distinct == 1) return only;
        }
        return null;
    }

    // Appends one size entry per face of the given submesh. A submesh with no record contributes one
    // triangle entry per triangle.
    public static void AppendSizes(List<SourcePolygons> records, Mesh mesh, int submesh, int triangleIndexCount, List<int> into, ref bool anyPolygons)
    {
        SourcePolygons rec = For(records, mesh, submesh);
        int[] sz = rec != null ? rec.SizesFor(submesh) : null;
        if (sz != null)
        {
            into.AddRange(sz);
            // Set whenever a recorded table is used, whether or not that submesh's own table has a
            // face above 3.
            anyPolygons = true;
            return;
        }
        // Unrecorded submeshes count as plain triangles: 36 indices add twelve 3s.
        for (int t = 0; t < triangleIndexCount; t += 3) into.Add(3);
    }

    // Attaches a record with one size list per submesh to `root`, validated against the mesh's current
    // submesh sizes (a mismatched submesh exports as triangles). Returns null when nothing is polygonal.
    public static SourcePolygons Attach(GameObject root, Mesh mesh, List<int[]> faceSizesPerSubmesh)
    {
        if (root == null || mesh == null || faceSizesPerSubmesh == null) return null;
        // Only submeshes present both in the mesh and in the list are considered.
        int subs = Mathf.Min(mesh.subMeshCount, faceSizesPerSubmesh.Count);
        var fitted = new List<int[]>(subs);
        int poly = 0, faces = 0;
        for (int i = 0; i < subs; i++)
        {
            int[] sz = faceSizesPerSubmesh[i];
            if (!PolygonRebuilder.SizesFit(sz, mesh.GetSubMesh(i).indexCount))
            {
                // The warning fires only when the rejected table held real polygons; an
                // all-triangle mismatch loses nothing.
                if (sz != null && PolygonRebuilder.CountPolygons(sz) > 0)
                {
                    Debug.LogWarning("[SourcePolygons] Submesh " + i + " of '" + mesh.name + "': face sizes do not match the triangle list; this part will export as triangles.");
                }
                // A null slot keeps the list aligned with submesh numbers so SizesFor still finds
                // later submeshes.
                fitted.Add(null);
                continue;
            }
            fitted.Add(sz);
            faces += sz.Length;
            poly += PolygonRebuilder.CountPolygons(sz);
        }
        // With no polygons no component is added, and an existing record on root is left
        // unchanged.
        if (poly == 0) return null;
        // An existing record on root is reused and fully overwritten.
        SourcePolygons rec = root.GetComponent<SourcePolygons>();
        if (rec == null) rec = root.AddComponent<SourcePolygons>();
        rec.mesh = mesh;
        rec.vertexCount = mesh.vertexCount;
        rec.polygonSizes.Clear();
        rec.polygonSizes.AddRange(fitted);
        rec.polygonFaceCount = poly;
        rec.faceCount = faces;
        return rec;
    }
}

// Reports per stage how many recorded quads are folded by more than 30 degrees, and can dump the geometry of
// the first import that shows one.
public static class SourcePolygonsAudit
{
    public static bool dumpOnImport = false;

    public static int CountBentQuads(Mesh mesh, int submesh, int[] sizes, out int quads, out int firstBentFace)
    {
        quads = 0;
        firstBentFace = -1;
        // -1 marks "cannot check" (unreadable mesh, missing sizes, bad submesh, unfitting sizes),
        // distinct from 0 bent quads.
        if (mesh == null || !mesh.isReadable || sizes == null || submesh < 0 || submesh >= mesh.subMeshCount) return -1;
        int[] t = mesh.GetTriangles(submesh);
        if (!PolygonRebuilder.SizesFit(sizes, t.Length)) return -1;
        Vector3[] v = mesh.vertices;
        // The cosine of 30 degrees, about 0.866; a fold value below it counts the quad as bent.
        float threshold = Mathf.Cos(30f * Mathf.Deg2Rad);
        int bent = 0, ti = 0;
        for (int f = 0; f < sizes.Length; f++)
        {
            int n = sizes[f];
            if (n == 4)
            {
                quads++;
                // A quad's two triangles are its six consecutive indices from ti; n0 and n1 are
                // their unnormalized face normals.
                Vector3 n0 = Vector3.Cross(v[t[ti + 1]] - v[t[ti]], v[t[ti + 2]] - v[t[ti]]);
                Vector3 n1 = Vector3.Cross(v[t[ti + 4]] - v[t[ti + 3]], v[t[ti + 5]] - v[t[ti + 3]]);
                if (FbxQuadMeshSwap.FoldCos(n0, n1) < threshold)
                {
                    bent++;
                    if (firstBentFace < 0) firstBentFace = f;
                }
            }
            // Advances past every face, not only quads, so ti stays on the next face's first
            // index.
            ti += (n - 2) * 3;
        }
        return bent;
    }

    public static void Log(string stage, GameObject go, Mesh mesh, SourcePolygons record)
    {
        if (go == null || mesh == null || record == null) return;
        string report = "";
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            int[] sz = record.SizesFor(s);
            if (sz == null) continue;
            int q;
            int bent = CountBentQuads(mesh, s, sz, out q, out int firstFace);
            report += (report.Length > 0 ? " | " : "") + "sub" + s + ": " + q + " quads, " +
                      (bent < 0 ? "SIZES DO NOT FIT" : bent + " bent" + (firstFace >= 0 ? " (first at face " + firstFace + ")" : ""));
        }
        if (report.Length > 0) UnityEngine.Debug.Log("[SourcePolygonsAudit] " + stage + " " + go.name + " " + report);
        // The trigger matches the wording built above, so changing that wording silently disables
        // the dump.
        if (dumpOnImport && stage == "import" && report.Contains(" bent (first")) Dump(go, mesh, record);
    }

    public static string DumpFolder()
    {
        // A SelfTestOut folder beside the folder that Application.dataPath points to.
        return System.IO.Path.GetFullPath(System.IO.Path.Combine(UnityEngine.Application.dataPath, "..", "SelfTestOut"));
    }

    /// <summary>
    /// Writes the part name, vertex count, one round-trip invariant-culture vertex per line, then
    /// per submesh its index triples and sizes; any exception is only logged as a warning.
    /// </summary>
    private static void Dump(GameObject go, Mesh mesh, SourcePolygons record)
    {
        try
        {
            string dir = DumpFolder();
            System.IO.Directory.CreateDirectory(dir);
            var sb = new System.Text.StringBuilder();
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            Vector3[] vs = mesh.vertices;
            sb.Append("part ").Append(go.name).Append('\n');
            sb.Append("verts ").Append(vs.Length).Append('\n');
            for (int i = 0; i < vs.Length; i++)
            {
                sb.Append(vs[i].x.ToString("R", inv)).Append(' ')
                  .Append(vs[i].y.ToString("R", inv)).Append(' ')
                  .Append(vs[i].z.ToString("R", inv)).Append('\n');
            }
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] t = mesh.GetTriangles(s);
                int[] sz = record.SizesFor(s);
                sb.Append("sub ").Append(s).Append(" tris ").Append(t.Length).Append('\n');
                for (int k = 0; k < t.Length; k++) sb.Append(t[k]).Append(k % 3 == 2 ? '\n' : ' ');
                sb.Append("sizes ").Append(sz != null ? sz.Length : 0).Append('\n');
                if (sz != null) for (int f = 0; f < sz.Length; f++) sb.Append(sz[f]).Append(' ');
                sb.Append('\n');
            }
            string name = go.name;
            // Characters invalid in file names become underscores; parts with the same name
            // overwrite each other's dump.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            string path = System.IO.Path.Combine(dir, "SourcePolygonsDump_" + name + ".txt");
            System.IO.File.WriteAllText(path, sb.ToString());
            UnityEngine.Debug.Log("[SourcePolygonsAudit] dumped " + go.name + " to " + path);
        }
        catch (System.Exception e) { UnityEngine.Debug.LogWarning("[SourcePolygonsAudit] dump failed for " + go.name + ": " + e.Message); }
    }
}
