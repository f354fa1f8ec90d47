/*
 * Builds and maintains the sidebar of options for the edge-normal tool: which corners it rounds,
 * and whether dabs snap to an edge. Initialize registers the panel on the tool and resolves the
 * theme and mode controller. It then tries Build, which Update keeps retrying until the sidebar
 * element exists. Each segmented row gets a getter that reads the tool and a setter that calls the
 * tool's Set methods. The rows are kept in a list so SyncFromTool can refresh them all when the
 * panel opens. Each frame, Update closes these options while the tool is inactive.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Options for the Edge Normal tool: which ridges it rounds (outside, inside, or
/// both) and whether a stroke snaps onto them or sticks to the dabs you put down.
/// The panel lives in a mode sidebar and closes whenever the tool is not active.
/// </summary>
public class EdgeNormalOptionsPanel : MonoBehaviour
{
    public EdgeNormalToolController edgeNormalTool;
    public ToolsPanel toolsPanel;
    public ModeController modeController;
    public UIThemeController theme;

    /// <summary>Values of the segmented controls.</summary>
    public const string EdgesConvex = "convex";
    /// <summary>
    /// The segment values are plain strings, and the row setters compare them with ==, so these
    /// constants must match the option values exactly.
    /// </summary>
    public const string EdgesConcave = "concave";
    public const string EdgesBoth = "both";
    public const string SnapEdge = "snapedge";
    public const string SnapFree = "snapfree";

    private UIDocument uiDocument;
    private VisualElement sidebar;
    private VisualElement body;
    /// <summary>
    /// Set only once the sidebar element has been found; it keeps Build from adding the header and
    /// rows a second time.
    /// </summary>
    private bool built;
    /// <summary>
    /// Open state from the previous frame, so rows are refreshed only when the panel goes from
    /// closed to open.
    /// </summary>
    private bool lastOpen;
    private readonly List<SidebarSegmentRow.Handle> rows = new List<SidebarSegmentRow.Handle>();

    public void Initialize(UIDocument doc, EdgeNormalToolController tool)
    {
        uiDocument = doc;
        edgeNormalTool = tool;
        if (edgeNormalTool != null)
        {
            edgeNormalTool.optionsPanel = this;
        }

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        if (modeController == null && toolsPanel != null)
        {
            modeController = toolsPanel.modeController;
        }

        if (modeController == null)
        {
            modeController = FindObjectOfType<ModeController>(true);
        }

        Build();
    }

    public bool IsOpen()
    {
        // Open only when the sidebar is shown, photo parameters are not open, and the current mode
        // is this panel's mode.
        return modeController != null && modeController.sidebarVisible && !modeController.photoParamsOpen &&
               modeController.currentMode == ModeController.UIMode.EdgeNormalOptions;
    }

    public void Toggle()
    {
        if (modeController == null)
        {
            return;
        }

        modeController.OnTabClicked(ModeController.UIMode.EdgeNormalOptions);
    }

    // ------------------------------------------------------------------
    // Sync
    // ------------------------------------------------------------------

    public void SyncFromTool()
    {
        SidebarSegmentRow.RefreshAll(rows);
    }

    /// <summary>
    /// Maps the tool's two flags to one segment. Both flags true gives "both", and concave alone
    /// gives "concave". Convex alone, neither flag, or a missing tool all give "convex".
    /// </summary>
    public string CurrentEdgesValue()
    {
        if (edgeNormalTool == null)
        {
            return EdgesConvex;
        }

        if (edgeNormalTool.roundConvexEdges && edgeNormalTool.roundConcaveEdges)
        {
            return EdgesBoth;
        }

        if (edgeNormalTool.roundConcaveEdges)
        {
            return EdgesConcave;
        }

        return EdgesConvex;
    }

    private void Update()
    {
        if (!built)
        {
            Build();
            if (!built)
            {
                return;
            }
        }

        // Follow the tool: once it is no longer active, the options close.
        bool toolWantsOpen = edgeNormalTool != null && edgeNormalTool.IsActive;
        // Runs every frame while the tool is inactive, not just once when it turns off.
        if (!toolWantsOpen && modeController != null)
        {
            modeController.CloseEdgeNormalOptions();
        }

        bool open = IsOpen();
        if (open != lastOpen)
        {
            lastOpen = open;
            if (open)
            {
                SyncFromTool();
            }
        }
    }

    // ------------------------------------------------------------------
    // Build
    // ------------------------------------------------------------------

    private void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        sidebar = uiDocument.rootVisualElement.Q("edgenormal-options-sidebar");
        if (sidebar == null)
        {
            return;
        }

        // Marked built before the children are added, so a later call from Update returns at once.
        built = true;

        // --------------------------------------------------------------
        // Header block - same footing as every other mode's sidebar header.
        // --------------------------------------------------------------
        VisualElement header = new VisualElement();
        header.AddToClassList("panel-header");
        sidebar.Add(header);

        VisualElement column = new VisualElement();
        column.name = "edgenormal-options-column";
        column.style.flexGrow = 1f;
        // A zero min height and hidden overflow let the column shrink below its content, so the
        // scroll view scrolls instead of the column overflowing the sidebar.
        column.style.minHeight = 0f;
        column.style.flexDirection = FlexDirection.Column;
        column.style.paddingLeft = 16f;
        column.style.paddingRight = 12f;
        column.style.overflow = Overflow.Hidden;

        // Its own ScrollView, so options that don't fit stay reachable.
        ScrollView scroll = new ScrollView();
        scroll.AddToClassList("sidebar-body");
        scroll.style.flexGrow = 1f;
        scroll.mode = ScrollViewMode.Vertical;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.contentContainer.style.paddingTop = 12f;
        scroll.contentContainer.style.paddingBottom = 24f;
        column.Add(scroll);

        sidebar.Add(column);

        // Every heading and row below goes into the scroll view's content, not straight into the
        // sidebar.
        body = scroll.contentContainer;

        // --------------------------------------------------------------
        // Which edges
        // --------------------------------------------------------------
        body.Add(SidebarSliderRow.Heading("WHICH EDGES"));

        List<SegmentedControl.Option> edgeOptions = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option
            {
                value = EdgesConvex,
                label = "Convex",
                tooltip = "Convex: outer corners only - the chamfer look. The usual answer.",
            },
            new SegmentedControl.Option
            {
                value = EdgesConcave,
                label = "Concave",
                tooltip =
                    "Concave: inner corners only - a fillet or a groove.",
            },
            new SegmentedControl.Option
            {
                value = EdgesBoth,
                label = "Both",
                tooltip = "Both: round every corner the brush touches, inside and out.",
            },
        };

        rows.Add(SidebarSegmentRow.Build(
            body,
            theme,
            "Edges",
            edgeOptions,
            () => CurrentEdgesValue(),
            v =>
            {
                if (edgeNormalTool == null)
                {
                    return;
                }

                // Each value sets both flags; for example, "convex" turns convex on and concave
                // off, and "both" turns both on.
                edgeNormalTool.SetRoundConvex(v == EdgesConvex || v == EdgesBoth);
                edgeNormalTool.SetRoundConcave(v == EdgesConcave || v == EdgesBoth);
            },
            "Which corners the brush is allowed to round. Both is the default - a really " +
                "chamfered part has softened inside corners too. Concave is separable because " +
                "inside corners are where baked AO already darkens, so the lit roll and the " +
                "shadow can fight and the corner can read as a glowing seam. Changing this " +
                "re-bakes."));

        body.Add(SidebarSliderRow.Rule());

        // --------------------------------------------------------------
        // Stroke placement: snap each dab onto an edge, or leave it free.
        // --------------------------------------------------------------
        body.Add(SidebarSliderRow.Heading("STROKE"));

        List<SegmentedControl.Option> snapOptions = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option
            {
                value = SnapEdge,
                label = "Snap",
                tooltip = "Snap: each dab jumps onto the nearest edge.",
            },
            new SegmentedControl.Option
            {
                value = SnapFree,
                label = "Free",
                tooltip = "Free: dabs land where you put them.",
            },
        };

        // The getter shows Snap when there is no tool.
        rows.Add(SidebarSegmentRow.Build(
            body,
            theme,
            "Placement",
            snapOptions,
            () => (edgeNormalTool == null || edgeNormalTool.snapToEdge) ? SnapEdge : SnapFree,
            v =>
            {
                if (edgeNormalTool != null)
                {
                    edgeNormalTool.SetSnapToEdge(v == SnapEdge);
                }
            },
            "Snap is on by default. A bevel is a line along a crease, and freehand-tracking a " +
                "crease with a mouse is the job a person is worst at, so the cursor picks WHICH " +
                "edge and the edge decides where the dab sits. Free places rounding by hand; it " +
                "does NOT let the brush work on a flat surface, because that is the field's mask, " +
                "not the snap."));

        if (theme != null)
        {
            // Called after all the rows are in the tree.
            theme.Apply();
        }

        // Fills the new rows with the tool's current values right away, without waiting for the
        // panel to open.
        SyncFromTool();
    }
}
