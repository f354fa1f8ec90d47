/*
 * Runs an interactive tool for laying text along paths of dots placed on the current model. Update
 * reads keys and then hands the pointer to HandlePointer, which routes presses to OnPress and held
 * moves to OnDrag. Those change the selected TextPathData and report each change through Edited.
 * ProcessBakes then bakes any path whose revision has moved past bakedRevision, and commits the
 * uncommitted work once the pointer is up and edits have gone quiet. Curves for each path and its
 * symmetric mirror are cached by revision and model matrix. SetActive remembers the painter's
 * layer on entry and restores it on exit, and selecting a path switches to that path's own layer.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Holds both the defaults for the next path and the live interaction state for the selected one;
/// every mutation ends in Edited, so the store hears of it and the idle commit timer restarts.
/// </summary>
public class TextPathTool : MonoBehaviour
{
    [Header("UI")]
    public UIDocument uiDocument;

    [Header("Objects")]
    public TextPathStore     store;
    /// <summary>
    /// Paints a path onto its layer: Bake with false runs whenever a revision changes, and Bake
    /// with true runs at a commit.
    /// </summary>
    public TextPathBaker     baker;
    /// <summary>
    /// Read only for a path's strip aspect and line count, which turn a letter height into a
    /// painted length along the curve.
    /// </summary>
    public TextPathStripRenderer strips;
    public TextPathOverlay   overlay;
    public TextPathOptionBar optionBar;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera       orbitCamera;
    public Camera            viewCamera;
    public ModelImporter     modelImporter;
    public SubmeshVisibilityController submeshVisibility;

    /// <summary>
    /// Filled lazily by Visibility() when left unassigned.
    /// </summary>
    public PathPointVisibility pointVisibility;

    public StatusBarController statusBar;
    public PaintEngine         paintEngine;
    public TextPathStamper     stamper;
    public TextPathHandles     handles;

    // Defaults for the next new path (the bar's fields when nothing is selected).
    public string newText     = "TEXT";
    public string newFontName = "";
    /// <summary>
    /// Kept within 0.002..0.6 by SetHeight and by every height derived from a span length.
    /// </summary>
    public float  newHeight   = 0.05f;
    /// <summary>
    /// SetAlign keeps this in 0..2.
    /// </summary>
    public int    newAlign    = 1;
    [HideInInspector] public float newSpacing   = 0f;
    [HideInInspector] public float newOffset    = 0f;
    [HideInInspector] public float newLineSpacing = 0f;
    [HideInInspector] public bool  newStretch   = false;

    /// <summary>
    /// Record(true) follows a delete and Record(false) follows each commit.
    /// </summary>
    public TextPathUndo      undo;
    /// <summary>
    /// Created on first use by ConstrainToAngle through PathAngleSnap.For when left unassigned.
    /// </summary>
    public PathAngleSnap     angleSnap;

    // Drag kinds.
    public const int DragNone  = 0;
    /// <summary>
    /// DragStart, DragEnd and DragSlide double as the handle kinds that PickHandle returns, so a
    /// handle kind can be assigned to dragKind as it stands.
    /// </summary>
    public const int DragDot   = 1;
    public const int DragPlace = 2;
    public const int DragStart = 3;
    public const int DragEnd   = 4;
    public const int DragSlide = 5;
    /// <summary>
    /// The press hit a span handle and a dot at the same spot; OnDrag waits for a real move and
    /// then ResolvePending picks one of the two.
    /// </summary>
    public const int DragPending = 6;
    /// <summary>
    /// Moves run through handles.Drag, and the release calls handles.EndDrag.
    /// </summary>
    public const int DragTangent = 7;

    [HideInInspector] public bool        active        = false;
    [HideInInspector] public TextPathData selected     = null;
    [HideInInspector] public bool        placing       = false;    // click-by-click (or freehand) is growing selected
    /// <summary>
    /// Tells OnDrag what the held pointer is moving; HandlePointer resets it to DragNone on every
    /// new press and on release.
    /// </summary>
    [HideInInspector] public int         dragKind      = DragNone;
    /// <summary>
    /// The handle kind that shared a pending press with a dot, kept for ResolvePending.
    /// </summary>
    public int pendingHandle = 0;
    /// <summary>
    /// Index into selected.points, or -1 for none; Reverse mirrors it and Delete/Backspace removes
    /// the dot it names.
    /// </summary>
    public int selectedDot = -1;
    /// <summary>
    /// The dot moved by a DragDot drag; it is checked against the point count on every move.
    /// </summary>
    public int dragDot = -1;
    /// <summary>
    /// The dot that shared a pending press with a handle; ResolvePending sets it back to -1 after
    /// choosing.
    /// </summary>
    public int pendingDot = -1;
    [HideInInspector] public bool        freehandUsed  = false;    // the held press crossed the start threshold
    [HideInInspector] public Vector2     cursorScreen;
    [HideInInspector] public bool        cursorOnModel = false;
    /// <summary>
    /// Counts every preview bake that ProcessBakes makes while the component lives.
    /// </summary>
    [HideInInspector] public int         bakesThisSession = 0;

    private bool    pressLive;          // a left-button sequence is ours
    private bool    offModelArmed;      // the press started off the model (a finish click if it does not drag)
    /// <summary>
    /// Set by a right press during placing and cleared once the pointer strays more than
    /// finishClickPixels, so only a still right click finishes the path.
    /// </summary>
    private bool    rightArmed;
    private Vector2 rightPressScreen;
    private Vector2 pressScreen;
    private Vector2 lastFreehandScreen;
    /// <summary>
    /// pressArc and the span fields below are snapshots taken at the start of a handle drag, so
    /// DragHandle measures each move from the press and does not add up error frame by frame.
    /// </summary>
    private float   pressArc;           // arc length under the cursor when a handle drag began
    private float   pressSpanStart;
    private float   pressSpanEnd;
    private float   pressEndArc;
    /// <summary>
    /// True only while OpenColorPicker pushes the path's color into the brush, so OnBrushColorSet
    /// does not feed it straight back as an edit.
    /// </summary>
    private bool    suppressColorEcho;

    public SymmetrySettings symmetry;

    /// <summary>
    /// Subscribes to store, brush color and symmetry events; the symmetry lookup also finds
    /// inactive objects, and OnDestroy takes the same subscriptions down.
    /// </summary>
    private void Start()
    {
        if (store != null) store.OnChanged += OnStoreChanged;
        if (paintEngine != null) paintEngine.OnBrushColorSet += OnBrushColorSet;
        if (symmetry == null) symmetry = FindObjectOfType<SymmetrySettings>(true);
        if (symmetry != null) symmetry.OnChanged += OnSymmetryChanged;
    }

    /// <summary>
    /// The mirror plane or mode changed, so every cached mirror curve is stale; bumping the
    /// revision of each symmetric path makes ProcessBakes rebake it, and moving lastEditTime holds
    /// back the idle commit.
    /// </summary>
    private void OnSymmetryChanged()
    {
        mirrorCurves.Clear();
        if (!active || store == null) return;
        for (int i = 0; i < store.items.Count; i++)
            if (store.items[i] != null && store.items[i].symmetry) store.items[i].revision++;
        lastEditTime = Time.unscaledTime;
    }

    /// <summary>
    /// Same caching scheme as GetCurve, kept in a separate dictionary and built with the symmetry
    /// settings; unlike GetCurve it returns null for a curve that is not Usable, so callers only
    /// ever get a drawable mirror.
    /// </summary>
    public TextPathCurve GetMirrorCurve(TextPathData d)
    {
        if (d == null || !d.symmetry) return null;
        if (symmetry == null) symmetry = FindObjectOfType<SymmetrySettings>(true);
        if (symmetry == null || !symmetry.CanMirror()) return null;
        Transform root = ModelRoot();
        if (root == null) return null;
        Matrix4x4 m4 = root.localToWorldMatrix;
        CurveEntry e;
        if (mirrorCurves.TryGetValue(d, out e) && e.curve != null && e.revision == d.revision && e.matrix == m4)
            return e.curve.Usable ? e.curve : null;
        // A missing key leaves e null and a new entry is stored; a stale entry found in the
        // dictionary is refreshed in place.
        if (e == null) { e = new CurveEntry(); mirrorCurves[d] = e; }
        e.curve = TextPathCurve.Build(d, root, OrientationGizmo.PaintRaycastMask(), true, symmetry);
        e.revision = d.revision;
        e.matrix = m4;
        return e.curve.Usable ? e.curve : null;
    }

    /// <summary>
    /// Drops every subscription made in Start, and clears the paint blocker's flag only if this
    /// tool had set it by being active.
    /// </summary>
    private void OnDestroy()
    {
        if (symmetry != null) symmetry.OnChanged -= OnSymmetryChanged;
        if (store != null) store.OnChanged -= OnStoreChanged;
        if (paintEngine != null) paintEngine.OnBrushColorSet -= OnBrushColorSet;
        if (paintInputBlocker != null && active) paintInputBlocker.textPathActive = false;
    }

    /// <summary>
    /// Runs after any store change: a selected path that is no longer in the store is let go, and
    /// its cached curves and baked records are pruned.
    /// </summary>
    private void OnStoreChanged()
    {
        if (store == null) return;
        if (selected != null && !store.items.Contains(selected)) { selected = null; selectedDot = -1; placing = false; }
        // Drop cached curves for paths that left the store.
        var gone = new System.Collections.Generic.List<TextPathData>();
        foreach (var kv in curves) if (!store.items.Contains(kv.Key)) gone.Add(kv.Key);
        for (int i = 0; i < gone.Count; i++) { curves.Remove(gone[i]); mirrorCurves.Remove(gone[i]); }
        if (baker != null) baker.Prune(store.items);
        if (overlay != null) overlay.MarkDirty();
    }

    /// <summary>
    /// Does nothing when the state is unchanged. Entering registers ClaimsPress with the orbit
    /// camera and remembers the current layer. Leaving finishes any placing first, so a one-dot
    /// path is dropped before FlushCommit commits the rest, and only then restores the entry layer.
    /// </summary>
    public void SetActive(bool on)
    {
        if (active == on) return;
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.textPathActive = on;
        if (on && orbitCamera != null)
            orbitCamera.AddHandleClaim(ClaimsPress);

        // Remember where the painter was when we switch in, put them back when
        // we switch out. Cheap enough to do every edge.
        if (on)  RememberEntryLayer();

        if (!on)
        {
            if (placing) FinishPlacing();
            pressLive = false;
            dragKind = DragNone;
            FlushCommit();
            RestoreEntryLayer();
        }
        if (optionBar != null) optionBar.SetVisible(on);
        if (overlay != null) overlay.SetShown(on);

        if (on)
        {
            int n = store != null ? store.Count : 0;
            Say(n == 0
                ? "Text Path: click on the model to place dots for a path, click the last dot (or Enter) to finish. Type the words in the bar."
                : "Text Path: " + n + (n == 1 ? " path" : " paths") + ". Click one to edit it, or click empty model to start another.");
        }
    }

    // ===== Settings for the Build trio (the new path or the selected one) =====

    public string CurrentText()     { return selected != null ? selected.text : newText; }
    public string CurrentFontName() { return selected != null ? selected.fontName : newFontName; }
    public float  CurrentHeight()   { return selected != null ? selected.height : newHeight; }
    public float  CurrentSpacing()  { return selected != null ? selected.spacing : newSpacing; }
    public float  CurrentOffset()   { return selected != null ? selected.offset : newOffset; }
    public int    CurrentAlign()    { return selected != null ? selected.align : newAlign; }
    public float  CurrentLineSpacing() { return selected != null ? selected.lineSpacing : newLineSpacing; }
    public bool   CurrentStretch()     { return selected != null ? selected.stretch : newStretch; }
    /// <summary>
    /// With no selection this is the brush color, because StartNewPath copies the brush color into
    /// each new path.
    /// </summary>
    public Color  CurrentColor()    { return selected != null ? selected.color : (paintEngine != null ? paintEngine.brushColor : Color.white); }

    /// <summary>
    /// The default is always updated so the next new path inherits the text. The old label is
    /// captured before the change so the baker can rename the path's layer from it; an unchanged
    /// text makes no edit.
    /// </summary>
    public void SetText(string t)
    {
        if (t == null) t = "";
        newText = t;
        if (selected == null) return;
        if (selected.text == t) return;
        string before = selected.Label();
        selected.text = t;
        Edited(selected);
        if (baker != null) baker.RenameLayerForText(selected, before);
    }

    /// <summary>
    /// A null name becomes empty; there is no equality check, so each call counts as an edit of the
    /// selected path.
    /// </summary>
    public void SetFontName(string name)
    {
        newFontName = name ?? "";
        if (selected == null) return;
        selected.fontName = newFontName;
        Edited(selected);
    }

    /// <summary>
    /// Clamped before storing, e.g. 1.0 becomes 0.6 and 0.0001 becomes 0.002, for the default and
    /// the selected path alike.
    /// </summary>
    public void SetHeight(float h)
    {
        h = Mathf.Clamp(h, 0.002f, 0.6f);
        newHeight = h;
        if (selected == null) return;
        selected.height = h;
        Edited(selected);
    }

    /// <summary>
    /// Not clamped, unlike height, align and line spacing.
    /// </summary>
    public void SetSpacing(float s)
    {
        newSpacing = s;
        if (selected == null) return;
        selected.spacing = s;
        Edited(selected);
    }

    /// <summary>
    /// Out-of-range values are clamped to 0..2, and a value equal to the current one makes no edit.
    /// </summary>
    public void SetAlign(int a)
    {
        a = Mathf.Clamp(a, 0, 2);
        newAlign = a;
        if (selected == null) return;
        if (selected.align == a) return;
        selected.align = a;
        Edited(selected);
    }

    /// <summary>
    /// Clamped to -80..200 before it reaches either the default or the selected path.
    /// </summary>
    public void SetLineSpacing(float s)
    {
        s = Mathf.Clamp(s, -80f, 200f);
        newLineSpacing = s;
        if (selected == null) return;
        selected.lineSpacing = s;
        Edited(selected);
    }

    public void SetOffset(float o)
    {
        newOffset = o;
        if (selected == null) return;
        selected.offset = o;
        Edited(selected);
    }

    /// <summary>
    /// When stretch is switched off, the height is recomputed so the fixed-shape letters fill the
    /// current span. Example: span 0.1..0.6 on a curve of length 2 gives spanLen 1; with aspect 5
    /// and modelSize 1 the height becomes 1 / 5 / 1 = 0.2.
    /// </summary>
    public void SetStretch(bool on)
    {
        newStretch = on;
        if (selected == null) return;
        selected.stretch = on;
        if (!on)
        {
            // Going fixed means the letters keep their own height, so keep the
            // text's current length by carrying over the height that fills the
            // current span. Without this the first press would jump.
            TextPathCurve curve = GetCurve(selected);
            TextPathStripRenderer.Strip st = strips != null ? strips.Get(selected) : null;
            if (curve != null && curve.Usable && st != null)
            {
                float spanLen = (selected.spanEnd - selected.spanStart) * curve.length;
                selected.height = Mathf.Clamp(spanLen / Mathf.Max(0.01f, st.aspect) / curve.modelSize,
                                              0.002f, 0.6f);
                newHeight = selected.height;
            }
        }
        Edited(selected);
        Say(on ? "Text Path: Stretch on - the end handles stretch the letters; Size sets their height."
               : "Text Path: Stretch off - the letters keep their shape; the end handles resize the text.");
    }

    /// <summary>
    /// Only the selected path is recolored, with alpha forced to 1; there is no default color,
    /// since new paths take the brush color.
    /// </summary>
    public void SetColor(Color c)
    {
        if (selected == null) return;
        selected.color = new Color(c.r, c.g, c.b, 1f);
        Edited(selected);
    }

    /// <summary>
    /// Pushes the selected path's color into the brush before the picker opens, so the picker
    /// starts on that color; the suppress flag around the call keeps OnBrushColorSet from treating
    /// it as a user change.
    /// </summary>
    public void OpenColorPicker()
    {
        if (selected != null && paintEngine != null)
        {
            suppressColorEcho = true;
            paintEngine.SetBrushColorFromTool(selected.color);
            suppressColorEcho = false;
        }

        ColorSwatchController ctrl = FindObjectOfType<ColorSwatchController>(true);
        if (ctrl != null) ctrl.Open();

        if (selected == null)
            Say("Text Path: new paths take the brush color. Select a path first to recolor it.");
    }

    /// <summary>
    /// Any brush color change while the tool is active recolors the selected path and refreshes the
    /// bar; a color that matches the path already makes no edit.
    /// </summary>
    private void OnBrushColorSet(Color c)
    {
        if (!active) return;
        if (suppressColorEcho) return;
        if (selected == null) return;
        if (Approximately(selected.color, c)) return;
        SetColor(c);
        if (optionBar != null) optionBar.SyncFromTool();
    }

    /// <summary>
    /// Compares RGB only and ignores alpha; 0.002 is about half of one 8-bit step (1/255 ≈ 0.0039).
    /// </summary>
    private static bool Approximately(Color a, Color b)
    {
        return Mathf.Abs(a.r - b.r) < 0.002f &&
               Mathf.Abs(a.g - b.g) < 0.002f &&
               Mathf.Abs(a.b - b.b) < 0.002f;
    }

    /// <summary>
    /// At least 1, even when there is no strip or the strip reports fewer lines.
    /// </summary>
    public float LinesFor(TextPathData d)
    {
        if (d == null || strips == null) return 1f;
        TextPathStripRenderer.Strip s = strips.Get(d);
        return s != null ? Mathf.Max(1f, s.lines) : 1f;
    }

    // ===== Fit =====

    public void FitToPath()
    {
        if (selected == null) { Say("Text Path: select a path first, then Fit spreads the text along all of it."); return; }
        TextPathCurve c = GetCurve(selected);
        if (c == null || !c.Usable) { Say("Text Path: the path needs at least two dots."); return; }
        selected.spanStart = 0f;
        if (selected.stretch)
        {
            // Stretch text fills the whole path.
            selected.spanEnd = 1f;
        }
        else
        {
            TextPathStripRenderer.Strip st = strips != null ? strips.Get(selected) : null;
            if (st != null)
                selected.height = Mathf.Clamp(c.length / Mathf.Max(0.01f, st.aspect) / c.modelSize,
                                              0.002f, 0.6f);
            newHeight = selected.height;
            // With several lines the widest one fills the span.
            if (st != null && st.lineCount > 1)
                Say("Text Path: Fit - the widest of the " + st.lineCount +
                    " lines now spans the whole path.");
        }
        Edited(selected);
        if (optionBar != null) optionBar.SyncFromTool();
    }

    // ===== Reverse =====

    public void ReverseSelected()
    {
        if (selected == null) { Say("Text Path: select a path first, then Reverse flips which way the text reads."); return; }
        selected.Reverse();
        if (selectedDot >= 0) selectedDot = selected.Count - 1 - selectedDot;
        Edited(selected);
        Say("Text Path: reversed - the text now reads the other way along the path.");
    }

    /// <summary>
    /// The path is captured in d because the selection may change before the dialog is confirmed;
    /// the callback acts on d and clears the selection only if it still points at d.
    /// </summary>
    public void DeleteSelected()
    {
        if (selected == null) { Say("Text Path: select a path first to delete it."); return; }

        TextPathData d = selected;
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        DestructiveConfirmDialog.Show(root != null ? (root.Q("app") ?? root) : null,
            "Delete this\ntext path?",
            "\"" + d.Label() + "\" and its layer (" +
            (string.IsNullOrEmpty(d.layerName) ? "not painted yet" : d.layerName) + ") will be removed.",
            "Delete",
            () =>
            {
                // The painted layer goes first, then the undo record.
                if (baker != null) baker.RemoveLayerOf(d);
                if (selected == d) { selected = null; selectedDot = -1; placing = false; }
                if (store != null) store.Remove(d);
                // The undo snapshot is taken after the layer and store removal, so the record
                // holds the state without the path.
                if (undo != null) undo.Record(true);
                if (optionBar != null) optionBar.SyncFromTool();
                Say("Text Path: deleted. Ctrl+Z brings it back.");
            }, null);
    }

    /// <summary>
    /// FinishPlacing can drop a one-dot path and leave nothing selected, hence the second null
    /// check. ProcessBakes and FlushCommit bring every layer up to date first; a path the baker has
    /// no record of gets a committed bake before the stamper runs.
    /// </summary>
    public void StampSelected()
    {
        if (selected == null)
        {
            Say("Text Path: select a path first, then the check stamps it into the lit PBR channels.");
            return;
        }
        if (placing) FinishPlacing();
        if (selected == null) return;
        if (stamper == null)
        {
            Say("Text Path: stamp is not wired.");
            return;
        }

        TextPathData d = selected;
        ProcessBakes();
        FlushCommit();
        if (baker != null && !baker.HasRecord(d))
        {
            baker.Bake(d, GetCurve(d), true);
            d.bakedRevision = d.revision;
        }
        stamper.Stamp(d);
        Say(stamper.lastReport);
    }

    // Ends placing; a path with fewer than two dots is dropped.
    public void FinishPlacing()
    {
        if (!placing) return;
        placing = false;
        if (selected != null && selected.Count < 2)
        {
            // A single click is not a path.
            TextPathData dud = selected;
            selected = null; selectedDot = -1;
            if (store != null) store.Remove(dud);
            Say("Text Path: a path needs at least two dots - dropped. Click the model to start again.");
        }
        else if (selected != null)
        {
            Say("Text Path: path done. Drag dots to reshape it, drag the end handles to size the text, the diamond to slide it.");
        }
        if (optionBar != null) optionBar.SyncFromTool();
    }

    /// <summary>
    /// Lets other components report an edit through the same path as the tool's own changes.
    /// </summary>
    public void MarkEdited(TextPathData d) { Edited(d); }

    /// <summary>
    /// Each mutation ends here: the store is told which path changed, and lastEditTime restarts the
    /// idle timer that ProcessBakes compares against commitIdleSeconds.
    /// </summary>
    private void Edited(TextPathData d)
    {
        if (store != null) store.Changed(d);
        lastEditTime = Time.unscaledTime;
    }

    // ===== Per-frame update =====

    private void Update()
    {
        if (!active) return;
        if (overlay != null) overlay.MarkDirty();

        // While other tools have the input, any press in progress is dropped, but bakes still run
        // so earlier edits reach their layers and commit.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            pressLive = false;
            dragKind = DragNone;
            ProcessBakes();
            return;
        }

        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        // Without a camera or a loaded model nothing can be picked, so the press state is cleared.
        if (cam == null || root == null)
        {
            pressLive = false; dragKind = DragNone;
            return;
        }

        Keyboard kb = Keyboard.current;
        // Shortcuts are ignored while a text field has focus, so typing in the bar does not
        // trigger them.
        if (kb != null && !TextFieldHasFocus())
        {
            // Escape steps back one level per press: first it ends placing, then it drops the
            // selected dot, then it drops the selected path.
            if (kb.escapeKey.wasPressedThisFrame)
            {
                if (placing) FinishPlacing();
                else if (selectedDot >= 0) selectedDot = -1;
                else if (selected != null) { selected = null; if (optionBar != null) optionBar.SyncFromTool(); }
            }
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                if (placing) FinishPlacing();
            }
            // H toggles the dot's handles only when a dot is selected, nothing is being placed or
            // dragged, and neither Ctrl nor Alt is held.
            if (kb.hKey.wasPressedThisFrame && !placing && dragKind == DragNone &&
                selected != null && selectedDot >= 0 && handles != null && !kb.ctrlKey.isPressed && !kb.altKey.isPressed)
                handles.Toggle();
            // Delete and Backspace act only between drags: they remove the selected dot while more
            // than two remain, refuse at two, and with no dot selected delete the whole path
            // through its confirm dialog.
            if (kb.deleteKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame)
            {
                if (dragKind == DragNone)
                {
                    if (selected != null && selectedDot >= 0 && selected.Count > 2)
                    {
                        selected.RemovePoint(selectedDot); selectedDot = -1;
                        Edited(selected); Say("Text Path: dot removed.");
                    }
                    else if (selected != null && selectedDot >= 0)
                        Say("Text Path: a path keeps at least two dots. Delete on the bar removes the whole path.");
                    else if (selected != null && !placing)
                        DeleteSelected();
                }
            }
        }

        // Pointer handling comes before ProcessBakes so this frame's edits are baked in the same
        // frame.
        HandlePointer(cam, root);
        ProcessBakes();
    }

    // ===== Bakes: move changed paths to their layer, and decide when to commit =====

    public void ProcessBakes()
    {
        if (store == null || baker == null) return;

        for (int i = 0; i < store.items.Count; i++)
        {
            TextPathData d = store.items[i];
            if (d == null || d.revision == d.bakedRevision) continue;
            if (placing && d == selected && d.Count < 2) continue;  // one click is nothing to show yet

            TextPathCurve c = GetCurve(d);
            baker.Bake(d, c, false);
            d.bakedRevision = d.revision;
            if (d == selected) ActivateLayerOf(d);
            bakesThisSession++;
            lastEditTime = Time.unscaledTime;
            if (optionBar != null && d == selected) optionBar.SyncFromTool();
        }

        // Commit (stroke boundary) when nothing is being edited any more.
        if (!PointerInput.HasDevice() || !PointerInput.IsPressed())
        {
            if (baker.HasUncommitted() && Time.unscaledTime - lastEditTime > commitIdleSeconds)
                FlushCommit();
        }
    }

    /// <summary>
    /// Commits only the paths that have uncommitted work, then takes a single undo record for them
    /// all; the early return keeps a call with nothing pending from adding an empty entry.
    /// </summary>
    public void FlushCommit()
    {
        if (store == null || baker == null) return;
        if (!baker.HasUncommitted()) return;

        // Commit each part on its own layer, and only if that part changed - an
        // unchanged part must not push an empty undo entry.
        for (int i = 0; i < store.items.Count; i++)
        {
            TextPathData d = store.items[i];
            if (d == null) continue;
            TextPathCurve c = GetCurve(d);
            if (baker.HasUncommitted(d)) baker.Bake(d, c, true);
        }
        if (undo != null) undo.Record(false);
    }

    /// <summary>
    /// Seconds of quiet after the last edit before ProcessBakes commits.
    /// </summary>
    public float commitIdleSeconds = 0.35f;
    /// <summary>
    /// Starts at -1, so before any edit the idle gap counts as long over.
    /// </summary>
    private float lastEditTime = -1f;

    // ===== Screen <-> path =====

    // Tunable screen pixel radii.
    public float dotPickPixels    = 10f;
    public float handlePickPixels = 12f;
    public float curvePickPixels  = 8f;
    public float dragStartPixels  = 12f;
    public float freehandSpacingPixels = 40f;
    public float finishClickPixels = 5f;
    /// <summary>
    /// The shortest span a handle drag may leave, as a fraction of curve length, e.g. 0.02 of a
    /// length-2 curve is 0.04.
    /// </summary>
    public float minSpanFraction   = 0.02f;
    /// <summary>
    /// Cosine limit for reading a pending drag as along the curve; 0.7 allows about 45.6 degrees
    /// either side of the curve direction.
    /// </summary>
    public float alongCurveCos     = 0.7f;

    // ===== Pointer handling =====

    private void HandlePointer(Camera cam, Transform root)
    {
        if (!PointerInput.HasDevice()) return;

        Vector2 pos = PointerInput.Position();
        Vector2 cs = ConstrainToAngle(cam, root, pos);
        cursorScreen = cs;
        cursorOnModel = Raycast(cam, cs, out _, out _);

        bool modifierHeld = orbitCamera != null &&
            (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        // Right button: finish a placing path.
        Mouse mouse = Mouse.current;
        if (mouse != null)
        {
            // A right press arms a finish only while placing and off the UI; the release finishes
            // the path only if the press stayed within finishClickPixels.
            if (mouse.rightButton.wasPressedThisFrame)
            {
                rightArmed = placing && !IsPointerOverUI(pos);
                rightPressScreen = cs;
            }
            if (rightArmed && (cs - rightPressScreen).magnitude > finishClickPixels) rightArmed = false;
            if (mouse.rightButton.wasReleasedThisFrame)
            {
                bool fire = rightArmed && placing;
                rightArmed = false;
                if (fire) { FinishPlacing(); pressLive = false; dragKind = DragNone; return; }
            }
        }

        // Each new press first clears the old press state. Presses over UI, during camera
        // navigation or in the orbit camera's magic area are not taken. Otherwise any focused text
        // field is blurred so the keyboard shortcuts work again.
        if (PointerInput.WasPressedThisFrame())
        {
            pressLive = false;
            offModelArmed = false;
            dragKind = DragNone;
            if (modifierHeld || IsPointerOverUI(pos) ||
                (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) ||
                PointerInput.NavModifierHeld())
                return;

            BlurTextField();

            pressLive = true;
            pressScreen = cs;
            lastFreehandScreen = cs;
            freehandUsed = false;
            OnPress(cam, root, cs);
        }
        else if (pressLive)
        {
            // A held press feeds OnDrag each frame. On release the order matters: the off-model
            // finish click is handled first, then a freehand finish, then the tangent drag ends
            // and the drag state clears.
            if (PointerInput.IsPressed())
            {
                OnDrag(cam, root, cs);
            }
            else
            {
                pressLive = false;

                if (offModelArmed)
                {
                    offModelArmed = false;
                    // A press that started off the model and never moved is a
                    // "click off the model" finish.
                    if (placing && (cs - pressScreen).magnitude <= finishClickPixels)
                    {
                        FinishPlacing();
                        dragKind = DragNone;
                        dragDot = -1;
                        if (optionBar != null) optionBar.SyncFromTool();
                        return;
                    }
                }

                // A freehand drag ends the path where the drawing stopped.
                if (dragKind == DragPlace && freehandUsed && selected != null && selected.Count >= 2)
                    FinishPlacing();

                if (dragKind == DragTangent && handles != null) handles.EndDrag();
                dragKind = DragNone;
                dragDot = -1;
                // Restarting the idle timer at release gives ProcessBakes a full commitIdleSeconds
                // of quiet before it commits.
                lastEditTime = Time.unscaledTime;
                if (optionBar != null) optionBar.SyncFromTool();
            }
        }
    }

    /// <summary>
    /// The snap is cleared every frame and its drag state ended whenever no press is live. With
    /// Shift held it constrains one of three ways: a dragged dot relative to its own screen
    /// position, under key 1000 + its index; a freehand press relative to the press point, under
    /// key 1; and the hover while placing relative to the last dot in world space.
    /// </summary>
    public Vector2 ConstrainToAngle(Camera cam, Transform root, Vector2 pos)
    {
        if (angleSnap == null) angleSnap = PathAngleSnap.For(gameObject);
        angleSnap.Clear();
        if (!pressLive) angleSnap.EndDrag();
        if (cam == null || root == null || selected == null) return pos;
        if (!PointerInput.ShiftHeld()) return pos;

        if (pressLive && dragKind == DragDot && dragDot >= 0 && dragDot < selected.Count)
            return angleSnap.ConstrainDrag(1000 + dragDot,
                PathAngleSnap.ScreenOf(cam, NotesProjection.ModelLocalToWorld(root, selected.points[dragDot])), pos);

        if (pressLive && placing && dragKind == DragPlace)
            return angleSnap.ConstrainDrag(1, pressScreen, pos);

        if (!pressLive && placing && selected.Count > 0)
            return angleSnap.Constrain(cam, NotesProjection.ModelLocalToWorld(root, selected.points[selected.Count - 1]), pos);

        return pos;
    }

    /// <summary>
    /// Checks run in priority order: dots of a path being placed, then the selected path's handles,
    /// span handles, dots and curve, then the dots or curves of other paths, and only then empty
    /// model.
    /// </summary>
    private void OnPress(Camera cam, Transform root, Vector2 pos)
    {
        bool onModel = Raycast(cam, pos, out Vector3 hit, out Vector3 hitNormal);

        if (placing && selected != null)
        {
            // Still laying dots: a click on an end dot ends the path, a click on
            // another dot drags it, anything else adds a dot.
            int dot = PickDot(cam, root, selected, pos);
            // With at least two dots, pressing either end dot ends the path, so the first dot can
            // close it as well as the last.
            if (dot >= 0 && selected.Count >= 2 && (dot == 0 || dot == selected.Count - 1))
            {
                FinishPlacing(); pressLive = false; return;
            }
            if (dot >= 0)
            {
                BeginDotDrag(dot);
                return;
            }
            // A miss is only armed here; the release decides whether it was a still click that
            // finishes the path.
            if (!onModel) { offModelArmed = true; dragKind = DragNone; return; }

            // Points and normals are stored in model-local space, so a path follows the model when
            // its transform moves.
            selected.AddPoint(ToLocal(root, hit), ToLocalDir(root, hitNormal));
            selectedDot = selected.Count - 1;
            dragKind = DragPlace;
            Edited(selected);
            if (selected.Count == 2)
                Say("Text Path: keep clicking to add dots (hold Shift = level on X / Y). Click the last dot, press Enter or Done to finish.");
            return;
        }

        // Not placing: act on the selected path if the press lands on it.
        if (selected != null)
        {
            // Tangent handles get the first chance to take the press.
            if (handles != null && handles.TryPress(cam, root, pos)) return;
            TextPathCurve c = GetCurve(selected);

            int handle = PickHandle(cam, selected, c, pos);
            int dot = PickDot(cam, root, selected, pos);
            if (handle != DragNone && dot >= 0)
            {
                if (PointerInput.ShiftHeld()) { BeginDotDrag(dot); return; }
                // Both sit at the same point here, so wait for the first real move
                // and reshape only when the drag really goes along the path - a
                // purely sideways drag moves the dot instead.
                dragKind = DragPending;
                pendingHandle = handle;
                pendingDot = dot;
                selectedDot = dot;
                return;
            }
            if (handle != DragNone)
            {
                BeginHandleDrag(handle, cam, c, pos);
                return;
            }
            if (dot >= 0)
            {
                BeginDotDrag(dot);
                return;
            }

            // On the curve but not on a dot: add a dot there.
            int curveSample;
            if (PickCurve(cam, c, pos, out curveSample))
            {
                // The sample's control parameter gives the segment it lies on; e.g. ctrlParam 2.4
                // with 5 dots floors to 2, and the new dot goes in at index 3, between dots 2 and
                // 3. The clamp to Count - 2 keeps the insert index within the points.
                int insertAt = Mathf.Clamp(Mathf.FloorToInt(c.ctrlParam[curveSample]), 0, selected.Count - 2);
                // Put it where the cursor actually is.
                Vector3 wp = c.pos[curveSample];
                Vector3 wn = c.nrm[curveSample];
                if (onModel)
                {
                    wp = hit; wn = hitNormal;
                }
                // The model hit is preferred over the curve sample, since the sample is only the
                // nearest one on the polyline.
                selected.InsertPoint(insertAt + 1, ToLocal(root, wp), ToLocalDir(root, wn));
                Edited(selected);
                BeginDotDrag(insertAt + 1);
                Say("Text Path: dot added. Drag it to reshape the path; Delete removes it.");
                return;
            }
        }

        // Otherwise pick the path under the cursor (other paths, topmost first).
        if (store != null)
        {
            // Runs from the end of the list so the most recently added path wins an overlap. A
            // press on a curve only selects; pressLive goes false so the rest of that press does
            // nothing.
            for (int i = store.items.Count - 1; i >= 0; i--)
            {
                TextPathData d = store.items[i];
                if (d == null || d == selected) continue;
                int dot = PickDot(cam, root, d, pos);
                int s;
                bool curve = dot < 0 && PickCurve(cam, GetCurve(d), pos, out s);
                if (dot >= 0 || curve)
                {
                    Select(d);
                    if (dot >= 0) { BeginDotDrag(dot); return; }
                    pressLive = false;
                    return;
                }
            }
        }

        if (!onModel) return;

        // With a path selected, a press on empty model only clears the selection; a second press
        // is needed to start a new path.
        if (selected != null) { Select(null); pressLive = false; return; }

        // DragPlace lets the same press turn into a freehand drawing if it is held and moved.
        StartNewPath(root, hit, hitNormal);
        dragKind = DragPlace;
    }

    /// <summary>
    /// Runs every frame the press is held; a drag that misses the model leaves the dot or path
    /// unchanged for that frame.
    /// </summary>
    private void OnDrag(Camera cam, Transform root, Vector2 pos)
    {
        switch (dragKind)
        {
            case DragDot:
            {
                if (selected == null || dragDot < 0 || dragDot >= selected.Count) return;
                if (!Raycast(cam, pos, out Vector3 hit, out Vector3 n)) return;
                selected.SetPoint(dragDot, ToLocal(root, hit), ToLocalDir(root, n));
                Edited(selected);
                break;
            }
            case DragPlace:
            {
                if (selected == null) return;
                // Freehand: only lay dots once the pointer has really moved, and
                // space them out so the path is smooth rather than thick with
                // them - what matters is the shape, the tool spaces letters.
                if (!freehandUsed && (pos - pressScreen).magnitude < dragStartPixels) return;
                if ((pos - lastFreehandScreen).magnitude < freehandSpacingPixels) return;
                if (!Raycast(cam, pos, out Vector3 hit, out Vector3 n)) return;
                freehandUsed = true;
                lastFreehandScreen = pos;
                selected.AddPoint(ToLocal(root, hit), ToLocalDir(root, n));
                selectedDot = selected.Count - 1;
                Edited(selected);
                break;
            }
            case DragStart:
            case DragEnd:
            case DragSlide:
                DragHandle(cam, pos);
                break;
            case DragTangent:
                if (handles != null) handles.Drag(cam, root, pos);
                break;
            case DragPending:
                // The press happened on an end handle as well as on a dot, so the
                // drag can mean "move the dot" or "reshape the path" - the first
                // real move says which, and doing both at once is a mess. Resolve
                // once, then carry on with that drag.
                if ((pos - pressScreen).magnitude < dragStartPixels) break;
                ResolvePending(cam);
                // Once resolved, let the same frame carry the move instead of
                // waiting for the next one.
                if (dragKind != DragPending) OnDrag(cam, root, pos);
                break;
        }
    }

    // Decide what a shared-grab drag is. The handle wins whenever the pointer moves
    // along the curve at the end under it; a sideways move, or an end that cannot
    // absorb it, drags the dot.
    public void ResolvePending(Camera cam)
    {
        TextPathCurve curve = selected != null ? GetCurve(selected) : null;
        if (selected == null || pendingDot < 0 || pendingDot >= selected.Count)
        {
            dragKind = DragNone;
            return;
        }

        Vector2 pos = PointerInput.Position();
        if (curve != null && curve.Usable && DragIsAlongHandle(cam, curve, pos))
            BeginHandleDrag(pendingHandle, cam, curve, pressScreen);
        else
            BeginDotDrag(pendingDot);
        pendingDot = -1;
    }

    // True when the pointer's movement so far runs along the curve at the
    // grabbed handle rather than sideways.
    private bool DragIsAlongHandle(Camera cam, TextPathCurve c, Vector2 now)
    {
        Vector2 delta = now - pressScreen;
        if (delta.sqrMagnitude < 0.0001f) return false;

        float a0, a1, mid;
        HandleArcs(selected, c, out a0, out a1, out mid);
        float arc = pendingHandle == DragStart ? a0 : pendingHandle == DragEnd ? a1 : mid;

        // The direction along the curve at the handle, a hair either side.
        float len = c.length;
        // Samples one percent of the curve length either side of the handle, with a floor of 1e-5,
        // to get the screen-space direction.
        float step = Mathf.Max(1e-5f, len * 0.01f);
        Vector3 a, b, t;
        c.Evaluate(Mathf.Clamp(arc - step, 0f, len), out a, out t, out _);
        c.Evaluate(Mathf.Clamp(arc + step, 0f, len), out b, out t, out _);
        Vector3 sa = cam.WorldToScreenPoint(a);
        Vector3 sb = cam.WorldToScreenPoint(b);
        if (sa.z <= 0f || sb.z <= 0f) return false;
        Vector2 along = new Vector2(sb.x - sa.x, sb.y - sa.y);
        if (along.sqrMagnitude < 1e-6f) return false;

        float dot = Vector2.Dot(delta.normalized, along.normalized);
        if (Mathf.Abs(dot) < alongCurveCos) return false;

        // Pushing past either end of the curve reads as a sideways drag.
        if (arc <= step * 0.5f && dot < 0f) return false;
        if (arc >= len - step * 0.5f && dot > 0f) return false;
        return true;
    }

    /// <summary>
    /// Copies every default into the new path, sets the span to the whole curve and the color to
    /// the brush color with alpha 1, adds the first dot, then selects it and enters placing.
    /// </summary>
    private void StartNewPath(Transform root, Vector3 wp, Vector3 wn)
    {
        var d = new TextPathData();
        d.text        = newText;
        d.fontName    = newFontName;
        d.height      = newHeight;
        d.spacing     = newSpacing;
        d.offset      = newOffset;
        d.align       = newAlign;
        d.lineSpacing = newLineSpacing;
        d.stretch     = newStretch;
        d.spanStart   = 0f;
        d.spanEnd     = 1f;
        Color bc = paintEngine != null ? paintEngine.brushColor : Color.white;
        d.color = new Color(bc.r, bc.g, bc.b, 1f);
        d.AddPoint(ToLocal(root, wp), ToLocalDir(root, wn));

        if (store != null) store.Add(d);
        selected     = d;
        selectedDot  = 0;
        placing      = true;
        if (optionBar != null) optionBar.SyncFromTool();
        Say("Text Path: first dot placed. Click to add more dots (or drag to draw them), hold Shift to keep level on X / Y; click the last dot, press Enter, right-click or click off the model to finish.");
    }

    /// <summary>
    /// Selecting a different path first ends any placing, which may drop a one-dot path; the dot
    /// selection always clears.
    /// </summary>
    public void Select(TextPathData d)
    {
        if (placing && d != selected) FinishPlacing();
        selected = d;
        selectedDot = -1;
        if (d != null) ActivateLayerOf(d);
        if (optionBar != null) optionBar.SyncFromTool();
        if (d != null) Say("Text Path: \"" + d.Label() + "\" selected. Drag dots, handles or the diamond; the bar edits the words, font, size and color.");
    }

    private void BeginDotDrag(int dot)
    {
        dragKind = DragDot;
        dragDot = dot;
        selectedDot = dot;
    }

    /// <summary>
    /// Snapshots the press arc and span so DragHandle can work from differences against the press.
    /// </summary>
    private void BeginHandleDrag(int kind, Camera cam, TextPathCurve c, Vector2 pos)
    {
        dragKind = kind;
        pressArc = ArcFromScreen(cam, c, pos);
        pressSpanStart = selected.spanStart;
        pressSpanEnd = selected.spanEnd;
        pressEndArc = selected.spanEnd * c.length;
    }

    /// <summary>
    /// Recomputes the span or height from the current cursor arc against the press snapshot. With
    /// no strip the aspect falls back to 4.
    /// </summary>
    private void DragHandle(Camera cam, Vector2 pos)
    {
        if (selected == null) return;
        TextPathCurve c = GetCurve(selected);
        if (c == null || !c.Usable) return;
        float len = c.length;
        float arc = ArcFromScreen(cam, c, pos);
        float minLen = minSpanFraction * len;

        // The cross-section aspect is what turns a height into a painted length.
        TextPathStripRenderer.Strip st = strips != null ? strips.Get(selected) : null;
        float aspect = st != null ? Mathf.Max(0.01f, st.aspect) : 4f;

        // Example: span 0.2..0.5 on length 10, press arc 3, cursor arc 6: newStart = 0.2 + 3 / 10
        // = 0.5, within the clamp limit of 0.7, so the span becomes 0.5..0.8.
        if (dragKind == DragSlide)
        {
            // Move the whole painted length, the size unchanged.
            float spanLen = pressSpanEnd - pressSpanStart;
            float newStart = pressSpanStart + (arc - pressArc) / len;
            newStart = Mathf.Clamp(newStart, 0f, Mathf.Max(0f, 1f - Mathf.Min(1f, spanLen)));
            selected.spanStart = newStart;
            selected.spanEnd = newStart + spanLen;
        }
        else if (dragKind == DragEnd)
        {
            // The end can never pull closer than minLen to the start. A stretch path moves
            // spanEnd, capped at 1; a fixed path keeps spanEnd and grows its height instead.
            // Example: start 1, arc 5, aspect 4, modelSize 2 gives (5 - 1) / 4 / 2 = 0.5.
            float start = pressSpanStart * len;
            float newEnd = Mathf.Max(start + minLen, arc);
            if (selected.stretch)
            {
                selected.spanEnd = Mathf.Min(1f, newEnd / len);
            }
            else
            {
                // Pulling the end out makes the text bigger; keep the start put.
                float spanLen = newEnd - start;
                selected.height = Mathf.Clamp(spanLen / aspect / c.modelSize, 0.002f, 0.6f);
                newHeight = selected.height;
            }
        }
        else if (dragKind == DragStart)
        {
            // The end is held where it was at the press, and the start is clamped to stay at least
            // minLen before it and not below 0.
            float endArc = selected.stretch ? pressSpanEnd * len : pressEndArc;
            float newStart = Mathf.Clamp(arc, 0f, Mathf.Max(0f, endArc - minLen));
            selected.spanStart = newStart / len;
            if (!selected.stretch)
            {
                // Pulling the start back lengthens the strip, so the text grows.
                float spanLen = endArc - newStart;
                selected.height = Mathf.Clamp(spanLen / aspect / c.modelSize, 0.002f, 0.6f);
                newHeight = selected.height;
            }
        }
        Edited(selected);
    }

    // Positions of the three handles along the curve, as arc lengths.
    public void HandleArcs(TextPathData d, TextPathCurve c, out float a0, out float a1, out float mid)
    {
        float len = c != null ? c.length : 0f;
        a0 = Mathf.Clamp(d.spanStart * len, 0f, len);
        a1 = Mathf.Clamp(d.spanEnd * len, 0f, len);
        mid = (a0 + a1) * 0.5f;
    }

    /// <summary>
    /// Tests end, start, then slide with a strict less-than, so when handles overlap at equal
    /// distance the end handle wins over the start handle.
    /// </summary>
    private int PickHandle(Camera cam, TextPathData d, TextPathCurve c, Vector2 pos)
    {
        if (d == null || c == null || !c.Usable) return DragNone;
        HandleArcs(d, c, out float a0, out float a1, out float mid);
        float best = handlePickPixels;
        int kind = DragNone;
        TestHandle(cam, c, a1, pos, DragEnd,   ref best, ref kind);
        TestHandle(cam, c, a0, pos, DragStart, ref best, ref kind);
        TestHandle(cam, c, mid, pos, DragSlide, ref best, ref kind);
        return kind;
    }

    /// <summary>
    /// Only handles in front of the camera and passing the visibility test can win.
    /// </summary>
    private void TestHandle(Camera cam, TextPathCurve c, float arc, Vector2 pos, int kind, ref float best, ref int bestKind)
    {
        c.Evaluate(arc, out Vector3 wp, out Vector3 wn, out _);
        Vector3 s = cam.WorldToScreenPoint(wp);
        if (s.z <= 0f) return;
        float dist = (new Vector2(s.x, s.y) - pos).magnitude;
        if (dist < best && Visibility().IsVisible(cam, wp, wn, true)) { best = dist; bestKind = kind; }
    }

    // Nearest point on the polyline to a screen position, as an arc length.
    public float ArcFromScreen(Camera cam, TextPathCurve c, Vector2 pos)
    {
        if (c == null || c.Count < 2) return 0f;
        float bestDist = float.MaxValue;
        float bestArc = 0f;
        Vector3 prev = cam.WorldToScreenPoint(c.pos[0]);
        for (int i = 1; i < c.Count; i++)
        {
            Vector3 cur = cam.WorldToScreenPoint(c.pos[i]);
            if (prev.z > 0f && cur.z > 0f)
            {
                Vector2 a = prev, b = cur;
                Vector2 ab = b - a;
                // A segment that collapses to a point on screen uses t = 0 and avoids dividing by
                // zero.
                float t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(pos - a, ab) / ab.sqrMagnitude) : 0f;
                // Squared distance is enough here, since it is only compared and never returned.
                float dist = (pos - (a + ab * t)).sqrMagnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestArc = Mathf.Lerp(c.arc[i - 1], c.arc[i], t);
                }
            }
            prev = cur;
        }
        return bestArc;
    }

    // ===== Picking =====

    public PathPointVisibility Visibility()
    {
        if (pointVisibility == null) pointVisibility = PathPointVisibility.Find(submeshVisibility);
        return pointVisibility;
    }

    /// <summary>
    /// A dot without a stored normal is tested with a zero normal.
    /// </summary>
    public bool DotVisible(Camera cam, Transform root, TextPathData d, int i)
    {
        if (d == null || i < 0 || i >= d.Count) return false;
        Vector3 n = i < d.normals.Count ? d.normals[i] : Vector3.zero;
        return Visibility().IsDotVisible(cam, root, d.points[i], n, false);
    }

    public bool SampleVisible(Camera cam, TextPathCurve c, int k)
    {
        if (c == null || k < 0 || k >= c.Count) return false;
        Vector3 n = k < c.nrm.Count ? c.nrm[k] : Vector3.zero;
        return Visibility().IsVisible(cam, c.pos[k], n, true);
    }

    // True if a press at `pos` would land on a text path - one of its dots, or
    // one of the handles on the selected path - so the orbit camera leaves that
    // stroke to the tool instead of also turning the model.
    public bool ClaimsPress(Vector2 pos)
    {
        if (!active || store == null) return false;
        if (PointerInput.NavModifierHeld() || IsPointerOverUI(pos)) return false;
        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        if (cam == null || root == null) return false;

        if (selected != null)
        {
            if (PickDot(cam, root, selected, pos) >= 0) return true;
            if (!placing && handles != null && handles.PickTip(cam, root, pos, out _, out _, out _))
                return true;
        }
        // While placing, only the selected path's dots can claim a press.
        if (placing) return false;  // nothing to grab until the path is placed
        for (int i = 0; i < store.items.Count; i++)
        {
            TextPathData d = store.items[i];
            if (d == null || d == selected) continue;
            if (PickDot(cam, root, d, pos) >= 0) return true;
        }
        return false;
    }

    // Index of the path's dot under the cursor, or -1.
    public int PickDot(Camera cam, Transform root, TextPathData d, Vector2 pos)
    {
        if (d == null) return -1;
        int best = -1;
        float bestDist = dotPickPixels;
        for (int i = 0; i < d.Count; i++)
        {
            Vector3 s = cam.WorldToScreenPoint(NotesProjection.ModelLocalToWorld(root, d.points[i]));
            if (s.z <= 0f) continue;
            float dist = (new Vector2(s.x, s.y) - pos).magnitude;
            if (dist < bestDist && DotVisible(cam, root, d, i)) { bestDist = dist; best = i; }
        }
        return best;
    }

    // Nearest sample along the curve, in screen space, within picking distance.
    // Returns the sample index in `out sample`.
    public bool PickCurve(Camera cam, TextPathCurve c, Vector2 pos, out int sample)
    {
        // The same segment projection as ArcFromScreen, but it keeps a sample index: t below 0.5
        // picks the segment's first sample, otherwise its second.
        sample = -1;
        if (c == null || c.Count < 2) return false;
        float best = curvePickPixels;
        Vector3 prev = cam.WorldToScreenPoint(c.pos[0]);
        for (int i = 1; i < c.Count; i++)
        {
            Vector3 cur = cam.WorldToScreenPoint(c.pos[i]);
            if (prev.z > 0f && cur.z > 0f)
            {
                Vector2 a = prev, b = cur;
                Vector2 ab = b - a;
                float t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(pos - a, ab) / ab.sqrMagnitude) : 0f;
                float dist = (pos - (a + ab * t)).magnitude;
                // Between the two endpoint samples, take the nearer one's index.
                int near = t < 0.5f ? i - 1 : i;
                if (dist < best && SampleVisible(cam, c, near)) { best = dist; sample = near; }
            }
            prev = cur;
        }
        return sample >= 0;
    }

    // ===== Curves (cached, keyed by revision + model matrix) =====

    private class CurveEntry
    {
        public TextPathCurve curve;
        public int revision;
        public Matrix4x4 matrix;
    }
    /// <summary>
    /// Keyed by the path object itself; OnStoreChanged drops the entries of removed paths.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<TextPathData, CurveEntry> curves
        = new System.Collections.Generic.Dictionary<TextPathData, CurveEntry>();
    private readonly System.Collections.Generic.Dictionary<TextPathData, CurveEntry> mirrorCurves
        = new System.Collections.Generic.Dictionary<TextPathData, CurveEntry>();

    /// <summary>
    /// Rebuilds whenever the path's revision or the model root's matrix differs from the cache,
    /// e.g. moving the model invalidates every curve. The curve is returned even when it is not
    /// Usable, so callers check that themselves.
    /// </summary>
    public TextPathCurve GetCurve(TextPathData d)
    {
        if (d == null) return null;
        Transform root = ModelRoot();
        if (root == null) return null;
        Matrix4x4 m = root.localToWorldMatrix;

        CurveEntry e;
        if (curves.TryGetValue(d, out e) && e.curve != null && e.revision == d.revision && e.matrix == m)
            return e.curve;

        if (e == null) { e = new CurveEntry(); curves[d] = e; }
        e.curve = TextPathCurve.Build(d, root, OrientationGizmo.PaintRaycastMask(), true);
        e.revision = d.revision;
        e.matrix = m;
        return e.curve;
    }

    // True if the path's layer is the one the painting tools would write to - the
    // overlay fades paths that are not, so two texts can share a model without
    // looking as if one will be drawn.
    public bool IsOnActiveLayer(TextPathData d)
    {
        // A path with no baker, no layer manager or no painted layer yet counts as active.
        if (d == null || baker == null || baker.layerManager == null) return true;
        int li = baker.ResolveLayer(d, false);
        if (li < 0) return true;        // nothing painted yet - it is going with whatever comes next
        return li == baker.layerManager.GetActiveLayerIndex();
    }

    // Paths live as text layers, and any tool that paints writes to the active
    // layer - so selecting a path also switches to its layer, or the press that
    // grabs it would draw in some other layer underneath it.
    public void ActivateLayerOf(TextPathData d)
    {
        // Switches only when the path already has a layer that is not the active one.
        if (d == null || baker == null || baker.layerManager == null) return;
        int li = baker.ResolveLayer(d, false);
        if (li < 0 || li == baker.layerManager.GetActiveLayerIndex()) return;
        baker.layerManager.SetActiveLayer(li);
    }

    // `entryLayerHandle` remembers what the user was working on when they tabbed
    // into Text Path. The tool manages its own layer selection while active
    // (every Select lands on that path's layer), so the state we want back
    // when they leave is whatever was active *before* Text Path took over - if
    // that was a layer Text Path did not create, restore that on the way out.
    // If it WAS one of ours, the user never deliberately activated their own
    // layer, so there is nothing meaningful to put back.
    private object entryLayerHandle;

    /// <summary>
    /// Scans every path, resolving each one's layer, to find whether any of them owns the index.
    /// </summary>
    private bool IsTextPathLayer(int idx)
    {
        if (store == null || baker == null || idx < 0) return false;
        for (int i = 0; i < store.items.Count; i++)
        {
            TextPathData d = store.items[i];
            if (d != null && baker.ResolveLayer(d, false) == idx) return true;
        }
        return false;
    }

    /// <summary>
    /// Keeps a handle rather than an index, and RestoreEntryLayer looks its index up again, so
    /// layers added or removed in between do not shift the target.
    /// </summary>
    private void RememberEntryLayer()
    {
        entryLayerHandle = null;
        if (baker == null || baker.layerManager == null) return;
        int idx = baker.layerManager.GetActiveLayerIndex();
        if (idx >= 0 && !IsTextPathLayer(idx))
            entryLayerHandle = baker.layerManager.GetLayerHandle(idx);
    }

    /// <summary>
    /// The handle is cleared on every exit, and a handle whose layer no longer exists (index below
    /// 0) is simply not restored.
    /// </summary>
    private void RestoreEntryLayer()
    {
        if (baker == null || baker.layerManager == null) return;
        LayerManager lm = baker.layerManager;
        int cur = lm.GetActiveLayerIndex();
        // Only restore if Text Path is currently sitting on one of its own
        // layers - anything else is a layer the user wants to work in and we
        // should leave alone.
        if (IsTextPathLayer(cur) && entryLayerHandle != null)
        {
            int wanted = lm.IndexOfLayer(entryLayerHandle);
            if (wanted >= 0 && wanted != cur) lm.SetActiveLayer(wanted);
        }
        entryLayerHandle = null;
    }

    // ===== Plumbing =====

    public Camera ResolveCamera()
    {
        if (viewCamera != null) return viewCamera;
        if (orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    /// <summary>
    /// Null when no model is loaded; Update, curve building and picking stop on that.
    /// </summary>
    public Transform ModelRoot()
    {
        if (modelImporter != null && modelImporter.currentModel != null)
            return modelImporter.currentModel.transform;
        return null;
    }

    /// <summary>
    /// Casts through submeshVisibility when it is set, otherwise with Physics.Raycast, using the
    /// same mask the curves are built with; on a miss the outputs are zero and up.
    /// </summary>
    public bool Raycast(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero;
        normal = Vector3.up;
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screen);
        int mask = OrientationGizmo.PaintRaycastMask();
        RaycastHit hit;
        bool found = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, Mathf.Infinity, mask, out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, mask);
        if (found)
        {
            world = hit.point;
            normal = hit.normal;
            return true;
        }
        return false;
    }

    private static Vector3 ToLocal(Transform root, Vector3 world)
    {
        return NotesProjection.WorldToModelLocal(root, world);
    }

    /// <summary>
    /// The result is normalized because the root's scale changes the length of an
    /// inverse-transformed direction; a vector that collapses to zero becomes up.
    /// </summary>
    private static Vector3 ToLocalDir(Transform root, Vector3 worldNormal)
    {
        if (root == null) return worldNormal;
        Vector3 n = root.InverseTransformDirection(worldNormal);
        if (n.sqrMagnitude <= 1e-12f) return Vector3.up;
        return n.normalized;
    }

    /// <summary>
    /// Flips y from the input system's bottom-left origin before converting to panel space; any
    /// element picked at that point counts as being over the UI.
    /// </summary>
    public bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    /// <summary>
    /// Walks up from the focused element, because focus can sit on an inner element of a TextField
    /// rather than on the field itself.
    /// </summary>
    public bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return false;
        var v = fc.focusedElement as VisualElement;
        while (v != null) { if (v is TextField) return true; v = v.parent; }
        return false;
    }

    /// <summary>
    /// Removes focus only from a text field, so other focused UI keeps its focus.
    /// </summary>
    public void BlurTextField()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return;
        Focusable f = fc.focusedElement;
        if (f != null && TextFieldHasFocus()) f.Blur();
    }

    /// <summary>
    /// Every user hint goes to the status bar; without one the messages are dropped.
    /// </summary>
    public void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
