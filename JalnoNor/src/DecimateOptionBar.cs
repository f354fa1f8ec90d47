/*
 * Builds, in code, a one-row UI Toolkit bar whose toggles and value chips read and write a
 * DecimateBrushTool's settings. The bar is mounted into a host element of a UIDocument. SetVisible
 * is the entry point: the first show builds the bar through EnsureBar, and every show pushes the
 * tool's current values into the controls. While the bar is shown, Update ticks the chip bar each
 * frame and lights the More button when the options panel opens or closes. A static DecimateIcon
 * helper loads a resource texture, or else draws and caches a 64x64 fallback with the Line
 * rasterizer.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Bottom option bar for the PolyShave pencil, one row deep. It holds:
//   - Build Quads   rebuild the brushed area as quads when you let go
//   - Grid          rebuild the patch as a square grid instead, Cell % wide
//   - Lines         lines drawn on the model steer how the quads run
//   - Reduce %      of the newly covered triangles each stroke removes
//   - Cell %        the grid's square size, a percent of the model's largest side
//   - Max %         the largest polygon PolyShave may make, a percent of the model's
//                   largest side
// and "More...", which opens DecimateOptionsPanel for everything rarer.
//
// SetVisible(true) builds the bar once in code and syncs its values from the tool;
// SetVisible(false) hides it and closes the chip popup and the options panel.
// The bar's root ignores picking, so it does not block what lies underneath.

public class DecimateOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public DecimateBrushTool tool;
    public DecimateOptionsPanel optionsPanel;

    /// <summary>
    /// Text colour shared by the title label and the three toggles.
    /// </summary>
    static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1.0f);

    VisualElement barRoot;
    VisualElement panel;
    Toggle quadsToggle;
    Toggle gridToggle;
    Toggle linesToggle;
    VisualElement cellChip;
    VisualElement maxChip;
    Button moreBtn;
    /// <summary>
    /// Open state of the options panel as Update last saw it, so the lit style changes only on a
    /// transition; it starts false, which matches an unlit More button.
    /// </summary>
    bool lastOpen;

    PopupChipBar chipBar;
    VisualElement reduceChip;
    /// <summary>
    /// True only after SetVisible(true) with a built bar; it gates Update so nothing ticks while
    /// hidden or before the bar exists.
    /// </summary>
    bool shown;

    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        // If EnsureBar could not build (no document or root), shown stays false and a later
        // SetVisible(true) tries to build again.
        shown = on && barRoot != null;
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

        if (on)
        {
            // Syncing on every show, not only at build time, makes the controls reflect whatever
            // the tool holds at that moment.
            SyncFromTool();
            if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        }
        else
        {
            // Hiding also closes the chip popup and the options panel, so neither stays open
            // without the bar.
            if (chipBar != null) chipBar.ClosePopup();
            if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close();
        }
    }

    void Update()
    {
        if (!shown) return;
        if (chipBar != null) chipBar.Tick(barRoot);

        // lit while the settings panel is open
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        // Comparing with lastOpen runs SyncLit and Refresh once per open or close instead of every
        // frame; Refresh on opening fills the panel with current values.
        if (open != lastOpen)
        {
            lastOpen = open;
            SyncLit(moreBtn, open);
            if (open) optionsPanel.Refresh();
        }
    }

    void SyncLit(Button b, bool on)
    {
        if (b == null) return;
        // The theme is looked up lazily, and the true argument lets FindObjectOfType return an
        // inactive controller as well.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            // The class names always apply, but the inline accent colours are set only when a
            // theme was found.
            if (theme != null)
            {
                b.style.backgroundColor = theme.GetAccentFill();
                b.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            b.RemoveFromClassList("accent-fill");
            b.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null removes the inline values, so the stylesheet decides the unlit
            // look again.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    public void SyncFromTool()
    {
        // Without a tool nothing is synced and the controls keep their current state.
        if (tool == null) return;
        CheckboxToggle.Set(quadsToggle, tool.makeQuads, theme);
        CheckboxToggle.Set(gridToggle, tool.gridMode, theme);
        CheckboxToggle.Set(linesToggle, tool.linesMode, theme);
        // Chip visibility is settled before the chip values are refreshed.
        SyncGridChips();
        if (chipBar != null) chipBar.RefreshValues();
        if (optionsPanel != null) optionsPanel.Refresh();
    }

    void SyncGridChips()
    {
        // The Reduce and Cell chips are exclusive: grid mode shows Cell and hides Reduce, and a
        // missing tool counts as not grid. The Max chip is never hidden here.
        bool grid = tool != null && tool.gridMode;
        if (reduceChip != null)
            reduceChip.style.display = grid ? DisplayStyle.None : DisplayStyle.Flex;
        if (cellChip != null)
            cellChip.style.display = grid ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void EnsureBar()
    {
        // Makes the method idempotent: the bar is built at most once per component.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // The host is the first one found of "central-tool-settings", "viewport-overlay" and
        // "app", and otherwise the document root itself.
        VisualElement host = root.Q("central-tool-settings");
        if (host == null)
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "decimate-options";
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 10;
        panel.style.paddingRight = 10;
        panel.style.paddingTop = 5;
        panel.style.paddingBottom = 5;
        panel.style.height = 48;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = 10;
        panel.style.borderTopRightRadius = 10;
        panel.style.borderBottomLeftRadius = 10;
        panel.style.borderBottomRightRadius = 10;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = 1;
        panel.style.borderBottomWidth = 1;
        panel.style.borderLeftWidth = 1;
        panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = border;
        panel.style.borderBottomColor = border;
        panel.style.borderLeftColor = border;
        panel.style.borderRightColor = border;

        Label name = new Label("PolyShave");
        // The title ignores picking, so pointer events over it go to what lies beneath.
        name.pickingMode = PickingMode.Ignore;
        name.style.color = BarText;
        name.style.unityFontStyleAndWeight = FontStyle.Bold;
        name.style.unityTextAlign = TextAnchor.MiddleLeft;
        name.style.marginLeft = 2f;
        name.style.marginRight = 4f;
        panel.Add(name);

        // the quads-out switch first: it changes what the other sliders mean
        quadsToggle = new Toggle();
        quadsToggle.text = "Build Quads";
        quadsToggle.tooltip =
            "When you let go, rebuild the brushed area as quads: the extra diagonals " +
            "are removed so what is left is mostly quads. Borders, creases and polygons " +
            "you did not touch are kept, and a triangle that cannot pair stays a " +
            "triangle. The wireframe shows them and FBX / OBJ export writes them.";
        quadsToggle.style.marginLeft = 12f;
        quadsToggle.style.color = BarText;
        CheckboxToggle.Attach(quadsToggle, theme);
        quadsToggle.RegisterValueChangedCallback(evt =>
        {
            // Each toggle writes through a tool setter, and a change is dropped when there is no
            // tool.
            if (tool != null) tool.SetMakeQuads(evt.newValue);
        });
        panel.Add(quadsToggle);

        // ----- chip bar: Reduce or Cell, plus Max -----
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.compactChip = true;
        chipBar.useValueBar = true;
        chipBar.compactPaddingLeft = 6f;
        chipBar.compactPaddingRight = 7f;

        // The tool keeps amount as a 0..1 fraction and the chip works in percent. If 0.25 is
        // stored, 25% is shown, and a drag to 37.6 is rounded to 38 and stored as 0.38. The range
        // tops out at maxAmount as a percent, or 50 with no tool.
        float reduceMax = tool != null ? tool.maxAmount * 100f : 50f;
        reduceChip = chipBar.BuildChip("Reduce:", 0f, reduceMax,
            () => tool != null ? tool.amount * 100f : 0f,
            v => { if (tool != null) tool.SetAmount(Mathf.Round(v) / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "Reduce: the share of the triangles newly under the brush that each dab " +
            "removes, flat areas before creases. 0% (the default) removes none - the " +
            "stroke only rebuilds the area as quads. Go over an area again to take the " +
            "same share of what is left.");
        // A step of 1 matches the whole-percent rounding in the setter.
        chipBar.SetChipSnapStep(reduceChip, 1f);
        reduceChip.style.marginLeft = 12f;

        // the grid-fill switch: it decides whether the Reduce or the Cell chip shows
        gridToggle = new Toggle();
        gridToggle.text = "Grid";
        gridToggle.tooltip =
            "Grid: when you let go, the brushed patch is rebuilt as a grid of square " +
            "quads, Cell wide, instead of removing Reduce %. The grid runs along the " +
            "mesh's own quad flow (or, on triangles, the long way of your stroke), is " +
            "wrapped onto the surface (curves included), and is stitched to the faces " +
            "around it. A patch with a hole or that folds over itself thins toward the " +
            "grid instead; the status bar says why.";
        gridToggle.style.marginLeft = 12f;
        gridToggle.style.color = BarText;
        CheckboxToggle.Attach(gridToggle, theme);
        gridToggle.RegisterValueChangedCallback(evt =>
        {
            // Besides updating the tool, a grid change swaps the Reduce and Cell chips and
            // refreshes the chip values, because the visible chip depends on grid mode.
            if (tool != null) tool.SetGridMode(evt.newValue);
            SyncGridChips();
            if (chipBar != null) chipBar.RefreshValues();
        });
        panel.Add(gridToggle);

        // the lines switch: lines drawn on the model steer how the quads run
        linesToggle = new Toggle();
        linesToggle.text = "Lines";
        linesToggle.tooltip =
            "Lines: draw lines on the model where the quads should run - along them, " +
            "across them, or both (crossing lines agree). Each time you let go, the " +
            "triangles within the brush of any line are paired again so their quads " +
            "follow the lines. For a model that was all quads before it was triangulated, " +
            "where some quads came back wrong. The lines stay until you turn Lines off.";
        linesToggle.style.marginLeft = 12f;
        linesToggle.style.color = BarText;
        CheckboxToggle.Attach(linesToggle, theme);
        linesToggle.RegisterValueChangedCallback(evt =>
        {
            if (tool != null) tool.SetLinesMode(evt.newValue);
        });
        panel.Add(linesToggle);
        // The Reduce chip is built earlier but added here, so it sits after Lines. The row order
        // is title, Build Quads, Grid, Lines, Reduce, Cell, Max, More.
        panel.Add(reduceChip);

        // The Cell range comes from the tool's limits. With no tool it falls back to 0.2..20, and
        // the getter falls back to 2.
        float cellMin = tool != null ? tool.minGridCellPct : 0.2f;
        float cellMax = tool != null ? tool.maxGridCellPct : 20f;
        cellChip = chipBar.BuildChip("Cell:", cellMin, cellMax,
            () => tool != null ? tool.gridCellPct : 2f,
            v => { if (tool != null) tool.SetGridCellPct(v); },
            v => v.ToString("0.0") + "%",
            "Cell: the width of one grid square, as a share of the model's largest side. " +
            "The grid is drawn on the model under the cursor so you can judge it against " +
            "your model. Remembered.");
        chipBar.SetChipSnapStep(cellChip, 0.1f);
        chipBar.SetChipCurve(cellChip, 2f);
        cellChip.style.marginLeft = 12f;
        panel.Add(cellChip);

        // Max: the largest polygon size the thinning may produce
        float maxMax = tool != null ? tool.maxMaxSizePct : 20f;
        maxChip = chipBar.BuildChip("Max:", 0f, maxMax,
            () => tool != null ? tool.maxSizePct : 0f,
            v => { if (tool != null) tool.SetMaxSizePct(v); },
            v => v < 0.05f ? "Off" : v.ToString("0.0") + "%",
            "Max: the largest polygon PolyShave may make, as a share of the model's " +
            "largest side. Once a polygon reaches it, it is not thinned any further " +
            "(a triangle that was already bigger may shrink, never grow). Off = no " +
            "limit. An amber square on the cursor shows the size. Works with Reduce " +
            "and Grid. Remembered.");
        chipBar.SetChipSnapStep(maxChip, 0.1f);
        chipBar.SetChipCurve(maxChip, 2f);
        maxChip.style.marginLeft = 12f;
        panel.Add(maxChip);

        // Run once both chips exist, so the first display matches the tool's grid mode; a
        // SyncFromTool before the build would have found null chips.
        SyncGridChips();

        // Called after all three chips are built.
        chipBar.EnsurePopup();

        // ----- More... opens the settings panel -----
        moreBtn = new Button();
        moreBtn.text = "More...";
        moreBtn.tooltip = "The rest, in the right sidebar: Animate Poly Reduction, " +
                          "Hide wireframes after PolyShave, Front facing polygons only, " +
                          "Fix lone triangles, and Finish (rebuild UVs + bake the original back).";
        moreBtn.AddToClassList("tbtn");
        moreBtn.AddToClassList("tbtn-edged");
        moreBtn.style.height = 28f;
        moreBtn.style.marginLeft = 14f;
        moreBtn.style.marginRight = 0f;
        // The click only toggles the panel; the lit style follows on the next Update that sees the
        // change.
        moreBtn.clicked += () => { if (optionsPanel != null) optionsPanel.Toggle(); };
        panel.Add(moreBtn);

        barRoot.Add(panel);
        host.Add(barRoot);

        // starts hidden; SetVisible(true) shows it
        barRoot.style.display = DisplayStyle.None;
    }

    void OnDestroy()
    {
        // Removes the bar from its host so it does not stay in the document's tree after this
        // component is destroyed.
        if (barRoot != null && barRoot.parent != null)
            barRoot.parent.Remove(barRoot);
    }

    /// <summary>
    /// Static, so one drawn fallback is shared by every instance and built at most once.
    /// </summary>
    static Texture2D iconFallback;

    public static Texture2D DecimateIcon()
    {
        // a texture at Resources/Icons/decimate wins over the drawn fallback
        Texture2D art = Resources.Load<Texture2D>("Icons/decimate");
        if (art != null) return art;
        // fallback: two long edges joined by short ones - a ribbon.
        if (iconFallback != null) return iconFallback;

        // The buffer starts as default Color32 values, fully transparent, and each Line only
        // raises alpha.
        const int N = 64;
        Color32[] px = new Color32[N * N];
        // Two horizontal rails at y 14 and 50 run from x 6 to x 58.
        Line(px, N, 6f, 14f, 58f, 14f, 1.3f);
        Line(px, N, 6f, 50f, 58f, 50f, 1.3f);
        // At each rung x a vertical joins the rails, and a diagonal runs to the next rung,
        // alternating direction. For i=0 it goes from (6,50) to (11,14), and for i=1 from (11,14)
        // to (16,50). This makes a zigzag whose gaps widen from 5 to 16.
        float[] rungs = { 6f, 11f, 16f, 22f, 30f, 42f, 58f };
        for (int i = 0; i < rungs.Length; i++)
        {
            Line(px, N, rungs[i], 14f, rungs[i], 50f, 1.1f);
            if (i + 1 < rungs.Length)
            {
                bool down = (i % 2 == 0);
                Line(px, N, rungs[i], down ? 50f : 14f, rungs[i + 1], down ? 14f : 50f, 1.1f);
            }
        }

        // Built without mipmaps; Apply uploads the pixels to the GPU.
        iconFallback = new Texture2D(N, N, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }

    // adds a white anti-aliased line segment into an RGBA pixel buffer
    static void Line(Color32[] px, int size, float x0, float y0, float x1, float y1, float halfW)
    {
        Vector2 a = new Vector2(x0, y0), b = new Vector2(x1, y1);
        Vector2 v = b - a;
        // Clamping the squared length avoids a divide by zero, so a zero-length segment draws a
        // round dot.
        float len2 = Mathf.Max(1e-4f, v.sqrMagnitude);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Distances are measured from pixel centres.
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                // The projection parameter is clamped to 0..1, so d is the distance to the segment
                // and its end points, not to the infinite line.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, v) / len2);
                float d = Vector2.Distance(p, a + v * t);
                // Coverage is 1 within halfW - 0.5 of the segment and falls to 0 at halfW + 0.5.
                // With halfW 1.3, d=0.8 gives 1, d=1.3 gives 0.5, and d from 1.8 up gives 0.
                float cov = Mathf.Clamp01(halfW + 0.5f - d);
                if (cov <= 0f) continue;
                int i = y * size + x;
                float oldA = px[i].a / 255f;
                // Taking the larger alpha, not the sum, keeps crossings from brightening; the
                // colour is always white and only alpha varies.
                byte na = (byte)Mathf.RoundToInt(Mathf.Max(oldA, cov) * 255f);
                px[i] = new Color32(255, 255, 255, na);
            }
        }
    }
}
