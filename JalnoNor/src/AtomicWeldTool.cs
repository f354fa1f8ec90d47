using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Controllers;
using XDPaint.Utils;

// Atomic Weld - the vertex-real weld tool.
//
// Point it at the model and LEFT-CLICK drops a spherical "atomic dab" of
// the size set in the shared brush settings. It paints nothing: it only
// collapses the vertices already under the dab into one spot - the
// mathematical mean of their world positions.
//
// The weld runs continuously along the stroke: the path is walked in dab
// SPACINGS (fraction of the dab diameter) and another dab stamped at each
// stop, so a drag welds anything it crosses.
//
// Strokes batch live, each mesh carries vertex-level records, and the whole
// stroke lands as ONE undo step: Ctrl+Z reverses the entire weld.
public class AtomicWeldTool : MonoBehaviour
{
    [Header("References")]
    public AppManager appManager;
    public PaintEngine paintEngine;                 // scene's active paint target
    public Camera viewCamera;                       // left null -> Camera.main
    public DecalSettings brushSettings;             // shared with SDF Decal / Clone Brush - one brush
    public OrbitCamera orbitCamera;                 // navigation lock while a stroke is live
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;

    [Header("Feel")]
    [Tooltip("With front-only on, fraction of the brush radius beyond the hit point that the weld still reaches.")]
    public float frontBandFraction = 0.5f;
    [Tooltip("Walk distance between dabs while dragging, as a fraction of the dab diameter (0.25 = four overlapping dabs per diameter of travel).")]
    public float dabSpacingFraction = 1f;
    [Tooltip("World radius used when no brush settings are assigned.")]
    public float fallbackRadius = 0.05f;

    [Header("Models")]
    public ColliderBaker colliderBaker;             // recooks the mesh collider after a weld
    public MeshGhoster ghoster;                     // told when vertices move
    public StatusBarController statusBar;
    public ProjectManager projectManager;
    public AtomicWeldOptionBar optionBar;
    public WireframeOverlay wireframe;              // a welded mesh's wire redraws over the moved region
    public UVSeamOverlay uvSeams;                   // seams follow the welded vertices
    [Tooltip("Front-face only: on, the weld reaches only slightly past the surface under the cursor, so points behind it stay put. Off (the default, remembered between runs): every point inside the brush is welded.")]
    public bool frontOnly = false;
    public const string PrefFrontOnly = "smp.atomicweld.frontonly";

    public bool active;
    public bool strokeActive;
    public int strokeWelds;             // dabs welded this stroke
    public int strokePoints;            // vertices collapsed this stroke
    public int pendingColliderBakes;
    public int stepsRecorded;
    public Vector3 lastWeldPoint;       // world point of the most recent weld
    public int lastWeldCount;
    public int lastWeldParts;
    public int lastXdPaintRefreshes;

    // ---- stroke state -------------------------------------------------
    // Every mesh edit made since the button went down, keyed by its filter -
    // one refresh, one undo step and one project dirty mark all cover the
    // whole stroke.
    private readonly Dictionary<MeshFilter, AtomicWeldMeshEdit> strokeEdits =
        new Dictionary<MeshFilter, AtomicWeldMeshEdit>();
    private Vector2 lastDabScreen;              // screen position of the last stamped dab
    private bool cameraLocked;                  // orbit navigation suspended for the stroke

    // per-dab scratch, reused (a stroke runs many dabs a second)
    private readonly List<MeshFilter> candidates = new List<MeshFilter>();
    // Every edit a dab touched, and the distinct WORLD points the dab reached
    // across all of them - the mean is taken in world space so parts under
    // different transforms still collapse onto one spot.
    private readonly List<AtomicWeldMeshEdit> dabEdits = new List<AtomicWeldMeshEdit>();
    private readonly HashSet<Vector3> worldDistinct = new HashSet<Vector3>();

    void Awake()
    {
        frontOnly = PlayerPrefs.GetInt(PrefFrontOnly, 0) == 1;
    }

    public void SetActive(bool on)
    {
        if (!on) EndStroke();
        active = on;
        if (paintInputBlocker) paintInputBlocker.atomicWeldActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (on && statusBar != null)
            statusBar.SetStatus("Atomic Weld: click to weld every point inside the brush into one. [ ] sizes the brush.");
    }

    // Front-face filter as a persistent preference - SetActive must NOT reset
    // it, since the tool is toggled on and off constantly mid-session.
    public void SetFrontOnly(bool on)
    {
        frontOnly = on;
        PlayerPrefs.SetInt(PrefFrontOnly, on ? 1 : 0);
    }

    // The shared brush radius, in world units.
    public float WorldRadius()
    {
        return brushSettings != null ? brushSettings.radius : fallbackRadius;
    }

    void Update()
    {
        if (!active) return;
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            EndStroke();
            return;
        }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            EndStroke();
            return;
        }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 pos = PointerInput.Position();
        bool navActive = orbitCamera != null &&
                         (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        if (PointerInput.WasPressedThisFrame())
        {
            // Presses that start a camera move, land on the magic area or fall over the UI never
            // open a stroke.
            if (navActive) return;
            if (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) return;
            if (IsPointerOverUI(pos)) return;
            // A new stroke waits for queued collider bakes, since its raycasts would otherwise hit
            // the collider from before the last weld.
            if (pendingColliderBakes > 0)
            {
                Say("Atomic Weld: still settling the last weld - try again in a moment.");
                return;
            }
            BeginStroke();
            // A press that hits nothing ends the stroke at once, so no empty undo step or camera
            // lock is left behind.
            if (!DabAt(pos))
            {
                EndStroke();
                return;
            }
            lastDabScreen = pos;
            return;
        }

        if (!strokeActive) return;

        if (PointerInput.IsPressed())
        {
            // Navigation starting mid-drag closes the stroke, so what was welded so far still
            // lands as one undo step.
            if (navActive)
            {
                EndStroke();
                return;
            }
            // Drop another dab each time the cursor has walked a spacing
            // from the last one, so a drag zips along welding as it goes.
            float minStep = Mathf.Max(4f, ScreenRadiusPx() * Mathf.Max(0.1f, dabSpacingFraction));
            // The floor of 4 px and the 0.1 spacing floor keep a tiny brush or a zero spacing from
            // stamping a dab on every frame of movement; for example a 40 px ring at spacing 0.25
            // drops a dab every 10 px.
            if (Vector2.Distance(pos, lastDabScreen) >= minStep)
            {
                DabAt(pos);
                lastDabScreen = pos;
            }
        }
        else
        {
            EndStroke();
        }
    }

    // The tool can be switched off or the scene left with the button still
    // logically down - make sure the stroke still lands as one step.
    void OnDisable()
    {
        EndStroke();
    }

    private void BeginStroke()
    {
        strokeEdits.Clear();
        strokeActive = true;
        strokeWelds = 0;
        strokePoints = 0;
        LockCamera(true);
    }

    // One spherical dab at a screen position - a ray straight down the
    // camera. Public for self-tests; the mouse path calls it too.
    public bool DabAt(Vector2 screenPos)
    {
        if (viewCamera == null) return false;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return false;
        return WeldAt(hit);
    }

    // Collapse every distinct vertex inside the dab into one point: the dab
    // is a sphere of the brush radius around the contact point, and every
    // vertex it touches - on the hit part and the paint targets - is moved
    // to the mean of those positions. Public for self-tests.
    public bool WeldAt(RaycastHit hit)
    {
        if (hit.collider == null) return false;
        if (!strokeActive) BeginStroke();
        // A blocked dab counts as handled, so the stroke keeps going instead of ending.
        if (MeshGhoster.ToolBlockedAt(hit.point, WorldRadius())) return true;

        MeshFilter hitFilter = hit.collider.GetComponent<MeshFilter>();
        if (hitFilter == null && hit.collider.GetComponent<SkinnedMeshRenderer>() != null)
        {
            Say("Atomic Weld works on static meshes - this part is skinned (animated), so it is left alone.");
            return true;
        }

        float r = WorldRadius();
        // Front-face filter: cap how deep the dab reaches to slightly past
        // the surface under the cursor, so only the facing (turned-out)
        // vertices are touched and everything behind stays put.
        float contactDepth = frontOnly
            ? hit.distance + r * Mathf.Max(0f, frontBandFraction)
            : 0f;
        Vector3 origin = viewCamera != null ? viewCamera.transform.position : Vector3.zero;
        CollectCandidates(hit.point, r, hitFilter);

        worldDistinct.Clear();
        dabEdits.Clear();
        for (int i = 0; i < candidates.Count; i++)
        {
            AtomicWeldMeshEdit edit = EditFor(candidates[i]);
            if (edit == null) continue;
            if (edit.Collect(hit.point, r, origin, contactDepth, worldDistinct) > 0)
                dabEdits.Add(edit);
        }

        int count = worldDistinct.Count;
        // A single distinct point has nothing to merge with; returning true keeps a drag alive
        // over sparse areas, and the hint shows only before the first weld of the stroke.
        if (count < 2)
        {
            if (strokeWelds == 0)
                Say("Atomic Weld: fewer than two points inside the brush - nothing to weld. Grow the brush with ].");
            return true;   // click on empty space: nothing welded, stroke continues
        }

        // Duplicate positions, such as seam copies of one vertex, count once in the set, so split
        // vertices do not pull the mean toward themselves.
        Vector3 worldMean = Vector3.zero;
        foreach (Vector3 p in worldDistinct) worldMean += p;
        worldMean /= count;

        // Every touched part moves to the same world mean, which is what joins points across parts
        // under different transforms.
        for (int e = 0; e < dabEdits.Count; e++)
        {
            dabEdits[e].MoveTo(worldMean);
            dabEdits[e].Upload();
        }

        strokeWelds++;
        strokePoints += count;
        lastWeldPoint = worldMean;
        lastWeldCount = count;
        lastWeldParts = dabEdits.Count;
        Say("Atomic Weld: " + count + " points welded into one" +
            (dabEdits.Count > 1 ? " across " + dabEdits.Count + " parts." : "."));
        return true;
    }

    // Meshes that could have a point under the dab: the hit part itself and
    // every paint target's part whose renderer bounds the dab touches.
    private void CollectCandidates(Vector3 center, float r, MeshFilter hitFilter)
    {
        candidates.Clear();
        if (hitFilter != null) AddCandidate(hitFilter, center, r);
        if (paintEngine == null) return;
        var managers = paintEngine.activePaintManagers;
        for (int i = 0; i < managers.Count; i++)
        {
            var paintManager = managers[i];
            if (paintManager == null || paintManager.ObjectForPainting == null) continue;
            AddCandidate(paintManager.ObjectForPainting.GetComponent<MeshFilter>(), center, r);
        }
    }

    private void AddCandidate(MeshFilter mf, Vector3 center, float r)
    {
        if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return;
        // The hit part can also be a paint target, and the check stops it being collected twice.
        if (candidates.Contains(mf)) return;
        if (!mf.gameObject.activeInHierarchy) return;

        Renderer renderer = mf.GetComponent<Renderer>();
        if (renderer == null || !renderer.enabled) return;
        // Renderer bounds are a cheap first test: a mesh whose box lies farther than the radius
        // from the dab centre cannot hold a point inside the sphere.
        if (renderer.bounds.SqrDistance(center) > r * r) return;
        candidates.Add(mf);
    }

    // The mesh being edited, created once per stroke and reused by every dab.
    private AtomicWeldMeshEdit EditFor(MeshFilter mf)
    {
        AtomicWeldMeshEdit edit;
        if (strokeEdits.TryGetValue(mf, out edit)) return edit;
        edit = new AtomicWeldMeshEdit(mf);
        // Meshes the edit cannot handle are dropped and not cached, so each later dab tries them
        // again.
        if (!edit.Valid) return null;
        strokeEdits[mf] = edit;
        return edit;
    }

    // Land the whole stroke as one safe unit: one refresh and resync per
    // mesh, then ONE undo step that reverses vertex positions for the
    // entire drag - Ctrl+Z takes the whole stroke out in a single hit.
    public void EndStroke()
    {
        if (!strokeActive) return;
        // The flag is cleared first, so a second call from OnDisable or SetActive returns at once
        // and the records land only once.
        strokeActive = false;
        LockCamera(false);

        var records = new List<AtomicWeldRecord>();
        foreach (var kvp in strokeEdits)
        {
            AtomicWeldMeshEdit edit = kvp.Value;
            // Meshes that were collected but never moved add no record, so a stroke that welded
            // nothing adds no undo step.
            if (edit == null || !edit.Valid || edit.MovedCount == 0) continue;
            edit.Upload();
            AtomicWeldRecord rec = edit.BuildRecord();
            records.Add(rec);
            RefreshDerived(edit.filter, edit.mesh, WorldBoundsOf(rec));
        }
        strokeEdits.Clear();

        if (records.Count > 0)
        {
            if (paintEngine != null && paintEngine.undoJournal != null)
            {
                // Undo puts the before positions back and redo the after ones; the same record
                // list serves both.
                paintEngine.undoJournal.AddObjectStep(new UndoObjectStep("atomic weld",
                    () => ApplyRecords(records, false),
                    () => ApplyRecords(records, true)));
                stepsRecorded++;
            }
            MarkProjectChanged();
            if (strokeWelds > 1)
                Say("Atomic Weld: " + strokeWelds + " welds, " + strokePoints + " points collapsed. Ctrl+Z undoes the whole stroke.");
        }
    }

    // Move the recorded vertices to one end's OWN recorded positions, at
    // the recorded indices - absolute puts, so replay is exact in any order.
    public void ApplyRecords(List<AtomicWeldRecord> records, bool after)
    {
        if (records == null) return;
        for (int r = 0; r < records.Count; r++)
        {
            AtomicWeldRecord rec = records[r];
            if (rec == null || rec.filter == null || rec.mesh == null) continue;
            // A record is skipped when the filter now holds a different mesh, since its indices
            // would point at the wrong vertices.
            if (rec.filter.sharedMesh != rec.mesh) continue;          // the part changed under us
            Mesh m = rec.mesh;
            Vector3[] verts = m.vertices;
            Vector3[] pos = after ? rec.afterPos : rec.beforePos;
            for (int i = 0; i < rec.indices.Length; i++)
            {
                int idx = rec.indices[i];
                // Out-of-range indices are skipped rather than thrown, which covers a mesh whose
                // vertex count has since changed.
                if (idx < 0 || idx >= verts.Length) continue;
                verts[idx] = pos[i];
            }
            m.vertices = verts;
            // Normals ride with their vertices, restored from the same end
            // of the record.
            Vector3[] nrm = after ? rec.afterNrm : rec.beforeNrm;
            if (nrm != null)
            {
                Vector3[] normals = m.normals;
                // Normals are only written when the array lines up one-to-one with the vertices.
                if (normals != null && normals.Length == verts.Length)
                {
                    for (int i = 0; i < rec.indices.Length; i++)
                    {
                        int idx = rec.indices[i];
                        if (idx < 0 || idx >= normals.Length) continue;
                        normals[idx] = nrm[i];
                    }
                    m.normals = normals;
                }
            }
            m.RecalculateBounds();
            RefreshDerived(rec.filter, m, WorldBoundsOf(rec));
        }
        MarkProjectChanged();
    }

    // World bounds of the moved points in both ends: the region a
    // wireframe refresh must cover to redraw every quad the weld changed.
    public Bounds WorldBoundsOf(AtomicWeldRecord rec)
    {
        Bounds b = new Bounds();
        if (rec == null || rec.filter == null || rec.indices == null || rec.indices.Length == 0) return b;
        Matrix4x4 l2w = rec.filter.transform.localToWorldMatrix;
        // The box starts at the first before point instead of the default box at the origin, which
        // would stretch it to include the origin.
        bool first = false;
        for (int i = 0; i < rec.indices.Length; i++)
        {
            Vector3 pb = l2w.MultiplyPoint3x4(rec.beforePos[i]);
            Vector3 pa = l2w.MultiplyPoint3x4(rec.afterPos[i]);
            if (!first) { b = new Bounds(pb, Vector3.zero); first = true; }
            else b.Encapsulate(pb);
            b.Encapsulate(pa);
        }
        return b;
    }

    // Everything that has to agree with the moved vertices: the mesh
    // collider, XD Paint's raycast data, the ghoster, and the wireframe
    // and seam overlays.
    public void RefreshDerived(MeshFilter mf, Mesh mesh, Bounds movedWorldBox)
    {
        if (mf == null || mesh == null) return;

        MeshCollider mc = mf.GetComponent<MeshCollider>();
        if (mc != null)
        {
            Mesh col = mc.sharedMesh;
            // A collider that shares the visual mesh, or has none, is recooked from it; a separate
            // collider mesh is only synced when it has the same vertex count, since positions are
            // copied index for index.
            if (col == null || col == mesh)
                CookCollider(mc, mesh);
            else if (col.isReadable && col.vertexCount == mesh.vertexCount)
            {
                // Dual-mesh collider: follow the visual so the paint hit
                // point and snap system stay accurate after the weld.
                col.vertices = mesh.vertices;
                col.RecalculateBounds();
                CookCollider(mc, col);
            }
        }

        RaycastController mecha = Singleton<RaycastController>.Instance;
        lastXdPaintRefreshes = mecha != null ? mecha.JalnoNorRefreshVertices(mf.transform, mesh) : 0;
        if (ghoster != null) ghoster.NoteVerticesMoved(mesh);
        if (wireframe != null) wireframe.RefreshVertices(mesh, movedWorldBox);
        if (uvSeams != null) uvSeams.HandlePoseRebuilt();
    }

    private void CookCollider(MeshCollider mc, Mesh m)
    {
        if (colliderBaker != null)
        {
            pendingColliderBakes++;
            colliderBaker.BakeSingleCollider(mc, m, () =>
                pendingColliderBakes = Mathf.Max(0, pendingColliderBakes - 1));
            return;
        }
        ColliderBaker.ApplyPaintTargetOptions(mc);
        // Clearing the mesh first makes the collider cook again even though the same mesh object
        // is assigned.
        mc.sharedMesh = null;
        mc.sharedMesh = m;
    }

    private void MarkProjectChanged()
    {
        if (projectManager == null) return;
        projectManager.MarkAssetsDirty();
        if (projectManager.exportDirty != null)
            projectManager.exportDirty.MarkDirty("Atomic Weld moved vertices of the model");
    }

    private void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    // The brush radius in pixels under the cursor (the ring the user sees).
    public float ScreenRadiusPx()
    {
        if (viewCamera == null) return 16f;
        // Outside a stroke the size is measured at the last weld point, since no fresh raycast is
        // made.
        Vector3 p = lastWeldPoint;
        if (strokeActive && PointerInput.HasDevice())
        {
            Ray ray = viewCamera.ScreenPointToRay(PointerInput.Position());
            if (Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
                p = hit.point;
        }
        Vector3 a = viewCamera.WorldToScreenPoint(p);
        Vector3 b = viewCamera.WorldToScreenPoint(p + viewCamera.transform.right * WorldRadius());
        return Mathf.Max(4f, Vector2.Distance((Vector2)a, (Vector2)b));
    }

    void LockCamera(bool on)
    {
        // Repeated calls with the same value do nothing, so the tool never releases a lock it did
        // not set.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // UI Toolkit counts y from the top, while the pointer position counts from the bottom.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
