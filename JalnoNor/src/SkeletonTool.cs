using System.Collections.Generic;
using System.Diagnostics;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using XDPaint;
using Debug = UnityEngine.Debug;

/// <summary>
/// Biomech: grow an organic pattern of holes - "pockets" - separated by thin bars
/// of mech frame - over the model, and lay one normal+height decal down.
///
/// How it is made:
///   1. you select faces on the model with the ordinary per-triangle selection
///      (drag, double-click a flat panel), pick an outline track, or click a
///      fence of dots round the area. That is the pattern space.
///   2. the area is fitted and rasterised into a small stencil (see SkeletonPattern).
///   3. the stencil becomes the decal (see SkeletonDecalMaker) and goes into the
///      same decal store the other decal tools use.
/// </summary>
public class SkeletonTool : MonoBehaviour
{
    public UIDocument uiDocument;
    public SkeletonSettings settings;
    public DecalSettings brushSettings;
    public PlainStrokeChannels plainStroke;
    public SkeletonSelection selection;
    public SkeletonSelectionOverlay selectionOverlay;
    public SkeletonCursorOverlay cursorOverlay;
    public SkeletonOptionBar optionBar;
    public PbrDecalTool decalTool;

    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;

    /// <summary>
    /// Radius used when no DecalSettings can be found - see BrushRadiusWorld.
    /// </summary>
    public float fallbackRadius = 0.25f;

    /// <summary>
    /// "From Track": the RibbonPathTool that draws the outline curves.
    /// </summary>
    public RibbonPathTool ribbonTool;

    /// <summary>
    /// The track used as the outline, or null. Kept as a field so it survives the
    /// tool being switched away and back, and so Generate from the bar still knows it.
    /// The revision it was last fitted at tells FollowTrack when the curve changed.
    /// </summary>
    public RibbonPathData outlineTrack;
    public float trackPickPixels = 16f;
    public int fittedTrackRevision = -1;

    /// <summary>
    /// "From Fence": the fence being clicked out, its input handler and its overlay.
    /// </summary>
    public SkeletonFence fence;
    public SkeletonFenceInput fenceInput;
    public SkeletonFenceOverlay fenceOverlay;

    /// <summary>Re-opens a biomech's own recipe from a picked decal.</summary>
    public SkeletonPicker picker;

    public bool active;

    // -- stroke state -----------------------------------------------------------
    public bool stroking;
    public bool removing;
    public bool overUi;
    private float regenAt;
    private Vector2 lastScreen;
    private Vector2 lastPressPos;

    /// <summary>
    /// Set while a stroke holds the camera's input, so dragging cuts instead of panning.
    /// </summary>
    private bool cameraLocked;

    // -- last cursor sample -----------------------------------------------------
    public bool cursorOnModel;
    public Vector3 cursorWorld;
    public Vector3 cursorNormal;

    // -- the current pattern ----------------------------------------------------
    public PbrDecalData current;

    /// <summary>
    /// The MIRRORED copy of current, or null.
    /// </summary>
    public PbrDecalData currentTwin;
    public int generated;
    public int seed = 1;
    public SymmetrySettings symmetry;
    private readonly List<string> generatedNames = new List<string>();
    public int keepGeneratedDecals = 6;
    public float lastGenerateMs;
    public string lastSaid = "";
    public string lastLayout = "";
    public SkeletonMemoryLog memoryLog;

    // Frames left to retry a flush the decal tool has not committed yet.
    private int flushRetries;
    public bool regenPending;
    public bool selectionUsed;

    public float doubleClickSeconds = 0.35f;
    public float doubleClickPixels = 6f;
    public float settleSeconds = 0.35f;
    private float lastPressTime = -10f;

    public void SetActive(bool on)
    {
        if (active == on) return;

        if (on)
        {
            active = true;

            if (paintInputBlocker != null) paintInputBlocker.skeletonToolActive = true;

            if (orbitCamera != null) orbitCamera.AddHandleClaim(ClaimsPress);
            if (selection != null) selection.EnsureParts();

            Say(selection != null && selection.selectedCount > 0
                ? "Biomech: " + selection.selectedCount + " faces selected. Press Generate (Enter)."
                : "Biomech: drag over the faces to cut into (Shift removes, double-click takes a whole flat panel), then press Generate.");
        }
        else
        {
            EndStroke();

            active = false;

            if (paintInputBlocker != null) paintInputBlocker.skeletonToolActive = false;

            if (toolsPanel != null && !toolsPanel.SwitchingTools && toolsPanel.CurrentTool == "skeleton")
                toolsPanel.SelectBrush();
        }

        if (optionBar != null) optionBar.SetVisible(on);

        if (selectionOverlay != null) selectionOverlay.SetShown(on);

        // The outline track's handles are drawn only while this tool is open and
        // the source setting is From: Track. The ribbon tool shows them when its
        // own tool is active.
        SyncTrackOverlay();

        if (fenceOverlay != null) fenceOverlay.SetShown(on && FromFence());
        if (!on && fenceInput != null) fenceInput.Cancel();

        if (cursorOverlay != null) cursorOverlay.SetShown(on);
    }

    // ---------------------------------------------------------------------------

    private void Update()
    {
        // Retry a flush the decal tool has not committed yet, for a limited
        // number of frames, and only while the decal tool itself is not active.
        if (decalTool != null && decalTool.storeDirty && !decalTool.active && flushRetries > 0)
        {
            flushRetries--;
            decalTool.FlushCommit();
        }

        // FollowTrack also runs while the tool is inactive, so a track reshaped with the ribbon
        // tool re-fits its pattern without this tool being open.
        FollowTrack();

        if (!active) return;

        if (cursorOverlay != null) cursorOverlay.MarkDirty();

        if (FromTrack() && ribbonTool != null && ribbonTool.overlay != null)
            ribbonTool.overlay.MarkDirty();

        if (fenceOverlay != null) fenceOverlay.MarkDirty();

        // A pending re-fit waits both for the settle time and for the pointer to be up, so
        // dragging a slider or the model does not regenerate every frame.
        if (regenPending && Time.unscaledTime >= regenAt && !(PointerInput.HasDevice() && PointerInput.IsPressed()))
        {
            regenPending = false;
            Regenerate();
        }

        // While every tool but the layer pick is dormant, any stroke in progress is ended so the
        // camera lock is not left held.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick)
        {
            EndStroke();
            return;
        }

        Camera cam = ResolveCamera();
        if (cam == null || ModelRoot() == null)
        {
            EndStroke();
            return;
        }

        Keyboard keyboard = Keyboard.current;
        bool typing = TextFieldHasFocus();

        // Keys are only read when no text field has focus and no stroke is under way; in From:
        // Fence the fence input gets first pick and, when it handles a key, Enter, Esc and Delete
        // are not seen here.
        if (keyboard != null && !typing && !stroking
            && !(FromFence() && fenceInput != null && fenceInput.HandleKeys(keyboard)))
        {
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) Generate();
            if (keyboard.escapeKey.wasPressedThisFrame) ClearSelection();
            if (keyboard.deleteKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame) RemoveCurrent();
        }

        HandlePointer(cam);
    }

    private void HandlePointer(Camera cam)
    {
        if (!PointerInput.HasDevice()) return;

        Vector2 screen = PointerInput.Position();

        Keyboard keyboard = Keyboard.current;
        // Shift is sampled every frame, so pressing or releasing it mid-stroke switches the
        // following dabs between adding and removing.
        removing = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);

        overUi = IsPointerOverUI(screen);

        float dist;
        cursorOnModel = RaycastModel(cam, screen, out cursorWorld, out cursorNormal, out dist);

        bool suppressed = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        // From: Fence owns the pointer entirely: clicks add dots, dragging a dot
        // moves it, and a click on an edge inserts one.
        if (FromFence())
        {
            if (fenceInput != null)
                fenceInput.Handle(cam, screen, suppressed || overUi || PointerInput.NavModifierHeld()
                    || (orbitCamera != null && orbitCamera.IsInMagicArea(screen)));
            return;
        }

        if (PointerInput.WasPressedThisFrame())
        {
            // A press that belongs to navigation, UI or the camera's magic area starts nothing and
            // does not count towards a double-click.
            if (suppressed || overUi || PointerInput.NavModifierHeld()
                || (orbitCamera != null && orbitCamera.IsInMagicArea(screen))) return;

            // From: Track - a press picks an outline curve and changes nothing
            // else: it neither cuts nor removes anything on the model.
            if (FromTrack())
            {
                PickOutlineAt(cam, screen);
                return;
            }

            float now = Time.unscaledTime;
            // Both limits must hold: the two presses come within doubleClickSeconds and lie within
            // doubleClickPixels on screen.
            bool doubleClick = now - lastPressTime <= doubleClickSeconds
                && Vector2.Distance(screen, lastPressPos) <= doubleClickPixels;
            // After a double-click the press time is reset to -10, so a third quick click starts a
            // new pair instead of counting as a second double-click.
            lastPressTime = doubleClick ? -10f : now;
            lastPressPos = screen;

            if (doubleClick)
            {
                // A double-click takes the whole flat panel instead of a stroke.
                EndStroke();
                FillFlatAt(cam, screen);
                return;
            }

            // A single press off the model starts no stroke; it still counts as the first click of
            // a double-click.
            if (!cursorOnModel) return;

            // Shift-dragging to REMOVE must not wipe an already-generated biomech
            // first.
            if (!removing) StartFreshIfUsed();

            if (selection != null)
            {
                selection.EnsureParts();
                // World-space data is refreshed once at the press, before the first dab of the
                // stroke reads it.
                selection.RefreshWorld();
            }

            stroking = true;
            LockCamera(true);
            DabAt(cam, screen);
            lastScreen = screen;
            return;
        }

        if (!stroking) return;

        if (PointerInput.IsPressed())
        {
            // Navigation starting mid-drag ends the stroke rather than letting dabs and camera
            // motion overlap.
            if (suppressed) { EndStroke(); return; }

            // Fill the segment since the last sample with dabs so a fast drag
            // leaves no gaps.
            float radius = Mathf.Max(3f, ScreenRadius(cam) * 0.5f);
            // Dab spacing is half the on-screen brush radius, never under 3 px, so consecutive
            // dabs overlap; e.g. a 40 px radius gives 20 px spacing, and a 100 px move in one
            // frame lays ceil(100/20) = 5 dabs. The cap of 256 bounds the work of one very long
            // jump.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(lastScreen, screen) / radius), 1, 256);
            // i starts at 1 because the point at lastScreen was already dabbed by the previous
            // frame or the press; i == steps lands exactly on the current position.
            for (int i = 1; i <= steps; i++) DabAt(cam, Vector2.Lerp(lastScreen, screen, i / (float)steps));
            lastScreen = screen;
        }
        else
        {
            EndStroke();
            SaySelection();
        }
    }

    /// <summary>Cut into the selection at the cursor with the brush's own footprint.</summary>
    private void DabAt(Camera cam, Vector2 screen)
    {
        if (selection == null) return;

        Vector3 hit, normal;
        float dist;
        if (!RaycastModel(cam, screen, out hit, out normal, out dist)) return;

        float radius = BrushRadiusWorld();

        // The depth limit is the hit distance plus half the radius, so faces a little behind the
        // hit surface are still reached but faces deeper in the model along the same view ray are
        // not.
        selection.Mark(hit, radius, !removing, cam.transform.position, dist + radius * 0.5f, true);
    }

    // ---------------------------------------------------------------------------

    /// <summary>Grab one whole flat panel where it is clicked.</summary>
    private void FillFlatAt(Camera cam, Vector2 screen)
    {
        if (selection == null) return;

        Vector3 hit, normal;
        float dist;
        if (!RaycastModel(cam, screen, out hit, out normal, out dist)) return;

        if (!removing) StartFreshIfUsed();

        selection.EnsureParts();
        selection.RefreshWorld();

        int part;
        int tri;
        if (!selection.FindTriangle(hit, out part, out tri)) return;

        // Falls back to a 25 degree flatness angle when no settings asset is assigned.
        int changed = selection.FillFlat(part, tri, settings != null ? settings.flatAngleDeg : 25f, !removing);
        Say("Biomech: " + (removing ? "removed " : "added ") + changed + " faces of that panel. "
            + selection.selectedCount + " selected.");
    }

    /// <summary>
    /// Start a NEW pattern once the current one has been generated. A biomech is
    /// kept - the tool's whole idea is a handful of different patterns on one
    /// model - so the next drag adds to an empty selection instead of growing the
    /// old one, and the next Generate writes a second decal beside the first.
    /// </summary>
    private void StartFreshIfUsed()
    {
        if (!selectionUsed || selection == null) return;

        selectionUsed = false;
        current = null;
        currentTwin = null;
        regenPending = false;
        selection.Clear();
        Say("Biomech: the last biomech is kept. Selecting faces for a new one.");
    }

    /// <summary>
    /// Switching between two saved From: Track patterns starts a fresh one - they
    /// are different patterns.
    /// </summary>
    private void StartFreshIfOtherTrack()
    {
        StartFreshIfOtherTrack(OutlineTrack());
    }

    private void StartFreshIfOtherTrack(RibbonPathData next)
    {
        // With no current pattern there is nothing to keep apart, so the source switch needs no
        // reset.
        if (current == null) return;

        SkeletonRecord record = current.generatorState as SkeletonRecord;
        if (record == null || !record.fromTrack)
        {
            // Whatever is shown was a face or fence pattern: From: Track makes a
            // pattern of its own rather than re-rolling that one.
            if (FromTrack())
            {
                current = null;
                currentTwin = null;
            }
            return;
        }
        // The same track as the current pattern keeps it, so Generate re-rolls it in place.
        if (next != null && record.trackUid == next.uid) return;

        current = null;
        currentTwin = null;
        regenPending = false;
    }

    /// <summary>
    /// Turn off the picked track's own paint, so it does not show through the
    /// pockets on top of the biomech's decal.
    /// </summary>
    private void HideTrackPaint(RibbonPathData track)
    {
        if (settings == null || !settings.hideTrackPaint || track == null || ribbonTool == null) return;

        bool any = track.colorFill;
        // Every channel and the color fill are checked first, so an already hidden track is not
        // marked changed or re-baked.
        for (int c = 0; c < track.channelOn.Length; c++) if (track.channelOn[c]) any = true;
        if (!any) return;

        for (int c = 0; c < track.channelOn.Length; c++) track.channelOn[c] = false;
        track.colorFill = false;
        if (ribbonTool.store != null) ribbonTool.store.Changed(track);
        // When the ribbon tool is not active its own update may not run, so its bakes and commit
        // are driven from here.
        if (!ribbonTool.active)
        {
            ribbonTool.ProcessBakes();
            ribbonTool.FlushCommit();
        }
    }

    private void EndStroke()
    {
        stroking = false;
        LockCamera(false);
    }

    private void SaySelection()
    {
        if (selection == null) return;

        Say(selection.selectedCount == 0
            ? "Biomech: nothing selected. Drag over the faces to cut into."
            : "Biomech: " + selection.selectedCount + " faces selected. Press Generate (Enter); press it again for another pattern.");
    }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// Generate a pattern from the selected faces, track or fence. Called by the
    /// button and by Enter. Each press picks a new seed, so pressing again REPLACES
    /// this pattern with a different layout over the same area.
    /// </summary>
    public void Generate()
    {
        if (FromFence())
        {
            if (fence == null || !fence.closed)
            {
                Say("Biomech: draw a fence first - click dots round the area on the model, then click the first dot to close it.");
                return;
            }

            // Each Generate draws a fresh seed from 1 upward; Regenerate without Generate keeps
            // the seed, which is how setting changes re-fit the same layout.
            seed = Random.Range(1, int.MaxValue);
            regenPending = false;
            Regenerate();
            return;
        }

        if (FromTrack())
        {
            if (OutlineTrack() == null)
            {
                Say("Biomech: From Track - click a track to use as the outline (draw a loop round the area with the Track tool first).");
                return;
            }

            // A pattern made from a different track is dropped first, so Generate writes a new
            // decal instead of replacing it.
            StartFreshIfOtherTrack();
            seed = Random.Range(1, int.MaxValue);
            regenPending = false;
            Regenerate();
            return;
        }

        if (selection == null || selection.selectedCount == 0)
        {
            Say("Biomech: select faces first - drag over them on the model, or double-click a flat panel.");
            return;
        }

        // Generating from faces never re-rolls a track or fence pattern; it
        // starts a pattern of its own.
        SkeletonRecord record = current != null ? current.generatorState as SkeletonRecord : null;
        // A track or fence pattern is never replaced by a face pattern; dropping current makes
        // Regenerate add a new entry.
        if (record != null && (record.fromTrack || record.fromFence))
        {
            current = null;
            currentTwin = null;
        }

        seed = Random.Range(1, int.MaxValue);
        regenPending = false;
        Regenerate();
    }

    /// <summary>Whether any wrap mode other than Flat is on.</summary>
    public bool Wraps()
    {
        return settings != null && settings.wrapMode != 0;
    }

    /// <summary>The pattern space is the selected faces (not a track or a fence).</summary>
    public bool FromFaces()
    {
        return !FromFence() && !FromTrack();
    }

    public string WrapName()
    {
        switch (settings != null ? settings.wrapMode : 0)
        {
            case 3: return "Around";
            case 2: return "Along";
            case 1: return "Across";
            default: return "Flat";
        }
    }

    /// <summary>Set the wrap mode from the bar's button group.</summary>
    public void SetWrap(int mode)
    {
        if (settings == null) return;

        // Modes are 0 Flat, 1 Across, 2 Along, 3 Around; out-of-range values are clamped. The
        // message below uses the unclamped mode.
        settings.wrapMode = Mathf.Clamp(mode, 0, 3);
        SettingsChanged();

        Say(mode == 0
            ? "Biomech wrap: Flat - the pattern stays on one face."
            : "Biomech wrap: " + WrapName() + " - the outline is unfolded flat over its edges, cut, and folded back over them"
                + (mode == 2 ? " (edges its HEIGHT crosses)."
                    : mode == 1 ? " (edges its WIDTH crosses)."
                    : " (all the way round the part, up to Length)."));
    }

    /// <summary>
    /// Re-fit the current pattern when a generation setting changed, so the sliders
    /// are live. Only when the current pattern is still in the store, and only once
    /// the settle time has passed and the pointer is up.
    /// </summary>
    public void SettingsChanged()
    {
        if (settings != null) settings.Save();

        // Re-fit is only scheduled when the current pattern is still in the store; a removed or
        // undone pattern is not revived by moving a slider.
        if (current == null || decalTool == null || decalTool.store == null || !decalTool.store.items.Contains(current)) return;

        regenPending = true;
        regenAt = Time.unscaledTime + settleSeconds;
    }

    /// <summary>Forget the current selection without touching any generated pattern.</summary>
    public void ClearSelection()
    {
        if (selection == null) return;
        selection.Clear();
        current = null;
        currentTwin = null;
        selectionUsed = false;
        Say("Biomech: selection cleared. The biomech stays; select more faces for the next one.");
    }

    /// <summary>Delete the current pattern (and its twin) from the store.</summary>
    public void RemoveCurrent()
    {
        if (current == null || decalTool == null || decalTool.store == null || !decalTool.store.items.Contains(current))
        {
            Say("Biomech: no biomech to remove. Generate one first.");
            return;
        }

        decalTool.store.Remove(current);
        if (currentTwin != null) decalTool.store.Remove(currentTwin);
        current = null;
        currentTwin = null;
        // With selectionUsed cleared, the next stroke grows the existing selection instead of
        // starting fresh.
        selectionUsed = false;
        Flush();
        Say("Biomech: removed. Ctrl+Z puts it back.");
    }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// The whole generate step, in order: fit the area, build the pattern, make
    /// the decal and its data, and drop the result into the decal store.
    /// </summary>
    public void Regenerate()
    {
        if (selection == null || settings == null || decalTool == null || decalTool.store == null || decalTool.library == null)
        {
            Say("Biomech: the PBR Decal system is not ready yet.");
            return;
        }

        Transform root = ModelRoot();
        Camera cam = ResolveCamera();
        if (root == null)
        {
            Say("Biomech: load a model first.");
            return;
        }

        Stopwatch sw = Stopwatch.StartNew();

        // The unfold result is reset each run, so the status message never reports a previous
        // run's wrap.
        lastUnfolded = 0;
        lastCrease = Vector3.zero;

        string decalName;
        SkeletonDecalMaker.Frame f;
        RibbonPathData trackUsed = null;
        bool fenceUsed = false;

        if (FromFence())
        {
            // A fence needs at least three dots to enclose an area.
            if (fence == null || !fence.closed || fence.Count < 3)
            {
                Say("Biomech: close the fence first (click its first dot).");
                return;
            }

            // The fence's dots, in world space, are fitted the same way a track's
            // curve is.
            List<Vector3> pts = new List<Vector3>();
            List<Vector3> nrm = new List<Vector3>();
            fence.WorldPoints(root, pts, nrm);

            // Wrapping unfolds the points in place before fitting, so the fit sees a flattened
            // outline.
            if (Wraps())
                lastUnfolded = SkeletonUnfold.UnfoldPoints(pts, nrm, out lastUnfoldNormal, out lastCrease);

            f = SkeletonOutlineFit.Fit(pts, nrm, settings,
                                       cam != null ? cam.transform.forward : Vector3.forward, out decalName);
            fenceUsed = true;
        }
        else
        {
        if (FromTrack())
        {
            RibbonPathData track = OutlineTrack();
            RibbonPathCurve curve = track != null && ribbonTool != null ? ribbonTool.GetCurve(track) : null;
            if (curve == null || !curve.Usable)
            {
                Say("Biomech: click a track to use as the outline first.");
                return;
            }

            // The curve's points are copied, because unfolding edits the list in place and must
            // not change the track's own curve.
            List<Vector3> pts = new List<Vector3>(curve.pos);
            List<Vector3> nrm = new List<Vector3>(curve.nrm);

            if (Wraps())
                lastUnfolded = SkeletonUnfold.UnfoldPoints(pts, nrm, out lastUnfoldNormal, out lastCrease);

            f = SkeletonOutlineFit.Fit(pts, nrm, settings,
                                       cam != null ? cam.transform.forward : Vector3.forward, out decalName);
            trackUsed = track;
        }
        else
        {
            selection.RefreshWorld();

            List<Vector3> pts = selection.CollectWorld();
            if (Wraps())
                lastUnfolded = SkeletonUnfold.UnfoldTriangles(pts, out lastUnfoldNormal, out lastCrease);

            f = SkeletonDecalMaker.Fit(pts, settings,
                                       cam != null ? cam.transform.forward : Vector3.forward, out decalName);
        }
        }
        // When the fit fails, decalName holds the reason instead of a name.
        if (f == null)
        {
            Say("Biomech: cannot fit - " + decalName + ".");
            return;
        }

        SkeletonPattern.Result result = SkeletonPattern.Build(f.mask, f.w, f.h, settings, seed);
        // A fit that leaves no pockets writes nothing and leaves generated, the store and current
        // unchanged.
        if (result.pockets == 0)
        {
            Say("Biomech: no pockets fit - " + (string.IsNullOrEmpty(result.problem) ? "try a lower Bar width" : result.problem) + ".");
            return;
        }

        // The counter only advances once a pattern will actually be written, so names run without
        // gaps.
        generated++;
        decalName = "Biomech " + generated;

        Color paint = decalTool.paintEngine != null ? decalTool.paintEngine.brushColor : Color.white;

        // Which of the brush's channels the stroke writes, and the values it
        // writes there.
        if (plainStroke == null) plainStroke = FindObjectOfType<PlainStrokeChannels>(true);

        ChannelWriteMask write = plainStroke != null ? plainStroke.writeMask : null;
        // The Albedo flag stands for normal writing and Metallic for height; with no
        // PlainStrokeChannels at all only normal is written, while a present component with no
        // mask writes every channel.
        bool writesNormal = write == null || write.IsWriting(PaintChannel.Albedo);
        bool writesHeight = plainStroke != null && (write == null || write.IsWriting(PaintChannel.Metallic));
        bool writesRough = plainStroke != null && (write == null || write.IsWriting(PaintChannel.Rough));
        bool writesAo = plainStroke != null && (write == null || write.IsWriting(PaintChannel.AO));
        float material = plainStroke != null ? plainStroke.metallic : 0f;
        float roughness = plainStroke != null ? plainStroke.roughness : 0.5f;
        float occlusion = plainStroke != null ? plainStroke.ambientOcclusion : 1f;

        PbrDecal decal = SkeletonDecalMaker.MakeDecal(f, result, decalName, decalTool.library.transform,
                                                      settings.colorMode, paint, material, roughness, occlusion,
                                                      writesHeight, writesRough, writesAo);
        decalTool.library.Register(decal);

        generatedNames.Add(decalName);

        // The data record uses the same name as the registered decal.
        PbrDecalData data = SkeletonDecalMaker.MakeData(f, root, settings, decalName,
                                                        writesNormal, writesHeight, writesRough, writesAo);

        // Opacity carries the brush Opacity slider's alpha as the see-through
        // amount, but only when color is written. Neutral (1) otherwise.
        bool seeThrough = settings.copyOpacity && settings.colorMode != 0
                          && brushSettings != null && brushSettings.targetAlpha < 0.999f;
        data.seeThrough = seeThrough ? Mathf.Clamp01(brushSettings.targetAlpha) : 1f;

        // The wrap settings are kept on the decal data.
        data.wrapMode = settings.wrapMode;
        data.wrapLength = settings.wrapLength;

        SkeletonRecord record = new SkeletonRecord();
        record.seed = seed;
        // The record holds the seed and settings text so the exact pattern can be rebuilt later
        // with the same layout.
        record.settingsText = settings.ToText();

        if (trackUsed != null)
        {
            record.fromTrack = true;
            record.trackUid = trackUsed.uid;
        }
        else if (fenceUsed)
        {
            record.fromFence = true;
            // The fence dots are copied into the record, so later edits to the live fence do not
            // change the stored recipe.
            fence.CopyTo(record.fencePoints, record.fenceNormals);
        }
        else
        {
            selection.Snapshot(record);
        }

        data.generator = "skeleton";
        data.generatorState = record;

        // Generating again REPLACES the pattern already on the model rather than
        // adding a second one. A replacement keeps the old id AND its layer name,
        // so the pattern does not jump to another entry of the layer tray.
        PbrDecalStore store = decalTool.store;
        // Replacement only happens while current is still in the store; otherwise the result is
        // added as a new entry.
        int existing = current != null ? store.items.IndexOf(current) : -1;
        if (existing >= 0)
        {
            data.id = current.id;
            data.layerName = current.layerName;
            store.items[existing] = data;
            store.Changed(data);
        }
        else
        {
            // A new pattern gets its layer group from the baker.
            if (decalTool.baker != null) data.layerName = decalTool.baker.GroupForNew(data, null);

            store.Add(data);
        }

        current = data;

        // A mirror twin joins this one across the model's symmetry plane,
        // when SkeletonMirror decides one is wanted.
        bool mirrored = SyncTwin(store, root);
        // The ids are written after SyncTwin because a new twin's id is only known once it is in
        // the store; EditExisting uses them to find both ends.
        record.mainId = current.id;
        record.twinId = currentTwin != null ? currentTwin.id : 0;

        // Before the flush, so the track's paint is gone in the same bake.
        if (trackUsed != null) HideTrackPaint(trackUsed);
        // Recording the fitted revision stops FollowTrack from re-fitting straight away for the
        // same change.
        fittedTrackRevision = trackUsed != null ? trackUsed.revision : -1;

        // Marks the selection as spent, so the next adding press or double-click starts a new
        // pattern.
        selectionUsed = true;

        // Pruning runs after the new data is in the store, so the just-made decal's name is
        // already protected.
        PruneDecals();
        Flush();

        sw.Stop();
        lastGenerateMs = (float)sw.Elapsed.TotalMilliseconds;
        // The layout index is clamped into the names table.
        lastLayout = SkeletonPattern.LayoutNames[Mathf.Clamp(result.layoutUsed, 0, SkeletonPattern.LayoutNames.Length - 1)];

        Say("Biomech: " + lastLayout + ", " + result.pockets + " pockets (" + result.open + " open, "
            + result.filled + " filled" + (result.solid > 0 ? ", " + result.solid + " solid" : "")
            + ") " + (trackUsed != null ? "inside track \"" + trackUsed.Label() + "\""
                : fenceUsed ? "inside the fence"
                : "over " + f.triangles + " faces")
            + ", written to Normal and Height"
            + (settings.colorMode == 1 ? " + color in the pockets."
                : settings.colorMode == 3 ? " + color on the pocket floors."
                : settings.colorMode == 2 ? " + color on the frame." : ".")
            + (seeThrough ? " See-through at " + Mathf.RoundToInt(data.seeThrough * 100f) + "% where the color is." : "")
            + (settings.copyOpacity && settings.colorMode == 0 ? " (Opacity needs Color on.)" : "")
            + (mirrored ? " Mirrored across the symmetry plane." : "")
            + (Wraps() ? (lastUnfolded > 0
                ? " Wrapped " + WrapName() + " over the edge (" + lastUnfolded + (FromFaces() ? " faces" : " dots") + " unfolded)."
                : " Wrap " + WrapName() + " is on, but the outline is all on one face.") : "")
            + " Generate again to re-roll it; select new faces to start the next one.");

        if (optionBar != null) optionBar.SyncFromTool();
    }

    // What the last generate unfolded: the count, the average normal and the crease.
    public int lastUnfolded;
    public Vector3 lastUnfoldNormal;
    public Vector3 lastCrease;

    /// <summary>
    /// Create the mirror-paired twin of the current pattern, or remove a stale one.
    /// </summary>
    private bool SyncTwin(PbrDecalStore store, Transform root)
    {
        // Symmetry settings are looked up lazily, inactive objects included.
        if (symmetry == null) symmetry = FindObjectOfType<SymmetrySettings>(true);

        bool want = SkeletonMirror.ShouldTwin(current, root, symmetry);
        int at = currentTwin != null ? store.items.IndexOf(currentTwin) : -1;

        // When no twin is wanted, an existing one is removed so a pattern moved off the symmetry
        // plane does not leave a stale mirror.
        if (!want)
        {
            if (at >= 0) store.Remove(currentTwin);
            currentTwin = null;
            return false;
        }

        PbrDecalData twin = SkeletonMirror.MakeTwin(current, root, symmetry);
        // When MakeTwin returns null the old twin is left untouched and the result reports no
        // mirror.
        if (twin == null) return false;

        if (at >= 0)
        {
            // A replacement twin keeps its old id, so the record's twinId stays valid.
            twin.id = currentTwin.id;
            store.items[at] = twin;
            store.Changed(twin);
        }
        else
        {
            store.Add(twin);
        }

        currentTwin = twin;
        return true;
    }

    /// <summary>One pending-store flush, so the new layers reach the live layers set.</summary>
    private void Flush()
    {
        if (decalTool == null) return;

        // Starts a fresh log entry for this generate.
        if (memoryLog != null) memoryLog.Begin("Biomech " + generated);

        // Flush now, and let Update retry for a while if it does not commit.
        decalTool.FlushCommit();
        // Up to 90 frames of retries in Update if the commit has not gone through.
        flushRetries = 90;
    }

    /// <summary>
    /// Keep the library bounded: drop the oldest generated decals once more than
    /// keepGeneratedDecals of them stay around, but never one whose name is still
    /// used by an entry in the store.
    /// </summary>
    private void PruneDecals()
    {
        if (decalTool == null || decalTool.library == null || decalTool.store == null) return;

        PbrDecalLibrary library = decalTool.library;
        HashSet<string> pending = new HashSet<string>();
        for (int i = 0; i < decalTool.store.items.Count; i++)
        {
            if (decalTool.store.items[i] != null) pending.Add(decalTool.store.items[i].decalName);
        }

        // Entries at or after this index are the newest keepGeneratedDecals names and are kept;
        // e.g. 9 names with a keep count of 6 gives 3, so indices 0 to 2 may go.
        int oldestKept = Mathf.Max(0, generatedNames.Count - keepGeneratedDecals);
        // Walking backwards lets RemoveAt run without skipping entries.
        for (int i = generatedNames.Count - 1; i >= 0; i--)
        {
            string name = generatedNames[i];
            // A name still used by a store entry is kept even when old, so a decal in use is never
            // destroyed.
            if (i >= oldestKept || pending.Contains(name)) continue;

            PbrDecal d = library.Find(name);
            generatedNames.RemoveAt(i);
            // Removing an entry below the cut shifts the later names down one place, so the cut
            // moves down with them.
            oldestKept--;

            if (d == null) continue;

            library.decals.Remove(d);
            // The library revision is bumped so anything reading the library sees the removal.
            library.revision++;
            Destroy(d.gameObject);
        }
    }

    public bool FromTrack()
    {
        return settings != null && settings.source == 1;
    }

    public bool FromFence()
    {
        return settings != null && settings.source == 2;
    }

    /// <summary>Which fence dot the pointer is sitting on, or -1.</summary>
    public int FenceHotDot()
    {
        return fenceInput != null ? fenceInput.hotDot : -1;
    }

    /// <summary>
    /// Start a new fence by hand: forget the current pattern so the next one is
    /// generated beside it.
    /// </summary>
    public void StartNewFence()
    {
        current = null;
        currentTwin = null;
        regenPending = false;
    }

    /// <summary>The fence is done: get something on the model with a new seed.</summary>
    public void FenceFinished()
    {
        seed = Random.Range(1, int.MaxValue);
        regenPending = false;
        Regenerate();
    }

    /// <summary>
    /// The loop's shape changed after it was drawn (a dot dragged, one added by
    /// clicking an edge). A fence pattern still in the store is re-fitted with its
    /// own seed; otherwise a new one is generated.
    /// </summary>
    public void FenceEdited()
    {
        if (fence == null || !fence.closed) return;

        SkeletonRecord r = current != null ? current.generatorState as SkeletonRecord : null;
        if (!(r != null && r.fromFence && decalTool != null && decalTool.store != null
            && decalTool.store.items.Contains(current)))
        {
            FenceFinished();
            return;
        }

        regenPending = false;
        Regenerate();
    }

    public void SetSource(int src)
    {
        if (settings == null) return;

        settings.source = Mathf.Clamp(src, 0, 2);
        settings.Save();
        EndStroke();

        // Coming to From: Track takes over the track the ribbon tool has
        // selected, if there is no outline yet.
        if (FromTrack() && OutlineTrack() == null && ribbonTool != null && ribbonTool.selected != null
            && ribbonTool.store != null && ribbonTool.store.items.Contains(ribbonTool.selected))
            outlineTrack = ribbonTool.selected;

        SyncTrackOverlay();
        if (fenceOverlay != null) fenceOverlay.SetShown(active && FromFence());
        if (fenceInput != null) fenceInput.Cancel();

        if (optionBar != null) optionBar.SyncFromTool();

        if (FromFence())
            Say(fence != null && fence.closed
                ? "Biomech: From Fence - drag the fence's dots to reshape it, or click the model to draw a new fence."
                : "Biomech: From Fence - click dots round the area on the model; click the first dot (or double-click, or Enter) to close the loop and fill it.");
        else if (FromTrack())
            Say(OutlineTrack() != null
                ? "Biomech: outline = track \"" + outlineTrack.Label() + "\". Press Generate (Enter). Click another track to change it."
                : "Biomech: From Track - click a track to use as the outline. Draw a loop round the area with the Track tool (any brush; its paint is hidden).");
        else
            Say("Biomech: From Faces - drag over the faces to cut into, then press Generate.");
    }

    public RibbonPathData OutlineTrack()
    {
        if (outlineTrack == null || ribbonTool == null || ribbonTool.store == null) return null;

        // Matching by reference first; the uid search below runs only when the object is not in
        // the store.
        if (ribbonTool.store.items.Contains(outlineTrack)) return outlineTrack;

        // Reloaded stores hold fresh objects - match by uid.
        outlineTrack = FindTrack(outlineTrack.uid);
        return outlineTrack;
    }

    public RibbonPathData FindTrack(int uid)
    {
        // Uids of 0 or below mean no track and find nothing.
        if (uid <= 0 || ribbonTool == null || ribbonTool.store == null) return null;

        List<RibbonPathData> items = ribbonTool.store.items;
        for (int i = 0; i < items.Count; i++)
            if (items[i] != null && items[i].uid == uid) return items[i];

        return null;
    }

    private void SyncTrackOverlay()
    {
        if (ribbonTool == null || ribbonTool.overlay == null) return;

        if (active && FromTrack())
            ribbonTool.overlay.SetShown(true);
        else if (!ribbonTool.active)
            ribbonTool.overlay.SetShown(false); // leaves it to the ribbon tool otherwise
    }

    /// <summary>
    /// The Edit action's entry point: re-open the pattern under the pointer as
    /// this tool's editable pattern. Returns whether one was found.
    /// </summary>
    public bool TrySelectSkeletonAt(Camera cam, Vector2 pos)
    {
        if (picker == null || cam == null) return false;

        PbrDecalData d = picker.SkeletonAt(cam, ModelRoot(), pos);
        if (d == null) return false;

        EndStroke();
        if (fenceInput != null) fenceInput.Cancel();
        EditExisting(d);
        return true;
    }

    /// <summary>
    /// A press in From: Track while the tool is active picks an outline curve -
    /// whichever one the pointer is over - instead of cutting.
    /// </summary>
    private void PickOutlineAt(Camera cam, Vector2 pos)
    {
        RibbonPathData track = FindTrackAt(cam, pos);
        if (track == null)
        {
            Say(ribbonTool == null || ribbonTool.store == null || ribbonTool.store.Count == 0
                    ? "Biomech: there are no tracks yet. Draw a loop round the area with the Track tool, then click it here."
                    : "Biomech: no track there - click on a track's line.");
            return;
        }

        StartFreshIfOtherTrack(track);

        outlineTrack = track;

        if (ribbonTool != null)
        {
            ribbonTool.selected = track;
            ribbonTool.selectedDot = -1;
        }

        if (optionBar != null) optionBar.SyncFromTool();

        Say("Biomech: outline = track \"" + track.Label() + "\". Press Generate (Enter).");
    }

    /// <summary>The track nearest the pointer along its drawn loop, or null.</summary>
    public RibbonPathData FindTrackAt(Camera cam, Vector2 pos)
    {
        RibbonPathData best = null;
        // Only curves within trackPickPixels of the pointer can be picked; the closest one wins.
        float bestPx = trackPickPixels;

        if (ribbonTool != null && ribbonTool.store != null)
        {
            List<RibbonPathData> items = ribbonTool.store.items;

            for (int i = 0; i < items.Count; i++)
            {
                RibbonPathData t = items[i];
                if (t == null) continue;

                RibbonPathCurve curve = ribbonTool.GetCurve(t);
                if (curve == null || curve.Count < 2) continue;

                // Wrap around so the segment from the last point back to the
                // first is sampled too.
                int count = curve.Count;
                for (int j = 0; j < count; j++)
                {
                    Vector3 wa = cam.WorldToScreenPoint(curve.pos[j]);
                    Vector3 wb = cam.WorldToScreenPoint(curve.pos[(j + 1) % count]);
                    // Segments with either end behind the camera are skipped, since their screen
                    // positions are not meaningful.
                    if (wa.z <= 0f || wb.z <= 0f) continue;

                    Vector2 a = wa;
                    Vector2 u = (Vector2)wb - a;

                    float lenSq = u.sqrMagnitude;
                    // s is the pointer's projection onto the segment, clamped to its ends; a
                    // near-zero-length segment is measured from its start point.
                    float s = lenSq > 1e-6f ? Mathf.Clamp01(Vector2.Dot(pos - a, u) / lenSq) : 0f;

                    float d = (pos - (a + u * s)).magnitude;
                    if (d < bestPx)
                    {
                        bestPx = d;
                        best = t;
                    }
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Re-fit the current From: Track pattern when its track changed shape, once
    /// the drag is over and the ribbon tool is no longer placing on that track.
    /// </summary>
    private void FollowTrack()
    {
        if (current == null || decalTool == null || decalTool.store == null
            || !decalTool.store.items.Contains(current)) return;

        SkeletonRecord r = current.generatorState as SkeletonRecord;
        if (r == null || !r.fromTrack) return;

        RibbonPathData track = FindTrack(r.trackUid);
        // A revision equal to the fitted one means the pattern already matches the track.
        if (track == null || track.revision == fittedTrackRevision) return;     // gone, or settled

        if (PointerInput.HasDevice() && PointerInput.IsPressed()) return;        // drag in flight

        // While the ribbon tool is placing dots on this track, the re-fit waits for it to finish.
        if (ribbonTool != null && ribbonTool.placing && ribbonTool.selected == track) return;

        if (settings != null)
        {
            // The pattern's own recipe is loaded first, so a re-fit uses its original settings
            // rather than whatever the bar shows now.
            settings.FromText(r.settingsText);
            settings.wrapMode = current.wrapMode;   // the wrap is not in the settings text
            settings.wrapLength = current.wrapLength;
        }

        // The stored seed keeps the same layout; only the outline changes.
        seed = r.seed;
        outlineTrack = track;
        fittedTrackRevision = track.revision;
        Regenerate();
    }

    public void EditExisting(PbrDecalData d)
    {
        if (d == null || decalTool == null || decalTool.store == null) return;

        // Going through the tools panel switches tools properly; SetActive is only called directly
        // when the panel is missing or already on this tool.
        if (toolsPanel != null && toolsPanel.CurrentTool != "skeleton") toolsPanel.SelectSkeleton();
        else if (!active) SetActive(true);

        PbrDecalStore store = decalTool.store;
        SkeletonRecord r = d.generatorState as SkeletonRecord;

        // A biomech is a pair (main + mirrored twin, linked by their ids); the
        // record knows both ends.
        PbrDecalData primary = d;
        PbrDecalData twin = null;
        if (r != null)
        {
            // The picked decal may be the twin; the record's main id leads back to the primary,
            // falling back to the picked one.
            PbrDecalData row = r.mainId > 0 ? store.FindById(r.mainId) : null;
            if (row != null) primary = row;

            twin = r.twinId > 0 ? store.FindById(r.twinId) : null;
            // A twin equal to the primary is dropped, so the pair is never the same entry twice.
            if (twin == primary) twin = null;
        }

        current = primary;
        currentTwin = twin;
        regenPending = false;

        int toSpots = 0;

        if (fenceInput != null) fenceInput.Cancel();
        // Only a non-fence recipe clears the fence, so reopening a fence pattern keeps the points
        // it reloads.
        if (r != null && !r.fromFence && fence != null) fence.Clear();

        if (r != null && (r.fromFence || r.fromTrack) && selection != null) selection.Clear();

        if (r != null)
        {
            seed = r.seed;

            if (settings != null)
            {
                settings.FromText(r.settingsText);

                // The wrap lives on the decal data, not in the settings text.
                if (current != null)
                {
                    settings.wrapMode = current.wrapMode;
                    settings.wrapLength = current.wrapLength;
                }

                // Saved here, before the source switch below saves again.
                settings.Save();
            }

            if (r.fromFence && fence != null)
            {
                fence.LoadFrom(r.fencePoints, r.fenceNormals);

                if (settings != null) { settings.source = 2; settings.Save(); }

                toSpots = fence.Count;
                if (fenceOverlay != null) fenceOverlay.SetShown(active);
                SyncTrackOverlay();
            }
            else if (r.fromTrack)
            {
                outlineTrack = FindTrack(r.trackUid);

                if (settings != null) { settings.source = 1; settings.Save(); }

                toSpots = outlineTrack != null ? 1 : 0;

                fittedTrackRevision = outlineTrack != null ? outlineTrack.revision : -1;
                if (outlineTrack != null && ribbonTool != null) { ribbonTool.selected = outlineTrack; ribbonTool.selectedDot = -1; }
                SyncTrackOverlay();
            }
            else if (selection != null)
            {
                toSpots = selection.Restore(r);
            }
        }

        // The reopened pattern counts as spent, so a fresh adding stroke starts a new one instead
        // of growing it.
        selectionUsed = true;
        if (fenceOverlay != null) fenceOverlay.SetShown(active && FromFence());
        SyncTrackOverlay();
        if (optionBar != null) optionBar.SyncFromTool();

        if (r == null)
        {
            Say("Biomech: \"" + primary.decalName + "\" has no recipe (made before 10-07zd). Select its faces again and Generate to replace it.");
            return;
        }

        if (r.fromFence)
        {
            Say("Biomech: editing \"" + primary.decalName + "\" - its fence is back. Drag a dot (or click an edge to add one) to reshape it, change any setting to re-fit, Generate to re-roll. Esc goes back to the Pointer.");
            return;
        }

        // Nothing found means the recipe could not be matched on this model.
        if (toSpots == 0 && r.fromTrack)
        {
            Say("Biomech: \"" + primary.decalName + "\" picked, but its outline track is gone. Click another track (From: Track) and Generate.");
            return;
        }

        if (toSpots == 0)
        {
            Say("Biomech: \"" + primary.decalName + "\" picked, but its faces could not be found on this model. Select faces and Generate to re-fit it.");
            return;
        }

        if (r.fromTrack)
        {
            Say("Biomech: editing \"" + primary.decalName + "\" - outline = track \"" + outlineTrack.Label()
                + "\". Change any setting to re-fit it, reshape the track to move its edge, Generate to re-roll. Esc goes back to the Pointer.");
            return;
        }

        Say("Biomech: editing \"" + primary.decalName + "\" - " + toSpots + " faces, its settings are in the bar. "
            + "Change any to re-fit it, Generate to re-roll, Delete to remove. Esc goes back to the Pointer.");
    }

    /// <summary>
    /// A model swap makes every selected triangle index stale - they must not be
    /// read against a different mesh.
    /// </summary>
    public void OnModelChanged()
    {
        EndStroke();
        current = null;
        currentTwin = null;
        regenPending = false;
        selectionUsed = false;
        if (selection != null) selection.Invalidate();
        if (fence != null) fence.Clear();
        if (fenceInput != null) fenceInput.Cancel();
    }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// The brush radius in world units (see DecalSettings.radius).
    /// </summary>
    public float BrushRadiusWorld()
    {
        if (brushSettings == null) brushSettings = FindObjectOfType<DecalSettings>(true);
        // The radius is kept above zero so dab spacing and depth never collapse.
        if (brushSettings != null) return Mathf.Max(1e-5f, brushSettings.radius);
        return fallbackRadius;
    }

    /// <summary>Current screen radius of the brush at the point under the cursor.</summary>
    private float ScreenRadius(Camera cam)
    {
        Vector3 a = cam.WorldToScreenPoint(cursorWorld);
        Vector3 b = cam.WorldToScreenPoint(cursorWorld + cam.transform.right * BrushRadiusWorld());
        // Never below 4 px, so the dab spacing in HandlePointer stays positive on a far or tiny
        // brush.
        return Mathf.Max(4f, Vector2.Distance(a, b));
    }

    /// <summary>
    /// The ordinary mesh raycast. Works whether or not a PbrDecalTool exists, so the
    /// faces can be selected before a decal project is even open.
    /// </summary>
    private bool RaycastModel(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal, out float distance)
    {
        distance = 0f;

        bool hit = decalTool != null
            ? decalTool.Raycast(cam, screen, out world, out normal)
            : RaycastPlain(cam, screen, out world, out normal);

        if (hit) distance = Vector3.Distance(cam.transform.position, world);
        return hit;
    }

    private static bool RaycastPlain(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero;
        normal = Vector3.up;

        RaycastHit hit;
        // The paint target only.
        if (!Physics.Raycast(cam.ScreenPointToRay(screen), out hit,
                             float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) return false;

        world = hit.point;
        normal = hit.normal;
        return true;
    }

    /// <summary>
    /// Stop the camera from taking the input while a stroke is cutting over the
    /// model. Released through EndStroke.
    /// </summary>
    private void LockCamera(bool on)
    {
        // Only a real change touches the camera, so repeated EndStroke calls do not release a
        // block another owner set.
        if (on == cameraLocked) return;

        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    /// <summary>
    /// The fence's own press-level claim, so a press the fence input will use
    /// is not taken by the camera.
    /// </summary>
    public bool ClaimsPress(Vector2 pos)
    {
        if (!active || !FromFence() || fenceInput == null) return false;
        if (PointerInput.NavModifierHeld() || IsPointerOverUI(pos)) return false;
        return fenceInput.ClaimsPress(ResolveCamera(), pos);
    }

    public Camera ResolveCamera()
    {
        if (viewCamera != null) return viewCamera;

        if (orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;

        return viewCamera;
    }

    public Transform ModelRoot()
    {
        return modelImporter != null && modelImporter.currentModel != null ? modelImporter.currentModel.transform : null;
    }

    public bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;

        // Unity's screen y runs up from the bottom while the panel's runs down, so y is flipped
        // before converting.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    public bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;

        FocusController focus = uiDocument.rootVisualElement.focusController;
        if (focus == null) return false;

        // Walks up from the focused element, so focus inside a text field's inner parts still
        // counts as typing.
        for (VisualElement element = focus.focusedElement as VisualElement; element != null; element = element.parent)
            if (element is TextField) return true;

        return false;
    }

    public void Say(string msg)
    {
        lastSaid = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    private void OnDisable()
    {
        // Releases the camera lock if the component is disabled mid-stroke.
        EndStroke();
    }
}
