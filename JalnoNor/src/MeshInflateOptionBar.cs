/*
 * Builds, on first show, a centred option strip under the UI document's root. It holds a title,
 * two percentage chips (strength and relax), a Front/All segmented choice and a Keep Borders
 * checkbox. Every control writes straight into the linked MeshInflateTool through its setters, and
 * SyncFromTool pulls the tool's values back into the controls. SetVisible drives the lifecycle:
 * showing builds the strip if needed, then resyncs and refreshes the chips, while hiding closes
 * any open chip popup. When no icon resource loads, BuildUpIcon draws a fallback icon in code and
 * caches it in a static field.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class MeshInflateOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public MeshInflateTool tool;
    
    /// <summary>
    /// Segment values for the Reach control. Only ReachFront turns front-only on, so any other
    /// value means all.
    /// </summary>
    public const string ReachAll = "all";
    public const string ReachFront = "front";
    
    private static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);
    
    private VisualElement barRoot;
    private VisualElement panel;
    private SegmentedControl reachSeg;
    private Toggle bordersToggle;
    private PopupChipBar chipBar;
    /// <summary>
    /// True only when showing was asked for and the strip exists, so Update never ticks a bar that
    /// failed to build.
    /// </summary>
    private bool shown;
    /// <summary>
    /// Generated icon, kept so later BuildUpIcon calls return it instead of drawing it again.
    /// </summary>
    private static Texture2D iconFallback;
    
    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        // If EnsureBar bailed out (no document or root yet), shown stays false and the next
        // SetVisible(true) tries to build again.
        shown = on && barRoot != null;
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Resync runs on every show because the tool's values can change while the strip is
        // hidden.
        if (on) { SyncFromTool(); if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); } }
        else if (chipBar != null) chipBar.ClosePopup();
    }
    
    private void Update()
    {
        if (shown && chipBar != null) chipBar.Tick(barRoot);
    }
    
    public void SyncFromTool()
    {
        if (tool == null) return;
        if (reachSeg != null) reachSeg.SetValue(tool.frontOnly ? ReachFront : ReachAll);
        CheckboxToggle.Set(bordersToggle, tool.pinBorders, theme);
        if (chipBar != null) chipBar.RefreshValues();
    }
    
    private void EnsureBar()
    {
        // This guard lets EnsureBar be called on every show, while the strip is built only once.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        var root = uiDocument.rootVisualElement;
        // Uses the first named container that exists, checked in this order, and falls back to the
        // document root itself.
        var parent = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        barRoot = new VisualElement { name = "buildup-options" };
        // The full-width row ignores the pointer, so clicks on its empty sides reach what lies
        // beneath.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;
        
        panel = SculptBarPanel.Build();
        
        var lbl = new Label("Build Up");
        lbl.pickingMode = PickingMode.Ignore;
        lbl.style.color = BarText;
        lbl.style.unityFontStyleAndWeight = FontStyle.Bold;
        lbl.style.unityTextAlign = TextAnchor.MiddleLeft;
        lbl.style.marginLeft = 2;
        lbl.style.marginRight = 4;
        panel.Add(lbl);
        
        // Compact chips: the build-up strength, then the relax mix.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.compactChip = true;
        chipBar.useValueBar = true;
        chipBar.compactPaddingLeft = 6f;
        chipBar.compactPaddingRight = 7f;
        // The chip works in percent: tool min/max 0.05..1.0 become 5..100. Without a tool the same
        // 5..100 range is used and the getter shows 40.
        var strengthLo = tool != null ? tool.minStrength * 100f : 5f;
        var strengthHi = tool != null ? tool.maxStrength * 100f : 100f;
        // The setter rounds to a whole percent before dividing: 37.6 becomes 38, which becomes
        // 0.38. SetStrength then rounds and clamps again on its own.
        var strengthChip = chipBar.BuildChip("Strength:", strengthLo, strengthHi,
            () => tool != null ? tool.strength * 100f : 40f,
            v => { if (tool != null) tool.SetStrength(Mathf.Round(v) / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "Strength: how far the surface at the centre of the brush moves out each dab (less toward the edge). Hold still to keep building; low = fine control. Ctrl at the press shrinks instead. Remembered.");

        // A step of 1 keeps the dragged value on whole percents, which matches the rounding in the
        // setter.
        chipBar.SetChipSnapStep(strengthChip, 1f);
        strengthChip.style.marginLeft = 12f;
        panel.Add(strengthChip);
        var relaxChip = chipBar.BuildChip("Relax:", 0f, 100f,
            () => tool != null ? tool.relax * 100f : 25f,
            v => { if (tool != null) tool.SetRelax(Mathf.Round(v) / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "Relax: a little Smooth mixed into every dab, so scan noise does not grow into spikes as the surface builds up. 0 = pure push along the normals. Remembered.");

        chipBar.SetChipSnapStep(relaxChip, 1f);
        relaxChip.style.marginLeft = 8f;
        panel.Add(relaxChip);
        
        var reachLbl = new Label("Reach");
        reachLbl.style.color = BarText;
        reachLbl.style.unityTextAlign = TextAnchor.MiddleLeft;
        reachLbl.style.marginLeft = 14;
        reachLbl.style.marginRight = 6;
        reachLbl.pickingMode = PickingMode.Ignore;
        panel.Add(reachLbl);
        reachSeg = new SegmentedControl(theme);
        reachSeg.autoWidth = true;
        // Segment changes go straight to the tool, which stores them in PlayerPrefs.
        reachSeg.onChange = v => { if (tool != null) tool.SetFrontOnly(v == ReachFront); };
        var reachOpts = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = ReachFront, label = "Front", tooltip = "Only the surface facing you grows. The back of a thin part is left alone (it will bulge toward you)." },
            new SegmentedControl.Option { value = ReachAll, label = "All", tooltip = "Every point of the part inside the brush sphere grows out along its own normal - front and back - so a thin leg gets fatter all the way round. Make the brush wider than the part." }
        };
        // The initial selection comes from the tool and falls back to All when no tool is linked.
        panel.Add(reachSeg.Build(reachOpts, tool != null && tool.frontOnly ? ReachFront : ReachAll));
        
        bordersToggle = new Toggle();
        bordersToggle.text = "Keep Borders";
        bordersToggle.tooltip = "Keep Borders: open edges, holes and the lines where one part meets another stay where they are, so building up never tears a seam open.";
        bordersToggle.style.marginLeft = 14;
        bordersToggle.style.color = BarText;
        CheckboxToggle.Attach(bordersToggle, theme);
        // Only user changes need to reach the tool. SyncFromTool sets the checkbox through
        // CheckboxToggle.Set.
        bordersToggle.RegisterValueChangedCallback(evt => { if (tool != null) tool.SetPinBorders(evt.newValue); });
        panel.Add(bordersToggle);
        chipBar.EnsurePopup();
        
        barRoot.Add(panel);
        parent.Add(barRoot);
        // The strip starts hidden. SetVisible sets the real display right after EnsureBar returns.
        barRoot.style.display = DisplayStyle.None;
    }
    
    private void OnDestroy()
    {
        // Detaches the strip from whichever container EnsureBar picked, so it does not outlive
        // this component.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
    
    public static Texture2D BuildUpIcon()
    {
        // A loaded resource icon wins, and the generated icon is used only when it is missing.
        var tex = Resources.Load<Texture2D>("Icons/buildup");
        if (tex != null) return tex;
        if (iconFallback != null) return iconFallback;
        // A 64×64 pixel buffer that the painter calls draw into and Finish turns into a texture.
        var px = new Color32[64 * 64];
        // Two curves on each side, mirrored about the centre: the inner (thin) outline and the
        // outer (thick) one, with arrows pointing outward to both sides.
        float[] ys = {6f, 18f, 32f, 46f, 58f};
        float[] innerX = {22f, 27f, 29f, 27f, 22f};
        float[] outerX = {18f, 16f, 15f, 16f, 18f};
        float[] innerXMirror = new float[5];
        float[] outerXMirror = new float[5];
        // Mirrors about x = 32 by taking 64 − x. For example, inner 22 becomes 42 and outer 15
        // becomes 49, while the y values are shared.
        for (int i = 0; i < 5; i++) { innerXMirror[i] = 64f - innerX[i]; outerXMirror[i] = 64f - outerX[i]; }
        
        // The last argument is 0.9 for the thin inner pair and 1.6 for the thick outer pair.
        SculptIconPainter.Poly(px, innerX, ys, 0.9f);
        SculptIconPainter.Poly(px, innerXMirror, ys, 0.9f);
        SculptIconPainter.Poly(px, outerX, ys, 1.6f);
        SculptIconPainter.Poly(px, outerXMirror, ys, 1.6f);
        // The push: an arrow to the left and one to the right.
        SculptIconPainter.Line(px, 26f, 32f, 4f, 32f, 1.3f);
        // Arrowhead strokes go from the left tip at (4, 32) back to (9, 37) and (9, 27). The right
        // arrow repeats this about x = 60.
        SculptIconPainter.Line(px, 4f, 32f, 9f, 37f, 1.3f);
        SculptIconPainter.Line(px, 4f, 32f, 9f, 27f, 1.3f);
        SculptIconPainter.Line(px, 38f, 32f, 60f, 32f, 1.3f);
        SculptIconPainter.Line(px, 60f, 32f, 55f, 37f, 1.3f);
        SculptIconPainter.Line(px, 60f, 32f, 55f, 27f, 1.3f);
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
