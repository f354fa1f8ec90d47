/*
 * Builds and keeps current the Meshes panel's list of parts. Initialize finds the panel's elements
 * by name, wires its buttons and subscribes Rebuild to events from the paint engine and the
 * visibility, selection, priority, opacity and app-state controllers; OnDestroy removes those same
 * handlers. Rebuild clears the list and adds one row per submesh, in the order MeshRowFileOrder
 * gives. Each row's eye, lock, opacity and priority buttons call back into those controllers. When
 * no submeshes are listed and a loaded model has a mesh without UVs, the panel shows its Generate
 * UVs block and collapses the other sections. A rename swaps a row's label for a text field, and
 * every rebuild is deferred through renamingIndex until it finishes, while RevealPart and FlashRow
 * find rows by the names RowName gives.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Populates the Meshes panel with one row per submesh in the current model. Each row has a
/// visibility (eye) toggle and the submesh's name.
/// </summary>
public class MeshesPanelController : MonoBehaviour
{
    /// <summary>
    /// Source of the submesh count, display names and renames; Initialize overwrites it with the
    /// engine it is passed.
    /// </summary>
    public PaintEngine paintEngine;
    /// <summary>
    /// Holds hidden and locked state per submesh and serves the eye, lock, Show all, Hide all and
    /// Unlock all actions; Initialize overwrites it as well.
    /// </summary>
    public SubmeshVisibilityController submeshVisibility;
    /// <summary>
    /// Restyles rows after rebuilds and flashes; when unset, Initialize looks one up in the scene.
    /// </summary>
    public UIThemeController theme;
    /// <summary>
    /// Its OnStateChanged drives rebuilds and the no-UV mode switch, and its modelImporter is the
    /// one the UV check reads.
    /// </summary>
    public AppManager appManager;
    [Tooltip("The UV-unwrap flow controller. The Generate UVs button lives in this panel now.")]
    public UVUnwrapController uvUnwrapController;
    [Tooltip("The model importer, used to tell whether the loaded model brings its own texture. " +
             "Falls back to the AppManager's reference when left unset.")]
    public ModelImporter modelImporter;
    [Tooltip("Where to send focus when a model with its own UVs is loaded but its UVs are not used yet.")]
    public ModeController modeController;
    /// <summary>
    /// Optional; when null, rows are built without an opacity button.
    /// </summary>
    public ModelOpacityController modelOpacity;
    /// <summary>
    /// Optional; when null, rows are built without a priority chip.
    /// </summary>
    public SubmeshPriorityController submeshPriority;
    /// <summary>
    /// Used only when submeshSelection is null, to outline a clicked part.
    /// </summary>
    public UVPreviewController uvPreview;
    public SubmeshSelectionController submeshSelection;
    /// <summary>
    /// A Ctrl or Command click on a row body calls Locate on it; when it is null that click falls
    /// through to a plain select.
    /// </summary>
    public MeshLocateController meshLocate;
    /// <summary>
    /// Told when a part's name changes; looked up in the scene on the first such rename when unset.
    /// </summary>
    public ProjectManager projectManager;

    private UIDocument uiDocument;
    /// <summary>
    /// Container the rows go into; while it is null, Rebuild, RevealPart, FlashRow and the scroll
    /// do nothing.
    /// </summary>
    private VisualElement list;
    private Label emptyLabel;
    private Label helpNote;
    private CollapsibleSection meshesSection;
    private Button showAllBtn;
    private Button hideAllBtn;
    private Button unlockAllBtn;
    private Button generateUvBtn;
    /// <summary>
    /// Holds the Generate UVs action and is displayed only in the no-UV case.
    /// </summary>
    private VisualElement nouvBlock;
    private CollapsibleSection layersSection;
    private CollapsibleSection normalSmoothSection;
    private CollapsibleSection meshActionsSection;
    /// <summary>
    /// Set once the panel has pushed Meshes mode for the current no-UV model, so later Viewing
    /// states leave the user's chosen mode alone; cleared on Empty or Painting.
    /// </summary>
    private bool switchedForNoUv;

    // While writing a new name the rows are rebuilt by anything and everything - model loads, paint
    // ready/clear, selection changes - which yanks the field out from under their typing. Defer then.
    public int renamingIndex = -1;
    /// <summary>Seconds the reveal flash lasts (fades in then out).</summary>
    public float rowFlashSeconds = 0.8f;
    /// <summary>Peak strength of the reveal flash overlay (0..1).</summary>
    public float rowFlashPeak = 0.55f;
    /// <summary>
    /// Index of the row being flashed, or -1 when no flash runs; RowFlashStep pauses the tick while
    /// it is negative.
    /// </summary>
    private int rowFlashIndex = -1;
    /// <summary>
    /// Unscaled time of the flash's first tick; a negative value means the flash has not started
    /// timing yet.
    /// </summary>
    private float rowFlashStart;
    /// <summary>
    /// One repeating scheduler item, created on the first flash and then paused and resumed for
    /// later ones.
    /// </summary>
    private IVisualElementScheduledItem rowFlashTick;
    /// <summary>
    /// Set to true when Rebuild is called during a rename, and cleared by the next rebuild that
    /// actually runs.
    /// </summary>
    private bool pendingRebuild;

    /// <summary>
    /// Reveals a part: switches to Meshes mode, makes it the current part and scrolls its list row
    /// into view.
    /// </summary>
    public void RevealPart(int index)
    {
        // Out-of-range indexes are ignored, and so is every index when no engine is set, since the
        // count is then 0.
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        if (index < 0 || index >= count) {
            return;
        }
        if (submeshSelection != null) {
            // Make it current first: a collapsed panel is rebuilt on expand, to the current part.
            submeshSelection.Select(index);
        }
        // The mode change and the expand happen before the scrolls are scheduled, because
        // ScrollRowToTop measures laid-out bounds.
        if (modeController != null) {
            modeController.SetMode(ModeController.UIMode.Meshes);
        }
        // A section that is already open is left as it is.
        if (meshesSection != null && meshesSection.IsCollapsed) {
            meshesSection.SetCollapsed(false);
        }
        if (list == null) {
            return;
        }
        // Scroll once the expand has laid out, then once more in case allocation came a frame late.
        list.schedule.Execute((System.Action)(() => ScrollRowToTop(index))).StartingIn(30);
        // Each call measures the bounds afresh, so the second one only moves the list if the first
        // was measured before layout settled.
        list.schedule.Execute((System.Action)(() => ScrollRowToTop(index))).StartingIn(150);
    }

    /// <summary>Flashes a part's row for a moment, so the eye is drawn to the right row.</summary>
    public void FlashRow(int index)
    {
        // A negative index is ignored; an index with no row simply ends the flash on its first
        // tick.
        if (list == null || index < 0) {
            return;
        }
        // A new flash replaces any flash in progress, since only one index is tracked.
        rowFlashIndex = index;
        rowFlashStart = -1f;    // timed from the first tick, which lands after the rebuild
        if (rowFlashTick == null) {
            // Every(16) repeats the step about sixty times a second.
            rowFlashTick = list.schedule.Execute((System.Action)RowFlashStep).Every(16);
        }
        rowFlashTick.ExecuteLater(170);    // first tick after the new rows are laid out
        // Resume is needed because the item was paused when the previous flash ended.
        rowFlashTick.Resume();
    }

    private void RowFlashStep()
    {
        // Stops ticking once no flash is pending or the list is gone.
        if (list == null || rowFlashIndex < 0) {
            if (rowFlashTick != null) rowFlashTick.Pause();
            return;
        }
        // The row is looked up by name on every tick because a rebuild replaces the row elements.
        var row = list.Q(RowName(rowFlashIndex));
        if (rowFlashStart < 0f) {
            rowFlashStart = Time.unscaledTime;
        }
        // Progress t runs from 0 to 1 over rowFlashSeconds, with the duration floored at 0.05 s so
        // the division stays finite; for example, 0.4 s into a 0.8 s flash gives t = 0.5.
        float t = (Time.unscaledTime - rowFlashStart) / Mathf.Max(0.05f, rowFlashSeconds);
        // The flash also ends early when its row is gone or the list is not displayed.
        if (t >= 1f || row == null || list.resolvedStyle.display == DisplayStyle.None) {
            // Back to the theme colour; the rows may have been rebuilt meanwhile, which clears it too.
            if (row != null) {
                row.style.backgroundColor = StyleKeyword.Null;
                if (theme != null) theme.Reapply(row);
            }
            rowFlashIndex = -1;
            if (rowFlashTick != null) rowFlashTick.Pause();
            return;
        }
        // Falls back to a fixed accent colour when no theme is set.
        var vivid = theme != null ? theme.GetAccentVivid() : new Color(0.18f, 0.90f, 0.79f, 1f);
        // At t = 0.5, sin(pi/2) = 1, so alpha reaches the full 0.55 peak; at t = 0.25 it is about
        // 0.71 * 0.55 = 0.39, and it returns to 0 at t = 1.
        vivid.a = Mathf.Sin(t * Mathf.PI) * rowFlashPeak;    // up and back down over the flash
        row.style.backgroundColor = vivid;
    }

    /// <summary>Scrolls the panel's list so a row's top is at the viewport's top edge.</summary>
    private void ScrollRowToTop(int index)
    {
        if (list == null) {
            return;
        }
        // Does nothing when no row has that name, for example an out-of-range index.
        var row = list.Q(RowName(index));
        if (row == null) {
            return;
        }
        ScrollView scroller = null;
        // Walks up from the row to its nearest ScrollView ancestor; without one there is nothing
        // to scroll.
        for (VisualElement p = row.parent; p != null; p = p.parent) {
            if (p is ScrollView sv) {
                scroller = sv;
                break;
            }
        }
        if (scroller == null) {
            return;
        }
        // World-space distance from the viewport's top edge to the row's top; it is positive when
        // the row sits below that edge.
        float delta = row.worldBound.yMin - scroller.contentViewport.worldBound.yMin;
        // Bounds can be NaN before layout has run, and nothing is moved then.
        if (float.IsNaN(delta)) {
            return;
        }
        // Adds the distance to the current offset, leaves 4 px above the row and clamps at 0,
        // keeping the horizontal offset; for example, offset 100 and delta 250 give 346.
        scroller.scrollOffset = new Vector2(scroller.scrollOffset.x, Mathf.Max(0f, scroller.scrollOffset.y + delta - 4f));
    }

    /// <summary>
    /// Must run before the panel shows anything, because list stays null and Rebuild returns at
    /// once until it does. Every call adds another set of button and event handlers.
    /// </summary>
    public void Initialize(UIDocument doc, PaintEngine engine, SubmeshVisibilityController visibility)
    {
        uiDocument = doc;
        paintEngine = engine;
        submeshVisibility = visibility;

        // A value set in the inspector wins; only an unset importer is taken from the AppManager.
        if (modelImporter == null && appManager != null) {
            modelImporter = appManager.modelImporter;
        }

        // Each element is looked up by name; a missing one leaves its field null, and every later
        // use of that field is skipped.
        var root = doc.rootVisualElement;
        list = root.Q("meshes-list");
        emptyLabel = root.Q<Label>("meshes-empty");
        helpNote = root.Q<Label>("meshes-help-note");
        showAllBtn = root.Q<Button>("mesh-showall-btn");
        if (showAllBtn != null) {
            // These handlers read submeshVisibility at click time, not when they are registered.
            showAllBtn.clicked += () => { if (submeshVisibility != null) submeshVisibility.ShowAll(); };
        }
        hideAllBtn = root.Q<Button>("mesh-hideall-btn");
        if (hideAllBtn != null) {
            hideAllBtn.clicked += () => { if (submeshVisibility != null) submeshVisibility.HideAll(); };
        }
        unlockAllBtn = root.Q<Button>("mesh-unlockall-btn");
        if (unlockAllBtn != null) {
            unlockAllBtn.clicked += () => { if (submeshVisibility != null) submeshVisibility.UnlockAll(); };
        }
        nouvBlock = root.Q("mesh-nouv-block");
        generateUvBtn = root.Q<Button>("mesh-generate-uv-btn");
        if (generateUvBtn != null) {
            // The same flow the toolbar's Generate UVs button runs.
            generateUvBtn.clicked += () => { if (uvUnwrapController != null) uvUnwrapController.BeginFlow(); };
        }
        meshesSection = root.Q<CollapsibleSection>("section-meshes");
        layersSection = root.Q<CollapsibleSection>("section-layers");
        normalSmoothSection = root.Q<CollapsibleSection>("section-normal-smooth");
        meshActionsSection = root.Q<CollapsibleSection>("section-mesh-actions");

        // Passing true lets the lookup find a theme controller on an inactive object too.
        if (theme == null) {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        // Rebuild when a model appears or the paint changes, so the list always matches the current model.
        if (paintEngine != null) {
            paintEngine.OnPaintReady += Rebuild;
            paintEngine.OnPaintCleared += Rebuild;
        }
        if (submeshVisibility != null) {
            // Visibility and lock changes rebuild the rows so the eye and lock glyphs match.
            submeshVisibility.OnChanged += Rebuild;
        }
        if (submeshSelection != null) {
            // The highlighted row is the current part; change it and the list has to say so.
            submeshSelection.OnSelectionChanged += OnSelectionChanged;
        }
        if (appManager != null) {
            // The section shows the Generate UVs action only when the loaded model has UVs but its
            // texture will not be used, so follow the model load.
            appManager.OnStateChanged += OnAppStateChanged;
        }
        if (submeshPriority != null) {
            submeshPriority.OnChanged += Rebuild;    // new / cleared / repainted priorities show up at once
        }
        if (modelOpacity != null) {
            modelOpacity.OnChanged += Rebuild;   // an opacity change restyles a row's toggle
        }

        // One initial rebuild so the list reflects whatever is already loaded.
        Rebuild();
    }

    /// <summary>
    /// Removes the handlers Initialize added, so a destroyed panel receives no more rebuild calls.
    /// </summary>
    private void OnDestroy()
    {
        if (paintEngine != null) {
            paintEngine.OnPaintReady -= Rebuild;
            paintEngine.OnPaintCleared -= Rebuild;
        }
        if (submeshVisibility != null) {
            submeshVisibility.OnChanged -= Rebuild;
        }
        if (submeshSelection != null) {
            submeshSelection.OnSelectionChanged -= OnSelectionChanged;
        }
        if (appManager != null) {
            appManager.OnStateChanged -= OnAppStateChanged;
        }
        if (submeshPriority != null) {
            submeshPriority.OnChanged -= Rebuild;
        }
        if (modelOpacity != null) {
            modelOpacity.OnChanged -= Rebuild;
        }
    }

    /// <summary>
    /// Rebuilds first, so the no-UV block and the section layout follow the new state before the
    /// mode check.
    /// </summary>
    private void OnAppStateChanged(AppManager.AppState state)
    {
        Rebuild();
        if (state == AppManager.AppState.Viewing && ModelIsLoadedWithoutUVs()) {
            // A fresh load of such a model lands on the mode the user has not touched, which is
            // PAINT. The part list's job here is the Generate UVs step, so send the attention there.
            // If the user clicks into Paint mode after all, their choice stands.
            if (!switchedForNoUv) {
                // The flag is set before switching, so only the first Viewing state after such a
                // load pushes the mode.
                switchedForNoUv = true;
                if (modeController != null) {
                    modeController.SetMode(ModeController.UIMode.Meshes);
                }
            }
        } else if (state == AppManager.AppState.Empty || state == AppManager.AppState.Painting) {
            // Empty or Painting arms the switch again for the next no-UV model; any other state
            // keeps the flag.
            switchedForNoUv = false;
        }
    }

    /// <summary>The row element name for a part.</summary>
    public static string RowName(int index)
    {
        // BuildRow names rows with this, and RevealPart, FlashRow and ScrollRowToTop find them by
        // it, so the name carries the engine's submesh index, not the row's position; for example,
        // index 3 gives submesh-row-3.
        return "submesh-row-" + index;
    }

    /// <summary>
    /// A selection change only restyles rows, and that is done by a full rebuild.
    /// </summary>
    private void OnSelectionChanged(int index)
    {
        Rebuild();
    }

    /// <summary>Rebuilds the rows from the loaded model's submeshes.</summary>
    public void Rebuild()
    {
        // Before Initialize has found the list there is nothing to build.
        if (list == null) {
            return;
        }

        if (renamingIndex >= 0) {
            // A rename field is up; redrawing now would drop the text as it is typed. Do it when done.
            pendingRebuild = true;
            return;
        }
        pendingRebuild = false;

        // All rows are discarded and recreated, so per-row state such as a flash colour or an open
        // rename field does not survive.
        list.Clear();
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        // The no-UV view needs both conditions: the engine lists no submeshes and some mesh in the
        // model lacks UVs.
        bool noUvInfo = count == 0 && ModelIsLoadedWithoutUVs();
        if (emptyLabel != null) {
            // With count 0 and a UV-less mesh, the empty label is hidden and the no-UV block
            // shown; with count 0 otherwise, the empty label shows; with count above 0, both stay
            // hidden.
            emptyLabel.style.display = count == 0 && !noUvInfo ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (showAllBtn != null) {
            showAllBtn.style.display = noUvInfo ? DisplayStyle.None : DisplayStyle.Flex;
        }
        if (hideAllBtn != null) {
            hideAllBtn.style.display = noUvInfo ? DisplayStyle.None : DisplayStyle.Flex;
        }
        if (unlockAllBtn != null) {
            unlockAllBtn.style.display = noUvInfo ? DisplayStyle.None : DisplayStyle.Flex;
        }
        if (nouvBlock != null) {
            // The part list and its Generate UVs lead the panel for a no-UV model.
            nouvBlock.style.display = noUvInfo ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (helpNote != null) {
            helpNote.style.display = noUvInfo ? DisplayStyle.None : DisplayStyle.Flex;
        }
        if (noUvInfo) {
            // The panel's primary action leads: the part list expands, the other sections collapse.
            if (meshesSection != null) meshesSection.SetCollapsed(false);
            if (layersSection != null) layersSection.SetCollapsed(true);
            if (normalSmoothSection != null) normalSmoothSection.SetCollapsed(true);
            if (meshActionsSection != null) meshActionsSection.SetCollapsed(true);
        }
        // Collapsible is set on every rebuild, whatever the no-UV state.
        if (meshesSection != null) {
            meshesSection.SetCollapsible(true);
        }

        // Terminology: the section speaks the loaded file's own terms.
        var livePath = modelImporter != null ? modelImporter.currentFilePath : "";
        if (meshesSection != null) meshesSection.Title = MeshSectionTerminology.TitleForPath(livePath);
        if (helpNote != null) helpNote.text = MeshSectionTerminology.HelpNoteForPath(livePath);
        if (showAllBtn != null) showAllBtn.tooltip = MeshSectionTerminology.ShowAllTooltipForPath(livePath);
        if (hideAllBtn != null) hideAllBtn.tooltip = MeshSectionTerminology.HideAllTooltipForPath(livePath);
        if (unlockAllBtn != null) unlockAllBtn.tooltip = MeshSectionTerminology.UnlockAllTooltipForPath(livePath);

        // Rows follow the file's own part order and are still the same parts the paint treats as
        // submeshes, so selection, locks and painting line up.
        var order = MeshRowFileOrder.OrderFor(paintEngine, count, FileModelOrder());
        // order holds submesh indexes, so each row keeps its engine index whatever its position in
        // the list.
        for (int k = 0; k < order.Length; k++) {
            list.Add(BuildRow(order[k]));
        }
        // The theme is applied after the rows exist, so the new rows get styled too.
        if (theme != null) {
            theme.Apply();
        }
    }

    /// <summary>The part order the load recorded for the loaded file, if any.</summary>
    private List<string> FileModelOrder()
    {
        // Null tells MeshRowFileOrder.OrderFor that no file order is known.
        if (modelImporter == null) {
            return null;
        }
        var capture = modelImporter.fbxTextureNodeCapture;
        if (capture == null || !capture.HasRecordFor(modelImporter.currentFilePath)) {
            return null;    // no order recorded for this file - the fallback
        }
        // Returns the capture's modelOrder list itself, not a copy.
        return capture.modelOrder;
    }

    private VisualElement BuildRow(int index)
    {
        // The three states are read once here, so the row only changes when it is rebuilt.
        bool hidden = submeshVisibility != null && submeshVisibility.IsSubmeshHidden(index);
        bool locked = submeshVisibility != null && submeshVisibility.IsSubmeshLocked(index);
        bool selected = submeshSelection != null && submeshSelection.SelectedIndex == index;

        var row = new VisualElement();
        row.AddToClassList("submesh-row");
        row.name = RowName(index);
        if (hidden) {
            row.AddToClassList("submesh-row-hidden");
        }
        if (selected) {
            row.AddToClassList("submesh-row-selected");
            row.AddToClassList("accent-soft-bg");
            row.AddToClassList("accent-border");
        }

        var eyeBtn = new Button();
        eyeBtn.AddToClassList("submesh-vis-btn");
        eyeBtn.tooltip = (hidden ? "Show this submesh" : "Hide this submesh") + "\nShift-click: show only this (hide all others)";
        SetGlyph(eyeBtn, hidden ? "eye-slash" : "eye");
        if (hidden) {
            eyeBtn.AddToClassList("accent-soft-bg");
            eyeBtn.AddToClassList("accent-border");
        }
        // The eye click does not stop propagation; the row's handler instead ignores it by
        // checking whether the target lies inside this button.
        eyeBtn.RegisterCallback<ClickEvent>(evt => {
            if (submeshVisibility == null) return;
            if (evt.shiftKey) submeshVisibility.ShowOnly(index);
            else submeshVisibility.ToggleHidden(index);
        });
        row.Add(eyeBtn);

        var lockBtn = new Button();
        lockBtn.AddToClassList("submesh-lock-btn");
        lockBtn.tooltip = (locked ? "Unlock this submesh so it can be painted" : "Lock this submesh so painting can't land on it") + "\nShift-click: lock all others (leave only this unlocked)";
        SetGlyph(lockBtn, locked ? "lock" : "lock-open");
        if (locked) {
            lockBtn.AddToClassList("accent-soft-bg");
            lockBtn.AddToClassList("accent-border");
        }
        lockBtn.RegisterCallback<ClickEvent>(evt => {
            if (submeshVisibility == null) return;
            if (evt.shiftKey) submeshVisibility.LockOthers(index);
            else submeshVisibility.ToggleLocked(index);
        });
        row.Add(lockBtn);

        // Without an engine the label falls back to a one-based number, so index 0 shows Mesh 1.
        string displayName = paintEngine != null
            ? paintEngine.GetSubmeshDisplayName(index)
            : "Mesh " + (index + 1);
        var nameLabel = new Label(displayName);
        nameLabel.AddToClassList("submesh-name");
        // Ignoring picking makes clicks on the name land on the row, so the row's handlers see
        // them.
        nameLabel.pickingMode = PickingMode.Ignore;
        row.Add(nameLabel);
        row.tooltip = "Click: make current. Double-click: show only this. Ctrl+click: locate. Right-click: rename.";

        // Transparent / Cutout toggle (M7.2) lives before the priority chip so the two sit together
        // at the right of the row. Reflects the submesh's *current* shader independently of the
        // Paint/UI switch; click cycles Opaque -> Cutout -> Transparent.
        Button transparentBtn = null;
        if (modelOpacity != null) {
            // Transparent wins over Cutout: isCutout is only checked when the mesh is not
            // transparent, so the two stylings never apply together.
            bool isTransparent = modelOpacity.IsSubmeshTransparent(index);
            bool isCutout = !isTransparent && modelOpacity.IsSubmeshCutout(index);
            transparentBtn = new Button();
            transparentBtn.AddToClassList("submesh-transparent-btn");
            transparentBtn.tooltip = (isTransparent
                    ? "TRANSPARENT: the whole mesh is see-through glass. Click: opaque again"
                    : isCutout
                        ? "CUTOUT: see-through texels are cut away, the rest stays solid\n(hair, lash and whisker cards). Click: Transparent (glass, decals)"
                        : "OPAQUE. Click: Cutout (hair, lash and whisker cards).\nClick again: Transparent (paint decals on glass)")
                + "\nThis is the mesh's shader, not the texture: the alpha in the texture\nshows only while the mesh is Cutout or Transparent.";
            SetGlyph(transparentBtn, "opacity");
            if (isTransparent) {
                transparentBtn.AddToClassList("accent-soft-bg");
                transparentBtn.AddToClassList("accent-border");
            } else if (isCutout) {
                transparentBtn.AddToClassList("accent-border");
            }
            transparentBtn.RegisterCallback<ClickEvent>(evt => {
                modelOpacity.CycleSubmesh(index);
                // Stop bubbling so the row's own click (which selects this submesh for the Layers
                // panel and the paint filter) doesn't fire - this click is just the toggle.
                evt.StopPropagation();
            });
            row.Add(transparentBtn);
        }

        // Priority chip (M7.1) - packs the texture, so it sits at the right of the row. Driven by
        // SubmeshPriorityController: click cycles the priority; OnChanged rebuilds the rows
        // whenever the values change.
        Button priorityBtn = null;
        if (submeshPriority != null) {
            var priority = submeshPriority.GetPriority(index);
            priorityBtn = new Button();
            priorityBtn.AddToClassList("submesh-priority-btn");
            // The chip text is the priority's short label; High and Low get extra classes, and any
            // other value keeps the plain style.
            priorityBtn.text = SubmeshPriorityController.ShortLabel(priority);
            priorityBtn.tooltip = "UV rebuild priority: how much texture detail this submesh gets on the next Generate / Rebuild UVs.\nHigh = larger texture (more detail), Low = smaller.\nClick to cycle.";
            if (priority == SubmeshPriorityController.Priority.High) {
                priorityBtn.AddToClassList("accent-soft-bg");
                priorityBtn.AddToClassList("accent-border");
            } else if (priority == SubmeshPriorityController.Priority.Low) {
                priorityBtn.AddToClassList("submesh-priority-low");
            }
            priorityBtn.RegisterCallback<ClickEvent>(evt => {
                submeshPriority.CyclePriority(index);
                evt.StopPropagation();   // keep the row's own click (make current) from firing
            });
            row.Add(priorityBtn);
        }

        // Click on the row body (anything that isn't one of the toggles) makes this the current
        // submesh - the whole panel (Layers, Effect, the next Add) follows. Double-click isolates
        // it (ShowOnly); ctrl-click just locates it. Clicks that land on the eye / lock / chip are
        // ignored here since those buttons handle their own actions.
        row.RegisterCallback<ClickEvent>(evt => {
            // Only left clicks act here; the right button is handled by the pointer-down handler
            // below.
            if (evt.button != (int)MouseButton.LeftMouse) return;
            var clicked = evt.target as VisualElement;
            // Buttons that were not built for this row are null, and IsWithin returns false for
            // them, so a missing opacity or priority button never blocks the row click.
            if (IsWithin(clicked, eyeBtn) || IsWithin(clicked, lockBtn) || IsWithin(clicked, transparentBtn) || IsWithin(clicked, priorityBtn)) return;
            // The first click of a double-click arrives with a count of 1 and selects the part
            // before the second click isolates it.
            if (evt.clickCount >= 2) {
                // Double-click: isolate the submesh.
                if (submeshVisibility != null) submeshVisibility.ShowOnly(index);
                return;
            }
            // commandKey covers the Mac modifier; when meshLocate is null, this click falls
            // through to a plain select.
            if (evt.ctrlKey || evt.commandKey) {
                // Ctrl-click: locate the part on the model and select it - handy to find an object
                // in a busy model, and it keeps the panel pointed at the same part.
                if (meshLocate != null) {
                    if (submeshSelection != null) submeshSelection.Select(index);
                    meshLocate.Locate(index);
                    return;
                }
            }
            // Regular click: make it the current submesh.
            if (submeshSelection != null) {
                submeshSelection.Select(index);
            } else if (uvPreview != null) {
                uvPreview.SelectSubmesh(index);   // fallback: just outline the part, no panel changes
            }
        });

        // Right-click to rename this part.
        row.RegisterCallback<PointerDownEvent>(evt => {
            // Rename starts on a right-button press, and StopPropagation keeps parent elements
            // from acting on the same press.
            if (evt.button != (int)MouseButton.RightMouse) return;
            var clicked = evt.target as VisualElement;
            if (IsWithin(clicked, eyeBtn) || IsWithin(clicked, lockBtn) || IsWithin(clicked, transparentBtn) || IsWithin(clicked, priorityBtn)) return;
            evt.StopPropagation();
            // The row and label passed here are the ones just built; a rebuild before the rename
            // starts would replace them.
            StartRename(index, row, nameLabel);
        });

        return row;
    }

    /// <summary>Swaps the row's name label for an edit field; Enter/blur commits, Esc cancels.</summary>
    public void StartRename(int index, VisualElement row, Label nameLabel)
    {
        // Needs an engine for the name, and a second rename is refused while one is open, so at
        // most one field exists at a time.
        if (paintEngine == null || row == null || nameLabel == null) {
            return;
        }
        if (renamingIndex >= 0) {
            return;
        }
        // The field takes the label's exact child position, so the buttons keep their order around
        // it.
        int at = row.IndexOf(nameLabel);
        if (at < 0) {
            return;
        }

        // Setting renamingIndex here is what makes every Rebuild defer until Finish clears it.
        renamingIndex = index;
        var field = new TextField();
        field.value = paintEngine.GetSubmeshDisplayName(index);
        field.AddToClassList("layer-name-edit");
        field.AddToClassList("submesh-name-edit");
        LayersPanel.ForceWhiteRenameText(field);
        field.RegisterCallback<AttachToPanelEvent>(evt => LayersPanel.ForceWhiteRenameText(field));
        // Re-run once layout exists: the chip-color stylesheet can land after the first apply.
        field.RegisterCallback<GeometryChangedEvent>(evt => LayersPanel.ForceWhiteRenameText(field));
        // Clicks inside the field stop here, so placing the caret does not select or isolate the
        // part through the row's handler.
        field.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
        row.RemoveAt(at);
        row.Insert(at, field);

        // done guards Finish, so when Enter or Escape is followed by the field losing focus, only
        // the first call has any effect.
        bool done = false;
        void Finish(bool commit)
        {
            if (done) {
                return;
            }
            done = true;
            // before is read first, so only a rename that really changed the displayed name marks
            // the project; a false result from RenameSubmesh skips both the mark and the log.
            string before = paintEngine.GetSubmeshDisplayName(index);
            if (commit && paintEngine.RenameSubmesh(index, field.value)) {
                string titled = paintEngine.GetSubmeshDisplayName(index);
                if (titled != before) {
                    // A changed name has to reach the project, so it is saved with it.
                    if (projectManager == null) {
                        projectManager = FindObjectOfType<ProjectManager>(true);
                    }
                    if (projectManager != null) {
                        projectManager.MarkMeshNameChanged();
                    }
                }
                Debug.Log("[MeshesPanel] rename index=" + index + " '" + before + "' -> '" + titled + "'");
            }
            // Cleared before rebuilding, otherwise the rebuild would be deferred again; this also
            // runs on cancel.
            renamingIndex = -1;
            Rebuild();
        }
        field.RegisterCallback<KeyDownEvent>(evt => {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) {
                evt.StopPropagation();
                Finish(true);
            } else if (evt.keyCode == KeyCode.Escape) {
                evt.StopPropagation();
                Finish(false);
            }
        });
        // Losing focus commits the text, the same as Enter.
        field.RegisterCallback<FocusOutEvent>(evt => Finish(true));
        // Focus and select-all are scheduled rather than run now, because the field has only just
        // been inserted into the row.
        field.schedule.Execute(() => {
            field.Focus();
            field.SelectAll();
        });
    }

    /// <summary>True when a model is loaded and at least one of its meshes has no UVs.</summary>
    private bool ModelIsLoadedWithoutUVs()
    {
        // Reads the AppManager's importer, not this panel's modelImporter field.
        if (appManager == null || appManager.modelImporter == null) {
            return false;
        }
        var model = appManager.modelImporter.currentModel;
        if (model == null) {
            return false;
        }
        // A model counts as UV-less when at least one of its meshes has triangles but no UV channel.
        foreach (var rend in model.GetComponentsInChildren<Renderer>()) {
            if (rend == null) {
                continue;
            }
            Mesh liveMesh = null;
            // Skinned renderers hold their own mesh; other renderers take it from a MeshFilter on
            // the same object, and renderers with neither are skipped.
            if (rend is SkinnedMeshRenderer smr) {
                liveMesh = smr.sharedMesh;
            } else {
                var mf = rend.GetComponent<MeshFilter>();
                if (mf != null) {
                    liveMesh = mf.sharedMesh;
                }
            }
            if (liveMesh == null || !MeshBakeRasterizer.MeshHasTriangles(liveMesh)) {
                continue;
            }
            // uv is the first UV channel; an empty array means the mesh has none, and the first
            // such mesh makes the answer true.
            var uvs = liveMesh.uv;
            if (uvs == null || uvs.Length == 0) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when node is ancestor or sits under it; a null ancestor or a null node gives false.
    /// </summary>
    private static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        if (ancestor == null) {
            return false;
        }
        for (var n = node; n != null; n = n.parent) {
            if (n == ancestor) {
                return true;
            }
        }
        return false;
    }

    /// <summary>Sets a button's icon glyph, same technique as the layers panel.</summary>
    private void SetGlyph(Button btn, string iconName)
    {
        if (btn == null) {
            return;
        }
        // Clears the text and any earlier glyph, so calling this again on the same button swaps
        // the icon instead of stacking them.
        btn.text = string.Empty;
        for (int i = btn.childCount - 1; i >= 0; i--) {
            if (btn[i].ClassListContains("btn-glyph")) {
                btn.RemoveAt(i);
            }
        }
        var glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        // Ignoring picking lets clicks on the icon register as clicks on the button.
        glyph.pickingMode = PickingMode.Ignore;
        // Icon textures are loaded from Resources under Icons/; when none is found, the glyph is
        // still added, with no image.
        var tex = Resources.Load<Texture2D>("Icons/" + iconName);
        if (tex != null) {
            glyph.style.backgroundImage = new StyleBackground(tex);
        }
        btn.Add(glyph);
    }
}
