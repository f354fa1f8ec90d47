using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The vine brush's options-bar mode: each stroke is one authored path on the
/// model that grows into a vine of stems and leaves.
///
/// Click the model to place dots along the way the vine should grow (or drag to
/// draw the way); click the last dot, press Enter, right-click or click off the
/// model to finish. Ctrl+click off the model places a FLOATING dot. Dots can be
/// dragged, inserted by clicking the curve and deleted, and holding Shift
/// constrains them to a locked angle (shown as an angle guide). Grown vines are
/// baked onto the paint channels through <see cref="VinePathBaker"/> and, when
/// wanted, built as a real leaf mesh.
///
/// Routed from the tools panel (tool "vinepath").
/// </summary>
public class VinePathTool : MonoBehaviour
{
    // ------------------------------ wiring ------------------------------

    public UIDocument uiDocument;
    public VinePathStore store;
    public VinePathBaker baker;
    public VinePathOverlay overlay;
    public VinePathOptionBar optionBar;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public ModelImporter modelImporter;
    public SubmeshVisibilityController submeshVisibility;   // optional: only the shown model is grown onto
    public PathPointVisibility pointVisibility;             // optional: hidden-submesh/point filter
    public PathAngleSnap angleSnap;
    public StatusBarController statusBar;
    public PaintEngine paintEngine;                         // the shared colour picker (like Slash/Path)
    public ToolsPanel toolsPanel;
    public TextPathTool textPathTool;
    public RibbonPathTool ribbonTool;
    public VineLook look;                                   // the look of the leaf meshes

    // --------------------------- tool state ---------------------------

    public bool active;
    public VinePathData selected;
    public VinePathData next = new VinePathData();

    public bool placing;
    public int selectedDot = -1;

    // the press / drag
    public const int DragNone = 0, DragDot = 1, DragPlace = 2;
    public int dragKind = DragNone;
    public int dragDot = -1;
    public bool freehandUsed;

    public float dotPickPixels = 10f;
    public float curvePickPixels = 8f;
    public float dragStartPixels = 12f;
    public float freehandSpacingPixels = 40f;
    public float commitIdleSeconds = 0.35f;
    public float finishClickPixels = 5f;                     // a press-and-release without movement counts as a click
    public float liveBudgetMs = 45f;                         // a live bake this big waits instead of stalling the frame
    public int maxChannelRetries = 60;                       // ~1 s at 60 fps: a late channel gets the vine, not a hole forever
    public int liveVertexCap = 150000;                       // past this, mid-DRAG rebuilds wait for the mouse-up

    public Vector2 cursorScreen;                             // snapped cursor (for the ghost in VinePathOverlay)
    public bool cursorOnModel;
    public bool floatCursor;                                 // Ctrl held off the model: the live cursor is a floating root

    // ---------------------- generated previews (session) ---------------------

    public int growsThisSession;
    public int bakesThisSession;
    public int meshBuildsThisSession;
    public string lastMesh = "";
    public string lastSaid = "";
    public string lastGrowth = "";

    class GrowEntry
    {
        public RibbonPathCurve curve;
        public VineGrowth growth;
        public int revision = -1;
        public Matrix4x4 matrix;
    }

    readonly Dictionary<VinePathData, GrowEntry> grown = new Dictionary<VinePathData, GrowEntry>();

    // ---------------------- the channel picker (leaf / stem) ----------------------

    public int colorPickTarget;      // 2 = leaf colour, another value = stem colour, 0 = not picking
    bool suppressColorEcho;          // our own sample of the picked colour must not loop back into the card

    // -------------------- the real leaf mesh under the dots --------------------

    readonly Dictionary<VinePathData, VineMeshBuilder> meshes = new Dictionary<VinePathData, VineMeshBuilder>();
    float lastEditTime = -1f;
    bool pressLive;
    bool offModelArmed;                                      // press started off the model while drawing
    bool floatArmed;                                         // ctrl-press off the model: press-release creates a floating dot
    bool rightArmed;                                         // right-press while placing: a release finishes the vine
    Vector2 rightPressScreen;
    Vector2 pressScreen;
    Vector2 lastFreehandScreen;
    bool hooked;
    int channelRetries;

    void Start()
    {
        Hook();
    }

    void Hook()
    {
        // Hook runs from both Start and SetActive, so the guard keeps the event handlers from
        // being added twice.
        if (hooked) return;
        hooked = true;
        if (store != null) store.OnChanged += OnStoreChanged;
        // Follow the title bar's brush colour so a leaf or stem colour can be
        // picked the way the Slash and Path tools take theirs (ColorSwatchController.cs).
        if (paintEngine != null) paintEngine.OnBrushColorSet += OnBrushColorSet;
    }

    void OnDestroy()
    {
        if (store != null) store.OnChanged -= OnStoreChanged;
        if (paintEngine != null) paintEngine.OnBrushColorSet -= OnBrushColorSet;
    }

    void OnStoreChanged()
    {
        if (store == null) return;
        // The selected vine was removed from the store elsewhere (for example by undo), so the
        // selection and any placing are cleared before they point at a vanished vine.
        if (selected != null && !store.items.Contains(selected))
        {
            selected = null;
            selectedDot = -1;
            placing = false;
        }
        // Cached growth and meshes are keyed by vine, so entries for vines no longer in the store
        // are pruned. They are collected first because a Dictionary cannot be changed while it is
        // being enumerated.
        var dead = new List<VinePathData>();
        foreach (var kv in grown) if (!store.items.Contains(kv.Key)) dead.Add(kv.Key);
        foreach (var d in dead) grown.Remove(d);
        dead.Clear();
        foreach (var kv in meshes) if (!store.items.Contains(kv.Key)) dead.Add(kv.Key);
        // DropMesh destroys the mesh GameObject as well as removing the key.
        foreach (var d in dead) DropMesh(d);
        if (baker != null) baker.Prune(store.items);
        if (overlay != null) overlay.MarkDirty();
    }

    // ---------------------------- on / off ----------------------------

    public void Toggle()
    {
        SetActive(!active);
    }

    public void SetActive(bool on)
    {
        if (active == on) return;
        Hook();

        if (on)
        {
            if (baker != null && baker.brushes != null) baker.brushes.EnsureBuilt();
            active = true;
            if (paintInputBlocker != null) paintInputBlocker.vinePathActive = true;
            if (orbitCamera != null) orbitCamera.AddHandleClaim(ClaimsPress);
        }
        else
        {
            // Turning the tool off first finishes any path being drawn, so a path with one dot is
            // dropped. FlushCommit then closes the open undo group before the tool stops updating.
            if (placing) FinishPlacing();
            pressLive = false;
            dragKind = DragNone;
            FlushCommit();
            active = false;
            if (paintInputBlocker != null) paintInputBlocker.vinePathActive = false;
            // A switch that the tools panel itself is making is left alone. Otherwise the panel
            // falls back to the brush so the panel does not stay on this tool.
            if (toolsPanel != null && !toolsPanel.SwitchingTools && toolsPanel.CurrentTool == "vinepath")
                toolsPanel.SelectBrush();
        }

        if (optionBar != null) optionBar.SetVisible(on);
        if (overlay != null) overlay.SetShown(on);

        if (on)
        {
            int n = store != null ? store.Count : 0;
            Say(n == 0
                ? "Vine: click on the model to place dots along the way the vine should grow. Click the last dot (or Enter) to finish. The vine follows the path loosely and crawls over what it meets."
                : "Vine: " + n + (n == 1 ? " vine" : " vines") + ". Click a path to edit it, or click empty model to start another.");
        }
    }

    public VinePathData Current { get { return selected != null ? selected : next; } }

    /// <summary>Apply a change to whatever the bar is editing - the selected vine if there is one, and always the next one.</summary>
    public void Apply(System.Action<VinePathData> change)
    {
        if (change == null) return;
        change(next);
        if (selected != null)
        {
            change(selected);
            Edited(selected);
        }
        if (optionBar != null) optionBar.SyncFromTool();
    }

    public void Regrow()
    {
        if (selected == null)
        {
            Say("Vine: select a vine first, then Regrow grows it again a different way.");
            return;
        }
        // Seeds start at 1, so a fresh seed is never zero.
        selected.seed = Random.Range(1, int.MaxValue);
        Edited(selected);
        Say("Vine: regrown. Same path, same settings, a different vine.");
    }

    public void ReverseSelected()
    {
        if (selected == null)
        {
            Say("Vine: select a vine first, then Reverse grows it from the other end of its path.");
            return;
        }
        selected.guide.Reverse();
        // Reversing flips the dot order, so the selected dot index is mirrored: with 5 dots, dot 1
        // becomes dot 3.
        if (selectedDot >= 0) selectedDot = selected.Count - 1 - selectedDot;
        Edited(selected);
        Say("Vine: reversed - it now grows from the other end of the path.");
    }

    public void DeleteSelected()
    {
        if (selected == null)
        {
            Say("Vine: select a vine first to delete it.");
            return;
        }
        VinePathData d = selected;
        var panel = uiDocument != null ? uiDocument.rootVisualElement : null;
        DestructiveConfirmDialog.Show(panel != null ? panel.Q("app") ?? panel : null,
            "Delete this\nvine?",
            "The vine and its layers (" + (string.IsNullOrEmpty(d.layerName) ? "not painted yet" : d.layerName) + ") will be removed from every channel.",
            "Delete", () =>
            {
                if (baker != null) baker.RemoveLayersOf(d);
                DropMesh(d);
                if (selected == d) { selected = null; selectedDot = -1; placing = false; }
                if (store != null) store.Remove(d);
                if (optionBar != null) optionBar.SyncFromTool();
                Say("Vine: deleted.");
            });
    }

    // ----------------- the channel picker (leaf / stem colour) -------------------

    /// <summary>Load the vine colour being picked into the shared colour picker and open the swatches, like SlashMarkTool.OpenColorPicker.</summary>
    public void OpenColorPicker(int target)
    {
        colorPickTarget = target;
        if (paintEngine != null)
        {
            // Setting the picker's colour raises OnBrushColorSet. The flag keeps that echo from
            // being written back onto the vine.
            suppressColorEcho = true;
            paintEngine.SetBrushColorFromTool(target == 2 ? Current.leafColor : Current.stemColor);
            suppressColorEcho = false;
        }
        var swatches = Object.FindObjectOfType<ColorSwatchController>(true);
        if (swatches != null) swatches.Open();
        Say(target == 2 ? "Vine: pick the leaf color." : "Vine: pick the stem color.");
    }

    /// <summary>The title bar's brush colour changed - that is the colour a picker target is waiting for.</summary>
    void OnBrushColorSet(Color c)
    {
        if (!active || suppressColorEcho || colorPickTarget == 0) return;
        Color prev = colorPickTarget == 2 ? Current.leafColor : Current.stemColor;
        // A colour within 0.002 per channel of the current one is treated as unchanged. This
        // avoids a new revision, and a regrow, for the same colour.
        if (Mathf.Abs(prev.r - c.r) < 0.002f && Mathf.Abs(prev.g - c.g) < 0.002f && Mathf.Abs(prev.b - c.b) < 0.002f)
            return;
        // Alpha is forced to 1, so vine colours are always opaque.
        Color picked = new Color(c.r, c.g, c.b, 1f);
        if (colorPickTarget == 2)
            Apply(d => d.leafColor = picked);
        else
            Apply(d => d.stemColor = picked);
    }

    public void FinishPlacing()
    {
        if (!placing) return;
        placing = false;
        // A path needs two dots to grow. A one-dot path is removed from the store rather than left
        // as a root with no vine.
        if (selected != null && selected.Count < 2)
        {
            VinePathData d = selected;
            selected = null;
            selectedDot = -1;
            if (store != null) store.Remove(d);
            Say("Vine: a path needs at least two dots - dropped. Click the model to start again.");
        }
        else if (selected != null)
        {
            Say("Vine: grown. Drag dots to steer it, Regrow for a different vine, Options for branching, leaves and how closely it follows the path.");
        }
        if (optionBar != null) optionBar.SyncFromTool();
    }

    void Edited(VinePathData d)
    {
        if (store != null) store.Changed(d);
        // Edited stamps the time for the idle commit and restarts the channel retries for the new
        // revision.
        lastEditTime = Time.unscaledTime;
        channelRetries = 0;
    }

    // ------------------------------ input -----------------------------

    void Update()
    {
        if (!active) return;

        // keep the screen overlay locked to the model
        if (overlay != null) overlay.MarkDirty();

        // While the tools are dormant, input is ignored but pending bakes still run, so earlier
        // edits keep reaching the channels.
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
            // Escape backs out one level at a time: first it finishes placing, then clears the
            // dot, then clears the vine.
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
            bool deletePressed = kb.deleteKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame;
            // Delete is ignored mid-drag, so the dot under the pointer cannot vanish while it is
            // held.
            if (deletePressed && dragKind == DragNone)
            {
                // A path keeps at least two dots, so removing a dot only happens above two.
                if (selected != null && selectedDot >= 0 && selected.Count > 2)
                {
                    selected.guide.RemovePoint(selectedDot);
                    selectedDot = -1;
                    Edited(selected);
                    Say("Vine: dot removed.");
                }
                else if (selected != null && selectedDot >= 0)
                {
                    Say("Vine: a path keeps at least two dots. The trash on the bar removes the whole vine.");
                }
                else if (selected != null && !placing)
                {
                    DeleteSelected();
                }
            }
        }

        HandlePointer(cam, root);
        ProcessBakes();
    }

    // ------------------------------ baking ------------------------------

    /// <summary>
    /// Keep the channels and leaf meshes right: each vine whose revision moved
    /// on is re-grown, its mesh rebuilt and its layers baked. While the pointer
    /// is down a bake that took longer than <see cref="liveBudgetMs"/> and a mesh
    /// above <see cref="liveVertexCap"/> vertices wait for a later frame. A bake
    /// whose channels are not ready yet is retried up to
    /// <see cref="maxChannelRetries"/> times. Once it has been quiet for
    /// <see cref="commitIdleSeconds"/> the open undo group is committed
    /// (FlushCommit).
    /// </summary>
    public void ProcessBakes()
    {
        if (store == null || baker == null) return;
        if (ModelRoot() == null) return;                     // no mesh to bake onto yet

        bool live = PointerInput.HasDevice() && PointerInput.IsPressed();
        for (int i = 0; i < store.items.Count; i++)
        {
            VinePathData d = store.items[i];
            if (d == null) continue;
            if (!d.WantsMesh && meshes.ContainsKey(d)) DropMesh(d);
            if (d.Count < 2) continue;          // fewer than two dots: nothing to grow yet

            bool dirty = d.revision != d.bakedRevision;
            VineMeshBuilder mesh = GetMesh(d, false);
            bool meshStale = d.WantsMesh && (mesh == null || d.revision != d.meshRevision);
            if (mesh != null && mesh.showMesh != d.meshShow) mesh.SetShow(d.meshShow);
            if (!dirty && !meshStale) continue;

            // While the pointer is down, a bake whose last run took longer than liveBudgetMs is
            // skipped this frame. The revision stays unbaked, so the bake runs on a later frame or
            // after the mouse-up.
            if (live && dirty && baker.bakes > 0 && baker.lastMs > liveBudgetMs) continue;
            // Only an existing mesh above liveVertexCap waits. A vine with no mesh yet still gets
            // one built mid-drag.
            if (live && meshStale && mesh != null && mesh.vertexCount > liveVertexCap) continue;
            VineGrowth g = GetGrowth(d);
            if (meshStale) BuildMesh(d, g);
            if (dirty)
            {
                BakeOne(d, g, false);
                bakesThisSession++;
                // Each bake pushes lastEditTime forward, so the undo group is committed only once
                // commitIdleSeconds pass with no bakes.
                lastEditTime = Time.unscaledTime;
                // While the baker reports channels that are not ready, bakedRevision is left
                // behind so the bake repeats next frame. After maxChannelRetries tries the
                // revision is marked baked anyway. Edited resets the count to zero.
                if (baker.pendingChannels && channelRetries < maxChannelRetries) channelRetries++;
                else d.bakedRevision = d.revision;
            }
        }

        // Quiet since the last paint: close the stroke's undo group.
        if (!live && baker.HasUncommitted() && Time.unscaledTime - lastEditTime > commitIdleSeconds)
            FlushCommit();
    }

    /// <summary>
    /// One vine through the baker, honouring its Output: output 1 (leaves only)
    /// bakes without the stems.
    /// </summary>
    bool BakeOne(VinePathData d, VineGrowth g, bool commit)
    {
        // Output 1 means leaves only. bakeStems is shared baker state, so it is reset to true
        // straight after the bake for every other caller.
        baker.bakeStems = d.output != 1;
        bool wrote = baker.Bake(d, g, commit);
        baker.bakeStems = true;
        return wrote;
    }

    /// <summary>Bring every vine up to date and close the open undo group so every layer write of the stroke is undone the way slash-mark strokes are.</summary>
    public void FlushCommit()
    {
        if (store == null || baker == null) return;
        for (int i = 0; i < store.items.Count; i++)
        {
            VinePathData d = store.items[i];
            if (d == null) continue;
            // Vines with fewer than two dots are never baked here, but their uncommitted layers
            // are still committed below.
            bool dirty = d.revision != d.bakedRevision && d.Count >= 2;
            VineMeshBuilder mesh = GetMesh(d, false);
            if (d.WantsMesh && d.Count >= 2 && (mesh == null || d.revision != d.meshRevision))
                BuildMesh(d, GetGrowth(d));
            if (dirty || baker.HasUncommitted(d))
            {
                BakeOne(d, GetGrowth(d), true);
                // Unlike ProcessBakes, this marks the revision baked even when channels were
                // pending, because the commit closes the stroke.
                d.bakedRevision = d.revision;
            }
        }
    }

    // ---------------------- the real leaf meshes -----------------------

    /// <summary>The vine's leaf mesh builder; with <paramref name="create"/> one is made under the model when there is none.</summary>
    public VineMeshBuilder GetMesh(VinePathData d, bool create)
    {
        if (d == null) return null;
        VineMeshBuilder mesh;
        // A destroyed builder compares equal to null in Unity, so its stale key is removed and, if
        // asked, a new builder is made.
        if (meshes.TryGetValue(d, out mesh) && mesh != null) return mesh;
        if (mesh == null) meshes.Remove(d);
        if (!create) return null;
        Transform root = ModelRoot();
        if (root == null) return null;
        // VineLook is looked up on this object first and only added when absent, so every mesh
        // shares one look.
        if (look == null) look = GetComponent<VineLook>();
        if (look == null) look = gameObject.AddComponent<VineLook>();
        mesh = VineMeshBuilder.Create(root, d, look, MeshName(d));
        if (mesh == null) return null;
        mesh.showMesh = d.meshShow;
        meshes[d] = mesh;
        return mesh;
    }

    /// <summary>All vine leaf meshes, for stats and diagnostics.</summary>
    public List<VineMeshBuilder> MeshBuilders()
    {
        var list = new List<VineMeshBuilder>();
        foreach (var kv in meshes)
            if (kv.Value != null) list.Add(kv.Value);
        return list;
    }

    string MeshName(VinePathData d)
    {
        if (!string.IsNullOrEmpty(d.layerName)) return d.layerName;
        int idx = 0;
        if (store != null)
            for (int i = 0; i < store.items.Count; i++)
            {
                if (store.items[i] == d) break;
                idx++;
            }
        // Unnamed vines are numbered by their position in the store: the first is "Vine", the
        // third is "Vine 3". The number changes if earlier vines are removed.
        return idx == 0 ? "Vine" : "Vine " + (idx + 1);
    }

    void BuildMesh(VinePathData d, VineGrowth g)
    {
        VineMeshBuilder mesh = GetMesh(d, true);
        if (mesh == null) return;
        mesh.Rename(MeshName(d));
        mesh.Build(g, d, ModelRoot());
        d.meshRevision = d.revision;
        meshBuildsThisSession++;
        lastMesh = mesh.gameObject.name + ": " + mesh.strandsBuilt + " strands, "
            + mesh.vertexCount + " verts, " + mesh.triangleCount + " tris, " + mesh.buildMs + " ms";
    }

    public void DropMesh(VinePathData d)
    {
        if (d == null) return;
        VineMeshBuilder mesh;
        if (meshes.TryGetValue(d, out mesh) && mesh != null) Object.Destroy(mesh.gameObject);
        meshes.Remove(d);
        // Resetting meshRevision means a later WantsMesh rebuilds the mesh instead of treating it
        // as current.
        d.meshRevision = -1;
    }

    // ----------------------- pointer: select / edit / draw -----------------------

    void HandlePointer(Camera cam, Transform root)
    {
            if (!PointerInput.HasDevice()) return;

        Vector2 pos = PointerInput.Position();

        // Constrain the live cursor, the drag preview and the edited dot only
        // when a path is being edited and shift is held.
        Vector2 snapped = ConstrainToAngle(cam, root, pos);
        // The snapped cursor, not the raw pointer, is used for picking, placing and the overlay
        // ghost, so what the user sees is what gets placed.
        cursorScreen = snapped;
        Vector3 _w, _n;
        cursorOnModel = Raycast(cam, snapped, out _w, out _n);
        floatCursor = !cursorOnModel && RibbonPathAirDot.CtrlHeld();

        bool navBusy = orbitCamera != null
            && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        // Right-click (mouse): release finishes the vine while drawing.
        Mouse mouse = Mouse.current;
        if (mouse != null)
        {
            if (mouse.rightButton.wasPressedThisFrame)
            {
                // A right-press only finishes the path while placing and outside the UI. Moving
                // more than finishClickPixels before the release cancels it, so a right-drag used
                // to orbit does not finish the vine.
                rightArmed = placing && !IsPointerOverUI(pos);
                rightPressScreen = snapped;
            }
            if (rightArmed && (snapped - rightPressScreen).magnitude > finishClickPixels)
                rightArmed = false;
            if (mouse.rightButton.wasReleasedThisFrame)
            {
                bool finishNow = rightArmed && placing;
                rightArmed = false;
                if (finishNow)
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
            // Every press clears the armed flags from the previous one first. A press that goes to
            // navigation or the UI then leaves the tool idle.
            pressLive = false;
            offModelArmed = false;
            floatArmed = false;
            dragKind = DragNone;
            if (navBusy || IsPointerOverUI(pos)
                || (orbitCamera != null && orbitCamera.IsInMagicArea(pos))
                || PointerInput.NavModifierHeld()) return;
            BlurTextField();
            // Any press in the viewport ends a pending colour pick, so a later picker change is
            // not applied to the vine.
            colorPickTarget = 0;                      // a press in the viewport ends a pick
            pressLive = true;
            pressScreen = snapped;                    // Press dragging uses the snapped cursor too
            lastFreehandScreen = snapped;
            freehandUsed = false;
            OnPress(cam, root, snapped);
        }
        else if (pressLive)
        {
            if (PointerInput.IsPressed())
            {
                OnDrag(cam, root, snapped);
            }
            else
            {
                pressLive = false;
                // Ctrl-press off the model: a press-and-release there drops a
                // FLOATING dot - one with no shell under it.
                if (floatArmed)
                {
                    floatArmed = false;
                    // A floating dot is only placed when the release is within finishClickPixels
                    // of the press. A drag off the model places nothing.
                    if ((snapped - pressScreen).magnitude <= finishClickPixels)
                    {
                        PlaceFloatingDot(cam, root, snapped);
                        dragKind = DragNone;
                        dragDot = -1;
                        lastEditTime = Time.unscaledTime;
                        if (optionBar != null) optionBar.SyncFromTool();
                        return;
                    }
                }
                // A click off the model while drawing finishes the path.
                if (offModelArmed)
                {
                    offModelArmed = false;
                    if (placing && (snapped - pressScreen).magnitude <= finishClickPixels)
                    {
                        FinishPlacing();
                        dragKind = DragNone;
                        dragDot = -1;
                        return;
                    }
                }
                // Releasing a freehand drag that left at least two dots
                // finishes the path.
                if (dragKind == DragPlace && freehandUsed && selected != null && selected.Count >= 2)
                    FinishPlacing();
                dragKind = DragNone;
                dragDot = -1;
                lastEditTime = Time.unscaledTime;
                if (optionBar != null) optionBar.SyncFromTool();
            }
        }
    }

    /// <summary>
    /// Apply the PathAngleSnap lock onto the current cursor screen position.
    /// Constrains the live drag preview and the edited dot, and clears any
    /// stale snap while no path editing is in progress.
    /// </summary>
    public Vector2 ConstrainToAngle(Camera cam, Transform root, Vector2 pos)
    {
            if (angleSnap == null) angleSnap = PathAngleSnap.For(gameObject);
        // Any lock from the previous frame is cleared each frame. The drag lock is also ended once
        // no press is live, so a new drag starts unlocked.
        angleSnap.Clear();
        if (!pressLive) angleSnap.EndDrag();

        if (cam == null || root == null || selected == null) return pos;
        if (!PointerInput.ShiftHeld()) return pos;

        if (pressLive && dragKind == DragDot && dragDot >= 0 && dragDot < selected.Count)
        {
            Vector2 prevScreen = PathAngleSnap.ScreenOf(cam,
                NotesProjection.ModelLocalToWorld(root, selected.guide.points[dragDot]));
            // Dot drags use key 1000 plus the dot index, so each dot's lock stays separate from
            // the placing drag, which uses key 1.
            return angleSnap.ConstrainDrag(1000 + dragDot, prevScreen, pos);
        }
        if (pressLive && placing && dragKind == DragPlace)
            return angleSnap.ConstrainDrag(1, pressScreen, pos);

        // Idle while drawing: lock to the axis from the last dot so Shift
        // still gives the axis guide and clicks are constrained.
        if (!pressLive && placing && selected.Count > 0)
            return angleSnap.Constrain(cam,
                NotesProjection.ModelLocalToWorld(root, selected.guide.points[selected.Count - 1]), pos);

        return pos;
    }

    void OnPress(Camera cam, Transform root, Vector2 pos)
    {
        Vector3 wp, wn;
        bool hitOn = Raycast(cam, pos, out wp, out wn);

        if (placing && selected != null)
        {
            int d = PickDot(cam, root, selected, pos);
            // A click on the last dot of a path with two or more dots finishes it. On a one-dot
            // path the same click starts a drag of the root instead.
            if (d >= 0 && selected.Count >= 2 && d == selected.Count - 1)
            {
                FinishPlacing();
                pressLive = false;
                return;
            }
            if (d >= 0)
            {
                BeginDotDrag(d);
                return;
            }
            if (!hitOn)
            {
                // Ctrl-click off the model: the next point is a floating dot;
                // a plain click off the model finishes the path on release.
                if (RibbonPathAirDot.CtrlHeld()) floatArmed = true;
                else offModelArmed = true;
                dragKind = DragNone;
                return;
            }
            selected.guide.AddPoint(ToLocal(root, wp), ToLocalDir(root, wn), PathAngleSnap.CtrlHeld());
            selectedDot = selected.Count - 1;
            dragKind = DragPlace;                   // drag still appends a freehand dot
            Edited(selected);
            if (selected.Count == 2)
                Say("Vine: it grows as you go. Keep clicking to lead it on; click the last dot or press Enter to finish.");
            return;
        }

        if (selected != null)
        {
            RibbonPathCurve curve = GetCurve(selected);
            int d = PickDot(cam, root, selected, pos);
            if (d >= 0)
            {
                BeginDotDrag(d);
                return;
            }
            int sample;
            if (PickCurve(cam, curve, pos, out sample))
            {
                // Insert a path dot on the segment that was clicked.
                int before = Mathf.Clamp(Mathf.FloorToInt(curve.ctrlParam[sample]), 0, Mathf.Max(0, selected.Count - 2));
                Vector3 wp2 = curve.pos[sample];
                Vector3 wn2 = curve.nrm[sample];
                // A surface hit under the cursor is preferred over the curve sample, so the new
                // dot sits on the model rather than on the grown curve.
                if (hitOn)
                {
                    wp2 = wp;
                    wn2 = wn;
                }
                selected.guide.InsertPoint(before + 1, ToLocal(root, wp2), ToLocalDir(root, wn2));
                if (PathAngleSnap.CtrlHeld()) selected.guide.SetSharp(before + 1, true);
                Edited(selected);
                BeginDotDrag(before + 1);
                Say("Vine: dot added. Drag it to steer the vine; Delete removes it.");
                return;
            }
        }

        // Pick a different vine directly (like Ribbon: clicking another path swaps the selection).
        if (store != null)
        {
            // Vines are checked from last to first, so the most recently added vine wins where
            // vines overlap on screen.
            for (int i = store.items.Count - 1; i >= 0; i--)
            {
                VinePathData d = store.items[i];
                if (d == null || d == selected) continue;
                int dot = PickDot(cam, root, d, pos);
                int s;
                bool onCurve = dot < 0 && PickCurve(cam, GetCurve(d), pos, out s);
                if (dot >= 0 || onCurve)
                {
                    Select(d);
                    if (dot >= 0) BeginDotDrag(dot);
                    else pressLive = false;
                    return;
                }
            }
        }

        // Ctrl-press off the model: the release drops a FLOATING dot (see HandlePointer).
        if (!hitOn)
        {
            // Off the model with no selection, only Ctrl arms a floating root. A plain click there
            // does nothing.
            if (selected == null && RibbonPathAirDot.CtrlHeld()) floatArmed = true;
            dragKind = DragNone;
        }
        else if (selected != null)
        {
            // Clicking empty model deselects the path (like Ribbon).
            Select(null);
            pressLive = false;
        }
        else
        {
            StartNewPath(root, wp, wn, false);
            dragKind = DragPlace;
        }
    }

    /// <summary>
    /// Drop a FLOATING dot by hand: one path point in the air, not on the
    /// shell - while a path is being drawn it becomes the next dot of that
    /// path, otherwise it roots a brand-new vine. Where it goes is decided by
    /// <see cref="RibbonPathAirDot.Place"/>, using the last surface dot of the
    /// path being drawn as its reference.
    /// </summary>
    void PlaceFloatingDot(Camera cam, Transform root, Vector2 pos)
    {
        if (cam == null || root == null) return;
        // The reference: the last surface dot of the path being drawn.
        // Floating dots do not count; when every dot is floating, the last
        // one stands in.
        bool hasRef = false;
        Vector3 refWorld = Vector3.zero, refNormal = Vector3.up;
        if (placing && selected != null && selected.Count > 0)
            hasRef = RefDot(root, selected.guide, selected.Count - 1, -1, false, out refWorld, out refNormal)
                  || RefDot(root, selected.guide, selected.Count - 1, -1, true, out refWorld, out refNormal);
        Vector3 wp, wn;
        if (!RibbonPathAirDot.Place(cam, pos, Raycast, root, hasRef, refWorld, refNormal, out wp, out wn)) return;

        if (placing && selected != null)
        {
            selected.guide.AddPoint(ToLocal(root, wp), ToLocalDir(root, wn), false, true);
            selectedDot = selected.Count - 1;
            Edited(selected);
            Say("Vine: floating dot placed off the model. Keep clicking; click the last dot or press Enter to finish.");
            return;
        }

        StartNewPath(root, wp, wn, true);
        Say("Vine: rooted OFF the model - it flies straight and grows from where it lands on the mesh. Click the model to lead it on; Ctrl+click off the model for another floating dot.");
    }

    /// <summary>The surface dot nearest <paramref name="index"/> going <paramref name="step"/> (-1 = backwards), as a world point + normal. False when every dot is floating.</summary>
    /// <param name="anyDot">Take the dot at <paramref name="index"/> even if it is floating.</param>
    static bool RefDot(Transform root, RibbonPathData d, int index, int step, bool anyDot,
        out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero;
        normal = Vector3.up;
        if (d == null || d.Count == 0 || index < 0 || index >= d.Count) return false;
        int src = -1;
        if (anyDot)
        {
            src = index;
        }
        else
        {
            // The walk goes from index in steps of step, so -1 searches toward the root and 1
            // toward the tip.
            for (int i = index; i >= 0 && i < d.Count; i += step)
                if (!d.IsFloating(i)) { src = i; break; }
        }
        if (src < 0) return false;
        world = NotesProjection.ModelLocalToWorld(root, d.points[src]);
        // A dot with no stored normal uses up, and a near-zero normal also falls back to up, so
        // the reference normal is always unit length.
        Vector3 n = root.TransformDirection(src < d.normals.Count ? d.normals[src] : Vector3.up);
        normal = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        return true;
    }

    void OnDrag(Camera cam, Transform root, Vector2 pos)
    {
        if (dragKind == DragDot)
        {
            if (selected == null || dragDot < 0 || dragDot >= selected.Count) return;
            Vector3 wp, wn;
            bool hitOn = Raycast(cam, pos, out wp, out wn);
            if (!hitOn)
            {
                // Dragging a dot off the model:
                // keep it where the cursor leads (a dot may fly; the path stays whole).
                Vector3 refWorld, refNormal;
                // A dragged dot going off the model takes its reference from the nearest surface
                // dot behind it, then ahead of it, then the dragged dot itself.
                bool haveShellRef = RefDot(root, selected.guide, dragDot - 1, -1, false, out refWorld, out refNormal)
                                 || RefDot(root, selected.guide, dragDot + 1, 1, false, out refWorld, out refNormal)
                                 || RefDot(root, selected.guide, dragDot, 1, true, out refWorld, out refNormal);
                if (!RibbonPathAirDot.Place(cam, pos, Raycast, root, haveShellRef, refWorld, refNormal, out wp, out wn))
                    return;
            }
            // The dot is marked floating exactly when the drag left the model.
            selected.guide.SetPoint(dragDot, ToLocal(root, wp), ToLocalDir(root, wn), !hitOn);
            Edited(selected);
            return;
        }

        if (dragKind == DragPlace)
        {
            if (selected == null) return;
            if (!freehandUsed)
            {
                // Freehand does not begin until the pointer has moved dragStartPixels from the
                // press. After that a dot is added every freehandSpacingPixels, so a 120-pixel
                // drag adds about 3 dots.
                if ((pos - pressScreen).magnitude < dragStartPixels) return;
            }
            if ((pos - lastFreehandScreen).magnitude < freehandSpacingPixels) return;

            Vector3 wp, wn;
            if (!Raycast(cam, pos, out wp, out wn)) return;   // freehand stays on the model

            freehandUsed = true;
            lastFreehandScreen = pos;
            selected.guide.AddPoint(ToLocal(root, wp), ToLocalDir(root, wn), false);
            selectedDot = selected.Count - 1;
            Edited(selected);
        }
    }

    void StartNewPath(Transform root, Vector3 wp, Vector3 wn, bool floating)
    {
        // The new vine copies the option-bar settings from next, but gets its own empty guide, no
        // layer name and a fresh seed.
        VinePathData d = next.Clone();
        d.guide = new RibbonPathData();
        d.layerName = "";
        d.seed = Random.Range(1, int.MaxValue);
        d.guide.AddPoint(ToLocal(root, wp), ToLocalDir(root, wn), false, floating);
        if (store != null) store.Add(d);
        selected = d;
        selectedDot = 0;
        placing = true;
        if (optionBar != null) optionBar.SyncFromTool();
        Say("Vine: root placed. Click to lead the vine on (or drag to draw the way); click the last dot, press Enter, right-click or click off the model to finish. Ctrl+click off the model = a floating dot.");
    }

    public void Select(VinePathData d)
    {
        if (placing && d != selected) FinishPlacing();
        selected = d;
        selectedDot = -1;
        if (d != null)
        {
            // Selecting a vine makes its settings the template for the next vine, with the dots
            // and layer name removed so nothing is shared.
            VinePathData copy = d.Clone();
            copy.guide = new RibbonPathData();
            copy.layerName = "";
            next = copy;
        }
        if (optionBar != null) optionBar.SyncFromTool();
        if (d != null) Say("Vine: selected. Drag dots to steer it; the bar changes its length, thickness and colors; Regrow grows a different one.");
    }

    void BeginDotDrag(int dot)
    {
        dragKind = DragDot;
        dragDot = dot;
        selectedDot = dot;
    }

    public PathPointVisibility Visibility()
    {
        if (pointVisibility == null) pointVisibility = PathPointVisibility.Find(submeshVisibility);
        return pointVisibility;
    }

    public bool DotVisible(Camera cam, Transform root, VinePathData d, int i)
    {
        if (d == null || i < 0 || i >= d.Count) return false;
        var g = d.guide;
        Vector3 nrm = i < g.normals.Count ? g.normals[i] : Vector3.zero;
        return Visibility().IsDotVisible(cam, root, g.points[i], nrm, g.IsFloating(i));
    }

    /// <summary>Drawn and picked samples must match: a floating sample is checked without its surface normal.</summary>
    public bool SampleVisible(Camera cam, RibbonPathCurve c, int k)
    {
        if (c == null || k < 0 || k >= c.Count) return false;
        bool free = k < c.nearFloat.Count && c.nearFloat[k];
        Vector3 nrm = !free && k < c.nrm.Count ? c.nrm[k] : Vector3.zero;
        return Visibility().IsVisible(cam, c.pos[k], nrm, !free);
    }

    /// <summary>
    /// Tell OrbitCamera whether <paramref name="pos"/> belongs to this tool, so
    /// a press there grabs a dot instead of starting navigation. A vine is
    /// grabbable where its DOTS are.
    /// </summary>
    public bool ClaimsPress(Vector2 pos)
    {
        if (!active || store == null) return false;
        if (PointerInput.NavModifierHeld() || IsPointerOverUI(pos)) return false;
        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        if (cam == null || root == null) return false;
        if (selected != null && PickDot(cam, root, selected, pos) >= 0) return true;
        // While placing, only the selected vine's dots claim the press. Presses elsewhere fall
        // through to placing.
        if (placing) return false;
        for (int i = 0; i < store.items.Count; i++)
        {
            VinePathData d = store.items[i];
            if (d == null || d == selected) continue;
            if (PickDot(cam, root, d, pos) >= 0) return true;
        }
        return false;
    }

    public int PickDot(Camera cam, Transform root, VinePathData d, Vector2 pos)
    {
        if (d == null) return -1;
        int best = -1;
        // Only dots strictly within dotPickPixels count, and the closest visible one wins.
        float bestD = dotPickPixels;
        for (int i = 0; i < d.Count; i++)
        {
            Vector3 sp = cam.WorldToScreenPoint(NotesProjection.ModelLocalToWorld(root, d.guide.points[i]));
            // Points behind the camera project with z at or below zero and are skipped.
            if (sp.z <= 0) continue;
            float dist = (new Vector2(sp.x, sp.y) - pos).magnitude;
            if (dist < bestD && DotVisible(cam, root, d, i)) { bestD = dist; best = i; }
        }
        return best;
    }

    public bool PickCurve(Camera cam, RibbonPathCurve c, Vector2 pos, out int sample)
    {
        sample = -1;
        if (c == null || c.Count < 2) return false;
        float best = curvePickPixels;
        Vector3 prev = cam.WorldToScreenPoint(c.pos[0]);
        for (int i = 1; i < c.Count; i++)
        {
            Vector3 cur = cam.WorldToScreenPoint(c.pos[i]);
            if (prev.z > 0 && cur.z > 0)
            {
                Vector2 a = prev, b = cur;
                Vector2 ab = b - a;
                float len2 = ab.sqrMagnitude;
                // A degenerate screen segment of near-zero length is measured from its first end.
                float t = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(pos - a, ab) / len2) : 0f;
                float d = (pos - (a + ab * t)).magnitude;
                // A hit is credited to whichever end of the segment is nearer, so the reported
                // sample is always a real curve sample.
                int nearest = t < 0.5f ? i - 1 : i;
                if (d < best && SampleVisible(cam, c, nearest)) { best = d; sample = nearest; }
            }
            prev = cur;
        }
        return sample >= 0;
    }

    /// <summary>The grown vine for <paramref name="d"/>, re-grown only when its revision or the model's placement changed.</summary>
    GrowEntry Entry(VinePathData d)
    {
        if (d == null) return null;
        Transform root = ModelRoot();
        if (root == null) return null;
        Matrix4x4 m = root.localToWorldMatrix;
        GrowEntry e;
        // Reuse the cached growth only when the vine's revision and the model's placement matrix
        // both match; moving, rotating or scaling the model regrows every vine, because the curve
        // is built in world space.
        if (grown.TryGetValue(d, out e) && e.curve != null && e.revision == d.revision && e.matrix == m)
            return e;
        // A stale entry is kept in the dictionary and refilled in place, so only a missing entry
        // allocates.
        if (e == null) { e = new GrowEntry(); grown[d] = e; }

        int mask = OrientationGizmo.PaintRaycastMask();
        e.curve = RibbonPathCurve.Build(d.guide, root, mask);
        e.growth = VineGrowth.Grow(d, e.curve, mask, submeshVisibility);
        e.revision = d.revision;
        e.matrix = m;
        growsThisSession++;
        VineGrowth g = e.growth;
        lastGrowth = g.strands.Count + " strands (" + g.branches + " branches, " + g.tendrilCount + " tendrils), "
            + g.leaves.Count + " leaves, " + g.PointCount() + " points, " + g.rays + " rays, "
            + g.ms.ToString("0.0") + " ms" + (g.hitLimit ? " (limit reached)" : "");
        return e;
    }

    public RibbonPathCurve GetCurve(VinePathData d)
    {
        GrowEntry e = Entry(d);
        return e != null ? e.curve : null;
    }

    public VineGrowth GetGrowth(VinePathData d)
    {
        GrowEntry e = Entry(d);
        return e != null ? e.growth : null;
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
        if (modelImporter != null && modelImporter.currentModel != null) return modelImporter.currentModel.transform;
        return null;
    }

    public bool Raycast(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero; normal = Vector3.up;
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screen);
        int mask = OrientationGizmo.PaintRaycastMask();
        RaycastHit hit;
        bool didHit = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, Mathf.Infinity, mask, out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, mask);
        if (!didHit) return false;
        world = hit.point;
        normal = hit.normal;
        return true;
    }

    static Vector3 ToLocal(Transform root, Vector3 world)
    {
        return NotesProjection.WorldToModelLocal(root, world);
    }

    static Vector3 ToLocalDir(Transform root, Vector3 worldNormal)
    {
        if (root == null) return worldNormal;
        Vector3 ld = root.InverseTransformDirection(worldNormal);
        return ld.sqrMagnitude > 1e-12f ? ld.normalized : Vector3.up;
    }

    public bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // The Input System gives screen positions from the bottom-left, while the panel expects
        // them from the top-left, so y is flipped.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    /// <summary>True when a text field somewhere has keyboard focus - the Enter that OKs it must not be read as "finish the path".</summary>
    public bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return false;
        // The walk goes up from the focused element, so focus inside a composite text field still
        // counts.
        var ve = fc.focusedElement as VisualElement;
        while (ve != null)
        {
            if (ve is TextField) return true;
            ve = ve.parent;
        }
        return false;
    }

    public void BlurTextField()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return;
        var focused = fc.focusedElement;
        if (focused != null && TextFieldHasFocus()) focused.Blur();
    }

    public void Say(string msg)
    {
        lastSaid = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
