/*
 * Builds a collapsible sidebar page of crater options under the UI document's root and binds each
 * slider, checkbox and dropdown to a field of the shared settings object through getter and setter
 * delegates. The page is built once, lazily, the first time Open or Toggle runs with the document
 * and settings present. Edits that reshape a crater go through Changed, while plain preferences go
 * through Saved, which only stores the options. Refresh pulls current setting values back into the
 * controls without firing their callbacks, so values changed elsewhere show up. Which sidebar is
 * visible is left to the mode controller.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class CraterOptionsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public CraterTool tool;
    public CraterSettings settings;
    /// <summary>
    /// When set, the Starting Place buttons go through this controller; only when it is null do
    /// they call the tool directly.
    /// </summary>
    public CraterController controller;
    /// <summary>
    /// May be left null: MC finds it in the scene on first use and keeps it.
    /// </summary>
    public ModeController modeController;

    /// <summary>
    /// page stays null until EnsureBuilt succeeds and doubles as the built flag for Refresh and
    /// EnsureBuilt. body is the content element of the section being filled; Slider, Tick, Dropdown
    /// and Note all add to it, so each section must set it first.
    /// </summary>
    VisualElement page, body;
    /// <summary>
    /// Kept so Refresh can move them back to settings.look and settings.world when those change
    /// outside the dropdowns.
    /// </summary>
    DarkDropdown lookDrop, worldDrop;

    /// <summary>
    /// Every slider handle made by Slider, so Refresh can update them all in one call.
    /// </summary>
    readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    /// <summary>
    /// Parallel to toggleGets: Tick appends to both together, so toggles[i] is always read back
    /// through toggleGets[i].
    /// </summary>
    readonly List<Toggle> toggles = new List<Toggle>();
    readonly List<System.Func<bool>> toggleGets = new List<System.Func<bool>>();

    ModeController MC()
    {
        // Passing true lets the search find an inactive ModeController too; once found it is
        // cached, so the scene search repeats only while none has been found.
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    /// <summary>
    /// Open means the mode controller is currently showing the CraterOptions mode.
    /// </summary>
    public bool IsOpen() => ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.CraterOptions);

    public void Toggle()
    {
        // The page is built before the mode changes so there is something to show; if building
        // fails, page stays null and the Refresh below does nothing.
        EnsureBuilt();
        var M = MC();
        // The mode controller decides what a click on this tab does, opening or closing the page.
        if (M != null) M.OnTabClicked(ModeController.UIMode.CraterOptions);
        Refresh();
    }

    public void Close()
    {
        var M = MC();
        // Closing is left entirely to the mode controller; the built page and its controls are
        // kept for the next opening.
        if (M != null) M.CloseCraterOptions();
    }

    public void Open()
    {
        EnsureBuilt();
        // Already showing: only resync the controls, so the mode is not set again.
        if (IsOpen()) { Refresh(); return; }
        var M = MC();
        if (M != null) M.SetMode(ModeController.UIMode.CraterOptions);
        Refresh();
    }

    public void Refresh()
    {
        // Nothing has been built yet, so there are no controls to update.
        if (page == null) return;
        SidebarSliderRow.RefreshAll(sliders);
        for (int i = 0; i < toggles.Count; i++)
        {
            // The getter reads the live setting, so a value changed by a hotkey or by the tool is
            // picked up here.
            bool v = toggleGets[i]();
            if (toggles[i].value != v)
            {
                // SetValueWithoutNotify keeps the toggle's set delegate from running, which would
                // otherwise save the options or re-press a crater just because the panel was
                // redrawn.
                toggles[i].SetValueWithoutNotify(v);
                // The checkbox look is redrawn by hand because the value changed without an event.
                CheckboxToggle.Refresh(toggles[i], theme);
            }
        }
        if (settings != null)
        {
            // The index is set only when it differs, e.g. settings.look = 2 while the dropdown
            // shows 0 moves it to 2; an equal index is left alone.
            if (lookDrop != null && lookDrop.GetIndex() != settings.look) lookDrop.SetIndex(settings.look);
            if (worldDrop != null && worldDrop.GetIndex() != settings.world) worldDrop.SetIndex(settings.world);
        }
    }

    // A changed setting while there is no live crater only takes effect on the next one pressed.
    // With Live Edit on, changing it re-presses the crater last made (its ground is put back first).
    void Changed() { if (tool != null) tool.SettingsChanged(); else if (settings != null) settings.SaveOptions(); }
    // Plain things (space changes, option toggles): just save, nothing re-presses a crater.
    void Saved() { if (settings != null) settings.SaveOptions(); }

    // -------------------------------------------------------------------------------------
    void EnsureBuilt()
    {
        // Already built: returning here keeps a second Open or Toggle from adding every control
        // again.
        if (page != null) return;
        // Nothing to build into, or no settings to bind to; page stays null so a later call tries
        // again.
        if (uiDocument == null || uiDocument.rootVisualElement == null || settings == null) return;
        // Theme is looked up if unset, including on inactive objects, because the checkboxes,
        // dropdowns and buttons below all take it.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        page = ToolOptionsSidebarPage.BuildCollapsible(uiDocument.rootVisualElement,
            "crater-options-sidebar", "crater-options-body");
        // The sidebar page could not be made; the remaining fields stay empty and the next call
        // retries.
        if (page == null) return;

        // Short alias captured by every getter and setter delegate below, so they all read and
        // write this one settings object.
        var S = settings;

        // The beginning of a world. This is how a plate gets (re)born: the ground plus one or
        // more craters pressed together as a single undo step.
        body = ToolOptionsSidebarPage.AddSection(page, "Starting Place").Content;
        // Note, Slider, Tick and Dropdown all add to whatever section body holds at the time.
        Note("One press builds a whole cratered ground on the plate: the ground look, a scatter of craters and a big one to start from. It replaces the craters already there (one undo step).");
        for (int i = 0; i < CraterStarters.Count; i++)
        {
            // A copy per pass: the delegate would otherwise capture the single loop variable i
            // and, once the loop ends, every button would pass CraterStarters.Count.
            int idx = i;
            var st = CraterStarters.Get(idx);
            body.Add(MakeButton(st.name, st.tip, delegate
            {
                // The tool call passes true as its second argument; the controller gets only the
                // index.
                if (controller != null) controller.StartingPlace(idx);
                else if (tool != null) tool.BuildStarter(idx, true);
            }));
        }

        // ---- What the crater looks like -------------------------------------------------
        body = ToolOptionsSidebarPage.AddSection(page, "Crater").Content;
        Note("Click the ground to press a crater. These set what kind; the knobs in the sections below fine tune it.");
        // Picking a look calls ApplyLook on the settings first, so Changed sees the new look's
        // values.
        lookDrop = Dropdown("Look", new List<string>(CraterLooks.Names), new List<string>(CraterLooks.Tips), S.look,
            delegate(int i) { S.ApplyLook(i); Changed(); });

        // Switching Live Edit only saves; it reshapes nothing by itself.
        Tick("Live Edit", "On: every crater setting reshapes the LAST crater in place (its ground is put back and it is pressed again), so you can dial it in after you click. Off: settings only change the next click.",
             delegate { return S.liveEdit; }, delegate(bool v) { S.liveEdit = v; Saved(); });
        Tick("New Shape Each Click", "On: every click gets its own random rim wobble, rays and hummocks. Off: every crater is the same shape until you press New Shape.",
             delegate { return S.newSeedEachClick; }, delegate(bool v) { S.newSeedEachClick = v; Saved(); });
        // Morph changes the shape of the crater, so it goes through Changed, unlike the two ticks
        // above it.
        Tick("Morph By Size", "On: small craters come out as simple bowls and big ones as complex craters (flat floor, central peak, terraces), like real ones. It overrides Depth, Flat Floor, Wall Curve, Peak and Terraces.",
             delegate { return S.morph; }, delegate(bool v) { S.morph = v; Changed(); });
        // The label falls back to three decimals when there is no tool, e.g. 0.05 shows as
        // "0.050".
        Slider("Morph Size", 0.01f, 0.2f, delegate { return S.morphRadius; }, delegate(float v) { S.morphRadius = v; Changed(); },
               delegate(float v) { return tool != null ? tool.DiameterText(v) : v.ToString("0.000"); },
               "Morph By Size: craters about this wide are halfway between a bowl and a complex crater.");
        // New Shape only works through the tool; with no tool the button does nothing.
        body.Add(MakeButton("New Shape", "A new random shape with the same settings - for the last crater (Live Edit) and the next one.",
            delegate { if (tool != null) tool.NewShape(); }));

        // ---- Size + bowl ----------------------------------------------------------------
        body = ToolOptionsSidebarPage.AddSection(page, "Size + Bowl").Content;
        // The slider range is read from radiusMin and radiusMax once, here at build time. The
        // radius is written through SetRadius rather than straight into the field.
        Slider("Size", S.radiusMin, S.radiusMax, delegate { return S.radius; }, delegate(float v) { S.SetRadius(v); Changed(); },
               delegate(float v) { return tool != null ? tool.DiameterText(v) : v.ToString("0.000"); }, "How wide the crater is, rim to rim. [ and ] change it too.");
        // Pct shows a fraction as a whole percent, e.g. 0.2 shows as "20%".
        Slider("Depth", 0.02f, 0.35f, delegate { return S.depth; }, delegate(float v) { S.depth = v; Changed(); },
               delegate(float v) { return Pct(v); }, "Bowl depth as a share of the width. Small real craters are about 20%, big ones about 10%.");
        Slider("Rim Height", 0f, 0.12f, delegate { return S.rim; }, delegate(float v) { S.rim = v; Changed(); },
               delegate(float v) { return Pct(v); }, "How high the raised rim stands above the ground, as a share of the width (real: about 4%).");
        Slider("Flat Floor", 0f, 0.8f, delegate { return S.floorFlat; }, delegate(float v) { S.floorFlat = v; Changed(); },
               delegate(float v) { return Pct(v); }, "How much of the inside is a flat floor. 0 = a round bowl; big craters have wide flat floors.");
        Slider("Wall Curve", 0.8f, 4f, delegate { return S.wall; }, delegate(float v) { S.wall = v; Changed(); },
               delegate(float v) { return v.ToString("0.00"); }, "The shape of the inner wall. Low = straight cone; high = steep near the rim, gentle near the floor.");

        // ---- Peak + terraces ------------------------------------------------------------
        body = ToolOptionsSidebarPage.AddSection(page, "Peak + Terraces").Content;
        Slider("Central Peak", 0f, 1f, delegate { return S.peak; }, delegate(float v) { S.peak = v; Changed(); },
               delegate(float v) { return Pct(v); }, "A mountain in the middle, as a share of the depth. Big craters rebound into one.");
        Slider("Peak Width", 0.05f, 0.5f, delegate { return S.peakWidth; }, delegate(float v) { S.peakWidth = v; Changed(); },
               delegate(float v) { return Pct(v); }, "How wide the central peak is, as a share of the crater.");
        // The slider moves in floats but the setting stores a whole count, e.g. 3.6 is stored as
        // 4; 0 is labelled "None".
        Slider("Terraces", 0f, 7f, delegate { return S.terraces; }, delegate(float v) { S.terraces = Mathf.RoundToInt(v); Changed(); },
               delegate(float v) { return Mathf.RoundToInt(v) == 0 ? "None" : Mathf.RoundToInt(v).ToString(); }, "Steps slumped down the inner wall, like the big lunar craters.");
        Slider("Terrace Sharpness", 0f, 1f, delegate { return S.terraceAmt; }, delegate(float v) { S.terraceAmt = v; Changed(); },
               delegate(float v) { return Pct(v); }, "How crisp the terrace steps are. Low sun can make sharp terraces read as contour lines; soften them here.");

        // ---- Rim + ejecta ---------------------------------------------------------------
        body = ToolOptionsSidebarPage.AddSection(page, "Rim + Ejecta").Content;
        Slider("Rim Irregular", 0f, 0.35f, delegate { return S.rimIrregular; }, delegate(float v) { S.rimIrregular = v; Changed(); },
               delegate(float v) { return Pct(v); }, "How far the rim wobbles off a perfect circle.");
        // Rounded to a whole number of bulges the same way, from 2 up to 24.
        Slider("Rim Lobes", 2f, 24f, delegate { return S.rimLobes; }, delegate(float v) { S.rimLobes = Mathf.RoundToInt(v); Changed(); },
               delegate(float v) { return Mathf.RoundToInt(v).ToString(); }, "How many bulges the wobble has around the rim. Few = squared-off (Meteor Crater); many = ragged.");
        // One decimal plus a unit, e.g. 1.8 shows as "1.8 radii".
        Slider("Ejecta Reach", 1.1f, 5f, delegate { return S.ejectaReach; }, delegate(float v) { S.ejectaReach = v; Changed(); },
               delegate(float v) { return v.ToString("0.0") + " radii"; }, "How far the thrown-out blanket reaches, in crater radii.");
        Slider("Ejecta Falloff", 1.2f, 4.5f, delegate { return S.ejectaFalloff; }, delegate(float v) { S.ejectaFalloff = v; Changed(); },
               delegate(float v) { return v.ToString("0.00"); }, "How fast the blanket thins out away from the rim. High = a thick lip, little beyond.");
        Slider("Ejecta Rough", 0f, 1.5f, delegate { return S.ejectaRough; }, delegate(float v) { S.ejectaRough = v; Changed(); },
               delegate(float v) { return Pct(v); }, "Hummocks and lumps in the blanket and on the rim crest.");
        Slider("Rampart", 0f, 1f, delegate { return S.rampart; }, delegate(float v) { S.rampart = v; Changed(); },
               delegate(float v) { return Pct(v); }, "Mars style fluid ejecta: a thick blanket that flowed out and stopped in a lobed ridge near two radii.");

        // ---- Pie crust edge: a baked dough banked round the rim crest -------------------
        body = ToolOptionsSidebarPage.AddSection(page, "Pie Crust Edge").Content;
        Note("Lays a rolled, crimped, baked dough lip round the rim crest. It stays on when you pick another look; the Baked Pie look turns it on with a pie-dish bowl.");
        // Like every crater setting, the crust switch goes through Changed.
        Tick("Pie Crust Edge", "On: every crater gets a baked pie crust edge round its rim (with Live Edit on, the last crater too). Off: a plain rim.",
             delegate { return S.pieCrust; }, delegate(bool v) { S.pieCrust = v; Changed(); });
        Slider("Crust Height", 0f, 0.15f, delegate { return S.pieHeight; }, delegate(float v) { S.pieHeight = v; Changed(); },
               delegate(float v) { return Pct(v); }, "How tall the rolled crust stands, as a share of the crater's width.");
        Slider("Crust Width", 0.05f, 0.5f, delegate { return S.pieWidth; }, delegate(float v) { S.pieWidth = v; Changed(); },
               delegate(float v) { return v.ToString("0.0") + " radii"; }, "How thick the crust is across the rim (half of it), in crater radii.");
        // Whole numbers only: the float from the slider is rounded before it is stored.
        Slider("Crimps", 4f, 60f, delegate { return S.pieCrimps; }, delegate(float v) { S.pieCrimps = Mathf.RoundToInt(v); Changed(); },
               delegate(float v) { return Mathf.RoundToInt(v).ToString(); }, "How many pinches round the whole edge.");
        Slider("Crimp Depth", 0f, 1f, delegate { return S.pieCrimpDepth; }, delegate(float v) { S.pieCrimpDepth = v; Changed(); },
               delegate(float v) { return Pct(v); }, "0 = a smooth rolled lip. High = deep pinches pressed down and a fluted, scalloped outline.");
        // Signed puts "+" on positive values only, e.g. 0.4 shows as "+40%", -0.25 as "-25%" and 0
        // as "0%".
        Slider("Twist", -1f, 1f, delegate { return S.pieTwist; }, delegate(float v) { S.pieTwist = v; Changed(); },
               delegate(float v) { return Signed(v); }, "Slants the crimps across the lip for a rope-twist edge. 0 = straight pinches; the sign sets the way.");
        Slider("Browning", 0f, 1f, delegate { return S.pieBrowning; }, delegate(float v) { S.pieBrowning = v; Changed(); },
               delegate(float v) { return Pct(v); }, "How baked it looks: browned on the plump tops, pale in the pinches. 0 = raw dough. Painted into Crater Ground.");

        // ---- Impact: direction and obliqueness ------------------------------------------
        body = ToolOptionsSidebarPage.AddSection(page, "Impact").Content;
        // Whole degrees on the label, e.g. 44.6 shows as "45 deg"; the stored angle keeps its
        // fraction.
        Slider("Impact Angle", 5f, 90f, delegate { return S.angle; }, delegate(float v) { S.angle = v; Changed(); },
               delegate(float v) { return Mathf.RoundToInt(v) + " deg"; }, "90 = straight down (round). Below 60 the ejecta leans downrange; below 30 a clear zone opens uprange; below 20 the bowl stretches; below 12 the ejecta splits into a butterfly.");
        // The label rounds to whole degrees while the stored direction keeps its fraction.
        Slider("Impact Direction", 0f, 360f, delegate { return S.dir; }, delegate(float v) { S.dir = v; Changed(); },
               delegate(float v) { return Mathf.RoundToInt(v) + " deg"; }, "Which way the impactor was heading (only matters below 60 degrees).");

        // ---- Tone and rays: painted into the Crater Ground layer ------------------------
        body = ToolOptionsSidebarPage.AddSection(page, "Tone + Rays").Content;
        Note("Tone is painted into the Crater Ground layer. A repaint overwrites that layer, so put your own strokes on a layer above it.");
        // Formatted like Signed, e.g. 0.12 shows as "+12%" and -0.3 as "-30%".
        Slider("Fresh Tone", -0.5f, 0.5f, delegate { return S.freshTone; }, delegate(float v) { S.freshTone = v; Changed(); },
               delegate(float v) { return ((v > 0 ? "+" : "") + Mathf.RoundToInt(v * 100f) + "%"); }, "Fresh craters are brighter than the old ground around them (+); shell holes are scorched darker (-).");
        // Stored as a whole count, with 0 shown as "None".
        Slider("Rays", 0f, 40f, delegate { return S.rays; }, delegate(float v) { S.rays = Mathf.RoundToInt(v); Changed(); },
               delegate(float v) { return Mathf.RoundToInt(v) == 0 ? "None" : Mathf.RoundToInt(v).ToString(); }, "Bright streaks thrown far out from young craters.");
        Slider("Ray Length", 2f, 16f, delegate { return S.rayLength; }, delegate(float v) { S.rayLength = v; Changed(); },
               delegate(float v) { return v.ToString("0.0") + " radii"; }, "How far the longest rays reach, in crater radii.");
        // The range runs below zero, and the label gets the same signed percent as Fresh Tone.
        Slider("Ray Strength", -0.6f, 1f, delegate { return S.rayStrength; }, delegate(float v) { S.rayStrength = v; Changed(); },
               delegate(float v) { return ((v > 0 ? "+" : "") + Mathf.RoundToInt(v * 100f) + "%"); }, "How bright the rays are. Below 0 they are dark streaks (scorch, soot).");

        // ---- Age --------------------------------------------------------------------------
        body = ToolOptionsSidebarPage.AddSection(page, "Age").Content;
        // Age and Keep Old Ground are both fractions from 0 to 1 shown as percents, and both go
        // through Changed.
        Slider("Age", 0f, 1f, delegate { return S.age; }, delegate(float v) { S.age = v; Changed(); },
               delegate(float v) { return Pct(v); }, "Wear: the rim slumps, the bowl fills in, the tone and rays fade into the ground.");
        Slider("Keep Old Ground", 0f, 1f, delegate { return S.inherit; }, delegate(float v) { S.inherit = v; Changed(); },
               delegate(float v) { return Pct(v); }, "How much of what was there before survives inside the new crater (older craters, hills).");

        // ---- Scatter Many: spray craters across the plate in one undo step ---------------
        body = ToolOptionsSidebarPage.AddSection(page, "Scatter Many").Content;
        Note("Presses many craters at once with the current look: lots of small ones, a few big ones, oldest first. One undo step.");
        // Scatter values only save; they take effect the next time Scatter is pressed, not on any
        // crater already there.
        Slider("Count", 1f, 800f, delegate { return S.scatterCount; }, delegate(float v) { S.scatterCount = Mathf.RoundToInt(v); Saved(); },
               delegate(float v) { return Mathf.RoundToInt(v).ToString(); }, "How many craters.");
        // With a tool the label is the tool's diameter text, the same as the Size slider.
        Slider("Smallest", 0.003f, 0.1f, delegate { return S.scatterMinR; }, delegate(float v) { S.scatterMinR = v; Saved(); },
               delegate(float v) { return tool != null ? tool.DiameterText(v) : v.ToString("0.000"); }, "The smallest crater's width.");
        Slider("Biggest", 0.01f, 0.3f, delegate { return S.scatterMaxR; }, delegate(float v) { S.scatterMaxR = v; Saved(); },
               delegate(float v) { return tool != null ? tool.DiameterText(v) : v.ToString("0.000"); }, "The biggest crater's width.");
        Slider("Small : Big", 0.5f, 3.5f, delegate { return S.scatterSlope; }, delegate(float v) { S.scatterSlope = v; Saved(); },
               delegate(float v) { return v.ToString("0.00"); }, "Higher = far more small craters than big ones (real surfaces are about 1.8).");
        Slider("Youngest Age", 0f, 1f, delegate { return S.scatterAgeMin; }, delegate(float v) { S.scatterAgeMin = v; Saved(); },
               delegate(float v) { return Pct(v); }, "The least worn crater in the scatter.");
        Slider("Oldest Age", 0f, 1f, delegate { return S.scatterAgeMax; }, delegate(float v) { S.scatterAgeMax = v; Saved(); },
               delegate(float v) { return Pct(v); }, "The most worn crater in the scatter. Bigger craters tend to be older.");
        Tick("Random Impact Angles", "On: each crater comes in at its own angle and direction, as real ones do (most fairly steep, a few grazing). Off: all use Impact Angle.",
             delegate { return S.scatterRandomAngle; }, delegate(bool v) { S.scatterRandomAngle = v; Saved(); });
        Tick("Morph By Size", "On: the big ones in the scatter become complex craters, the small ones bowls.",
             delegate { return S.scatterMorph; }, delegate(bool v) { S.scatterMorph = v; Saved(); });
        // With no tool the button does nothing.
        body.Add(MakeButton("Scatter", "Press the craters now (on top of what is there). One undo step.",
            delegate { if (tool != null) tool.Scatter(); }));

        // ---- Ground: new terrain ------------------------------------------------------------
        // New Ground makes a NEW piece of ground with the current Hills and Grain (it wipes
        // the existing craters - same as a fresh plate).
        body = ToolOptionsSidebarPage.AddSection(page, "Ground").Content;
        // Names and tips are filled in step, so row i of the dropdown gets the tip of world i.
        var worldNames = new List<string>(); var worldTips = new List<string>();
        for (int i = 0; i < CraterWorlds.Count; i++) { worldNames.Add(CraterWorlds.Get(i).name); worldTips.Add(CraterWorlds.Get(i).tip); }
        // The pick is handed to the tool only; settings.world is not written here, and with no
        // tool the next Refresh moves the dropdown back to settings.world.
        worldDrop = Dropdown("Ground", worldNames, worldTips, S.world,
            delegate(int i) { if (tool != null) tool.SetWorld(i); });
        // Shown scaled by 100, e.g. 0.035 shows as "3.5"; it only affects the next New Ground.
        Slider("Hills", 0f, 0.06f, delegate { return S.hills; }, delegate(float v) { S.hills = v; Saved(); },
               delegate(float v) { return (v * 100f).ToString("0.0"); }, "How tall the rolling ground is under the craters (next New Ground).");
        // Shown scaled by 1000, e.g. 0.0025 shows as "2.5".
        Slider("Grain", 0f, 0.006f, delegate { return S.grain; }, delegate(float v) { S.grain = v; Saved(); },
               delegate(float v) { return (v * 1000f).ToString("0.0"); }, "Fine roughness of the ground (next New Ground).");
        // New Ground goes through the tool only; with no tool the button does nothing.
        body.Add(MakeButton("New Ground", "Fresh ground in this look with these Hills and Grain. The craters on the plate are cleared (one undo step).",
            delegate { if (tool != null) tool.NewGround(); }));

        // A first sync once every control exists, so the page opens showing the current settings.
        Refresh();
    }

    /// <summary>
    /// Fractions become whole percents, e.g. 0.07 becomes "7%".
    /// </summary>
    static string Pct(float v) { return Mathf.RoundToInt(v * 100f) + "%"; }
    static string Signed(float v) { return (v > 0 ? "+" : "") + Mathf.RoundToInt(v * 100f) + "%"; }
    static string Deg(float v) { return Mathf.RoundToInt(v) + " deg"; }
    static string Radii(float v) { return v.ToString("0.0") + " radii"; }

    /// <summary>
    /// Builds the row in the current body and keeps its handle, so Refresh updates it with the
    /// others.
    /// </summary>
    void Slider(string label, float min, float max, System.Func<float> get, System.Action<float> set,
                System.Func<float, string> format, string explanation)
    {
        sliders.Add(SidebarSliderRow.Build(body, label, min, max, get, set, format, explanation));
    }

    void Tick(string label, string tooltip, System.Func<bool> get, System.Action<bool> set)
    {
        // A plain UI Toolkit Toggle, restyled by CheckboxToggle below.
        var toggle = new Toggle(label);
        toggle.tooltip = tooltip;
        toggle.style.marginTop = 6;
        // The starting value is set without notify, so building the page does not run set and save
        // the options or re-press a crater.
        toggle.SetValueWithoutNotify(get());
        CheckboxToggle.Attach(toggle, theme);
        // Only user changes (and value sets that notify) reach set from here on.
        toggle.RegisterValueChangedCallback(e => set(e.newValue));
        body.Add(toggle);
        // Added to both lists at once to keep the index pairing Refresh relies on.
        toggles.Add(toggle);
        toggleGets.Add(get);
    }

    DarkDropdown Dropdown(string label, List<string> choices, List<string> tips, int index, System.Action<int> onPick)
    {
        // The slider-row and slider-head classes give the dropdown the same label header and
        // spacing as the slider rows.
        var holder = new VisualElement(); holder.AddToClassList("slider-row");
        var head = new VisualElement(); head.AddToClassList("slider-head");
        var lab = new Label(label); lab.AddToClassList("slider-label"); head.Add(lab);
        holder.Add(head);

        var dd = new DarkDropdown();
        dd.theme = theme;
        dd.SetChoices(choices);
        // Tips are optional; with null the rows get no tooltips.
        if (tips != null) dd.SetRowTooltips(tips);
        // SetIndex runs before onPick is hooked up below, so the starting index never reaches
        // onPick.
        dd.SetIndex(index);
        dd.onIndexChanged += delegate(int i) { onPick(i); };
        holder.Add(dd);
        body.Add(holder);
        return dd;
    }

    /// <summary>
    /// Adds a wrapped help text to the current section.
    /// </summary>
    void Note(string text)
    {
        // whiteSpace Normal lets long notes wrap to the sidebar width instead of running on one
        // line.
        var l = new Label(text); l.AddToClassList("tint-note"); l.style.whiteSpace = WhiteSpace.Normal;
        body.Add(l);
    }

    /// <summary>
    /// Unlike the other helpers, this one does not add to body; the caller places the button.
    /// </summary>
    Button MakeButton(string text, string tooltip, System.Action onClick)
    {
        var b = new Button();
        b.text = text; b.tooltip = tooltip; b.AddToClassList("tbtn");
        b.style.height = 28; b.style.marginTop = 6;
        // The click runs onClick directly; there is no Changed or Saved step, so each action
        // decides for itself what to store.
        b.clicked += onClick;
        AccentHoverButton.AttachAll(theme, b);
        return b;
    }
}
