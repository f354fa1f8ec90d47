/*
 * Builds a collapsible Palette Match sidebar once a document and a PaletteMatchTool are present,
 * binding toggles and sliders to fields of tool.source and tool.quantizer. Every edit goes through
 * Changed, which reruns the tool, syncs the option bar and calls Refresh. Refresh pushes the
 * current field values back into every control and redraws the palette chips from source.Colors().
 * While the tool is active, Update compares source.Signature() with the one recorded by the last
 * Refresh and redraws when they differ. Source changes made elsewhere therefore show up without
 * any event.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Palette Match's More Settings sidebar: where the colors come from, match space, serpentine
/// scan, alpha cutoff, pattern spread, the palette being used, and Apply / Revert. Every control
/// edits the tool's source or quantizer and redraws the preview.
/// </summary>
public class PaletteMatchOptionsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public PaletteMatchTool tool;
    public PaletteMatchOptionBar optionBar;

    private VisualElement page;
    private VisualElement paletteRow;
    private Label paletteLabel;
    private readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    private Toggle swatchToggle, jarToggle, gradientToggle, perceptualToggle, serpentineToggle;
    /// <summary>
    /// The source's signature at the last Refresh; Update compares against it.
    /// </summary>
    private int shownSignature;

    public void Initialize(UIDocument doc, PaletteMatchTool matchTool)
    {
        uiDocument = doc;
        tool = matchTool;
        EnsureBuilt();
    }

    private void EnsureBuilt()
    {
        // The page is built only once, and only when the document, its root and the tool all
        // exist; later calls just store doc and tool.
        if (page != null || uiDocument == null || uiDocument.rootVisualElement == null || tool == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        page = ToolOptionsSidebarPage.BuildCollapsible(uiDocument.rootVisualElement, "palette-match-options-sidebar", "palette-match-options-body");
        if (page == null) return;
        // The control lambdas capture these references; when one is null, an edit only refreshes.
        PaletteMatchSource source = tool.source;
        PaletteMatchQuantizer q = tool.quantizer;

        VisualElement body = ToolOptionsSidebarPage.AddSection(page, "Colors").Content;
        SidebarControls.Note(body, "Only these colors go on the layer, so everything on it can be painted by hand with real paint.");
        swatchToggle = SidebarControls.Tick(body, theme, "Swatches", "Use the swatches under the color circle.",
            v => { if (source != null) source.useSwatches = v; Changed(); });
        jarToggle = SidebarControls.Tick(body, theme, "Paint Jars", "Use the paint jars on the bench.",
            v => { if (source != null) source.useJars = v; Changed(); });
        gradientToggle = SidebarControls.Tick(body, theme, "Gradient Swatches", "Use both ends of each gradient swatch as colors.",
            v => { if (source != null) source.includeGradients = v; Changed(); });
        paletteLabel = new Label();
        paletteLabel.style.marginTop = 6;
        body.Add(paletteLabel);
        paletteRow = new VisualElement();
        paletteRow.style.flexDirection = FlexDirection.Row;
        paletteRow.style.flexWrap = Wrap.Wrap;
        body.Add(paletteRow);

        body = ToolOptionsSidebarPage.AddSection(page, "Matching").Content;
        perceptualToggle = SidebarControls.Tick(body, theme, "Match By Eye", "Compare colors as the eye sees them (Lab). Off compares raw RGB values.",
            v => { if (q != null) q.matchSpace = v ? 1 : 0; Changed(); });
        serpentineToggle = SidebarControls.Tick(body, theme, "Serpentine Scan", "Dither every other row right to left, which breaks up diagonal streaks.",
            v => { if (q != null) q.serpentine = v; Changed(); });
        sliders.Add(SidebarSliderRow.Build(body, "Alpha Cutoff", 0f, 1f,
            () => q != null ? q.alphaCutoff : 0f, v => { if (q != null) q.alphaCutoff = v; Changed(); },
            v => Mathf.RoundToInt(v * 100f) + "%", "Pixels more transparent than this are left alone."));
        sliders.Add(SidebarSliderRow.Build(body, "Pattern Spread", 0f, 1f,
            () => q != null ? q.patternSpread : 0f, v => { if (q != null) q.patternSpread = v; Changed(); },
            v => Mathf.RoundToInt(v * 100f) + "%", "How far the Pattern crosshatch reaches between neighbouring colors."));

        body = ToolOptionsSidebarPage.AddSection(page, "Result").Content;
        SidebarControls.Note(body, "The result is live on the model. Apply keeps it as one Undo step; leaving the tool without Apply puts the layer back.");
        // Apply and Revert change the tool's state, so the panel refreshes after each.
        SidebarControls.Button(body, theme, "Apply", "Keep the matched layer.", () => { tool.Apply(); Refresh(); });
        SidebarControls.Button(body, theme, "Revert", "Put the layer back as it was.", () => { tool.Revert(); Refresh(); });
        Refresh();
    }

    private void Update()
    {
        if (page == null || tool == null || tool.source == null || !tool.active) return;
        // A changed signature triggers a full Refresh, including the chip row.
        if (tool.source.Signature() != shownSignature) Refresh();
    }

    public void Refresh()
    {
        if (page == null || tool == null) return;
        PaletteMatchSource source = tool.source;
        PaletteMatchQuantizer q = tool.quantizer;
        SidebarSliderRow.RefreshAll(sliders);
        if (source != null)
        {
            SidebarControls.SetToggle(swatchToggle, source.useSwatches, theme);
            SidebarControls.SetToggle(jarToggle, source.useJars, theme);
            SidebarControls.SetToggle(gradientToggle, source.includeGradients, theme);
        }
        if (q != null)
        {
            SidebarControls.SetToggle(perceptualToggle, q.matchSpace == 1, theme);
            SidebarControls.SetToggle(serpentineToggle, q.serpentine, theme);
        }
        // Without a source the list is empty and the label reads "No color source".
        List<Color> colors = source != null ? source.Colors() : new List<Color>();
        // Recording the signature here stops Update from refreshing again until the source
        // changes.
        shownSignature = source != null ? source.Signature() : 0;
        paletteLabel.text = source != null ? "Using " + source.Describe(colors.Count) : "No color source";
        paletteRow.Clear();
        foreach (Color c in colors)
        {
            VisualElement chip = new VisualElement();
            chip.style.width = 16;
            chip.style.height = 16;
            chip.style.marginRight = 2;
            chip.style.marginBottom = 2;
            chip.style.backgroundColor = c;
            // The tooltip shows RGB only; alpha is dropped.
            chip.tooltip = "#" + ColorUtility.ToHtmlStringRGB(c);
            paletteRow.Add(chip);
        }
    }

    private void Changed()
    {
        // The tool recomputes first, so the option bar and this panel then show its updated state.
        tool.Refresh();
        if (optionBar != null) optionBar.SyncFromTool();
        Refresh();
    }
}
