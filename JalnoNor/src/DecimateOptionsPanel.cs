/*
 * Builds a sidebar options page for the brush tool the first time Toggle runs, then keeps it in
 * step with that tool. Each tick box and the slider write changes straight into the tool through
 * its setters. Refresh reads the tool's current values back into the controls. Whether the page is
 * open is decided by the mode controller, not by this panel. While it is open, Update asks the
 * tool for its Quad Everything target every half second and rewrites the note above that button.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Sidebar page with the PolyShave options: display, reach, quads, texture and Finish.</summary>
public class DecimateOptionsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public DecimateBrushTool tool;
    public ModeController modeController;

    /// <summary>
    /// Stays null until EnsureBuilt succeeds, so it also serves as the "already built" flag.
    /// </summary>
    private VisualElement page;
    private Toggle animateToggle, hideWireToggle, frontToggle, fixTrisToggle, flowToggle, keepTexToggle;
    private Label quadAllNote;
    private SidebarSliderRow.Handle hideSecondsRow;
    /// <summary>
    /// Unscaled time before which Update skips rebuilding the Quad Everything note.
    /// </summary>
    private float nextNoteRefresh;

    private ModeController MC()
    {
        // Passing true lets the search find an inactive controller too. Once one is found it is
        // cached, so the search does not run again.
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    /// <summary>
    /// Open state lives in the mode controller under the SimplifyOptions mode, so this panel keeps
    /// no open flag of its own.
    /// </summary>
    public bool IsOpen() { return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.SimplifyOptions); }

    public void Toggle()
    {
        // The page is built before the tab click so it exists when the mode controller shows it.
        // Refresh afterwards makes the boxes match the tool.
        EnsureBuilt();
        var mc = MC();
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.SimplifyOptions);
        Refresh();
    }

    public void Close()
    {
        var mc = MC();
        if (mc != null) mc.CloseSimplifyOptions();
    }

    public void Refresh()
    {
        // Without a tool there are no values to copy, so the controls keep whatever they last
        // showed.
        if (tool == null) return;
        CheckboxToggle.Set(animateToggle, tool.animateReduction, theme);
        CheckboxToggle.Set(hideWireToggle, tool.hideWireAfter, theme);
        CheckboxToggle.Set(frontToggle, tool.frontOnly, theme);
        CheckboxToggle.Set(fixTrisToggle, tool.fixLoneTriangles, theme);
        CheckboxToggle.Set(flowToggle, tool.keepQuadFlow, theme);
        CheckboxToggle.Set(keepTexToggle, tool.keepTexture, theme);
        RefreshQuadAllNote();
        if (hideSecondsRow != null) hideSecondsRow.Refresh();
    }

    private void EnsureBuilt()
    {
        // The page is built at most once. If the document or its root is missing, nothing is
        // built, and a later Toggle tries again.
        if (page != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        page = ToolOptionsSidebarPage.BuildCollapsible(uiDocument.rootVisualElement, "simplify-options-sidebar", "simplify-options-body");
        // A failed build leaves page null, so the next EnsureBuilt call retries from the start.
        if (page == null) return;

        var display = ToolOptionsSidebarPage.AddSection(page, "Display").Content;
        animateToggle = MakeTick(display, "Animate Poly Reduction",
            "On: when you let go, the edges the stroke removes fall off the model to the floor and fade. Off: they simply disappear. With the full wireframe on, the old wireframe stays up while the new one is built, and when it swaps in some of the removed edges fall.");
        // The callbacks check tool when the event fires, not when they are registered, so a tool
        // assigned later still receives the changes.
        animateToggle.RegisterValueChangedCallback(evt => { if (tool != null) tool.SetAnimateReduction(evt.newValue); });
        hideWireToggle = MakeTick(display, "Hide wireframes after PolyShave",
            "On: with the full wireframe off, the black wire a stroke shows fades away a set time (Hide After, below) after the stroke finishes. Off: the new wireframe stays on the model so you can keep checking it.");
        hideWireToggle.RegisterValueChangedCallback(evt => { if (tool != null) tool.SetHideWireAfter(evt.newValue); });
        // The slider spans 0.5 to 30 seconds and reads 2 when there is no tool. The label shows
        // one decimal, so 12.34 reads "12.3 s".
        hideSecondsRow = SidebarSliderRow.Build(display, "Hide After", 0.5f, 30f,
            () => tool != null ? tool.hideWireSeconds : 2f,
            v => { if (tool != null) tool.SetHideWireSeconds(v); },
            v => v.ToString("0.0") + " s",
            "Seconds from the end of a stroke until the PolyShave wire has faded away. The last moment is the fade itself. Also sets how long Wire Reveal's wire lingers. Remembered.");

        var reach = ToolOptionsSidebarPage.AddSection(page, "Reach").Content;
        frontToggle = MakeTick(reach, "Front facing polygons only",
            "On: only the surface facing you, no farther from the camera than where the cursor hits plus half the brush. Off: everything inside the brush sphere - front, back and through the model.");
        frontToggle.RegisterValueChangedCallback(evt => { if (tool != null) tool.SetFrontOnly(evt.newValue); });

        var quads = ToolOptionsSidebarPage.AddSection(page, "Quads").Content;
        fixTrisToggle = MakeTick(quads, "Fix lone triangles",
            "On: a triangle that Build Quads cannot pair (walled in by quads) is rebuilt with the quads between it and the nearest other lone triangle or open edge: new points are added along that path and every face on it becomes quads. A few more polygons, all of them quads. Works when Build Quads (top bar) is ticked.");
        fixTrisToggle.RegisterValueChangedCallback(evt => { if (tool != null) tool.SetFixLoneTriangles(evt.newValue); });
        flowToggle = MakeTick(quads, "Keep quad flow",
            "On: where the area you brush is already quads, a stroke removes every other edge loop instead of single edges, so the quads left are twice as big and run the same way as before. Each stroke halves the area once; brush again to halve it again. Works when Reduce (top bar) is above 0% and Grid is off. Off: quad areas thin like any other.");
        flowToggle.RegisterValueChangedCallback(evt => { if (tool != null) tool.SetKeepQuadFlow(evt.newValue); });

        // Starts empty; RefreshQuadAllNote fills it, first through the Refresh call at the end of
        // the build.
        quadAllNote = new Label("");
        quadAllNote.AddToClassList("tint-note");
        quadAllNote.style.whiteSpace = WhiteSpace.Normal;
        quadAllNote.style.marginTop = 10;
        quads.Add(quadAllNote);
        var quadAllButton = new Button();
        quadAllButton.text = "Quad Everything";
        quadAllButton.tooltip = "Turn every triangle of the selected part into quads where it can: the same quad pass a stroke runs (squarest pairs first, re-pairing chains, then the lone-triangle fix), over the whole part at once. Quads and n-gons already there stay. Nothing is removed. One undo step.";
        quadAllButton.AddToClassList("tbtn");
        quadAllButton.AddToClassList("tbtn-edged");
        quadAllButton.style.height = 28;
        quadAllButton.style.marginTop = 6;
        // The note is refreshed right after the run, so it does not wait up to half a second for
        // Update's next tick.
        quadAllButton.clicked += () => { if (tool != null) tool.QuadEverything(); RefreshQuadAllNote(); };
        quads.Add(quadAllButton);

        var texture = ToolOptionsSidebarPage.AddSection(page, "Texture").Content;
        keepTexToggle = MakeTick(texture, "Keep texture",
            "On: the faces a stroke makes show the paint that was there before it. Where a new face sits inside one UV island it simply takes the old UVs under it. Where it spans several islands (a scan's atlas of tiny separate triangles), it gets its own spot in empty atlas space and the old paint under it - the blur of the tiny triangles - is copied in, in every layer and channel. Ctrl+Z undoes the paint copy with the stroke. Off: new faces keep whatever UVs the shave leaves them (stretched paint), as before.");
        keepTexToggle.RegisterValueChangedCallback(evt => { if (tool != null) tool.SetKeepTexture(evt.newValue); });

        var finish = ToolOptionsSidebarPage.AddSection(page, "Finish").Content;
        var finishNote = new Label("Pressing Finish rebuilds the UVs on the shaved model, then bakes the original model's paint and surface detail back onto it as new \"Baked From Original\" layers.");
        finishNote.AddToClassList("tint-note");
        finishNote.style.whiteSpace = WhiteSpace.Normal;
        finish.Add(finishNote);
        var finishButton = new Button();
        finishButton.text = "Finish";
        finishButton.tooltip = "Rebuild UVs on the shaved model, then bake the ORIGINAL back onto it: its paint (color and any painted Metal / Rough / AO / Height) and its surface detail as a normal map, each as a new \"Baked From Original\" layer. The original is the mesh as it was before your first PolyShave stroke on each part, kept for this session.";
        finishButton.AddToClassList("tbtn");
        finishButton.AddToClassList("tbtn-edged");
        finishButton.style.height = 28;
        finishButton.style.marginTop = 6;
        // Does nothing when the tool or its bakeBack is missing.
        finishButton.clicked += () => { if (tool != null && tool.bakeBack != null) tool.bakeBack.StartFinish(); };
        finish.Add(finishButton);

        // Sets every new control to the tool's current values. Without this, they would show
        // defaults until the next Toggle.
        Refresh();
    }

    public void RefreshQuadAllNote()
    {
        if (quadAllNote == null || tool == null) return;
        // Reuses the same two lists on every call instead of allocating new ones, because Update
        // calls this twice a second while the page is open.
        var owners = scratchOwners;
        var submeshes = scratchSubs;
        string why;
        // When ok is true, why names the target and is spliced into the sentence; otherwise it
        // holds the reason Quad Everything cannot run.
        bool ok = tool.QuadEverythingTarget(owners, submeshes, out why);
        quadAllNote.text = ok
            ? "Pressing Quad Everything turns every triangle of " + why + " into quads where it can. Quads already there stay; nothing is removed."
            : "Quad Everything: " + why;
    }

    void Update()
    {
        // Does no work until the page exists and the mode controller reports it open.
        if (quadAllNote == null || !IsOpen()) return;
        if (Time.unscaledTime < nextNoteRefresh) return;
        // Limits refreshes to one per 0.5 s. Unscaled time keeps this ticking even when
        // Time.timeScale is 0.
        nextNoteRefresh = Time.unscaledTime + 0.5f;
        RefreshQuadAllNote();
    }

    /// <summary>
    /// Scratch lists kept across calls and handed to QuadEverythingTarget.
    /// </summary>
    private readonly List<GameObject> scratchOwners = new List<GameObject>();
    private readonly List<int> scratchSubs = new List<int>();

    /// <summary>
    /// Each tick box sits in a row with a wrapping note that repeats its tooltip. The explanation
    /// is then visible under the box, not only on hover. Only the toggle is returned, so callers
    /// can hook its change event.
    /// </summary>
    private Toggle MakeTick(VisualElement body, string label, string tooltip)
    {
        var row = new VisualElement();
        row.AddToClassList("slider-row");
        row.style.marginTop = 6;
        var toggle = new Toggle(label);
        toggle.tooltip = tooltip;
        row.Add(toggle);
        CheckboxToggle.Attach(toggle, theme);
        var note = new Label(tooltip);
        note.AddToClassList("tint-note");
        note.style.whiteSpace = WhiteSpace.Normal;
        row.Add(note);
        body.Add(row);
        return toggle;
    }
}
