/*
 * Builds the Road tool's controls into a collapsible section once, through BuildInto, then keeps
 * them matched to the tool. Every control reads its value from tool.Shown() and writes changes
 * through tool.ApplySetting, passing one lambda for st and one for r. SetVisible records whether
 * the section should show, opens the options panel and calls SyncFromTool. While visible, Update
 * polls every frame for the Finish button, the crossing row and the water-look row. Road kind is
 * an int from 0 to 4 that KindValue and KindOf turn into segment strings, and the water look is
 * one shared object fetched lazily by WaterLook().
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

/// Road option bar UI, built into a collapsible section of the terrain builder options panel. Shown only
/// while the Road tool is active.
public class TerrainRoadOptionBar : MonoBehaviour {
    public UIDocument uiDocument;
    /// <summary>
    /// Looked up with FindObjectOfType, including inactive objects, when BuildInto or SyncToggle
    /// finds it unassigned.
    /// </summary>
    public UIThemeController theme;
    /// <summary>
    /// Every handler and sync method checks this for null, so the bar can be built and shown before
    /// a tool is assigned.
    /// </summary>
    public TerrainRoadTool tool;

    // The shared water look; the Type list shows its pick only while the Water type is picked.
    public TerrainWaterLook waterLook;
    /// <summary>
    /// Filled lazily by Panel() when left unassigned.
    /// </summary>
    public TerrainBuilderOptionsPanel optionsPanel;

    /// <summary>
    /// The section's Content once BuildInto has run; while it is null, BuildInto may still run and
    /// SyncFromTool and Update do nothing.
    /// </summary>
    VisualElement panel;
    CollapsibleSection section;
    SidebarSliderRow.Handle lanesRow;
    SegmentedControl edgeSeg, kindSeg;
    Button loopBtn, finishBtn, deleteBtn, rideBtn;
    VisualElement crossRow;
    Label crossLabel;
    VisualElement crossSegHost;
    SegmentedControl crossSeg;
    VisualElement waterRow;
    SegmentedControl waterSeg;
    /// <summary>
    /// Slider rows refreshed together whenever the kind changes or the tool syncs, because the
    /// Lanes label text depends on the kind.
    /// </summary>
    readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    /// <summary>
    /// Stored even before the section exists, so BuildInto can apply a SetVisible call that came
    /// first.
    /// </summary>
    bool visible;
    /// <summary>
    /// Identity of the crossing whose segmented control is built now; empty while no crossing is
    /// selected, so the next selection always rebuilds.
    /// </summary>
    string crossKey = "";
    /// <summary>
    /// Index order matches the int look on TerrainWaterLook, which is clamped to 0..2 before
    /// indexing here.
    /// </summary>
    static readonly string[] WaterLookValues = { "river", "stream", "pond" };
    /// <summary>
    /// Same order as edgeNames in BuildInto; both turn the tool's int edge into a segment value.
    /// </summary>
    static readonly string[] EdgeValues = { "none", "bank", "gutter" };
    TerrainBuilderOptionsPanel Panel() {
        // Passing true lets the search include inactive objects; the result is cached in
        // optionsPanel.
        if (optionsPanel == null) optionsPanel = FindObjectOfType<TerrainBuilderOptionsPanel>(true);
        return optionsPanel;
    }

    /// Shows or hides the road section; showing it opens the options panel and syncs from the tool.
    public void SetVisible(bool on) {
        // Set before the null check below so a show or hide before BuildInto still takes effect
        // when the section is built.
        visible = on;
        var p = Panel();
        if (on && p != null) p.Open();
        if (section != null) {
            section.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            // Auto-expand when this tool becomes active.
            if (on) section.SetCollapsed(false);
        }
        // SyncFromTool returns at once if the section has not been built yet.
        if (on) SyncFromTool();
    }
    public void BuildInto(CollapsibleSection sec) {
        // Builds only once: a null section or an earlier build makes this return without changes.
        if (sec == null || panel != null) return;
        section = sec;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        panel = sec.Content;
        var kinds = new List<SegmentedControl.Option> {
            new SegmentedControl.Option { value = "road", label = "Road",
                tooltip = "ROAD: asphalt lanes with US markings, 6% grades, NJ barriers on its bridges." },
            new SegmentedControl.Option { value = "rail", label = "Rail",
                tooltip = "RAIL: railroad track - Lanes becomes the number of TRACKS, side by side at 14 ft centers on one ballast bed (crushed stone, wood crossties, 136 lb rail, standard gauge). Grades held to 1.5% with long vertical curves; a bridge over a track leaves 23 ft; a road crossing it level comes up flush with the rails." },
            new SegmentedControl.Option { value = "divided", label = "Divided",
                tooltip = "DIVIDED: a divided highway, interstate style - two one-way carriageways split by a 32 in concrete median barrier with 4 ft inside shoulders. Lanes = total lanes, split evenly each way. Yellow line on the median side, white on the outside, dashed white between lanes. The barrier opens at level crossings." },
            new SegmentedControl.Option { value = "dirt", label = "Dirt",
                tooltip = "DIRT: an unpaved gravel / dirt road - packed tan gravel with worn ruts, no markings, a 4% crown to shed water, and grades up to 10% (it follows the land more closely than a paved road)." },
            new SegmentedControl.Option { value = "water", label = "Water",
                tooltip = "WATER: a waterway - a creek, stream or river channel carved into the terrain, flowing downhill from the first dot (draw it from the source down). Lanes = width in 3 m steps. Depth grows with width; Raise moves the water level. Roads and tracks always bridge it; streams that meet join level. A loop holds one level (a moat). The water surface is a live water shader - pick River, Stream or Pond below." } };
        // The getter falls back to "road" without a tool; the setter converts the string with
        // KindOf, applies it, then refreshes the sliders so the Lanes label reformats, for example
        // from "2 two-way" to "2 tracks".
        var kindRow = SidebarSegmentRow.Build(panel, theme, "Type", kinds,
            () => tool != null ? KindValue(tool.Shown().kind) : "road",
            v => { int k = KindOf(v);
                if (tool != null) tool.ApplySetting(st => st.kind = k, r => r.kind = k);
                SidebarSliderRow.RefreshAll(sliders); });
        kindSeg = kindRow.segment;
        // Lanes runs 1 to 12 and shows 2 when there is no tool.
        lanesRow = SidebarSliderRow.Build(panel, "Lanes", 1, 12,
            () => tool != null ? tool.Shown().lanes : 2,
            v => { int l = Mathf.Clamp(Mathf.RoundToInt(v), 1, 12);
                // Applies only when the whole-number count actually changes, so dragging within
                // one step does not reapply the same setting.
                if (tool != null && tool.Shown().lanes != l) tool.ApplySetting(st => st.lanes = l, r => r.lanes = l); },
            v => { int l = Mathf.Clamp(Mathf.RoundToInt(v), 1, 12);
                int k = tool != null ? tool.Shown().kind : 0;
                if (k == 1) return l + (l == 1 ? " track" : " tracks");
                // An odd count is bumped to the next even number with a floor of 2: l = 3 gives 4,
                // and l = 1 gives 2.
                if (k == 2) return Mathf.Max(2, l + l % 2) + " divided";   // rounded up to an even count of at least 2
                if (k == 3) return l + (l == 1 ? " lane" : " lanes");      // no road markings on dirt
                // Each width step is 3000 in the units UnitDisplay.Format takes; l = 4 passes
                // 12000.
                if (k == 4) return UnitDisplay.Format(l * 3000f) + " wide";   // 3 m per width step
                // Plain road: even counts read two-way and odd counts one-way, so 3 gives "3
                // one-way".
                return l + (l % 2 == 0 ? " two-way" : " one-way"); });
        lanesRow.root.tooltip = "Lanes: on a Road, travel lanes, 12 ft (3.66 m) each - EVEN = two-way with a double yellow center line, ODD = one-way (a ramp or one side of a divided highway). On a Rail road, the number of TRACKS, side by side at 14 ft centers - go wide for a yard or a big multi-track main.";
        sliders.Add(lanesRow);
        // Shoulder runs 0 to 3.66 and shows 1.83 without a tool; the label scales the value by
        // 1000, like the other rows.
        var shrow = SidebarSliderRow.Build(panel, "Shoulder", 0, 3.66f,
            () => tool != null ? tool.Shown().shoulder : 1.83f,
            v => { if (tool != null) tool.ApplySetting(st => st.shoulder = v, r => r.shoulder = v); },
            v => UnitDisplay.Format(v * 1000f));
        shrow.root.tooltip = "Shoulder: paved shoulder on each side, outside the white edge line. US highways: 6 to 10 ft; zero for a lane-only road.";
        sliders.Add(shrow);
        // Raise runs from -3 to 20 and shows 0.5 without a tool.
        var raiser = SidebarSliderRow.Build(panel, "Raise", -3, 20,
            () => tool != null ? tool.Shown().raise : 0.5f,
            v => { if (tool != null) tool.ApplySetting(st => st.raise = v, r => r.raise = v); },
            v => (v < 0 ? "-" : "") + UnitDisplay.Format(Mathf.Abs(v) * 1000f));
        raiser.root.tooltip = "Raise: how far the roadbed sits above the smoothed ground. A little keeps it dry; a lot puts it on an embankment. Wherever it would stand more than the Bridge Above height (ROAD, below) over the ground it becomes a concrete viaduct instead. Negative sinks it into a cut.";
        sliders.Add(raiser);
        // Same order as EdgeValues; a segment string's index here is the int edge stored on the
        // tool.
        var edgeNames = new[] { "none", "bank", "gutter" };
        var edges = new List<SegmentedControl.Option> {
            new SegmentedControl.Option { value = "none", label = "None",
                tooltip = "NONE: the road edge blends into the ground over about 2 m. A road laid on the land." },
            new SegmentedControl.Option { value = "bank", label = "Bank",
                tooltip = "BANK (embankment): earth side slopes, 2:1 by default (ROAD > Bank Slope). Built up as fill where the road is above the ground, cut back at the Cut Slope where it is below." },
            new SegmentedControl.Option { value = "gutter", label = "Gutter",
                tooltip = "GUTTER: a US roadside ditch along both sides - a 4:1 foreslope down to a flat bottom, then a 3:1 backslope up to the ground. Depth and bottom width are in ROAD, below." } };
        var edgeRow = SidebarSegmentRow.Build(panel, theme, "Edge", edges,
            () => tool != null ? edgeNames[Mathf.Clamp(tool.Shown().edge, 0, 2)] : "bank",
            v => { int e = System.Array.IndexOf(edgeNames, v);
                // Unknown values give -1 from IndexOf and are ignored, as are changes made without
                // a tool.
                if (e < 0 || tool == null) return;
                tool.ApplySetting(st => st.edge = e, r => r.edge = e); });
        edgeSeg = edgeRow.segment;
        // Road action buttons
        var actRow = new VisualElement();
        actRow.style.flexDirection = FlexDirection.Row;
        actRow.style.flexWrap = Wrap.Wrap;
        actRow.style.alignItems = Align.Center;
        actRow.style.marginTop = 8;
        loopBtn = MakeButton("Loop", () => { if (tool != null) tool.ToggleLoop();
            },
            "Loop: connect the last dot back to the first (or open it again). Clicking the first dot while placing does the same.");
        actRow.Add(loopBtn);
        finishBtn = MakeButton("Finish", () => { if (tool != null) tool.FinishPlacing();
            },
            "Finish the road being placed, leaving it open-ended. Enter or clicking the last dot does the same.");
        // Hidden at first; SyncFromTool and Update show it only while tool.placing is true.
        finishBtn.style.display = DisplayStyle.None;
        actRow.Add(finishBtn);
        deleteBtn = MakeButton("Delete Road", () => { if (tool != null) tool.DeleteSelected();
            },
            "Delete the selected road. The ground under it comes back as it was. Undo brings the road back.");
        actRow.Add(deleteBtn);
        rideBtn = MakeButton("Ride", () => { if (tool != null) tool.StartRide(); },
            "Ride: drive along the selected road at road level (eye height about half the road's width) to check the path is easy to follow. Starts at the selected dot, else at the road's start. Up / Down arrow = faster / slower; pick Forward or Backward on the ride bar; Exit Ride or Esc puts the camera back.");
        actRow.Add(rideBtn);
        panel.Add(actRow);
        // Crossing row (overpass / underpass) - built but hidden until a crossing is selected.
        crossRow = new VisualElement();
        crossRow.AddToClassList("slider-row");
        crossRow.style.marginTop = 8;
        crossRow.style.display = DisplayStyle.None;
        crossLabel = new Label("Crossing"); crossLabel.AddToClassList("slider-label");
        crossLabel.style.whiteSpace = WhiteSpace.Normal; crossLabel.style.marginBottom = 4;
        crossRow.Add(crossLabel);
        crossSegHost = new VisualElement(); crossRow.Add(crossSegHost);
        panel.Add(crossRow);
        // Water-look pick, only with the Water type. The look is shared by every waterway rather than
        // stored on a single road.
        waterRow = new VisualElement();
        waterRow.style.display = DisplayStyle.None;
        var waterModes = new List<SegmentedControl.Option> {
            new SegmentedControl.Option { value = "river", label = "River",
                tooltip = "RIVER: steady current, blue-green water that goes deep teal in the middle, soft ripples, light foam on the banks and a few streaks running downstream. Applies to every waterway." },
            new SegmentedControl.Option { value = "stream", label = "Stream",
                tooltip = "STREAM: a quick, clear creek - faster flow, busier ripples, more foam and streaks, bright caustics on the bed you can see through it. Applies to every waterway." },
            new SegmentedControl.Option { value = "pond", label = "Pond",
                tooltip = "POND: still, murky green water - barely moving, strong sky reflection, almost no foam. Good for a moat (a Loop). Applies to every waterway." } };
        // Loads the stored preferences before the row is built, so the getter below reads the
        // saved look rather than a default.
        var wl = WaterLook();
        if (wl != null) wl.LoadPrefs();
        var waterRow2 = SidebarSegmentRow.Build(waterRow, theme, "Water Look", waterModes,
            () => { var g = WaterLook(); return WaterLookValues[g != null ? Mathf.Clamp(g.look, 0, 2) : 0]; },
            v => { int m = System.Array.IndexOf(WaterLookValues, v);
                var g = WaterLook();
                // Ignores unknown values and ignores changes made while no water look exists.
                if (m >= 0 && g != null) g.SetLook(m); });
        waterSeg = waterRow2.segment;
        panel.Add(waterRow);
        // Applies whatever SetVisible recorded before the build.
        section.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }
    /// <summary>
    /// Pushes the tool's shown settings, selection and placing state into every control; does
    /// nothing before BuildInto or without a tool.
    /// </summary>
    public void SyncFromTool() {
        if (tool == null || panel == null) return;
        var shown = tool.Shown();
        if (edgeSeg != null) edgeSeg.SetValue(EdgeValues[Mathf.Clamp(shown.edge, 0, 2)]);
        if (kindSeg != null) kindSeg.SetValue(KindValue(shown.kind));
        SidebarSliderRow.RefreshAll(sliders);
        // Loop is highlighted while the selected road is closed, and shown off when nothing is
        // selected.
        SyncToggle(loopBtn, tool.selected != null && tool.selected.closed);
        if (finishBtn != null) finishBtn.style.display = tool.placing ? DisplayStyle.Flex : DisplayStyle.None;
        // Delete is clickable only while a road is selected.
        if (deleteBtn != null) deleteBtn.SetEnabled(tool.selected != null);
        SyncCrossing();
        SyncWaterRow();
    }
    /// <summary>
    /// Polls each frame while shown, so changes made on the map appear without an explicit sync.
    /// </summary>
    void Update() {
        if (!visible || panel == null) return;
        if (finishBtn != null) {
            var want = tool != null && tool.placing ? DisplayStyle.Flex : DisplayStyle.None;
            // Compares against the resolved style so the inline style is written only when it must
            // change, not every frame.
            if (finishBtn.resolvedStyle.display != want) finishBtn.style.display = want;
        }
        SyncCrossing();
        SyncWaterRow();
    }
    void SyncCrossing() {
        if (crossRow == null || tool == null) return;
        // With no selected crossing the row hides and the key resets, so selecting the same
        // crossing again rebuilds it.
        var x = tool.SelectedCrossing();
        if (x == null) {
            if (crossRow.resolvedStyle.display != DisplayStyle.None) crossRow.style.display = DisplayStyle.None;
            crossKey = "";
            return;
        }
        crossRow.style.display = DisplayStyle.Flex;
        // Rebuild the segmented only when the junction changes; just keep its pick in sync otherwise.
        string key = x.roadA.id + "_" + x.roadB.id + "_" + (x.junction ? "j" : "x") + "_" + x.roadA.roadName + "_" + x.roadB.roadName;
        if (key != crossKey) {
            crossKey = key;
            // crossSeg stays null for a junction, so the final sync line below skips it; a
            // junction offers no choice.
            crossSegHost.Clear(); crossSeg = null;
            if (x.junction) crossLabel.text = "T junction: " + x.roadA.roadName + " meets " + x.roadB.roadName + " - always level";
            else {
                crossLabel.text = "Crossing";
                // When a road crosses itself, both options say First or Second pass instead of
                // naming the road twice.
                string fist = x.SelfCrossing() ? "First pass over" : (x.roadA.roadName + " over");
                string seco = x.SelfCrossing() ? "Second pass over" : (x.roadB.roadName + " over");
                crossSeg = new SegmentedControl(theme);
                crossSeg.autoWidth = true;
                // Maps "first" to 1, "second" to 2 and anything else to 0, the inverse of
                // ModeValue.
                crossSeg.onChange = v => { int m = v == "first" ? 1 : (v == "second" ? 2 : 0);
                    if (tool != null) tool.PickCrossingMode(m); };
                var creOption = new List<SegmentedControl.Option> {
                    new SegmentedControl.Option { value = "level", label = "Level", tooltip = "LEVEL: an at-grade intersection. Both roads meet at one height and run flat and uncrowned across the intersection; the lane lines stop at its edges." },
                    new SegmentedControl.Option { value = "first", label = fist, tooltip = "An OVERPASS: this road climbs on a crest curve (max grade, More...) to clear the other by the Clearance (16.5 ft default) and spans it on a concrete girder bridge with abutments and wingwalls." },
                    new SegmentedControl.Option { value = "second", label = seco, tooltip = "An OVERPASS the other way round: this road carries the bridge, the other passes under it." } };
                crossSegHost.Add(crossSeg.Build(creOption, ModeValue(x.mode)));
            }
        }
        // Runs on every call, not only after a rebuild, so the pick follows the crossing's mode
        // when it changes elsewhere.
        if (crossSeg != null && crossSeg.Value != ModeValue(x.mode)) crossSeg.SetValue(ModeValue(x.mode));
    }
    // Show the water-look row only with the Water type; keep its segment matched to the shared look,
    // which can change while this panel is open.
    void SyncWaterRow() {
        if (waterRow == null || tool == null) return;
        // Kind 4 is Water, per KindOf.
        bool shownByKind = tool.Shown().kind == 4;
        var want = shownByKind ? DisplayStyle.Flex : DisplayStyle.None;
        if (waterRow.resolvedStyle.display != want) waterRow.style.display = want;
        if (!shownByKind || waterSeg == null) return;
        var wl = WaterLook();
        if (wl == null) return;
        // The shared look can change while the panel is open, so it is read again on each call.
        var cur = WaterLookValues[Mathf.Clamp(wl.look, 0, 2)];
        if (waterSeg.Value != cur) waterSeg.SetValue(cur);
    }
    /// The shared water look; found from the tool's network when it was not assigned.
    public TerrainWaterLook WaterLook() {
        if (waterLook == null && tool != null && tool.network != null && tool.network.look != null)
            waterLook = tool.network.look.WaterLook();
        return waterLook;
    }
    /// <summary>
    /// Any int outside 1 to 4 reads as "road".
    /// </summary>
    static string KindValue(int k) { return k == 1 ? "rail" : (k == 2 ? "divided" : (k == 3 ? "dirt" : (k == 4 ? "water" : "road"))); }
    /// <summary>
    /// Any unknown string becomes 0, the road kind.
    /// </summary>
    static int KindOf(string v) { return v == "rail" ? 1 : (v == "divided" ? 2 : (v == "dirt" ? 3 : (v == "water" ? 4 : 0))); }
    /// <summary>
    /// Any mode other than 1 or 2 reads as "level".
    /// </summary>
    static string ModeValue(int m) { return m == 2 ? "second" : (m == 1 ? "first" : "level"); }
    /// <summary>
    /// The on state adds accent classes and, when a theme exists, sets inline background and text
    /// colors from it.
    /// </summary>
    void SyncToggle(Button b, bool on) {
        if (b == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on) {
            b.AddToClassList("accent-fill"); b.AddToClassList("accent-fg");
            if (theme != null) { b.style.backgroundColor = theme.GetAccentFill(); b.style.color = theme.GetAccentVivid(); }
        } else {
            // An off toggle drops the on-state accent classes and inline colors and returns to the
            // shared button look.
            b.RemoveFromClassList("accent-fill"); b.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null clears the inline value so the stylesheet's color applies again.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }
    /// <summary>
    /// Gives every action button the same classes, height and right and bottom margins so the
    /// buttons wrap into an even row.
    /// </summary>
    static Button MakeButton(string label, System.Action click, string tooltip) {
        var b = new Button(click) { text = label }; b.tooltip = tooltip;
        b.AddToClassList("tbtn"); b.AddToClassList("tbtn-edged");
        var st = b.style; st.height = 28; st.marginLeft = 0; st.marginRight = 6; st.marginTop = 0; st.marginBottom = 6;
        return b;
    }
}
