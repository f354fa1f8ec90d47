/*
 * Builds the Sandstorm tool's sidebar page once, on the first Toggle, and wires each slider and
 * segment row to getter and setter lambdas over the SandstormTool and its SandstormLook. The row
 * handles are kept in two lists so Refresh can re-read every value from the tool after the tab is
 * opened or a colour changes. Pile and spatter setters write straight to the tool and save at
 * once. Look edits only raise lookDirty or meshDirty, and Update then flushes them at most once
 * per lookRegenInterval of unscaled time. Both flags share one lastRegenTime, so with a positive
 * interval a look regeneration and a mesh rebuild never run within the same interval.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

// The Sandstorm tool's controls, in the right sidebar: PILE (which side, the sizes, the shape), SPATTER (the knobs
// for the spatter mode), SAND LOOK (the pattern and the colour) and PILED SAND (display and clearing).
public class SandstormOptionsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;

    public SandstormTool tool;
    public ModeController modeController;

    private VisualElement body;

    /// <summary>
    /// Handles for every row built here; segments is also handed to LookColorRows.Build. Refresh
    /// walks both lists to pull the current values back into the controls.
    /// </summary>
    private readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    private readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();
    /// <summary>
    /// Swatch returned by LookColorRows.Build; Refresh repaints it from Look().customColor. It
    /// stays null until EnsureBuilt has run.
    /// </summary>
    public VisualElement colorSwatch;
    /// <summary>
    /// Values of the Brush segment: its getter maps tool.remove onto these, and its setter compares
    /// the picked value against ValRemove.
    /// </summary>
    private const string ValAdd = "add";
    private const string ValRemove = "remove";

    /// <summary>
    /// Raised by the look setters; Update clears it, saves the look's options and regenerates it
    /// once the throttle allows.
    /// </summary>
    public bool lookDirty;
    /// <summary>
    /// Minimum unscaled seconds between flushes: 0.08 means a dragged slider regenerates at most
    /// about 12.5 times a second.
    /// </summary>
    public float lookRegenInterval = 0.08f;
    /// <summary>
    /// Starts far in the past so the first flush is never held back by the throttle.
    /// </summary>
    private float lastRegenTime = -10f;

    /// <summary>
    /// Cleared in Update, which then calls tool.meshBuilder.Rebuild under the same throttle as
    /// lookDirty.
    /// </summary>
    public bool meshDirty;    // the sand's mesh wants a refit (the Break-up slider paints the mesh)

    private ModeController MC()
    {
        // Cached after the first lookup; the true argument lets FindObjectOfType also find
        // inactive objects. It can still return null, so every caller checks.
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool IsOpen()
    {
        // Asks the shared sidebar helper whether SandstormOptions is the mode now shown.
        return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.SandstormOptions);
    }

    public void Toggle()
    {
        // Builds first so the rows exist before Refresh reads them. If the UI root is not ready,
        // body stays null, the lists stay empty, and a later Toggle tries again.
        EnsureBuilt();
        var mc = MC();
        // The actual switching of the sidebar tab is left to ModeController.
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.SandstormOptions);
        Refresh();
    }

    public void Close()
    {
        var mc = MC(); if (mc != null) mc.CloseSandstormOptions();
    }

    public void Refresh()
    {
        // Each row re-reads its getter, so the controls match the tool even when its values were
        // changed elsewhere.
        SidebarSliderRow.RefreshAll(sliders);
        SidebarSegmentRow.RefreshAll(segments);
        if (Look() != null) LookColorRows.SetSwatch(colorSwatch, Look().customColor);
    }

    private void Update()
    {
        // Throttle example: lastRegenTime 1.00 and unscaledTime 1.05 gives 0.05 < 0.08, so the
        // flag waits; at 1.08 it fires. Unscaled time keeps this working when timeScale is zero.
        if (lookDirty && Time.unscaledTime - lastRegenTime >= lookRegenInterval)
        {
            // The flag is cleared before the look is fetched, so if there is no look the pending
            // change is dropped, not retried.
            lookDirty = false;
            lastRegenTime = Time.unscaledTime;
            var look = Look();
            if (look != null)
            {
                look.SaveOptions();
                look.Regenerate();
            }
        }
        // Shares lastRegenTime with the look flush: if the look was regenerated this frame, the
        // mesh rebuild waits at least one more interval.
        if (meshDirty && Time.unscaledTime - lastRegenTime >= lookRegenInterval)
        {
            meshDirty = false;
            lastRegenTime = Time.unscaledTime;
            // With no tool or mesh builder the flag is still cleared and the rebuild is dropped.
            if (tool != null && tool.meshBuilder != null) tool.meshBuilder.Rebuild();
        }
    }

    private SandstormLook Look()
    {
        // Null when no tool is assigned. Every look getter then falls back to a default value, and
        // every look setter returns early.
        return tool != null ? tool.look : null;
    }

    private void EnsureBuilt()
    {
        // A non-null body marks the page as built, so the rows are never added twice.
        if (body != null) return;
        // Leaving body null here lets a later Toggle build the page once the document is ready.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The theme may still be null; it is passed to the row builders as it is.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Creates the sidebar page under the document root and returns the container that the rows
        // below are added to.
        body = ToolOptionsSidebarPage.Build(uiDocument.rootVisualElement, "sandstorm-options-sidebar", "sandstorm-options-column");
        // On failure body stays null, so a later call tries to build again.
        if (body == null) return;

        // ----- the pile -----
        body.Add(SidebarSliderRow.Heading("PILE"));
        var intro = new Label("These set the PILE mode brush: real sand on the model, with its own material, exported with "
            + "the model. Sand piles AGAINST things - brush along the foot of a wall and it banks up there; the same stroke "
            + "on open ground only dusts. Hold SHIFT and drag to SMOOTH the sand.");
        intro.AddToClassList("tint-note");
        intro.style.whiteSpace = WhiteSpace.Normal;
        body.Add(intro);

        var sides = new List<SegmentedControl.Option>();
        sides.Add(new SegmentedControl.Option { value = ValAdd, label = "Add", tooltip = "The brush piles sand up, to Depth at most." });
        sides.Add(new SegmentedControl.Option { value = ValRemove, label = "Remove", tooltip = "The brush clears sand away." });
        // The getter reports Remove only when a tool exists and its remove flag is set; otherwise
        // it shows Add.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Brush", sides,
            () => tool != null && tool.remove ? ValRemove : ValAdd,
            (v) => { if (tool != null) tool.remove = (v == ValRemove); },
            "Add piles sand up; Remove clears it away."));

        // Depth in percent of the model's size ("depthFraction" = 0.2-20%, default 4%).
        sliders.Add(SidebarSliderRow.Build(body, "Depth", 0.002f, 0.2f,
            () => tool != null ? tool.depthFraction : 0.04f,
            (v) => { if (tool != null) { tool.depthFraction = v; tool.SaveOptions(); } },
            (v) => (v * 100f).ToString("0.0") + "%",
            "The deepest the sand gets - right against a wall - as a percentage of the model's size. The open flats hold Flat x this."));
        // Reach in percent of the model's size ("reachFraction" = 1-40%, default 8%).
        sliders.Add(SidebarSliderRow.Build(body, "Reach", 0.01f, 0.4f,
            () => tool != null ? tool.reachFraction : 0.08f,
            (v) => { if (tool != null) { tool.reachFraction = v; tool.SaveOptions(); } },
            (v) => (v * 100f).ToString("0.0") + "%",
            "How far out from a wall a drift reaches, as a percentage of the model's size. The drift curves down from Depth at the wall to the flat dusting at Reach."));
        // A 0-1 fraction of Depth, shown as a whole percent: 0.2 displays as "20%".
        sliders.Add(SidebarSliderRow.Build(body, "Flat", 0f, 1f,
            () => tool != null ? tool.flatHold : 0.2f,
            (v) => { if (tool != null) { tool.flatHold = v; tool.SaveOptions(); } },
            (v) => Mathf.RoundToInt(v * 100f) + "%",
            "How much of Depth the open flats hold: the dusting on top of things. 0 = sand only in the corners; 100 = it piles everywhere like snow."));
        // Falls back to 0.5 in the display when no tool is assigned.
        sliders.Add(SidebarSliderRow.Build(body, "Flow", 0f, 1f,
            () => tool != null ? tool.flow : 0.5f,
            (v) => { if (tool != null) { tool.flow = v; tool.SaveOptions(); } },
            (v) => Mathf.RoundToInt(v * 100f) + "%",
            "How fast a stroke piles sand up (or clears it). Corners fill about three times faster than the flats whatever this is. Holding still keeps piling."));

        var settles = new List<SegmentedControl.Option>();
        settles.Add(new SegmentedControl.Option { value = "on", label = "On", tooltip = "When you let go, the sand finishes sliding to a natural slope." });
        settles.Add(new SegmentedControl.Option { value = "off", label = "Off", tooltip = "When you let go, the sand stays exactly as you painted it." });
        // Shows On when there is no tool; the setter stores the choice and saves the tool's
        // options.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Settle", settles,
            () => tool == null || tool.settleOnRelease ? "on" : "off",
            (v) => { if (tool != null) { tool.settleOnRelease = (v == "on"); tool.SaveOptions(); } },
            "On = when you let go, steep sand slides down to a natural slope. Off = the pile stays the way it looked while you painted."));

        var details = new List<SegmentedControl.Option>();
        details.Add(new SegmentedControl.Option { value = "low", label = "Low", tooltip = "128 points across the model." });
        details.Add(new SegmentedControl.Option { value = "med", label = "Med", tooltip = "256 points across the model." });
        details.Add(new SegmentedControl.Option { value = "high", label = "High", tooltip = "512 points across the model." });
        // The getter buckets any resolution through DetailValue, so a value that isn't one of the
        // three still selects a segment.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Detail", details,
            () => DetailValue(tool != null ? tool.resolution : 256),
            (v) =>
            {
                if (tool == null) return;
                // "low" maps to 128, "high" to 512, and anything else, "med" included, to 256;
                // ApplyResolution then puts the new resolution into effect.
                tool.resolution = v == "low" ? 128 : (v == "high" ? 512 : 256);
                tool.ApplyResolution();
            },
            "Low = soft, simple drifts. High = crisp corners and a heavier mesh."));

        body.Add(SidebarSliderRow.Rule());

        // ----- spatter -----
        body.Add(SidebarSliderRow.Heading("SPATTER"));
        var sHint = new Label("Pick Spatter on the top bar and brush the sides of things: a light speckle of the current "
            + "color where sand has stuck to a wall. Color only.");
        sHint.AddToClassList("tint-note");
        sHint.style.whiteSpace = WhiteSpace.Normal;
        body.Add(sHint);
        // Shown as a bare 0-100 number with no percent sign: 0.3 displays as "30".
        sliders.Add(SidebarSliderRow.Build(body, "Density", 0f, 1f,
            () => tool != null ? tool.spatterDensity : 0.3f,
            (v) => { if (tool != null) { tool.spatterDensity = v; tool.SaveOptions(); } },
            (v) => Mathf.RoundToInt(v * 100f).ToString(),
            "How much of the side takes grit in one stroke. Low = a few grains; high = nearly solid. Strokes add up."));
        // Grit in percent of the model's size ("gritFraction" = 0.05-3%, default 0.4%).
        sliders.Add(SidebarSliderRow.Build(body, "Grit", 0.0005f, 0.03f,
            () => tool != null ? tool.gritFraction : 0.004f,
            (v) => { if (tool != null) { tool.gritFraction = v; tool.SaveOptions(); } },
            (v) => (v * 100f).ToString("0.00") + "%",
            "The size of one grain of spatter, as a percentage of the model's size."));

        body.Add(SidebarSliderRow.Rule());

        // ----- sand look -----
        body.Add(SidebarSliderRow.Heading("SAND LOOK"));
        var patterns = new List<SegmentedControl.Option>();
        patterns.Add(new SegmentedControl.Option { value = "0", label = "Ripple", tooltip = "Long wind ripples, wandering and swelling along their length." });
        patterns.Add(new SegmentedControl.Option { value = "1", label = "Broken", tooltip = "Short ripple segments that end, jog and branch." });
        patterns.Add(new SegmentedControl.Option { value = "2", label = "Mixed", tooltip = "Patches of ripples running in different directions." });
        patterns.Add(new SegmentedControl.Option { value = "3", label = "Pitted", tooltip = "Scattered shallow pocks over a faint ripple." });
        patterns.Add(new SegmentedControl.Option { value = "4", label = "Plain", tooltip = "No ripples: soft settled sand." });
        patterns.Add(new SegmentedControl.Option { value = "5", label = "Regolith", tooltip = "Moon soil: small craters, scattered rocks, no wind ripples." });
        // Option values are the pattern index as text. The getter formats Look().pattern, which is
        // 0 when there is no look. The setter parses the text back and raises lookDirty only when
        // parsing succeeds, so "5" sets pattern 5.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Pattern", patterns,
            () => (Look() != null ? Look().pattern : 0).ToString(),
            (v) => { if (Look() != null) { int p; if (int.TryParse(v, out p)) { Look().pattern = p; lookDirty = true; } } },
            "The shape pressed into the sand's surface. Regolith = Moon soil (craterlets and rocks). Ripple strength still sets how deep it is."));
        // Goes through LookRow, so the change is flushed by Update's throttle instead of at once.
        LookRow("Tint", () => Look() != null ? Look().tint : 0.3f, (v) => Look().tint = v,
            "Sand color (when Color is Tint): 0 = pale beach beige, 100 = deep red desert.");
        // The change callback raises lookDirty and refreshes, so the swatch follows a new colour.
        // Status messages go to tool.Status. Picking "Moon" forces pattern 5. With no look, the
        // colour getter falls back to RegolithColors.Get(0).
        colorSwatch = LookColorRows.Build(body, theme, segments, "sand",
            () => Look() != null && Look().useCustomColor,
            (v) => { if (Look() != null) Look().useCustomColor = v; },
            () => Look() != null ? Look().customColor : RegolithColors.Get(0),
            (c) => { if (Look() != null) Look().customColor = c; },
            () => { lookDirty = true; Refresh(); },
            (msg) => { if (tool != null) tool.Status(msg); },
            (v) => { if (v == "Moon" && Look() != null) Look().pattern = 5; });
        LookRow("Rough", () => Look() != null ? Look().rough : 0.85f, (v) => Look().rough = v,
            "Sand roughness. Dry sand is very rough (around 85); damp, packed sand is a little smoother.");
        LookRow("Ripple", () => Look() != null ? Look().ripple : 0.5f, (v) => Look().ripple = v,
            "Wind ripples in the sand's surface. 0 = smooth, settled sand; 100 = strong ridges.");
        // Breaks up the pattern's repeat across the sand. It saves straight away and asks for a throttled mesh rebuild.
        sliders.Add(SidebarSliderRow.Build(body, "Break up", 0f, 1f,
            () => Look() != null ? Look().breakup : 0.5f,
            (v) => { if (Look() == null) return; Look().breakup = v; Look().SaveOptions(); meshDirty = true; },
            (v) => Mathf.RoundToInt(v * 100f).ToString(),
            "Bends the pattern slowly across the sand so the repeat does not line up. 0 = a plain repeating tile."));

        body.Add(SidebarSliderRow.Rule());

        // ----- the mesh itself -----
        body.Add(SidebarSliderRow.Heading("PILED SAND"));
        var displays = new List<SegmentedControl.Option>();
        displays.Add(new SegmentedControl.Option { value = "show", label = "Show", tooltip = "Show the piled sand on the model." });
        displays.Add(new SegmentedControl.Option { value = "hide", label = "Hide", tooltip = "Hide the piled sand. It is kept, but does not export." });
        // Shows Show when the tool or its mesh builder is missing; the setter passes the choice to
        // SetShow.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Display", displays,
            () => tool == null || tool.meshBuilder == null || tool.meshBuilder.showSand ? "show" : "hide",
            (v) => { if (tool != null && tool.meshBuilder != null) tool.meshBuilder.SetShow(v == "show"); },
            "Hidden sand is kept, but does not export."));

        // Clears all the sand.
        var clearAll = new Button();
        clearAll.text = "Clear All Sand";
        clearAll.tooltip = "Take all the piled sand off the model. One undo step.";
        clearAll.AddToClassList("tbtn");
        clearAll.style.height = 28;
        clearAll.style.marginTop = 6;
        // Clearing is left to tool.ClearSand; the click does nothing when no tool is assigned.
        clearAll.clicked += () => { if (tool != null) tool.ClearSand(); };
        body.Add(clearAll);
        // Gives the button the theme's hover styling.
        AccentHoverButton.AttachAll(theme, clearAll);
        var clearNote = new Label("Takes every bit of piled sand off the model. One undo step.");
        clearNote.AddToClassList("tint-note");
        clearNote.style.whiteSpace = WhiteSpace.Normal;
        body.Add(clearNote);
    }

    // One look knob (0-100), changed knobs flush with a throttle.
    private void LookRow(string name, System.Func<float> get, System.Action<float> set, string explanation)
    {
        // Every look knob is a 0-1 slider shown as 0-100. The setter does nothing without a look;
        // otherwise it applies the value and raises lookDirty, leaving the save to Update's flush.
        sliders.Add(SidebarSliderRow.Build(body, name, 0f, 1f, get, (v) =>
        {
            if (Look() == null) return;
            set(v);
            lookDirty = true;
        }, (v) => Mathf.RoundToInt(v * 100f).ToString(), explanation));
    }

    /// <summary>
    /// The thresholds fall between 128, 256 and 512: up to 160 is low, 161 to 383 is med, and 384
    /// and above is high. For example, 300 gives "med" and 384 gives "high".
    /// </summary>
    private static string DetailValue(int res)
    {
        if (res <= 160) return "low";
        return res < 384 ? "med" : "high";
    }
}
