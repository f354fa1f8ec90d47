using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore;
using TriLibCore.SFB;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

/// <summary>
/// The Track tool: a path you click on the model, and a brush strip that runs along
/// it - paint, surface relief, metal, rough and normal, each layer re-rendered when the
/// path changes.
///
/// Input: click the model to place dots; click the last dot, press Enter, right-click or
/// click off the model to finish, click the first dot to close a loop. Only dots the camera
/// can see are picked. Drag a dot to move it. Double-click a dot to turn it Sharp. Ctrl+click
/// off the model puts a floating dot in the air. Press H with a dot selected for bezier
/// handles - drag a tip to bend, Ctrl+drag to break the pair, H again back to automatic.
/// Drag the two end handles on the curve to set where the track starts and stops, and the
/// diamond between them to slide the whole track along the path. Delete removes the selected
/// dot (a path keeps two, a loop three), or the whole path when no dot is selected.
/// </summary>
public class RibbonPathTool : MonoBehaviour
{
    public UIDocument uiDocument;
    public RibbonPathStore store;
    public RibbonPathBaker baker;
    public RibbonBrushLibrary library;
    public RibbonPathOverlay overlay;
    public RibbonPathOptionBar optionBar;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public ModelImporter modelImporter;
    public SubmeshVisibilityController submeshVisibility;
    public RibbonPathStayOnSurface stayOnSurface;
    public StatusBarController statusBar;
    public PaintEngine paintEngine;

    /// <summary>Tools menu panel, for leaving the tool (the "ribbonpath" state).</summary>
    public ToolsPanel toolsPanel;

    public TextPathTool textPathTool;

    /// <summary>The global X Symmetry toggle: a change rebakes every track that uses symmetry.</summary>
    public SymmetrySettings symmetry;

    /// <summary>Whether dots and curve samples can be seen from the camera. Built lazily off
    /// the submesh visibility.</summary>
    public PathPointVisibility pointVisibility;

    /// <summary>Layer history: each committed track stroke is recorded for Ctrl+Z.</summary>
    public RibbonPathUndo undo;

    /// <summary>The global Steep paint filter; its state is copied into the draft and the selected path.</summary>
    public BrushAngleCutoff brushAngle;

    // ---- state ----
    /// <summary>The draft a new path takes: the bar's brush/width/fit/tiling/colour writes here
    /// while nothing is selected, and new clicks clone it.</summary>
    public RibbonPathData next = new RibbonPathData();

    public bool active;
    public RibbonPathData selected;

    /// <summary>True while dots are being added: motion is a preview, the path already exists.</summary>
    public bool placing;

    /// <summary>The selected dot on the selected path (-1 none).</summary>
    public int selectedDot = -1;

    public int dragKind;
    public int dragDot = -1;
    public bool freehandUsed;
    public Vector2 cursorScreen;
    public bool cursorOnModel;

    /// <summary>True when the pointed spot is off the model and Ctrl is held, so a click makes a
    /// floating (paint-in-the-air) dot: the cursor preview shows one instead of the off-model X.</summary>
    public bool floatCursor;

    /// <summary>Shift straight-line lock state for the cursor cross and the next dot.</summary>
    public bool axisLocked;
    public Vector2 axisAnchorScreen;
    public bool axisIsX;

    /// <summary>Whether Shift locks the next dot to an axis from the last dot while placing.</summary>
    public bool shiftAxisLockWhilePlacing = true;

    /// <summary>The Shift angle snap.</summary>
    public PathAngleSnap angleSnap;

    /// <summary>Per path: built curve cached with the path revision and the root matrix.</summary>
    readonly Dictionary<RibbonPathData, CurveEntry> curves = new Dictionary<RibbonPathData, CurveEntry>();

    public int bakesThisSession;
    float lastEditTime = -1f;

    /// <summary>
    /// The drag kinds start and end handle drags through the same values: PickHandle returns
    /// DragStart, DragEnd or DragSlide, which become dragKind directly.
    /// </summary>
    public const int DragNone = 0, DragDot = 1, DragPlace = 2, DragStart = 3, DragEnd = 4, DragSlide = 5, DragPending = 6, DragTangent = 7;

    /// <summary>Which tangent tip DragTangent is moving: 0 = the in tip, 1 = the out tip.</summary>
    public int tangentSide;

    /// <summary>The dot index DragTangent is moving (persistent across the drag).</summary>
    public int tangentDot = -1;

    /// <summary>DragPending: the handle the press started on and the dot it belongs to.</summary>
    public int pendingHandle;
    public int pendingDot = -1;

    // ---- interaction ----
    bool pressLive, offModelArmed, floatArmed, rightArmed;
    Vector2 rightPressScreen;
    Vector2 pressScreen, lastFreehandScreen;
    float pressArc;
    float pressSpanStart, pressSpanEnd, pressSlide;
    public float lastDotPressTime = -10f;
    public int lastDotPressed = -1;
    public RibbonPathData lastDotPressPath;
    public Vector2 lastDotPressPos;

    /// <summary>Bakes are retried while channel layers are still pending; give up after this many
    /// so a layer that refuses to settle can't loop forever.</summary>
    public int maxChannelRetries = 60;
    int channelRetries;

    /// <summary>Manual tint pick: the next brush colour change sets the path's tint.</summary>
    bool tintPickArmed;

    /// <summary>Set while we push the path's tint into the shared brush (no echo back).</summary>
    bool suppressColorEcho;

    bool hooked;

    /// <summary>Dot pick radius on screen (pixels); handles and curve keep their own.</summary>
    public float dotPickPixels = 10f;

    public float handlePickPixels = 12f;

    /// <summary>Tangent tips (own pick: the main one is 12 and would eat a near miss).</summary>
    public float tangentPickPixels = 9f;

    public float curvePickPixels = 8f;

    /// <summary>Press-then-drag before a mouse drag turns into freehand draw / handle drag.</summary>
    public float dragStartPixels = 12f;

    /// <summary>Minimum screen distance between freehand placed dots.</summary>
    public float freehandSpacingPixels = 40f;

    /// <summary>Seconds after the last edit before dirty channel layers are committed.</summary>
    public float commitIdleSeconds = 0.35f;

    /// <summary>Minimum slide / handle span as a fraction of the path arc length.</summary>
    public float minSpanFraction = 0.02f;

    /// <summary>Screen displacement below which an off-model press counts as a click.</summary>
    public float finishClickPixels = 5f;

    /// <summary>|cos| between the drag and the curve above this marks a drag as along the handle.</summary>
    public float alongCurveCos = 0.7f;

    /// <summary>Two dot clicks within this many seconds and pixels = the double-click that makes a dot Sharp.</summary>
    public float doubleClickSeconds = 0.35f;

    public float doubleClickPixels = 6f;

    /// <summary>The Steep filter state last copied into the paths.</summary>
    public bool steepSeen;

    public bool seenSteepOn;
    public float seenSteepAngle;

    // ---- lifecycle ----

    void Start()
    {
        Hook();
    }

    /// <summary>Subscribes to the store / brush colour / symmetry events, once; called from
    /// Start and from SetActive.</summary>
    void Hook()
    {
        // Hook runs from both Start and SetActive, and the flag keeps the handlers from being
        // subscribed twice.
        if (hooked)
            return;
        hooked = true;
        if (store != null)
            store.OnChanged += OnStoreChanged;
        if (paintEngine != null)
            paintEngine.OnBrushColorSet += OnBrushColorSet;
        if (symmetry == null)
            symmetry = Object.FindObjectOfType<SymmetrySettings>(true);
        if (symmetry != null)
            symmetry.OnChanged += OnSymmetryChanged;
    }

    void OnDestroy()
    {
        if (store != null)
            store.OnChanged -= OnStoreChanged;
        if (paintEngine != null)
            paintEngine.OnBrushColorSet -= OnBrushColorSet;
        if (symmetry != null)
            symmetry.OnChanged -= OnSymmetryChanged;
        // When destroyed while active, the tool releases the input blocker, since SetActive(false)
        // will not run.
        if (active && paintInputBlocker != null)
            paintInputBlocker.ribbonPathActive = false;
    }

    void OnStoreChanged()
    {
        if (store == null)
            return;
        // A selection the store no longer holds is dropped together with its dot and placing
        // state, so nothing goes on editing a removed path.
        if (selected != null && !store.items.Contains(selected))
        {
            selected = null;
            selectedDot = -1;
            placing = false;
        }

        // The stale keys are gathered first and removed afterwards, because removing from a
        // Dictionary while enumerating it throws.
        var dead = new List<RibbonPathData>();
        foreach (var kv in curves)
            if (!store.items.Contains(kv.Key))
                dead.Add(kv.Key);
        for (int i = 0; i < dead.Count; i++)
            curves.Remove(dead[i]);

        if (baker != null)
            baker.Prune(store.items);
        if (overlay != null)
            overlay.MarkDirty();
    }

    /// <summary>X Symmetry shows a mirrored echo of every track that uses it, so a change must
    /// rebake them.</summary>
    void OnSymmetryChanged()
    {
        if (!active || store == null)
            return;
        for (int i = 0; i < store.items.Count; i++)
            if (store.items[i] != null && store.items[i].symmetry)
                store.items[i].revision++;
        lastEditTime = Time.unscaledTime;
    }

    /// <summary>Toggle bound to N: the tool button and the shortcut both land here.</summary>
    public void Toggle()
    {
        SetActive(!active);
    }

    /// <summary>One switch wherever the tool is entered from: keeps the input blocker, the
    /// overlay and the bar in step.</summary>
    public void SetActive(bool on)
    {
        if (active == on)
            return;
        Hook();
        if (on)
        {
            if (library != null)
                library.EnsureLoaded();
            EnsureNextBrush();
            active = true;
            steepSeen = false;
            if (paintInputBlocker != null)
                paintInputBlocker.ribbonPathActive = true;
            if (orbitCamera != null)
                orbitCamera.AddHandleClaim(ClaimsPress);
        }
        else
        {
            // Placing is finished and pending layers are committed before the tool goes inactive,
            // so nothing is left half done.
            if (placing)
                FinishPlacing();
            pressLive = false;
            dragKind = DragNone;
            FlushCommit();
            active = false;
            if (paintInputBlocker != null)
                paintInputBlocker.ribbonPathActive = false;
            // The brush tool is selected only when the tool is left directly while it is the
            // current tool, not during a switch to another tool.
            if (toolsPanel != null && !toolsPanel.SwitchingTools && toolsPanel.CurrentTool == "ribbonpath")
                toolsPanel.SelectBrush();
        }

        if (optionBar != null)
            optionBar.SetVisible(on);
        if (overlay != null)
            overlay.SetShown(on);
        if (on)
        {
            int paths = store != null ? store.Count : 0;
            Say(paths == 0
                ? "Track: pick a brush in the bar, then click on the model to place dots. Click the last dot (or Enter) to finish, the first dot to close a loop."
                : "Track: " + paths + (paths == 1 ? " path" : " paths") + ". Click one to edit it, or click empty model to start another.");
        }
    }

    /// <summary>The tool's very first open (and any deleted brush): next gets a loaded brush,
    /// so the first placed path is never brushless and the brush readout is never blank.</summary>
    public void EnsureNextBrush()
    {
        if (library == null)
            return;
        if (library.Find(next.brushName) != null)
            return;
        RibbonBrush b = library.First();
        if (b != null)
            AdoptBrushDefaults(next, b);
    }

    static void AdoptBrushDefaults(RibbonPathData d, RibbonBrush b)
    {
        d.brushName = b.brushName;
        d.width = b.defaultWidth;
        d.fitMode = b.defaultFit;
        d.tiling = b.defaultTiling;
    }

    // ---- what the bar edits ----

    /// <summary>The selected path when there is one, else the draft every new click takes.</summary>
    public RibbonPathData Current
    {
        get { return selected != null ? selected : next; }
    }

    public RibbonBrush CurrentBrush()
    {
        return library != null ? library.Find(Current.brushName) : null;
    }

    /// <summary>The bar's single write path: the draft, plus the selected path when there is
    /// one - the selected path edits immediately.</summary>
    public void Apply(Action<RibbonPathData> change)
    {
        if (change == null)
            return;
        change(next);
        if (selected != null)
        {
            change(selected);
            Edited(selected);
        }

        if (optionBar != null)
            optionBar.SyncFromTool();
    }

    /// <summary>The bar's brush list: writes the chosen brush into the draft and into the
    /// selected path, so the path you selected changes kind without losing its points.</summary>
    public void SetBrush(string name)
    {
        RibbonBrush brush = library != null ? library.Find(name) : null;
        if (brush == null)
        {
            Say("Track: that brush is not in the library.");
            return;
        }

        LeaveKit(next, brush);
        next.tickMarks = false;                             // a fresh brush draws, not the alternating marks
        next.brushName = brush.brushName;
        next.width = brush.defaultWidth;
        next.fitMode = brush.defaultFit;
        next.tiling = brush.defaultTiling;
        if (brush.defaultKeepMode >= 0)
            next.keepAspectMode = brush.defaultKeepMode;
        // The kit is copied before the brush fields are set. For the selected path, LeaveKit runs
        // after that copy and returns early when the new brush is a kit, so the copied parts stay.
        if (brush.isKit && brush.kitTemplate != null)
            next.CopyKitFrom(brush.kitTemplate);

        if (selected != null)
        {
            if (brush.isKit && brush.kitTemplate != null)
                selected.CopyKitFrom(brush.kitTemplate);
            selected.mechaLine = "";
            selected.tickMarks = false;
            LeaveKit(selected, brush);
            selected.brushName = brush.brushName;
            selected.fitMode = brush.defaultFit;
            selected.tiling = brush.defaultTiling;
            if (brush.defaultKeepMode >= 0)
                selected.keepAspectMode = brush.defaultKeepMode;
            Edited(selected);
        }

        if (optionBar != null)
            optionBar.SyncFromTool();
        Say("Track: " + brush.brushName + (brush.isKit ? " (kit: " + KitList(brush.kitTemplate) + ")" : "") + (brush.HasCaps ? " (has end caps)" : "") + ". Writes " + ChannelList(brush) + ".");
    }

    /// <summary>A kit's parts live in the data: naming another brush takes this path back to
    /// normal tiles, so none of the old kit brush's corners linger in the bake or the save.</summary>
    void LeaveKit(RibbonPathData d, RibbonBrush to)
    {
        if (d == null || library == null || to == null || to.isKit)
            return;
        RibbonBrush from = library.Find(d.brushName);
        if (from == null || !from.isKit || from.kitTemplate == null)
            return;
        RibbonPathData t = from.kitTemplate;
        // A kit part is cleared only while it still matches the old kit's template. A part set on
        // this path by hand is kept.
        if (d.kitStart == t.kitStart) d.kitStart = "";
        if (d.kitEnd == t.kitEnd) d.kitEnd = "";
        if (d.kitCornerL == t.kitCornerL) d.kitCornerL = "";
        if (d.kitCornerR == t.kitCornerR) d.kitCornerR = "";
        if (d.kitAccent == t.kitAccent) d.kitAccent = "";
    }

    /// <summary>Which parts a kit actually carries.</summary>
    public string KitList(RibbonPathData t)
    {
        if (t == null)
            return "empty";
        List<string> have = new List<string>();
        if (!string.IsNullOrEmpty(t.kitStart)) have.Add("Start");
        if (!string.IsNullOrEmpty(t.kitEnd)) have.Add("End");
        if (!string.IsNullOrEmpty(t.kitCornerL) || !string.IsNullOrEmpty(t.kitCornerR)) have.Add("Corners");
        if (!string.IsNullOrEmpty(t.kitAccent)) have.Add("Accent");
        return have.Count > 0 ? string.Join(", ", have.ToArray()) : "empty";
    }

    /// <summary>Saves the current path's parts as a kit folder under the user brushes folder
    /// and selects the kit brush read back from it.</summary>
    public void SaveKit(string name)
    {
        if (library == null)
            return;
        string folder = RibbonKitIO.SaveKit(Current, library, name);
        Debug.Log("[RibbonPath] Save kit:\n" + RibbonKitIO.lastReport);
        if (folder.Length == 0)
        {
            Say("Track: kit not saved - " + RibbonKitIO.lastReport.Trim() + ".");
            return;
        }

        // The saved kit is read back through the library, so it loads the same way it would on
        // boot.
        RibbonBrush b = library.LoadOneFolder(folder);     // read it back like every boot would
        if (b == null)
        {
            Say("Track: the kit was written to " + folder + " but could not be read back.");
            return;
        }

        SetBrush(b.brushName);                              // the Brush list shows it at once
        Say("Track: kit \"" + b.brushName + "\" saved (" + KitList(b.kitTemplate) + "). It is in the brush menu, and its folder can be zipped and shared.");
    }

    /// <summary>What a brush writes, named for the readout.</summary>
    public string ChannelList(RibbonBrush b)
    {
        if (b == null)
            return "nothing";
        List<string> have = new List<string>();
        for (int i = 0; i < RibbonPathData.Channels.Length; i++)
            if (b.Has(RibbonPathData.Channels[i]))
                have.Add(ChannelLayerManager.DisplayName(RibbonPathData.Channels[i]));
        return have.Count > 0 ? string.Join(", ", have.ToArray()) : "nothing";
    }

    public void SetClosed(bool on)
    {
        if (selected == null)
        {
            Say("Track: select a path first, then Loop joins its last dot to its first.");
            return;
        }

        if (on && selected.Count < 3)
        {
            Say("Track: a loop needs at least three dots.");
            return;
        }

        selected.closed = on;

        // A loop runs its whole course: spans set on an open path would clip a fresh closed one.
        if (on)
        {
            // A loop always starts at the full span, because a span set while open would clip the
            // closed course.
            selected.spanStart = 0f;
            selected.spanEnd = 1f;
        }

        Edited(selected);
        if (optionBar != null)
            optionBar.SyncFromTool();
        Say(on ? "Track: closed into a loop - the pattern takes a whole number of tiles so it meets itself."
               : "Track: loop opened - the path has two ends again.");
    }

    /// <summary>Toggles the corner flag on the selected path's dot: a sharp dot is a corner
    /// the path turns hard through instead of curving along.</summary>
    public void ToggleSharpDot()
    {
        if (selected == null || selectedDot < 0)
        {
            Say("Track: click a dot on the selected path first, then Sharp makes it a corner.");
            return;
        }

        bool on = !selected.IsSharp(selectedDot);
        selected.SetSharp(selectedDot, on);
        if (!on && selected.HasHandles(selectedDot))
        {
            // Un-sharpening ties the tips back into one straight through-line: the in tip keeps
            // its reach, pointing opposite the out tip.
            Vector3 hOut = selected.handleOut[selectedDot], hIn = selected.handleIn[selectedDot];
            // Realignment needs an out tip with a direction; with a zero out tip the handles are
            // left as they are.
            if (hOut.sqrMagnitude > 1e-12f)
                selected.SetHandles(selectedDot, -hOut.normalized * hIn.magnitude, hOut);
        }

        Edited(selected);
        if (optionBar != null)
            optionBar.SyncFromTool();
        Say(on
            ? "Track: sharp corner. The Corner setting (Round, Miter, Bevel, Cut) decides how the track turns it."
            : "Track: smooth dot - the path flows through it again.");
    }

    /// <summary>A dot shows (and can grab) its tangent tips when it is the selected dot or
    /// has handles of its own.</summary>
    public bool ShowsTangents(int i)
    {
        if (placing || selected == null || i < 0 || i >= selected.Count)
            return false;
        return i == selectedDot || selected.HasHandles(i);
    }

    public bool SelectedDotHasHandles()
    {
        return selected != null && selectedDot >= 0 && selected.HasHandles(selectedDot);
    }

    /// <summary>Nearest visible tangent tip to the pointer on the selected path.</summary>
    public bool PickTangent(Camera cam, Transform root, Vector2 pos, out int dot, out int side)
    {
        return PickTangent(cam, root, pos, out dot, out side, out float ignored);
    }

    /// <summary>The variant that also reports the tip's screen distance, so the caller can let
    /// a nearer dot win over a tangent tip.</summary>
    public bool PickTangent(Camera cam, Transform root, Vector2 pos, out int dot, out int side, out float dist)
    {
        dot = -1;
        side = 0;
        dist = float.MaxValue;
        if (cam == null || root == null || selected == null || placing)
            return false;

        float best = tangentPickPixels;
        for (int i = 0; i < selected.Count; i++)
        {
            if (!ShowsTangents(i) || !DotVisible(cam, root, selected, i))
                continue;
            Vector3 inTip, outTip;
            bool hasIn, hasOut;
            RibbonPathCurve.AutoHandles(selected, root, i, out inTip, out outTip, out hasIn, out hasOut);
            for (int s = 0; s < 2; s++)
            {
                if ((s == 0) ? !hasIn : !hasOut)
                    continue;
                // Tips behind the camera, with a screen depth of zero or less, cannot be picked.
                Vector3 sp = cam.WorldToScreenPoint(s == 0 ? inTip : outTip);
                if (sp.z <= 0f)
                    continue;
                float d = (new Vector2(sp.x, sp.y) - pos).magnitude;
                if (d < best)
                {
                    best = d;
                    dot = i;
                    side = s;
                }
            }
        }

        if (dot >= 0)
            dist = best;
        return dot >= 0;
    }

    /// <summary>A path's nearest visible dot screen distance (MaxValue when none).</summary>
    public float DotDistance(Camera cam, Transform root, RibbonPathData d, Vector2 pos)
    {
        float best = float.MaxValue;
        if (d == null || cam == null)
            return best;
        for (int i = 0; i < d.Count; i++)
        {
            Vector3 sp = cam.WorldToScreenPoint(NotesProjection.ModelLocalToWorld(root, d.points[i]));
            if (sp.z <= 0f)
                continue;
            float dd = (new Vector2(sp.x, sp.y) - pos).magnitude;
            if (dd < best && DotVisible(cam, root, d, i))
                best = dd;
        }

        return best;
    }

    /// <summary>Materializes handles from the dot's automatic tangents, so the tips stand where
    /// the automatic ones already are; an end's missing side mirrors the other.</summary>
    public void SeedHandles(Transform root, int i)
    {
        if (selected == null || root == null || i < 0 || i >= selected.Count || selected.HasHandles(i))
            return;
        Vector3 autoIn, autoOut;
        bool hasIn, hasOut;
        RibbonPathCurve.AutoHandles(selected, root, i, out autoIn, out autoOut, out hasIn, out hasOut);
        Vector3 p = selected.points[i];
        Vector3 hIn = hasIn ? ToLocal(root, autoIn) - p : Vector3.zero;
        Vector3 hOut = hasOut ? ToLocal(root, autoOut) - p : Vector3.zero;
        // At an open end only one automatic tip exists, so the missing one is set to its mirror
        // and the pair stays straight.
        if (!hasIn)
            hIn = -hOut;                                    // the open end's missing side
        if (!hasOut)
            hOut = -hIn;
        selected.SetHandles(i, hIn, hOut);
    }

    void BeginTangentDrag(Transform root, int dot, int side)
    {
        SeedHandles(root, dot);
        dragKind = DragTangent;
        tangentDot = dot;
        tangentSide = side;
        selectedDot = dot;
        // Ctrl at the start of the drag breaks the pair by making the dot Sharp, so each tip moves
        // alone from then on.
        if (RibbonPathAirDot.CtrlHeld() && !selected.IsSharp(dot))
        {
            selected.SetSharp(dot, true);                   // ctrl+drag the pair apart: break tangency
            Say("Track: handles broken - this dot is now Sharp, each handle moves on its own. Sharp again (or double-click the dot) ties them back.");
        }

        Edited(selected);
        if (optionBar != null)
            optionBar.SyncFromTool();
    }

    /// <summary>Moves the grabbed tip to where the ray meets the dot's tangent plane (the screen's
    /// own plane when the normal is edge-on). Not sharp: the far tip mirrors through the dot,
    /// keeping its own length. Sharp: the grabbed tip alone.</summary>
    void DragTangentTip(Camera cam, Transform root, Vector2 pos)
    {
        if (selected == null || tangentDot < 0 || tangentDot >= selected.Count || cam == null || root == null)
            return;
        int i = tangentDot;
        Vector3 world = NotesProjection.ModelLocalToWorld(root, selected.points[i]);
        Vector3 n = root.TransformDirection(i < selected.normals.Count ? selected.normals[i] : Vector3.up);
        n = n.sqrMagnitude > 1e-12f ? n.normalized : -cam.transform.forward;
        Ray ray = cam.ScreenPointToRay(pos);
        var plane = new Plane(n, world);
        // When the ray is nearly edge-on to the dot's tangent plane, with |cos| below 0.15 (about
        // 81 degrees off the normal), the hit would fly off. The screen-facing plane is used
        // instead.
        if (Mathf.Abs(Vector3.Dot(ray.direction.normalized, n)) < 0.15f)    // edge-on: screen's own plane
            plane = new Plane(-cam.transform.forward, world);
        if (!plane.Raycast(ray, out float enter))
            return;
        Vector3 local = ToLocal(root, ray.GetPoint(enter)) - selected.points[i];
        // A zero offset would give no direction to mirror, so that frame is skipped.
        if (local.sqrMagnitude < 1e-12f)
            return;
        Vector3 hi = selected.handleIn[i], ho = selected.handleOut[i];
        if (tangentSide == 0)
            hi = local;
        else
            ho = local;
        if (!selected.IsSharp(i))
        {
            Vector3 other = tangentSide == 0 ? selected.handleOut[i] : selected.handleIn[i];
            // On a smooth dot the other tip keeps its own length and points opposite the grabbed
            // one. A zero-length other tip takes the grabbed tip's length.
            float len = other.magnitude > 1e-6f ? other.magnitude : local.magnitude;
            Vector3 mirror = -local.normalized * len;
            if (tangentSide == 0)
                ho = mirror;
            else
                hi = mirror;
        }

        selected.SetHandles(i, hi, ho);
        Edited(selected);
    }

    /// <summary>H: give the selected dot bezier tangent handles / take them back off.
    /// New handles start on the dot's automatic tangents.</summary>
    public void ToggleHandles()
    {
        if (selected == null || selectedDot < 0)
        {
            Say("Track: click a dot on the selected path first, then Handles gives it bezier handles.");
            return;
        }

        Transform root = ModelRoot();
        if (selected.HasHandles(selectedDot))
        {
            selected.ClearHandles(selectedDot);
            Say("Track: handles removed - the path flows through this dot automatically again.");
        }
        else
        {
            SeedHandles(root, selectedDot);
            Say("Track: bezier handles on. Drag a handle tip to bend the curve; Ctrl+drag breaks the pair.");
        }

        Edited(selected);
        if (optionBar != null)
            optionBar.SyncFromTool();
    }

    public bool SelectedDotIsSharp()
    {
        return selected != null && selectedDot >= 0 && selected.IsSharp(selectedDot);
    }

    /// <summary>Fit to Path: the selected track runs along its whole length.</summary>
    public void FitToPath()
    {
        if (selected == null)
        {
            Say("Track: select a path first, then Fit runs the track along all of it.");
            return;
        }

        selected.spanStart = 0f;
        selected.spanEnd = 1f;
        Edited(selected);
        if (optionBar != null)
            optionBar.SyncFromTool();
    }

    /// <summary>Level: puts every dot of the path at its average height. A dot with a wall
    /// beside it at that height moves onto the nearest such wall; otherwise it floats there.
    /// Handles are flattened.</summary>
    public void LevelSelected()
    {
        if (selected == null)
        {
            Say("Track: select a path first, then Level puts every dot at the same height.");
            return;
        }

        Transform root = ModelRoot();
        if (root == null)
            return;
        RibbonPathData d = selected;
        int n = d.Count;
        if (n < 2)
        {
            Say("Track: Level needs at least two dots.");
            return;
        }

        Vector3[] worlds = new Vector3[n];
        float sumY = 0f;
        for (int i = 0; i < n; i++)
        {
            worlds[i] = NotesProjection.ModelLocalToWorld(root, d.points[i]);
            sumY += worlds[i].y;
        }

        float levelY = sumY / n;
        int mask = OrientationGizmo.PaintRaycastMask();
        float reach = Mathf.Max(1e-3f, HairFlowSnapshot.ModelSize(root) * 0.5f);
        int onModel = 0, off = 0;
        for (int i = 0; i < n; i++)
        {
            var here = new Vector3(worlds[i].x, levelY, worlds[i].z);
            Vector3 n0 = i < d.normals.Count ? d.normals[i] : Vector3.up;
            Vector3 n0w = root.TransformDirection(n0);
            var flat = new Vector3(n0w.x, 0f, n0w.z);
            bool hit = false;
            var wOut = here;
            Vector3 wn = n0w;
            // Floating dots and dots with a mostly vertical normal, whose flat part has a squared
            // length of 0.01 or less, are not snapped to a wall and float at the level height.
            if (!d.IsFloating(i) && flat.sqrMagnitude > 0.01f)
            {
                flat.Normalize();
                // The cast starts half the model size out along the dot's flattened normal and
                // runs back across twice that distance. It finds walls on either side of the level
                // height.
                RaycastHit[] hits = PathRayMarch.AllHits(here + flat * reach, -flat, reach * 2f, mask);
                float best = float.MaxValue;
                for (int j = 0; hits != null && j < hits.Length; j++)
                {
                    // Only faces turned toward the dot's side, with a dot product of at least 0.1
                    // against the flat normal, are accepted as the wall.
                    if (Vector3.Dot(hits[j].normal, flat) < 0.1f)
                        continue;                               // faces turned the dot's way only
                    float dist = (hits[j].point - here).sqrMagnitude;
                    if (dist < best)
                    {
                        best = dist;
                        wOut = hits[j].point;
                        wn = hits[j].normal;
                        hit = true;
                    }
                }
            }

            Vector3 localN = root.InverseTransformDirection(wn).normalized;
            if (hit)
            {
                d.SetPoint(i, NotesProjection.WorldToModelLocal(root, wOut), localN, false);
                onModel++;
            }
            else
            {
                d.SetPoint(i, NotesProjection.WorldToModelLocal(root, here), n0, true);
                off++;
            }

            if (!d.HasHandles(i))
                continue;
            Vector3 hi = root.TransformVector(d.handleIn[i]), ho = root.TransformVector(d.handleOut[i]);
            // Handles are flattened in world space, so the curve stays level between dots. They
            // are then converted back to local space.
            hi.y = 0f;
            ho.y = 0f;
            d.SetHandles(i, root.InverseTransformVector(hi), root.InverseTransformVector(ho));
        }

        Edited(d);
        if (optionBar != null)
            optionBar.SyncFromTool();
        Say("Track: leveled - " + n + " dots at one height" + (off > 0 ? " (" + off + " off the model: no wall beside them at that height)" : "") + ". Ctrl+Z undoes it.");
    }

    public void ReverseSelected()
    {
        if (selected == null)
        {
            Say("Track: select a path first, then Reverse runs the brush the other way along it.");
            return;
        }

        selected.Reverse();
        // Reversing mirrors the indices, so the selected dot stays on the same point: in five
        // dots, dot 1 becomes dot 3.
        if (selectedDot >= 0)
            selectedDot = selected.Count - 1 - selectedDot;
        Edited(selected);
        Say("Track: reversed - the brush now runs the other way along the path.");
    }

    public void DeleteSelected()
    {
        if (selected == null)
        {
            Say("Track: select a path first to delete it.");
            return;
        }

        // The path is captured now because the dialog may confirm many frames later, when
        // selection may point somewhere else. The selection is cleared only if it is still this
        // same path.
        RibbonPathData doomed = selected;                  // the confirm may fire on any later frame
        VisualElement rootElement = uiDocument != null ? uiDocument.rootVisualElement : null;
        VisualElement host = rootElement != null ? (rootElement.Q("app") ?? rootElement) : null;
        DestructiveConfirmDialog.Show(host, "Delete this\ntrack?",
            "\"" + doomed.Label() + "\" and its layers (" + (string.IsNullOrEmpty(doomed.layerName) ? "not painted yet" : doomed.layerName) + ") will be removed from every channel.",
            "Delete", () =>
        {
            if (baker != null)
                baker.RemoveLayersOf(doomed);
            if (object.ReferenceEquals(selected, doomed))
            {
                selected = null;
                selectedDot = -1;
                placing = false;
            }

            if (store != null)
                store.Remove(doomed);
            if (undo != null)
                undo.Record();
            if (optionBar != null)
                optionBar.SyncFromTool();
            Say("Track: deleted. Ctrl+Z brings it back.");
        }, null);
    }

    /// <summary>The tint swatch: seeds the brush colour from the path, opens the colour panel
    /// and arms the watcher; the next brush colour change sets the path's tint.</summary>
    public void OpenTintPicker()
    {
        if (paintEngine != null)
        {
            // The tint is pushed into the brush with suppressColorEcho set, so OnBrushColorSet
            // ignores the echo of its own write.
            suppressColorEcho = true;
            paintEngine.SetBrushColorFromTool(Current.tint);
            suppressColorEcho = false;
        }

        tintPickArmed = true;
        ColorSwatchController cs = Object.FindObjectOfType<ColorSwatchController>(true);
        if (cs != null)
            cs.Open();

        RibbonBrush brush = CurrentBrush();
        if (brush != null && !brush.Has(PaintChannel.Albedo) && !Current.colorFill)
            Say("Track: this brush has no color strip - light the Color chip (top left of the viewport) and the track is filled with this tint.");
    }

    void OnBrushColorSet(Color c)
    {
        if (!active || suppressColorEcho || !tintPickArmed)
            return;
        Color cur = Current.tint;
        // A colour change within 0.002 per channel of the current tint is ignored, so re-sending
        // the same colour does not rebake.
        if (Mathf.Abs(cur.r - c.r) < 0.002f && Mathf.Abs(cur.g - c.g) < 0.002f && Mathf.Abs(cur.b - c.b) < 0.002f)
            return;
        Apply(delegate (RibbonPathData d) { d.tint = new Color(c.r, c.g, c.b, 1f); });
    }

    /// <summary>Load strip: any map of a PBR set loads the whole set, an .mpbr material pack
    /// loads its maps, a plain image becomes the Color strip. Installed as a brush folder when
    /// possible, else loaded for this session only.</summary>
    public void ImportStrip()
    {
        if (library == null)
            return;
        library.EnsureLoaded();
        string[] fileFilter = new string[ImageFileExtensions.All.Length + 1];
        Array.Copy(ImageFileExtensions.All, fileFilter, ImageFileExtensions.All.Length);
        fileFilter[fileFilter.Length - 1] = "mpbr";        // the material pack file
        ExtensionFilter[] filters = new[] {
            new ExtensionFilter("Images and material packs", fileFilter),
            new ExtensionFilter("All Files", new[] { "*" }) };
        var picked = NativeDialogs.OpenFilePanel("Track strip (any map of a PBR set loads the whole set; an .mpbr loads its maps; a plain image is its Color, with Height from its gray)",
            ImageDialogFolder.Start(), filters, false);
        if (picked == null || picked.Count == 0 || !picked[0].HasData)
            return;

        string one = picked[0].Name;
        string folder = RibbonStripInstaller.Install(one);
        Debug.Log("[RibbonPath] Load strip: " + one + "\n" + RibbonStripInstaller.lastReport);
        // A strip that cannot be installed as a folder is loaded from the file for this session
        // only. A material pack has no such fallback.
        RibbonBrush brush = folder.Length > 0 ? library.LoadOneFolder(folder) : null;
        bool saved = brush != null;
        if (brush == null)
        {
            if (RibbonStripInstaller.IsPack(one))
            {
                Say("Track: that material pack could not be loaded (" + RibbonStripInstaller.lastReport.Trim() + ").");
                return;
            }

            brush = RibbonBrushSetLoader.LoadSet(one, library.transform);
            if (brush == null)
            {
                Say("Track: that image could not be read. PNG and JPG strips work.");
                return;
            }

            library.Register(brush);
        }

        Debug.Log("[RibbonPath] Load image: " + brush.brushName + "\n" + RibbonBrushSetLoader.lastReport);
        SetBrush(brush.brushName);
        Texture2D pic = brush.ReferenceTexture();
        Say("Track: \"" + brush.brushName + "\" loaded (" + (pic != null ? pic.width + " x " + pic.height + ", " : "") + RibbonBrushSetLoader.StripList(brush) + ")" + (saved ? "." : " - could not save it as a brush folder, so it will not come back after a restart."));
    }

    /// <summary>Load stamp: a PNG (transparent background) or any picture, used whole along
    /// the path. Installed as a brush folder under the user brushes folder, then loaded the
    /// same way the built-ins load at boot.</summary>
    public void ImportStamp()
    {
        if (library == null)
            return;
        library.EnsureLoaded();
        FilePicker.Open("Track stamp graphic (PNG with transparency, or a picture on a plain background)",
            ImageDialogFolder.Start(), ImageFileExtensions.Filters(), false,
            delegate (List<string> paths) { if (paths.Count > 0) ImportStampFile(paths[0]); });
    }

    public void ImportStampFile(string picked)
    {
        if (library == null)
            return;
        string folder = RibbonStampImporter.MakeStampFolder(picked);
        Debug.Log("[RibbonPath] Load stamp: " + picked + "\n" + RibbonStampImporter.lastReport);
        if (folder.Length == 0)
        {
            Say("Track: that picture could not be made a stamp (" + RibbonStampImporter.lastReport.Trim() + ").");
            return;
        }

        RibbonBrush brush = RibbonBrushLoader.LoadFolder(folder, library.transform);
        if (brush == null)
        {
            Say("Track: the stamp brush was written but could not be read back from " + folder + ".");
            return;
        }

        library.Register(brush);
        SetBrush(brush.brushName);
        Texture2D pic = brush.ReferenceTexture();
        Say("Track: stamp \"" + brush.brushName + "\" loaded" + (pic != null ? " (" + pic.width + " x " + pic.height + ")" : "") + ". The corner chips decide what it writes (Color, Metal, Rough, AO, Height, Normal, Opacity)" + (brush.tintable ? "; one color, so Color paints the chip color" : "; Color paints the picture") + ". Width = size, Options > Tiling > Count = how many.");
    }

    /// <summary>Reload: rescans the user brushes folder. Paths keep their brush and rebake.</summary>
    public void ReloadBrushes()
    {
        if (library == null)
            return;
        library.Reload();
        if (store != null)
            for (int i = 0; i < store.items.Count; i++)        // make every curve re-bake with the new maps
                if (store.items[i] != null)
                    store.items[i].revision++;
        if (optionBar != null)
            optionBar.SyncFromTool();
        Say("Track: " + library.userBrushesLoaded + " brush folder" + (library.userBrushesLoaded == 1 ? "" : "s") + " loaded from " + RibbonBrushLibrary.UserFolder());
    }

    /// <summary>Opens the user brushes folder in the OS file manager, creating it first.</summary>
    public void RevealBrushFolder()
    {
        string folder = RibbonBrushLibrary.UserFolder();
        try
        {
            // A failure to create the folder is swallowed, and the reveal is still attempted.
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }
        catch (Exception) { }

        RevealInFileBrowser.Show(folder);
        Say("Track: one folder per brush goes in " + folder + " - strips named _height, _normal, _mask, _rough, _metal, _ao, _color.");
    }

    /// <summary>Finish the path whose dots are being added; a path of one dot is dropped.</summary>
    public void FinishPlacing()
    {
        if (!placing)
            return;
        placing = false;
        // A path with fewer than two dots cannot make a track, so finishing removes it from the
        // store.
        if (selected != null && selected.Count < 2)
        {
            RibbonPathData d = selected;
            selected = null;
            selectedDot = -1;
            if (store != null)
                store.Remove(d);
            Say("Track: a path needs at least two dots - dropped. Click the model to start again.");
        }
        else if (selected != null)
        {
            Say("Track: path done. Drag dots to reshape it, the end handles to set where the track runs, the diamond to slide it.");
        }

        if (optionBar != null)
            optionBar.SyncFromTool();
    }

    /// <summary>Copies the Steep filter's state into the draft and, after the first sync, into
    /// the selected path.</summary>
    public void SyncSteep()
    {
        if (brushAngle == null)
            brushAngle = Object.FindObjectOfType<BrushAngleCutoff>(true);
        if (brushAngle == null)
            return;
        bool enabled = brushAngle.cutoffEnabled;
        float angle = brushAngle.maxAngleDegrees;
        if (steepSeen && enabled == seenSteepOn && Mathf.Approximately(angle, seenSteepAngle))
            return;
        // On the first sync only the draft takes the Steep state. The selected path keeps its own
        // state until the filter actually changes.
        bool first = !steepSeen;
        steepSeen = true;
        seenSteepOn = enabled;
        seenSteepAngle = angle;

        next.steepSkip = enabled;
        next.steepAngle = angle;
        if (first || selected == null)
            return;
        if (selected.steepSkip == enabled && Mathf.Approximately(selected.steepAngle, angle))
            return;
        selected.steepSkip = enabled;
        selected.steepAngle = angle;
        Edited(selected);
        Say(enabled
            ? "Track: steep sides skipped (max " + Mathf.RoundToInt(angle) + " deg) - the track stays on the faces it reaches without climbing."
            : "Track: steep sides kept - the track paints every face under it.");
    }

    // ---- editing plumbing ----

    void Edited(RibbonPathData d)
    {
        if (store != null)
            store.Changed(d);
        lastEditTime = Time.unscaledTime;
        channelRetries = 0;
    }

    // ---- per-frame work ----

    void Update()
    {
        if (!active)
            return;
        SyncSteep();
        if (overlay != null)
            overlay.MarkDirty();

        // While a modal window owns the pointer, input and drags are dropped but dirty tracks
        // still bake.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick)
        {
            pressLive = false;
            dragKind = DragNone;
            ProcessBakes();
            return;
        }

        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        if (cam == null || root == null)
        {
            pressLive = false;
            dragKind = DragNone;
            return;
        }

        Keyboard kb = Keyboard.current;
        if (kb != null && !TextFieldHasFocus())
        {
            if (kb.escapeKey.wasPressedThisFrame)
            {
                if (placing)
                    FinishPlacing();
                else if (selectedDot >= 0)
                {
                    selectedDot = -1;
                    if (optionBar != null)
                        optionBar.SyncFromTool();
                }
                else if (selected != null)
                {
                    selected = null;
                    if (optionBar != null)
                        optionBar.SyncFromTool();
                }
            }

            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                if (placing)
                    FinishPlacing();
            }

            if (kb.hKey.wasPressedThisFrame && !placing && dragKind == DragNone && selected != null && selectedDot >= 0 && !kb.ctrlKey.isPressed && !kb.altKey.isPressed)
                ToggleHandles();

            if (kb.deleteKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame)
            {
                if (dragKind == DragNone)
                {
                    // A dot can be deleted only while the path keeps more than the minimum: two
                    // dots for an open path, three for a loop.
                    int keep = selected != null && selected.closed ? 3 : 2; // a loop never goes below three dots
                    if (selected != null && selectedDot >= 0 && selected.Count > keep)
                    {
                        selected.RemovePoint(selectedDot);
                        selectedDot = -1;
                        Edited(selected);
                        Say("Track: dot removed.");
                    }
                    else if (selected != null && selectedDot >= 0)
                    {
                        Say("Track: a path keeps at least " + keep + " dots. The trash on the bar removes the whole path.");
                    }
                    else if (selected != null && !placing)
                    {
                        DeleteSelected();
                    }
                }
            }
        }

        HandlePointer(cam, root);
        ProcessBakes();
    }

    /// <summary>Rebakes every dirty track; once the pointer is up and edits have been idle for
    /// commitIdleSeconds, commits the channel layers.</summary>
    public void ProcessBakes()
    {
        if (store == null || baker == null)
            return;
        Transform root = ModelRoot();
        if (root == null)
            return;
        for (int i = 0; i < store.items.Count; i++)
        {
            RibbonPathData d = store.items[i];
            if (d == null || d.revision == d.bakedRevision)
                continue;
            // A path of a single dot that is still being placed is not baked yet. FinishPlacing
            // drops such a path if the user stops there.
            if (placing && object.ReferenceEquals(d, selected) && d.Count < 2)
                continue;
            RibbonPathCurve c = GetCurve(d);
            baker.Bake(d, c, root, false);
            bakesThisSession++;
            lastEditTime = Time.unscaledTime;
            // While the baker reports pending channel layers, bakedRevision is left behind, so the
            // path is baked again next frame. The retry count stops this after maxChannelRetries,
            // and Edited resets it to zero on every new edit.
            if (baker.pendingChannels && channelRetries < maxChannelRetries)
            {
                // Channel layers still pending: keep the path dirty and retry
                channelRetries++;
                continue;
            }

            d.bakedRevision = d.revision;
            if (optionBar != null && object.ReferenceEquals(d, selected))
                optionBar.SyncReadouts();
        }

        // Layers are committed only once the pointer is up and no edit or bake has happened for
        // commitIdleSeconds. A whole drag therefore lands as one undo step and not one per frame.
        if (!(PointerInput.HasDevice() && PointerInput.IsPressed()) && baker.HasUncommitted() && Time.unscaledTime - lastEditTime > commitIdleSeconds)
            FlushCommit();
    }

    public void FlushCommit()
    {
        if (store == null || baker == null || !baker.HasUncommitted())
            return;
        Transform root = ModelRoot();
        for (int i = 0; i < store.items.Count; i++)
        {
            RibbonPathData d = store.items[i];
            if (d != null && baker.HasUncommitted(d))
                baker.Bake(d, GetCurve(d), root, true);
        }

        if (undo != null)
            undo.Record();                                 // one track stroke on the Ctrl+Z stack
    }

    void HandlePointer(Camera cam, Transform root)
    {
        if (!PointerInput.HasDevice())
            return;
        Vector2 pos = PointerInput.Position();
        pos = ConstrainToAxis(cam, root, pos);
        cursorScreen = pos;
        Vector3 surf;
        Vector3 refN;
        cursorOnModel = Raycast(cam, pos, out surf, out refN);
        floatCursor = !cursorOnModel && RibbonPathAirDot.CtrlHeld();

        // Orbit/pan owns the pointer while the camera is navigating.
        bool navBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        Mouse mouse = Mouse.current;
        if (mouse != null)
        {
            if (mouse.rightButton.wasPressedThisFrame)
            {
                // Right-click finishes placement on the model, like Escape / Enter
                rightArmed = placing && !IsPointerOverUI(pos);
                rightPressScreen = pos;
            }

            if (rightArmed)
            {
                // right-drag is orbit camera - disarm past the finish-click slop
                if ((pos - rightPressScreen).magnitude > finishClickPixels)
                    rightArmed = false;
            }

            if (mouse.rightButton.wasReleasedThisFrame)
            {
                bool fin = rightArmed && placing;
                rightArmed = false;
                if (fin)
                {
                    FinishPlacing();
                    pressLive = false;
                    dragKind = DragNone;
                    return;
                }
            }
        }

        if (PointerInput.WasPressedThisFrame())
        {
            pressLive = false;
            offModelArmed = false;
            floatArmed = false;
            dragKind = DragNone;
            // Presses during navigation, over the UI, in the camera's magic area or with a
            // navigation modifier held are left to the camera and the UI.
            if (navBusy || IsPointerOverUI(pos) || (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) || PointerInput.NavModifierHeld())
                return;
            BlurTextField();    // a press in the viewport lets go of focused text fields
            // Any viewport press disarms the tint pick, so a later unrelated colour change does
            // not retint the path.
            tintPickArmed = false;
            pressLive = true;
            pressScreen = pos;
            lastFreehandScreen = pos;
            freehandUsed = false;
            OnPress(cam, root, pos);
            return;
        }

        if (!pressLive)
            return;

        if (PointerInput.IsPressed())
        {
            OnDrag(cam, root, pos);
            return;
        }

        pressLive = false;
        if (floatArmed)                                    // Ctrl press off the model
        {
            floatArmed = false;
            // A Ctrl press off the model makes a floating dot only if released within
            // finishClickPixels. A longer move is treated as a drag and ignored.
            if ((pos - pressScreen).magnitude <= finishClickPixels)
            {
                PlaceFloatingDot(cam, root, pos);
                dragKind = DragNone;
                dragDot = -1;
                lastEditTime = Time.unscaledTime;
                if (optionBar != null)
                    optionBar.SyncFromTool();
                return;
            }
        }

        if (offModelArmed)
        {
            offModelArmed = false;
            if (placing)
            {
                if ((pos - pressScreen).magnitude <= finishClickPixels)
                {
                    FinishPlacing();
                    dragKind = DragNone;
                    dragDot = -1;
                    if (optionBar != null)
                        optionBar.SyncFromTool();
                    return;
                }
            }
        }

        // Freehand press-drag-release ends the path: release means "done", not "press again".
        if (dragKind == DragPlace && freehandUsed && selected != null && selected.Count >= 2)
            FinishPlacing();
        dragKind = DragNone;
        dragDot = -1;
        tangentDot = -1;
        lastEditTime = Time.unscaledTime;
        if (optionBar != null)
            optionBar.SyncFromTool();
    }

    /// <summary>Existing dots, tips and handles are tried before a new dot is made, so presses
    /// near them grab them.</summary>
    void OnPress(Camera cam, Transform root, Vector2 pos)
    {
        Vector3 surf, refN;
        bool onModel = Raycast(cam, pos, out surf, out refN);

        // Double-click on the same dot of the selected path toggles it Sharp. This must run
        // before the press would start a drag of its own.
        if (!placing && selected != null)
        {
            int pd = PickDot(cam, root, selected, pos);             // -1 = off-dot press: the next click restarts
            float now = Time.unscaledTime;
            // A double-click means the same dot of the same path, pressed again within
            // doubleClickSeconds and doubleClickPixels. Setting lastDotPressed to -1 afterwards
            // stops a third click from toggling the dot straight back.
            if (pd >= 0 && pd == lastDotPressed && object.ReferenceEquals(selected, lastDotPressPath)
                && now - lastDotPressTime <= doubleClickSeconds && (pos - lastDotPressPos).magnitude <= doubleClickPixels)
            {
                lastDotPressed = -1;
                selectedDot = pd;
                dragKind = DragNone;
                pressLive = false;
                ToggleSharpDot();
                return;
            }

            lastDotPressed = pd;
            lastDotPressPath = selected;
            lastDotPressTime = now;
            lastDotPressPos = pos;
        }
        else
        {
            lastDotPressed = -1;
        }

        if (placing && selected != null)
        {
            int di = PickDot(cam, root, selected, pos);
            // While placing, a press on the first dot closes the path only from three dots up.
            // With fewer dots, the press falls through to the drag and last-dot rules below.
            if (di == 0 && selected.Count >= 3)
            {
                // A press on the first dot closes the path into a loop.
                selected.closed = true;
                selected.spanStart = 0f;
                selected.spanEnd = 1f;                       // the whole course: a half loop has no joint
                Edited(selected);
                FinishPlacing();
                Say("Track: closed into a loop. The pattern takes a whole number of tiles so it meets itself.");
                pressLive = false;
                return;
            }

            // A press on the last dot finishes the path. With a single dot, index 0 fails the
            // Count >= 2 test and starts a drag instead.
            if (di >= 0 && selected.Count >= 2 && di == selected.Count - 1)
            {
                FinishPlacing();
                pressLive = false;
                return;
            }

            if (di >= 0)
            {
                BeginDotDrag(di);
                return;
            }

            // A new dot is cast through the stay-on-surface helper, anchored on the last dot that
            // is not floating. This keeps the chain on the surface it came from.
            if (selected.Count > 0 && RefDot(root, selected, selected.Count - 1, -1, false, out Vector3 anchorW, out Vector3 anchorN))
                onModel = RaycastFrom(cam, pos, true, anchorW, anchorN, out surf, out refN);

            if (!onModel)
            {
                // Ctrl off the model arms a floating dot; otherwise a click there finishes.
                if (RibbonPathAirDot.CtrlHeld())
                    floatArmed = true;
                else
                    offModelArmed = true;
                dragKind = DragNone;
                return;
            }

            // The path's corner default, flipped by Ctrl for this dot.
            bool sharpOn = selected.sharpCorners != PathAngleSnap.CtrlHeld();
            selected.AddPoint(ToLocal(root, surf), ToLocalDir(root, refN), sharpOn);
            selectedDot = selected.Count - 1;
            dragKind = DragPlace;
            Edited(selected);
            if (selected.Count == 2)
                Say("Track: keep clicking to add dots (Ctrl+click = " + (selected.sharpCorners ? "a smooth bend" : "a sharp corner") + ", Shift = level on X / Y). Click the last dot or press Enter to finish; click the first dot to close a loop.");
            return;
        }

        if (selected != null)
        {
            int ti, tside;
            float distTip;
            // A tangent tip wins only when it lies nearer than any dot. A tip sitting over its own
            // dot therefore does not steal the dot's press.
            if (PickTangent(cam, root, pos, out ti, out tside, out distTip) && distTip < DotDistance(cam, root, selected, pos))
            {
                BeginTangentDrag(root, ti, tside);
                return;
            }

            RibbonPathCurve curve = GetCurve(selected);
            int handle = PickHandle(cam, selected, curve, pos);
            int hdot = PickDot(cam, root, selected, pos);
            // When a handle and a dot overlap, the choice waits until the drag direction decides
            // it. Shift forces a dot drag.
            if (handle != DragNone && hdot >= 0)
            {
                if (PointerInput.ShiftHeld())
                {
                    BeginDotDrag(hdot);
                    return;
                }

                dragKind = DragPending;
                pendingHandle = handle;
                pendingDot = hdot;
                selectedDot = hdot;
                return;
            }

            if (handle != DragNone)
            {
                BeginHandleDrag(handle, cam, curve, pos);
                return;
            }

            if (hdot >= 0)
            {
                BeginDotDrag(hdot);
                if (optionBar != null)
                    optionBar.SyncFromTool();
                return;
            }

            int sample;
            if (PickCurve(cam, curve, pos, out sample))
            {
                // A loop has as many segments as dots, and an open path has one less. The sample's
                // control parameter is floored and clamped to a valid segment, and the new dot is
                // inserted after that segment's first dot.
                int loops = selected.LoopsAsCurve ? selected.Count : selected.Count - 1;
                int seg = Mathf.Clamp(Mathf.FloorToInt(curve.ctrlParam[sample]), 0, Mathf.Max(0, loops - 1));
                Vector3 ip = curve.pos[sample];
                Vector3 inrm = curve.nrm[sample];
                // The inserted dot snaps to the surface unless the curve is mirrored or the press
                // was off the model. Otherwise it stays at the curve sample.
                if (!curve.mirrored && onModel && RaycastFrom(cam, pos, true, curve.pos[sample], curve.nrm[sample], out Vector3 onP, out Vector3 onN))
                {
                    ip = onP;
                    inrm = onN;
                }

                selected.InsertPoint(seg + 1, ToLocal(root, ip), ToLocalDir(root, inrm));
                if (selected.sharpCorners != PathAngleSnap.CtrlHeld())
                    selected.SetSharp(seg + 1, true);
                Edited(selected);
                BeginDotDrag(seg + 1);
                Say("Track: dot added. Drag it to reshape the path; Delete removes it.");
                return;
            }
        }

        if (store != null)
        {
            // Other paths are tried from the last one in the store down, so the path added most
            // recently wins where paths overlap.
            for (int i = store.items.Count - 1; i >= 0; i--)
            {
                RibbonPathData d = store.items[i];
                if (d == null || d == selected)
                    continue;
                int hd = PickDot(cam, root, d, pos);
                bool onCurve = hd < 0 && PickCurve(cam, GetCurve(d), pos, out int unused);
                if (hd >= 0 || onCurve)
                {
                    Select(d);
                    if (hd >= 0)
                        BeginDotDrag(hd);
                    else
                        pressLive = false;
                    return;
                }
            }
        }

        if (!onModel)
        {
            // Nothing to select and off the model: with nothing selected, arm the click
            // that makes a floating first dot
            if (selected == null)
                floatArmed = true;
            dragKind = DragNone;
            return;
        }

        // A press on empty model with a path selected only deselects it. A new path starts only on
        // a press made with nothing selected.
        if (selected != null)
        {
            Select(null);
            pressLive = false;
            return;
        }

        StartNewPath(root, surf, refN, false);
        dragKind = DragPlace;
    }

    /// <summary>Shift axis lock for the pointer: a dragged dot locks at the dot, a freehand drag
    /// at the press point, and placing at the last dot. Locked or not, the returned screen
    /// position is the one to use.</summary>
    public Vector2 ConstrainToAxis(Camera cam, Transform root, Vector2 pos)
    {
        axisLocked = false;
        if (angleSnap == null)
            angleSnap = PathAngleSnap.For(gameObject);
        angleSnap.Clear();
        if (!pressLive)
            angleSnap.EndDrag();
        if (cam == null || root == null || selected == null || !PointerInput.ShiftHeld())
            return pos;
        Vector2 outPos = pos;
        // Each drag kind gets its own snap key. A dot drag uses 1000 plus the dot index, so each
        // dot keeps its own snap state and does not clash with the key 1 used by freehand.
        if (pressLive && dragKind == DragDot && dragDot >= 0 && dragDot < selected.Count)
            outPos = angleSnap.ConstrainDrag(DragDot * 1000 + dragDot,
                PathAngleSnap.ScreenOf(cam, NotesProjection.ModelLocalToWorld(root, selected.points[dragDot])), pos);
        else if (pressLive && placing && dragKind == DragPlace)
            outPos = angleSnap.ConstrainDrag(1, pressScreen, pos);
        else if (!pressLive && placing && shiftAxisLockWhilePlacing && selected.Count > 0)
            outPos = angleSnap.Constrain(cam, NotesProjection.ModelLocalToWorld(root, selected.points[selected.Count - 1]), pos);

        axisLocked = angleSnap.locked;
        if (axisLocked)
        {
            axisAnchorScreen = angleSnap.anchorScreen;
            // The lock counts as the X axis when the snapped angle is within about 25.8 degrees of
            // horizontal, where |cos| is above 0.9.
            axisIsX = Mathf.Abs(Mathf.Cos(angleSnap.snappedAngle * Mathf.Deg2Rad)) > 0.9f;
        }

        return outPos;
    }

    /// <summary>Ctrl-click off the model: a floating dot in the air. While a path is being
    /// placed it joins the path; otherwise a new path starts there with this single dot.</summary>
    void PlaceFloatingDot(Camera cam, Transform root, Vector2 pos)
    {
        if (cam == null || root == null)
            return;
        bool hasRef = false;
        Vector3 refW = Vector3.zero, refN = Vector3.up;
        if (placing && selected != null && selected.Count > 0)
            hasRef = RefDot(root, selected, selected.Count - 1, -1, false, out refW, out refN)
                || RefDot(root, selected, selected.Count - 1, -1, true, out refW, out refN);
        if (!RibbonPathAirDot.Place(cam, pos, Raycast, root, hasRef, refW, refN, out Vector3 worldPos, out Vector3 worldNormal))
            return;
        if (placing && selected != null)
        {
            selected.AddPoint(ToLocal(root, worldPos), ToLocalDir(root, worldNormal), selected.sharpCorners, true);
            selectedDot = selected.Count - 1;
            Edited(selected);
            Say("Track: floating dot placed off the model. Keep clicking; click the last dot or press Enter to finish.");
        }
        else
        {
            StartNewPath(root, worldPos, worldNormal, true);
            Say("Track: first dot placed OFF the model - the track starts in the air and shows from where it runs onto the mesh. Click the model to lead it on; Ctrl+click off the model for another floating dot.");
        }
    }

    /// <summary>The first non-floating dot from index on, walking by step - or the dot at index
    /// itself (anyDot): its world position and normal, as a RaycastFrom anchor.</summary>
    static bool RefDot(Transform root, RibbonPathData d, int index, int step, bool anyDot, out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero;
        normal = Vector3.up;
        if (d == null || d.Count == 0 || index < 0 || index >= d.Count)
            return false;
        int j = -1;
        if (anyDot)
            j = index;
        else
            for (int i = index; i >= 0 && i < d.Count; i += step)
                if (!d.IsFloating(i))
                {
                    j = i;
                    break;
                }

        if (j < 0)
            return false;
        world = NotesProjection.ModelLocalToWorld(root, d.points[j]);
        Vector3 n = root.TransformDirection(j < d.normals.Count ? d.normals[j] : Vector3.up);
        normal = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        return true;
    }

    void OnDrag(Camera cam, Transform root, Vector2 pos)
    {
        switch (dragKind)
        {
            case DragDot:
            {
                if (selected == null || dragDot < 0 || dragDot >= selected.Count)
                    return;
                Vector3 world;
                Vector3 rayNormal;
                // A dragged dot anchors on its nearest earlier dot that is not floating, or
                // failing that on the nearest later one.
                bool hasRef = RefDot(root, selected, dragDot - 1, -1, false, out Vector3 p0, out Vector3 n0)
                    || RefDot(root, selected, dragDot + 1, 1, false, out p0, out n0);
                bool hit = RaycastFrom(cam, pos, hasRef, p0, n0, out world, out rayNormal);
                if (!hit)
                {
                    // Off the model the dragged dot becomes a floating dot.
                    bool hasRefAny = RefDot(root, selected, dragDot - 1, -1, false, out Vector3 p1, out Vector3 n1)
                        || RefDot(root, selected, dragDot + 1, 1, false, out p1, out n1)
                        || RefDot(root, selected, dragDot, 1, true, out p1, out n1);
                    if (!RibbonPathAirDot.Place(cam, pos, Raycast, root, hasRefAny, p1, n1, out world, out rayNormal))
                        return;
                }

                // The dot is marked floating exactly when the surface cast missed.
                selected.SetPoint(dragDot, ToLocal(root, world), ToLocalDir(root, rayNormal), !hit);
                Edited(selected);
                return;
            }

            case DragPlace:
            {
                if (selected == null)
                    return;
                // A freehand stroke begins only once the pointer is dragStartPixels from the
                // press. After that a dot is added every freehandSpacingPixels.
                if (!freehandUsed && (pos - pressScreen).magnitude < dragStartPixels)
                    return;
                if ((pos - lastFreehandScreen).magnitude < freehandSpacingPixels)
                    return;
                Vector3 world;
                Vector3 rayNormal;
                Vector3 refW = Vector3.zero, refN = Vector3.up;
                // The new dot chains off the last non-floating dot.
                bool refOk = selected.Count > 0 && RefDot(root, selected, selected.Count - 1, -1, false, out refW, out refN);
                if (!RaycastFrom(cam, pos, refOk, refW, refN, out world, out rayNormal))
                    return;
                freehandUsed = true;
                lastFreehandScreen = pos;
                selected.AddPoint(ToLocal(root, world), ToLocalDir(root, rayNormal), false);
                selectedDot = selected.Count - 1;
                Edited(selected);
                return;
            }

            case DragStart:
            case DragEnd:
            case DragSlide:
                DragHandle(cam, pos);
                return;

            case DragTangent:
                DragTangentTip(cam, root, pos);
                return;

            case DragPending:
            {
                if ((pos - pressScreen).magnitude < dragStartPixels)
                    return;
                ResolvePending(cam);
                // Once the pending press is resolved, the same frame's motion is applied at once
                // under the new drag kind. A press that is still pending is not re-entered.
                if (dragKind != DragPending)
                    OnDrag(cam, root, pos);
                return;
            }
        }
    }

    /// <summary>A press on a handle over a dot, turned into a drag: DragIsAlongHandle decides
    /// handle drag vs dot drag.</summary>
    public void ResolvePending(Camera cam)
    {
        RibbonPathCurve c = selected != null ? GetCurve(selected) : null;
        if (selected == null || pendingDot < 0 || pendingDot >= selected.Count)
        {
            dragKind = DragNone;
            return;
        }

        Vector2 now = PointerInput.Position();
        // The handle drag starts from the press point, not from the current pointer, so the
        // distance already dragged is not lost.
        if (c != null && c.Usable && DragIsAlongHandle(cam, c, now))
            BeginHandleDrag(pendingHandle, cam, c, pressScreen);
        else
            BeginDotDrag(pendingDot);
        pendingDot = -1;
    }

    bool DragIsAlongHandle(Camera cam, RibbonPathCurve c, Vector2 now)
    {
        Vector2 move = now - pressScreen;
        if (move.sqrMagnitude < 0.0001f)
            return false;
        float a0, a1, mid;
        HandleArcs(selected, c, out a0, out a1, out mid);
        float arc = pendingHandle == DragStart ? a0 : (pendingHandle == DragEnd ? a1 : mid);
        float total = c.length;
        // The curve tangent is sampled 1% of the length on each side of the handle, with a floor
        // of 1e-5 so a tiny curve still gives two distinct points.
        float step = Mathf.Max(1e-5f, total * 0.01f);
        Vector3 pa, pb, t, n;
        c.Evaluate(Mathf.Clamp(arc - step, 0, total), out pa, out t, out n);
        c.Evaluate(Mathf.Clamp(arc + step, 0, total), out pb, out t, out n);
        Vector3 spa = cam.WorldToScreenPoint(pa);
        Vector3 spb = cam.WorldToScreenPoint(pb);
        if (spa.z <= 0f || spb.z <= 0f)
            return false;
        var tangent = new Vector2(spb.x - spa.x, spb.y - spa.y);
        if (tangent.sqrMagnitude < 1e-6f)
            return false;
        float c01 = Vector2.Dot(move.normalized, tangent.normalized);
        // The drag counts as along the handle when the |cos| between the drag and the curve's
        // screen tangent reaches alongCurveCos. The default of 0.7 means within about 45 degrees
        // either way.
        if (Mathf.Abs(c01) < alongCurveCos)
            return false;
        // On an open curve, a drag past an end in the direction of that end cannot move the handle
        // further. Such a drag is handed to the dot instead.
        if (!c.closed && arc <= step * 0.5f && c01 < 0f)
            return false;
        if (!c.closed && arc >= total - step * 0.5f && c01 > 0f)
            return false;
        return true;
    }

    void StartNewPath(Transform root, Vector3 wp, Vector3 wn, bool floating)
    {
        EnsureNextBrush();
        var d = next.Clone();
        d.points.Clear();
        d.normals.Clear();
        d.sharp.Clear();
        d.closed = false;
        d.spanStart = 0f;
        d.spanEnd = 1f;
        d.layerName = "";
        // Each new path gets its own random seed from 1 up to just below int.MaxValue. Clones of
        // the draft therefore do not share one.
        d.seed = UnityEngine.Random.Range(1, int.MaxValue);
        // Ctrl held on the first click makes the whole path sharp-cornered by default.
        d.sharpCorners = PathAngleSnap.CtrlHeld();
        d.AddPoint(ToLocal(root, wp), ToLocalDir(root, wn), d.sharpCorners, floating);
        if (store != null)
            store.Add(d);
        selected = d;
        selectedDot = 0;
        placing = true;
        if (optionBar != null)
            optionBar.SyncFromTool();
        Say(d.sharpCorners
            ? "Track: SHARP-CORNER path (Ctrl on the first click) - every dot you add is a corner (Ctrl+click = a smooth bend). Click to add more; click the last dot or press Enter to finish."
              : "Track: first dot placed. Click to add more (or drag to draw them); click the last dot, press Enter, right-click or click off the model to finish. Ctrl+click off the model = a floating dot.");
    }

    public void Select(RibbonPathData d)
    {
        // Selecting some other path while placing finishes the path being placed first. That can
        // drop it if it has a single dot.
        if (placing && !object.ReferenceEquals(d, selected))
            FinishPlacing();
        selected = d;
        selectedDot = -1;
        if (d != null)
        {
            // The selected path's brush, size and such become the draft, so the next click
            // continues the same look. The geometry is scrubbed from the copy.
            var grab = d.Clone();
            grab.points.Clear();
            grab.normals.Clear();
            grab.sharp.Clear();
            grab.closed = false;
            grab.sharpCorners = false;
            grab.layerName = "";
            // A Mecha line or a brush hidden from the menu is not carried into the draft: the
            // draft keeps its own brush, or the path's previous brush under tick marks.
            RibbonBrush purge = library != null ? library.Find(grab.brushName) : null;
            // The draft never picks up a Mecha line or a brush hidden from the menu. It keeps its
            // own brush, or for tick marks the path's previous plain brush.
            if (!string.IsNullOrEmpty(grab.mechaLine) || (purge != null && purge.hiddenFromMenu))
            {
                grab.mechaLine = "";
                grab.brushName = next.brushName;
                grab.fitMode = next.fitMode;
                grab.tiling = next.tiling;
                grab.width = next.width;
                grab.colorFill = next.colorFill;
                if (grab.tickMarks)
                {
                    RibbonBrush alt = library != null ? library.Find(grab.tickPrevBrush) : null;
                    if (alt != null && !alt.hiddenFromMenu)
                        grab.brushName = alt.brushName;
                    grab.fitMode = grab.tickPrevFit;
                    grab.tiling = grab.tickPrevTiling;
                    // If the previous brush is itself a Mecha line, is missing or is hidden, the
                    // tick fallback is reset to the brush the draft now holds.
                    if (!string.IsNullOrEmpty(grab.tickPrevMechaLine) || alt == null || alt.hiddenFromMenu)
                    {
                        grab.tickPrevMechaLine = "";             // fall back to the plain brush
                        grab.tickPrevBrush = grab.brushName;
                    }
                }
            }

            next = grab;
        }

        if (optionBar != null)
            optionBar.SyncFromTool();
        if (d != null)
            Say("Track: \"" + d.Label() + "\" selected. Drag dots, handles or the diamond; the bar changes the brush, width and tiling.");
    }

    void BeginDotDrag(int dot)
    {
        dragKind = DragDot;
        dragDot = dot;
        selectedDot = dot;
    }

    void BeginHandleDrag(int kind, Camera cam, RibbonPathCurve c, Vector2 pos)
    {
        dragKind = kind;
        pressArc = ArcFromScreen(cam, c, pos);
        pressSpanStart = selected.spanStart;
        pressSpanEnd = selected.spanEnd;
        pressSlide = selected.slide;
    }

    /// <summary>A closed loop joins itself and an exactly-full open span wraps, so
    /// sliding moves the whole pattern instead of shrinking the piece.</summary>
    public bool SlideMovesPattern(RibbonPathData d, RibbonPathCurve c)
    {
        if (d == null)
            return false;
        if (c != null && c.IsClosedLoop())
            return true;
        // An open span counts as full from 0.999 upward, which allows for float rounding after a
        // Fit or a loop reset.
        return (d.spanEnd - d.spanStart) >= 0.999f;
    }

    void DragHandle(Camera cam, Vector2 pos)
    {
        if (selected == null)
            return;
        RibbonPathCurve c = GetCurve(selected);
        if (c == null || !c.Usable)
            return;
        float total = c.length;
        float arc = ArcFromScreen(cam, c, pos);
        float minSpan = minSpanFraction * total;
        if (dragKind == DragSlide)
        {
            if (SlideMovesPattern(selected, c))
            {
                // The slide is the pattern's phase: one tile period of cursor travel
                // shifts the piece exactly one tile.
                var lay = RibbonPathBaker.PieceLayout(selected, CurrentBrush(), c, 0);
                float period = lay != null ? Mathf.Max(1e-6f, lay.Period) : total;
                float d = arc - pressArc;
                if (c.IsClosedLoop())
                {
                    // On a loop the drag delta is wrapped into half a lap either way, so crossing
                    // the seam reads as a short move and not as a near-full lap. With a length of
                    // 10, a raw delta of 9 becomes -1.
                    if (d > total * 0.5f) d -= total;
                    if (d < -total * 0.5f) d += total;
                }

                // Slide is measured in tiles, so cursor travel is divided by the tile period: with
                // a period of 0.2 and a drag of 0.5 along the arc, the slide drops by 2.5 tiles.
                // The minus sign makes the pattern follow the cursor.
                selected.slide = pressSlide - d / period;
                next.slide = selected.slide;            // the draft keeps the slide too
            }
            else
            {
                float width = pressSpanEnd - pressSpanStart;
                float ns = pressSpanStart + (arc - pressArc) / total;
                // A fixed-span slide keeps the span's width and clamps its start, so the piece
                // never runs past either end. With a width of 0.3 the start stays inside [0, 0.7].
                ns = Mathf.Clamp(ns, 0, Mathf.Max(0, 1f - width));
                selected.spanStart = ns;
                selected.spanEnd = ns + width;
            }
        }
        else if (dragKind == DragEnd)
        {
            float endArc = pressSpanStart * total;
            // The end handle cannot come closer than minSpan to the start fixed at press time.
            // With a length of 10 and the default fraction of 0.02, the end stays at least 0.2
            // along the arc past the start.
            selected.spanEnd = Mathf.Clamp(Mathf.Max(endArc + minSpan, arc) / total, 0, 1f);
        }
        else if (dragKind == DragStart)
        {
            float fixedEnd = pressSpanEnd * total;
            // The start mirrors the end rule: it stays at least minSpan before the end fixed at
            // press time. The Max(0, ...) keeps the clamp range valid on a very short curve.
            selected.spanStart = Mathf.Clamp(arc, 0, Mathf.Max(0, fixedEnd - minSpan)) / total;
        }

        Edited(selected);
    }

    /// <summary>Where the two handles and the diamond sit on the curve (arc distances).</summary>
    public void HandleArcs(RibbonPathData d, RibbonPathCurve c, out float a0, out float a1, out float mid)
    {
        float total = c != null ? c.length : 0f;
        a0 = Mathf.Clamp(d.spanStart * total, 0, total);
        a1 = Mathf.Clamp(d.spanEnd * total, 0, total);
        mid = (a0 + a1) * 0.5f;
        if (c != null && c.IsClosedLoop())
        {
            // On a loop the diamond follows the pattern's phase
            var lay = RibbonPathBaker.PieceLayout(d, library != null ? library.Find(d.brushName) : null, c, 0);
            float period = lay != null ? lay.Period : total;
            // On a loop the diamond stands where the pattern's phase puts it: half the length,
            // less slide times period, wrapped into [0, total). With a length of 10, a period of 2
            // and a slide of 1, it sits at 3.
            mid = total > 1e-6f ? Mathf.Repeat(total * 0.5f - d.slide * period, total) : 0f;
        }
    }

    int PickHandle(Camera cam, RibbonPathData d, RibbonPathCurve c, Vector2 pos)
    {
        if (d == null || c == null || !c.Usable || placing)
            return DragNone;
        float a0, a1, mid;
        HandleArcs(d, c, out a0, out a1, out mid);
        float best = handlePickPixels;
        int bestKind = DragNone;
        if (!c.IsClosedLoop())
        {
            // The end handle is tested before the start, so when the two coincide at equal
            // distance the end handle is grabbed. Loops have no end handles.
            TestHandle(cam, c, a1, pos, DragEnd, ref best, ref bestKind);
            TestHandle(cam, c, a0, pos, DragStart, ref best, ref bestKind);
        }
        TestHandle(cam, c, mid, pos, DragSlide, ref best, ref bestKind);
        return bestKind;
    }

    void TestHandle(Camera cam, RibbonPathCurve c, float arc, Vector2 pos, int kind, ref float best, ref int bestKind)
    {
        Vector3 p, t, n;
        c.Evaluate(arc, out p, out t, out n);
        Vector3 sp = cam.WorldToScreenPoint(p);
        if (sp.z <= 0f)
            return;
        float d = (new Vector2(sp.x, sp.y) - pos).magnitude;
        // Curves with airborne parts are tested without a surface normal and without the surface
        // check, so a handle in the air can still be picked.
        if (d < best && Visibility().IsVisible(cam, p, c.airborne > 0 ? Vector3.zero : n, c.airborne == 0))
        {
            best = d;
            bestKind = kind;
        }
    }

    /// <summary>Arc distance of the curve point nearest the screen position, found over the
    /// screen-projected segments; segments behind the camera are skipped.</summary>
    public float ArcFromScreen(Camera cam, RibbonPathCurve c, Vector2 pos)
    {
        if (c == null || c.Count < 2)
            return 0f;
        float bestD2 = float.MaxValue;
        float bestArc = 0f;
        // Segments with either end behind the camera are skipped, so geometry behind the view
        // cannot be picked.
        Vector3 prev = cam.WorldToScreenPoint(c.pos[0]);
        for (int i = 1; i < c.Count; i++)
        {
            Vector3 next = cam.WorldToScreenPoint(c.pos[i]);
            if (prev.z > 0f && next.z > 0f)
            {
                var m = new Vector2(prev.x, prev.y);
                var d = new Vector2(next.x, next.y) - m;
                float len2 = d.sqrMagnitude;
                // The projection is clamped to the segment. A segment shorter than 1e-3 pixels on
                // screen counts as its start point.
                float f = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(pos - m, d) / len2) : 0f;
                float diff = (pos - (m + d * f)).sqrMagnitude;
                if (diff < bestD2)
                {
                    bestD2 = diff;
                    bestArc = Mathf.Lerp(c.arc[i - 1], c.arc[i], f);
                }
            }

            prev = next;
        }

        return bestArc;
    }

    /// <summary>The shared visibility test that decides which dots, tips, handles and curve
    /// samples can be picked; found lazily off the submesh visibility.</summary>
    public PathPointVisibility Visibility()
    {
        if (pointVisibility == null)
            pointVisibility = PathPointVisibility.Find(submeshVisibility);
        return pointVisibility;
    }

    /// <summary>One painted dot, reachable from the camera.</summary>
    public bool DotVisible(Camera cam, Transform root, RibbonPathData d, int i)
    {
        if (d == null || i < 0 || i >= d.Count)
            return false;
        Vector3 nrm = i < d.normals.Count ? d.normals[i] : Vector3.zero;
        return Visibility().IsDotVisible(cam, root, d.points[i], nrm, d.IsFloating(i));
    }

    /// <summary>A sampled curve point, reachable from the camera; samples near floating dots
    /// are tested without a surface normal.</summary>
    public bool SampleVisible(Camera cam, RibbonPathCurve c, int k)
    {
        if (c == null || k < 0 || k >= c.Count)
            return false;
        bool far = k < c.nearFloat.Count && c.nearFloat[k];
        Vector3 nrm = !far && k < c.nrm.Count ? c.nrm[k] : Vector3.zero;
        return Visibility().IsVisible(cam, c.pos[k], nrm, !far);
    }

    /// <summary>The orbit camera's handle-claim hook: the left press is ours (not an orbit)
    /// over a dot of the selected path, its tangent tips, handles or line, or - when not
    /// placing - a dot or line of any other path.</summary>
    public bool ClaimsPress(Vector2 pos)
    {
        if (!active || store == null)
            return false;
        // Modal windows own the pointer.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick)
            return false;
        if (PointerInput.NavModifierHeld() || IsPointerOverUI(pos))
            return false;
        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        if (cam == null || root == null)
            return false;
        if (selected != null)
        {
            if (PickDot(cam, root, selected, pos) >= 0)
                return true;
            if (!placing)
            {
                if (PickTangent(cam, root, pos, out int td, out int ts))
                    return true;

                RibbonPathCurve sc = GetCurve(selected);
                if (PickHandle(cam, selected, sc, pos) != DragNone)
                    return true;
                if (PickCurve(cam, sc, pos, out int ssample))    // the path's own line grabs the reshape
                    return true;
            }
        }

        if (placing)
            return false;
        for (int i = 0; i < store.items.Count; i++)
        {
            RibbonPathData d = store.items[i];
            if (d == null || d == selected)
                continue;
            if (PickDot(cam, root, d, pos) >= 0)
                return true;
            if (PickCurve(cam, GetCurve(d), pos, out int samp))
                return true;
        }

        return false;
    }

    /// <summary>Nearest visible dot under the screen position (-1 none).</summary>
    public int PickDot(Camera cam, Transform root, RibbonPathData d, Vector2 pos)
    {
        if (d == null)
            return -1;
        int best = -1;
        float bestD = dotPickPixels;
        for (int i = 0; i < d.Count; i++)
        {
            Vector3 sp = cam.WorldToScreenPoint(NotesProjection.ModelLocalToWorld(root, d.points[i]));
            if (sp.z <= 0f)
                continue;
            float dd = (new Vector2(sp.x, sp.y) - pos).magnitude;
            if (dd < bestD && DotVisible(cam, root, d, i))
            {
                bestD = dd;
                best = i;
            }
        }

        return best;
    }

    /// <summary>Curve sample under the cursor: the nearer end of the nearest visible
    /// screen-projected segment.</summary>
    public bool PickCurve(Camera cam, RibbonPathCurve c, Vector2 pos, out int sample)
    {
        sample = -1;
        if (c == null || c.Count < 2)
            return false;
        float bestD = curvePickPixels;
        Vector3 prev = cam.WorldToScreenPoint(c.pos[0]);
        for (int i = 1; i < c.Count; i++)
        {
            Vector3 next = cam.WorldToScreenPoint(c.pos[i]);
            if (prev.z > 0f && next.z > 0f)
            {
                var m = new Vector2(prev.x, prev.y);
                var d = new Vector2(next.x, next.y) - m;
                float len2 = d.sqrMagnitude;
                float f = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(pos - m, d) / len2) : 0f;
                float dd = (pos - (m + d * f)).magnitude;
                // The sample taken is whichever end of the segment the projection lies nearer to.
                int cand = f < 0.5f ? i - 1 : i;
                if (dd < bestD && SampleVisible(cam, c, cand))
                {
                    bestD = dd;
                    sample = cand;
                }
            }

            prev = next;
        }

        return sample >= 0;
    }

    public RibbonPathCurve GetCurve(RibbonPathData d)
    {
        if (d == null)
            return null;
        Transform root = ModelRoot();
        if (root == null)
            return null;
        Matrix4x4 m = root.localToWorldMatrix;
        // Corner mode 3 builds the curve split, so it takes part in the cache key.
        bool split = d.corner == 3;
        // The cached curve is reused only while the path revision, the root matrix and the split
        // flag all match. Moving the model or changing the corner mode to 3 rebuilds it.
        if (curves.TryGetValue(d, out CurveEntry e) && e.curve != null && e.revision == d.revision && e.matrix == m && e.split == split)
            return e.curve;
        // If TryGetValue misses, e is null and a fresh entry is added. If it finds a stale entry,
        // that entry is rebuilt in place.
        if (e == null)
        {
            e = new CurveEntry();
            curves[d] = e;
        }

        e.curve = RibbonPathCurve.Build(d, root, OrientationGizmo.PaintRaycastMask(), true, null, split);
        e.revision = d.revision;
        e.matrix = m;
        e.split = split;
        return e.curve;
    }

    /// <summary>The view camera: an assigned one, else the orbit camera's, else Camera.main.</summary>
    public Camera ResolveCamera()
    {
        if (viewCamera != null)
            return viewCamera;
        // The resolved camera is cached in viewCamera, so the orbit camera and Camera.main lookups
        // run only until one is found.
        if (orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null)
            viewCamera = Camera.main;
        return viewCamera;
    }

    public Transform ModelRoot()
    {
        if (modelImporter != null && modelImporter.currentModel != null)
            return modelImporter.currentModel.transform;
        return null;
    }

    public bool Raycast(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero;
        normal = Vector3.up;
        if (cam == null)
            return false;
        Ray ray = cam.ScreenPointToRay(screen);
        var mask = OrientationGizmo.PaintRaycastMask();
        RaycastHit hit;
        bool ok = submeshVisibility != null ? submeshVisibility.RaycastVisible(ray, float.PositiveInfinity, mask, out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, mask);
        if (!ok)
            return false;
        world = hit.point;
        normal = hit.normal;
        return true;
    }

    /// <summary>Surface hit for the next curve vertex: cast through the stay-on-surface helper
    /// from a reference dot when there is one, else the plain Raycast.</summary>
    public bool RaycastFrom(Camera cam, Vector2 screen, bool hasRef, Vector3 refWorld, Vector3 refNormal, out Vector3 world, out Vector3 normal)
    {
        if (stayOnSurface == null)
            stayOnSurface = RibbonPathStayOnSurface.Active;
        // Without a reference dot or a stay-on-surface helper, a plain cast against the visible
        // mesh is used.
        if (!hasRef || stayOnSurface == null || cam == null)
            return Raycast(cam, screen, out world, out normal);
        if (stayOnSurface.submeshVisibility == null)
            stayOnSurface.submeshVisibility = submeshVisibility;
        float span = HairFlowSnapshot.ModelSize(ModelRoot());
        return stayOnSurface.Cast(cam.ScreenPointToRay(screen), OrientationGizmo.PaintRaycastMask(), true,
            refWorld, refNormal, span, out world, out normal);
    }

    static Vector3 ToLocal(Transform root, Vector3 world)
    {
        return NotesProjection.WorldToModelLocal(root, world);
    }

    static Vector3 ToLocalDir(Transform root, Vector3 worldNormal)
    {
        if (root == null)
            return worldNormal;
        Vector3 v = root.InverseTransformDirection(worldNormal);
        return v.sqrMagnitude > 1e-12f ? v.normalized : Vector3.up;
    }

    public bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
            return false;
        // The UI panel's Y axis runs down while screen Y runs up, so Y is flipped before the panel
        // pick.
        Vector2 local = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(local) != null;
    }

    public bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;
        FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null)
            return false;
        var ve = fc.focusedElement as VisualElement;
        // A focused element inside a TextField counts as text focus, so the key shortcuts stay out
        // of typing.
        for (VisualElement p = ve; p != null; p = p.parent)
            if (p is TextField)
                return true;
        return false;
    }

    public void BlurTextField()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return;
        FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null)
            return;
        Focusable f = fc.focusedElement;
        if (f != null && TextFieldHasFocus())
            f.Blur();
    }

    public string lastSaid = "";

    public void Say(string msg)
    {
        lastSaid = msg;
        if (statusBar != null)
            statusBar.SetStatus(msg);
    }

    class CurveEntry
    {
        public RibbonPathCurve curve;
        public int revision;
        public Matrix4x4 matrix;
        public bool split;
    }
}
