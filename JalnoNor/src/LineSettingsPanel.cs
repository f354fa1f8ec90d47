/*
 * Builds a Line-tool options bar with Density and Spacing chips and shows it only while the tool
 * is active. Initialize stores the document and tool and builds the bar hidden. Update compares
 * the tool's active flag with the last value seen. On a change it shows or hides the bar,
 * refreshing the chips' theme and values on show and closing any open popup on hide. While the
 * tool is active, the chip bar is ticked every frame.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Top-strip settings bar for the Line tool, in the central-tool-settings slot like the Sharpen
/// bar: a "Line" title and two chips. Density thins the dots along the line the same way the
/// brush's Density slider thins a stroke; Spacing is the gap between dabs when no decal brush
/// does the stamping. Both edit the LineToolController directly.
/// </summary>
public class LineSettingsPanel : MonoBehaviour
{
    public LineToolController lineTool;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement uiRoot;
    private VisualElement barRoot;
    private PopupChipBar chipBar;
    /// <summary>
    /// Starts false, so a tool that is already active at the first Update takes the show path once.
    /// </summary>
    private bool lastActive;

    private static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    private static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);
    private static readonly Color TitleCol = new Color(1f, 1f, 1f, 0.90f);

    public void Initialize(UIDocument doc, LineToolController tool)
    {
        uiDocument = doc;
        lineTool = tool;
        if (doc == null || doc.rootVisualElement == null) return;
        uiRoot = doc.rootVisualElement;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        EnsureBar();
    }

    private void Update()
    {
        bool active = lineTool != null && lineTool.IsActive;
        if (active != lastActive)
        {
            lastActive = active;
            // Builds the bar late if Initialize stopped early. EnsureBar still returns false while
            // uiRoot was never set, and the bar then stays missing.
            if (barRoot == null && active) EnsureBar();
            if (barRoot != null) barRoot.style.display = active ? DisplayStyle.Flex : DisplayStyle.None;
            if (active && chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
            if (!active && chipBar != null) chipBar.ClosePopup();
        }
        if (active && chipBar != null) chipBar.Tick(barRoot);
    }

    private bool EnsureBar()
    {
        if (barRoot != null) return true;
        if (uiRoot == null) return false;
        // Falls back through wider hosts so the bar still lands somewhere when the central slot is
        // absent. The document root is the last resort.
        var host = uiRoot.Q("central-tool-settings") ?? uiRoot.Q("viewport-overlay") ?? uiRoot.Q("app") ?? uiRoot;

        barRoot = new VisualElement();
        barRoot.name = "line-options";
        // The full-width row takes no pointer events of its own; only the centred menu and its
        // chips do.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var menu = new VisualElement();
        menu.style.flexDirection = FlexDirection.Row;
        menu.style.alignItems = Align.Center;
        menu.style.height = 48f;
        menu.style.paddingLeft = 8f; menu.style.paddingRight = 8f; menu.style.paddingTop = 5f; menu.style.paddingBottom = 5f;
        menu.style.backgroundColor = PanelBg;
        menu.style.borderTopLeftRadius = 10f; menu.style.borderTopRightRadius = 10f;
        menu.style.borderBottomLeftRadius = 10f; menu.style.borderBottomRightRadius = 10f;
        menu.style.borderTopWidth = 1f; menu.style.borderBottomWidth = 1f; menu.style.borderLeftWidth = 1f; menu.style.borderRightWidth = 1f;
        menu.style.borderTopColor = EdgeCol; menu.style.borderBottomColor = EdgeCol; menu.style.borderLeftColor = EdgeCol; menu.style.borderRightColor = EdgeCol;

        var title = new Label("Line") { pickingMode = PickingMode.Ignore };
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.fontSize = 11f;
        title.style.color = TitleCol;
        title.style.marginRight = 6f;
        menu.Add(title);

        chipBar = new PopupChipBar(uiDocument, theme);
        // Without a tool the getter shows 1, and the setter clamps to 0..1 before writing.
        menu.Add(chipBar.BuildChip("Density", 0f, 1f,
            () => lineTool != null ? lineTool.dotDensity : 1f,
            v => { if (lineTool != null) lineTool.dotDensity = Mathf.Clamp01(v); },
            v => v.ToString("0.00"),
            "How many of the brush's dots the line keeps: 1 is a solid line, lower values thin it out like the brush's Density."));
        // Clamped in the setter as well as by the chip range, so the tool never receives a gap
        // below 1 px. Without a tool the chip shows 8.
        menu.Add(chipBar.BuildChip("Spacing", 1f, 64f,
            () => lineTool != null ? lineTool.dabSpacingPixels : 8f,
            v => { if (lineTool != null) lineTool.dabSpacingPixels = Mathf.Clamp(v, 1f, 64f); },
            v => v.ToString("0") + " px",
            "Screen pixels between dabs along the line when no decal brush does the stamping."));
        chipBar.EnsurePopup();
        barRoot.Add(menu);
        host.Add(barRoot);
        // Built hidden, so Update alone decides when it appears.
        barRoot.style.display = DisplayStyle.None;
        return true;
    }
}
