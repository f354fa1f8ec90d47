/*
 * Builds a UI Toolkit option bar for the decimation tool: two slider chips and two checkboxes,
 * whose getters read the tool's values and whose setters call the tool's Set methods. SetVisible
 * is the entry point. It builds the bar on the first show, switches its display, and re-syncs the
 * checkboxes and chip values; on hide it closes any open popup. Update ticks the chip bar each
 * frame only while the bar is shown, and OnDestroy closes the popup and detaches the bar. A static
 * helper supplies the tool icon, drawing and caching a fallback when the resource is missing.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Decimate tool's chip bar: two sliders (Flat Within in degrees, Max Error as a % of the part) and two checkboxes (Keep UVs, 5-Sided Ends).
/// Built as its own UI Toolkit overlay over the viewport; ModelDecimateTool is the source of truth (SetVisible syncs from it on show).
/// </summary>
public class ModelDecimateOptionBar : MonoBehaviour {

    public UIDocument uiDocument;
    public UIThemeController theme;

    /// <summary>The tool this bar belongs to; its angleTolDeg / maxErrorPct / keepUv / partialLoops back the controls, and the bar sets them back.</summary>
    public ModelDecimateTool tool;

    private VisualElement barRoot;
    private VisualElement panel;
    private Toggle keepUvToggle;
    private Toggle partialToggle;
    private PopupChipBar chipBar;

    // Own visibility flag over our display:none overlay.
    private bool shown;

    /// <summary>Show or hide the bar. Builds the bar on first show, then re-syncs the values.</summary>
    public void SetVisible(bool on) {
        if (on)
            EnsureBar();
        // Stays false when EnsureBar could not build (no document or root yet), so Update never
        // ticks a bar that does not exist.
        shown = on && barRoot != null;
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Hiding only closes the popup; the built bar is kept and reused on the next show.
        if (on) {
            // Re-syncs on every show, so the toggles pick up tool values that changed while the
            // bar was hidden.
            SyncFromTool();
            if (chipBar != null) {
                chipBar.RefreshTheme();
                chipBar.RefreshValues();
            }
        } else if (chipBar != null)
            chipBar.ClosePopup();
    }

    private void Update() {
        if (shown && chipBar != null)
            chipBar.Tick(barRoot);
    }

    /// <summary>Re-read the tool's current values into the bar.</summary>
    public void SyncFromTool() {
        // With no tool the controls keep their last values; the chip getters also fall back to
        // defaults in that case.
        if (tool == null)
            return;
        CheckboxToggle.Set(keepUvToggle, tool.keepUv, theme);
        CheckboxToggle.Set(partialToggle, tool.partialLoops, theme);
        // Null-conditional because SyncFromTool is public and may run before EnsureBar has created
        // the chip bar.
        chipBar?.RefreshValues();
    }

    private void EnsureBar() {
        // Makes building happen once; later shows only re-sync.
        if (barRoot != null)
            return;
        // Building waits until the document has a root; because SetVisible calls EnsureBar on each
        // show, it simply retries next time.
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return;
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Parent preference: central-tool-settings, then viewport-overlay, then app, then the root
        // itself.
        VisualElement parent = root.Q("central-tool-settings");
        if (parent == null)
            parent = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "modeldecimate-options";
        // Ignoring picking on the full-width row lets clicks in the empty space beside the panel
        // reach what lies beneath.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = SculptBarPanel.Build();

        Label title = new Label("Decimate");
        title.pickingMode = PickingMode.Ignore;
        title.style.color = BarText;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.unityTextAlign = TextAnchor.MiddleLeft;
        title.style.marginLeft = 2f;
        title.style.marginRight = 4f;
        panel.Add(title);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.compactChip = true;
        chipBar.useValueBar = true;
        chipBar.compactPaddingLeft = 6f;
        chipBar.compactPaddingRight = 7f;

        // Without a tool the range falls back to 0.05–30 degrees, and the getter falls back to
        // 0.5, the default the tooltip names.
        float tolMin = tool != null ? tool.minAngleTol : 0.05f;
        float tolMax = tool != null ? tool.maxAngleTol : 30f;
        VisualElement tolChip = chipBar.BuildChip("Flat Within:", tolMin, tolMax, () => tool != null ? tool.angleTolDeg : 0.5f, v => {
            if (tool != null)
                tool.SetAngleTol(v);
        }, v => v.ToString("F2") + " deg",
            "Flat Within: how far an edge loop may bend (in degrees) and still be removed. At the default 0.5 only loops on truly flat or truly straight runs go, so the shape does not change. Raise it (up to 30) to also take loops off curves - the shape changes by about that angle; Max Error is the safer way to do that. Remembered.");
        chipBar.SetChipSnapStep(tolChip, 0.05f);
        tolChip.style.marginLeft = 12f;
        panel.Add(tolChip);

        float errMax = tool != null ? tool.maxMaxErrorPct : 10f;
        // The formatter shows values at or below 0.0001 as "off": 0 reads "off", while 0.1 reads
        // "0.10%".
        VisualElement errChip = chipBar.BuildChip("Max Error:", 0f, errMax, () => tool != null ? tool.maxErrorPct : 0f, v => {
            if (tool != null)
                tool.SetMaxErrorPct(v);
        }, v => v <= 0.0001f ? "off" : v.ToString("F2") + "%",
            "Max Error: how far the shape may move, as a share of the part's size. Off = lossless only (flat and straight loops). Raise it and loops on gentle curves go too - the cheapest first, every other loop on a curve - and no point of the old surface ends up further than this from the new one (per click - each click may move it up to this again). 0.10% is invisible on most models; 0.5% starts to show on silhouettes; 2-10% is a rough low-poly pass. Remembered.");
        chipBar.SetChipSnapStep(errChip, 0.01f);
        errChip.style.marginLeft = 12f;
        panel.Add(errChip);

        keepUvToggle = new Toggle();
        keepUvToggle.text = "Keep UVs";
        keepUvToggle.tooltip = "Keep UVs: a loop only goes if the bigger quad maps the texture exactly as the two smaller ones did, so the paint never moves. On curved loops (Max Error) the UVs may be off by up to 3% of the bigger quad's UV size. Untick to also remove loops where the UVs bend more (the paint there will shift).";
        keepUvToggle.style.marginLeft = 14f;
        keepUvToggle.style.color = BarText;
        CheckboxToggle.Attach(keepUvToggle, theme);
        // Each checkbox change is written straight to the tool; nothing is buffered in the bar.
        keepUvToggle.RegisterValueChangedCallback(evt => {
            if (tool != null)
                tool.SetKeepUv(evt.newValue);
        });
        panel.Add(keepUvToggle);

        partialToggle = new Toggle();
        partialToggle.text = "5-Sided Ends";
        partialToggle.tooltip = "5-Sided Ends: a loop that stops at a pole (3 or 5+ edges meeting) or at a triangle still loses its clean stretch; where it stops, the two quads become ONE 5-sided face (purple in Color Wireframe). Whole loops always go first. Untick to keep the result all quads (fewer polygons removed).";
        partialToggle.style.marginLeft = 14f;
        partialToggle.style.color = BarText;
        CheckboxToggle.Attach(partialToggle, theme);
        partialToggle.RegisterValueChangedCallback(evt => {
            if (tool != null)
                tool.SetPartialLoops(evt.newValue);
        });
        panel.Add(partialToggle);

        chipBar.EnsurePopup();

        barRoot.Add(panel);
        parent.Add(barRoot);
        // Built hidden; SetVisible sets the real display right after EnsureBar returns.
        barRoot.style.display = DisplayStyle.None;
    }

    private void OnDestroy() {
        if (chipBar != null)
            chipBar.ClosePopup();
        // Detaching keeps the bar from staying in the shared document after this component is
        // gone.
        if (barRoot != null && barRoot.parent != null)
            barRoot.parent.Remove(barRoot);
    }

    /// <summary>Tip-bar icon for the Decimate tool: the Resources one when present, else a drawn placeholder: a fine quad grid, an arrow, and one wide quad.</summary>
    public static Texture2D DecimateModelIcon() {
        // The resource wins on every call; the drawn fallback is built only once and then served
        // from the cache.
        Texture2D loaded = Resources.Load<Texture2D>("Icons/modeldecimate");
        if (loaded != null)
            return loaded;
        if (iconFallback != null)
            return iconFallback;
        Color32[] p = new Color32[64 * 64];
        // fine quad grid on the left: five vertical and five horizontal lines
        for (int r = 0; r <= 4; r++) {
            // For r = 0..4, one set of lines sits at 6, 11, 16, 21, 26 and the other at 18, 25,
            // 32, 39, 46, giving four by four cells spanning the same 18–46 band as the wide quad.
            float ry = 6f + r * 5f;
            SculptIconPainter.Line(p, ry, 18f, ry, 46f, 0.8f);
            SculptIconPainter.Line(p, 6f, 18f + r * 7f, 26f, 18f + r * 7f, 0.8f);
        }
        // arrow pointing right
        SculptIconPainter.Line(p, 29f, 32f, 37f, 32f, 1.1f);
        SculptIconPainter.Line(p, 34f, 35f, 37f, 32f, 1.1f);
        SculptIconPainter.Line(p, 34f, 29f, 37f, 32f, 1.1f);
        // one wide quad (the loop swallowed)
        SculptIconPainter.Line(p, 40f, 18f, 60f, 18f, 1.4f);
        SculptIconPainter.Line(p, 60f, 18f, 60f, 46f, 1.4f);
        SculptIconPainter.Line(p, 60f, 46f, 40f, 46f, 1.4f);
        SculptIconPainter.Line(p, 40f, 46f, 40f, 18f, 1.4f);
        iconFallback = SculptIconPainter.Finish(p);
        return iconFallback;
    }

    /// <summary>
    /// Static, so every bar instance and caller shares one drawn texture.
    /// </summary>
    private static Texture2D iconFallback;
    /// <summary>
    /// Text colour shared by the title and both checkboxes.
    /// </summary>
    private static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);
}
