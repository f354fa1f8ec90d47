using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using System.Collections.Generic;

/// <summary>
/// Polyline Creation Tool - draw a new straight edge through a mesh. Click a point on the model,
/// then a second one: an edge is drawn between the two picked points, and the faces the line passes
/// through are replaced by the faces either side of it. The picks SNAP to a mesh point, because an
/// edge strictly between two points inside one face would have no triangle boundary to land on
/// (see PolyLineSplitter).
/// </summary>
public class PolyLineTool : MonoBehaviour
{
    // ---- wiring ----
    public AppManager appManager;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public DecimateBrushTool polyShave;            // facet connectivity + the exact-boundary splitter
    public SubmeshVisibilityController submeshVisibility;
    public PolyLineOptionBar optionBar;
    public PickPointsOverlay overlay;

    // ---- settings ----
    /// <summary>After an edge is made, the picked end becomes the new first point so the next click drags
    /// another edge from the same spot. OFF: one line per click. Stored in PlayerPrefs so it survives a reload.</summary>
    public const string PrefChain = "smp.polyline.chain";
    public bool chain = true;
    /// <summary>Pixels of snap radius: a release that misses every vertex by more than this does nothing,
    /// so clicking on a flat face can never invent a point and start an unintended cut.</summary>
    public float snapPx = 22f;

    // ---- state ----
    public bool active;
    /// <summary>The first pick - a snapped mesh point the second click joins to.</summary>
    public bool hasFirst;
    public MeshFilter firstFilter;
    public int firstVertex = -1;
    public Vector3 firstWorld;
    /// <summary>The live snap candidate under the pointer (invalid = no snap, no preview).</summary>
    public bool hoverValid;
    public MeshFilter hoverFilter;
    public int hoverVertex = -1;
    public Vector3 hoverWorld;

    /// <summary>Last refusal message - what the status line shows when a release falls short - so the
    /// reason survives the pointer moving on.</summary>
    public string lastRefusal = "";
    /// <summary>Lines committed this session, and the last report.</summary>
    public int linesMade;
    public string lastReport = "";
    public float lastMs;

    // ---- screen-space vertex cache for the snap ----
    public MeshFilter cacheFilter;
    private Mesh cacheMesh;
    public int cacheVertexCount;
    public int cacheStamp = -1;
    public int stamp;                               // bumps on activation and on edits that change the part
    private Matrix4x4 cacheMatrix;
    private Vector3[] cacheWorld;                   // world position per vertex (shared verts repeated, not indexed through triangles)
    private bool[] cacheUsed;                       // vertices a triangle actually references - unused ones are unreachable junk
    private Vector2 lastHoverScreen = new Vector2(-9999f, -9999f);

    private readonly List<Vector3> drawPts = new List<Vector3>();
    public Color pickColor = new Color(0.18f, 0.9f, 0.79f, 1f);   // teal - the tool's colour
    public Color badColor = new Color(1f, 0.4f, 0.3f, 1f);

    private void Awake()
    {
        chain = PlayerPrefs.GetInt(PrefChain, 1) == 1;
    }

    public void SetActive(bool on)
    {
        // Repeated calls with the same state do nothing, so stamp and the blocker flag change only
        // on a real toggle.
        if (active == on) return;
        if (!on)
        {
            DropFirst();
            hoverValid = false;
            if (overlay != null) overlay.Hide();
        }
        active = on;
        // Activation bumps stamp, so the first hover after switching on rebuilds the vertex cache.
        stamp++;
        if (paintInputBlocker != null) paintInputBlocker.polyLineActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (on) Say("Poly Line: click a point of the model, then a second point - a new edge joins them and the faces under it are rebuilt either side. Esc drops the first point.");
    }

    public void SetChain(bool on)
    {
        chain = on;
        PlayerPrefs.SetInt(PrefChain, on ? 1 : 0);
    }

    public void DropFirst()
    {
        hasFirst = false;
        firstFilter = null;
        firstVertex = -1;
    }

    public bool CanEditNow()
    {
        if (appManager == null) return false;
        // While painting, editing is always allowed. While viewing, a model must be loaded.
        if (appManager.currentState == AppManager.AppState.Painting) return true;   // show-through part editing is allowed
        return appManager.currentState == AppManager.AppState.Viewing
            && appManager.modelImporter != null && appManager.modelImporter.currentModel != null;
    }

    public Camera Cam()
    {
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    // ------------------------------------------------------------------------

    private void Update()
    {
        if (!active) return;
        if ((paintInputBlocker != null && paintInputBlocker.ToolsDormant) || !CanEditNow())
        {
            if (overlay != null) overlay.Hide();
            return;
        }
        if (Cam() == null) return;
        Keys();
        if (!PointerInput.HasDevice()) return;
        Vector2 screen = PointerInput.Position();
        // While the camera is orbiting or recentering, hover is cleared and clicks are ignored, so
        // a drag that ends over the model never starts a line.
        bool navING = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool overUI = IsPointerOverUI(screen);
        if (!navING && !overUI)
        {
            // Re-snap only when the pointer moved more than half a pixel (0.25 squared) or the
            // cache went stale, so a still pointer costs no vertex scan.
            if ((screen - lastHoverScreen).sqrMagnitude > 0.25f || cacheStamp != stamp) Hover(screen);
        }
        else hoverValid = false;
        if (PointerInput.WasPressedThisFrame() && !navING && !overUI
            && (orbitCamera == null || !orbitCamera.IsInMagicArea(screen))) Click();
        DrawOverlay();
    }

    private void Keys()
    {
        bool typing = orbitCamera != null && orbitCamera.keyboardNav != null && orbitCamera.keyboardNav.IsTextInputFocused();
        var kb = Keyboard.current;
        // Esc is ignored while a text field has focus, so typing never drops the first point.
        if (kb == null || typing) return;
        if (kb.escapeKey.wasPressedThisFrame && hasFirst)
        {
            DropFirst();
            Say("Poly Line: point dropped - click a new first point.");
        }
    }

    // ---- the click itself ----

    private void Click()
    {
        if (!hoverValid)
        {
            Say("Poly Line: no point near the pointer - click right on a corner of a face.");
            return;
        }
        Renderer hr = hoverFilter != null ? hoverFilter.GetComponent<Renderer>() : null;
        float reach = MeshGhoster.ClickReach(hr != null ? hr.bounds : new Bounds(hoverWorld, Vector3.one));
        // The end point alone, or the whole segment sampled 16 times when the second pick is on
        // the first point's part, must stay clear of ghosted faces. Otherwise the edit is refused
        // before anything is opened.
        if (MeshGhoster.ToolBlockedAt(hoverWorld, reach)
            || (hasFirst && hoverFilter == firstFilter && MeshGhoster.ToolBlockedAlong(firstWorld, hoverWorld, reach, 16)))
        {
            Say("Poly Line: that touches ghosted faces - nothing changed. Show the ghost, or pick points clear of it.");
            return;
        }
        // Read before SetFirst overwrites firstFilter; it only picks which message is shown.
        bool otherParts = hasFirst && hoverFilter != firstFilter;
        if (!hasFirst || hoverFilter != firstFilter)
        {
            // A pick on another part always restarts there: a line between two parts has nothing to sit on.
            SetFirst(hoverFilter, hoverVertex, hoverWorld);
            Say(otherParts ? "Poly Line: that point is on another part - it is the new first point. Click a second point on this part."
                            : "Poly Line: first point picked. Click the point to join it to (Esc drops it).");
            return;
        }
        // A second click on the same spot (within 1e-8 units) acts as a toggle and drops the first
        // point instead of making a zero-length edge.
        if ((hoverWorld - firstWorld).sqrMagnitude < 1e-16f)
        {
            DropFirst();
            Say("Poly Line: point dropped.");
            return;
        }
        if (JoinPoints(firstFilter, firstVertex, hoverVertex))
        {
            // With chain on, the end just joined becomes the next start, so successive clicks draw
            // a connected polyline.
            if (chain) SetFirst(hoverFilter, hoverVertex, hoverWorld);
            else DropFirst();
        }
    }

    private void SetFirst(MeshFilter mf, int vertex, Vector3 world)
    {
        hasFirst = true;
        firstFilter = mf;
        firstVertex = vertex;
        firstWorld = world;
    }

    // ------------------------------------------------------------------------
    // The edit, taking two vertex indexes. Returns true when a line was made and committed.
    // ------------------------------------------------------------------------

    public bool JoinPoints(MeshFilter mf, int vertexA, int vertexB)
    {
        lastRefusal = "";
        if (mf == null || polyShave == null)
        { Say("Poly Line: PolyShave is not wired - nothing changed."); return false; }
        // Opening an edit while PolyShave has a stroke, an apply or collider bakes pending would
        // interleave two edits, so the click is refused instead.
        if (polyShave.strokeActive || polyShave.applying || polyShave.pendingColliderBakes > 0)
        { Say("Poly Line: still settling the last change - try again in a moment."); return false; }
        float t0 = UnityEngine.Time.realtimeSinceStartup;
        // From here every return must end the edit with exactly one of ExternalCancel or
        // ExternalCommit.
        DecimateMeshEdit de = polyShave.ExternalEdit(mf);
        if (de == null)
        {
            // Nothing changed on the part: end the edit with a cancel before reporting the refusal.
            polyShave.ExternalCancel();
            lastRefusal = "PolyShave edit refused: " + polyShave.lastRefusal;
            Say("Poly Line: this part cannot be changed right now (ghosted or unreadable).");
            Report(mf, "refused " + lastRefusal);
            return false;
        }
        // The indexes came from the hover cache and may be stale if the mesh was rebuilt. Bumping
        // stamp forces a fresh cache before the next snap.
        if (vertexA < 0 || vertexB < 0 || vertexA >= de.verts.Length || vertexB >= de.verts.Length)
        { polyShave.ExternalCancel(); stamp++; Say("Poly Line: the part changed under the picked point - click the points again."); DropFirst(); return false; }
        if (!PolyLineSplitter.Connect(de, vertexA, vertexB, out string why))
        {
            // Nothing changed: end the edit with a cancel.
            polyShave.ExternalCancel();
            lastRefusal = why;
            lastMs = (UnityEngine.Time.realtimeSinceStartup - t0) * 1000f;
            Say("Poly Line: nothing changed - " + why + ".");
            Report(mf, "refused: " + why);
            return false;
        }
        // Commit through PolyShave's own path, so the new edge is undoable.
        polyShave.ExternalCommit();
        stamp++;
        linesMade++;
        lastMs = (UnityEngine.Time.realtimeSinceStartup - t0) * 1000f;
        // These counters are static on PolyLineSplitter and describe only the most recent Connect
        // call.
        int rem = PolyLineSplitter.lastRemoved, add = PolyLineSplitter.lastAdded;
        Say("Poly Line: joined - " + rem + " face" + (rem == 1 ? "" : "s") + " under the line replaced by " + add + " triangle" + (add == 1 ? "" : "s")
            + (PolyLineSplitter.lastThroughPoints > 0 ? " (the line ran through " + PolyLineSplitter.lastThroughPoints + " existing point" + (PolyLineSplitter.lastThroughPoints == 1 ? "" : "s") + ")" : "")
            + ". " + (chain ? "Click on to carry the line on, Esc to stop. " : "") + "Ctrl+Z undoes it.");
        Report(mf, "done");
        return true;
    }

    private void Report(MeshFilter mf, string what)
    {
        lastReport = what + " part=" + (mf != null ? mf.name : "?")
            + " pieces=" + PolyLineSplitter.lastPieces + " crossed=" + PolyLineSplitter.lastCrossed + " removed=" + PolyLineSplitter.lastRemoved
            + " added=" + PolyLineSplitter.lastAdded + " through=" + PolyLineSplitter.lastThroughPoints
            + " chain=" + chain + " ms=" + lastMs.ToString("F0");
        Debug.Log("[PolyLine] " + lastReport);
    }

    // ------------------------------------------------------------------------
    // Hover snap.
    // ------------------------------------------------------------------------

    private void Hover(Vector2 screenPos)
    {
        lastHoverScreen = screenPos;
        hoverValid = false;
        Camera cam = Cam();
        RaycastHit hit;
        Ray ray = cam.ScreenPointToRay(screenPos);
        int mask = OrientationGizmo.PaintRaycastMask();
        bool hitAnything = (submeshVisibility != null) ? submeshVisibility.RaycastVisible(ray, float.PositiveInfinity, mask, out hit)
                                                       : Physics.Raycast(ray, out hit, float.PositiveInfinity, mask);
        if (!hitAnything || hit.collider == null) return;
        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return;
        if (!EnsureCache(mf)) return;

        float worldPerPixel = cam.orthographic ? cam.orthographicSize * 2f / Mathf.Max(1, cam.pixelHeight)
                                                : 2f * hit.distance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, cam.pixelHeight);
        float near = snapPx * worldPerPixel * 1.5f;     // the ray point is on the front surface; keep candidates in that neighbourhood
        float nearSq = near * near;
        float farLimit = hit.distance + near;
        float farLimitSq = farLimit * farLimit;
        Vector3 camPos = cam.transform.position;
        float snapPxSq = snapPx * snapPx;

        int best = -1;
        for (int v = 0; v < cacheWorld.Length; v++)
        {
            // A vertex no triangle references can't be joined by the splitter, so it is never
            // offered as a snap target.
            if (!cacheUsed[v]) continue;
            Vector3 w = cacheWorld[v];
            // Only vertices within 1.5x the snap radius (in world units at the hit depth) of the
            // surface hit are considered. This keeps a vertex on a far wall that projects under
            // the pointer from winning.
            if ((w - hit.point).sqrMagnitude > nearSq) continue;
            if (!cam.orthographic && (w - camPos).sqrMagnitude > farLimitSq) continue;   // on the far side of the model, hidden behind it
            Vector3 sp = cam.WorldToScreenPoint(w);
            // A point behind the camera projects with z <= 0 and would give a mirrored screen
            // position.
            if (sp.z <= 0f) continue;
            float d = (new Vector2(sp.x, sp.y) - screenPos).sqrMagnitude;
            // snapPxSq shrinks to each better match, so the loop keeps the vertex nearest the
            // pointer on screen. With no vertex under snapPx pixels, best stays -1 and hover stays
            // invalid.
            if (d < snapPxSq) { snapPxSq = d; best = v; }
        }
        if (best < 0) return;
        hoverValid = true;
        hoverFilter = mf;
        hoverVertex = best;
        hoverWorld = cacheWorld[best];
    }

    private bool EnsureCache(MeshFilter mf)
    {
        Mesh m = mf.sharedMesh;
        Matrix4x4 m2w = mf.transform.localToWorldMatrix;
        // The cache is rebuilt whenever the part, its mesh, its vertex count, its transform or the
        // edit stamp changes. Every commit bumps stamp, so indexes picked before an edit are
        // re-checked against the new mesh.
        if (mf == cacheFilter && m == cacheMesh && m.vertexCount == cacheVertexCount && cacheStamp == stamp && m2w == cacheMatrix && cacheWorld != null)
            return true;
        Vector3[] verts = m.vertices;
        if (verts == null || verts.Length == 0) return false;
        cacheWorld = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++) cacheWorld[i] = m2w.MultiplyPoint3x4(verts[i]);
        cacheUsed = new bool[verts.Length];
        for (int sm = 0; sm < m.subMeshCount; sm++)
            if (m.GetTopology(sm) == MeshTopology.Triangles)
            {
                int[] t = m.GetTriangles(sm);
                // Only triangle submeshes count. Lines or points in other submeshes leave their
                // vertices marked unused.
                for (int i = 0; i < t.Length; i++) cacheUsed[t[i]] = true;
            }
        cacheFilter = mf;
        cacheMesh = m;
        cacheMatrix = m2w;
        cacheVertexCount = verts.Length;
        cacheStamp = stamp;
        if (hasFirst && firstFilter == mf)
        {
            // A first pick whose vertex stopped being a mesh point (a resize, or an edit that removed it)
            // must not survive - joining from a point that no longer exists is exactly the failure being avoided.
            if (firstVertex >= verts.Length || !cacheUsed[firstVertex]) DropFirst();
        }
        return true;
    }

    private void DrawOverlay()
    {
        if (overlay == null) return;
        Camera cam = Cam();
        drawPts.Clear();
        if (hasFirst) drawPts.Add(firstWorld);
        // A hover on the first point itself is not drawn again, so the overlay shows one dot, not
        // two stacked ones.
        bool sameHover = hasFirst && hoverValid && (hoverWorld - firstWorld).sqrMagnitude < 1e-16f;
        if (hoverValid && !sameHover) drawPts.Add(hoverWorld);
        if (drawPts.Count == 0) { overlay.Hide(); return; }
        bool offPart = hasFirst && hoverValid && hoverFilter != firstFilter;
        // A hover on a different part is drawn in badColor, because clicking there restarts rather
        // than joins.
        overlay.Show(cam, drawPts, false, false, Vector3.zero, false, Vector3.zero, Vector3.zero, offPart ? badColor : pickColor);
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // UI Toolkit panels put y at the top while pointer screen space puts it at the bottom, so
        // y is flipped before picking.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    private void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
