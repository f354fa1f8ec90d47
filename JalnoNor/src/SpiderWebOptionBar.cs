/*
 * Builds a spider-web option bar inside a UIDocument the first time it is shown, then keeps it in
 * step with the tool. SetVisible creates the bar through EnsureBar, and SyncFromTool reads the
 * kind, chip values, Done visibility and More tint from tool.Current and tool.placing. Edits go
 * the other way: the segmented control and the chips call tool.SetKind or tool.Apply with clamped
 * values, and the buttons call Respin, Toggle, DeleteSelected or FinishPlacing. Update runs only
 * while the bar is displayed. A static helper supplies the web icon, drawing and caching a
 * fallback texture when no resource loads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The spiderweb option bar - built at runtime and parented into #central-tool-settings (falling
// back to the viewport overlay, the app root, or the document root). Chips for the numbers, pop-up
// panels for the sliders; the kind buttons and the Respin / More... / trash / Done actions live
// right here.
public class SpiderWebOptionBar : MonoBehaviour
{
    /// <summary>
    /// If this is missing or has no root element, EnsureBar builds nothing, barRoot stays null, and
    /// every method that checks barRoot does nothing.
    /// </summary>
    public UIDocument uiDocument;
    /// <summary>
    /// When not assigned, this is looked up with FindObjectOfType(true), which also searches
    /// inactive objects. Without it, buttons change only their classes, not their inline colours.
    /// </summary>
    public UIThemeController theme;
    public SpiderWebTool tool;
    public SpiderWebOptionsPanel optionsPanel;

    /// <summary>
    /// A null barRoot means the bar is not built yet; the other methods use that as their guard.
    /// </summary>
    VisualElement barRoot, panel;
    PopupChipBar chipBar;
    SegmentedControl kindSeg;
    Button moreBtn, doneBtn;

    /// <summary>
    /// These string keys are the segmented control's values. KindValue and KindOf map them to and
    /// from the tool's int kinds.
    /// </summary>
    const string KOrb = "orb", KCobweb = "cobweb", KStrand = "strand";

    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        // Showing the bar builds it before display is set. If building failed, barRoot is still
        // null and this line is skipped.
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // Hiding closes both pop-ups and returns before any sync, so a hidden bar never reads
            // the tool.
            if (chipBar != null) chipBar.ClosePopup();
            if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close();
            return;
        }
        SyncFromTool();
        if (chipBar != null) chipBar.RefreshTheme();
    }

    // Pull the bar's visuals from the tool's current state (called when the selection or any of
    // its values change underneath the panel, and on open).
    public void SyncFromTool()
    {
        if (barRoot == null || tool == null) return;
        var d = tool.Current;
        if (chipBar != null) chipBar.RefreshValues();
        if (kindSeg != null) kindSeg.SetValue(KindValue(d.kind));
        // Done is visible only while tool.placing is true.
        if (doneBtn != null) doneBtn.style.display = tool.placing ? DisplayStyle.Flex : DisplayStyle.None;
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        SyncToggle(moreBtn, open);
        if (open) optionsPanel.Refresh();
    }

    // A floating pop-up opened on its own (a chip clicked, or the selected-web sync) must not
    // leave its button's accent-fill tint stuck on once the pop-up closes in some other way.
    void Update()
    {
        // This reads back the inline display that SetVisible wrote, so a hidden or unbuilt bar
        // costs nothing per frame.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex) return;
        if (chipBar != null) chipBar.Tick(barRoot);
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        // The button is restyled only when its class state disagrees with the panel's open state,
        // which avoids writing styles every frame.
        if (moreBtn != null && moreBtn.ClassListContains("accent-fill") != open) SyncToggle(moreBtn, open);
    }

    /// <summary>
    /// Turning a toggle on adds the accent classes and also writes inline colours from the theme.
    /// Turning it off removes them and resets the inline colours to StyleKeyword.Null, so the
    /// stylesheet rules apply again.
    /// </summary>
    void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            b.AddToClassList("accent-fill"); b.AddToClassList("accent-fg");
            if (theme != null) { b.style.backgroundColor = theme.GetAccentFill(); b.style.color = theme.GetAccentVivid(); }
        }
        else
        {
            b.RemoveFromClassList("accent-fill"); b.RemoveFromClassList("accent-fg");
            b.style.backgroundColor = StyleKeyword.Null; b.style.color = StyleKeyword.Null;
        }
    }

    void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        VisualElement parent = root.Q("central-tool-settings");
        // The bar is parented to the first element that exists: central-tool-settings, then
        // viewport-overlay, then app, then the root itself.
        if (parent == null) parent = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "spiderweb-options";
        // The full-width row ignores the pointer, so clicks outside the panel reach what lies
        // beneath; the panel and its children still receive clicks.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        StylePanel(panel.style, 0.92f);
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48f;

        kindSeg = new SegmentedControl(theme);
        kindSeg.autoWidth = true;
        // KindOf maps any unrecognised string to 0, the orb kind.
        kindSeg.onChange = v => { if (tool != null) tool.SetKind(KindOf(v)); };
        var kinds = new List<SegmentedControl.Option>();
        kinds.Add(new SegmentedControl.Option { value = KOrb, label = "Orb", tooltip = "ORB: the classic wheel - frame threads between 3 or more dots, radii from the hub, a capture spiral with sticky droplets. For a window, a niche, between a gun barrel and a shoulder plate." });
        kinds.Add(new SegmentedControl.Option { value = KCobweb, label = "Cobweb", tooltip = "COBWEB: the attic tangle round one dot - threads thrown to the surfaces near it, sagging, with dusty sheets between them. A second dot sets its reach; more dots are extra anchors. For corners, under eaves, between pipes." });
        kinds.Add(new SegmentedControl.Option { value = KStrand, label = "Strand", tooltip = "STRAND: one loose thread hanging from a dot, swaying, landing on whatever is under it (or running to a second dot). The loose bits that sell a scene." });
        // The initial selection falls back to kind 0 (orb) when no tool is assigned.
        var kindEl = kindSeg.Build(kinds, KindValue(tool != null ? tool.Current.kind : 0));
        kindEl.style.marginRight = 8f;
        panel.Add(kindEl);
        panel.Add(MakeDivider());

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 112f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        // The density chip spans 0.2 to 4. Its getter falls back to 1 with no tool, and the setter
        // clamps again before Apply. A value of 2 is shown as "2.0x".
        var density = chipBar.BuildChip("Threads:", 0.2f, 4f,
            () => tool != null ? tool.Current.threads : 1f,
            v => { if (tool != null) tool.Apply(delegate (SpiderWebData d) { d.threads = Mathf.Clamp(v, 0.2f, 4f); }); },
            v => v.ToString("0.0") + "x",
            "Density. Orb: more radii and tighter spiral turns. Cobweb: more threads. Strand: how many strands hang from the dot (1 to 4).");
        // Dragged values snap to tenths.
        chipBar.SetChipSnapStep(density, 0.1f);
        density.style.marginRight = 6f;
        panel.Add(density);
        // Sag is stored as 0 to 1 but edited as a percent. A chip value of 35 becomes d.sag = 0.35
        // and is shown as "35%". With no tool the chip shows 15.
        var sag = chipBar.BuildChip("Sag:", 0f, 100f,
            () => tool != null ? tool.Current.sag * 100f : 15f,
            v => { if (tool != null) tool.Apply(delegate (SpiderWebData d) { d.sag = Mathf.Clamp01(v / 100f); }); },
            v => Mathf.RoundToInt(v) + "%",
            "How far the threads bow downward under their own weight. 0 = silk under tension; high = an old, heavy web. Age adds to it.");
        chipBar.SetChipSnapStep(sag, 1f);
        sag.style.marginRight = 8f;
        panel.Add(sag);
        chipBar.EnsurePopup();
        panel.Add(MakeDivider());

        var respin = MakeButton("Respin", "Spin the selected web again a different way: the same dots and settings, a new seed");
        respin.clicked += () => { if (tool != null) tool.Respin(); };
        panel.Add(respin);

        panel.Add(MakeDivider());

        moreBtn = MakeButton("More...", "Age, tears, thickness, tint and dust, each kind's own settings, and Show / Hide - in the right sidebar");
        // Syncing right after Toggle updates the More tint and refreshes the panel in the same
        // click, rather than waiting for the next Update.
        moreBtn.clicked += () => { if (optionsPanel != null) optionsPanel.Toggle(); SyncFromTool(); };
        panel.Add(moreBtn);

        panel.Add(MakeDivider());

        var erase = MakeIconButton("Icons/trash", "Delete the selected web (asks first)");
        erase.clicked += () => { if (tool != null) tool.DeleteSelected(); };
        panel.Add(erase);

        // Shown only while a web is still gaining dots: a clean way to say "this web is finished"
        // (clicking its last dot or pressing Enter also work).
        doneBtn = MakeButton("Done", "Finish placing dots on this web (or click its last dot, or press Enter)");
        // The sync re-reads tool.placing, so Done's visibility follows whatever FinishPlacing
        // left.
        doneBtn.clicked += () => { if (tool != null) tool.FinishPlacing(); SyncFromTool(); };
        doneBtn.style.display = DisplayStyle.None;
        panel.Add(doneBtn);

        barRoot.Add(panel);
        parent.Add(barRoot);
        // The bar is added hidden; SetVisible sets its display right after EnsureBar returns.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// 2 maps to strand and 1 to cobweb. Every other int, including an out-of-range one, maps to
    /// orb.
    /// </summary>
    static string KindValue(int k) { return k == 2 ? KStrand : (k == 1 ? KCobweb : KOrb); }
    static int KindOf(string v) { return v == KCobweb ? 1 : (v == KStrand ? 2 : 0); }

    // Same panel treatment as every other light tool bar.
    static void StylePanel(IStyle ps, float alpha)
    {
        ps.paddingLeft = 8f; ps.paddingRight = 8f; ps.paddingTop = 5f; ps.paddingBottom = 5f;
        // Alpha affects only the background; the border keeps its own fixed alpha.
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        ps.borderTopLeftRadius = ps.borderTopRightRadius = ps.borderBottomLeftRadius = ps.borderBottomRightRadius = 10f;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = ps.borderBottomWidth = ps.borderLeftWidth = ps.borderRightWidth = 1f;
        ps.borderTopColor = ps.borderBottomColor = ps.borderLeftColor = ps.borderRightColor = border;
    }

    // Same compact edged button as the light tools' bars.
    static Button MakeButton(string label, string tooltip)
    {
        var b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 28f;
        b.style.marginLeft = 0f;
        b.style.marginRight = 6f;
        b.style.marginTop = 0f;
        b.style.marginBottom = 0f;
        return b;
    }

    static Button MakeIconButton(string iconResource, string tooltip)
    {
        // The label is empty and the padding is zeroed, so the 16 px icon sits centred in a 30 px
        // wide button.
        var b = MakeButton("", tooltip);
        b.style.width = 30f;
        b.style.minWidth = 30f;
        b.style.paddingLeft = 0f;
        b.style.paddingRight = 0f;
        b.style.paddingTop = 0f;
        b.style.paddingBottom = 0f;
        b.style.flexDirection = FlexDirection.Row;
        b.style.alignItems = Align.Center;
        b.style.justifyContent = Justify.Center;
        var icon = new Image();
        icon.pickingMode = PickingMode.Ignore;
        // If the resource is missing, the Image has no texture and the button appears blank.
        icon.image = Resources.Load<Texture2D>(iconResource);
        icon.scaleMode = ScaleMode.ScaleToFit;
        icon.tintColor = new Color(0.86f, 0.88f, 0.92f, 1f);
        icon.style.width = 16f;
        icon.style.height = 16f;
        icon.style.flexShrink = 0f;
        icon.style.flexGrow = 0f;
        b.Add(icon);
        return b;
    }

    static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                width = 1f, height = 22f,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                marginLeft = 2f, marginRight = 8f
            }
        };
    }

    // The web glyph for the tool button: the PNG from Resources if present, else one drawn
    // procedurally - a quarter web of radii from a corner hub (the outer two thicker, as the
    // frame) plus a few sagging spiral turns, in white on a transparent background.
    public static Texture2D SpiderWebIcon()
    {
        // The lookup order is the Resources PNG, then the cached fallback, then a fresh drawing.
        var tex = Resources.Load<Texture2D>("Icons/spiderweb");
        if (tex != null) return tex;
        if (iconFallback != null) return iconFallback;
        const int size = 64;
        var px = new Color32[size * size];
        // Line flips y and SetPixels32 fills rows from the bottom, so a hub at y = 10 lands near
        // the top-left of the image.
        Vector2 hub = new Vector2(10f, 10f);
        // Seven radii are drawn at 15-degree steps across a quarter circle, each 50 px long, so
        // rims stay inside 64 px. The first and last use halfW 1, a 3 px wide brush.
        for (int i = 0; i <= 6; i++)
        {
            float a = i / 6f * Mathf.PI * 0.5f;
            Vector2 rim = hub + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 50f;
            Line(px, size, hub, rim, i == 0 || i == 6 ? 1 : 0);
        }
        for (int k = 1; k <= 4; k++)
        {
            // The four turns have radii 19.5, 30, 40.5 and 51 px.
            float rr = 9f + k * 10.5f;
            Vector2 prev = Vector2.zero;
            const int segs = 36;
            for (int s = 0; s <= segs; s++)
            {
                float t = s / (float)segs;
                float a = t * Mathf.PI * 0.5f;
                // |sin(6πt)| is zero at t = i/6, exactly on each radius, and peaks at 1.6 px
                // between radii. Each turn therefore dips toward the hub between the threads.
                float sag = Mathf.Abs(Mathf.Sin(t * 6f * Mathf.PI)) * 1.6f;
                Vector2 rp = hub + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (rr - sag);
                if (s > 0) Line(px, size, prev, rp, 0);
                prev = rp;
            }
        }
        // The texture is built without mipmaps and kept in a static field, so the drawing happens
        // at most once while the static holds it.
        iconFallback = new Texture2D(size, size, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }
    static Texture2D iconFallback;

    /// <summary>
    /// Line rounds both ends to pixels and takes as many steps as the larger of |dx| and |dy|. For
    /// (10,10) to (60,10) that is 50 steps, covering x = 10 to 60. Max(1, steps) keeps a
    /// zero-length line from dividing by zero.
    /// </summary>
    static void Line(Color32[] px, int size, Vector2 p0, Vector2 p1, int halfW)
    {
        int x0 = Mathf.RoundToInt(p0.x), y0 = Mathf.RoundToInt(p0.y);
        int x1 = Mathf.RoundToInt(p1.x), y1 = Mathf.RoundToInt(p1.y);
        int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
        for (int i = 0; i <= steps; i++)
        {
            int x = x0 + (x1 - x0) * i / Mathf.Max(1, steps);
            int y = y0 + (y1 - y0) * i / Mathf.Max(1, steps);
            for (int oy = -halfW; oy <= halfW; oy++)
                for (int ox = -halfW; ox <= halfW; ox++)
                {
                    int cx = x + ox, cy = y + oy;
                    // Pixels of the (2·halfW+1)-square brush that fall off the canvas are skipped
                    // rather than wrapped.
                    if (cx < 0 || cx >= size || cy < 0 || cy >= size) continue;
                    px[(size - 1 - cy) * size + cx] = new Color32(255, 255, 255, 255);
                }
        }
    }

    void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        // The built row is removed from whichever parent EnsureBar chose, so it does not outlive
        // this component.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
