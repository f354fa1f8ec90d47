/*
 * Lets the user lay trim-sheet pieces onto the quads of a room mesh by clicking or dragging. A
 * piece is a region id, a fill mode, a rotation and two mirror flags, and Ctrl+click copies these
 * from a quad. Update gates input on the active flag, the input blocker, the app state, the camera
 * and the UI, then updates the hover highlight and runs press, drag and release. BeginStroke
 * snapshots the quad assignments, PaintAt and PaintSegment raycast and rewrite quads, and
 * EndStroke pushes the UVs once and records one undo step from the before and after snapshots.
 * Every option change is saved to PlayerPrefs and mirrored to the option bar through SyncFromTool.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// Trim Sheet — the tool.
//
// This drives the *room*, not the brush. The quad under the pointer is found through the room's own
// TrimQuadMesh.Raycast. Each drag is recorded as one undo step in the paint engine's undo journal.

public class TrimSheetTool : MonoBehaviour
{
    [Header("Scene references")]
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;
    public TrimSheetController controller;
    public TrimSheet sheet;
    public TrimQuadMesh quadMesh;
    public TrimSheetHighlight highlight;
    public TrimSheetOptionBar optionBar;
    public TrimSheetDiagnostics diagnostics;

    // The piece being laid down.
    public int regionId = 1;
    public int mode;                           // TrimFill.Stretch or .Tile
    public int rotation;                       // 0..3
    public bool flipU;
    public bool flipV;

    /// <summary>
    /// Seconds after a first New Room click during which a second click goes ahead without asking
    /// again.
    /// </summary>
    public float confirmWindow = 5f;
    /// <summary>
    /// PaintSegment treats values below 1 as 1.
    /// </summary>
    public float samplePx = 6f;                // a dab every this many screen pixels

    public bool trimActive;
    /// <summary>
    /// Index of the quad under the pointer, or -1 when there is none or hover is suppressed by the
    /// UI or the camera.
    /// </summary>
    public int hoverQuad = -1;

    /// <summary>
    /// strokes counts every EndStroke. quadsPainted counts only quads PaintAt actually changed.
    /// </summary>
    public int strokes;
    public int quadsPainted;
    public bool strokePainting;
    public string lastStatus = "";

    /// <summary>
    /// Mirrors the last value written to orbitCamera.blockInput, so LockCamera only writes on a
    /// change.
    /// </summary>
    bool cameraLocked;
    bool strokeChanged;                        // did this drag repaint anything?
    int[] strokeBefore;                        // before-snapshot for the whole drag, for undo
    /// <summary>
    /// Unscaled time until which a repeat New Room click is taken as confirmation; -1 means none is
    /// pending.
    /// </summary>
    float confirmUntil = -1f;
    /// <summary>
    /// Pointer position of the last dab, where the next drag segment starts.
    /// </summary>
    Vector2 lastScreen;
    /// <summary>
    /// Keeps HandleRoomReady from being subscribed to OnRoomReady more than once.
    /// </summary>
    bool readyHooked;

    /// <summary>
    /// PlayerPrefs keys shared by LoadOptions and SaveOptions.
    /// </summary>
    const string KeyRegion = "smp.trim.region";
    const string KeyMode = "smp.trim.mode";
    const string KeyRot = "smp.trim.rot";
    const string KeyFlipU = "smp.trim.flipu";
    const string KeyFlipV = "smp.trim.flipv";

    void Awake()
    {
        // Loads the saved options before the first frame; the inspector values act as the
        // defaults.
        LoadOptions();
    }

    public void LoadOptions()
    {
        // Each read falls back to the field's current value. Mode is clamped into the
        // Stretch..Tile range, and flips are stored as 0 or 1.
        regionId = PlayerPrefs.GetInt(KeyRegion, regionId);
        mode = Mathf.Clamp(PlayerPrefs.GetInt(KeyMode, mode), (int)TrimFill.Stretch, (int)TrimFill.Tile);
        // Masking keeps rotation in 0..3 even for bad stored values: 6 becomes 2, and -1 becomes
        // 3.
        rotation = PlayerPrefs.GetInt(KeyRot, rotation) & 3;
        flipU = PlayerPrefs.GetInt(KeyFlipU, flipU ? 1 : 0) != 0;
        flipV = PlayerPrefs.GetInt(KeyFlipV, flipV ? 1 : 0) != 0;
    }

    public void SaveOptions()
    {
        PlayerPrefs.SetInt(KeyRegion, regionId);
        PlayerPrefs.SetInt(KeyMode, mode);
        PlayerPrefs.SetInt(KeyRot, rotation);
        PlayerPrefs.SetInt(KeyFlipU, flipU ? 1 : 0);
        PlayerPrefs.SetInt(KeyFlipV, flipV ? 1 : 0);
    }

    public bool HasRoom()
    {
        // True only when a controller is bound and it reports a room.
        return controller != null && controller.HasRoom();
    }

    // ------------------------------------------------------------------ options (called from the panel)

    public void SetRegion(int id)
    {
        // A blank is always valid; any other id must name a piece on the sheet.
        if (sheet != null && sheet.HasSheet() && sheet.Find(id) == null) id = 0;
        // When no sheet is loaded, the id is kept unchecked.
        regionId = id;
        SaveOptions();
        if (optionBar != null) optionBar.SyncFromTool();
        // A message is shown only when the id resolves to a piece, so a blank id gets its message
        // only if the sheet returns a region for 0.
        TrimRegion r = sheet != null ? sheet.Find(regionId) : null;
        if (r != null)
            Status(regionId == 0
                ? "Trim Sheet: BLANK - click a quad to clear it."
                : "Trim Sheet: piece " + r.name + " - click or drag over the walls to lay it. R turns, X / Y mirror.");
    }

    public void SetMode(int m)
    {
        mode = Mathf.Clamp(m, (int)TrimFill.Stretch, (int)TrimFill.Tile);
        SaveOptions();
        if (optionBar != null) optionBar.SyncFromTool();
        Status(mode == (int)TrimFill.Tile
            ? "Trim Sheet: TILE - neighbors with the same piece continue one picture (one repeat = the piece's tile size)."
            : "Trim Sheet: STRETCH - every quad shows the whole piece.");
    }

    public void Rotate()
    {
        // Cycles 0, 1, 2, 3, 0; the status shows rotation * 90, so 3 reads 270 degrees.
        rotation = (rotation + 1) & 3;
        SaveOptions();
        if (optionBar != null) optionBar.SyncFromTool();
        Status("Trim Sheet: rotation " + (rotation * 90) + " degrees.");
    }

    public void SetRotation(int r)
    {
        // Unlike Rotate, this sets no status message.
        rotation = r & 3;
        SaveOptions();
        if (optionBar != null) optionBar.SyncFromTool();
    }

    public void SetFlipU(bool on)
    {
        flipU = on; SaveOptions();
        if (optionBar != null) optionBar.SyncFromTool();
        Status("Trim Sheet: mirror left-right " + (flipU ? "on" : "off") + ".");
    }

    public void SetFlipV(bool on)
    {
        flipV = on; SaveOptions();
        if (optionBar != null) optionBar.SyncFromTool();
        Status("Trim Sheet: mirror top-bottom " + (flipV ? "on" : "off") + ".");
    }

    public void SetActive(bool on)
    {
        // Returns early on no change, so the blocker, option bar and status are not touched twice.
        if (trimActive == on) return;
        trimActive = on;
        if (paintInputBlocker != null) paintInputBlocker.trimSheetActive = on;
        Debug.Log("[TrimSheet] tool " + (on ? "ON" : "OFF") + " (room bound=" + HasRoom() + ")");

        // The top bar only while the tool is on.
        if (optionBar != null) optionBar.SetVisible(on);

        if (on)
        {
            // Subscribing here means rooms built later while the tool is on still rebuild the
            // palette.
            HookReady();
            if (HasRoom()) Status("Trim Sheet: pick a piece on the top bar, then click or drag over the walls. R turns it, X / Y mirror it, Ctrl+click picks.");
            else Status("Trim Sheet: press New Room on the top bar to start the room (File > New Trim Room works too).");
        }
        else
        {
            // A drag in progress is closed first so it still becomes an undo step before the
            // camera is released.
            if (strokePainting) EndStroke();
            LockCamera(false);
            if (highlight != null) highlight.Hide();
            hoverQuad = -1;
        }
    }

    // ------------------------------------------------------------------ the room itself

    void HookReady()
    {
        // Safe to call repeatedly; a missing controller is retried on the next call.
        if (readyHooked || controller == null) return;
        controller.OnRoomReady += HandleRoomReady;
        readyHooked = true;
    }

    void OnDestroy()
    {
        // Unsubscribes only if HookReady actually subscribed.
        if (readyHooked && controller != null) controller.OnRoomReady -= HandleRoomReady;
    }

    // If the room is rebuilt while the tool is up, rebuild the palette chips and say how many quads
    // the room actually has.
    void HandleRoomReady()
    {
        if (optionBar != null) optionBar.RebuildPalette();
        // The quad count comes from quadMesh, which this line expects to be assigned.
        if (trimActive)
            Status("Trim Sheet: room ready (" + quadMesh.quads.Count + " quads). Pick a piece and click the walls. R turns it, X / Y mirror it.");
    }

    public bool NewRoom(bool confirmed)
    {
        if (controller == null || appManager == null) { Status("Trim Sheet: not wired."); return false; }

        // Confirmation is needed only when a model is loaded that the room would replace.
        bool replaces = appManager.modelImporter != null && appManager.modelImporter.currentModel != null;
        // Two-click confirm. With confirmWindow 5, a first click at t=10 sets confirmUntil to 15.
        // A second click at t=12 passes straight through, while a click at t=16 asks again.
        // Passing confirmed=true skips the check.
        if (!confirmed && replaces && Time.unscaledTime > confirmUntil)
        {
            confirmUntil = Time.unscaledTime + confirmWindow;
            Status("Trim Sheet: New Room REPLACES the current model and its paint. Click New Room again to go ahead.");
            return false;
        }
        // Reset so the next New Room asks again.
        confirmUntil = -1f;

        // Closes a drag so its undo step is recorded before the quads are rebuilt.
        if (strokePainting) EndStroke();
        HookReady();
        controller.NewRoom();
        // The build may finish later; HandleRoomReady then reports the real quad count.
        Status("Trim Sheet: building a " + controller.cellsWide + " x " + controller.cellsDeep + " x " + controller.cellsHigh + " room...");
        return true;
    }

    // The side panel's own New Room: builds the room without asking first, then puts the tool on,
    // so nobody has to go looking for the Tools list.
    public void NewRoomAndSelect()
    {
        // The tool is selected only if the room build actually started.
        if (!NewRoom(true)) return;
        if (toolsPanel != null) toolsPanel.SelectTrimSheet();
    }

    public void FillAll()
    {
        if (!HasRoom()) { Status("Trim Sheet: no room loaded - press New Room."); return; }
        if (strokePainting) EndStroke();
        // Snapshot before the change; AssignAll returns how many quads it changed.
        int[] before = quadMesh.Snapshot();
        int n = quadMesh.AssignAll(regionId, mode, rotation, flipU, flipV);
        // When nothing changed, no UV refresh and no undo step happen.
        if (n == 0) { Status("Trim Sheet: every quad already shows that."); return; }
        quadMesh.RefreshPaintUvs();
        RecordUndo(before, "Trim fill all");
        Status("Trim Sheet: " + n + " quads set.");
    }

    public void ClearAll()
    {
        if (!HasRoom()) { Status("Trim Sheet: no room loaded - press New Room."); return; }
        if (strokePainting) EndStroke();
        int[] before = quadMesh.Snapshot();
        // Clearing means region 0, Stretch, no rotation and no mirroring.
        int n = quadMesh.AssignAll(0, (int)TrimFill.Stretch, 0, false, false);
        if (n == 0) { Status("Trim Sheet: already blank."); return; }
        quadMesh.RefreshPaintUvs();
        RecordUndo(before, "Trim clear all");
        Status("Trim Sheet: " + n + " quads cleared.");
    }

    // ------------------------------------------------------------------ input (runs every frame)

    void Update()
    {
        // The room's mesh is no longer attached, so the room is gone: detach instead of pushing into
        // a mesh nothing renders any more.
        if (quadMesh != null && quadMesh.quads.Count > 0 && !quadMesh.IsAttached())
        {
            // The drag is closed before Detach. EndStroke records undo only while HasRoom still
            // holds.
            if (strokePainting) EndStroke();
            quadMesh.Detach();
            if (controller != null) controller.roomReady = false;
            if (highlight != null) highlight.Hide();
            if (trimActive) Status("Trim Sheet: the room was replaced - press New Room to start another.");
        }

        // The detach check above runs even while the tool is off; everything below runs only while
        // it is on.
        if (!trimActive) return;

        // Let the diagnostics explain a click that will be ignored.
        if (diagnostics != null && PointerInput.HasDevice() && PointerInput.WasPressedThisFrame())
        {
            // Runs on every press before the gates below, so it can explain which gate will drop
            // the click. A null or empty answer means nothing to report.
            string why = diagnostics.OnPress(this);
            if (!string.IsNullOrEmpty(why)) Status("Trim Sheet: click ignored - " + why);
        }

        // If painting is blocked
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            // Each frame this gate holds, a drag is closed, the camera released and the highlight
            // hidden, so an interrupted drag still becomes one undo step.
            if (strokePainting) EndStroke();
            LockCamera(false);
            if (highlight != null) highlight.Hide();
            return;
        }

        // Only active in Painting state
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            // Same shutdown as the blocker gate, for leaving the Painting state.
            if (strokePainting) EndStroke();
            LockCamera(false);
            if (highlight != null) highlight.Hide();
            return;
        }

        // Ensure viewCamera is set
        if (viewCamera == null)
        {
            // Falls back to the main camera each frame until one is found.
            viewCamera = Camera.main;
        }
        if (viewCamera == null) return;

        if (!PointerInput.HasDevice()) return;

        Vector2 screenPos = PointerInput.Position();

        // Check if camera is being adjusted
        bool cameraBusy = orbitCamera != null && (orbitCamera.isRotating ||
                         orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        // Same value as cameraBusy. These conditions suppress hover, refuse new strokes and cut
        // off a drag.
        bool cameraRotating = cameraBusy;

        // Magic-area check
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(screenPos);

        // Computed once and shared by the keys, hover and press handling.
        bool overUI = IsPointerOverUI(screenPos);

        // Keys are handled before painting, so a rotate or mirror pressed this frame applies to a
        // press in the same frame.
        HandleKeys(overUI);

        // Hover the quad under the pointer so the user can see what they are about to touch.
        if (HasRoom() && !overUI && !cameraBusy)
        {
            Vector3 hitPoint;
            TrimQuad hit = quadMesh.Raycast(viewCamera.ScreenPointToRay(screenPos), out hitPoint);
            // Cleared to -1 on a miss, so diagnostics and the highlight see no quad.
            hoverQuad = hit != null ? hit.index : -1;
            if (highlight != null)
            {
                if (hit != null) highlight.Show(hit); else highlight.Hide();
            }
        }
        else
        {
            hoverQuad = -1;
            if (highlight != null) highlight.Hide();
        }

        // Mouse down
        if (PointerInput.WasPressedThisFrame() && !cameraRotating && !inMagicArea && !overUI)
        {
            // A press without a room only reports; no stroke begins.
            if (!HasRoom())
            {
                Status("Trim Sheet: no room loaded - press New Room on the top bar.");
                return;
            }
            // Ctrl or Command plus click copies the quad's settings instead of painting, and
            // starts no stroke.
            if (CtrlHeld())
            {
                Pick(screenPos);
                return;
            }
            // The snapshot must precede the first PaintAt so undo restores the quads as they were
            // before the first dab.
            BeginStroke();
            // True when the ray hits any quad, even one already showing this piece. That starts
            // the drag and locks the camera. A miss drops the snapshot.
            if (PaintAt(screenPos))
            {
                strokePainting = true;
                lastScreen = screenPos;
                LockCamera(true);
            }
            else
            {
                // Missed the model entirely - nothing to undo, nothing to count.
                strokeBefore = null;
            }
        }
        // Mouse drag
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // If the camera starts moving mid-drag, the stroke ends with what was painted so far.
            if (cameraRotating)
            {
                EndStroke();
                LockCamera(false);
            }
            else
            {
                // Fills the gap between this frame's and last frame's pointer positions.
                PaintSegment(lastScreen, screenPos);
                lastScreen = screenPos;
            }
        }
        // Mouse up
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            // The release paints up to the release position before ending. A press and release in
            // one frame run both branches, giving one dab stroke.
            PaintSegment(lastScreen, screenPos);
            lastScreen = screenPos;
            EndStroke();
            LockCamera(false);
        }
    }

    // Rotate / mirror with the keys.
    void HandleKeys(bool overUI)
    {
        // No keyboard, or a pointer over the UI, means no shortcuts.
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || overUI) return;

        // Ctrl+R etc belong to the rest of the app.
        if (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed ||
            keyboard.leftCommandKey.isPressed || keyboard.rightCommandKey.isPressed) return;
        // Alt combinations are also left alone.
        if (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed) return;

        // Don't steal the keys while someone is typing into a field.
        if (TextFieldHasFocus()) return;

        // Each key toggles independently, so several pressed in one frame all apply.
        if (keyboard.rKey.wasPressedThisFrame) Rotate();
        if (keyboard.xKey.wasPressedThisFrame) SetFlipU(!flipU);
        if (keyboard.yKey.wasPressedThisFrame) SetFlipV(!flipV);
    }

    bool TextFieldHasFocus()
    {
        // Without a UI document, no field can have focus.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        Focusable f = uiDocument.rootVisualElement.focusController != null
            ? uiDocument.rootVisualElement.focusController.focusedElement : null;
        // Focus can land on the TextField itself or on an element whose parent is the TextField,
        // so both are checked.
        if (f is TextField) return true;
        VisualElement ve = f as VisualElement;
        return ve != null && ve.parent is TextField;
    }

    static bool CtrlHeld()
    {
        Keyboard keyboard = Keyboard.current;
        // Without a keyboard, Ctrl counts as not held.
        if (keyboard == null) return false;
        return keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed ||
               keyboard.leftCommandKey.isPressed || keyboard.rightCommandKey.isPressed;
    }

    void OnDisable()
    {
        // Disabling mid-drag still records the stroke and unblocks the orbit camera.
        if (strokePainting) EndStroke();
        LockCamera(false);
    }

    // ------------------------------------------------------------------ picking

    void Pick(Vector2 screenPos)
    {
        Vector3 hitPoint;
        // A miss leaves every option unchanged.
        TrimQuad q = quadMesh.Raycast(viewCamera.ScreenPointToRay(screenPos), out hitPoint);
        if (q == null) return;

        // Copies all five assignment fields as they are; unlike SetRegion, the region id is not
        // checked against the sheet.
        regionId = q.regionId;
        mode = q.mode;
        rotation = q.rotation;
        flipU = q.flipU;
        flipV = q.flipV;
        SaveOptions();
        if (optionBar != null) optionBar.SyncFromTool();
        TrimRegion r = sheet != null ? sheet.Find(regionId) : null;
        // Falls back to the numeric id when the sheet has no region for it.
        Status("Trim Sheet: picked " + (r != null ? r.name : regionId.ToString()) + ", " + (mode == (int)TrimFill.Tile ? "Tile" : "Stretch") + ", " + (rotation * 90) + " degrees" + (flipU ? ", mirrored left-right" : "") + (flipV ? ", mirrored top-bottom" : "") + ".");
    }

    // ------------------------------------------------------------------ painting

    // One drag is one undoable change. Snapshot before the first dab, record the undo step after
    // the last one.
    void BeginStroke()
    {
        // With no mesh the snapshot is null, and RecordUndo then skips the step.
        strokeBefore = quadMesh != null ? quadMesh.Snapshot() : null;
        strokeChanged = false;
    }

    void EndStroke()
    {
        // Undo is recorded only if a dab changed something. The UVs are pushed once per drag here
        // rather than on every dab.
        if (strokeChanged && quadMesh != null && HasRoom())
        {
            quadMesh.PushUvs();
            quadMesh.RefreshPaintUvs();
            // Name it by the piece.
            TrimRegion r = sheet != null ? sheet.Find(regionId) : null;
            RecordUndo(strokeBefore, "Trim piece " + (r != null ? r.name : regionId.ToString()));
        }
        // Diagnostics hear about every stroke end, changed or not.
        if (diagnostics != null) diagnostics.OnStrokeEnd(this, strokeChanged);
        strokeBefore = null;
        strokeChanged = false;
        strokePainting = false;
        // Counts forced endings and strokes that changed nothing.
        strokes++;
    }

    // Walks a drag so a quick move never leaves gaps between dabs.
    void PaintSegment(Vector2 from, Vector2 to)
    {
        float distance = Vector2.Distance(from, to);
        // Under half a pixel of movement, a single dab at the end point is enough.
        if (distance < 0.5f) { PaintAt(to); return; }

        // Dabs are spread evenly along the segment, excluding its start, which the previous dab
        // covered. For example, distance 20 with samplePx 6 gives ceil(3.33) = 4 dabs, at 25%,
        // 50%, 75% and 100%. The 512 cap bounds one frame's work.
        int steps = Mathf.Clamp(Mathf.CeilToInt(distance / Mathf.Max(1f, samplePx)), 1, 512);
        for (int i = 1; i <= steps; i++)
            PaintAt(Vector2.Lerp(from, to, (float)i / steps));
    }

    // Returns true if the pointer was over the room (whether or not it changed a quad).
    bool PaintAt(Vector2 screenPos)
    {
        if (!HasRoom()) return false;

        Vector3 hitPoint;
        TrimQuad q = quadMesh.Raycast(viewCamera.ScreenPointToRay(screenPos), out hitPoint);
        if (q == null) return false;

        // An unchanged quad still counts as a hit, so the drag continues, but it adds nothing to
        // undo or the counters.
        if (q.SameAssignment(regionId, mode, rotation, flipU, flipV)) return true;

        q.regionId = regionId;
        q.mode = mode;
        // Masked again because rotation is a public field that can be set out of range.
        q.rotation = rotation & 3;
        q.flipU = flipU;
        q.flipV = flipV;
        // Updates just this quad per dab; the mesh-wide UV push waits for EndStroke.
        quadMesh.ApplyQuad(q);
        strokeChanged = true;
        quadsPainted++;
        return true;
    }

    // ------------------------------------------------------------------ undo

    void RecordUndo(int[] before, string label)
    {
        // Without a before snapshot, a mesh or a journal, no step is recorded.
        if (before == null || quadMesh == null || paintEngine == null || paintEngine.undoJournal == null) return;
        // The after snapshot is taken now, after the change has been applied.
        int[] after = quadMesh.Snapshot();
        // The delegates capture this local, so they keep targeting this mesh even if quadMesh is
        // reassigned, and they do nothing once it is detached. The first restores the before
        // snapshot, the second the after snapshot.
        TrimQuadMesh mesh = quadMesh;
        paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(label,
            delegate { if (mesh != null && mesh.IsAttached()) mesh.Restore(before); },
            delegate { if (mesh != null && mesh.IsAttached()) mesh.Restore(after); }));
    }

    // ------------------------------------------------------------------ misc

    void Status(string msg)
    {
        // Kept even without a status bar, so the last message can still be read.
        lastStatus = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    void LockCamera(bool on)
    {
        // Skips the write when the state is unchanged.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    public bool IsPointerOverUI(Vector2 screenPos)
    {
        // Without a UI document or panel, the pointer never counts as over the UI.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Screen y grows upward and panel y downward, hence the flip. Any element picked at that
        // spot counts as UI.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
