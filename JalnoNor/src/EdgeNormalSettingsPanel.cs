/*
 * Shows a compact settings bar for the Edge Normal tool whenever that tool reports itself active.
 * Initialize must run first: it stores the document and tool, loads the tool's saved preferences,
 * builds the bar once and leaves it hidden. Update then polls every frame. It shows or hides the
 * bar and refreshes the chips only when the active state flips. It also restyles the More...
 * button whenever the tool's options panel opens or closes. Each chip reads its value from the
 * tool's fields and writes back through the tool's setters, falling back to default values when no
 * tool is set.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Edge Normal when it is the active tool - a Tools Settings chip row rather than a modal.</summary>
public class EdgeNormalSettingsPanel : MonoBehaviour
{
    public EdgeNormalToolController edgeNormalTool;
    public PaintEngine paintEngine;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement barRoot;
    private PopupChipBar chipBar;
    private Button moreBtn;
    /// <summary>
    /// Last active state Update saw, so theme and value refreshes run once per show rather than
    /// every frame.
    /// </summary>
    private bool lastShown = false;
    /// <summary>
    /// Last open state of the options panel, compared each frame so SetOptionsLook runs only on a
    /// change.
    /// </summary>
    private bool lastOptionsOpen = false;

    private static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    private static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);

    public void Initialize(UIDocument doc, EdgeNormalToolController tool, PaintEngine engine)
    {
        uiDocument = doc;
        edgeNormalTool = tool;
        // A null engine leaves any engine already assigned in place.
        if (engine != null) paintEngine = engine;
        // The true argument lets the search include inactive objects.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Preferences load before the bar is built, so the chips' getters read saved values rather
        // than field defaults.
        if (edgeNormalTool != null)
            edgeNormalTool.LoadPreferences();
        EnsureBar();
        HideBar();
    }

    void Update()
    {
        // If EnsureBar could not build the bar, barRoot stays null and the bar is never shown.
        bool shouldShow = barRoot != null && edgeNormalTool != null && edgeNormalTool.IsActive;

        if (shouldShow != lastShown)
        {
            lastShown = shouldShow;
            if (shouldShow)
            {
                if (chipBar != null)
                {
                    chipBar.RefreshTheme();
                    chipBar.RefreshValues();
                }
            }
            else if (chipBar != null)
                chipBar.ClosePopup();
        }

        // While inactive this runs every frame, so the bar stays hidden and its popup closed.
        if (!shouldShow)
        {
            HideBar();
            return;
        }

        barRoot.style.display = DisplayStyle.Flex;
        if (chipBar != null) chipBar.Tick(barRoot);

        // Polling the panel also catches open/close changes that did not go through
        // ToggleOptionsPanel.
        EdgeNormalOptionsPanel op = edgeNormalTool != null ? edgeNormalTool.optionsPanel : null;
        bool opOpen = op != null && op.IsOpen();
        if (opOpen != lastOptionsOpen)
        {
            lastOptionsOpen = opOpen;
            SetOptionsLook(opOpen);
        }
    }

    void EnsureBar()
    {
        // Builds the bar only once; later calls return at once.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q("central-tool-settings");
        // Falls back through other named elements, then the root itself, so there is always a
        // host.
        if (host == null) host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "edgenormal-options";
        // Ignoring picking keeps the full-width row from catching pointer events; the card inside
        // keeps the default picking mode.
        barRoot.pickingMode = PickingMode.Ignore;
        {
            var s = barRoot.style;
            s.flexDirection = FlexDirection.Row;
            s.justifyContent = Justify.Center;
            s.alignItems = Align.Center;
        }

        VisualElement card = new VisualElement();
        {
            var s = card.style;
            s.flexDirection = FlexDirection.Row;
            s.alignItems = Align.Center;
            s.height = 48f;
            s.paddingLeft = 8f;
            s.paddingRight = 8f;
            s.paddingTop = 5f;
            s.paddingBottom = 5f;
            s.backgroundColor = PanelBg;
            s.borderTopLeftRadius = 10f;
            s.borderTopRightRadius = 10f;
            s.borderBottomLeftRadius = 10f;
            s.borderBottomRightRadius = 10f;
            s.borderTopWidth = 1f;
            s.borderBottomWidth = 1f;
            s.borderLeftWidth = 1f;
            s.borderRightWidth = 1f;
            s.borderTopColor = EdgeCol;
            s.borderBottomColor = EdgeCol;
            s.borderLeftColor = EdgeCol;
            s.borderRightColor = EdgeCol;
        }

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // The chip range tops out at 0.20, below the 0.5 the setter accepts; a width of 0.02
        // displays as "0.020".
        card.Add(chipBar.BuildChip("Bevel", 0.001f, 0.20f,
            () => edgeNormalTool != null ? edgeNormalTool.bevelWidth : 0.02f,
            v => { if (edgeNormalTool != null) edgeNormalTool.SetBevelWidth(v); },
            v => v.ToString("0.000"),
            "Bevel Width: how far the rounding spreads from each edge, in world units. The size of the chamfer. Separate from the brush on purpose - a bigger brush covers more edges, it does not make fatter bevels. Changing this re-bakes, so the next stroke may pause for a moment."));

        // Shown as a rounded percentage: 0.85 reads "85%", 0.004 reads "0%".
        card.Add(chipBar.BuildChip("Corners", 0f, 1f,
            () => edgeNormalTool != null ? edgeNormalTool.cornerBlend : 0.85f,
            v => { if (edgeNormalTool != null) edgeNormalTool.SetCornerBlend(v); },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "Corners: how the bevels blend where two or more edges meet. Turn it DOWN and each spot takes its nearest edge, which leaves a flat triangular wedge and a diagonal seam at every box corner. Turn it UP and the edges average into a dome. Purely a look - both ends are real bevels. Changing this re-bakes."));

        // The chip allows up to 60 degrees, while the setter clamps to 89.
        card.Add(chipBar.BuildChip("Min Angle", 0f, 60f,
            () => edgeNormalTool != null ? edgeNormalTool.sharpAngleThresholdDegrees : 0f,
            v => { if (edgeNormalTool != null) edgeNormalTool.SetSharpAngle(v); },
            v => Mathf.RoundToInt(v) + " deg",
            "Min Angle: how sharply two faces must meet before this counts them as an edge. 0 means every edge, and lets the brush do all the choosing. Raise it on a scan or a subdivided model to leave the gently curved parts alone. Changing this re-bakes."));

        // Called after all chips are built.
        chipBar.EnsurePopup();

        // 'More...'
        moreBtn = new Button();
        moreBtn.text = "More...";
        moreBtn.tooltip = "Which edges get rounded, and whether the stroke snaps to them, in the right panel. Click again to close it.";
        moreBtn.AddToClassList("tbtn");
        moreBtn.AddToClassList("tbtn-edged");
        moreBtn.style.marginLeft = 10f;
        moreBtn.clicked += ToggleOptionsPanel;
        card.Add(moreBtn);

        barRoot.Add(card);
        host.Add(barRoot);
        // Starts hidden; the next Update with the tool active switches it to Flex.
        barRoot.style.display = DisplayStyle.None;
    }

    public void ToggleOptionsPanel()
    {
        EdgeNormalOptionsPanel op = edgeNormalTool != null ? edgeNormalTool.optionsPanel : null;
        if (op == null) return;
        op.Toggle();
        // Recording the new state here means the next Update sees no change and does not restyle
        // again.
        lastOptionsOpen = op.IsOpen();
        SetOptionsLook(lastOptionsOpen);
    }

    private void SetOptionsLook(bool on)
    {
        if (moreBtn == null) return;
        // Retries the theme lookup in case none was found in Initialize.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            moreBtn.AddToClassList("accent-fill");
            moreBtn.AddToClassList("accent-fg");
            if (theme != null)
            {
                moreBtn.style.backgroundColor = theme.GetAccentFill();
                moreBtn.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            moreBtn.RemoveFromClassList("accent-fill");
            moreBtn.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null clears the inline colours so stylesheet values apply again.
            moreBtn.style.backgroundColor = StyleKeyword.Null;
            moreBtn.style.color = StyleKeyword.Null;
        }
    }

    void HideBar()
    {
        if (barRoot != null)
            barRoot.style.display = DisplayStyle.None;
        if (chipBar != null)
            chipBar.ClosePopup();
    }

    void OnDestroy()
    {
        // Closes any open chip popup when this component is destroyed.
        if (chipBar != null) chipBar.ClosePopup();
    }
}
