using UnityEngine;
using UnityEngine.UIElements;

// The floating option bar while the Hair Brush is active. It is intentionally like the
// Effector's light bar (same dark pill, same PopupChipBar chips): Size and Lay chips (Lay =
// how flat the hair lies along the line), then three actions - Reverse (turn the selected
// line's hair around), Delete, Clear All (asks first) - then the Flow toggle and the Fur
// Factory button. The chips read the tool's "next line" values when no line is selected and
// edit the selected line when one is (HairBrushTool.CurrentRadius/CurrentLay).
public class HairBrushOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public HairBrushTool tool;

    VisualElement barRoot;
    VisualElement panel;
    PopupChipBar chipBar;

    Button flowBtn;
    Button furBtn;

    static Texture2D iconFallback;

    /// <summary>
    /// Showing builds the bar on first use; hiding never builds it, and also closes any open chip
    /// popup so it does not float over the viewport.
    /// </summary>
    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }
        // Values are re-read on every show because the selected line or the tool's next-line
        // values may have changed while the bar was hidden.
        SyncFromTool();
        if (chipBar != null) chipBar.RefreshTheme();
    }

    public void SyncFromTool()
    {
        if (chipBar != null) chipBar.RefreshValues();
        SyncFlowLook();
    }

    void Update()
    {
        // Hover ticking runs only while the bar is displayed; before EnsureBar succeeds barRoot is
        // null and nothing runs.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex) return;
        // Per-frame hover handling of the chips.
        if (chipBar != null) chipBar.Tick(barRoot);
    }

    // Lit = arrows are showing over the model.
    void SyncFlowLook()
    {
        if (flowBtn == null || tool == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Both the classes and inline colours are set when lit; the inline colours come from the
        // theme and are skipped if no theme is found.
        if (tool.showFlow)
        {
            flowBtn.AddToClassList("accent-fill");
            flowBtn.AddToClassList("accent-fg");
            if (theme != null)
            {
                flowBtn.style.backgroundColor = theme.GetAccentFill();
                flowBtn.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            flowBtn.RemoveFromClassList("accent-fill");
            flowBtn.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null clears the inline colours so the stylesheet's look applies again.
            flowBtn.style.backgroundColor = StyleKeyword.Null;
            flowBtn.style.color = StyleKeyword.Null;
        }
    }

    void EnsureBar()
    {
        // Built once; later calls return here. If the document has no root yet, nothing is built
        // and a later call tries again.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        // The designed central-tool strip, like every other tool's single option pill.
        var parent = root.Q("central-tool-settings") ?? root.Q("viewport-overlay")
                     ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "hairbrush-options";
        // The full-width row ignores picking so clicks outside the pill reach the viewport; the
        // panel and its buttons still receive them.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 8;
        panel.style.paddingRight = 8;
        panel.style.paddingTop = 5;
        panel.style.paddingBottom = 5;
        panel.style.height = 48;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = 10;
        panel.style.borderTopRightRadius = 10;
        panel.style.borderBottomLeftRadius = 10;
        panel.style.borderBottomRightRadius = 10;
        var outline = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = 1; panel.style.borderBottomWidth = 1;
        panel.style.borderLeftWidth = 1; panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = outline; panel.style.borderBottomColor = outline;
        panel.style.borderLeftColor = outline; panel.style.borderRightColor = outline;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 120f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;                 // scalar chips only (no swatch/pair/invert)

        // Size chip: the width of the NEXT line you draw - percent of the model's size,
        // displayed and stored as a percentage (8% default) so nobody reads raw fractions.
        VisualElement sizeChip = chipBar.BuildChip("Size", 1f, 40f,
            () => tool != null ? tool.CurrentRadius() * 100f : 8f,
            v => { if (tool != null) tool.SetRadius(v / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "How far this line steers the hair, as a percent of the model's size. With a line"
            + " selected this edits it; otherwise it is the size of the next line you draw.");
        chipBar.SetChipSnapStep(sizeChip, 1f);      // 1% steps while scrubbing
        sizeChip.style.marginRight = 6;
        panel.Add(sizeChip);

        // Lay chip: Lay = how flat the hair lies along the line (0..1 stored as 0..100%).
        VisualElement layChip = chipBar.BuildChip("Lay", 0f, 100f,
            () => tool != null ? tool.CurrentLay() * 100f : 100f,
            v => { if (tool != null) tool.SetLay(v / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "How flat the hair lies along this line: 100% lies flat and sleek, 0% stands up"
            + " short and tufted. With a line selected this edits it; otherwise it applies to"
            + " the next line.");
        chipBar.SetChipSnapStep(layChip, 5f);
        layChip.style.marginRight = 8;
        panel.Add(layChip);

        // Called after both chips are built, before the panel is attached.
        chipBar.EnsurePopup();

        panel.Add(MakeDivider());

        // Line actions: act on the selected line.
        Button reverse = MakeButton("Reverse", "Flip the selected line, so the hair on"
            + " it points the other way (root becomes tip)");
        reverse.clicked += () => { if (tool != null) tool.ReverseSelected(); };
        panel.Add(reverse);

        Button delete = MakeButton("Delete", "Remove the selected line (or press Delete)");
        delete.clicked += () => { if (tool != null) tool.DeleteSelected(); };
        panel.Add(delete);

        Button clearAll = MakeButton("Clear All", "Remove every hair brush line on this"
            + " model (asks first)");
        clearAll.clicked += () => { if (tool != null) tool.ClearAll(); };
        panel.Add(clearAll);

        panel.Add(MakeDivider());

        // Flow: show or hide the arrows over the model.
        flowBtn = MakeButton("Flow",
            "Show or hide the white arrows over the model - which way the hair will lie"
            + " everywhere, the same field the Fur Factory grows along. Lit = showing. Remembered.");
        flowBtn.clicked += () =>
        {
            if (tool == null) return;
            // SyncFlowLook runs right after the toggle, because the button's lit state is only
            // refreshed here and on SyncFromTool.
            tool.SetShowFlow(!tool.showFlow);
            SyncFlowLook();
        };
        panel.Add(flowBtn);

        // Hidden when the tool has no Fur Factory to open.
        furBtn = MakeButton("Fur Factory...", "Open the Fur Factory to grow fur on the"
            + " model along these lines");
        furBtn.clicked += () => { if (tool != null) tool.OpenFurFactory(); };
        // Checked once at build time; if the tool gains or loses its Fur Factory later, the
        // button's visibility does not follow.
        if (tool != null && tool.furFactory == null)
            furBtn.style.display = DisplayStyle.None;
        panel.Add(furBtn);

        barRoot.Add(panel);
        parent.Add(barRoot);
        // Starts hidden; SetVisible(true) turns it on straight after EnsureBar.
        barRoot.style.display = DisplayStyle.None;
    }

    static Button MakeButton(string label, string tooltip)
    {
        var button = new Button();
        button.text = label;
        button.tooltip = tooltip;
        button.AddToClassList("tbtn");
        button.AddToClassList("tbtn-edged");
        button.style.height = 28;
        button.style.marginLeft = 0;
        button.style.marginRight = 6;
        button.style.marginTop = 0;
        button.style.marginBottom = 0;
        return button;
    }

    static VisualElement MakeDivider()
    {
        var d = new VisualElement();
        d.pickingMode = PickingMode.Ignore;
        d.style.width = 1;
        d.style.height = 22;
        d.style.backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        d.style.marginLeft = 2;
        d.style.marginRight = 8;
        return d;
    }

    // The toolbar button icon, with a drawn fallback when no icon resource exists.
    public static Texture2D HairBrushIcon()
    {
        // A loaded icon is returned each call; the drawn fallback is created once and cached in a
        // static field.
        var loaded = Resources.Load<Texture2D>("Icons/hairbrush");
        if (loaded != null) return loaded;
        if (iconFallback != null) return iconFallback;
        var px = new Color32[64 * 64];
        Line(px, 64, 10, 54, 30, 34, 3);     // handle
        Line(px, 64, 24, 26, 40, 42, 4);     // ferrule across
        // Each bristle starts 3 px further along the diagonal: i = 4 runs from (39,35) to (55,25).
        for (int i = 0; i < 5; i++)          // bristles fanning out
        {
            int x = 27 + i * 3, yy = 23 + i * 3;
            Line(px, 64, x, yy, x + 16, yy - 10, 1);
        }
        iconFallback = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }

    static void Line(Color32[] px, int size, int x0, int y0, int x1, int y1, int halfW)
    {
        // The step count is the longer axis span, so consecutive centres are at most one pixel
        // apart and the stroke has no gaps.
        int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
        for (int s = 0; s <= steps; s++)
        {
            // Max(1, steps) avoids dividing by zero when both endpoints are the same point; that
            // case stamps a single square.
            int cx = x0 + (x1 - x0) * s / Mathf.Max(1, steps);
            int cy = y0 + (y1 - y0) * s / Mathf.Max(1, steps);
            for (int dy = -halfW; dy <= halfW; dy++)
                for (int dx = -halfW; dx <= halfW; dx++)
                {
                    int px_ = cx + dx, py = cy + dy;
                    if (px_ < 0 || py < 0 || px_ >= size || py >= size) continue;
                    // Rows are written flipped (size - 1 - py) so y counts down from the top,
                    // while Texture2D row 0 is the bottom.
                    px[(size - 1 - py) * size + px_] = new Color32(255, 255, 255, 255);
                }
        }
    }

    void OnDestroy()
    {
        // Removes the bar from the UIDocument's tree, which outlives this component.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
