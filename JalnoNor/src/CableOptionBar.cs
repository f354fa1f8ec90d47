/*
 * Builds and runs a floating option bar for a cable and pipe placement tool with UI Toolkit.
 * EnsureBar builds the bar lazily the first time it is shown, attaches it under the first host
 * element it finds, and leaves it hidden; SetVisible then switches its display style. The controls
 * write into the tool through SetKind, Apply, DeleteSelected and FinishPlacing, and SyncFromTool
 * reads tool.Current back onto them and shows the controls that fit the current kind. A static
 * helper loads the bar's icon from Resources, or draws a fallback once into a cached 64x64
 * texture.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class CableOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    /// <summary>
    /// Every control callback checks this for null, so the bar still builds without a tool but its
    /// edits do nothing.
    /// </summary>
    public CableTool tool;
    public CableOptionsPanel optionsPanel;

    /// <summary>
    /// Stays null until EnsureBar succeeds; SyncFromTool and Update test it to tell whether the bar
    /// exists yet.
    /// </summary>
    private VisualElement barRoot;
    private VisualElement panel;
    private PopupChipBar chipBar;
    private SegmentedControl kindSeg;
    /// <summary>
    /// Sag applies only to cables and bend only to pipes; SyncFromTool shows one of these two chips
    /// and hides the other.
    /// </summary>
    private VisualElement sagChip;
    private VisualElement bendChip;
    private Button moreBtn;
    private Button doneBtn;

    /// <summary>
    /// Keys of the segmented control; KPipe maps to kind 1 and KCable to kind 0 in the tool's data.
    /// </summary>
    private const string KCable = "cable";
    private const string KPipe = "pipe";

    /// <summary>
    /// Shared by all instances and drawn at most once, the first time CablePipeIcon finds no icon
    /// in Resources.
    /// </summary>
    private static Texture2D iconFallback;

    public void SetVisible(bool on)
    {
        // If EnsureBar cannot build (no document or root yet), barRoot stays null and the calls
        // below do nothing.
        if (on)
            EnsureBar();

        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

        // Hiding also closes the chip popup and the side panel, so neither stays on screen without
        // the bar.
        if (!on)
        {
            if (chipBar != null)
                chipBar.ClosePopup();
            if (optionsPanel != null && optionsPanel.IsOpen())
                optionsPanel.Close();
            return;
        }

        // Syncs after showing so the controls match any tool changes made while the bar was
        // hidden.
        SyncFromTool();
        if (chipBar != null)
            chipBar.RefreshTheme();
    }

    // Mirror the tool's settings onto the buttons.
    public void SyncFromTool()
    {
        // With no bar or no tool there is nothing to mirror.
        if (barRoot == null || tool == null) return;
        CableData d = tool.Current;

        if (chipBar != null) chipBar.RefreshValues();

        // Only kind 1 counts as a pipe; any other value shows as a cable.
        if (kindSeg != null) kindSeg.SetValue(d.kind == 1 ? KPipe : KCable);

        bool pipe = d.kind == 1;
        if (sagChip != null) sagChip.style.display = pipe ? DisplayStyle.None : DisplayStyle.Flex;
        if (bendChip != null) bendChip.style.display = pipe ? DisplayStyle.Flex : DisplayStyle.None;
        // Done is offered only while the tool is still placing dots on a run.
        if (doneBtn != null) doneBtn.style.display = tool.placing ? DisplayStyle.Flex : DisplayStyle.None;

        bool open = optionsPanel != null && optionsPanel.IsOpen();
        SyncToggle(moreBtn, false);
        // The side panel is refreshed only when it is open.
        if (open) optionsPanel.Refresh();
    }

    private void Update()
    {
        // Does no work until the bar is built and shown as Flex.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex) return;
        if (chipBar != null) chipBar.Tick(barRoot);
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        // Re-styles the More button only when its accent class and the panel's open state
        // disagree, not on every frame.
        if (moreBtn != null && moreBtn.ClassListContains("accent-fill") != open) SyncToggle(moreBtn, false);
    }

    private void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // The true argument lets the lookup find a controller on an inactive object as well.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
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
            // StyleKeyword.Null removes the inline colours, so the button's USS classes style it
            // again.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    private void EnsureBar()
    {
        // Builds only once; later calls return here.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Tries the named hosts in this order and falls back to the document root.
        VisualElement host = root.Q<VisualElement>("central-tool-settings")
                             ?? root.Q<VisualElement>("viewport-overlay")
                             ?? root.Q<VisualElement>("app")
                             ?? root;

        barRoot = new VisualElement();
        barRoot.name = "cablepipe-options";
        // Ignore lets clicks on the empty parts of the full-width row reach the elements behind
        // it.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.FlexEnd;

        panel = new VisualElement();
        StylePanel(panel.style, 0.92f);
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48f;

        kindSeg = new SegmentedControl(theme);
        kindSeg.autoWidth = true;
        kindSeg.onChange = v => { if (tool != null) tool.SetKind(v == KPipe ? 1 : 0); };
        var kindOpts = new System.Collections.Generic.List<SegmentedControl.Option>();
        kindOpts.Add(new SegmentedControl.Option { value = KCable, label = "Cable", tooltip =
            "CABLE: hangs between the dots and sags under its own weight, rests on the model where it would fall through it, and plugs into the surface at its ends. Bundles of several on the More... page." });
        kindOpts.Add(new SegmentedControl.Option { value = KPipe, label = "Pipe", tooltip =
            "PIPE: runs straight from dot to dot and bends round each one, with flanges. Click another pipe while placing to tee into it (an end) or cross it (a middle dot); Shift+click a pipe to branch a new one off it." });
        // The starting selection comes from the tool, defaulting to cable when there is no tool.
        VisualElement kindEl = kindSeg.Build(kindOpts, tool != null && tool.Current.kind == 1 ? KPipe : KCable);
        kindEl.style.marginRight = 8f;
        panel.Add(kindEl);
        panel.Add(MakeDivider());

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 112f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // The chip shows the radius times 100 as a percent; choosing 0.60 stores 0.006, and the
        // clamp keeps the stored value in 0.0002..0.01, the slider's 0.02..1.0 divided by 100.
        VisualElement radChip = chipBar.BuildChip("Size:", 0.02f, 1.0f,
            () => tool != null ? tool.Current.radius * 100f : 0.6f,
            v => { if (tool != null) tool.Apply(d => d.radius = Mathf.Clamp(v / 100f, 0.0002f, 0.01f)); },
            v => v.ToString("0.00") + "%",
            "Radius of the cable or pipe, as a percentage of the model's size (up to 1%).");
        chipBar.SetChipSnapStep(radChip, 0.01f);
        radChip.style.marginRight = 6f;
        panel.Add(radChip);

        // Sag uses the same percent scaling: 12 on the chip stores 0.12, and the setter clamps the
        // stored value to 0..1.5.
        sagChip = chipBar.BuildChip("Sag:", 0f, 60f,
            () => tool != null ? tool.Current.sag * 100f : 12f,
            v => { if (tool != null) tool.Apply(d => d.sag = Mathf.Clamp(v / 100f, 0f, 1.5f)); },
            v => Mathf.RoundToInt(v) + "%",
            "How far a cable droops at the middle of each span, as a percentage of the span. 0 = pulled tight.");
        chipBar.SetChipSnapStep(sagChip, 1f);
        sagChip.style.marginRight = 8f;
        panel.Add(sagChip);

        // Bend is stored as shown, with no scaling, and clamped to 0..20.
        bendChip = chipBar.BuildChip("Bend:", 0f, 10f,
            () => tool != null ? tool.Current.bend : 3f,
            v => { if (tool != null) tool.Apply(d => d.bend = Mathf.Clamp(v, 0f, 20f)); },
            v => v.ToString("0.0") + "r",
            "Bend radius round each inner dot, in pipe radii. 0 = sharp mitered elbows; 1.5 to 3 is a real pipe elbow.");
        chipBar.SetChipSnapStep(bendChip, 0.1f);
        bendChip.style.marginRight = 8f;
        panel.Add(bendChip);

        // Called once all three chips exist.
        chipBar.EnsurePopup();

        panel.Add(MakeDivider());

        moreBtn = MakeButton("More...", "Pattern, color, tiling, bundles, flanges, stand-off and Show / Hide - in the right sidebar");
        // Re-syncs after toggling so the More button and the panel agree.
        moreBtn.clicked += () => { if (optionsPanel != null) optionsPanel.Toggle(); SyncFromTool(); };
        panel.Add(moreBtn);

        panel.Add(MakeDivider());

        Button deleteBtn = MakeIconButton("Icons/trash", "Delete the selected cable or pipe (asks first)");
        deleteBtn.clicked += () => { if (tool != null) tool.DeleteSelected(); };
        panel.Add(deleteBtn);

        doneBtn = MakeButton("Done", "Finish placing dots on this run (or click its last dot, or press Enter)");
        // Re-syncs so the Done button's visibility follows tool.placing after finishing.
        doneBtn.clicked += () => { if (tool != null) tool.FinishPlacing(); SyncFromTool(); };
        doneBtn.style.display = DisplayStyle.None;
        panel.Add(doneBtn);

        barRoot.Add(panel);
        host.Add(barRoot);
        // Built hidden; SetVisible is what shows it.
        barRoot.style.display = DisplayStyle.None;
    }

    private static void StylePanel(IStyle ps, float alpha)
    {
        ps.paddingLeft = 8f; ps.paddingRight = 8f; ps.paddingTop = 5f; ps.paddingBottom = 5f;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        ps.borderTopLeftRadius = 10f; ps.borderTopRightRadius = 10f;
        ps.borderBottomLeftRadius = 10f; ps.borderBottomRightRadius = 10f;
        Color b = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = 1f; ps.borderBottomWidth = 1f; ps.borderLeftWidth = 1f; ps.borderRightWidth = 1f;
        ps.borderTopColor = b; ps.borderBottomColor = b; ps.borderLeftColor = b; ps.borderRightColor = b;
    }

    private static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        var s = b.style;
        s.height = 28f;
        s.marginLeft = 0f; s.marginRight = 6f; s.marginTop = 0f; s.marginBottom = 0f;
        return b;
    }

    private static Button MakeIconButton(string iconResource, string tooltip)
    {
        // An empty label leaves the button to the icon alone, on a narrow 30px face.
        Button b = MakeButton("", tooltip);
        var s = b.style;
        s.width = 30f;
        s.minWidth = 30f;
        s.paddingLeft = 0f; s.paddingRight = 0f; s.paddingTop = 0f; s.paddingBottom = 0f;
        s.flexDirection = FlexDirection.Row;
        s.alignItems = Align.Center;
        s.justifyContent = Justify.Center;
        Image img = new Image();
        img.pickingMode = PickingMode.Ignore;
        // If the resource is missing, Load returns null and the button has no icon.
        img.image = Resources.Load<Texture2D>(iconResource);
        img.scaleMode = ScaleMode.ScaleToFit;
        img.tintColor = new Color(0.86f, 0.88f, 0.92f, 1f);
        img.style.width = 16f;
        img.style.height = 16f;
        img.style.flexShrink = 0f;
        img.style.flexGrow = 0f;
        b.Add(img);
        return b;
    }

    private static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                width = 1f, height = 22f,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                marginLeft = 2f, marginRight = 8f,
            },
        };
    }

    // Loads "Icons/cablepipe" from Resources, falling back to a drawn cable sag + pipe elbow glyph.
    public static Texture2D CablePipeIcon()
    {
        // A Resources icon wins over the fallback; the fallback is drawn only once and then
        // returned from the cache.
        Texture2D tex = Resources.Load<Texture2D>("Icons/cablepipe");
        if (tex != null) return tex;
        if (iconFallback != null) return iconFallback;

        const int size = 64;
        Color32[] px = new Color32[size * size];
        Vector2 last = Vector2.zero;
        // Samples the cable at 41 points across x = 6..58, joins them with 3px-wide lines, and
        // offsets y by CableRouter.Catenary(t) times 14 from a base of 10.
        for (int i = 0; i <= 40; i++)
        {
            float t = i / 40f;
            float x = 6f + t * (size - 12f);
            float y = 10f + CableRouter.Catenary(t) * 14f;
            Vector2 p = new Vector2(x, y);
            if (i > 0) Line(px, size, last, p, 1);
            last = p;
        }
        // Anchor dots of radius 3 at both ends of the cable.
        Disc(px, size, new Vector2(6f, 10f), 3);
        Disc(px, size, new Vector2(size - 6f, 10f), 3);

        // A pipe below the cable, bending up into an elbow.
        for (int sign = -1; sign <= 1; sign += 2)
        {
            // The two passes draw the pipe's walls at off -4 and +4: straight runs at y 46 and 54,
            // quarter arcs of radius 6 and 14 about (38,40), then uprights at x 44 and 52 from y
            // 40 to 30. For example, with off -4 the arc runs from (38,46) to (44,40).
            float off = sign * 4f;
            float pipeY = 50f + off;
            Line(px, size, new Vector2(6f, pipeY), new Vector2(38f, pipeY), 0);
            float flangeY = 40f;
            float flangeH = 10f + off;
            last = Vector2.zero;
            for (int i = 0; i <= 12; i++)
            {
                float a = i / 12f * Mathf.PI * 0.5f;
                Vector2 p = new Vector2(38f + Mathf.Sin(a) * flangeH, flangeY + Mathf.Cos(a) * flangeH);
                if (i > 0) Line(px, size, last, p, 0);
                last = p;
            }
            Line(px, size, new Vector2(48f + off, flangeY), new Vector2(48f + off, 30f), 0);
        }
        Line(px, size, new Vector2(6f, 43f), new Vector2(6f, 57f), 1);   // short end flange on the pipe

        // RGBA32 without mipmaps; pixels left undrawn keep their default all-zero value.
        iconFallback = new Texture2D(size, size, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }

    /// <summary>
    /// Fills a disc in white, skipping any pixel that falls outside the texture.
    /// </summary>
    private static void Disc(Color32[] px, int size, Vector2 c, int r)
    {
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                if (dx * dx + dy * dy > r * r) continue;
                int x = Mathf.RoundToInt(c.x) + dx;
                int y = Mathf.RoundToInt(c.y) + dy;
                if (x < 0 || x >= size || y < 0 || y >= size) continue;
                // Row index size-1-y flips the image, so y counts down from the top; Texture2D
                // rows start at the bottom.
                px[(size - 1 - y) * size + x] = new Color32(255, 255, 255, 255);
            }
    }

    /// <summary>
    /// Steps along the longer axis and rounds each point with integer math, stamping a square brush
    /// of side 2*halfW+1 (1px when halfW is 0, 3x3 when 1).
    /// </summary>
    private static void Line(Color32[] px, int size, Vector2 p0, Vector2 p1, int halfW)
    {
        int x0 = Mathf.RoundToInt(p0.x), y0 = Mathf.RoundToInt(p0.y);
        int x1 = Mathf.RoundToInt(p1.x), y1 = Mathf.RoundToInt(p1.y);
        int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
        for (int s = 0; s <= steps; s++)
        {
            // Max(1, steps) avoids a divide by zero when both ends round to the same pixel; that
            // pixel is then drawn once.
            int xx = x0 + (x1 - x0) * s / Mathf.Max(1, steps);
            int yy = y0 + (y1 - y0) * s / Mathf.Max(1, steps);
            for (int oy = -halfW; oy <= halfW; oy++)
                for (int ox = -halfW; ox <= halfW; ox++)
                {
                    int x = xx + ox, yv = yy + oy;
                    if (x < 0 || x >= size || yv < 0 || yv >= size) continue;
                    px[(size - 1 - yv) * size + x] = new Color32(255, 255, 255, 255);
                }
        }
    }

    /// <summary>
    /// Closes the popup and detaches the bar from its host, so nothing stays in the document after
    /// this component is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        if (barRoot != null && barRoot.parent != null)
            barRoot.parent.Remove(barRoot);
    }
}
