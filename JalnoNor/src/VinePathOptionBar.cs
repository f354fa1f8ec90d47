/*
 * Builds and runs the vine tool's floating settings bar in a UI Toolkit document. The bar is built
 * lazily, once, on the first SetVisible(true), and attaches to the first host element it finds.
 * Every control forwards to the shared VinePathTool, and SyncFromTool pulls the tool's current
 * settings back into the chips, swatches, Done button and More... toggle. Update keeps the More...
 * highlight in step with the options panel, however that panel was opened or closed. VinePathIcon
 * is a separate static helper: it loads an icon resource or draws a white line-art vine into a
 * cached 64x64 texture.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The vine tool's bar. A single panel with the vine's settings: Regrow, Length and Thick,
/// the stem and leaf color swatches (each opens the color picker), the More... toggle that
/// opens or closes the options panel, the trash button (handled by VinePathTool), and Done
/// while the dots are still being placed. Built once in code.
/// </summary>
public class VinePathOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public VinePathTool tool;
    public VinePathOptionsPanel optionsPanel;

    /// <summary>
    /// When true, showing the bar also opens the options panel. Hiding the bar closes that panel
    /// either way.
    /// </summary>
    public bool autoOpenOptions = true;

    // UI (built once)
    VisualElement barRoot, panel;
    PopupChipBar chipBar;
    Button moreBtn, doneBtn, stemBtn, leafBtn;
    /// <summary>
    /// Shared by every instance, so the procedural icon is drawn at most once per run.
    /// </summary>
    static Texture2D iconFallback;

    public void SetVisible(bool on)
    {
        // The bar is built only when it is first shown. If the UIDocument or its root is not ready
        // yet, barRoot stays null and every later step here skips itself.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on && chipBar != null) chipBar.ClosePopup();
        if (!on)
        {
            if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close();
        }
        else
        {
            // The panel is opened before SyncFromTool so that the sync sees it open, highlights
            // More... and calls Refresh on it.
            if (autoOpenOptions && optionsPanel != null) optionsPanel.Open();
            SyncFromTool();
            if (chipBar != null) chipBar.RefreshTheme();
        }
    }

    /// <summary>Refreshes the bar from the tool's settings (called when a vine is selected/deselected).</summary>
    public void SyncFromTool()
    {
        if (barRoot == null || tool == null) return;
        VinePathData d = tool.Current;
        if (chipBar != null) chipBar.RefreshValues();
        // The alpha is forced to 1 so the swatch shows a fully opaque color whatever alpha the
        // stored color has.
        if (stemBtn != null) stemBtn.style.backgroundColor = new Color(d.stemColor.r, d.stemColor.g, d.stemColor.b, 1f);
        if (leafBtn != null) leafBtn.style.backgroundColor = new Color(d.leafColor.r, d.leafColor.g, d.leafColor.b, 1f);
        // Done is shown only while the tool is still placing dots.
        if (doneBtn != null) doneBtn.style.display = tool.placing ? DisplayStyle.Flex : DisplayStyle.None;
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        SyncToggle(moreBtn, open);
        if (open) optionsPanel.Refresh();
    }

    void Update()
    {
        // Nothing runs while the bar is hidden or not yet built.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex) return;
        if (chipBar != null) chipBar.Tick(barRoot);
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        // The toggle is re-synced only when its accent class disagrees with the panel's state.
        // This catches the panel being opened or closed somewhere other than the More... button,
        // without restyling the button every frame.
        if (moreBtn != null && moreBtn.ClassListContains("accent-fill") != open) SyncToggle(moreBtn, open);
    }

    // -------- theming ------------------------------------------------------------------------
    void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // Looked up lazily, including inactive objects, in case no theme was assigned in the
        // Inspector.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            // On, the button gets both the accent classes and inline colors from the theme. The
            // inline colors are set only when a theme was found.
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            if (theme != null) { b.style.backgroundColor = theme.GetAccentFill(); b.style.color = theme.GetAccentVivid(); }
        }
        else
        {
            b.RemoveFromClassList("accent-fill");
            b.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null removes the inline colors so the stylesheet's own look returns.
            b.style.backgroundColor = new StyleColor(StyleKeyword.Null);
            b.style.color = new StyleColor(StyleKeyword.Null);
        }
    }

    // -------- UI construction ------------------------------------------------------------------

    void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;
        // The host is the first of these that exists: "central-tool-settings", "viewport-overlay",
        // "app", or the document root itself.
        VisualElement host = root.Q("central-tool-settings")
            ?? (root.Q("viewport-overlay") ?? (root.Q("app") ?? root));

        barRoot = new VisualElement();
        barRoot.name = "vinepath-options";
        // The full-width row lets clicks pass through. Only the panel and its buttons inside it
        // catch the pointer.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        StylePanel(panel.style, 0.92f);
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48;

        Button regrowBtn = MakeButton("Regrow", "Grow the selected vine again a different way: the same path and settings, a new seed");
        regrowBtn.clicked += () => { if (tool != null) tool.Regrow(); };
        panel.Add(regrowBtn);

        panel.Add(MakeDivider());

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 112f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        // The chip works in percent from 20 to 400, and the tool stores a fraction. For example, a
        // chip value of 150 is saved as length 1.5. The clamp to 0.05..8 keeps the stored value
        // within 5%..800% even if a value arrives outside the chip's range.
        VisualElement lengthChip = chipBar.BuildChip("Length:", 20f, 400f,
            () => tool != null ? tool.Current.length * 100f : 130f,
            v => { if (tool != null) tool.Apply(d => d.length = Mathf.Clamp(v / 100f, 0.05f, 8f)); },
            v => Mathf.RoundToInt(v) + "%",
            "How long the main stem grows, as a percent of the path's length. Over 100% the vine carries on past the last dot, on its own.");
        chipBar.SetChipSnapStep(lengthChip, 5f);
        lengthChip.style.marginRight = 6;
        panel.Add(lengthChip);

        // The chip runs from 0.1% to 4%, which is stored as 0.001 to 0.04. For example, 0.5
        // becomes 0.005. The clamp to 0.0005..0.1 is wider than the chip's own range.
        VisualElement thicknessChip = chipBar.BuildChip("Thick:", 0.1f, 4f,
            () => tool != null ? tool.Current.thickness * 100f : 0.82f,
            v => { if (tool != null) tool.Apply(d => d.thickness = Mathf.Clamp(v / 100f, 0.0005f, 0.1f)); },
            v => v.ToString("0.00") + "%",
            "Stem thickness at the root, as a percent of the model's size. Stems taper to a whip at the tip; branches start thinner.");
        chipBar.SetChipSnapStep(thicknessChip, 0.05f);
        thicknessChip.style.marginRight = 8;
        panel.Add(thicknessChip);
        // This is called only after both chips have been built on chipBar.
        chipBar.EnsurePopup();

        panel.Add(MakeDivider());

        // color swatches: click to open the color picker
        stemBtn = MakeSwatch("Stem color. Click to open the color picker; the colors picked next recolor the stems.");
        // The stem swatch passes 1 to OpenColorPicker and the leaf swatch passes 2. Per the
        // tooltips, this selects which part the next picked colors recolor.
        stemBtn.clicked += () => { if (tool != null) tool.OpenColorPicker(1); };
        panel.Add(stemBtn);
        leafBtn = MakeSwatch("Leaf color. Click to open the color picker; the colors picked next recolor the leaves.");
        leafBtn.clicked += () => { if (tool != null) tool.OpenColorPicker(2); };
        panel.Add(leafBtn);

        panel.Add(MakeDivider());

        moreBtn = MakeButton("More...", "Show or hide the rest of the vine's settings (opacity, overlay, reverse, growth, foliage, output, paint, mesh) in the right sidebar. It opens by itself when the tool comes up.");
        // Syncing right after the toggle updates the button's highlight and the panel's contents
        // at once, instead of waiting for Update to notice the change.
        moreBtn.clicked += () => { if (optionsPanel != null) optionsPanel.Toggle(); SyncFromTool(); };
        panel.Add(moreBtn);

        panel.Add(MakeDivider());

        Button delBtn = MakeIconButton("Icons/trash", "Delete the selected vine and its layers in every channel (asks first)");
        delBtn.clicked += () => { if (tool != null) tool.DeleteSelected(); };
        panel.Add(delBtn);

        doneBtn = MakeButton("Done", "Finish placing dots on this vine's path (or click its last dot, or press Enter)");
        doneBtn.clicked += () => { if (tool != null) tool.FinishPlacing(); SyncFromTool(); };
        doneBtn.style.display = DisplayStyle.None;
        panel.Add(doneBtn);

        barRoot.Add(panel);
        host.Add(barRoot);
        // The bar is added hidden. SetVisible, which called EnsureBar, sets display afterwards.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Applies the shared dark rounded panel look with a thin translucent white border. The alpha
    /// argument sets the background's opacity.
    /// </summary>
    static void StylePanel(IStyle ps, float alpha)
    {
        ps.paddingLeft = 8;
        ps.paddingRight = 8;
        ps.paddingTop = 5;
        ps.paddingBottom = 5;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        ps.borderTopLeftRadius = 10;
        ps.borderTopRightRadius = 10;
        ps.borderBottomLeftRadius = 10;
        ps.borderBottomRightRadius = 10;
        Color line = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = 1f; ps.borderBottomWidth = 1f; ps.borderLeftWidth = 1f; ps.borderRightWidth = 1f;
        ps.borderTopColor = line; ps.borderBottomColor = line; ps.borderLeftColor = line; ps.borderRightColor = line;
    }

    /// <summary>
    /// A text-less square button whose background color is filled in by SyncFromTool.
    /// </summary>
    static Button MakeSwatch(string tooltip)
    {
        Button b = new Button { tooltip = tooltip };
        IStyle s = b.style;
        s.width = 28;
        s.height = 28;
        s.marginLeft = 0;
        s.marginRight = 8;
        s.marginTop = 0;
        s.marginBottom = 0;
        s.borderTopLeftRadius = 6;
        s.borderTopRightRadius = 6;
        s.borderBottomLeftRadius = 6;
        s.borderBottomRightRadius = 6;
        Color line = new Color(1f, 1f, 1f, 0.35f);
        s.borderTopWidth = 1f; s.borderBottomWidth = 1f; s.borderLeftWidth = 1f; s.borderRightWidth = 1f;
        s.borderTopColor = line; s.borderBottomColor = line; s.borderLeftColor = line; s.borderRightColor = line;
        return b;
    }

    /// <summary>
    /// A text button styled by the "tbtn" classes, with a fixed 28px height and a 6px right gap.
    /// </summary>
    static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button { text = label, tooltip = tooltip };
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        IStyle s = b.style;
        s.height = 28;
        s.marginLeft = 0;
        s.marginRight = 6;
        s.marginTop = 0;
        s.marginBottom = 0;
        return b;
    }

    /// <summary>A button showing a tinted icon (no text).</summary>
    static Button MakeIconButton(string iconResource, string tooltip)
    {
        // The icon button reuses MakeButton's classes, then gets narrowed and its padding removed
        // so the 16px image sits centered.
        Button b = MakeButton("", tooltip);
        IStyle s = b.style;
        s.width = 30;
        s.minWidth = 30;
        s.paddingLeft = 0; s.paddingRight = 0; s.paddingTop = 0; s.paddingBottom = 0;
        s.flexDirection = FlexDirection.Row;
        s.alignItems = Align.Center;
        s.justifyContent = Justify.Center;
        Image img = new Image
        {
            pickingMode = PickingMode.Ignore,
            image = Resources.Load<Texture2D>(iconResource),
            scaleMode = ScaleMode.ScaleToFit,
            tintColor = new Color(0.86f, 0.88f, 0.92f, 1f)
        };
        img.style.width = 16;
        img.style.height = 16;
        img.style.flexShrink = 0;
        img.style.flexGrow = 0;
        b.Add(img);
        return b;
    }

    /// <summary>
    /// A thin vertical separator that does not catch the pointer.
    /// </summary>
    static VisualElement MakeDivider()
    {
        VisualElement line = new VisualElement { pickingMode = PickingMode.Ignore };
        IStyle s = line.style;
        s.width = 1;
        s.height = 22;
        s.backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        s.marginLeft = 2;
        s.marginRight = 8;
        return line;
    }

    /// <summary>The procedural icon drawn when the Icons/vinepath resource is missing: a vine curling
    /// up a stem with leaves.</summary>
    public static Texture2D VinePathIcon()
    {
        // A real resource takes priority over the drawn icon. The drawn icon is cached, so it is
        // made only once.
        Texture2D loaded = Resources.Load<Texture2D>("Icons/vinepath");
        if (loaded != null) return loaded;
        if (iconFallback != null) return iconFallback;
        const int size = 64;
        // Color32 defaults to (0,0,0,0), so every pixel that is not drawn on stays fully
        // transparent.
        Color32[] px = new Color32[size * size];

        // a stem, curling as it rises, sampled along its length
        Vector2 last = Vector2.zero;
        const int steps = 60;
        // There are 61 samples joined by 60 segments. The base moves from (14,56) up toward y 12
        // and right toward x 44. The sine terms add the wobble, and halfW 1 gives the stem a
        // 3-pixel width.
        for (int i = 0; i <= steps; i++)
        {
            float t = i / (float)steps;
            float x = 14f + t * 30f + Mathf.Sin(t * Mathf.PI * 2.2f) * 7f;
            float y = 56f - t * 44f + Mathf.Sin(t * Mathf.PI * 1.3f) * 4f;
            Vector2 pt = new Vector2(x, y);
            if (i > 0) Line(px, size, last, pt, 1);
            last = pt;
        }
        // a curl at the tip
        Vector2 front = last;
        Vector2 tip = front;
        {
            const int coils = 26;
            for (int i = 1; i <= coils; i++)
            {
                float t = i / (float)coils * Mathf.PI * 2.6f;
                // The radius shrinks from about 6.8 at the first coil to about 1.65 at the last (7
                // × 8/34), so the curl tightens inward.
                float r = 7f * (1f - i / (float)(coils + 8));
                // The x offset reduces to r(1 − cos t). It is zero at t = 0, so the curl starts
                // exactly at the stem's tip. t sweeps 2.6π, about 1.3 turns.
                Vector2 nt = front + new Vector2(6f - Mathf.Cos(t) * r - (6f - r), Mathf.Sin(t) * r);
                Line(px, size, tip, nt, 0);
                tip = nt;
            }
        }

        // two leaves
        Leaf(px, size, new Vector2(24f, 40f), new Vector2(8f, 30f));
        Leaf(px, size, new Vector2(33f, 27f), new Vector2(52f, 30f));

        iconFallback = new Texture2D(size, size, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }

    static void Leaf(Color32[] px, int size, Vector2 a, Vector2 b)
    {
        Vector2 dir = b - a;
        // The side vector is perpendicular to the midrib, with length 0.32 × the leaf's length. It
        // sets the leaf's half-width at its widest point.
        Vector2 side = new Vector2(-dir.y, dir.x).normalized * (dir.magnitude * 0.32f);
        Vector2 prevUp = a, prevDn = a;
        const int steps = 12;
        for (int i = 1; i <= steps; i++)
        {
            float t = i / (float)steps;
            // sin(πt) is 0 at both ends and 1 at the middle. The two outlines therefore start at
            // a, bulge out most halfway along, and meet again at b.
            float bulge = Mathf.Sin(t * Mathf.PI);
            Vector2 mid = a + dir * t;
            Vector2 up = mid + side * bulge;
            Vector2 dn = mid - side * bulge;
            Line(px, size, prevUp, up, 0);
            Line(px, size, prevDn, dn, 0);
            prevUp = up;
            prevDn = dn;
        }
        // The midrib is drawn straight from a to b.
        Line(px, size, a, b, 0);
    }

    static void Line(Color32[] px, int size, Vector2 p0, Vector2 p1, int halfW)
    {
        int x0 = Mathf.RoundToInt(p0.x), y0 = Mathf.RoundToInt(p0.y);
        int x1 = Mathf.RoundToInt(p1.x), y1 = Mathf.RoundToInt(p1.y);
        // The step count equals the longer axis span, so no pixel gaps appear along the line. For
        // example, from (0,0) to (3,1): n = 3, and integer division gives (0,0), (1,0), (2,0),
        // (3,1).
        int n = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
        for (int i = 0; i <= n; i++)
        {
            // Max(1, n) avoids division by zero when both ends round to the same pixel. In that
            // case only one point is stamped.
            int cx = x0 + (x1 - x0) * i / Mathf.Max(1, n);
            int cy = y0 + (y1 - y0) * i / Mathf.Max(1, n);
            // Each point stamps a square of (2·halfW+1)² pixels, which is 1 pixel for halfW 0 and
            // 3x3 for halfW 1.
            for (int oy = -halfW; oy <= halfW; oy++)
            for (int ox = -halfW; ox <= halfW; ox++)
            {
                int px_ = cx + ox, py_ = cy + oy;
                // Any stamp that falls outside the texture is skipped instead of wrapping into a
                // neighboring row.
                if (px_ < 0 || px_ >= size || py_ < 0 || py_ >= size) continue;
                // Drawing coordinates have y growing downward, but SetPixels32 fills from the
                // bottom row up, so the row is flipped.
                px[(size - 1 - py_) * size + px_] = new Color32(255, 255, 255, 255);
            }
        }
    }

    void OnDestroy()
    {
        // The bar lives in the UIDocument's tree, not under this GameObject. Both the popup and
        // the bar are removed explicitly so nothing is left on screen after this component is
        // destroyed.
        if (chipBar != null) chipBar.ClosePopup();
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
