/*
 * Runs a floating UI Toolkit panel where the user sorts the loaded submeshes into named groups and
 * then starts a combine that turns each group into a new part. Initialize stores the
 * collaborators, builds the element tree and subscribes to change events from the assignment,
 * paint engine, exporter and visibility controller. Each of those events funnels into Rebuild,
 * which throws away and regenerates both lists, the count label, the Add Visible state and the
 * summary from the current assignment. Continue runs through OnCombine: a refusal check, a confirm
 * dialog, then a progress overlay that Update polls until a finish event closes the window or
 * rebuilds it. Dragging and centering share the userMoved and wantCenter flags, so the window
 * centers itself once until the user drags it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class MeshGroupExportWindow : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public MeshGroupAssignment assignment;
    public MeshGroupExporter exporter;
    public MeshGroupCombineInPlace combiner;
    /// <summary>
    /// Set the first time OnCombine subscribes to the combiner's finish event. The combiner can be
    /// found lazily there, so OnDestroy only unsubscribes it when this is true.
    /// </summary>
    private bool combinerSubscribed;
    public MeshGroupViewportPicker picker;
    public MeshGroupViewportHighlight highlight;
    public PaintInputBlocker paintInputBlocker;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;
    public UIThemeController theme;

    /// <summary>
    /// appRoot receives the Escape handler, the confirm dialog and the progress overlay. host holds
    /// the window and is the parent whose content rect bounds dragging and centering.
    /// </summary>
    private VisualElement appRoot;
    private VisualElement host;
    private VisualElement window;
    private VisualElement header;
    private TextField filterField;
    private Label leftCountLabel;
    private Button addVisibleBtn;
    private ScrollView meshList;
    private ScrollView groupList;
    private Label summaryLabel;
    private Button exportBtn;
    private VisualElement progressOverlay;
    private Label progressLabel;
    private VisualElement progressBarFill;
    /// <summary>
    /// Mirrors whether the window is shown. Event handlers check it so that a closed window is not
    /// rebuilt; SetOpen(true) rebuilds it anyway.
    /// </summary>
    private bool open;
    /// <summary>
    /// Guards the event subscriptions so that a second Initialize call does not add every handler
    /// twice. BuildWindow still replaces the element tree on every call.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// True between a header press and its release, and only for the pointer stored in
    /// dragPointerId.
    /// </summary>
    private bool dragging;
    /// <summary>
    /// Set by the first drag. Nothing shown here resets it, so from then on SetOpen and geometry
    /// changes stop re-centering the window.
    /// </summary>
    private bool userMoved;
    /// <summary>
    /// A pending request to center. It stays set until CenterWindow finds real layout sizes, so
    /// each GeometryChangedEvent retries until one succeeds.
    /// </summary>
    private bool wantCenter;

    public Color textColor = new Color(0.86f, 0.88f, 0.93f, 1f);
    public Color textDimColor = new Color(0.62f, 0.65f, 0.72f, 1f);
    // Filter text for the left list. Purely a view filter: grouping and export still use every
    // member, filtered or not.
    public string meshFilter = "";
    // Width of a group-name field as a percent of its row.
    public float groupNameWidthPercent = 50f;
    // Source indices that passed the filter on the most recent rebuild, in display order.
    private List<int> listedIndices = new List<int>();
    // Inline colors for the text fields.
    public Color fieldBackColor = new Color(0.09f, 0.1f, 0.12f, 1f);
    public Color fieldBorderColor = new Color(1f, 1f, 1f, 0.22f);

    /// <summary>
    /// -1 means no drag is in progress. Move and up events from any other pointer id are ignored.
    /// </summary>
    private int dragPointerId = -1;

    /// <summary>
    /// Must run before the window is used, because every list, button and label is created here
    /// through BuildWindow. The method ends closed, so picking, highlight and paint blocking all
    /// start off.
    /// </summary>
    public void Initialize(UIDocument doc, AppManager app, PaintEngine engine,
                           MeshGroupAssignment assign, MeshGroupExporter groupExporter,
                           MeshGroupViewportPicker viewportPicker,
                           MeshGroupViewportHighlight viewportHighlight,
                           PaintInputBlocker blocker,
                           SubmeshVisibilityController visibility)
    {
        appManager = app;
        paintEngine = engine;
        assignment = assign;
        exporter = groupExporter;
        picker = viewportPicker;
        highlight = viewportHighlight;
        paintInputBlocker = blocker;
        submeshVisibility = visibility;

        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when there is no "app" element. host falls back in turn
        // to appRoot, so both are non-null whenever the document has a root.
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;

        // The boolean argument makes the search include inactive objects, so a theme controller on
        // a disabled object is still found.
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        BuildWindow();

        if (!subscribed)
        {
            if (assignment) assignment.OnChanged += HandleAssignmentChanged;
            if (paintEngine)
            {
                paintEngine.OnPaintReady += HandlePaintReady;
                paintEngine.OnPaintCleared += HandlePaintCleared;
            }
            if (exporter) exporter.OnFinished += HandleExportFinished;
            // Visibility changes reuse the assignment handler because every mesh row and group eye
            // shows the hidden state and has to be redrawn.
            if (submeshVisibility) submeshVisibility.OnChanged += HandleAssignmentChanged;
            subscribed = true;
        }

        // Registered in the trickle-down phase, so the root sees a key press before the focused
        // element it is headed for.
        if (appRoot != null)
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        SetOpen(false);
    }

    /// <summary>
    /// Undoes the subscriptions made in Initialize and OnCombine. The combiner is handled on its
    /// own path because it may never have been subscribed.
    /// </summary>
    void OnDestroy()
    {
        if (!subscribed) return;
        if (assignment) assignment.OnChanged -= HandleAssignmentChanged;
        if (paintEngine)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        if (exporter) exporter.OnFinished -= HandleExportFinished;
        if (combiner && combinerSubscribed) combiner.OnFinished -= HandleExportFinished;
        combinerSubscribed = false;
        if (submeshVisibility) submeshVisibility.OnChanged -= HandleAssignmentChanged;
        subscribed = false;
    }

    /// <summary>
    /// The only entry that checks the app state. It refuses unless a model is in the Painting
    /// state, makes every submesh paintable, and passes the current submesh count to the
    /// assignment's pruning before showing the window.
    /// </summary>
    public void Open()
    {
        if (!appManager || appManager.currentState != AppManager.AppState.Painting)
        {
            Report("Load a paintable model before combining.");
            return;
        }
        PaintOnDemandExportGate.MakeAllPaintable(paintEngine, "Combine + Export");
        if (assignment && paintEngine)
            assignment.PruneInvalidMembers(paintEngine.GetSubmeshCount());
        SetOpen(true);
    }

    /// <summary>
    /// Unlike Open, this goes straight to SetOpen, with no painting-state check and no pruning.
    /// </summary>
    public void Toggle() => SetOpen(!open);

    /// <summary>
    /// Keeps the window, the viewport picker, the highlight and the paint input blocker in step
    /// with one flag. Closing clears hoveredIndex so that no mesh stays highlighted after the
    /// window is gone.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (picker) picker.pickingActive = open;
        if (highlight)
        {
            highlight.highlightActive = open;
            if (!open) highlight.hoveredIndex = -1;
        }
        if (paintInputBlocker) paintInputBlocker.meshGroupExportActive = open;
        if (open)
        {
            // Rebuild runs before centering so that the measured layout includes the freshly
            // filled lists.
            Rebuild();
            if (!userMoved)
            {
                // wantCenter is set before the call. If layout is not ready yet, CenterWindow
                // returns early and the GeometryChangedEvent handler tries again later.
                wantCenter = true;
                CenterWindow();
            }
        }
    }

    // ---------- window ----------

    void BuildWindow()
    {
        // Drops any earlier window so that calling Initialize again replaces the panel instead of
        // stacking a second one.
        if (window != null) window.RemoveFromHierarchy();

        window = new VisualElement();
        window.name = "mesh-group-export-window";
        window.AddToClassList("mesh-panel");
        // Absolute positioning is what lets MoveWindowBy and CenterWindow place the window by
        // writing left and top.
        window.style.position = Position.Absolute;
        window.style.width = 410;
        // The percentage caps keep the window inside a small host. The lists below can shrink to
        // their minimum heights when the 94% height cap is reached.
        window.style.maxWidth = new StyleLength(new Length(96f, LengthUnit.Percent));
        window.style.maxHeight = new StyleLength(new Length(94f, LengthUnit.Percent));
        window.style.display = DisplayStyle.None;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        Label title = new Label("Combine Objects");
        title.AddToClassList("mesh-panel-title");
        // The title and the spacer ignore picking, so a press on them targets the header itself
        // and starts a drag.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        VisualElement spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);
        Button closeBtn = new Button(() => SetOpen(false)) { text = "x" };
        closeBtn.AddToClassList("mesh-close-btn");
        header.Add(closeBtn);

        // The drag uses three handlers on the header only. A press anywhere else in the window
        // does not move it.
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);

        Label intro = new Label("New Group makes an active bucket - then click meshes "
                              + "in the list or on the model to fill it, or use Find + Add "
                              + "Visible to fill it in bulk. Continue turns each group "
                              + "into ONE new part with its own fresh UV map and one "
                              + "texture, right here on the model; everything unassigned "
                              + "stays as it is.");
        intro.AddToClassList("mesh-tools-intro");
        intro.style.whiteSpace = WhiteSpace.Normal;
        intro.style.marginLeft = 10;
        intro.style.marginRight = 10;
        intro.style.marginTop = 6;
        intro.style.marginBottom = 4;
        intro.pickingMode = PickingMode.Ignore;
        window.Add(intro);

        // Panel body is a flex column.
        VisualElement body = new VisualElement();
        body.style.flexDirection = FlexDirection.Column;
        body.style.marginLeft = 10;
        body.style.marginRight = 10;
        body.style.marginTop = 4;
        body.style.flexShrink = 1;
        window.Add(body);

        // leftCol and rightCol sit in the column-direction body, so they stack vertically despite
        // their names.
        VisualElement leftCol = new VisualElement();
        leftCol.style.flexGrow = 0;
        leftCol.style.flexShrink = 1;
        leftCol.style.flexBasis = StyleKeyword.Auto;
        leftCol.style.minWidth = 0;
        leftCol.style.minHeight = 0;

        VisualElement sourceHeader = new VisualElement();
        sourceHeader.style.flexDirection = FlexDirection.Row;
        sourceHeader.style.alignItems = Align.Center;
        sourceHeader.style.flexShrink = 0;
        Label sourceLabel = new Label("LOADED MESHES");
        sourceLabel.AddToClassList("mesh-section-label");
        sourceLabel.style.flexGrow = 1;
        sourceHeader.Add(sourceLabel);
        leftCountLabel = new Label("");
        leftCountLabel.style.color = textDimColor;
        leftCountLabel.style.fontSize = 10;
        leftCountLabel.style.flexShrink = 0;
        leftCountLabel.pickingMode = PickingMode.Ignore;
        sourceHeader.Add(leftCountLabel);
        leftCol.Add(sourceHeader);

        VisualElement filterRow = new VisualElement();
        filterRow.style.flexDirection = FlexDirection.Row;
        filterRow.style.alignItems = Align.Center;
        filterRow.style.flexShrink = 0;
        filterRow.style.marginBottom = 4;
        Label filterLabel = new Label("Find");
        filterLabel.style.color = textDimColor;
        filterLabel.style.fontSize = 11;
        filterLabel.style.flexShrink = 0;
        filterLabel.style.marginRight = 6;
        filterLabel.pickingMode = PickingMode.Ignore;
        filterRow.Add(filterLabel);
        filterField = new TextField();
        filterField.value = meshFilter;
        // Not delayed, so each keystroke fires the callback and the list filters live as the user
        // types.
        filterField.isDelayed = false;
        filterField.tooltip = "Show only meshes whose name contains this text";
        filterField.style.flexGrow = 1;
        filterField.style.flexShrink = 1;
        filterField.style.minWidth = 0;
        filterField.style.marginTop = 0;
        filterField.style.marginBottom = 0;
        filterField.style.marginRight = 4;
        StyleGroupNameField(filterField);
        filterField.RegisterValueChangedCallback(evt =>
        {
            // A null value is stored as "", which keeps MatchesFilter and the "No mesh name
            // contains" message working on a string.
            meshFilter = evt.newValue ?? "";
            if (open) Rebuild();
        });
        filterRow.Add(filterField);
        Button clearBtn = new Button(() =>
        {
            meshFilter = "";
            // SetValueWithoutNotify: the change-callback path rebuilds, and Rebuild is already
            // called right below.
            if (filterField != null) filterField.SetValueWithoutNotify("");
            if (open) Rebuild();
        }) { text = "x" };
        clearBtn.AddToClassList("mesh-close-btn");
        clearBtn.tooltip = "Clear the filter";
        clearBtn.style.flexShrink = 0;
        filterRow.Add(clearBtn);
        leftCol.Add(filterRow);

        // A fixed 240 px height with a 100 px minimum and flexShrink lets the list give up space
        // when the window hits its max height.
        meshList = new ScrollView(ScrollViewMode.Vertical);
        meshList.style.height = 240;
        meshList.style.minHeight = 100;
        meshList.style.flexShrink = 1;
        leftCol.Add(meshList);
        body.Add(leftCol);

        VisualElement rightCol = new VisualElement();
        rightCol.style.flexGrow = 0;
        rightCol.style.flexShrink = 1;
        rightCol.style.flexBasis = StyleKeyword.Auto;
        rightCol.style.minWidth = 0;
        rightCol.style.minHeight = 0;
        rightCol.style.marginTop = 10;

        Label rightTitle = new Label("EXPORT OBJECTS");
        rightTitle.AddToClassList("mesh-section-label");
        rightCol.Add(rightTitle);

        VisualElement createRow = new VisualElement();
        createRow.style.flexDirection = FlexDirection.Row;
        createRow.style.flexShrink = 0;
        Button newBtn = new Button(() => { if (assignment) assignment.NewGroup(); }) { text = "New Group" };
        newBtn.AddToClassList("mesh-btn-row");
        newBtn.style.flexGrow = 1;
        newBtn.style.flexShrink = 1;
        newBtn.style.flexBasis = 0f;
        newBtn.style.minWidth = 0f;
        newBtn.style.marginRight = 4;
        createRow.Add(newBtn);
        // Kept in a field because Rebuild enables or disables it and rewrites its tooltip with the
        // current addable count.
        addVisibleBtn = new Button(OnAddVisible) { text = "Add Visible" };
        addVisibleBtn.AddToClassList("mesh-btn-row");
        addVisibleBtn.style.flexGrow = 1;
        addVisibleBtn.style.flexShrink = 1;
        addVisibleBtn.style.flexBasis = 0f;
        addVisibleBtn.style.minWidth = 0f;
        createRow.Add(addVisibleBtn);
        rightCol.Add(createRow);

        groupList = new ScrollView(ScrollViewMode.Vertical);
        groupList.style.height = 160;
        groupList.style.minHeight = 70;
        groupList.style.flexShrink = 1;
        groupList.style.marginTop = 4;
        rightCol.Add(groupList);
        body.Add(rightCol);

        VisualElement stats = new VisualElement();
        stats.style.flexDirection = FlexDirection.Row;
        stats.style.alignItems = Align.Center;
        stats.style.marginLeft = 10;
        stats.style.marginRight = 10;
        stats.style.marginTop = 8;
        stats.style.marginBottom = 10;
        stats.style.flexShrink = 0;
        summaryLabel = new Label("");
        summaryLabel.style.flexGrow = 1;
        summaryLabel.style.flexShrink = 1;
        summaryLabel.style.flexBasis = 0f;
        summaryLabel.style.minWidth = 0f;
        summaryLabel.style.marginRight = 10;
        summaryLabel.style.whiteSpace = WhiteSpace.Normal;
        summaryLabel.style.color = textDimColor;
        summaryLabel.pickingMode = PickingMode.Ignore;
        stats.Add(summaryLabel);
        Button cancelBtn = new Button(() => SetOpen(false)) { text = "Cancel" };
        cancelBtn.AddToClassList("mesh-btn-row");
        cancelBtn.style.flexShrink = 0f;
        cancelBtn.style.minWidth = 88;
        cancelBtn.style.paddingLeft = 14;
        cancelBtn.style.paddingRight = 14;
        cancelBtn.style.marginRight = 8;
        stats.Add(cancelBtn);
        // Starts disabled in effect, because Rebuild decides its enabled state. A click goes to
        // OnCombine.
        exportBtn = new Button() { text = "Continue" };
        exportBtn.AddToClassList("mesh-btn-row");
        exportBtn.AddToClassList("save-opt-confirm");
        exportBtn.style.flexShrink = 0f;
        exportBtn.style.minWidth = 100;
        exportBtn.style.paddingLeft = 14;
        exportBtn.style.paddingRight = 14;
        exportBtn.clicked += OnCombine;
        stats.Add(exportBtn);
        window.Add(stats);

        // Layout sizes are unknown until UI Toolkit has run a layout pass. While a center request
        // is pending, every geometry change gives CenterWindow another try.
        window.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (wantCenter) CenterWindow();
        });

        if (host != null) host.Add(window);
    }

    /// <summary>
    /// Shared by the assignment and visibility events. A closed window is skipped because
    /// SetOpen(true) rebuilds on the next open.
    /// </summary>
    void HandleAssignmentChanged()
    {
        if (open) Rebuild();
    }

    void HandlePaintReady()
    {
        if (open) Rebuild();
    }

    /// <summary>
    /// Group members are indices into the engine's submesh list. When paint is cleared, the
    /// assignment is wiped and the window closes instead of showing stale rows.
    /// </summary>
    void HandlePaintCleared()
    {
        if (assignment) assignment.ClearAll();
        if (open) SetOpen(false);
    }

    // ---------- rebuild ----------

    public void Rebuild()
    {
        // Returns before BuildWindow has run, while there are no lists to fill.
        if (meshList == null || groupList == null) return;

        meshList.Clear();
        groupList.Clear();

        // Counts as 0 with no engine. The empty-list message then appears and the summary reports
        // nothing to split.
        int total = paintEngine ? paintEngine.GetSubmeshCount() : 0;
        MeshGroupData active = assignment ? assignment.GetActiveGroup() : null;

        listedIndices.Clear();
        // listedIndices ends up in ascending source order and holds only the indices that passed
        // the filter.
        for (int index = 0; index < total; index++)
        {
            if (!MatchesFilter(index)) continue;
            listedIndices.Add(index);
            meshList.Add(BuildMeshRow(index));
        }

        // The "no meshes" message wins over the filter message, so an empty model never blames the
        // Find text.
        if (total == 0)
            meshList.Add(DimLabel("No paintable meshes loaded."));
        else if (listedIndices.Count == 0)
            meshList.Add(DimLabel("No mesh name contains \"" + meshFilter.Trim() + "\"."));

        // With 12 meshes and a filter leaving 3, the label reads "showing 3 of 12". With no filter
        // it reads "12 meshes", and a single mesh reads "1 mesh".
        if (leftCountLabel != null)
            leftCountLabel.text = listedIndices.Count == total
                ? total.ToString() + (total == 1 ? " mesh" : " meshes")
                : "showing " + listedIndices.Count + " of " + total;

        if (addVisibleBtn != null)
        {
            int addable = CountAddableVisible();
            // Enabled only when a group is active and at least one listed, visible mesh is not
            // already in it.
            addVisibleBtn.SetEnabled(active != null && addable > 0);
            addVisibleBtn.tooltip = active == null
                ? "Make a group active first (New Group)"
                : "Add the " + addable.ToString() + " visible mesh"
                    + (addable == 1 ? "" : "es") + " shown in the list to '"
                    + active.name + "'"
                    + (listedIndices.Count == total ? "" : "\nThe Find filter narrows this.");
        }

        // Each group is drawn in assignment order. The active group is picked out by reference
        // equality with GetActiveGroup.
        List<MeshGroupData> groups = assignment ? assignment.groups : null;
        if (groups == null || groups.Count == 0)
        {
            groupList.Add(DimLabel("No groups yet. New Group starts one; anything left out stays as it is."));
        }
        else
        {
            for (int index = 0; index < groups.Count; index++)
                groupList.Add(BuildGroupBlock(groups[index], groups[index] == active));
        }

        // For groups of 3, 0 and 2 members out of 10 meshes, splitTotal is 5, splitGroups is 2
        // (the empty group is not counted) and stayCount is 5. The summary then reads "5 meshes
        // become 2 new parts ... 5 stay as they are".
        int splitTotal = 0;
        int splitGroups = 0;
        if (groups != null)
        {
            for (int index = 0; index < groups.Count; index++)
            {
                splitTotal += groups[index].members.Count;
                if (groups[index].members.Count >= 1) splitGroups++;
            }
        }
        // Mathf.Max keeps the stay count at zero or above if the member counts add up to more than
        // the submesh total.
        int stayCount = Mathf.Max(0, total - splitTotal);

        string activeText = active != null
            ? "Adding to: " + active.name + "."
            : (groups != null && groups.Count > 0) ? "Click a group to make it active." : "";
        // Restores the dim color because a refusal in OnCombine may have left the summary in its
        // warning color.
        summaryLabel.style.color = textDimColor;
        if (splitGroups == 0)
        {
            summaryLabel.text = activeText + " Put meshes in a group, then Continue.";
        }
        else
        {
            summaryLabel.text = activeText + " " + splitTotal
                + (splitTotal == 1 ? " mesh" : " meshes") + " become "
                + splitGroups + " new " + (splitGroups == 1 ? "part" : "parts")
                + ", each with its own UV map; " + stayCount + " stay as they are.";
        }

        if (exportBtn != null)
            exportBtn.SetEnabled(splitGroups > 0 && (combiner == null || !combiner.isRunning));

        // Runs last so that the theme reaches the elements just created by this rebuild.
        if (theme != null) theme.Apply();
    }

    // Case-insensitive substring match. Empty filter matches everything.
    public bool MatchesFilter(int index)
    {
        if (string.IsNullOrEmpty(meshFilter)) return true;
        // Trimming means a whitespace-only filter also matches everything. A filter of " wheel "
        // matches "Front_Wheel_L".
        string filter = meshFilter.Trim();
        if (filter.Length == 0) return true;
        // Without an engine the name falls back to the same 1-based "Mesh N" label that
        // BuildMeshRow shows. An empty display name never matches a non-empty filter.
        string display = paintEngine ? paintEngine.GetSubmeshDisplayName(index) : "Mesh " + (index + 1);
        if (string.IsNullOrEmpty(display)) return false;
        return display.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Listed meshes that a group can actually take: visible and not already in the active
    // group.
    public List<int> GetAddableVisible()
    {
        // Reads listedIndices from the last Rebuild, so the Find filter narrows the result. Meshes
        // that belong to other groups are not excluded here.
        List<int> result = new List<int>();
        MeshGroupData active = assignment ? assignment.GetActiveGroup() : null;
        for (int i = 0; i < listedIndices.Count; i++)
        {
            int index = listedIndices[i];
            if (submeshVisibility && submeshVisibility.IsSubmeshHidden(index)) continue;
            if (active != null && active.Contains(index)) continue;
            result.Add(index);
        }
        return result;
    }

    /// <summary>
    /// Applies the same three rules as GetAddableVisible but only counts. The two must change
    /// together, or the button's state and tooltip will disagree with what a click adds.
    /// </summary>
    int CountAddableVisible()
    {
        int count = 0;
        MeshGroupData active = assignment ? assignment.GetActiveGroup() : null;
        for (int i = 0; i < listedIndices.Count; i++)
        {
            int index = listedIndices[i];
            if (submeshVisibility && submeshVisibility.IsSubmeshHidden(index)) continue;
            if (active != null && active.Contains(index)) continue;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Adds every addable listed mesh to the active group in one AddMembers call. It reports the
    /// count that call returns, not the size of the request. It does not call Rebuild itself.
    /// </summary>
    void OnAddVisible()
    {
        if (assignment == null) return;
        if (assignment.GetActiveGroup() == null)
        {
            Report("Create or select a group first (New Group).");
            return;
        }
        List<int> toAdd = GetAddableVisible();
        if (toAdd.Count == 0)
        {
            Report("Nothing to add - every visible mesh in the list is already in this group.");
            return;
        }
        int added = assignment.AddMembers(toAdd);
        MeshGroupData group = assignment.GetActiveGroup();
        Report("Added " + added + " mesh" + (added == 1 ? "" : "es") + " to '"
               + (group != null ? group.name : "group") + "'.");
    }

    // Groups that hold exactly one mesh.
    static int CountSingletons(List<MeshGroupData> groups)
    {
        int count = 0;
        for (int index = 0; index < groups.Count; index++)
            if (groups[index].members.Count == 1) count++;
        return count;
    }

    /// <summary>
    /// One row per listed mesh: an eye toggle, a color chip (a hollow ring when the mesh is in no
    /// group), the display name, and the owning group's name or "intact". A click toggles
    /// membership in the active group, and hovering drives the viewport highlight.
    /// </summary>
    VisualElement BuildMeshRow(int index)
    {
        MeshGroupData group = assignment ? assignment.GroupOf(index) : null;
        bool isHidden = submeshVisibility && submeshVisibility.IsSubmeshHidden(index);

        VisualElement row = new VisualElement();
        row.AddToClassList("submesh-row");
        if (isHidden) row.AddToClassList("submesh-row-hidden");
        row.tooltip = group == null
            ? "Click: add to the active group"
            : "In '" + group.name + "'. Click: toggle in the active group";

        // Per-mesh eye toggle.
        Button eyeBtn = new Button();
        eyeBtn.AddToClassList("submesh-vis-btn");
        eyeBtn.tooltip = (isHidden ? "Show this mesh" : "Hide this mesh")
                       + "\nAlt/Cmd-click: show only this (hide all others)";
        SetGlyph(eyeBtn, isHidden ? "eye-slash" : "eye");
        if (isHidden)
        {
            eyeBtn.AddToClassList("accent-soft-bg");
            eyeBtn.AddToClassList("accent-border");
        }
        // Each lambda captures its own row's index, so every row acts on its own mesh.
        int capturedEye = index;
        eyeBtn.RegisterCallback<ClickEvent>(evt =>
        {
            // Stopping propagation keeps the row from also toggling membership. The row handler
            // below additionally ignores targets inside the eye button.
            evt.StopPropagation();
            if (submeshVisibility == null) return;
            // Alt or Command switches from toggling this mesh to showing only this mesh.
            if (evt.altKey || evt.commandKey)
                submeshVisibility.ShowOnly(capturedEye);
            else
                submeshVisibility.ToggleHidden(capturedEye);
        });
        row.Add(eyeBtn);

        // The cast to Color? lets an unassigned mesh pass null, which MakeChip draws as a ring.
        row.Add(MakeChip(group != null ? (Color?)group.color : null));

        Label name = new Label(paintEngine
            ? paintEngine.GetSubmeshDisplayName(index)
            : "Mesh " + (index + 1));
        name.AddToClassList("submesh-name");
        name.pickingMode = PickingMode.Ignore;
        row.Add(name);

        Label owner = new Label(group != null ? group.name : "intact");
        owner.style.flexShrink = 0;
        owner.style.marginLeft = 6;
        owner.style.fontSize = 10;
        owner.style.color = group != null ? group.color : textDimColor;
        if (group == null) owner.style.opacity = 0.7f;
        owner.pickingMode = PickingMode.Ignore;
        row.Add(owner);

        int captured = index;
        row.RegisterCallback<ClickEvent>(evt =>
        {
            // Eye button clicks toggle hide; don't also toggle group membership.
            VisualElement target = evt.target as VisualElement;
            if (IsWithin(target, eyeBtn)) return;
            if (assignment == null) return;
            // ToggleMembership returns false when it did nothing. That case is reported as needing
            // a group first.
            if (!assignment.ToggleMembership(captured))
                Report("Create or select a group first (New Group).");
        });
        row.RegisterCallback<MouseEnterEvent>(evt =>
        {
            if (highlight) highlight.hoveredIndex = captured;
        });
        row.RegisterCallback<MouseLeaveEvent>(evt =>
        {
            // Clears only while the index is still this row's. If the next row's enter event
            // arrives before this leave event, its hover is kept.
            if (highlight && highlight.hoveredIndex == captured) highlight.hoveredIndex = -1;
        });

        return row;
    }

    // Replaces the button text with a glyph element, textured from Resources/Icons when
    // that icon exists.
    void SetGlyph(Button btn, string iconName)
    {
        if (btn == null) return;
        btn.text = string.Empty;
        // Remove any glyph added earlier so repeated calls don't pile up.
        for (int i = btn.childCount - 1; i >= 0; i--)
            if (btn[i].ClassListContains("btn-glyph")) btn.RemoveAt(i);
        var glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        // The icon is loaded from a Resources "Icons/" path. When the icon is missing, the glyph
        // element stays without a background image.
        Texture2D icon = Resources.Load<Texture2D>("Icons/" + iconName);
        if (icon != null)
            glyph.style.backgroundImage = new StyleBackground(icon);
        btn.Add(glyph);
    }

    /// <summary>
    /// Builds one group entry: a header with a group eye, a color chip, a rename field, the member
    /// count and a dissolve button, plus a hint line when the group is empty. Clicking the header
    /// or focusing the name makes the group active.
    /// </summary>
    VisualElement BuildGroupBlock(MeshGroupData group, bool isActive)
    {
        VisualElement block = new VisualElement();
        block.style.marginBottom = 4;

        VisualElement header = new VisualElement();
        header.AddToClassList("submesh-row");
        if (isActive)
        {
            header.AddToClassList("accent-border");
            header.AddToClassList("accent-soft-bg");
        }
        header.tooltip = isActive ? "Active group - clicks assign meshes here"
                                  : "Click to make this the active group";

        // Every hidden member is counted. groupHidden holds only when all members are hidden and
        // there is at least one. With 3 members and 2 hidden it is false, so a click hides all
        // three.
        int memberCount = group.members.Count;
        int hiddenCount = 0;
        if (submeshVisibility != null)
            for (int index = 0; index < memberCount; index++)
                if (submeshVisibility.IsSubmeshHidden(group.members[index])) hiddenCount++;
        bool groupHidden = memberCount > 0 && hiddenCount == memberCount;

        // Group-level eye: hide/show or solo every member on the model
        Button groupEye = new Button();
        groupEye.AddToClassList("submesh-vis-btn");
        groupEye.tooltip = memberCount == 0
            ? "Add meshes to this group to hide / show them together"
            : (groupHidden ? "Show every mesh in this group" : "Hide every mesh in this group")
              + "\nAlt/Cmd-click: show only this group";
        SetGlyph(groupEye, groupHidden ? "eye-slash" : "eye");
        if (groupHidden)
        {
            groupEye.AddToClassList("accent-soft-bg");
            groupEye.AddToClassList("accent-border");
        }
        groupEye.SetEnabled(memberCount > 0);
        groupEye.RegisterCallback<ClickEvent>(evt =>
        {
            evt.StopPropagation();
            if (submeshVisibility == null || group.members.Count == 0) return;
            // The member list is copied into a new list, so the visibility controller gets a
            // snapshot and not the group's live list.
            List<int> memberList = new List<int>(group.members);
            if (evt.altKey || evt.commandKey)
                submeshVisibility.ShowOnlyMany(memberList, "'" + group.name + "'");
            else
                submeshVisibility.SetHiddenMany(memberList, !groupHidden, "'" + group.name + "'");
        });
        header.Add(groupEye);

        header.Add(MakeChip(group.color));

        TextField nameField = new TextField();
        nameField.value = group.name;
        // Delayed, so RenameGroup is called once per committed edit (Enter or focus loss) and not
        // on every keystroke.
        nameField.isDelayed = true;
        nameField.style.flexGrow = 0;
        nameField.style.flexShrink = 1;
        // The width is a percent of the header row, taken from groupNameWidthPercent when the
        // block is built.
        nameField.style.width = UnityEngine.UIElements.Length.Percent(groupNameWidthPercent);
        nameField.style.minWidth = 0f;
        nameField.style.marginRight = 6;
        nameField.style.marginTop = 0;
        nameField.style.marginBottom = 0;
        StyleGroupNameField(nameField);
        // The lambdas work through the group id and not through the group object or its position,
        // so the assignment resolves which group is meant when the event fires.
        int groupId = group.id;
        nameField.RegisterValueChangedCallback(evt =>
        {
            if (assignment) assignment.RenameGroup(groupId, evt.newValue);
        });
        nameField.RegisterCallback<FocusInEvent>(evt =>
        {
            if (assignment) assignment.SetActiveGroup(groupId);
        });
        header.Add(nameField);

        VisualElement spacer2 = new VisualElement();
        spacer2.style.flexGrow = 1;
        spacer2.pickingMode = PickingMode.Ignore;
        header.Add(spacer2);

        Label count = new Label(group.members.Count + (group.members.Count == 1 ? " mesh" : " meshes"));
        count.style.color = textDimColor;
        count.style.fontSize = 10;
        count.style.flexShrink = 0;
        count.pickingMode = PickingMode.Ignore;
        header.Add(count);

        Button dissolveBtn = new Button(() => { if (assignment) assignment.DissolveGroup(groupId); }) { text = "x" };
        dissolveBtn.AddToClassList("mesh-close-btn");
        dissolveBtn.tooltip = "Dissolve this group (its meshes stay as they are)";
        dissolveBtn.style.marginLeft = 4;
        dissolveBtn.style.flexShrink = 0;
        header.Add(dissolveBtn);

        // Clicks on the dissolve button or the eye are ignored here so they do not also activate
        // the group. Clicks in the name field still reach this handler.
        header.RegisterCallback<ClickEvent>(evt =>
        {
            VisualElement target = evt.target as VisualElement;
            if (IsWithin(target, dissolveBtn) || IsWithin(target, groupEye)) return;
            if (assignment) assignment.SetActiveGroup(groupId);
        });

        block.Add(header);

        if (group.members.Count == 0)
        {
            // The active empty group gets a hint on how to fill it. Other empty groups just say
            // "Empty".
            Label empty = new Label(isActive
                ? "Click meshes (list or model) to add them"
                : "Empty");
            empty.style.marginLeft = 26;
            empty.style.color = textDimColor;
            empty.pickingMode = PickingMode.Ignore;
            block.Add(empty);
        }

        return block;
    }

    // Inline styling for a name field. The inner input is found by name, then by class,
    // falling back to the control root.
    public void StyleGroupNameField(TextField field)
    {
        // Used for the Find field as well as every group-name field, so both share one look.
        if (field == null) return;
        field.style.height = 24f;
        field.style.color = textColor;
        field.style.fontSize = 12f;

        // The three lookups try the input by name, then by class, and finally settle on the field
        // itself.
        VisualElement input = field.Q("unity-text-input");
        if (input == null) input = field.Q(className: "unity-base-text-field__input");
        if (input == null) input = field;
        input.style.backgroundColor = fieldBackColor;
        input.style.color = textColor;
        input.style.fontSize = 12f;
        input.style.unityTextAlign = TextAnchor.MiddleLeft;
        input.style.paddingLeft = 6f;
        input.style.paddingRight = 6f;
        input.style.paddingTop = 0f;
        input.style.paddingBottom = 0f;
        input.style.marginTop = 0f;
        input.style.marginBottom = 0f;
        input.style.borderTopWidth = 1f;
        input.style.borderBottomWidth = 1f;
        input.style.borderLeftWidth = 1f;
        input.style.borderRightWidth = 1f;
        input.style.borderTopColor = fieldBorderColor;
        input.style.borderBottomColor = fieldBorderColor;
        input.style.borderLeftColor = fieldBorderColor;
        input.style.borderRightColor = fieldBorderColor;
        input.style.borderTopLeftRadius = 4f;
        input.style.borderTopRightRadius = 4f;
        input.style.borderBottomLeftRadius = 4f;
        input.style.borderBottomRightRadius = 4f;

        // The inner element can hold its own default ink for the displayed text.
        foreach (var child in input.Children()) child.style.color = textColor;
    }

    /// <summary>
    /// Draws a 14 px circle: a radius of 7, half its width, on every corner. A color fills it, and
    /// null leaves it transparent with a faint white ring.
    /// </summary>
    VisualElement MakeChip(Color? color)
    {
        VisualElement chip = new VisualElement();
        chip.style.width = 14;
        chip.style.height = 14;
        chip.style.borderTopLeftRadius = 7;
        chip.style.borderTopRightRadius = 7;
        chip.style.borderBottomLeftRadius = 7;
        chip.style.borderBottomRightRadius = 7;
        chip.style.marginRight = 6;
        chip.style.flexShrink = 0;
        chip.pickingMode = PickingMode.Ignore;
        if (color.HasValue)
        {
            chip.style.backgroundColor = color.Value;
        }
        else
        {
            Color ring = new Color(1f, 1f, 1f, 0.18f);
            chip.style.borderTopWidth = 1;
            chip.style.borderBottomWidth = 1;
            chip.style.borderLeftWidth = 1;
            chip.style.borderRightWidth = 1;
            chip.style.borderTopColor = ring;
            chip.style.borderBottomColor = ring;
            chip.style.borderLeftColor = ring;
            chip.style.borderRightColor = ring;
        }
        return chip;
    }

    /// <summary>
    /// A non-interactive, wrapping message in the dim color. The lists and the empty states use it.
    /// </summary>
    Label DimLabel(string text)
    {
        return new Label(text)
        {
            style = { color = textDimColor, whiteSpace = WhiteSpace.Normal },
            pickingMode = PickingMode.Ignore
        };
    }

    // ---------- export ----------

    void OnCombine()
    {
        if (combiner == null)
            combiner = FindObjectOfType<MeshGroupCombineInPlace>(true);
        if (combiner == null) { Report("Combine is not wired in this build."); return; }
        // A second Continue while a combine is running is silently ignored.
        if (combiner.isRunning) return;
        if (assignment == null || paintEngine == null) return;

        string refusal = combiner.RefusalReason(assignment.groups);
        if (refusal != null)
        {
            Report(refusal);
            if (summaryLabel != null)
            {
                summaryLabel.text = refusal;
                summaryLabel.style.color = new Color(1f, 0.55f, 0.45f, 1f);
            }
            return;
        }

        // Subscribed only once here, because the combiner may have been found by this method and
        // was not known to Initialize.
        if (!combinerSubscribed)
        {
            combiner.OnFinished += HandleExportFinished;
            combinerSubscribed = true;
        }

        int savableGroups = MeshGroupCombineInPlace.CountCombinable(assignment.groups);
        DestructiveConfirmDialog.Show(
            appRoot,
            "Combine " + savableGroups + (savableGroups == 1 ? " group" : " groups")
                + "?\nThis can't be undone.",
            "Each group becomes one new part with its own fresh UV map and one texture, right here "
            + "on the model. The other parts keep all their paint. Combined parts keep their "
            + "color; their PBR channel layers do not come along. The undo history is cleared, "
            + "so Ctrl+Z will not take it back.",
            "Combine",
            () =>
            {
                // The overlay is shown before BeginCombine. If the combine reported back at once,
                // HandleExportFinished would still find an overlay to remove instead of one
                // appearing afterwards and staying.
                ShowProgressOverlay();
                combiner.BeginCombine(assignment.groups);
            },
            () => Report("Combine cancelled. Nothing changed."));
    }

    /// <summary>
    /// Handles both the exporter's and the combiner's finish events. The overlay goes away and the
    /// message is reported. On success the window closes; on failure it stays open and rebuilds,
    /// which also re-evaluates whether Continue is enabled.
    /// </summary>
    void HandleExportFinished(bool ok, string message)
    {
        HideProgressOverlay();
        Report(message);

        if (ok)
        {
            SetOpen(false);
            return;
        }

        if (open) Rebuild();
    }

    void Update()
    {
        // Polls only while an overlay exists and the combiner is running. HideProgressOverlay
        // nulls the overlay, which stops the polling.
        if (progressOverlay == null || combiner == null || !combiner.isRunning) return;

        if (progressLabel != null) progressLabel.text = combiner.progressLabel;
        if (progressBarFill != null)
            progressBarFill.style.width = new StyleLength(
                new Length(Mathf.Clamp01(combiner.progress01) * 100f, LengthUnit.Percent));
    }

    /// <summary>
    /// Any earlier overlay is removed first, so at most one exists. This one is added to appRoot
    /// and not host, so it covers the whole app; with position picking it takes the pointer events
    /// for the area beneath it.
    /// </summary>
    void ShowProgressOverlay()
    {
        HideProgressOverlay();
        if (appRoot == null) return;

        progressOverlay = new VisualElement();
        progressOverlay.AddToClassList("modal-overlay");
        progressOverlay.pickingMode = PickingMode.Position;
        progressOverlay.style.position = Position.Absolute;
        progressOverlay.style.left = 0;
        progressOverlay.style.right = 0;
        progressOverlay.style.top = 0;
        progressOverlay.style.bottom = 0;
        progressOverlay.style.alignItems = Align.Center;
        progressOverlay.style.justifyContent = Justify.FlexStart;
        progressOverlay.style.paddingTop = new StyleLength(new Length(6f, LengthUnit.Percent));

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 340;
        box.style.paddingLeft = 18;
        box.style.paddingRight = 18;
        box.style.paddingTop = 16;
        box.style.paddingBottom = 16;
        progressOverlay.Add(box);

        Label title = new Label("Combining");
        title.AddToClassList("modal-title");
        box.Add(title);

        progressLabel = new Label("Preparing...");
        progressLabel.AddToClassList("modal-message");
        box.Add(progressLabel);

        VisualElement bar = new VisualElement();
        bar.style.height = 8;
        bar.style.marginTop = 10;
        bar.style.backgroundColor = new Color(0.18f, 0.18f, 0.20f, 1f);
        box.Add(bar);

        progressBarFill = new VisualElement();
        progressBarFill.style.height = 8;
        progressBarFill.style.width = new StyleLength(new Length(0f, LengthUnit.Percent));
        progressBarFill.style.backgroundColor = new Color(0.28f, 0.55f, 0.42f, 1f);
        bar.Add(progressBarFill);

        var btnRow = new VisualElement();
        btnRow.AddToClassList("modal-buttons");
        btnRow.style.flexDirection = FlexDirection.Row;
        btnRow.style.justifyContent = Justify.FlexEnd;
        btnRow.style.marginTop = 14;
        box.Add(btnRow);
        // Cancel asks the combiner to stop only before its point of no return. After that the
        // button does nothing.
        Button cancelNow = new Button(() => { if (combiner != null && !combiner.pastPointOfNoReturn) combiner.Cancel(); });
        cancelNow.text = "Cancel";
        cancelNow.AddToClassList("modal-btn");
        btnRow.Add(cancelNow);

        appRoot.Add(progressOverlay);
    }

    /// <summary>
    /// Nulling the label and the fill keeps Update from writing to elements that have been
    /// detached.
    /// </summary>
    void HideProgressOverlay()
    {
        if (progressOverlay != null)
        {
            progressOverlay.RemoveFromHierarchy();
            progressOverlay = null;
        }
        progressLabel = null;
        progressBarFill = null;
    }

    // ---------- dragging ----------

    void OnHeaderDown(PointerDownEvent evt)
    {
        dragging = true;
        dragPointerId = evt.pointerId;
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        // deltaPosition is the movement since the last event, so the window moves by increments
        // and no drag start point is stored.
        Vector2 d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // Releases the capture only if the header still holds it.
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    // Clamp within the parent.
    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Setting userMoved here stops all later automatic centering.
        userMoved = true;
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // Before the first layout pass, the resolved left and top can be NaN. The current layout
        // position is used instead.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx;
        top += dy;

        VisualElement parent = window.parent;
        if (parent != null)
        {
            // With an 800 px wide parent and a 410 px window, maxLeft is 390, so a drag to 420
            // lands at 390. A window wider than its parent gets a maxLeft of 0 and is pinned to
            // the left edge.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        window.style.left = left;
        window.style.top = top;
    }

    /// <summary>
    /// Returns early without clearing wantCenter while any size is still NaN or 1 px or less, so a
    /// later geometry change can retry. A 410x500 window in a 1200x800 host lands at left 395, top
    /// 150.
    /// </summary>
    void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;
        VisualElement parent = window.parent;
        if (parent == null) return;
        float winW = window.layout.width;
        float winH = window.layout.height;
        float hostW = parent.contentRect.width;
        float hostH = parent.contentRect.height;
        if (float.IsNaN(winW) || float.IsNaN(winH) || winW <= 1f || winH <= 1f
            || hostW <= 1f || hostH <= 1f) return;
        window.style.left = Mathf.Max(0f, (hostW - winW) * 0.5f);
        window.style.top = Mathf.Max(0f, (hostH - winH) * 0.5f);
        wantCenter = false;
    }

    /// <summary>
    /// Escape closes the window only while it is open and no combine is running. In every other
    /// case the key event passes on untouched.
    /// </summary>
    void OnRootKeyDown(KeyDownEvent evt)
    {
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape)
        {
            if (combiner == null || !combiner.isRunning)
            {
                SetOpen(false);
                evt.StopPropagation();
            }
        }
    }

    /// <summary>
    /// Walks up the parent chain from node. The ancestor itself also counts, and a null node or
    /// ancestor gives false.
    /// </summary>
    static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        if (ancestor == null) return false;
        while (node != null)
        {
            if (node == ancestor) return true;
            node = node.parent;
        }
        return false;
    }

    /// <summary>
    /// Every user message goes both to the Unity log and, when one is assigned, to the status bar.
    /// </summary>
    void Report(string msg)
    {
        Debug.Log("[MeshGroupExportWindow] " + msg);
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
