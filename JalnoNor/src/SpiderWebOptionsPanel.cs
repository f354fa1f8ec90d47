/*
 * Builds and runs the sidebar page of options for the spider-web tool. The controls are built
 * once, on the first Toggle. Each slider or segment row gets a getter that reads the tool's
 * current web and a setter that sends a change back through SpiderWebTool.Apply. The row handles
 * are kept so that Refresh can re-read every value and show only the section (orb, cobweb or
 * strand) for the current web's kind. Opening and closing go through the ModeController under the
 * SpiderWebOptions mode.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class SpiderWebOptionsPanel : MonoBehaviour
{
    /// <summary>
    /// Its root visual element is where the sidebar page is built; if it is missing at Toggle time,
    /// nothing is built yet and the next Toggle tries again.
    /// </summary>
    public UIDocument uiDocument;
    /// <summary>
    /// Found in the scene during the build if left unset. It is passed to the segment rows and
    /// accent-hover buttons.
    /// </summary>
    public UIThemeController theme;
    /// <summary>
    /// Every getter and setter reads or writes through this tool's Current web; when it is null,
    /// getters fall back to their defaults and setters do nothing.
    /// </summary>
    public SpiderWebTool tool;
    public ModeController modeController;

    /// <summary>
    /// Each row handle is collected here so that Refresh can re-pull its value. A row left out of
    /// this list would keep showing a stale value after the selected web changes.
    /// </summary>
    private readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    private readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();

    private VisualElement body;
    /// <summary>
    /// Each group is filled by EnsureBuilt and shown or hidden by Refresh according to the current
    /// web's kind.
    /// </summary>
    private VisualElement orbSection, cobwebSection, strandSection;

    /// <summary>
    /// Looks up the controller in the scene once, including inactive objects, and caches it in the
    /// public field; it may still return null.
    /// </summary>
    private ModeController MC()
    {
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool IsOpen()
    {
        return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.SpiderWebOptions);
    }

    /// <summary>
    /// The build must come before the tab click so the page exists when the mode switches to it.
    /// Refresh then syncs every row with the web that is current now.
    /// </summary>
    public void Toggle()
    {
        EnsureBuilt();
        ModeController mc = MC();
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.SpiderWebOptions);
        Refresh();
    }

    public void Close()
    {
        ModeController mc = MC();
        if (mc != null) mc.CloseSpiderWebOptions();
    }

    /// <summary>
    /// Runs after any change of selection or kind so the displayed values and the visible section
    /// match the current web.
    /// </summary>
    public void Refresh()
    {
        SidebarSliderRow.RefreshAll(sliders);
        SidebarSegmentRow.RefreshAll(segments);
        // Kind 0 is orb, 1 cobweb, 2 strand; with no tool, k is 0 and the orb section shows. Any
        // other kind hides all three sections and leaves only the shared WEB and WEBS controls.
        int k = tool != null ? tool.Current.kind : 0;
        Show(orbSection, k == 0);
        Show(cobwebSection, k == 1);
        Show(strandSection, k == 2);
    }

    private static void Show(VisualElement e, bool on)
    {
        if (e != null) e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private SpiderWebData Cur()
    {
        return tool != null ? tool.Current : null;
    }

    // Change the web (selected or pending) and respin it. The same seed every time, so a
    // slider never rerolls the dice.
    private void Set(System.Action<SpiderWebData> change)
    {
        // With no tool the change is dropped without notice, so a slider moved while no tool is
        // assigned has no effect.
        if (tool != null) tool.Apply(change);
    }

    private void EnsureBuilt()
    {
        // Guard so the page and its rows are built only once; a second build would duplicate every
        // row in the lists.
        if (body != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // The page may fail to build. In that case body stays null and the build is tried again on
        // the next Toggle.
        body = ToolOptionsSidebarPage.Build(uiDocument.rootVisualElement, "spiderweb-options-sidebar",
            "spiderweb-options-column");
        if (body == null) return;

        body.Add(SidebarSliderRow.Heading("WEB"));
        Note("These change the selected web, or the next one you place. Every change respins the same "
            + "web; Respin on the bar spins a new one.");
        // Unlike the other rows, this one reads and writes the tool's overlay rather than the web
        // data. The overlay stores 0 to 1, and the slider shows 5 to 100; for example, 40 on the
        // slider sets 0.4.
        sliders.Add(SidebarSliderRow.Build(body, "Overlay", 5f, 100f,
            () => tool != null && tool.overlay != null ? tool.overlay.GetOverlayOpacity() * 100f : 100f,
            v => { if (tool != null && tool.overlay != null) tool.overlay.SetOverlayOpacity(v / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "How strongly the dots and guide lines draw over the model (display only). Turn it down "
            + "to see the web itself. Shared with Track, Vine and Cable & Pipe, and remembered."));
        sliders.Add(SidebarSliderRow.Build(body, "Age", 0f, 1f,
            () => Cur() != null ? Cur().age : 0f,
            v => Set(d => d.age = Mathf.Clamp01(v)),
            v => Mathf.RoundToInt(v * 100f).ToString(),
            "0 = spun last night. Older webs sag more, lose radii, drop the scaffold spiral and gather "
            + "dust."));
        sliders.Add(SidebarSliderRow.Build(body, "Tear", 0f, 1f,
            () => Cur() != null ? Cur().tear : 0f,
            v => Set(d => d.tear = Mathf.Clamp01(v)),
            v => Mathf.RoundToInt(v * 100f).ToString(),
            "Ragged holes: clusters of missing threads, their loose ends dangling. Something flew "
            + "through it."));
        // The slider works in percent, and the web stores a fraction. A slider value of 0.05 is
        // stored as 0.0005 and reads back as 0.05. The slider's maximum of 0.4 gives 0.004, which
        // falls inside the clamp of 0.0001 to 0.02.
        sliders.Add(SidebarSliderRow.Build(body, "Thickness", 0.01f, 0.4f,
            () => Cur() != null ? Cur().thickness * 100f : 0.05f,
            v => Set(d => d.thickness = Mathf.Clamp(v / 100f, 0.0001f, 0.02f)),
            v => v.ToString("0.000") + "%",
            "Thread thickness as a percentage of the model's size. Real silk is far thinner than a "
            + "pixel; thicken it until it reads at the distance you render from."));
        sliders.Add(SidebarSliderRow.Build(body, "Tint", 0f, 1f,
            () => Cur() != null ? Cur().tint : 0.15f,
            v => Set(d => d.tint = Mathf.Clamp01(v)),
            v => Mathf.RoundToInt(v * 100f).ToString(),
            "0 = white fresh silk, 100 = old yellow-gray silk."));
        sliders.Add(SidebarSliderRow.Build(body, "Dust", 0f, 1f,
            () => Cur() != null ? Cur().dust : 0.3f,
            v => Set(d => d.dust = Mathf.Clamp01(v)),
            v => Mathf.RoundToInt(v * 100f).ToString(),
            "Dust on the silk: darker and rougher threads, and more dust sheets on a cobweb."));

        orbSection = Section("ORB");
        Note(orbSection, "The wheel. Dots are the corners the frame hangs between - three or more, on "
            + "the model or Ctrl+clicked in the air. Drag the hub ring on the web to move its center.");
        // The setter rounds before clamping: 23.6 becomes 24. The 8 to 48 slider range always lies
        // inside the 6 to 64 clamp.
        sliders.Add(SidebarSliderRow.Build(orbSection, "Radii", 8f, 48f,
            () => Cur() != null ? Cur().radii : 24f,
            v => Set(d => d.radii = Mathf.Clamp(Mathf.RoundToInt(v), 6, 64)),
            v => Mathf.RoundToInt(v).ToString(),
            "Spokes from the hub to the frame. Garden orb weavers spin 20 to 30. Threads on the bar "
            + "multiplies this."));
        // Same percent-to-fraction scheme: a slider value of 5 stores 0.05. The clamp from 0.005
        // to 0.5 also covers values that did not come from this slider.
        sliders.Add(SidebarSliderRow.Build(orbSection, "Spacing", 1f, 15f,
            () => Cur() != null ? Cur().spacing * 100f : 5f,
            v => Set(d => d.spacing = Mathf.Clamp(v / 100f, 0.005f, 0.5f)),
            v => v.ToString("0.0") + "%",
            "Gap between turns of the capture spiral, as a percentage of the web's size. Turns widen a "
            + "little toward the rim, as real ones do."));
        sliders.Add(SidebarSliderRow.Build(orbSection, "Hub", 2f, 40f,
            () => Cur() != null ? Cur().hubFree * 100f : 12f,
            v => Set(d => d.hubFree = Mathf.Clamp(v / 100f, 0.02f, 0.5f)),
            v => Mathf.RoundToInt(v) + "%",
            "The free zone round the hub where the spider sits, as a percentage of the web's size. The "
            + "capture spiral starts outside it."));
        // The button only calls the tool; any slider values that change as a result show up on the
        // next Refresh.
        Button recenter = new Button();
        recenter.text = "Center Hub";
        recenter.tooltip = "Put the hub back in the middle of the dots. Drag the hub ring on the web "
            + "to move it anywhere inside the frame.";
        recenter.AddToClassList("tbtn");
        recenter.style.height = 28f;
        recenter.style.marginTop = 6f;
        recenter.clicked += () => { if (tool != null) tool.CenterHub(); };
        orbSection.Add(recenter);
        AccentHoverButton.AttachAll(theme, recenter);
        // With no current web the row shows "on". The setter treats every value except "off" as
        // true.
        segments.Add(SidebarSegmentRow.Build(orbSection, theme, "Droplets", new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "on", label = "On", tooltip = "Sticky droplets along "
                + "the capture spiral." },
            new SegmentedControl.Option { value = "off", label = "Off", tooltip = "Bare spiral." }
        },
        () => Cur() == null || Cur().droplets ? "on" : "off",
        v => Set(d => d.droplets = v != "off"),
        "The glue beads that make a dewy web sparkle. They add triangles: a dense orb with droplets is "
        + "the heaviest web."));

        cobwebSection = Section("COBWEB");
        Note(cobwebSection, "The tangle. Dot 0 is its center; a second dot sets its reach; more dots "
            + "are extra anchors.");
        // The stored radius is a fraction: a value of 8 stores 0.08. The clamp allows up to 1,
        // which is beyond the slider's top of 40, or 0.4.
        sliders.Add(SidebarSliderRow.Build(cobwebSection, "Reach", 1f, 40f,
            () => Cur() != null ? Cur().radius * 100f : 8f,
            v => Set(d => d.radius = Mathf.Clamp(v / 100f, 0.005f, 1f)),
            v => v.ToString("0.0") + "%",
            "How far from the center dot the threads reach, as a percentage of the model's size. A "
            + "second dot overrides this."));
        sliders.Add(SidebarSliderRow.Build(cobwebSection, "Sheets", 0f, 1f,
            () => Cur() != null ? Cur().sheets : 0.5f,
            v => Set(d => d.sheets = Mathf.Clamp01(v)),
            v => Mathf.RoundToInt(v * 100f).ToString(),
            "Dust patches stretched between near threads. 0 = threads only."));

        strandSection = Section("STRAND");
        Note(strandSection, "One hanging thread from the dot, straight down the world - or to a second "
            + "dot when you place one.");
        // A slider value of 15 stores 0.15. The clamp goes up to 3, while the slider stops at 100,
        // which is 1.0.
        sliders.Add(SidebarSliderRow.Build(strandSection, "Length", 1f, 100f,
            () => Cur() != null ? Cur().length * 100f : 15f,
            v => Set(d => d.length = Mathf.Clamp(v / 100f, 0.005f, 3f)),
            v => Mathf.RoundToInt(v) + "%",
            "How far the strand drops, as a percentage of the model's size. With Land on it stops early "
            + "wherever it meets the model."));
        sliders.Add(SidebarSliderRow.Build(strandSection, "Sway", 0f, 1f,
            () => Cur() != null ? Cur().sway : 0.3f,
            v => Set(d => d.sway = Mathf.Clamp01(v)),
            v => Mathf.RoundToInt(v * 100f).ToString(),
            "Sideways wander along the strand. 0 = a plumb line."));
        segments.Add(SidebarSegmentRow.Build(strandSection, theme, "Land", new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "on", label = "On", tooltip = "The strand stops where it "
                + "meets the model, with a tiny foot on the surface." },
            new SegmentedControl.Option { value = "off", label = "Off", tooltip = "The strand hangs free to "
                + "its full length." }
        },
        () => Cur() == null || Cur().land ? "on" : "off",
        v => Set(d => d.land = v != "off"),
        "On: the strand lands on whatever is under it. Off: it hangs in the air."));

        body.Add(SidebarSliderRow.Rule());
        body.Add(SidebarSliderRow.Heading("WEBS"));
        // Same pattern as the other on/off rows: with no web it shows "show", and any value but
        // "hide" sets show to true.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Display", new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "show", label = "Show", tooltip = "Show this web on the "
                + "model." },
            new SegmentedControl.Option { value = "hide", label = "Hide", tooltip = "Hide this web. It is "
                + "kept, but does not export." }
        },
        () => Cur() == null || Cur().show ? "show" : "hide",
        v => Set(d => d.show = v != "hide"),
        "A hidden web is kept with the project but does not export."));
        Button clearCoat = new Button();
        clearCoat.text = "Clear Snow / Dust";
        clearCoat.tooltip = "Take the snow and dust the Snow and Sandstorm tools left on the selected web "
            + "(every web when none is selected). Undoable.";
        clearCoat.AddToClassList("tbtn");
        clearCoat.style.height = 28f;
        clearCoat.style.marginTop = 6f;
        // The brush is looked up on each click rather than cached. Without a brush or a tool, the
        // click does nothing.
        clearCoat.clicked += () =>
        {
            WebCoatBrush brush = WebCoatBrush.Find();
            if (brush == null || tool == null) return;
            // A null selection is passed straight through; the message below treats that case as
            // meaning every web. n is the number of webs that were cleared.
            int n = brush.ClearCoat(tool.selected);
            // Worked cases: n = 1 gives "cleared from 1 web.", n = 3 gives "cleared from 3 webs.",
            // and n = 0 reports that no web had a coat.
            tool.Say(n > 0
                ? "Spider Web: snow / dust cleared from " + n + (n == 1 ? " web." : " webs.")
                : "Spider Web: no snow or dust on " + (tool.selected != null ? "this web." : "any web."));
        };
        body.Add(clearCoat);
        AccentHoverButton.AttachAll(theme, clearCoat);
        Button clear = new Button();
        clear.text = "Clear All Webs";
        clear.tooltip = "Take every web off the model (asks first).";
        clear.AddToClassList("tbtn");
        clear.style.height = 28f;
        clear.style.marginTop = 6f;
        // Deletion and any prompt belong to the tool; the panel only forwards the click.
        clear.clicked += () => { if (tool != null) tool.DeleteAll(); };
        body.Add(clear);
        AccentHoverButton.AttachAll(theme, clear);
        Note("Webs save with the project and export with the model as a \"Web\" part, like the packed "
            + "snow. The Snow and Sandstorm brushes leave snow and dust on webs they pass over (a "
            + "\"Web_Coat\" part).");
    }

    /// <summary>
    /// Appends a rule and heading to body, so it must be called after body exists. Calling order
    /// sets the order of the sections on the page.
    /// </summary>
    private VisualElement Section(string title)
    {
        VisualElement group = new VisualElement();
        group.style.flexDirection = FlexDirection.Column;
        group.Add(SidebarSliderRow.Rule());
        group.Add(SidebarSliderRow.Heading(title));
        body.Add(group);
        return group;
    }

    private void Note(string text)
    {
        Note(body, text);
    }

    /// <summary>
    /// Normal white-space lets the long note text wrap inside the sidebar column.
    /// </summary>
    private static void Note(VisualElement into, string text)
    {
        Label l = new Label(text);
        l.AddToClassList("tint-note");
        l.style.whiteSpace = WhiteSpace.Normal;
        into.Add(l);
    }
}
