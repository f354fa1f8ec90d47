/*
 * Builds an options bar for the wire reveal tool the first time it is shown, and also supplies
 * that tool's button icon. Each of the four segmented controls and the Clear button forwards the
 * user's choice to the tool through its setters. SetVisible is the entry point: it builds the bar
 * through EnsureBar, switches its display, then calls SyncFromTool to copy the tool's four flags
 * back into the controls. The uiDocument, theme and tool fields are shared by all of these and
 * should be set before the first SetVisible(true). WireRevealIcon loads a texture from Resources
 * or draws and caches an antialiased 64-pixel icon.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The tool-options bar that appears while Wire Reveal is the current tool.
///
/// Four segmented controls, all runtime state rather than modes, plus a Clear button:
///   Mode  - Reveal / Hide: which way a brush stroke goes while the mouse button is held.
///   Reach - Front / All:   brush every face the stroke touches, or only the camera-facing
///                          surface (front-only is the default).
///   Show  - Here / Always: show the revealed wire while Wire Reveal is picked, or keep it on the
///                          model while you use other tools.
///   Wire  - Plain / Color: one wire color, or triangles red, quads light blue, n-gons purple.
///   Clear - take every revealed wire off the model.
/// </summary>
public class WireRevealOptionBar : MonoBehaviour
{
    /// <summary>
    /// Hidden from the Inspector, so other code must assign these. If theme is still null when the
    /// bar is built, EnsureBar searches the scene for one.
    /// </summary>
    [HideInInspector] public UIDocument uiDocument;
    [HideInInspector] public UIThemeController theme;
    [HideInInspector] public WireRevealTool   tool;

    /// <summary>
    /// These are the option values stored in the segmented controls. The onChange callbacks compare
    /// against them, and SyncFromTool maps the tool's booleans back to them.
    /// </summary>
    public const string ModeReveal = "reveal";
    public const string ModeHide   = "hide";

    public const string ReachFront = "front";
    public const string ReachAll   = "all";

    public const string ShowHere    = "here";
    public const string ShowAlways  = "always";

    public const string WirePlain = "plain";
    public const string WireColor = "color";

    /// <summary>
    /// A null barRoot means the bar has not been built yet. EnsureBar uses this as its guard, and
    /// OnDestroy uses it to detach the bar.
    /// </summary>
    private VisualElement barRoot;
    private VisualElement panel;

    private SegmentedControl modeSeg;
    private SegmentedControl reachSeg;
    private SegmentedControl showSeg;
    private SegmentedControl wireSeg;

    // ------------------------------------------------------------------
    // Shown while the Wire Reveal tool is active.
    // ------------------------------------------------------------------
    public void SetVisible(bool on)
    {
        // The bar must be built before the display is set. EnsureBar ends by hiding the bar, so
        // the Flex assignment below has to come after it.
        if (on) EnsureBar();
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Syncing after the build makes a freshly shown bar match tool state that was changed
        // elsewhere, such as a Shift stroke or another caller's setter.
        if (on) SyncFromTool();
    }

    /// Re-reads the controls from the tool.
    public void SyncFromTool()
    {
        // Each control is checked on its own because all four are null until EnsureBar succeeds.
        // Before then this call does nothing.
        if (tool == null) return;
        if (modeSeg != null) modeSeg.SetValue(tool.revealMode ? ModeReveal : ModeHide);
        if (reachSeg != null) reachSeg.SetValue(tool.frontOnly ? ReachFront : ReachAll);
        if (showSeg != null) showSeg.SetValue(tool.showAlways ? ShowAlways : ShowHere);
        if (wireSeg != null) wireSeg.SetValue(tool.colorWire ? WireColor : WirePlain);
    }

    private void EnsureBar()
    {
        if (barRoot != null) return;
        // Returning here leaves barRoot null, so the next SetVisible(true) tries the build again.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The true argument includes inactive objects in the search.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // The bar is attached to the first of these named elements that exists, and to the
        // document root if none of them does.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "wirereveal-options";
        // The full-width row ignores the pointer, so clicks beside the panel pass through to what
        // is underneath. The panel and its controls keep their own picking.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 10; panel.style.paddingRight = 10;
        panel.style.paddingTop = 5;   panel.style.paddingBottom = 5;
        panel.style.height = 48;
        panel.style.backgroundColor = new StyleColor(new Color(0.05f, 0.07f, 0.09f, 0.92f));
        panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius = 10;
        panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 10;
        Color edge = new Color(1, 1, 1, 0.14f);
        panel.style.borderTopWidth = panel.style.borderBottomWidth = panel.style.borderLeftWidth = panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = panel.style.borderBottomColor = panel.style.borderLeftColor = panel.style.borderRightColor = edge;

        panel.Add(BarLabel("Mode", 0));
        // The chosen string is turned into a bool, so "reveal" gives SetRevealMode(true) and
        // "hide" gives false. Nothing is sent while tool is null.
        modeSeg = new SegmentedControl(theme) { autoWidth = true, onChange = v => { if (tool != null) tool.SetRevealMode(v == ModeReveal); } };
        // The control starts on Hide only when a tool exists with revealMode false. Otherwise,
        // including when there is no tool, it starts on Reveal.
        panel.Add(modeSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = ModeReveal, label = "Reveal", tooltip = "Brushing shows the wireframe of the faces under the brush. Hold Shift to brush it away instead." },
            new SegmentedControl.Option { value = ModeHide,   label = "Hide",   tooltip = "Brushing takes the wireframe away again. Hold Shift to reveal instead." },
        }, tool != null && !tool.revealMode ? ModeHide : ModeReveal));

        panel.Add(BarLabel("Reach", 14));
        reachSeg = new SegmentedControl(theme) { autoWidth = true, onChange = v => { if (tool != null) tool.SetFrontOnly(v == ReachFront); } };
        // The control starts on Front unless a tool exists with frontOnly false.
        panel.Add(reachSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = ReachFront, label = "Front", tooltip = "Only the surface facing you, no deeper than where the cursor hits plus half the brush. The back of a thin part is left alone." },
            new SegmentedControl.Option { value = ReachAll,   label = "All",   tooltip = "Every face inside the brush sphere - front, back and through the model." },
        }, tool != null && !tool.frontOnly ? ReachAll : ReachFront));

        panel.Add(BarLabel("Show", 14));
        showSeg = new SegmentedControl(theme) { autoWidth = true, onChange = v => { if (tool != null) tool.SetShowAlways(v == ShowAlways); } };
        // With no tool this starts on Always, because only a tool whose showAlways is false
        // selects Here.
        panel.Add(showSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = ShowHere,   label = "Here",   tooltip = "The revealed wire shows only while Wire Reveal is the picked tool." },
            new SegmentedControl.Option { value = ShowAlways, label = "Always", tooltip = "The revealed wire stays on the model while you use every other tool, so you can paint against it. Clear takes it off." },
        }, tool != null && !tool.showAlways ? ShowHere : ShowAlways));

        panel.Add(BarLabel("Wire", 14));
        wireSeg = new SegmentedControl(theme) { autoWidth = true, onChange = v => { if (tool != null) tool.SetColorWire(v == WireColor); } };
        // Color is selected only when a tool exists with colorWire true. A missing tool gives
        // Plain.
        panel.Add(wireSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = WirePlain, label = "Plain", tooltip = "Every revealed edge in one color - the wireframe color from Settings." },
            new SegmentedControl.Option { value = WireColor, label = "Color", tooltip = "Color by face: triangles red, quads light blue, n-gons purple - the same colors as Color Wireframe." },
        }, tool != null && tool.colorWire ? WireColor : WirePlain));

        Button clear = new Button();
        clear.text = "Clear";
        clear.tooltip = "Take every revealed wire off the model.";
        clear.AddToClassList("tbtn");
        clear.AddToClassList("tbtn-edged");
        clear.style.height = 28;
        clear.style.marginLeft = 14;
        clear.style.marginRight = 0;
        // The handler checks tool when clicked, not when the bar is built, so a tool assigned
        // later is still reached.
        clear.clicked += () => { if (tool != null) tool.ClearReveal(); };
        panel.Add(clear);

        barRoot.Add(panel);
        host.Add(barRoot);
        // The bar is added hidden. SetVisible is what shows it.
        barRoot.style.display = DisplayStyle.None;
    }

    private static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    /// <summary>
    /// The first label gets a left margin of 0 and the rest get 14, which spaces the groups apart.
    /// Labels ignore the pointer.
    /// </summary>
    private Label BarLabel(string text, float marginLeft)
    {
        Label l = new Label(text);
        l.style.color = BarText;
        l.style.unityTextAlign = TextAnchor.MiddleLeft;
        l.style.marginRight = 6;
        l.style.marginLeft = marginLeft;
        l.pickingMode = PickingMode.Ignore;
        return l;
    }

    private void OnDestroy()
    {
        // Detaching the bar keeps it from staying in the document after this component is gone.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    // ------------------------------------------------------------------
    // The activator-button icon.
    // ------------------------------------------------------------------

    private static Texture2D iconFallback;

    /// Loads "Icons/wirereveal" from Resources. Falls back to a drawn
    /// wireframe icon when the asset is missing.
    public static Texture2D WireRevealIcon()
    {
        // Resources is checked on every call, so a real asset always wins over the cached drawing.
        Texture2D t = Resources.Load<Texture2D>("Icons/wirereveal");
        if (t != null) return t;
        // The drawn fallback is cached, so the pixel loops below run once per session.
        if (iconFallback != null) return iconFallback;

        const int size = 64;
        // The pixels are row-major (index y*size+x) and start fully transparent. The drawing
        // helpers only ever raise alpha, always in white.
        Color32[] px = new Color32[size * size];

        // A ring around three horizontal lines joined by diagonals.
        Ring(px, size, 32f, 32f, 26f, 1.4f);
        // Horizontal strokes sit at y 22, 32 and 42, and the middle one is longer (10 to 54,
        // against 14 to 50).
        Line(px, size, 14, 22, 50, 22, 1.1f);
        Line(px, size, 10, 32, 54, 32, 1.1f);
        Line(px, size, 14, 42, 50, 42, 1.1f);
        // Diagonals between the horizontal lines.
        float[] xs = { 14, 26, 38, 50 };
        // Each x draws a diamond. For x=14 the top point is (14,22), the side points are (8,32)
        // and (20,32), and the bottom point is (14,42).
        for (int i = 0; i < xs.Length; i++)
        {
            Line(px, size, xs[i], 22, xs[i] - 6, 32, 1.1f);
            Line(px, size, xs[i], 22, xs[i] + 6, 32, 1.1f);
            Line(px, size, xs[i] - 6, 32, xs[i], 42, 1.1f);
            Line(px, size, xs[i] + 6, 32, xs[i], 42, 1.1f);
        }

        // Circular mask so it reads as a button icon.
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32, 32)) > 28f)
                    px[y * size + x] = new Color32(0, 0, 0, 0);

        // By this point the pixels have been masked to a circle of radius 28 around (32,32). No
        // mipmaps are created, and Apply uploads the pixels.
        iconFallback = new Texture2D(size, size, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }

    private static void Ring(Color32[] px, int size, float cx, float cy, float radius, float halfW)
    {
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // d is the pixel centre's distance from the ring's centre circle, whichever side
                // it lies on.
                float d = Mathf.Abs(Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy)) - radius);
                // This gives the antialiased coverage. With halfW 1.4: d=0 gives 1, d=1.4 gives
                // 0.5, and d=1.9 or more gives 0, so the pixel is skipped.
                float a = Mathf.Clamp01(halfW + 0.5f - d);
                if (a <= 0f) continue;
                int i = y * size + x;
                byte prev = px[i].a;
                // Taking the maximum with the previous alpha lets overlapping strokes merge
                // without adding up past the stronger coverage.
                byte val = (byte)Mathf.RoundToInt(Mathf.Max(prev / 255f, a) * 255f);
                px[i] = new Color32(255, 255, 255, val);
            }
        }
    }

    private static void Line(Color32[] px, int size, float x0, float y0, float x1, float y1, float halfW)
    {
        Vector2 p0 = new Vector2(x0, y0);
        Vector2 d = new Vector2(x1, y1) - p0;
        // The floor avoids a divide by zero. A zero-length segment gets t=0 and draws a dot at p0.
        float len2 = Mathf.Max(0.0001f, d.sqrMagnitude);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                // Clamping the projection to 0..1 picks the nearest point on the segment rather
                // than the infinite line, which rounds the stroke ends.
                float t = Mathf.Clamp01(Vector2.Dot(p - p0, d) / len2);
                float dist = Vector2.Distance(p, p0 + d * t);
                // With halfW 1.1: dist 0 gives alpha 1, dist 1.1 gives 0.5, and dist 1.6 gives 0.
                float a = Mathf.Clamp01(halfW + 0.5f - dist);
                if (a <= 0f) continue;
                int i = y * size + x;
                byte prev = px[i].a;
                byte val = (byte)Mathf.RoundToInt(Mathf.Max(prev / 255f, a) * 255f);
                px[i] = new Color32(255, 255, 255, val);
            }
        }
    }
}
