/*
 * Draws the wireframe edges of mesh faces that spherical "dabs" reveal, for one submesh of a
 * source mesh. Build reads the mesh into faces, using source polygons when their sizes fit the
 * triangle list and plain triangles otherwise, and creates a three-submesh line mesh with one
 * material per face kind. Dab stores each dab in local space, builds a spatial grid on first use
 * and flips the faces it hits; revealing appends edges at once, while hiding marks the lines dirty
 * for a full rebuild. Upload pushes line vertices off the surface along averaged normals and
 * splits edges by kind. Refit rereads a changed mesh, keeping reveal through corner flags when the
 * vertices were kept or appended and replaying the dab history otherwise, then hands vanished
 * edges to the falling animation. Build must run before any dab, refit or upload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WireRevealPart : MonoBehaviour
{
    /// <summary>
    /// A face whose bounding box spans more grid cells than this is not inserted into the grid; it
    /// goes to bigFaceList and is tested on every grid query.
    /// </summary>
    public int maxCellsPerFace = 64;
    /// <summary>
    /// A dab whose cell range exceeds this many cells skips the grid and tests every face in turn.
    /// </summary>
    public int maxCellsPerQuery = 20000;
    /// <summary>
    /// Fraction of the mesh bounds' extents length used as the distance lines are lifted off the
    /// surface; extents length 2 gives an offset of 0.003.
    /// </summary>
    public float normalOffsetFraction = 0.0015f;
    /// <summary>
    /// Used for fallen edges when colours are not split by face type; SetLineColor overwrites it.
    /// </summary>
    public Color fallColor = Color.black;

    public int positionalIndex;
    public GameObject owner;
    public Mesh source;
    public int localSubmesh;
    public int vertexCount;
    public int indexCount;
    public int faceCount;
    public int revealedFaces;
    public int lineEdges;
    public int lineVertices;
    public bool usesPolygons;
    public float cellSize;
    public int gridCells;
    public int bigFaces;
    public bool gridValid;

    public float buildMs;
    public float lastGridMs;
    public float lastRefitMs;
    public int refits;
    public int replays;
    public int dabHistory;
    public float lastDabMs;
    public int lastDabCandidates;
    public int lastDabChanged;
    public WireRevealFallingLines falling;
    public int lastFallen;

    public float lastActivity;

    /// <summary>
    /// ownMaterial is also slot 0 of kindMaterials when that array exists, so the two share one
    /// instance.
    /// </summary>
    Material ownMaterial;
    Material[] kindMaterials;

    /// <summary>
    /// The kind values double as line-mesh submesh indices and material slots, and AddEdge keeps
    /// the larger value for a shared edge, so Tri wins over Ngon and Ngon over Quad.
    /// </summary>
    public const byte KindQuad = 0;
    public const byte KindNgon = 1;
    public const byte KindTri = 2;

    public bool colorByFaceType;
    public Color quadColor = new Color(0.55f, 0.82f, 1f, 1f);
    public Color ngonColor = new Color(0.72f, 0.35f, 1f, 1f);
    public Color triColor = new Color(1f, 0.15f, 0.15f, 1f);
    public int lastQuadEdges;
    public int lastNgonEdges;
    public int lastTriEdges;

    Vector3[] verts;
    int[] tris;
    /// <summary>
    /// Face f uses the (faceSize[f] - 2) * 3 triangle indices that start at tris[faceStart[f]].
    /// </summary>
    int[] faceStart;
    int[] faceSize;
    bool[] revealed;
    /// <summary>
    /// Indexed by source vertex; a corner is set when a face using it is added as lines, and Refit
    /// uses these flags to restore faces.
    /// </summary>
    bool[] revealedVert;
    /// <summary>
    /// May still hold faces that have since been hidden; RebuildLines drops them and keeps the
    /// order of the rest.
    /// </summary>
    readonly List<int> revealedList = new List<int>();

    /// <summary>
    /// A face is tested at most once per dab: TryFace compares its stamp with stampNow, and raising
    /// stampNow invalidates every stamp without clearing the array.
    /// </summary>
    int[] visitStamp;
    int stampNow;

    /// <summary>
    /// Stored in local space so that a replay after a refit recomputes world positions from the
    /// transform as it is at that time.
    /// </summary>
    struct DabRecord
    {
        public Vector3 centerLocal;
        public Vector3 camLocal;
        public float radius;
        public float maxCamDist;
        public bool reveal;
        public bool frontOnly;
    }

    readonly List<DabRecord> history = new List<DabRecord>();
    /// <summary>
    /// Set by RunDab for the current dab and read by TryFace for each closest-point test.
    /// </summary>
    Vector3 dabCenterLocal;

    Vector3 gridOrigin;
    /// <summary>
    /// cellKeys is sorted with cellFaces carried alongside, so the faces of one cell form a
    /// contiguous run starting at cellFirst[key].
    /// </summary>
    long[] cellKeys;
    int[] cellFaces;
    readonly Dictionary<long, int> cellFirst = new Dictionary<long, int>();
    readonly List<int> bigFaceList = new List<int>();

    /// <summary>
    /// Source vertices with exactly equal positions share one line vertex, so a split seam draws
    /// one edge instead of two.
    /// </summary>
    readonly Dictionary<Vector3, int> lineVertOf = new Dictionary<Vector3, int>();
    readonly List<Vector3> linePos = new List<Vector3>();
    /// <summary>
    /// Sum of the unit normals of every triangle touching each line vertex; Upload normalizes it to
    /// get the lift direction.
    /// </summary>
    readonly List<Vector3> lineNormalSum = new List<Vector3>();
    readonly List<Vector3> lineOut = new List<Vector3>();
    /// <summary>
    /// Maps a line-vertex pair key to an edge slot; edge i has kind edgeKinds[i] and endpoints
    /// lineIndices[2i] and lineIndices[2i + 1].
    /// </summary>
    readonly Dictionary<long, int> edgeSlot = new Dictionary<long, int>();
    readonly List<byte> edgeKinds = new List<byte>();
    readonly List<int> lineIndices = new List<int>();
    readonly List<int> quadIdx = new List<int>();
    readonly List<int> ngonIdx = new List<int>();
    readonly List<int> triIdx = new List<int>();
    readonly Dictionary<long, int> foldEdges = new Dictionary<long, int>();
    readonly Dictionary<int, int> foldNext = new Dictionary<int, int>();
    readonly List<int> foldCycle = new List<int>(8);
    /// <summary>
    /// Corner indices from MarkCorners that were beyond the vertex array at the time; Refit applies
    /// those that fit the new mesh.
    /// </summary>
    readonly List<int> pendingCorners = new List<int>();
    /// <summary>
    /// Snapshot of the previous line geometry that DropRemovedLines compares with the rebuilt
    /// lines.
    /// </summary>
    readonly List<Vector3> oldLinePos = new List<Vector3>();
    readonly List<Vector3> oldLineOut = new List<Vector3>();
    readonly List<int> oldLineIdx = new List<int>();
    readonly List<byte> oldLineKind = new List<byte>();
    /// <summary>
    /// Fallen edge endpoints split by kind, used when colours follow face type.
    /// </summary>
    readonly List<Vector3>[] fallKA = new List<Vector3>[]
        { new List<Vector3>(), new List<Vector3>(), new List<Vector3>() };
    readonly List<Vector3>[] fallKB = new List<Vector3>[]
        { new List<Vector3>(), new List<Vector3>(), new List<Vector3>() };
    readonly HashSet<WireRevealEdgeKey> newEdgeKeys = new HashSet<WireRevealEdgeKey>();
    readonly List<Vector3> fallA = new List<Vector3>();
    readonly List<Vector3> fallB = new List<Vector3>();

    Mesh lineMesh;
    MeshRenderer lineRenderer;
    float offset;
    /// <summary>
    /// Set when a face is hidden; edges are only ever appended, so any hide requires a full rebuild
    /// from revealedList.
    /// </summary>
    bool linesDirty;
    public float alpha = 1f;
    public Color lineColor = Color.black;

    public void Build(GameObject ownerObject, Mesh mesh, int submesh, int positional, Material lineMaterial)
    {
        float t0 = Time.realtimeSinceStartup;
        owner = ownerObject;
        positionalIndex = positional;
        localSubmesh = submesh;
        // ReadMesh must come first, since it sets faceCount and verts, which size the arrays
        // below.
        ReadMesh(mesh);

        revealed = new bool[faceCount];
        revealedVert = new bool[verts.Length];

        lineMesh = new Mesh();
        lineMesh.name = "WireRevealLines";
        // 32-bit indices let the line mesh go past 65535 vertices.
        lineMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

        var filter = gameObject.AddComponent<MeshFilter>();
        filter.sharedMesh = lineMesh;
        lineRenderer = gameObject.AddComponent<MeshRenderer>();

        ownMaterial = MakeOwnMaterial(lineMaterial);
        if (ownMaterial != null)
        {
            // Three materials so each kind's submesh can take its own colour; ngon and tri start
            // as copies of ownMaterial.
            kindMaterials = new Material[3];
            kindMaterials[KindQuad] = ownMaterial;
            kindMaterials[KindNgon] = new Material(ownMaterial);
            kindMaterials[KindTri] = new Material(ownMaterial);
            lineRenderer.sharedMaterials = kindMaterials;
            ApplyColor();
        }
        else
        {
            // ownMaterial is null only when lineMaterial is null, and kindMaterials then stays
            // null, so ApplyColor does nothing for this part.
            lineRenderer.sharedMaterials = new Material[] { lineMaterial, lineMaterial, lineMaterial };
        }
        lastActivity = Time.unscaledTime;
        lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lineRenderer.receiveShadows = false;
        buildMs = (Time.realtimeSinceStartup - t0) * 1000f;
    }

    void ReadMesh(Mesh mesh)
    {
        source = mesh;
        verts = mesh.vertices;
        tris = mesh.GetTriangles(localSubmesh);
        vertexCount = mesh.vertexCount;
        indexCount = (int)mesh.GetIndexCount(localSubmesh);
        // The lift distance is fixed for each mesh read, so a Refit to a larger mesh also raises
        // it.
        offset = mesh.bounds.extents.magnitude * normalOffsetFraction;

        BuildFaces(owner, mesh, localSubmesh);

        // The stamp array is resized to the new face count and the grid is marked invalid, so the
        // next dab rebuilds it against the new geometry.
        visitStamp = new int[faceCount];
        stampNow = 0;
        gridValid = false;
    }

    void BuildFaces(GameObject ownerObject, Mesh mesh, int submesh)
    {
        int[] sizes = null;
        // Polygon sizes are used only if SizesFit accepts them for this triangle count; otherwise
        // each triangle is its own face.
        var polys = ownerObject != null ? SourcePolygons.ForRendererObject(ownerObject, mesh, submesh) : null;
        if (polys != null) sizes = polys.SizesFor(submesh);
        if (sizes != null && !PolygonRebuilder.SizesFit(sizes, tris.Length)) sizes = null;
        usesPolygons = sizes != null;

        if (sizes == null)
        {
            faceCount = tris.Length / 3;
            faceStart = new int[faceCount];
            faceSize = new int[faceCount];
            for (int f = 0; f < faceCount; f++)
            {
                faceStart[f] = f * 3;
                faceSize[f] = 3;
            }
            return;
        }

        // Faces are laid out back to back: sizes {4, 3, 5} take 6, 3 and 9 indices, giving starts
        // 0, 6 and 9 and 18 indices in all.
        faceCount = sizes.Length;
        faceStart = new int[faceCount];
        faceSize = new int[faceCount];
        int idx = 0;
        for (int f = 0; f < faceCount; f++)
        {
            faceStart[f] = idx;
            faceSize[f] = sizes[f];
            idx += (sizes[f] - 2) * 3;
        }
    }

    void FaceBox(int f, out Vector3 mn, out Vector3 mx)
    {
        int first = faceStart[f];
        // Covers every triangle index of the face; the first corner seeds both corners of the box.
        int end = first + (faceSize[f] - 2) * 3;
        mn = verts[tris[first]];
        mx = mn;
        for (int t = first + 1; t < end; t++)
        {
            Vector3 p = verts[tris[t]];
            mn = Vector3.Min(mn, p);
            mx = Vector3.Max(mx, p);
        }
    }

    void EnsureGrid()
    {
        if (gridValid) return;
        float t0 = Time.realtimeSinceStartup;

        // Small pad so faces lying exactly on the bounds boundary still land in a
        // cell instead of being clipped by the grid.
        Bounds b = source != null ? source.bounds : new Bounds(Vector3.zero, Vector3.one);
        gridOrigin = b.min - Vector3.one * 1e-5f;
        float diag = Mathf.Max(1e-6f, b.size.magnitude);

        // Sample face sizes so one huge face can neither bloat the cell size
        // (turning every dab into a whole-mesh test) nor flood the grid.
        const int targetSamples = 4096;
        // At most about 4096 faces are sampled: 10000 faces give stride 2 and 5000 samples, while
        // 100 faces give stride 1 and all 100.
        int stride = Mathf.Max(1, faceCount / targetSamples);
        double sum = 0;
        int samples = 0;
        for (int f = 0; f < faceCount; f += stride)
        {
            FaceBox(f, out Vector3 mn, out Vector3 mx);
            Vector3 d = mx - mn;
            // Each sample adds the largest extent of the face's box, so avgFace is a typical face
            // width.
            sum += Mathf.Max(d.x, Mathf.Max(d.y, d.z));
            samples++;
        }
        float avgFace = samples > 0 ? (float)(sum / samples) : diag * 0.01f;

        // Cells are twice the typical face width but never finer than diag / 2048; with diag 10
        // and avgFace 0.01 the cell size is max(0.02, 0.0049) = 0.02.
        cellSize = Mathf.Max(new float[] { avgFace * 2f, diag / 2048f, 1e-6f });

        int guess = faceCount + faceCount / 2;
        var keys = new List<long>(guess);
        var cFaces = new List<int>(guess);
        bigFaceList.Clear();

        for (int f = 0; f < faceCount; f++)
        {
            FaceBox(f, out Vector3 mn, out Vector3 mx);
            int x0 = Cell(mn.x - gridOrigin.x);
            int y0 = Cell(mn.y - gridOrigin.y);
            int z0 = Cell(mn.z - gridOrigin.z);
            int x1 = Cell(mx.x - gridOrigin.x);
            int y1 = Cell(mx.y - gridOrigin.y);
            int z1 = Cell(mx.z - gridOrigin.z);

            // Counted as long so a very thin cell size cannot overflow the product of three spans.
            long count = (long)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1);
            if (count > maxCellsPerFace)
            {
                bigFaceList.Add(f);
                continue;
            }
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        keys.Add(WireRevealMath.CellKey(x, y, z));
                        cFaces.Add(f);
                    }
        }

        cellKeys = keys.ToArray();
        cellFaces = cFaces.ToArray();
        // Sorting keys with their faces makes each cell a contiguous run, which the loop below
        // indexes by its first entry.
        Array.Sort(cellKeys, cellFaces);
        cellFirst.Clear();
        for (int i = 0; i < cellKeys.Length; i++)
            if (i == 0 || cellKeys[i] != cellKeys[i - 1]) cellFirst[cellKeys[i]] = i;

        gridCells = cellFirst.Count;
        bigFaces = bigFaceList.Count;
        gridValid = true;
        lastGridMs = (Time.realtimeSinceStartup - t0) * 1000f;
    }

    int Cell(float d)
    {
        // 2097151 is 2^21 - 1, so each coordinate fits in 21 bits; points outside the bounds clamp
        // to border cells, so a dab beyond the bounds still queries the edge cells instead of
        // missing them.
        return Mathf.Clamp(Mathf.FloorToInt(d / cellSize), 0, 2097151);
    }

    public bool IsStale(Mesh current)
    {
        // True when the mesh object was swapped or its vertex count, submesh count or index count
        // no longer match what was read; vertex positions are not compared.
        if (source == null || current == null) return true;
        if (current != source) return true;
        if (current.vertexCount != vertexCount) return true;
        if (localSubmesh >= current.subMeshCount) return true;
        return current.GetIndexCount(localSubmesh) != indexCount;
    }

    public bool SameVertices(Mesh current)
    {
        // Only identity and counts are checked, so moved vertices at the same count still pass.
        return current != null && current == source
               && current.vertexCount == vertexCount
               && localSubmesh < current.subMeshCount;
    }

    public bool GrownVertices(Mesh current)
    {
        // True when vertices were only added, which Refit treats as keeping old indices valid.
        return current != null && current == source
               && current.vertexCount > vertexCount
               && localSubmesh < current.subMeshCount;
    }

    // Mark newly added polygon corners as revealed. Indices beyond the current vertices are kept
    // until a later refit, which uses them only if the mesh grew without changing its vertex order.
    public void MarkCorners(List<int> sourceVertices)
    {
        if (sourceVertices == null || revealedVert == null) return;
        // Only a non-empty list counts as activity; negative indices are dropped.
        if (sourceVertices.Count > 0) Touch();
        for (int i = 0; i < sourceVertices.Count; i++)
        {
            int v = sourceVertices[i];
            if (v >= 0 && v < revealedVert.Length) revealedVert[v] = true;
            else if (v >= revealedVert.Length) pendingCorners.Add(v);
        }
    }

    public void Refit(Mesh current)
    {
        float t0 = Time.realtimeSinceStartup;
        // Decided before ReadMesh, which overwrites vertexCount with the new mesh's value.
        bool appended = SameVertices(current) || GrownVertices(current);
        // The old corner flags are kept before ReadMesh and the branches below replace
        // revealedVert.
        bool[] oldCorners = revealedVert;
        // Must run while linePos, lineOut and lineIndices still describe the old mesh.
        SnapshotOldLines();
        ReadMesh(current);

        revealed = new bool[faceCount];
        revealedList.Clear();
        revealedFaces = 0;

        // Old corner indices still name the same vertices here, so reveal carries over without
        // replaying dabs.
        if (appended && oldCorners != null && oldCorners.Length <= verts.Length)
        {
            if (oldCorners.Length < verts.Length)
            {
                bool[] grown = new bool[verts.Length];
                Array.Copy(oldCorners, grown, oldCorners.Length);
                oldCorners = grown;
            }
            for (int i = 0; i < pendingCorners.Count; i++)
            {
                // Pending corners that are still beyond the new vertex count are dropped with the
                // clear below.
                if (pendingCorners[i] < oldCorners.Length) oldCorners[pendingCorners[i]] = true;
            }
            pendingCorners.Clear();
            revealedVert = new bool[verts.Length];
            for (int f = 0; f < faceCount; f++)
            {
                int first = faceStart[f];
                int end = first + (faceSize[f] - 2) * 3;
                bool all = true;
                // A face comes back only if every one of its triangle indices was a revealed
                // corner; a new polygon using unmarked vertex 7 stays hidden unless MarkCorners
                // queued 7.
                for (int t = first; t < end && all; t++) all = oldCorners[tris[t]];
                if (!all) continue;
                revealed[f] = true;
                revealedList.Add(f);
                revealedFaces++;
            }
            // AddFace inside RebuildLines sets revealedVert again for the restored faces.
            RebuildLines();
            Upload();
        }
        else
        {
            // Indices may now name different vertices, so the reveal is rebuilt by replaying every
            // dab against the new geometry.
            pendingCorners.Clear();
            revealedVert = new bool[verts.Length];
            ClearLineData();
            ReplayHistory();
        }
        // Runs after either path so the rebuilt lines can be compared with the snapshot.
        DropRemovedLines();
        Touch();
        refits++;
        lastRefitMs = (Time.realtimeSinceStartup - t0) * 1000f;
    }

    // Copy the about-to-be-replaced line geometry, so a safe refit can spot edges that simplification removed.
    void SnapshotOldLines()
    {
        oldLinePos.Clear(); oldLineOut.Clear(); oldLineIdx.Clear(); oldLineKind.Clear();
        // Without falling lines enabled for simplification the snapshot stays empty, and
        // DropRemovedLines then returns at once.
        if (falling == null || !falling.enableFalling || !falling.animateSimplify || lineIndices.Count == 0) return;
        oldLinePos.AddRange(linePos);
        oldLineOut.AddRange(lineOut);
        oldLineIdx.AddRange(lineIndices);
        oldLineKind.AddRange(edgeKinds);
    }

    // After a safe refit, animate edges that disappeared - the ones merged away by polygon simplification.
    // Edges are matched with a quantized key, so tiny vertex drift still counts as the same edge.
    void DropRemovedLines()
    {
        lastFallen = 0;
        if (falling == null || oldLineIdx.Count == 0 || oldLineOut.Count != oldLinePos.Count) return;

        // Quantum of one millionth of the bounds' diagonal, at least 1e-7, so endpoints that
        // drifted by less still match.
        float q = Mathf.Max(1e-7f, (source != null ? source.bounds.size.magnitude : 1f) * 1e-6f);
        newEdgeKeys.Clear();
        for (int i = 0; i + 1 < lineIndices.Count; i += 2)
            newEdgeKeys.Add(WireRevealEdgeKey.Of(linePos[lineIndices[i]], linePos[lineIndices[i + 1]], q));

        fallA.Clear(); fallB.Clear();
        var t = transform;
        for (int i = 0; i + 1 < oldLineIdx.Count; i += 2)
        {
            int ia = oldLineIdx[i], ib = oldLineIdx[i + 1];
            if (newEdgeKeys.Contains(WireRevealEdgeKey.Of(oldLinePos[ia], oldLinePos[ib], q))) continue;
            // Uses the lifted positions from the last Upload and the current transform, so fallen
            // edges start where they were drawn.
            Vector3 a = t.TransformPoint(oldLineOut[ia]);
            Vector3 b = t.TransformPoint(oldLineOut[ib]);
            fallA.Add(a); fallB.Add(b);
            // Falls back to KindTri if the kind list is shorter than the edge list.
            int k = i / 2 < oldLineKind.Count ? oldLineKind[i / 2] : KindTri;
            fallKA[k].Add(a); fallKB[k].Add(b);
        }
        oldLinePos.Clear(); oldLineOut.Clear(); oldLineIdx.Clear(); oldLineKind.Clear();

        lastFallen = fallA.Count;
        if (fallA.Count == 0) { ClearFallKinds(); return; }

        // Falling lines are spread around the owner renderer's bounds, or a unit box at this
        // object when there is no renderer.
        Bounds ob = owner != null && owner.GetComponent<Renderer>() ? owner.GetComponent<Renderer>().bounds
                                                                    : new Bounds(t.position, Vector3.one);
        if (!colorByFaceType)
            falling.Spawn(fallA, fallB, fallColor, ob.center, ob.size.magnitude);
        else
            for (byte k = 0; k < 3; k++)
                if (fallKA[k].Count > 0) falling.Spawn(fallKA[k], fallKB[k], ColorOfKind(k), ob.center, ob.size.magnitude);
        ClearFallKinds();
    }

    void ClearFallKinds()
    {
        for (int k = 0; k < 3; k++) { fallKA[k].Clear(); fallKB[k].Clear(); }
    }

    void ReplayHistory()
    {
        // With no history there is nothing to replay, but Upload still publishes the cleared
        // lines.
        if (history.Count == 0)
        {
            Upload();
            return;
        }
        replays++;
        EnsureGrid();
        var t = transform;
        // Dabs run in their recorded order because a later hide must undo an earlier reveal;
        // RunDab is used so nothing is appended to history again.
        for (int i = 0; i < history.Count; i++)
        {
            DabRecord d = history[i];
            RunDab(t.TransformPoint(d.centerLocal), d.radius, d.reveal, d.frontOnly,
                   t.TransformPoint(d.camLocal), d.maxCamDist);
        }
        if (linesDirty) RebuildLines();
        Upload();
    }

    public int Dab(Vector3 worldCenter, float worldRadius, bool reveal, bool frontOnly,
                   Vector3 camWorld, float maxCamDist)
    {
        float t0 = Time.realtimeSinceStartup;
        var t = transform;
        // Recorded before running, so a replay reproduces it even when it changed nothing now.
        history.Add(new DabRecord
        {
            centerLocal = t.InverseTransformPoint(worldCenter),
            camLocal = t.InverseTransformPoint(camWorld),
            radius = worldRadius,
            maxCamDist = maxCamDist,
            reveal = reveal,
            frontOnly = frontOnly
        });
        dabHistory = history.Count;

        EnsureGrid();
        int changed = RunDab(worldCenter, worldRadius, reveal, frontOnly, camWorld, maxCamDist);
        // The line mesh is rebuilt and the part marked active only when at least one face flipped;
        // the return value is that count.
        if (changed > 0)
        {
            Upload();
            Touch();
        }
        lastDabMs = (Time.realtimeSinceStartup - t0) * 1000f;
        return changed;
    }

    int RunDab(Vector3 worldCenter, float worldRadius, bool reveal, bool frontOnly,
               Vector3 camWorld, float maxCamDist)
    {
        lastDabCandidates = 0;
        lastDabChanged = 0;
        if (faceCount == 0) return 0;

        var t = transform;
        Vector3 center = t.InverseTransformPoint(worldCenter);
        dabCenterLocal = center;
        Vector3 camLocal = t.InverseTransformPoint(camWorld);

        // Convert the radius to local space with the smallest scale axis, so the
        // cell query covers the whole dab even under non-uniform scale.
        Vector3 s = t.lossyScale;
        float minScale = Mathf.Max(1e-8f, Mathf.Min(
            Mathf.Abs(s.x), Mathf.Min(Mathf.Abs(s.y), Mathf.Abs(s.z))));
        // The local query radius uses the smallest scale axis: scale (2, 0.5, 1) with world radius
        // 1 gives r = 2, which covers the dab along every axis.
        float r = worldRadius / minScale;
        // The hit test itself is done in world space against this squared world radius, so
        // non-uniform scale does not distort it.
        float r2 = worldRadius * worldRadius;
        // A maximum distance of 1e18 or more is treated as no limit.
        float cam2 = maxCamDist >= 1e18f ? float.PositiveInfinity : maxCamDist * maxCamDist;

        stampNow++;
        // On wrap the stamps are cleared and counting restarts at 1, so an old stamp can never
        // equal a reused value.
        if (stampNow == int.MaxValue)
        {
            Array.Clear(visitStamp, 0, visitStamp.Length);
            stampNow = 1;
        }

        int x0 = Cell(center.x - r - gridOrigin.x);
        int y0 = Cell(center.y - r - gridOrigin.y);
        int z0 = Cell(center.z - r - gridOrigin.z);
        int x1 = Cell(center.x + r - gridOrigin.x);
        int y1 = Cell(center.y + r - gridOrigin.y);
        int z1 = Cell(center.z + r - gridOrigin.z);
        long cells = (long)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1);

        if (cells > maxCellsPerQuery)
        {
            // A dab this large covers a big slice of the object, so linear speed is expected anyway.
            for (int f = 0; f < faceCount; f++)
                TryFace(f, worldCenter, r2, reveal, frontOnly, camLocal, camWorld, cam2);
        }
        else
        {
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        // Cells with no faces have no entry and are skipped; otherwise the faces
                        // are read from the run that starts at start.
                        if (!cellFirst.TryGetValue(WireRevealMath.CellKey(x, y, z), out int start)) continue;
                        long key = WireRevealMath.CellKey(x, y, z);
                        for (int i = start; i < cellKeys.Length && cellKeys[i] == key; i++)
                            TryFace(cellFaces[i], worldCenter, r2, reveal, frontOnly,
                                    camLocal, camWorld, cam2);
                    }
            // Big faces were never put into the grid, so every grid query tests them too; visit
            // stamps stop double tests.
            for (int i = 0; i < bigFaceList.Count; i++)
                TryFace(bigFaceList[i], worldCenter, r2, reveal, frontOnly, camLocal, camWorld, cam2);
        }
        return lastDabChanged;
    }

    void TryFace(int f, Vector3 worldCenter, float r2, bool reveal, bool frontOnly,
                 Vector3 camLocal, Vector3 camWorld, float cam2)
    {
        if (visitStamp[f] == stampNow) return;
        visitStamp[f] = stampNow;
        // Faces already in the requested state are skipped and not counted as candidates.
        if (revealed[f] == reveal) return;

        lastDabCandidates++;
        var t = transform;
        int first = faceStart[f];
        int end = first + (faceSize[f] - 2) * 3;
        bool hit = false;
        for (int it = first; it < end; it += 3)
        {
            Vector3 a = verts[tris[it]];
            Vector3 b = verts[tris[it + 1]];
            Vector3 c = verts[tris[it + 2]];

            if (frontOnly)
            {
                Vector3 n = Vector3.Cross(b - a, c - a);
                // A triangle is skipped when the camera is on or behind its winding-order side.
                if (Vector3.Dot(n, camLocal - a) <= 0f) continue;
            }

            // The closest point is found in local space and moved to world space, so the radius is
            // compared in world units.
            Vector3 p = t.TransformPoint(WireRevealMath.ClosestPointOnTriangle(dabCenterLocal, a, b, c));
            if ((p - worldCenter).sqrMagnitude > r2) continue;
            // The camera limit is applied to the same closest point, and only for front-only dabs.
            if (frontOnly && (p - camWorld).sqrMagnitude > cam2) continue;

            hit = true;
            break;
        }

        if (!hit) return;
        revealed[f] = reveal;
        lastDabChanged++;
        if (reveal)
        {
            revealedList.Add(f);
            revealedFaces++;
            // Reveal appends this face's edges at once, while a hide only sets the dirty flag
            // because edges shared with still-revealed faces cannot be removed one by one.
            AddFace(f);
        }
        else
        {
            revealedFaces--;
            linesDirty = true;
        }
    }

    void AddFace(int f)
    {
        int first = faceStart[f];
        int size = faceSize[f];
        int end = first + (size - 2) * 3;

        for (int it = first; it < end; it += 3)
        {
            Vector3 a = verts[tris[it]];
            Vector3 b = verts[tris[it + 1]];
            Vector3 c = verts[tris[it + 2]];
            Vector3 n = Vector3.Cross(b - a, c - a);
            float ln = n.magnitude;
            // Degenerate triangles keep their tiny unnormalized normal rather than dividing by
            // near zero.
            if (ln > 1e-20f) n /= ln;

            for (int k = 0; k < 3; k++)
            {
                int si = tris[it + k];
                revealedVert[si] = true;
                int li = LineVert(si);
                lineNormalSum[li] += n;
            }
        }

        // When the polygon folds into one outline cycle only its boundary is drawn, and the kind
        // comes from the number of distinct corner positions, so a quad with two coincident
        // corners counts as a triangle.
        if (size > 3 && PolygonRebuilder.TryFoldFace(tris, first, size, foldEdges, foldNext, foldCycle))
        {
            byte kind = KindOfPoints(WireframeMarkerSet.DistinctPoints(verts, foldCycle));
            for (int i = 0; i < size; i++)
                AddEdge(foldCycle[i], foldCycle[(i + 1) % size], kind);
            return;
        }
        // Otherwise every triangle edge is drawn, internal diagonals included, with the kind taken
        // from the polygon's corner count.
        byte faceKind = size == 3 ? KindTri : size == 4 ? KindQuad : KindNgon;
        for (int it = first; it < end; it += 3)
        {
            AddEdge(tris[it], tris[it + 1], faceKind);
            AddEdge(tris[it + 1], tris[it + 2], faceKind);
            AddEdge(tris[it + 2], tris[it], faceKind);
        }
    }

    // Classify a folded polygon by the number of distinct corner points it has.
    static byte KindOfPoints(int distinct)
    {
        return distinct <= 3 ? KindTri : (distinct == 4 ? KindQuad : KindNgon);
    }

    int LineVert(int sourceIndex)
    {
        Vector3 p = verts[sourceIndex];
        // Matching is by exact position, so near-equal positions stay separate.
        if (lineVertOf.TryGetValue(p, out int i)) return i;
        i = linePos.Count;
        lineVertOf[p] = i;
        linePos.Add(p);
        lineNormalSum.Add(Vector3.zero);
        return i;
    }

    void AddEdge(int a, int b, byte kind)
    {
        int ia = LineVert(a);
        int ib = LineVert(b);
        // Two source corners at the same position would give a zero-length edge, which is skipped.
        if (ia == ib) return;
        long key = WireRevealMath.EdgeKey(ia, ib);
        if (edgeSlot.TryGetValue(key, out int existing))
        {
            // Example: an edge shared by a quad and a triangle ends up drawn as a triangle edge.
            if (kind > edgeKinds[existing]) edgeKinds[existing] = kind;
            return;
        }
        edgeSlot[key] = edgeKinds.Count;
        edgeKinds.Add(kind);
        lineIndices.Add(ia);
        lineIndices.Add(ib);
    }

    void ClearLineData()
    {
        lineVertOf.Clear();
        linePos.Clear();
        lineNormalSum.Clear();
        edgeSlot.Clear();
        edgeKinds.Clear();
        lineIndices.Clear();
        // Cleared here because everything that was dirty is about to be rebuilt.
        linesDirty = false;
    }

    void RebuildLines()
    {
        ClearLineData();
        if (revealedVert != null) Array.Clear(revealedVert, 0, revealedVert.Length);

        int w = 0;
        for (int i = 0; i < revealedList.Count; i++)
        {
            int f = revealedList[i];
            if (!revealed[f]) continue;
            // Compacts revealedList in place, dropping hidden faces while keeping order.
            revealedList[w++] = f;
            AddFace(f);
        }
        revealedList.RemoveRange(w, revealedList.Count - w);
    }

    void Upload()
    {
        if (linesDirty) RebuildLines();
        if (lineMesh == null) return;

        lineOut.Clear();
        for (int i = 0; i < linePos.Count; i++)
        {
            Vector3 n = lineNormalSum[i];
            float ln = n.magnitude;
            // The lift follows the averaged normal: sum (0, 2, 0) with offset 0.003 moves the
            // point 0.003 along +y; a zero sum leaves it on the surface.
            lineOut.Add(ln > 1e-12f ? linePos[i] + n * (offset / ln) : linePos[i]);
        }

        quadIdx.Clear(); ngonIdx.Clear(); triIdx.Clear();
        for (int i = 0; i < edgeKinds.Count; i++)
        {
            byte k = edgeKinds[i];
            var list = k == KindTri ? triIdx : (k == KindNgon ? ngonIdx : quadIdx);
            list.Add(lineIndices[i * 2]);
            list.Add(lineIndices[i * 2 + 1]);
        }
        lastQuadEdges = quadIdx.Count / 2;
        lastNgonEdges = ngonIdx.Count / 2;
        lastTriEdges = triIdx.Count / 2;

        lineMesh.Clear();
        lineMesh.SetVertices(lineOut);
        lineMesh.subMeshCount = 3;
        // Submesh index equals kind, matching the material order set in Build.
        lineMesh.SetIndices(quadIdx, MeshTopology.Lines, KindQuad, false, 0);
        lineMesh.SetIndices(ngonIdx, MeshTopology.Lines, KindNgon, false, 0);
        lineMesh.SetIndices(triIdx, MeshTopology.Lines, KindTri, false, 0);
        // Index bounds are not recalculated, so the source mesh bounds are used for culling.
        if (source != null) lineMesh.bounds = source.bounds;
        lineEdges = lineIndices.Count / 2;
        lineVertices = linePos.Count;
    }

    public void ClearReveal()
    {
        if (revealed != null) Array.Clear(revealed, 0, revealed.Length);
        if (revealedVert != null) Array.Clear(revealedVert, 0, revealedVert.Length);
        revealedList.Clear();
        revealedFaces = 0;
        // History is dropped too, so a later Refit that replays starts from nothing.
        history.Clear();
        dabHistory = 0;
        ClearLineData();
        Upload();
    }

    /// <summary>
    /// Any activity restores full opacity.
    /// </summary>
    public void Touch() { lastActivity = Time.unscaledTime; SetAlpha(1f); }

    public void SetLineColor(Color c) { lineColor = c; fallColor = c; ApplyColor(); }

    public void SetAlpha(float a)
    {
        a = Mathf.Clamp01(a);
        // Skips material writes when the alpha is effectively unchanged.
        if (Mathf.Approximately(a, alpha)) return;
        alpha = a;
        ApplyColor();
    }

    public void SetColorByFaceType(bool on, Color quad, Color ngon, Color tri)
    {
        if (colorByFaceType == on && quadColor == quad && ngonColor == ngon && triColor == tri) return;
        colorByFaceType = on;
        quadColor = quad;
        ngonColor = ngon;
        triColor = tri;
        ApplyColor();
    }

    // One place decides which colour a kind draws with: the per-type colours when that is on,
    // the single wireframe colour otherwise.
    public Color ColorOfKind(byte kind)
    {
        if (!colorByFaceType) return lineColor;
        return kind == KindQuad ? quadColor : (kind == KindNgon ? ngonColor : triColor);
    }

    void ApplyColor()
    {
        if (kindMaterials == null) return;
        for (byte ki = 0; ki < kindMaterials.Length; ki++)
        {
            Material m = kindMaterials[ki];
            if (m == null) continue;
            Color c = ColorOfKind(ki);
            // The fade multiplies the kind colour's own alpha.
            Color shown = new Color(c.r, c.g, c.b, c.a * alpha);
            // Both colour names are written because the template may define either.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", shown);
            if (m.HasProperty("_Color")) m.SetColor("_Color", shown);
        }
    }

    Material MakeOwnMaterial(Material template)
    {
        if (template == null) return null;
        Material m = new Material(template);
        m.name = "WireRevealLines (part)";
        // Turns the copy into an alpha-blended transparent material without depth writes, for
        // whichever properties the template shader has.
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
        if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
        if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        // The starting line colour is taken from the template's colour property.
        if (m.HasProperty("_BaseColor")) lineColor = m.GetColor("_BaseColor");
        else if (m.HasProperty("_Color")) lineColor = m.GetColor("_Color");
        return m;
    }

    public void SetShown(bool on)
    {
        if (lineRenderer != null && lineRenderer.enabled != on) lineRenderer.enabled = on;
    }

    void OnDestroy()
    {
        if (kindMaterials != null)
        {
            // kindMaterials[0] is ownMaterial, so this loop destroys it too.
            for (int i = 0; i < kindMaterials.Length; i++)
            {
                if (kindMaterials[i] != null) Destroy(kindMaterials[i]);
            }
        }
        else if (ownMaterial != null) Destroy(ownMaterial);
        if (lineMesh != null) Destroy(lineMesh);
    }
}
