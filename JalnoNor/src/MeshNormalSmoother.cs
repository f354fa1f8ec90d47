using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Recalculates an imported model's vertex normals with an angle-based
/// smoothing group: faces that meet at an edge sharper than
/// <see cref="smoothingAngle"/> keep hard normals, shallower creases blend
/// into smooth ones.
///
/// The original import normals are snapshotted once per mesh (keyed by
/// reference) and every re-smooth recomputes from them, so the angle can be
/// changed repeatedly without compounding.
///
/// Hard-edge splitting: an authored vertex whose corners end up with
/// different normals is split, duplicating its streams (positions, UVs,
/// tangents, colors) for each extra normal, so hard edges render hard.
/// </summary>
public class MeshNormalSmoother : MonoBehaviour
{
    public float smoothingAngle = 60f;

    public bool areaWeighted;

    public bool recalcTangents = true;

    public bool splitHardEdges = true;

    public float weldFraction = 0.00001f;

    public float sameNormalDot = 0.9999f;

    public bool logChanges = true;

    public ModelImporter modelImporter;
    public AppManager appManager;
    public MeshGhoster meshGhoster;
    public StatusBarController statusBar;

    /// <summary>Vertices added by the last split pass (hard-edge rendering).</summary>
    public int lastVerticesAdded;

    /// <summary>Meshes the last pass left unsplit because of ghost marks.</summary>
    public int lastMeshesSplitBlocked;

    /// <summary>Human-readable outcome of the last pass, also written to the status bar.</summary>
    public string lastReport = "";

    public event System.Action OnNormalsChanged;

    /// <summary>Import-time state per mesh, keyed by mesh reference so all instances
    /// sharing one mesh share one snapshot.</summary>
    private readonly Dictionary<Mesh, Snapshot> snapshots = new Dictionary<Mesh, Snapshot>();

    class Snapshot
    {
        public int vertexCount;              // authored vertices (0..N-1)
        public int[][] subTris;              // authored triangles per submesh (original layout)
        public Vector3[] importNormals;      // authored normals, restored verbatim by RevertModel
        public List<int> dupSource;          // appended vertex i shares the streams of vertex dupSource[i-N]; null until a split
    }

    struct CellKey
    {
        public readonly int X, Y, Z;
        public CellKey(Vector3 p, float invTol)
        {
            // Positions snap to a grid of cell size 1/invTol; two points straddling a cell
            // boundary land in different cells even when closer than the tolerance.
            X = Mathf.RoundToInt(p.x * invTol);
            Y = Mathf.RoundToInt(p.y * invTol);
            Z = Mathf.RoundToInt(p.z * invTol);
        }
        public override bool Equals(object obj) { return obj is CellKey k && X == k.X && Y == k.Y && Z == k.Z; }
        /// <summary>
        /// Spatial-hash primes; int overflow in the products just wraps, which is fine for a hash.
        /// </summary>
        public override int GetHashCode() { return X * 73856093 ^ Y * 19349663 ^ Z * 83492791; }
    }

    /// <summary>Inspector button: re-smooth the currently loaded model.</summary>
    [ContextMenu("Re-Smooth Current Model")]
    public void SmoothCurrentModel()
    {
        GameObject model = CurrentModel();
        if (model == null)
        {
            Debug.LogWarning("[MeshNormalSmoother] No current model to smooth.");
            return;
        }
        SmoothModel(model);
    }

    /// <summary>Inspector button: put the import normals back.</summary>
    [ContextMenu("Revert Current Model Normals")]
    public void RevertCurrentModel()
    {
        GameObject model = CurrentModel();
        if (model != null) RevertModel(model);
    }

    GameObject CurrentModel()
    {
        // The directly assigned importer wins; the AppManager's importer is the fallback.
        if (modelImporter != null && modelImporter.currentModel != null) return modelImporter.currentModel;
        if (appManager != null && appManager.modelImporter != null) return appManager.modelImporter.currentModel;
        return null;
    }

    /// <summary>True when every submesh is a plain triangle list - the only topology normals make sense for.</summary>
    static bool HasOnlyTriangles(Mesh mesh)
    {
        if (mesh == null || mesh.subMeshCount == 0) return false;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            if (mesh.GetTopology(i) != MeshTopology.Triangles) return false;
        }
        return true;
    }

    /// <summary>Split vertices would carry no blend-shape deltas or bone weights, so meshes
    /// with blend shapes or skinning data stay normal-only.</summary>
    static bool CanSplitMesh(Mesh mesh)
    {
        return mesh.blendShapeCount == 0
            && !mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.BlendWeight)
            && !mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.BlendIndices);
    }

    /// <summary>True when the mesh's current contents are a split and ghost marks still depend
    /// on it (MeshGhoster.ForgetMesh), so writing it without its appended vertices would renumber
    /// the mesh under them.</summary>
    bool SplitHeldByMarks(Mesh mesh, Snapshot snap)
    {
        return snap.dupSource != null && snap.dupSource.Count > 0 && meshGhoster != null && !meshGhoster.ForgetMesh(mesh);
    }

    /// <summary>Re-smooths every mesh under <paramref name="model"/> (static meshes and skinned
    /// character meshes alike), shared-mesh instances processed once.</summary>
    public void SmoothModel(GameObject model)
    {
        if (model == null) return;
        if (meshGhoster == null) meshGhoster = FindFirstObjectByType<MeshGhoster>();
        bool markPresent = meshGhoster != null && meshGhoster.HasMarks;

        // Meshes used by skinned renderers are never split: appended vertices would
        // carry no bone weights. They are smoothed normal-only after the MeshFilter pass.
        HashSet<Mesh> smoothed = new HashSet<Mesh>();
        SkinnedMeshRenderer[] skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skinned.Length; i++)
        {
            if (skinned[i] != null && skinned[i].sharedMesh != null) smoothed.Add(skinned[i].sharedMesh);
        }
        HashSet<Mesh> processed = new HashSet<Mesh>();
        int meshesSmoothed = 0;
        int totalVerticesAdded = 0;
        int meshesSplitBlocked = 0;
        MeshFilter[] meshFilters = model.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < meshFilters.Length; i++)
        {
            if (meshFilters[i] == null) continue;
            Mesh mesh = meshFilters[i].sharedMesh;
            if (mesh == null || !HasOnlyTriangles(mesh) || !processed.Add(mesh)) continue;
            // Meshes also used by a skinned renderer are held back for the normal-only pass below.
            bool split = splitHardEdges && !smoothed.Contains(mesh) && CanSplitMesh(mesh);
            // Any ghost mark anywhere blocks splitting on all meshes, since splitting renumbers
            // vertices the marks may refer to.
            if (split && markPresent) { split = false; meshesSplitBlocked++; }
            // ForgetMesh returning false means marks still depend on this mesh's vertex layout.
            if (split && meshGhoster != null && !meshGhoster.ForgetMesh(mesh))
            {
                split = false;       // marks keyed to this mesh - don't split
                meshesSplitBlocked++;
            }
            // A normal-only rewrite drops appended vertices, so a split mesh is kept while marks remain.
            Snapshot prior;
            if (!split && snapshots.TryGetValue(mesh, out prior) && SplitHeldByMarks(mesh, prior)) continue;
            int added;
            if (!SmoothMesh(mesh, split, out added)) continue;
            meshesSmoothed++;
            totalVerticesAdded += added;
        }
        foreach (Mesh mesh in smoothed)
        {
            int added;
            // processed.Add skips skinned meshes the MeshFilter pass already handled.
            if (!HasOnlyTriangles(mesh) || !processed.Add(mesh)) continue;
            if (SmoothMesh(mesh, false, out added)) meshesSmoothed++;
        }
        lastVerticesAdded = totalVerticesAdded;
        lastMeshesSplitBlocked = meshesSplitBlocked;
        lastReport = "Normals re-smoothed at " + Mathf.RoundToInt(smoothingAngle) + " deg on " + meshesSmoothed + " mesh(es)" +
            (totalVerticesAdded > 0
                ? ", " + totalVerticesAdded + " vertices split for hard edges"
                : ", no hard edges split") +
            (meshesSplitBlocked > 0
                ? ". Ghosted faces: Restore the ghost to split edges."
                : ".");
        if (logChanges) Debug.Log("[MeshNormalSmoother] " + lastReport);
        Say(lastReport);
        if (meshesSmoothed > 0 && OnNormalsChanged != null) OnNormalsChanged();
    }

    /// <summary>Puts the authored import normals back on every mesh (shared-mesh instances
    /// processed once). A mesh whose current contents came from hard-edge splitting is put back
    /// only when no ghost marks remain (MeshGhoster.ForgetMesh).</summary>
    public void RevertModel(GameObject model)
    {
        if (model == null) return;
        if (meshGhoster == null) meshGhoster = FindFirstObjectByType<MeshGhoster>();
        HashSet<Mesh> processed = new HashSet<Mesh>();
        int reverted = 0;
        int meshesSplitBlocked = 0;
        List<Mesh> meshes = new List<Mesh>();
        MeshFilter[] meshFilters = model.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < meshFilters.Length; i++)
        {
            if (meshFilters[i] != null) meshes.Add(meshFilters[i].sharedMesh);
        }
        SkinnedMeshRenderer[] skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skinned.Length; i++)
        {
            if (skinned[i] != null) meshes.Add(skinned[i].sharedMesh);
        }
        for (int m = 0; m < meshes.Count; m++)
        {
            Mesh mesh = meshes[m];
            Snapshot snap;
            if (mesh == null || !HasOnlyTriangles(mesh) || !processed.Add(mesh)) continue;
            if (!snapshots.TryGetValue(mesh, out snap)) continue;
            // Current contents are a split: restore the authored vertices only if no marks
            // remain, otherwise the ghost overlay would sit on welded-back edges.
            if (SplitHeldByMarks(mesh, snap)) { meshesSplitBlocked++; continue; }
            // Remapping subTris to authored indices before writing lets WriteMesh drop the
            // appended vertices; a layout mismatch discards the stale snapshot instead.
            if (!RefreshSnapshot(mesh, snap)) { snapshots.Remove(mesh); continue; }
            // Passing null dupSource truncates the streams back to the n authored vertices.
            WriteMesh(mesh, snap, null, snap.subTris, snap.importNormals);
            snap.dupSource = null;
            reverted++;
        }
        lastReport = "Imported normals restored on " + reverted + " mesh(es)" +
            (meshesSplitBlocked > 0 ? "; " + meshesSplitBlocked + " split mesh(es) kept - Restore the ghost first." : ".");
        if (logChanges && (reverted > 0 || meshesSplitBlocked > 0)) Debug.Log("[MeshNormalSmoother] " + lastReport);
        Say(lastReport);
        if (reverted > 0 && OnNormalsChanged != null) OnNormalsChanged();
    }

    /// <summary>Recomputes one mesh's normals (and splits hard-edge vertices) with an angle-based
    /// smoothing group; UVs, UV2-8, colors and submeshes are kept.
    /// See <see cref="smoothingAngle"/> and <see cref="splitHardEdges"/>.</summary>
    public bool SmoothMesh(Mesh mesh)
    {
        int ignored;
        // Skinned use is not checked here, only blend shapes and bone attributes.
        return SmoothMesh(mesh, splitHardEdges && CanSplitMesh(mesh), out ignored);
    }

    /// <summary>
    /// The pass. Positions are welded within <see cref="weldFraction"/> of the bounding-box
    /// extent for neighbour lookup (welding is scale-relative). Per corner: the smooth normal is
    /// the sum of neighbouring face normals under the angle threshold (area-weighted or
    /// unweighted); a corner whose sum is degenerate falls back to the face's own normal.
    ///
    /// Split mode buckets each authored vertex's corner normals by direction: bucket 0 stays on
    /// the vertex, extra buckets become appended vertices with duplicated streams. A corner joins
    /// a bucket whose normal it agrees with within <see cref="sameNormalDot"/>.
    /// </summary>
    /// <param name="verticesAdded">Vertices duplicated by this pass (0 when nothing needed splitting).</param>
    public bool SmoothMesh(Mesh mesh, bool allowSplit, out int verticesAdded)
    {
        verticesAdded = 0;
        if (mesh == null || !HasOnlyTriangles(mesh)) return false;
        if (!mesh.isReadable)
        {
            Debug.LogWarning("[MeshNormalSmoother] '" + mesh.name + "' is not readable; cannot re-smooth.");
            return false;
        }

        // Keep the authored normals (and the authored triangles) on first touch;
        // re-running never overwrites the normals.
        Snapshot snap;
        // A snapshot is kept only while the mesh layout still matches it; otherwise the current
        // mesh is snapshotted afresh, so its present normals become the new "import" normals.
        if (!snapshots.TryGetValue(mesh, out snap) || !RefreshSnapshot(mesh, snap))
        {
            snap = TakeSnapshot(mesh);
            if (snap == null) return false;
            snapshots[mesh] = snap;
        }
        int n = snap.vertexCount;       // authored vertices read from the mesh

        List<Vector3> rawVertices = new List<Vector3>(mesh.vertexCount);
        mesh.GetVertices(rawVertices);
        Vector3[] positions = new Vector3[n];
        for (int i = 0; i < n; i++) positions[i] = rawVertices[i];

        // === weld groups: position cells mapped to one representative each ===
        Vector3 extent = mesh.bounds.size;
        // Tolerance is relative to the largest bounding-box side, floored at 1e-7 so a flat or
        // point-sized mesh never divides by zero. Example: a 2-unit model with weldFraction
        // 0.00001 welds within 0.00002.
        float weldTol = Mathf.Max(Mathf.Max(extent.x, Mathf.Max(extent.y, extent.z)) * Mathf.Max(weldFraction, 1e-7f), 1e-7f);
        float invWelded = 1f / weldTol;
        int[] group = new int[n];
        Dictionary<CellKey, int> groupByCell = new Dictionary<CellKey, int>(n);
        int groupCount = 0;
        for (int i = 0; i < n; i++)
        {
            CellKey k = new CellKey(positions[i], invWelded);
            int g;
            if (!groupByCell.TryGetValue(k, out g))
            {
                g = groupCount++;
                groupByCell[k] = g;
            }
            group[i] = g;
        }

        // === faces (all submeshes as one space), per-face normal and area ===
        int faceTotal = 0;
        for (int s = 0; s < snap.subTris.Length; s++) faceTotal += snap.subTris[s].Length / 3;
        Vector3[] faceN = new Vector3[faceTotal];
        float[] faceArea = new float[faceTotal];
        List<int>[] groupFaces = new List<int>[groupCount];
        int face = 0;
        for (int s = 0; s < snap.subTris.Length; s++)
        {
            int[] tris = snap.subTris[s];
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                Vector3 cross = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                float area = cross.magnitude * 0.5f;
                // Degenerate faces get a zero normal, which CornerNormal skips and never falls
                // back to.
                faceN[face] = area > 1e-12f ? cross / (area * 2f) : Vector3.zero;
                faceArea[face] = area;
                AddFaceToGroup(groupFaces, group[a], face);
                // A face is listed once per weld group even when two of its corners weld together,
                // so it is not counted twice in a corner sum.
                if (group[b] != group[a]) AddFaceToGroup(groupFaces, group[b], face);
                if (group[c] != group[a] && group[c] != group[b]) AddFaceToGroup(groupFaces, group[c], face);
                face++;
            }
        }

        // === per-corner normals under the angle threshold ===
        float cosThreshold = Mathf.Cos(Mathf.Clamp(smoothingAngle, 0f, 180f) * Mathf.Deg2Rad);
        // The small epsilon keeps faces exactly at the threshold angle smooth despite float error
        // in Cos and Dot.
        cosThreshold -= 1e-5f;          // inclusive boundary: a 60-degree fold sits exactly at 60

        // Split bucket lists per authored vertex (normal-only runs never fill any).
        List<Vector3>[] buckets = new List<Vector3>[n];     // per authored vertex, distinct corner normals
        List<int>[] buckTri = new List<int>[n];             // split vertex each bucket became
        Vector3[] accum = allowSplit ? null : new Vector3[n];

        List<Vector3> normalsOut = new List<Vector3>(n);    // n+dupes entries
        for (int i = 0; i < n; i++) normalsOut.Add(Vector3.zero);
        List<int> dupSrc = new List<int>();
        int[][] newTris = new int[snap.subTris.Length][];
        face = 0;

        for (int s = 0; s < snap.subTris.Length; s++)
        {
            int[] tris = snap.subTris[s];
            int[] dest = new int[tris.Length];
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                for (int corner = 0; corner < 3; corner++)
                {
                    int v = tris[t + corner];
                    // The neighbour list comes from the weld group, so corners at seams (UV or
                    // hard-edge duplicates in the import) still see faces on the other side.
                    Vector3 cornerN = CornerNormal(face, v, faceN, faceArea, groupFaces[group[v]], cosThreshold);
                    if (allowSplit)
                    {
                        if (buckets[v] == null)
                        {
                            buckets[v] = new List<Vector3>(2);
                            buckTri[v] = new List<int>(2);
                        }
                        int bucket = -1;
                        for (int j = 0; j < buckets[v].Count; j++)
                        {
                            // Corners agreeing within sameNormalDot share a bucket; the first
                            // bucket's normal is the reference, so matching is order dependent.
                            if (Vector3.Dot(buckets[v][j], cornerN) >= sameNormalDot) { bucket = buckTri[v][j]; break; }
                        }
                        if (bucket < 0)
                        {
                            if (buckets[v].Count == 0)
                            {
                                // The first distinct normal stays on the authored vertex, so a
                                // vertex whose corners all agree is never duplicated.
                                bucket = v;
                                normalsOut[v] = cornerN;
                            }
                            else
                            {
                                // Appended indices start at n in creation order, matching Expand
                                // which appends src[dupSource[i]] at n+i.
                                bucket = n + dupSrc.Count;          // appended split vertex
                                dupSrc.Add(v);
                                normalsOut.Add(cornerN);
                            }
                            buckets[v].Add(cornerN);
                            buckTri[v].Add(bucket);
                        }
                        dest[t + corner] = bucket;
                    }
                    else
                    {
                        // Normal-only mode averages all corner normals into the single vertex, so
                        // hard edges soften where vertices are shared.
                        accum[v] += cornerN;
                        dest[t + corner] = v;               // normal-only: the index never changes
                    }
                }
                face++;
            }
            newTris[s] = dest;
        }

        // === final normals: unit when defined, else the import normal, else up ===
        if (!allowSplit)
        {
            for (int i = 0; i < n; i++)
            {
                Vector3 s = accum[i];
                // An unreferenced or cancelling vertex keeps its import normal, or up when that is
                // zero too.
                normalsOut[i] = s.sqrMagnitude > 1e-12f
                    ? s.normalized
                    : (snap.importNormals[i].sqrMagnitude > 1e-12f ? snap.importNormals[i] : Vector3.up);
            }
        }
        else
        {
            // Vertices no triangle references got no corner normal: the authored normal stays there.
            for (int i = 0; i < n; i++)
            {
                // A null bucket list means no triangle references the vertex.
                if (buckets[i] == null)
                    normalsOut[i] = snap.importNormals[i].sqrMagnitude > 1e-12f ? snap.importNormals[i] : Vector3.up;
            }
        }

        WriteMesh(mesh, snap, dupSrc.Count > 0 ? dupSrc : null, newTris, normalsOut.ToArray());
        // Recorded so the next RefreshSnapshot can map appended indices back and validate the
        // vertex count.
        snap.dupSource = dupSrc.Count > 0 ? dupSrc : null;
        verticesAdded = dupSrc.Count;
        if (logChanges)
            Debug.Log("[MeshNormalSmoother] '" + mesh.name + "' " + n + " verts" +
                (allowSplit ? " +" + verticesAdded + " split" : " (no split)") +
                " at " + smoothingAngle.ToString("0.#") + " deg.");
        return true;
    }

    /// <summary>One corner's smooth normal: the sum of neighbouring face normals within the
    /// threshold (area-weighted sum when requested). When the sum cancels the face normal is
    /// the fallback.</summary>
    Vector3 CornerNormal(int face, int v, Vector3[] faceN, float[] faceArea, List<int> around, float cosThresh)
    {
        Vector3 own = faceN[face];
        Vector3 sum = Vector3.zero;
        bool ownValid = own.sqrMagnitude > 1e-12f;
        if (around != null)
        {
            for (int i = 0; i < around.Count; i++)
            {
                int g = around[i];
                Vector3 nn = faceN[g];
                if (nn.sqrMagnitude < 1e-12f) continue;
                // With a degenerate own face there is no reference direction, so every valid
                // neighbour is summed.
                if (ownValid && Vector3.Dot(nn, own) < cosThresh) continue;
                sum += areaWeighted ? nn * faceArea[g] : nn;
            }
        }
        if (sum.sqrMagnitude > 1e-12f) return sum.normalized;
        return ownValid ? own : Vector3.up;
    }

    /// <summary>Records the authored vertex count, triangles and normals of a mesh.</summary>
    Snapshot TakeSnapshot(Mesh mesh)
    {
        int n = mesh.vertexCount;
        // Empty meshes get no snapshot, so SmoothMesh returns false for them.
        if (n == 0) return null;
        Snapshot snap = new Snapshot();
        snap.vertexCount = n;
        snap.subTris = new int[mesh.subMeshCount][];
        for (int s = 0; s < mesh.subMeshCount; s++) snap.subTris[s] = mesh.GetTriangles(s);
        Vector3[] importNormals = mesh.normals;
        // A missing or mismatched normal stream becomes all-zero, which later falls back to up.
        snap.importNormals = importNormals != null && importNormals.Length == n ? importNormals : new Vector3[n];
        snap.dupSource = null;
        return snap;
    }

    /// <summary>Re-establishes snap.subTris from the mesh's CURRENT indices (which, for a split
    /// mesh, may already reference appended vertices) by mapping those back to the authored
    /// vertices they duplicate. Returns false if the mesh's layout no longer matches the
    /// snapshot.</summary>
    bool RefreshSnapshot(Mesh mesh, Snapshot snap)
    {
        int n = snap.vertexCount;
        int expected = n + (snap.dupSource != null ? snap.dupSource.Count : 0);
        // Any change to vertex or submesh count since the last write (another tool rewrote the
        // mesh) makes the snapshot unusable; the caller then retakes it, and the new snapshot
        // treats the current contents as authored.
        if (mesh.vertexCount != expected || mesh.subMeshCount != snap.subTris.Length) return false;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            int[] tris = mesh.GetTriangles(s);
            for (int i = 0; i < tris.Length; i++)
            {
                int idx = tris[i];
                // Appended indices map back through dupSource, so the rebuilt subTris always name
                // authored vertices only; a split mesh re-smoothed or reverted starts from the
                // authored layout, not from its previous split.
                if (idx >= n) idx = snap.dupSource[idx - n];
                tris[i] = idx;
            }
            snap.subTris[s] = tris;
        }
        return true;
    }

    /// <summary>Rewrites a mesh: n authored vertices plus duplicated streams for the appended
    /// <paramref name="dupSource"/> ones (null = normal-only, no appended vertices), with
    /// positions/normals/tangents/colors/UVs rebuilt.</summary>
    void WriteMesh(Mesh mesh, Snapshot snap, List<int> dupSource, int[][] tris, Vector3[] normals)
    {
        int n = snap.vertexCount;
        int dups = dupSource != null ? dupSource.Count : 0;
        int total = n + dups;
        int oldCount = mesh.vertexCount;

        List<Vector3> vertices = new List<Vector3>(oldCount);
        mesh.GetVertices(vertices);
        bool hasTangents = mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Tangent);
        List<Vector4> tangents = null;
        // Tangents are copied only when they will not be recomputed afterwards.
        if (hasTangents && !recalcTangents)
        {
            tangents = new List<Vector4>(oldCount);
            mesh.GetTangents(tangents);
        }
        bool hasColors = mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color);
        List<Color> colors = null;
        if (hasColors)
        {
            colors = new List<Color>(oldCount);
            mesh.GetColors(colors);
        }
        List<Vector4>[] uvLists = new List<Vector4>[8];
        int[] uvDims = new int[8];
        for (int ch = 0; ch < 8; ch++)
        {
            UnityEngine.Rendering.VertexAttribute a = UnityEngine.Rendering.VertexAttribute.TexCoord0 + ch;
            if (!mesh.HasVertexAttribute(a)) continue;
            // Dimension is kept so each channel is written back at its original width (2, 3 or 4
            // components).
            uvDims[ch] = mesh.GetVertexAttributeDimension(a);
            uvLists[ch] = new List<Vector4>(oldCount);
            mesh.GetUVs(ch, uvLists[ch]);
        }

        // When the vertex buffer shrinks, write the triangles first so the mesh never
        // validates with an index past the vertex buffer it is about to get.
        if (total < oldCount)
            for (int s = 0; s < tris.Length; s++) mesh.SetTriangles(tris[s], s, false);
        // UInt16 indices cannot address vertex 65536 or above, so a split past that widens the
        // format before the buffers grow.
        if (total > 65535 && mesh.indexFormat == UnityEngine.Rendering.IndexFormat.UInt16)
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

        mesh.SetVertices(Expand(vertices, n, dupSource));
        mesh.SetNormals(normals);
        if (tangents != null) mesh.SetTangents(Expand(tangents, n, dupSource));
        if (colors != null) mesh.SetColors(Expand(colors, n, dupSource));
        for (int ch = 0; ch < 8; ch++)
        {
            if (uvLists[ch] == null) continue;
            List<Vector4> uv = Expand(uvLists[ch], n, dupSource);
            if (uvDims[ch] <= 2)
            {
                List<Vector2> uv2 = new List<Vector2>(uv.Count);
                for (int i = 0; i < uv.Count; i++) uv2.Add(new Vector2(uv[i].x, uv[i].y));
                mesh.SetUVs(ch, uv2);
            }
            else if (uvDims[ch] == 3)
            {
                List<Vector3> uv3 = new List<Vector3>(uv.Count);
                for (int i = 0; i < uv.Count; i++) uv3.Add(new Vector3(uv[i].x, uv[i].y, uv[i].z));
                mesh.SetUVs(ch, uv3);
            }
            else mesh.SetUVs(ch, uv);
        }

        // Written after the vertex streams so, when growing, indices never point past the buffer;
        // when shrinking this repeats the earlier write harmlessly.
        for (int s = 0; s < tris.Length; s++) mesh.SetTriangles(tris[s], s, false);
        if (recalcTangents)
        {
            // Tangents recalculate whenever the asset had them or has texture
            // coordinates to derive them from.
            if (hasTangents || mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord0))
                mesh.RecalculateTangents();
        }
        // Bounds are recalculated because duplicated vertices share positions, so only stream
        // changes from other tools would move them.
        mesh.RecalculateBounds();
    }

    /// <summary>Authored streams followed by one duplicate of each split vertex: appended vertex
    /// n+i shares the streams of src[dupSource[i]].</summary>
    static List<T> Expand<T>(List<T> src, int n, List<int> dupSource)
    {
        int dups = dupSource != null ? dupSource.Count : 0;
        List<T> dst = new List<T>(n + dups);
        // Only the first n entries are copied, so any previously appended vertices in src are
        // dropped.
        for (int i = 0; i < n; i++) dst.Add(src[i]);
        for (int i = 0; i < dups; i++) dst.Add(src[dupSource[i]]);
        return dst;
    }

    void Say(string text)
    {
        if (statusBar == null) statusBar = FindFirstObjectByType<StatusBarController>();
        if (statusBar != null) statusBar.SetStatus(text);
    }

    static void AddFaceToGroup(List<int>[] groupFaces, int g, int t)
    {
        List<int> list = groupFaces[g];
        if (list == null)
        {
            list = new List<int>(4);
            groupFaces[g] = list;
        }
        list.Add(t);
    }
}
