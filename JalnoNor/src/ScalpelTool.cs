/*
 * Runs the Scalpel tool every frame while it is active. With Front or All reach, a pointer drag
 * records a screen-space lasso, and releasing it cuts every mesh and skinned mesh of the current
 * model. With Selection reach, nothing happens until PressCut. Both paths go through CutPart: it
 * opens an edit (PolyShave for static meshes, the skinned cutter for bone-deformed ones), lets a
 * marking callback choose faces, has ScalpelHoleFiller remove them, optionally gathers them for a
 * Split, then commits or cancels. Reach, fill and split choices are kept in PlayerPrefs and loaded
 * in Awake. CutLoop clears lastRefusal before each pass, and Refuse sets it.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using System.Collections.Generic;

/// <summary>
/// Scalpel - a lasso that cuts. Drag a loop over the model and let go: ScalpelLassoSplitter slices and
/// marks the faces inside, ScalpelHoleFiller removes them (and heals the holes), and PolyShave's
/// ExternalEdit / ExternalCommit makes it one undo step. Reach Selection cuts what the Select tools
/// chose instead (ScalpelSelectionCut), on the option bar's Cut button. Split hands the cut faces to
/// ScalpelSplitController to become a new part; bone-deformed parts go through ScalpelSkinnedCutter.
/// </summary>
public class ScalpelTool : MonoBehaviour
{
    /// <summary>
    /// The array index is the Reach value stored in PlayerPrefs (0 Front, 1 All, 2 Selection);
    /// ReachIndex and SetReach convert between it and the two flags.
    /// </summary>
    public static readonly string[] ReachNames = { "Front", "All", "Selection" };
    public const string PrefReach = "smp.scalpel.reach";
    public const string PrefFill = "smp.scalpel.fill";
    public const string PrefSplit = "smp.scalpel.split";

    // ---- wiring ----
    public AppManager appManager;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public DecalSettings brushSettings;
    public DecimateBrushTool polyShave;
    public ScalpelOptionBar optionBar;
    public GeometryBrushCursor cursor;
    public ScalpelHighlight highlight;
    public ScalpelLassoOverlay lassoOverlay;
    public ScalpelSkinnedCutter skinnedCutter;
    public ScalpelSplitController splitter;
    public ScalpelSelectionCut selectionCut;

    // ---- settings ----
    public bool frontOnly = true;
    /// <summary>
    /// reachSelection overrides frontOnly, which keeps its last value while Selection is chosen.
    /// </summary>
    public bool reachSelection;
    public bool fillHoles = true;
    public bool splitParts;
    /// <summary>Pointer travel in pixels before a new lasso point is taken.</summary>
    public float pointSpacingPx = 3f;

    // ---- state ----
    public bool active;
    /// <summary>
    /// Set by the press that starts a lasso; cleared on release, on Esc and by every DropLoop.
    /// </summary>
    public bool drawing;
    /// <summary>
    /// Counts committed cuts, splits included; refused or untouched parts don't count.
    /// </summary>
    public int cutsMade;
    public string lastRefusal = "";

    /// <summary>
    /// Lasso points in top-left-origin screen pixels, the same space the projection callbacks in
    /// CutLoop produce.
    /// </summary>
    private readonly List<Vector2> loop = new List<Vector2>();

    private void Awake()
    {
        // Goes through SetReach, so a stored value is clamped and both flags are set together;
        // that also writes the pref back and drops any loop.
        SetReach(PlayerPrefs.GetInt(PrefReach, 0));
        fillHoles = PlayerPrefs.GetInt(PrefFill, 1) == 1;
        splitParts = PlayerPrefs.GetInt(PrefSplit, 0) == 1;
    }

    public int ReachIndex()
    {
        // Selection takes precedence and gives 2; otherwise 0 means front only and 1 means all.
        return reachSelection ? 2 : (frontOnly ? 0 : 1);
    }

    public void SetReach(int v)
    {
        // Out-of-range values clamp: 5 becomes Selection and -1 becomes Front.
        v = Mathf.Clamp(v, 0, ReachNames.Length - 1);
        reachSelection = v == 2;
        if (v < 2) frontOnly = v == 0;
        PlayerPrefs.SetInt(PrefReach, v);
        // A half-drawn loop is discarded so that it isn't cut under the new reach.
        DropLoop();
    }

    public void SetFillHoles(bool on)
    {
        fillHoles = on;
        PlayerPrefs.SetInt(PrefFill, on ? 1 : 0);
    }

    public void SetSplitParts(bool on)
    {
        splitParts = on;
        PlayerPrefs.SetInt(PrefSplit, on ? 1 : 0);
    }

    public void SetActive(bool on)
    {
        // Calls that don't change the state do nothing, so the help text isn't repeated.
        if (active == on) return;
        active = on;
        if (!on)
        {
            DropLoop();
            if (cursor != null) cursor.Hide();
            if (highlight != null) highlight.Clear();
        }
        if (paintInputBlocker != null) paintInputBlocker.scalpelActive = on;
        if (optionBar != null)
        {
            optionBar.SetVisible(on);
            if (on) optionBar.SyncFromTool();
        }
        if (on) SayHowItWorks();
    }

    public void SayHowItWorks()
    {
        // Split is checked before fill, because CutPart turns filling off whenever it splits.
        string what = splitParts ? "made a new part (Split cannot be undone)"
            : fillHoles ? "cut away and the holes patched" : "cut away, holes left open";
        Say(reachSelection
            ? "Scalpel: select polygons with a Select tool, then press the red Cut button - they are " + what + "."
            : "Scalpel: drag a loop round what you want gone and let go - the faces inside are " + what + ". Esc drops the loop.");
    }

    /// <summary>The option bar's Cut button: cuts the current selection when Reach is Selection.</summary>
    public void PressCut()
    {
        // In Front and All reach, releasing the lasso does the cutting, so Cut only explains that.
        if (!reachSelection)
        {
            Say("Scalpel: with Reach " + ReachNames[ReachIndex()] + " the loop cuts when you let go - set Reach to Selection to use Cut.");
            return;
        }
        if (!CanEditNow()) { Say("Scalpel: load a model first."); return; }
        // Resolve must succeed before HasSelection is asked; Read then loads the selection that
        // MarkFor uses for each object.
        if (selectionCut == null || !selectionCut.Resolve() || !selectionCut.HasSelection())
        {
            Say("Scalpel: nothing is selected - select polygons with a Select tool first.");
            return;
        }
        if (!selectionCut.Read(out string why))
        {
            Say("Scalpel: the selection could not be read - " + why + ".");
            return;
        }
        int parts = 0;
        foreach (GameObject go in selectionCut.CoveredObjects())
        {
            MeshFilter mf = go != null ? go.GetComponent<MeshFilter>() : null;
            if (mf == null) continue;
            // Only MeshFilters are passed, so a selection cut always takes the static PolyShave
            // path.
            if (CutPart(mf, null, edit => selectionCut.MarkFor(edit, go)))
            {
                parts++;
                // One new part per press: a Split pass rebuilds the canvas and must run alone.
                if (splitParts) break;
            }
        }
        selectionCut.Release();
        if (parts == 0 && lastRefusal == "") Say("Scalpel: the selection covers no part that can be cut.");
    }

    private void Update()
    {
        // With Selection reach the frame loop does nothing; cutting waits for PressCut.
        if (!active || reachSelection) return;
        // Any reason the tool can't act right now also drops a loop in progress, so a lasso never
        // survives a change of state.
        if ((paintInputBlocker != null && paintInputBlocker.ToolsDormant) || !CanEditNow() || Cam() == null)
        {
            DropLoop();
            return;
        }
        var kb = Keyboard.current;
        if (kb != null && kb.escapeKey.wasPressedThisFrame && drawing)
        {
            DropLoop();
            Say("Scalpel: loop dropped.");
            return;
        }
        if (!PointerInput.HasDevice()) return;
        Vector2 p = PointerInput.Position();
        // y is flipped so points are measured down from the top of the screen, the space loop
        // holds.
        Vector2 top = new Vector2(p.x, Screen.height - p.y);
        bool navIng = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        if (!drawing)
        {
            // Only a fresh press starts a loop, and never during camera navigation, over UI or in
            // the orbit camera's magic area, so presses meant for those don't start a cut.
            if (PointerInput.WasPressedThisFrame() && !navIng && !IsPointerOverUI(p)
                && (orbitCamera == null || !orbitCamera.IsInMagicArea(p)))
            {
                drawing = true;
                loop.Clear();
                loop.Add(top);
            }
            return;
        }
        // A point is added only after pointSpacingPx of travel: with the default 3, a move of
        // (2,2), about 2.83 px, adds nothing while (3,0) adds a point. Squared lengths avoid a
        // square root.
        if ((top - loop[loop.Count - 1]).sqrMagnitude >= pointSpacingPx * pointSpacingPx) loop.Add(top);
        if (lassoOverlay != null) lassoOverlay.SetLoop(loop);
        // While the button is held the loop keeps growing; the first frame without it closes the
        // loop and cuts.
        if (PointerInput.IsPressed()) return;
        // Copied because DropLoop clears the list the cut still needs.
        List<Vector2> closed = new List<Vector2>(loop);
        DropLoop();
        CutLoop(closed);
    }

    private void CutLoop(List<Vector2> lasso)
    {
        // Fewer than three points enclose no area.
        if (lasso.Count < 3) { Say("Scalpel: the loop is too small - drag round what you want gone."); return; }
        Camera cam = Cam();
        // World point to top-left screen coordinates; returns false for points at or behind the
        // camera plane (z not positive).
        ScalpelLassoSplitter.ProjectFn project = (Vector3 w, out Vector2 s) =>
        {
            Vector3 sp = cam.WorldToScreenPoint(w);
            s = new Vector2(sp.x, Screen.height - sp.y);
            return sp.z > 0f;
        };
        // Builds a ray from a top-left screen point by flipping y back to Unity's bottom-up screen
        // space.
        ScalpelLassoSplitter.RayFn rayOf = (Vector2 s, out Vector3 o, out Vector3 d) =>
        {
            Ray r = cam.ScreenPointToRay(new Vector3(s.x, Screen.height - s.y, 0f));
            o = r.origin;
            d = r.direction;
        };
        // Cleared so the "over no part" message below appears only when no part was refused during
        // this pass.
        lastRefusal = "";
        int parts = 0;
        GameObject model = appManager.modelImporter != null ? appManager.modelImporter.currentModel : null;
        if (model == null) return;
        // Without the true argument, inactive objects are skipped. All static meshes are tried
        // before any skinned one, and each part that changes is committed on its own.
        foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>())
        {
            if (CutPart(mf, null, edit => ScalpelLassoSplitter.SliceAndMark(edit, project, rayOf, lasso, frontOnly, out _))) parts++;
        }
        foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (CutPart(null, smr, edit => ScalpelLassoSplitter.SliceAndMark(edit, project, rayOf, lasso, frontOnly, out _))) parts++;
        }
        if (parts == 0 && lastRefusal == "") Say("Scalpel: the loop is over no part of the model - nothing changed.");
    }

    /// <summary>
    /// Opens an edit on one part, marks it, cuts and commits as one undo step. Parts with nothing
    /// marked are cancelled quietly. True when the part changed.
    /// </summary>
    private bool CutPart(MeshFilter mf, SkinnedMeshRenderer smr, System.Func<DecimateMeshEdit, List<int>> mark)
    {
        if (polyShave == null) { Say("Scalpel: PolyShave is not wired - nothing changed."); return false; }
        if (mf != null && (mf.sharedMesh == null || !mf.gameObject.activeInHierarchy)) return false;
        if (smr != null && (skinnedCutter == null || smr.sharedMesh == null || !smr.gameObject.activeInHierarchy)) return false;
        // Split works only on static parts, so bone-deformed parts are refused before any edit is
        // opened.
        if (smr != null && splitParts)
        {
            Refuse("Split works on static parts only - " + smr.name + " is bone-deformed.");
            return false;
        }
        string why = "";
        // Each later cancel or commit goes back to whichever owner opened the edit: the skinned
        // cutter for skinned parts, PolyShave otherwise.
        DecimateMeshEdit edit = smr != null ? skinnedCutter.Begin(smr, out why) : polyShave.ExternalEdit(mf);
        if (edit == null)
        {
            // For static parts ExternalCancel is called even when no edit came back.
            if (smr == null) polyShave.ExternalCancel();
            Refuse("this part cannot be changed right now (" + (smr != null ? why : polyShave.lastRefusal) + ").");
            return false;
        }
        // The dead flags are copied before marking and cutting, and this earlier state is what the
        // Split gather below receives.
        bool[] wasDead = (bool[])edit.dead.Clone();
        List<int> marked = mark(edit);
        // An empty mark means the loop or selection missed this part; the edit is handed back with
        // no message, so other parts' messages stay visible.
        if (marked == null || marked.Count == 0)
        {
            if (smr == null) polyShave.ExternalCancel();
            else skinnedCutter.Abandon(edit);
            return false;
        }
        if (splitParts)
        {
            // Skinned parts were already refused above when splitting, so mf is the part here.
            string reason = splitter != null ? splitter.RefusalReason(mf) : "Split is not wired in this build";
            if (reason != null)
            {
                polyShave.ExternalCancel();
                Refuse("nothing was split - " + reason + ".");
                return false;
            }
        }
        // Splitting turns hole filling off whatever fillHoles says.
        bool fill = fillHoles && !splitParts;
        if (!ScalpelHoleFiller.Cut(edit, marked, fill, out why))
        {
            if (smr == null) polyShave.ExternalCancel();
            else skinnedCutter.Abandon(edit);
            Refuse("nothing changed - " + why + ".");
            return false;
        }
        List<int[]> corners = null, sizes = null;
        int tris = 0, polygons = 0;
        // Gathered after the cut but before the commit, while the edit is still open.
        if (splitParts) ScalpelSplitGather.Gather(edit, wasDead, out corners, out sizes, out tris, out polygons, out _);
        if (smr != null) skinnedCutter.Commit(edit, !fill);
        else if (fill) polyShave.ExternalCommit();
        else polyShave.ExternalCommitPlain();
        cutsMade++;
        if (splitParts)
        {
            // Split runs after the commit and posts no status from here.
            splitter.Split(mf, corners, sizes);
            return true;
        }
        // These totals come from the Cut call above, so they must be read before another part is
        // cut.
        int cut = ScalpelHoleFiller.lastCutTris;
        Say("Scalpel: cut " + cut + " triangle" + (cut == 1 ? "" : "s") + " from " + (mf != null ? mf.name : smr.name)
            + (fill ? ", " + ScalpelHoleFiller.lastCapTris + " patched in" : "") + ". Ctrl+Z undoes it.");
        return true;
    }

    private void DropLoop()
    {
        drawing = false;
        loop.Clear();
        if (lassoOverlay != null) lassoOverlay.Hide();
    }

    private bool CanEditNow()
    {
        if (appManager == null) return false;
        // Painting always allows edits; Viewing allows them only once a model is loaded.
        if (appManager.currentState == AppManager.AppState.Painting) return true;
        return appManager.currentState == AppManager.AppState.Viewing
            && appManager.modelImporter != null && appManager.modelImporter.currentModel != null;
    }

    private Camera Cam()
    {
        // Looked up lazily and cached in viewCamera: the orbit camera's own Camera first, then
        // Camera.main.
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // y is flipped to a top-left origin before the conversion; any picked element counts as
        // UI, so the press is left to the interface.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    private void Refuse(string msg)
    {
        // Stored so a cut pass can tell a refused part from one the cut simply missed.
        lastRefusal = msg;
        Say("Scalpel: " + msg);
    }

    private void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
