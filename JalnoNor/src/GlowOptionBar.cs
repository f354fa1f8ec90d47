/*
 * Builds a floating option bar of three percentage chips that read and write the Glow brush's
 * spread, intensity and edge falloff, saving the brush's options on every change. EnsureBar builds
 * it once, on the first SetVisible(true), inside the first named container it finds, and leaves it
 * hidden. SetVisible then switches its display: on show it refreshes the chips' theme and values,
 * and on hide it closes any open popup. Update ticks the chip bar only while the bar's display is
 * Flex. OnDestroy detaches the bar from its host.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Glow tool's option bar: Spread, Glow and Falloff chips built through
/// PopupChipBar, shown while the Glow tool is active.
/// </summary>
public class GlowOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public GlowBrushController glowBrush;

    private VisualElement barRoot;
    private VisualElement panel;
    private PopupChipBar chipBar;
    private VisualElement spreadChip, glowChip, falloffChip;

    /// <summary>Shows or hides the bar. The bar is built on first show.</summary>
    public void SetVisible(bool on)
    {
        // If the document is not ready yet, EnsureBar returns early and barRoot stays null, so a
        // later show tries to build again.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }
        // The chips' getters read the brush live, so refreshing on show makes them match any
        // change made while the bar was hidden.
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    private void Update()
    {
        // Tick the chips while the bar is shown.
        if (chipBar != null && barRoot != null && barRoot.style.display == DisplayStyle.Flex)
            chipBar.Tick(barRoot);
    }

    private void EnsureBar()
    {
        // barRoot is assigned only after the document check passes, which makes this guard the
        // single point that keeps building to one time.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The true argument includes inactive objects in the search; theme may still be null and
        // is passed to PopupChipBar as it is.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Falls back through three named containers to the root itself, so the bar always has a
        // parent.
        VisualElement host = root.Q<VisualElement>("central-tool-settings")
                           ?? root.Q<VisualElement>("viewport-overlay")
                           ?? root.Q<VisualElement>("app")
                           ?? root;

        barRoot = new VisualElement();
        barRoot.name = "glow-options";
        // The full-width row ignores picking, so clicks beside the centred panel reach whatever
        // lies beneath it.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 8f;
        panel.style.paddingRight = 8f;
        panel.style.paddingTop = 5f;
        panel.style.paddingBottom = 5f;
        panel.style.height = 48f;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = 10f;
        panel.style.borderTopRightRadius = 10f;
        panel.style.borderBottomLeftRadius = 10f;
        panel.style.borderBottomRightRadius = 10f;
        Color hairline = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = panel.style.borderBottomWidth =
            panel.style.borderLeftWidth = panel.style.borderRightWidth = 1f;
        panel.style.borderTopColor = panel.style.borderBottomColor =
            panel.style.borderLeftColor = panel.style.borderRightColor = hairline;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 148f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // Each chip maps its 0..1 range straight onto a brush field. With no brush wired, the
        // getter shows 0 and the setter does nothing. The formatter turns 0.356 into
        // RoundToInt(35.6) = 36, shown as "36%".
        spreadChip = chipBar.BuildChip(
            "Spread", 0f, 1f,
            () => glowBrush != null ? glowBrush.glowAmount : 0f,
            v => { if (glowBrush != null) { glowBrush.glowAmount = v; glowBrush.SaveOptions(); } },
            v => Mathf.RoundToInt(v * 100f).ToString() + "%",
            "Glow spreads paint that is already there - paint something first or the brush does nothing. How far the light travels out from the paint it came from. It is measured in TEXELS, not on the model, so a stroke on a densely packed UV chart glows a shorter distance in world terms than the same stroke on a generously packed one - raise it on a dense chart. Low keeps a tight rim right against the edge of the line; high throws a soft wash well past it.");
        // A 0.01 step lines up with the whole-percent labels.
        chipBar.SetChipSnapStep(spreadChip, 0.01f);
        panel.Add(spreadChip);

        glowChip = chipBar.BuildChip(
            "Glow", 0f, 1f,
            () => glowBrush != null ? glowBrush.glowIntensity : 0f,
            v => { if (glowBrush != null) { glowBrush.glowIntensity = v; glowBrush.SaveOptions(); } },
            v => Mathf.RoundToInt(v * 100f).ToString() + "%",
            "How much brighter the dense middle of the paint gets. The brush finds the center by itself - the spine of a line is where the most paint is packed around a pixel - so there is nothing to aim. Hold the brush in one place and the core keeps climbing toward white, which is what a real bloom does; let go before it gets there if you want to keep the hue. With PBR on and the Emit chip lit above 0 it becomes a TRANSFER instead: the color under the brush is copied into Emissive (its own hue, no white), and stroking again boosts it toward full brightness. Glow x Emit sets how much each stroke moves it.");
        chipBar.SetChipSnapStep(glowChip, 0.01f);
        glowChip.style.marginLeft = 8;
        panel.Add(glowChip);

        falloffChip = chipBar.BuildChip(
            "Falloff", 0f, 1f,
            () => glowBrush != null ? glowBrush.glowFalloff : 0f,
            v => { if (glowBrush != null) { glowBrush.glowFalloff = v; glowBrush.SaveOptions(); } },
            v => Mathf.RoundToInt(v * 100f).ToString() + "%",
            "How softly the brush's OWN edge fades, exactly as on the Blur brush. This is not the glow's falloff - it is where the tool stops acting. Keep it high: a glow with a crisp circular edge reads as a stamp rather than as light.");
        chipBar.SetChipSnapStep(falloffChip, 0.01f);
        falloffChip.style.marginLeft = 8;
        panel.Add(falloffChip);

        // Built after all three chips exist.
        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        // The bar starts hidden. SetVisible sets its real display right after EnsureBar returns.
        barRoot.style.display = DisplayStyle.None;
    }

    public void RefreshTheme()
    {
        // Does nothing before the bar's first build.
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    private void OnDestroy()
    {
        // The host belongs to the shared UI document, so the bar is removed explicitly rather than
        // left behind in it.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
