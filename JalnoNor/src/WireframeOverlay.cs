/*
 * Builds and maintains a line-mesh wireframe drawn just above each triangle surface that
 * ModelSurfaceList lists, as child objects of the surface owners. A full build runs as a
 * coroutine. It walks each surface's source polygons or triangles and sorts faces into cells of a
 * cubic grid over the mesh bounds. Each occupied cell becomes one mesh with three line submeshes
 * (quad, n-gon and triangle edges) and one quad submesh for markers. Events and ghost changes only
 * set needsRebuild, and Update starts the build on the next frame. In keep-old mode the previous
 * overlays stay visible until the new build ends, and the edges that disappeared are then
 * reported; RebuildRegion redoes only the cells under a box, and RefreshVertices moves existing
 * line vertices in place through each entry's source index map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

public class WireframeOverlay : MonoBehaviour
{
    /// <summary>
    /// Supplies the paint-ready and paint-cleared events and the submesh visibility controller that
    /// ApplyVisibility consults; while it is null StartBuild builds nothing.
    /// </summary>
    public PaintEngine paintEngine;
    public WireframeConfirmDialogController confirmDialog;
    /// <summary>
    /// Opened only when a build's total triangle count reaches progressPolygonThreshold; it
    /// receives progress text, and its cancel action calls RequestCancelBuild.
    /// </summary>
    public BakeProgressDialogController progressDialog;

    public Color lineColor = new Color(0f, 0f, 0f, 1f);

    /// <summary>
    /// RequestEnable asks confirmDialog first when nothing is built yet and the counted triangles
    /// reach this value.
    /// </summary>
    public int warnPolygonThreshold = 100000;
    /// <summary>
    /// With the default of 20,000, a build of 25,000 triangles opens the progress dialog and one of
    /// 15,000 does not.
    /// </summary>
    public int progressPolygonThreshold = 20000;
    /// <summary>
    /// Milliseconds of build work allowed before the coroutine yields a frame. It is only checked
    /// every 65,536 vertices, 4,096 polygons or 4,096 triangles, so a frame can run past it.
    /// </summary>
    public int buildFrameBudgetMs = 12;
    /// <summary>
    /// Line vertices are pushed out along the shared normal by this fraction of the length of the
    /// mesh bounds' extents; extents (1,1,1) have length about 1.732, which gives an offset of
    /// about 0.0026.
    /// </summary>
    public float normalOffsetFraction = 0.0015f;
    /// <summary>
    /// When true, source polygon sizes or MeshQuadEdges drop triangulation diagonals; when false,
    /// every triangle edge is drawn with the triangle kind.
    /// </summary>
    public bool drawSourcePolygonEdges = true;
    /// <summary>
    /// Counters written during full builds for the summary log; BuildRoutine zeroes them at its
    /// start.
    /// </summary>
    public int lastFilteredEdgeCount;
    public int quadDataSubmeshes;
    public int sourcePolygonSubmeshes;
    public int lastPolygonFacesDrawn;
    public int lastUnfoldedFaceCount;
    /// <summary>
    /// When set, the three line submeshes get separate quad, n-gon and triangle colours; otherwise
    /// all three share lineMaterial.
    /// </summary>
    public bool colorByFaceType;
    public Color triColor = new Color(1f, 0.15f, 0.15f, 1f);
    public Color quadColor = new Color(0.55f, 0.82f, 1f, 1f);
    public Color ngonColor = new Color(0.72f, 0.35f, 1f, 1f);
    public Color markerColor = Color.white;
    /// <summary>
    /// Marker dot size and bar width, as fractions of the bounds' extents length, passed to
    /// WireframeMarkerSet.BuildMesh.
    /// </summary>
    public float dotSizeFraction = 0.006f;
    public float barWidthFraction = 0.0022f;
    public int lastTriFaces;
    public int lastQuadFaces;
    public int lastNgonFaces;
    public int lastPointFaces;
    public int lastLineFaces;
    /// <summary>
    /// Grid cells per axis over a surface's bounds; every occupied cell is its own overlay object,
    /// so 8 allows at most 512 per surface. Values below 1 act as 1.
    /// </summary>
    public int chunksPerAxis = 8;
    private Material markerMaterial;
    private Material triMaterial;
    private Material quadMaterial;
    private Material ngonMaterial;
    /// <summary>
    /// AddEdge keeps the largest kind per edge, so triangle beats n-gon beats quad where faces
    /// share a line. Kinds 1, 2 and 3 land in line submeshes 0, 1 and 2.
    /// </summary>
    private const byte KindQuad = 1;
    private const byte KindNgon = 2;
    private const byte KindTri = 3;

    /// <summary>
    /// One built chunk: its object and line mesh, plus what RefreshVertices, RebuildRegion and the
    /// removed-edge diff need to revisit it.
    /// </summary>
    private class OverlayEntry
    {
        public GameObject go;
        /// <summary>
        /// Position of the surface in ModelSurfaceList, used for visibility and grouping;
        /// localSubmesh is the submesh index inside the owner's mesh.
        /// </summary>
        public int submeshIndex;
        public Mesh source;
        public float offset;
        public Mesh markerMesh;
        public GameObject markerGo;
        /// <summary>
        /// Grid cell key (gx*n+gy)*n+gz, as produced by ChunkKeyOf.
        /// </summary>
        public long chunkKey;
        /// <summary>
        /// srcIndex[k] is the source vertex behind line vertex k; only the first lineVerts vertices
        /// have one, and marker vertices follow them.
        /// </summary>
        public int[] srcIndex;
        public int lineVerts;
        public GameObject parent;
        public int localSubmesh;
        /// <summary>
        /// Grid origin, cell size and cells per axis of the build that made this entry;
        /// RebuildRegion reuses them so that new chunks line up with the old ones.
        /// </summary>
        public Vector3 gridMin;
        public float gridCell;
        public int gridN;
    }

    /// <summary>
    /// One surface to build; triangleCount feeds progress and is 0 for region rebuilds.
    /// </summary>
    private class BuildJob
    {
        public GameObject parent;
        public Mesh mesh;
        public int localSubmesh;
        public int positionalIndex;
        public int triangleCount;
    }

    /// <summary>
    /// Edges gathered for one grid cell. edgeKinds holds each packed vertex pair once with its
    /// kind. edgeOrder keeps first-seen order for the vertex layout. markers holds the faces that
    /// the marker set accepted.
    /// </summary>
    private class ChunkData
    {
        public Dictionary<long, byte> edgeKinds = new Dictionary<long, byte>();
        public List<long> edgeOrder = new List<long>();
        public WireframeMarkerSet markers = new WireframeMarkerSet();
    }

    private bool wireframeOn;
    /// <summary>
    /// Set when overlays exist but something changed while the wireframe was off; SetEnabled(true)
    /// then forces a rebuild.
    /// </summary>
    public bool staleWhileHidden;
    public int lastRefreshRegionChunks;
    private readonly List<OverlayEntry> overlayObjects = new List<OverlayEntry>();
    public List<byte> lastRemovedKinds = new List<byte>();
    private bool needsRebuild;
    private Material lineMaterial;
    private Coroutine buildRoutine;
    /// <summary>
    /// Set by BuildRoutine when it ends; StartBuild reads it right after StartCoroutine, because a
    /// build that never yields has already finished by then.
    /// </summary>
    private bool buildFinished;
    private bool buildCancelRequested;
    private bool progressShownByUs;
    public bool captureHidden;
    public int lastRegionChunks;
    public float lastRegionMs;
    public bool keepingOld;
    public int lastRemovedEdges;
    public float lastRemovedMs;
    private bool keepOldRequested;
    /// <summary>
    /// Overlays from before a keep-old rebuild, shown in place of overlayObjects until SwapOld,
    /// AbandonKeepOld or a clear destroys them.
    /// </summary>
    private readonly List<OverlayEntry> oldOverlays = new List<OverlayEntry>();
    /// <summary>
    /// Receives the world-space endpoints of removed edges after a keep-old swap; fa[k] and fb[k]
    /// form one segment.
    /// </summary>
    private Action<List<Vector3>, List<Vector3>> onSwapped;
    /// <summary>
    /// ModelSurfaceList generation the overlays were built from; Update compares it to spot a new
    /// model.
    /// </summary>
    public int builtForGeneration = -1;
    public bool builtFromRenderers;
    private MeshGhoster boundGhoster;
    public bool ghostDirty;
    public int ghostRebuilds;
    public int lastGhostSkippedTris;
    public int lastGhostSurfaces;
    public int lastGhostLiveRecord;
    private bool ghostBuildPending;
    /// <summary>
    /// Stopwatch and totals shared between BuildRoutine and BuildJobChunks for frame slicing and
    /// progress; only sliced calls use them.
    /// </summary>
    private Stopwatch buildSw;
    private long buildTrisDone;
    private long buildTotalTris;
    private bool buildShowProgress;
    private string buildPrefix = "";

    public event Action<bool> OnEnabledChanged;

    /// <summary>
    /// Handles changes that arrive while the wireframe is off: nothing is rebuilt now, but existing
    /// overlays are marked out of date. With nothing built there is nothing to mark, since enabling
    /// rebuilds an empty overlay anyway.
    /// </summary>
    private void MarkStaleIfBuilt()
    {
        if (overlayObjects.Count > 0 || oldOverlays.Count > 0) staleWhileHidden = true;
    }

    /// <summary>
    /// Hooks the engine's events so that paint changes request rebuilds, and starts with the
    /// wireframe off. The line colour is read from preferences, with the current colour passed in.
    /// </summary>
    public void Initialize(PaintEngine engine)
    {
        paintEngine = engine;
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
        wireframeOn = false;
        lineColor = UserPreferences.GetWireframeColor(lineColor);
    }

    /// <summary>
    /// Unhooks every event, stops any build without closing the dialog, then destroys all overlay
    /// meshes and the materials this component created.
    /// </summary>
    private void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        if (boundGhoster != null) boundGhoster.OnHiddenChanged -= HandleGhostHiddenChanged;
        StopBuild(closeProgress: false);
        ClearOverlays();
        DropOld();
        if (lineMaterial != null) Destroy(lineMaterial);
        if (triMaterial != null) Destroy(triMaterial);
        if (quadMaterial != null) Destroy(quadMaterial);
        if (ngonMaterial != null) Destroy(ngonMaterial);
        if (markerMaterial != null) Destroy(markerMaterial);
    }

    /// <summary>
    /// Switches every existing overlay, old ones included, between the shared material and the
    /// per-kind materials without rebuilding.
    /// </summary>
    public void SetColorByFaceType(bool on)
    {
        colorByFaceType = on;
        ApplyMaterials();
    }

    private void ApplyMaterials()
    {
        Material[] mats = LineMaterials();
        foreach (OverlayEntry e in overlayObjects) ApplyMaterialsTo(e, mats);
        foreach (OverlayEntry e in oldOverlays) ApplyMaterialsTo(e, mats);
    }

    private static void ApplyMaterialsTo(OverlayEntry e, Material[] mats)
    {
        if (e == null || e.go == null) return;
        MeshRenderer mr = e.go.GetComponent<MeshRenderer>();
        if (mr != null) mr.sharedMaterials = mats;
    }

    /// <summary>
    /// Takes a line submesh index as stored in lastRemovedKinds (0 quad, 1 n-gon, anything else
    /// triangle), not a Kind constant.
    /// </summary>
    public Color ColorOfLineKind(byte kind)
    {
        if (!colorByFaceType) return lineColor;
        if (kind == 0) return quadColor;
        if (kind == 1) return ngonColor;
        return triColor;
    }

    /// <summary>
    /// Returns one material per overlay submesh, in the order quad lines, n-gon lines, triangle
    /// lines, markers. The per-kind materials are made on first use with render queues 3000 to 3002
    /// and the marker at 3003, so later kinds draw after earlier ones.
    /// </summary>
    private Material[] LineMaterials()
    {
        Material line = GetLineMaterial();
        Material marker = GetMarkerMaterial();
        if (!colorByFaceType) return new Material[] { line, line, line, marker };
        if (quadMaterial == null) quadMaterial = MakeLineMaterial(quadColor, 3000);
        if (ngonMaterial == null) ngonMaterial = MakeLineMaterial(ngonColor, 3001);
        if (triMaterial == null) triMaterial = MakeLineMaterial(triColor, 3002);
        return new Material[] { quadMaterial, ngonMaterial, triMaterial, marker };
    }

    /// <summary>
    /// Saves the choice. Turning on requests a rebuild only if nothing is built or the built
    /// overlays went stale; otherwise the existing overlays are just shown. Turning off hides
    /// finished overlays and keeps them, and a pending keep-old swap is abandoned.
    /// </summary>
    public void SetEnabled(bool on)
    {
        wireframeOn = on;
        UserPreferences.SaveWireframeOverlay(on);
        if (on && overlayObjects.Count == 0) needsRebuild = true;
        if (on && staleWhileHidden)
        {
            staleWhileHidden = false;
            needsRebuild = true;
        }

        if (!on)
        {
            // Overlays present during a running build are partial, so they are destroyed before
            // the build stops.
            if (buildRoutine != null) ClearOverlays();
            StopBuild(closeProgress: true);
            if (keepingOld) AbandonKeepOld();
        }
        ApplyVisibility();
        if (OnEnabledChanged != null) OnEnabledChanged(wireframeOn);
    }

    public bool IsEnabled()
    {
        return wireframeOn;
    }

    /// <summary>
    /// Pushes each vertex along the normalized sum of the normals of every vertex at exactly the
    /// same position, so vertices split at seams move together and lines on both sides stay joined.
    /// Normals (1,0,0) and (0,1,0) at one point give both vertices the direction (0.707,0.707,0). A
    /// missing or mismatched normals array returns an unchanged copy, and a zero sum normalizes to
    /// zero and leaves the point in place.
    /// </summary>
    public static Vector3[] OffsetBySharedNormals(Vector3[] verts, Vector3[] normals, float offset)
    {
        Vector3[] outPos = new Vector3[verts.Length];
        if (normals == null || normals.Length != verts.Length)
        {
            Array.Copy(verts, outPos, verts.Length);
            return outPos;
        }

        // Keys compare exact Vector3 values, so positions that differ by any amount are not
        // merged.
        Dictionary<Vector3, Vector3> shared = new Dictionary<Vector3, Vector3>(verts.Length);
        for (int i = 0; i < verts.Length; i++)
        {
            Vector3 acc;
            shared.TryGetValue(verts[i], out acc);
            shared[verts[i]] = acc + normals[i];
        }
        for (int i = 0; i < verts.Length; i++)
        {
            Vector3 share = shared[verts[i]];
            outPos[i] = verts[i] + share.normalized * offset;
        }
        return outPos;
    }

    /// <summary>
    /// Moves the line vertices of every overlay built from this mesh to the mesh's current
    /// positions without changing topology. While the wireframe is off it only marks stale, and
    /// while a build runs it only requests another rebuild. Marker vertices after lineVerts keep
    /// their old places.
    /// </summary>
    public void RefreshVertices(Mesh source)
    {
        if (source == null) return;
        if (!wireframeOn)
        {
            MarkStaleIfBuilt();
            return;
        }
        if (buildRoutine != null)
        {
            needsRebuild = true;
            return;
        }

        Vector3[] verts = null;
        Vector3[] normals = null;
        Vector3[] pushed = null;
        float pushedOffset = float.NaN;
        // The offset array is recomputed only when an entry's offset differs from the previous
        // one, so entries that share an offset reuse it.
        for (int i = 0; i < overlayObjects.Count; i++)
        {
            OverlayEntry entry = overlayObjects[i];
            if (entry == null || entry.go == null || entry.source != source) continue;
            MeshFilter mf = entry.go.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            if (verts == null)
            {
                verts = source.vertices;
                normals = source.normals;
            }
            if (entry.srcIndex == null)
            {
                needsRebuild = true;
                continue;
            }
            if (pushed == null || pushedOffset != entry.offset)
            {
                pushed = OffsetBySharedNormals(verts, normals, entry.offset);
                pushedOffset = entry.offset;
            }
            Vector3[] liveVerts = mf.sharedMesh.vertices;
            bool restructured = false;
            for (int k = 0; k < entry.lineVerts && k < liveVerts.Length; k++)
            {
                int s = entry.srcIndex[k];
                // A source index past the current vertex count means the mesh changed shape;
                // patching stops for this entry and a rebuild is requested.
                if (s >= pushed.Length) { restructured = true; break; }
                liveVerts[k] = pushed[s];
            }
            if (restructured) { needsRebuild = true; continue; }
            mf.sharedMesh.vertices = liveVerts;
            // Bounds follow the source so that culling matches the moved model.
            mf.sharedMesh.bounds = source.bounds;
        }
    }

    public void RefreshVertices(Mesh source, Bounds worldBox)
    {
        // Reset first so it reads 0 whenever the region pass is skipped.
        lastRefreshRegionChunks = 0;
        RefreshVertices(source);
        // The overlay is then rebuilt over the spatial chunks the box touches.
        if (!wireframeOn || source == null || needsRebuild || buildRoutine != null) return;
        RebuildRegion(source, worldBox, null);
        lastRefreshRegionChunks = lastRegionChunks;
    }

    /// <summary>
    /// Turning off, an overlay that already exists, or a missing dialog leads straight to
    /// SetEnabled. Otherwise at warnPolygonThreshold triangles or more the dialog decides:
    /// confirming calls SetEnabled(true), and the other path only raises OnEnabledChanged with the
    /// unchanged state.
    /// </summary>
    public void RequestEnable(bool on)
    {
        if (!on)
        {
            SetEnabled(false);
            return;
        }
        if (overlayObjects.Count > 0 || confirmDialog == null)
        {
            SetEnabled(true);
            return;
        }
        int tris = CountTriangles();
        if (tris < warnPolygonThreshold)
        {
            SetEnabled(true);
            return;
        }
        confirmDialog.Show(tris, () => { SetEnabled(true); }, NotifyStateUnchanged);
    }

    /// <summary>
    /// Sums triangle counts from the owners' asset meshes, while the build uses posed meshes and
    /// ghost filtering, so the two totals can differ. An out-of-range submesh index falls back to
    /// 0, non-triangle submeshes add nothing, and a submesh with 300 indices adds 100.
    /// </summary>
    public int CountTriangles()
    {
        ModelSurfaceList list = ModelSurfaceList.Get(gameObject);
        if (list == null) return 0;
        list.Refresh();
        int total = 0;
        for (int i = 0; i < list.owners.Count; i++)
        {
            GameObject owner = list.owners[i];
            if (owner == null) continue;
            Mesh mesh = ModelSurfaceList.AssetMeshOf(owner);
            if (mesh == null) continue;
            int sub = list.submeshes[i] >= 0 && list.submeshes[i] < mesh.subMeshCount ? list.submeshes[i] : 0;
            if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
            total += (int)(mesh.GetIndexCount(sub) / 3);
        }
        return total;
    }

    private void NotifyStateUnchanged()
    {
        if (OnEnabledChanged != null) OnEnabledChanged(wireframeOn);
    }

    /// <summary>
    /// Hides every overlay while set, whatever wireframeOn says, without rebuilding.
    /// </summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        ApplyVisibility();
    }

    /// <summary>
    /// Only flags work; Update starts the build on the next frame.
    /// </summary>
    private void HandlePaintReady()
    {
        if (wireframeOn) needsRebuild = true;
        else MarkStaleIfBuilt();
    }

    /// <summary>
    /// Drops everything built, old and new, and forgets any waiting swap callback and the stale
    /// flag; wireframeOn itself is left unchanged.
    /// </summary>
    private void HandlePaintCleared()
    {
        StopBuild(closeProgress: true);
        ClearOverlays();
        DropOld();
        keepingOld = false;
        onSwapped = null;
        staleWhileHidden = false;
    }

    public void HandlePoseRebuilt()
    {
        if (wireframeOn) needsRebuild = true;
        else MarkStaleIfBuilt();
    }

    /// <summary>
    /// Requests a rebuild during which the current overlays stay visible. A null callback keeps one
    /// that is already waiting, and a non-null one replaces it.
    /// </summary>
    public void RebuildKeepingOld(Action<List<Vector3>, List<Vector3>> swapped)
    {
        if (!wireframeOn)
        {
            MarkStaleIfBuilt();
            return;
        }
        keepOldRequested = true;
        if (swapped != null) onSwapped = swapped;
        needsRebuild = true;
    }

    /// <summary>
    /// Follows MeshGhoster.Active as it changes, moving the hidden-changed subscription to the new
    /// instance.
    /// </summary>
    private void BindGhoster()
    {
        MeshGhoster g = MeshGhoster.Active;
        if (g == boundGhoster) return;
        if (boundGhoster != null) boundGhoster.OnHiddenChanged -= HandleGhostHiddenChanged;
        boundGhoster = g;
        if (boundGhoster != null) boundGhoster.OnHiddenChanged += HandleGhostHiddenChanged;
    }

    private void HandleGhostHiddenChanged()
    {
        ghostDirty = true;
    }

    /// <summary>
    /// A non-null result replaces the mesh's own triangle list, and hidden then holds the triangle
    /// numbers to leave out; null means no ghosting applies to this owner.
    /// </summary>
    private int[] GhostFullTriangles(GameObject owner, int submesh, out HashSet<int> hidden)
    {
        hidden = null;
        MeshGhoster g = MeshGhoster.Active;
        if (g == null || owner == null) return null;
        Renderer r = owner.GetComponent<Renderer>();
        if (r == null) return null;
        return g.FullTrianglesIfHidden(r, submesh, out hidden);
    }

    /// <summary>
    /// Rebinds the ghoster, turns a pending ghost change into a keep-old rebuild, resets everything
    /// when a new generation arrives and NoUvModel holds, then starts any requested build. A frame
    /// that starts a build returns before ApplyVisibility, because the build applies visibility
    /// itself when it ends.
    /// </summary>
    private void Update()
    {
        BindGhoster();
        // ghostDirty stays set while the pointer is pressed, so several changes during one press
        // lead to a single rebuild after release.
        if (ghostDirty && !PointerInput.IsPressed())
        {
            ghostDirty = false;
            if (wireframeOn)
            {
                ghostRebuilds++;
                ghostBuildPending = true;
                RebuildKeepingOld(null);
            }
            else MarkStaleIfBuilt();
        }
        ModelSurfaceList surfaces = ModelSurfaceList.Get(gameObject);
        if (surfaces != null && surfaces.modelGeneration != builtForGeneration && surfaces.NoUvModel())
        {
            // The generation is recorded before the clear, so this branch runs once per
            // generation.
            if (overlayObjects.Count > 0 || oldOverlays.Count > 0 || wireframeOn)
            {
                builtForGeneration = surfaces.modelGeneration;
                HandlePaintCleared();
                if (wireframeOn) needsRebuild = true;
            }
        }
        if (needsRebuild)
        {
            needsRebuild = false;
            StartBuild();
            return;
        }
        ApplyVisibility();
    }

    /// <summary>
    /// Stops any running build. For a keep-old request it moves the current overlays into
    /// oldOverlays, or discards a half-built new set while an earlier swap is still pending. Other
    /// requests clear both sets. Without a paint engine a pending keep-old is abandoned so that the
    /// old overlays do not linger.
    /// </summary>
    private void StartBuild()
    {
        StopBuild(closeProgress: true);

        // Keep-old swap: the previous wireframe stays until the finished one is
        // ready. Any build that cannot hand off takes the plain path below.
        if (keepOldRequested && wireframeOn)
        {
            if (!keepingOld)
            {
                oldOverlays.AddRange(overlayObjects);
                overlayObjects.Clear();
            }
            else ClearOverlays();
            keepingOld = true;
        }
        else
        {
            ClearOverlays();
            DropOld();
            keepingOld = false;
            onSwapped = null;
        }
        keepOldRequested = false;

        if (paintEngine == null)
        {
            if (keepingOld) AbandonKeepOld();
            return;
        }
        if (!wireframeOn) return;
        staleWhileHidden = false;
        buildFinished = false;
        Coroutine started = StartCoroutine(BuildRoutine());
        // A build that completed inside StartCoroutine has already cleared buildRoutine, so only
        // one still running is stored.
        if (!buildFinished) buildRoutine = started;
    }

    /// <summary>
    /// Closes the progress dialog only when closeProgress is set and this component opened it; the
    /// ownership flag is cleared either way.
    /// </summary>
    private void StopBuild(bool closeProgress)
    {
        if (buildRoutine != null)
        {
            StopCoroutine(buildRoutine);
            buildRoutine = null;
        }
        buildCancelRequested = false;
        if (closeProgress && progressShownByUs && progressDialog != null && progressDialog.IsOpen)
            progressDialog.Finish(false);
        progressShownByUs = false;
    }

    public void RequestCancelBuild()
    {
        buildCancelRequested = true;
    }

    /// <summary>
    /// Resets the stats, then makes one job per listed owner whose submesh has triangle topology
    /// and at least one triangle after ghost filtering. The jobs run one after another through
    /// BuildJobChunks, and its yields are passed on to Unity. A cancel is checked after every
    /// yield. At the end the routine logs, closes the dialog, and either swaps out the old overlays
    /// or applies visibility.
    /// </summary>
    private IEnumerator BuildRoutine()
    {
        buildCancelRequested = false;
        lastFilteredEdgeCount = 0;
        quadDataSubmeshes = 0;
        sourcePolygonSubmeshes = 0;
        lastPolygonFacesDrawn = 0;
        lastUnfoldedFaceCount = 0;
        lastTriFaces = 0;
        lastQuadFaces = 0;
        lastNgonFaces = 0;
        lastPointFaces = 0;
        lastLineFaces = 0;
        lastGhostSkippedTris = 0;
        lastGhostSurfaces = 0;
        lastGhostLiveRecord = 0;
        // A rebuild caused by a ghost hide / show event is logged as such.
        bool ghostBuild = ghostBuildPending;
        ghostBuildPending = false;
        List<BuildJob> jobs = new List<BuildJob>();
        long totalTriangles = 0;
        ModelSurfaceList list = ModelSurfaceList.Get(gameObject);
        if (list != null)
        {
            list.Refresh();
            builtFromRenderers = !list.fromPaint;
            builtForGeneration = list.modelGeneration;
            for (int i = 0; i < list.owners.Count; i++)
            {
                GameObject parent = list.owners[i];
                if (parent == null) continue;
                Mesh mesh = ModelSurfaceList.PosedMeshOf(parent);
                if (mesh == null) continue;
                // An out-of-range submesh index falls back to submesh 0.
                int sub = list.submeshes[i] >= 0 && list.submeshes[i] < mesh.subMeshCount ? list.submeshes[i] : 0;
                if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                int triangleCount = (int)(mesh.GetIndexCount(sub) / 3);
                HashSet<int> ghostHidden;
                int[] ghostTris = GhostFullTriangles(parent, sub, out ghostHidden);
                if (ghostTris != null) triangleCount = ghostTris.Length / 3;
                if (triangleCount <= 0) continue;
                jobs.Add(new BuildJob { parent = parent, mesh = mesh, localSubmesh = sub,
                    positionalIndex = i, triangleCount = triangleCount });
                totalTriangles += triangleCount;
            }
        }

        // With no jobs the routine ends before its first yield, which StartBuild detects through
        // buildFinished.
        if (jobs.Count == 0)
        {
            buildRoutine = null;
            buildFinished = true;
            if (keepingOld) SwapOld();
            else ApplyVisibility();
            yield break;
        }

        bool showProgress = progressDialog != null && totalTriangles >= progressPolygonThreshold;
        if (showProgress)
        {
            progressDialog.Show("Building Wireframe",
                "A wireframe here is a real second mesh built over your model, edge by edge, not just a display mode. You can keep waiting or cancel.",
                RequestCancelBuild);
            progressShownByUs = true;
        }

        buildSw = Stopwatch.StartNew();
        buildTrisDone = 0;
        buildTotalTris = totalTriangles;
        buildShowProgress = showProgress;
        for (int j = 0; j < jobs.Count; j++)
        {
            BuildJob job = jobs[j];
            if (job.parent == null || job.mesh == null) continue;
            // One-based label used in progress text, e.g. "Submesh 2 of 5 - ".
            buildPrefix = "Submesh " + (j + 1) + " of " + jobs.Count + " - ";
            IEnumerator it = BuildJobChunks(job, null, null, overlayObjects, sliced: true);
            while (it.MoveNext())
            {
                yield return it.Current;
                if (buildCancelRequested)
                {
                    FinishCanceled();
                    yield break;
                }
            }
            // Progress across jobs adds each finished job's triangles to the running base.
            buildTrisDone += job.triangleCount;
        }
        if (drawSourcePolygonEdges)
            Debug.Log("[WireframeOverlay] Built " + jobs.Count + " submeshes; source-polygon data on " +
                quadDataSubmeshes + " of them (" + sourcePolygonSubmeshes + " from SourcePolygons), " +
                lastPolygonFacesDrawn + " quads/n-gons drawn as polygons, " +
                lastUnfoldedFaceCount + " no longer fold (drawn as triangles), " +
                lastFilteredEdgeCount + " triangulation edges skipped; faces: " + lastTriFaces + " tris, " +
                lastQuadFaces + " quads, " + lastNgonFaces + " n-gons, " + lastLineFaces + " two-point, " +
                lastPointFaces + " one-point.");

        if (ghostBuild || lastGhostSurfaces > 0)
            Debug.Log("[WireframeOverlay] ghost: " + lastGhostSkippedTris + " ghosted triangles left out on " +
                lastGhostSurfaces + " of " + jobs.Count + " surfaces (" + lastGhostLiveRecord +
                " drawn from the live buffer), rebuild #" + ghostRebuilds + (ghostBuild ? " (hide / show)" : ""));

        if (showProgress) progressDialog.Finish(true);
        progressShownByUs = false;
        buildRoutine = null;
        buildFinished = true;
        if (keepingOld) SwapOld();
        else ApplyVisibility();
    }

    /// <summary>
    /// Clamps points outside the grid into the edge cells. With gridMin at the origin, cell 0.25
    /// and n 8, the point (0.6, 0.1, 1.9) lands in cell (2, 0, 7), key (2*8+0)*8+7 = 135.
    /// </summary>
    private static long ChunkKeyOf(Vector3 p, Vector3 gridMin, float cell, int n)
    {
        int gx = Mathf.Clamp(Mathf.FloorToInt((p.x - gridMin.x) / cell), 0, n - 1);
        int gy = Mathf.Clamp(Mathf.FloorToInt((p.y - gridMin.y) / cell), 0, n - 1);
        int gz = Mathf.Clamp(Mathf.FloorToInt((p.z - gridMin.z) / cell), 0, n - 1);
        return ((long)gx * n + gy) * n + gz;
    }

    /// <summary>
    /// Builds entries for one surface into 'into'. With only null it covers every cell and updates
    /// the stats; otherwise it uses only faces whose cell key is in only, and most stats stay as
    /// they are. With grid null the grid and offset come from the mesh bounds; otherwise they are
    /// copied from grid. Unsliced calls never yield.
    /// </summary>
    private IEnumerator BuildJobChunks(BuildJob job, HashSet<long> only, OverlayEntry grid,
        List<OverlayEntry> into, bool sliced)
    {
        Mesh source = job.mesh;
        Vector3[] verts = source.vertices;
        HashSet<int> ghostHidden;
        int[] tris = GhostFullTriangles(job.parent, job.localSubmesh, out ghostHidden);
        if (tris == null) tris = source.GetTriangles(job.localSubmesh);
        // An empty mesh or submesh yields no entries.
        if (verts.Length == 0 || tris == null || tris.Length == 0) yield break;
        Vector3[] normals = source.normals;
        bool hasNormals = normals != null && normals.Length == verts.Length;
        // Region rebuilds reuse the stored offset so that new chunks sit at the same height as
        // their neighbours.
        float offset = grid != null ? grid.offset : source.bounds.extents.magnitude * normalOffsetFraction;

        Dictionary<Vector3, Vector3> sharedN = null;
        int i;
        if (hasNormals)
        {
            // Same shared-normal sums as OffsetBySharedNormals, built here so the loop can yield
            // every 65,536 vertices.
            sharedN = new Dictionary<Vector3, Vector3>(verts.Length);
            for (i = 0; i < verts.Length; i++)
            {
                Vector3 acc;
                sharedN.TryGetValue(verts[i], out acc);
                sharedN[verts[i]] = acc + normals[i];
                if (sliced && (i & 65535) == 65535 && buildSw.ElapsedMilliseconds >= buildFrameBudgetMs) { yield return null; buildSw.Restart(); }
            }
        }

        int n = Mathf.Max(1, chunksPerAxis);
        Vector3 gridMin;
        float cell;
        if (grid != null)
        {
            gridMin = grid.gridMin;
            cell = grid.gridCell;
            n = grid.gridN;
        }
        else
        {
            Bounds wb = source.bounds;
            float extent = Mathf.Max(wb.size.x, Mathf.Max(wb.size.y, wb.size.z));
            // Cells are cubes sized from the largest bounds axis, kept above 1e-6 and widened by
            // 0.01% so that a point on the upper bound floors below n. An extent of 2 with n 8
            // gives cell 0.250025, and the top point maps to 7.9992, cell 7.
            cell = Mathf.Max(1e-6f, extent / n) * 1.0001f;
            gridMin = wb.min;
        }
        var chunks = new Dictionary<long, ChunkData>();
        // Scratch buffers reused by PolygonRebuilder.TryFoldFace for every face; foldCycle
        // receives the face's outline.
        var foldEdges = new Dictionary<long, int>();
        var foldNext = new Dictionary<int, int>();
        var foldCycle = new List<int>(8);

        int[] faceSizes = null;
        if (drawSourcePolygonEdges)
        {
            // With ghosting, the polygon sizes must match the ghost triangle list's length, so the
            // variant that takes an index count is used.
            SourcePolygons sp = ghostHidden != null
                ? SourcePolygons.ForRendererObjectWithIndexCount(job.parent, source, job.localSubmesh, tris.Length)
                : SourcePolygons.ForRendererObject(job.parent, source, job.localSubmesh);
            if (sp != null) faceSizes = sp.SizesFor(job.localSubmesh);
            if (faceSizes != null && !PolygonRebuilder.SizesFit(faceSizes, tris.Length)) faceSizes = null;
            // If no sizes fit the ghost list, the full posed triangles and the owner's own sizes
            // are used and the hidden set is dropped, so the whole surface is drawn.
            if (faceSizes == null && ghostHidden != null)
            {
                int[] posedTris = source.GetTriangles(job.localSubmesh);
                SourcePolygons ownSp = SourcePolygons.ForRendererObject(job.parent, source, job.localSubmesh);
                int[] ownRaw = ownSp != null ? ownSp.SizesFor(job.localSubmesh) : null;
                if (ownRaw != null && posedTris != null && posedTris.Length > 0 && PolygonRebuilder.SizesFit(ownRaw, posedTris.Length))
                {
                    if (only == null)
                    {
                        lastGhostLiveRecord++;
                        lastGhostSkippedTris += ghostHidden.Count;
                        lastGhostSurfaces++;
                    }
                    tris = posedTris;
                    ghostHidden = null;
                    faceSizes = ownRaw;
                }
            }
        }
        if (only == null && ghostHidden != null)
        {
            lastGhostSkippedTris += ghostHidden.Count;
            lastGhostSurfaces++;
        }
        // Without polygon sizes, MeshQuadEdges can still mark which triangle edges are real
        // polygon edges, and AddEdge drops the rest.
        MeshQuadEdges quads = null;
        if (drawSourcePolygonEdges && faceSizes == null)
        {
            quads = MeshQuadEdges.Find(job.parent);
            if (quads != null && !quads.HasSubmesh(job.localSubmesh)) quads = null;
        }
        if (only == null && (faceSizes != null || quads != null)) quadDataSubmeshes++;

        if (faceSizes != null)
        {
            if (only == null) sourcePolygonSubmeshes++;
            i = 0;
            for (int f = 0; f < faceSizes.Length; f++)
            {
                int size = faceSizes[f];
                // A polygon of size s is stored as s-2 triangles, so a quad spans 6 indices and a
                // pentagon 9; i walks these spans in step with f.
                int faceIndexCount = (size - 2) * 3;
                int hiddenInFace = 0;
                if (ghostHidden != null)
                    for (int t = 0; t < faceIndexCount; t += 3) if (ghostHidden.Contains((i + t) / 3)) hiddenInFace++;
                // Faces with every triangle ghosted are skipped, and partly ghosted ones take the
                // triangle path.
                if (hiddenInFace * 3 == faceIndexCount) { i += faceIndexCount; continue; }
                // The centroid of the face's first triangle picks the cell, so the whole polygon
                // lands in one chunk.
                long key = ChunkKeyOf((verts[tris[i]] + verts[tris[i + 1]] + verts[tris[i + 2]]) / 3f, gridMin, cell, n);
                if (only != null && !only.Contains(key)) { i += faceIndexCount; continue; }
                ChunkData c;
                if (!chunks.TryGetValue(key, out c)) { c = new ChunkData(); chunks[key] = c; }

                // A fully visible polygon that folds into one outline is drawn as that outline,
                // without inner diagonals. If the marker set accepts it, no lines are added.
                if (size > 3 && hiddenInFace == 0 && PolygonRebuilder.TryFoldFace(tris, i, size, foldEdges, foldNext, foldCycle))
                {
                    if (!c.markers.AddFace(verts, foldCycle))
                    {
                        // DistinctPoints over the outline sets the kind: 3 or fewer is a triangle,
                        // 4 a quad, more an n-gon.
                        byte kind = KindOfPoints(WireframeMarkerSet.DistinctPoints(verts, foldCycle));
                        if (only == null) CountFace(kind);
                        for (int v = 0; v < size; v++)
                            AddEdge(foldCycle[v], foldCycle[(v + 1) % size], kind, c.edgeKinds, c.edgeOrder, null, 0);
                        if (only == null)
                        {
                            lastPolygonFacesDrawn++;
                            // A fan of size s has s-3 inner diagonals, so a quad skips 1 and a
                            // hexagon 3.
                            lastFilteredEdgeCount += size - 3;
                        }
                    }
                }
                else
                {
                    // A face that does not fold is drawn as its triangles, coloured
                    // by the size of its source polygon.
                    if (size > 3 && only == null) lastUnfoldedFaceCount++;
                    // The kind follows the source polygon's size, so the triangles of an unfolded
                    // quad still draw in the quad colour.
                    byte kind = size == 4 ? KindQuad : (size == 3 ? KindTri : KindNgon);
                    bool drewPolygon = false;
                    for (int t = 0; t < faceIndexCount; t += 3)
                    {
                        if (hiddenInFace > 0 && ghostHidden.Contains((i + t) / 3)) continue;
                        if (c.markers.AddTriangle(verts, tris[i + t], tris[i + t + 1], tris[i + t + 2])) continue;
                        AddEdge(tris[i + t], tris[i + t + 1], kind, c.edgeKinds, c.edgeOrder, null, 0);
                        AddEdge(tris[i + t + 1], tris[i + t + 2], kind, c.edgeKinds, c.edgeOrder, null, 0);
                        AddEdge(tris[i + t + 2], tris[i + t], kind, c.edgeKinds, c.edgeOrder, null, 0);
                        drewPolygon = true;
                    }
                    if (drewPolygon && only == null) CountFace(kind);
                }
                i += faceIndexCount;
                // (f & 4095) == 4095 holds once per 4,096 polygons.
                if (sliced && (f & 4095) == 4095 && buildSw.ElapsedMilliseconds >= buildFrameBudgetMs)
                {
                    if (buildShowProgress)
                        progressDialog.SetProgress(buildTotalTris > 0 ? (float)(buildTrisDone + i / 3) / buildTotalTris : 0f,
                            buildPrefix + Fmt(i / 3) + " / " + Fmt(job.triangleCount) + " triangles");
                    yield return null;
                    buildSw.Restart();
                }
            }
        }
        else
        for (i = 0; i < tris.Length; i += 3)
        {
            if (ghostHidden != null && ghostHidden.Contains(i / 3)) continue;
            long key = ChunkKeyOf((verts[tris[i]] + verts[tris[i + 1]] + verts[tris[i + 2]]) / 3f, gridMin, cell, n);
            if (only != null && !only.Contains(key)) continue;
            ChunkData c;
            if (!chunks.TryGetValue(key, out c))
            {
                c = new ChunkData();
                chunks[key] = c;
            }
            byte kind = KindTri;
            if (quads != null)
            {
                bool allPolygon = quads.IsPolygonEdge(job.localSubmesh, tris[i], tris[i + 1])
                    && quads.IsPolygonEdge(job.localSubmesh, tris[i + 1], tris[i + 2])
                    && quads.IsPolygonEdge(job.localSubmesh, tris[i + 2], tris[i]);
                // The kind is triangle only when all three edges are polygon edges; any diagonal
                // marks the triangle as part of a quad, and AddEdge filters that diagonal.
                kind = allPolygon ? KindTri : KindQuad;
            }
            if (c.markers.AddTriangle(verts, tris[i], tris[i + 1], tris[i + 2])) continue;
            if (kind == KindTri && only == null) lastTriFaces++;
            AddEdge(tris[i], tris[i + 1], kind, c.edgeKinds, c.edgeOrder, quads, job.localSubmesh);
            AddEdge(tris[i + 1], tris[i + 2], kind, c.edgeKinds, c.edgeOrder, quads, job.localSubmesh);
            AddEdge(tris[i + 2], tris[i], kind, c.edgeKinds, c.edgeOrder, quads, job.localSubmesh);
            // i advances by 3, so i % 12288 == 0 holds once per 4,096 triangles.
            if (sliced && (i % (12 * 1024)) == 0 && buildSw.ElapsedMilliseconds >= buildFrameBudgetMs)
            {
                if (buildShowProgress)
                    progressDialog.SetProgress(buildTotalTris > 0 ? (float)(buildTrisDone + i / 3) / buildTotalTris : 0f,
                        buildPrefix + Fmt(i / 3) + " / " + Fmt(job.triangleCount) + " triangles");
                yield return null;
                buildSw.Restart();
            }
        }

        // The owner may have been destroyed during a yield, and then no objects are created.
        if (job.parent == null) yield break;
        float extentDot = source.bounds.extents.magnitude;
        foreach (KeyValuePair<long, ChunkData> kv in chunks)
        {
            ChunkData cd = kv.Value;
            // Each cell gets a compact vertex list: LocalIndex gives each source vertex one slot
            // on first use, and srcIndex records the reverse map for in-place refreshes.
            var localByOrig = new Dictionary<int, int>();
            var srcIndex = new List<int>();
            var lineVertList = new List<Vector3>();
            var idxObj = new List<int>();
            var idxA = new List<int>();
            var idxB = new List<int>();
            foreach (long key in cd.edgeOrder)
            {
                int a = (int)(key >> 32);
                int b = (int)(key & 0xFFFFFFFFL);
                int ra = LocalIndex(a, localByOrig, srcIndex, lineVertList, verts, sharedN, offset);
                int rb = LocalIndex(b, localByOrig, srcIndex, lineVertList, verts, sharedN, offset);
                byte kind;
                cd.edgeKinds.TryGetValue(key, out kind);
                // Kind 3 goes to submesh 2, kind 2 to submesh 1, and kind 1 or a missing kind to
                // submesh 0, in the order of LineMaterials.
                List<int> bucket = kind == KindTri ? idxObj : (kind == KindNgon ? idxB : idxA);
                bucket.Add(ra);
                bucket.Add(rb);
            }
            int lineVertCount = lineVertList.Count;
            var markOrig = new List<int>();
            if (!cd.markers.Empty)
            {
                // BuildMesh receives offset positions for the whole source vertex array, computed
                // again for each cell that has markers.
                Vector3[] offsetVerts = new Vector3[verts.Length];
                for (int q = 0; q < verts.Length; q++)
                    offsetVerts[q] = (hasNormals ? verts[q] + sharedN[verts[q]].normalized * offset : verts[q]);
                Mesh markMesh = cd.markers.BuildMesh(offsetVerts, extentDot * dotSizeFraction, extentDot * barWidthFraction);
                if (markMesh != null)
                {
                    // Marker vertices are appended after the line vertices, with their indices
                    // shifted by that base; lineVerts stays at the line count, so RefreshVertices
                    // leaves them alone. The temporary marker mesh is destroyed once copied.
                    int markBase = lineVertList.Count;
                    lineVertList.AddRange(markMesh.vertices);
                    int[] mIdx = markMesh.GetIndices(0);
                    for (int q = 0; q < mIdx.Length; q++) markOrig.Add(mIdx[q] + markBase);
                    Destroy(markMesh);
                }
                if (only == null)
                {
                    lastPointFaces += cd.markers.pointFaces;
                    lastLineFaces += cd.markers.lineFaces;
                }
            }
            // A cell whose faces all went to markers that produced nothing gets no object.
            if (lineVertList.Count == 0) continue;

            Mesh mesh = new Mesh();
            mesh.name = "WireframeLines";
            // 16-bit indices reach only 65,535, so larger chunks switch to 32-bit.
            if (lineVertList.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(lineVertList);
            mesh.subMeshCount = 4;
            mesh.SetIndices(idxA, MeshTopology.Lines, 0, calculateBounds: true, 0);
            mesh.SetIndices(idxB, MeshTopology.Lines, 1, calculateBounds: true, 0);
            mesh.SetIndices(idxObj, MeshTopology.Lines, 2, calculateBounds: true, 0);
            mesh.SetIndices(markOrig, MeshTopology.Quads, 3, calculateBounds: true, 0);
            // Every chunk takes the whole source bounds, replacing the per-submesh bounds, so it
            // culls together with the model.
            mesh.bounds = source.bounds;

            GameObject go = new GameObject("WireframeOverlay");
            go.transform.SetParent(job.parent.transform, false);
            // Created inactive; ApplyVisibility decides when it shows.
            go.SetActive(false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = LineMaterials();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            into.Add(new OverlayEntry {
                go = go, submeshIndex = job.positionalIndex, source = source, offset = offset,
                chunkKey = kv.Key, srcIndex = srcIndex.ToArray(), lineVerts = lineVertCount,
                parent = job.parent, localSubmesh = job.localSubmesh,
                gridMin = gridMin, gridCell = cell, gridN = n
            });
        }
    }

    /// <summary>
    /// Returns the slot of source vertex s in this chunk, adding it with its offset position on
    /// first use; without shared normals the raw position is used.
    /// </summary>
    private static int LocalIndex(int s, Dictionary<int, int> local, List<int> src, List<Vector3> pts,
        Vector3[] verts, Dictionary<Vector3, Vector3> sharedN, float offset)
    {
        int existing;
        if (local.TryGetValue(s, out existing)) return existing;
        existing = pts.Count;
        local[s] = existing;
        src.Add(s);
        pts.Add(sharedN != null ? verts[s] + sharedN[verts[s]].normalized * offset : verts[s]);
        return existing;
    }

    /// <summary>
    /// Synchronously rebuilds only the cells that the world box touches on each surface built from
    /// this mesh, and replaces those chunk entries. With no source, a build or swap in progress, a
    /// rebuild pending, or no matching entry, it requests a full keep-old rebuild and passes the
    /// callback on.
    /// </summary>
    public void RebuildRegion(Mesh source, Bounds worldBox, Action<List<Vector3>, List<Vector3>> swapped)
    {
        if (!wireframeOn)
        {
            MarkStaleIfBuilt();
            return;
        }
        if (source == null || buildRoutine != null || keepingOld || needsRebuild)
        {
            RebuildKeepingOld(swapped);
            return;
        }

        float t0 = Time.realtimeSinceStartup;
        // One prototype entry per surface supplies the parent, grid and offset.
        var touched = new Dictionary<int, OverlayEntry>();
        for (int i = 0; i < overlayObjects.Count; i++)
        {
            OverlayEntry e = overlayObjects[i];
            if (e == null || e.go == null || e.source != source || e.parent == null) continue;
            if (!touched.ContainsKey(e.submeshIndex)) touched[e.submeshIndex] = e;
        }
        if (touched.Count == 0)
        {
            RebuildKeepingOld(swapped);
            return;
        }

        var fa = new List<Vector3>();
        var fb = new List<Vector3>();
        lastRemovedKinds.Clear();
        int rebuilt = 0;
        foreach (KeyValuePair<int, OverlayEntry> kv in touched)
        {
            OverlayEntry proto = kv.Value;
            Transform pt = proto.parent.transform;
            Vector3 bMin = worldBox.min, bMax = worldBox.max;
            // The chunk grid lives in the parent's local space, so the box is rebuilt there as an
            // axis-aligned box around all eight transformed corners.
            var localBox = new Bounds(pt.InverseTransformPoint(worldBox.center), Vector3.zero);
            for (int c = 0; c < 8; c++)
                localBox.Encapsulate(pt.InverseTransformPoint(new Vector3(
                    (c & 1) == 0 ? bMin.x : bMax.x,
                    (c & 2) == 0 ? bMin.y : bMax.y,
                    (c & 4) == 0 ? bMin.z : bMax.z)));
            // Vertices the model actually moved by are a layer or two beyond the
            // triangles the mask named, so pad the band by a couple of cells.
            localBox.Expand(proto.gridCell * 2f);

            var keys = new HashSet<long>();
            // Bounds.Expand adds to the full size, so the band grows by one cell on each side.
            // With gridMin.x 0, cell 0.25 and x from 0.3 to 0.9, the columns are 1 to 3.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((localBox.min.x - proto.gridMin.x) / proto.gridCell), 0, proto.gridN - 1);
            int x1 = Mathf.Clamp(Mathf.FloorToInt((localBox.max.x - proto.gridMin.x) / proto.gridCell), 0, proto.gridN - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt((localBox.min.y - proto.gridMin.y) / proto.gridCell), 0, proto.gridN - 1);
            int y1 = Mathf.Clamp(Mathf.FloorToInt((localBox.max.y - proto.gridMin.y) / proto.gridCell), 0, proto.gridN - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((localBox.min.z - proto.gridMin.z) / proto.gridCell), 0, proto.gridN - 1);
            int z1 = Mathf.Clamp(Mathf.FloorToInt((localBox.max.z - proto.gridMin.z) / proto.gridCell), 0, proto.gridN - 1);
            for (int gx = x0; gx <= x1; gx++)
                for (int gy = y0; gy <= y1; gy++)
                    for (int gz = z0; gz <= z1; gz++)
                        keys.Add(((long)gx * proto.gridN + gy) * proto.gridN + gz);

            var job = new BuildJob { parent = proto.parent, mesh = source, localSubmesh = proto.localSubmesh,
                positionalIndex = kv.Key, triangleCount = 0 };
            var fresh = new List<OverlayEntry>();
            // Unsliced, the enumerator never yields, so draining it runs the whole rebuild now.
            IEnumerator it = BuildJobChunks(job, keys, proto, fresh, sliced: false);
            while (it.MoveNext()) { }

            var retire = new List<OverlayEntry>();
            // Every old chunk in the key set is retired even if nothing is rebuilt there, so cells
            // that became empty disappear.
            for (int i = overlayObjects.Count - 1; i >= 0; i--)
            {
                OverlayEntry e = overlayObjects[i];
                if (e == null || e.source != source || e.submeshIndex != kv.Key) continue;
                if (!keys.Contains(e.chunkKey)) continue;
                retire.Add(e);
                overlayObjects.RemoveAt(i);
            }
            // Collect the edges the retired chunks had and the fresh ones lack
            // before the retired chunks are freed.
            if (swapped != null) CollectRemovedBetween(retire, fresh, fa, fb);
            for (int i = 0; i < retire.Count; i++) DestroyEntry(retire[i]);
            overlayObjects.AddRange(fresh);
            rebuilt += fresh.Count;
        }
        lastRegionChunks = rebuilt;
        lastRemovedEdges = fa.Count;
        lastRegionMs = (Time.realtimeSinceStartup - t0) * 1000f;
        ApplyVisibility();
        if (swapped != null) swapped(fa, fb);
    }

    private static void DestroyEntry(OverlayEntry e)
    {
        if (e == null || e.go == null) return;
        MeshFilter mf = e.go.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
        Destroy(e.go);
    }

    /// <summary>
    /// Ends a keep-old rebuild. When a callback waits, it diffs old against new and times the diff,
    /// then destroys the old overlays, shows the new ones and calls the callback last. onSwapped is
    /// cleared before the call, so a callback that requests another keep-old rebuild keeps its new
    /// registration.
    /// </summary>
    private void SwapOld()
    {
        var fa = new List<Vector3>();
        var fb = new List<Vector3>();
        float t0 = Time.realtimeSinceStartup;
        lastRemovedKinds.Clear();
        if (onSwapped != null) CollectRemoved(fa, fb);
        lastRemovedMs = (Time.realtimeSinceStartup - t0) * 1000f;
        lastRemovedEdges = fa.Count;
        DropOld();
        keepingOld = false;
        ApplyVisibility();
        Action<List<Vector3>, List<Vector3>> cb = onSwapped;
        onSwapped = null;
        if (cb != null) cb(fa, fb);
    }

    private void CollectRemoved(List<Vector3> fa, List<Vector3> fb)
    {
        CollectRemovedBetween(oldOverlays, overlayObjects, fa, fb);
    }

    // Edges of the old overlays that the new ones lack, as world-space segments.
    // lastRemovedKinds holds the line submesh (0 quad, 1 n-gon, 2 triangle) of each.
    private void CollectRemovedBetween(List<OverlayEntry> olds, List<OverlayEntry> news,
        List<Vector3> fa, List<Vector3> fb)
    {
        // New edges are indexed per surface by their two source-space endpoints through
        // WireRevealEdgeKey.Of with tolerance eps, so changes in offset or in vertex numbering do
        // not count as removals. eps is one millionth of the bounds diagonal, at least 1e-7; a
        // diagonal of 2 gives 2e-6.
        var newLines = new Dictionary<int, HashSet<WireRevealEdgeKey>>();
        // Each mesh's vertices are read once, so old and new entries of one mesh compare the same
        // current positions.
        var vertCache = new Dictionary<Mesh, Vector3[]>();
        for (int i = 0; i < news.Count; i++)
        {
            OverlayEntry e = news[i];
            if (e == null || e.go == null || e.source == null || e.srcIndex == null) continue;
            MeshFilter mf = e.go.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            Vector3[] srcV;
            if (!vertCache.TryGetValue(e.source, out srcV)) { srcV = e.source.vertices; vertCache[e.source] = srcV; }
            float eps = Mathf.Max(1e-7f, e.source.bounds.size.magnitude * 1e-6f);
            HashSet<WireRevealEdgeKey> set;
            if (!newLines.TryGetValue(e.submeshIndex, out set)) { set = new HashSet<WireRevealEdgeKey>(); newLines[e.submeshIndex] = set; }
            Mesh lm = mf.sharedMesh;
            // Only the three line submeshes are read; submesh 3 holds marker quads.
            for (int pass = 0; pass < 3 && pass < lm.subMeshCount; pass++)
            {
                int[] idx = lm.GetIndices(pass);
                for (int k = 0; k + 1 < idx.Length; k += 2)
                {
                    int a = e.srcIndex[idx[k]], b = e.srcIndex[idx[k + 1]];
                    if (a < srcV.Length && b < srcV.Length) set.Add(WireRevealEdgeKey.Of(srcV[a], srcV[b], eps));
                }
            }
        }

        const int passes = 3;
        for (int i = 0; i < olds.Count; i++)
        {
            OverlayEntry old = olds[i];
            if (old == null || old.go == null || old.source == null || old.srcIndex == null) continue;
            HashSet<WireRevealEdgeKey> set;
            // An old surface with no new entries reports no removed edges.
            if (!newLines.TryGetValue(old.submeshIndex, out set)) continue;
            MeshFilter mf = old.go.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            Vector3[] oldVerts;
            if (!vertCache.TryGetValue(old.source, out oldVerts)) { oldVerts = old.source.vertices; vertCache[old.source] = oldVerts; }
            float eps = Mathf.Max(1e-7f, old.source.bounds.size.magnitude * 1e-6f);
            Vector3[] lv = mf.sharedMesh.vertices;
            Transform t = old.go.transform;
            Mesh lm = mf.sharedMesh;
            for (int pass = 0; pass < passes && pass < lm.subMeshCount; pass++)
            {
                int[] idx = lm.GetIndices(pass);
                byte st = (byte)pass;
                for (int k = 0; k + 1 < idx.Length; k += 2)
                {
                    int la = idx[k], lb = idx[k + 1];
                    int a = old.srcIndex[la], b = old.srcIndex[lb];
                    if (a >= oldVerts.Length || b >= oldVerts.Length) continue;
                    if (set.Contains(WireRevealEdgeKey.Of(oldVerts[a], oldVerts[b], eps))) continue;
                    // Removed segments use the old line mesh's own offset vertices, moved into
                    // world space.
                    fa.Add(t.TransformPoint(lv[la]));
                    fb.Add(t.TransformPoint(lv[lb]));
                    lastRemovedKinds.Add(st);
                }
            }
        }
    }

    /// <summary>
    /// Concatenates the indices of every submesh, marker quads included.
    /// </summary>
    private static int[] AllLineIndices(Mesh m)
    {
        var list = new List<int>();
        for (int p = 0; p < m.subMeshCount; p++) list.AddRange(m.GetIndices(p));
        return list.ToArray();
    }

    private void DropOld()
    {
        foreach (OverlayEntry e in oldOverlays)
        {
            if (e == null || e.go == null) continue;
            MeshFilter mf = e.go.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
            if (e.markerMesh != null) Destroy(e.markerMesh);
            if (e.markerGo != null) Destroy(e.markerGo);
            Destroy(e.go);
        }
        oldOverlays.Clear();
    }

    // Keep-old could not finish (toggled off, no paint engine): the old
    // wireframe is dropped rather than left in place.
    private void AbandonKeepOld()
    {
        ClearOverlays();
        DropOld();
        keepingOld = false;
        onSwapped = null;
    }

    /// <summary>
    /// A cancelled build leaves nothing behind: new and old overlays are destroyed, the dialog
    /// closes if this component opened it, and the wireframe is switched off, saved as off and
    /// reported as false.
    /// </summary>
    private void FinishCanceled()
    {
        buildRoutine = null;
        buildCancelRequested = false;
        ClearOverlays();
        DropOld();
        keepingOld = false;
        onSwapped = null;
        if (progressShownByUs && progressDialog != null && progressDialog.IsOpen)
            progressDialog.Finish(false);
        progressShownByUs = false;
        wireframeOn = false;
        UserPreferences.SaveWireframeOverlay(false);
        if (OnEnabledChanged != null) OnEnabledChanged(false);
    }

    /// <summary>
    /// Groups thousands with commas in every locale: 12345 gives "12,345".
    /// </summary>
    private static string Fmt(long n)
    {
        return n.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Records each undirected edge once per chunk. When quads is given, non-polygon edges are
    /// counted as filtered and dropped. The lower index goes in the high 32 bits and the higher one
    /// in the low bits, so (7,3) and (3,7) share the key 3&lt;&lt;32|7, which the chunk assembly
    /// unpacks the same way.
    /// </summary>
    private void AddEdge(int a, int b, byte kind, Dictionary<long, byte> edgeKinds, List<long> edgeOrder,
        MeshQuadEdges quads, int submesh)
    {
        if (quads != null && !quads.IsPolygonEdge(submesh, a, b))
        {
            lastFilteredEdgeCount++;
            return;
        }
        int lo = Mathf.Min(a, b);
        int hi = Mathf.Max(a, b);
        long key = ((long)lo << 32) | (uint)hi;
        byte existing;
        if (edgeKinds.TryGetValue(key, out existing))
        {
            // The higher kind wins when two triangles share a line.
            if (kind > existing) edgeKinds[key] = kind;
            return;
        }
        edgeKinds[key] = kind;
        edgeOrder.Add(key);
    }

    /// <summary>
    /// Updates the shared material used while colorByFaceType is off; both property names are set,
    /// since URP Unlit reads _BaseColor and the built-in shaders read _Color. Before the material
    /// exists, the colour is only stored for its creation.
    /// </summary>
    public void SetLineColor(Color c)
    {
        lineColor = c;
        if (lineMaterial == null) return;
        if (lineMaterial.HasProperty("_BaseColor")) lineMaterial.SetColor("_BaseColor", lineColor);
        if (lineMaterial.HasProperty("_Color")) lineMaterial.SetColor("_Color", lineColor);
    }

    private static byte KindOfPoints(int distinct)
    {
        if (distinct <= 3) return KindTri;
        if (distinct == 4) return KindQuad;
        return KindNgon;
    }

    private void CountFace(byte kind)
    {
        if (kind == KindTri) lastTriFaces++;
        else if (kind == KindQuad) lastQuadFaces++;
        else lastNgonFaces++;
    }

    private Material GetMarkerMaterial()
    {
        if (markerMaterial != null) return markerMaterial;
        markerMaterial = MakeLineMaterial(markerColor, 3003);
        return markerMaterial;
    }

    private Material GetLineMaterial()
    {
        if (lineMaterial != null) return lineMaterial;
        lineMaterial = MakeLineMaterial(lineColor, 3000);
        return lineMaterial;
    }

    /// <summary>
    /// Tries URP Unlit, then Unlit/Color, then Sprites/Default, and sets the colour under whichever
    /// property the shader has.
    /// </summary>
    private static Material MakeLineMaterial(Color c, int queue)
    {
        Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Unlit/Color");
        if (sh == null) sh = Shader.Find("Sprites/Default");
        Material m = new Material(sh);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        m.renderQueue = queue;
        return m;
    }

    /// <summary>
    /// New overlays show only while no keep-old swap is pending, and old ones show during it. Both
    /// also need the wireframe on, capture not hiding, and their positional submesh not hidden.
    /// SetActive is called only when the state changes.
    /// </summary>
    private void ApplyVisibility()
    {
        foreach (OverlayEntry e in overlayObjects)
        {
            if (e == null || e.go == null) continue;
            bool on = !keepingOld && wireframeOn && !captureHidden && !IsSubmeshHidden(e.submeshIndex);
            if (e.go.activeSelf != on) e.go.SetActive(on);
            if (e.markerGo != null && e.markerGo.activeSelf != on) e.markerGo.SetActive(on);
        }
        foreach (OverlayEntry e in oldOverlays)
        {
            if (e == null || e.go == null) continue;
            bool on = wireframeOn && !captureHidden && !IsSubmeshHidden(e.submeshIndex);
            if (e.go.activeSelf != on) e.go.SetActive(on);
            if (e.markerGo != null && e.markerGo.activeSelf != on) e.markerGo.SetActive(on);
        }
    }

    /// <summary>
    /// Reports false when there is no engine or no visibility controller.
    /// </summary>
    private bool IsSubmeshHidden(int positional)
    {
        SubmeshVisibilityController svc = paintEngine != null ? paintEngine.submeshVisibility : null;
        return svc != null && svc.IsSubmeshHidden(positional);
    }

    /// <summary>
    /// Destroys each overlay's mesh along with its object, because destroying a GameObject does not
    /// free a mesh created with new Mesh().
    /// </summary>
    private void ClearOverlays()
    {
        foreach (OverlayEntry e in overlayObjects)
        {
            if (e == null || e.go == null) continue;
            MeshFilter mf = e.go.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
            if (e.markerMesh != null) Destroy(e.markerMesh);
            if (e.markerGo != null) Destroy(e.markerGo);
            Destroy(e.go);
        }
        overlayObjects.Clear();
    }
}
