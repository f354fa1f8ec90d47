/*
 * Builds a floating UI Toolkit panel that edits the settings of a SpaceMetalController and
 * switches a SpaceLightingPreview. Initialize must run first, with the UIDocument. It finds any
 * collaborators not assigned in the Inspector, builds the window once, subscribes Refresh to both
 * components' change events, and starts the window closed. The window holds top switches, four tab
 * pages in a scroll view and a footer. Edits go from widgets into the controller through get/set
 * delegates kept in binding lists, followed by Push and SavePrefs. Refresh copies controller state
 * back into every widget without raising their change callbacks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.SpaceMetal
{
    /// <summary>Space Metal: one look, several apps.</summary>
    public class SpaceMetalWindowController : MonoBehaviour
    {
        /// <summary>
        /// Any of these left unassigned is looked up in Initialize, including on inactive objects.
        /// Each use is null-checked, so a missing one disables its controls rather than throwing.
        /// </summary>
        public SpaceMetalController controller;
        public SpaceLightingPreview spaceLighting;
        public PaintEngine paintEngine;
        public ExportWindow exportWindow;
        public UIThemeController theme;
        public StatusBarController statusBar;

        /// <summary>
        /// Each key is a SegmentedControl option value, a key of pages and the string saved in user
        /// preferences. ShowTab replaces any other string with TabLook.
        /// </summary>
        public const string TabLook = "look";
        public const string TabReflect = "reflect";
        public const string TabStudio = "studio";
        public const string TabExport = "export";
        /// <summary>Which page is shown.</summary>
        public string activeTab = TabLook;

        /// <summary>
        /// Written only by SetOpen. OnRootKeyDown ignores Escape while it is false.
        /// </summary>
        public bool open;
        /// <summary>
        /// All three are read once, in BuildWindow. Changing them after Initialize does not resize
        /// the existing window or grip.
        /// </summary>
        public float minWidth = 300f;
        public float minHeight = 300f;
        public float pageMinHeight = 330f;

        /// <summary>
        /// One page per tab key, all children of pageScroll. ShowTab displays exactly one of them.
        /// </summary>
        private readonly Dictionary<string, VisualElement> pages =
            new Dictionary<string, VisualElement>();
        /// <summary>
        /// Filled by AddSlider and AddSwatch while the pages are built. Refresh walks both lists to
        /// copy controller values back into the widgets.
        /// </summary>
        private readonly List<SliderBinding> sliders = new List<SliderBinding>();
        private readonly List<SwatchBinding> swatches = new List<SwatchBinding>();

        private VisualElement host;
        private VisualElement window;
        private VisualElement header;
        public Button closeBox;
        private Button dockBtn;
        private SegmentedControl tabsSeg;
        private SegmentedControl maskSeg;
        private ScrollView pageScroll;
        private Toggle onBox;
        private Toggle lightingBox;
        private Toggle kitBox;
        private DarkDropdown presetDropdown;
        private Label footer;
        private Label metalNote;
        /// <summary>
        /// userMoved becomes true on the first header drag move and is never reset, so after that
        /// the window is never re-centred. wantCenter is set on open and cleared only when
        /// placement succeeds.
        /// </summary>
        private bool userMoved;
        private bool wantCenter;

        /// <summary>
        /// Tracks the single pointer that started a header drag. dragPointerId is -1 when no drag
        /// is active.
        /// </summary>
        private bool dragging;
        private int dragPointerId = -1;

        /// <summary>
        /// The order matters here. Resolve runs before BuildWindow because the checkboxes, mask
        /// control and preset dropdown read controller fields for their starting values. activeTab
        /// is loaded before BuildWindow so the tab strip and first page start on the saved tab.
        /// With a null document nothing is built, and SetOpen then only flips the flag.
        /// </summary>
        public void Initialize(UIDocument doc)
        {
            if (doc == null || doc.rootVisualElement == null) return;
            VisualElement root = doc.rootVisualElement;
            // Falls back to the root when there is no element named "app". The host falls back to
            // app when there is no overlay element.
            VisualElement app = root.Q("app") ?? root;
            host = root.Q("viewport-overlay") ?? app;

            if (controller == null) controller = FindObjectOfType<SpaceMetalController>(true);
            if (spaceLighting == null) spaceLighting = FindObjectOfType<SpaceLightingPreview>(true);
            if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
            if (exportWindow == null) exportWindow = FindObjectOfType<ExportWindow>(true);
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
            if (controller != null) controller.Resolve();

            // A saved value that is not a known tab key is corrected to TabLook by ShowTab during
            // the build.
            activeTab = UserPreferences.GetSpaceMetalTab(TabLook);
            BuildWindow();
            // Subscribing after BuildWindow means the first Refresh already finds every widget and
            // binding in place.
            if (controller != null) controller.OnChanged += Refresh;
            if (spaceLighting != null) spaceLighting.OnAppliedChanged += Refresh;

            dockBtn = root.Q<Button>("spacemetal-btn");
            if (dockBtn != null) dockBtn.clicked += Toggle;
            // Registered in the TrickleDown phase so the app element sees Escape before the
            // focused descendant handles it.
            app.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
            // Starting closed also runs the closing branch of SetOpen, which saves the
            // controller's preferences once.
            SetOpen(false);
        }

        /// <summary>
        /// Removes the same two handlers Initialize added and closes any open preset popup.
        /// </summary>
        private void OnDestroy()
        {
            if (controller != null) controller.OnChanged -= Refresh;
            if (spaceLighting != null) spaceLighting.OnAppliedChanged -= Refresh;
            if (presetDropdown != null) presetDropdown.ClosePopup();
        }

        #region Open and close

        public void Toggle() { SetOpen(!open); }

        /// <summary>
        /// Opening calls Refresh first, so the window shows current values, then centres it unless
        /// the user has dragged it. Closing closes the preset popup and saves preferences. When
        /// window is null, only the flag changes.
        /// </summary>
        public void SetOpen(bool value)
        {
            open = value;
            if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            if (open)
            {
                Refresh();
                if (!userMoved)
                {
                    wantCenter = true;
                    // Placement can fail before layout has resolved. wantCenter then stays true,
                    // and the GeometryChangedEvent callback registered in BuildWindow retries.
                    CenterWindow();
                }
            }
            else
            {
                if (presetDropdown != null) presetDropdown.ClosePopup();
                if (controller != null) controller.SavePrefs();
            }
        }

        #endregion

        #region Build

        /// <summary>
        /// The children are added in the order header, top controls, tab strip, page scroll,
        /// footer, which sets the panel's vertical layout. pageScroll must exist before NewPage
        /// runs, because each page is added to it. ShowTab runs only after all four pages are
        /// registered, and the window joins the host before the resize grip is attached.
        /// </summary>
        private void BuildWindow()
        {
            window = new VisualElement();
            window.name = "spacemetal-window";
            window.AddToClassList("mesh-panel");
            window.style.position = Position.Absolute;
            window.style.width = 330f;
            // Caps the window at 92% of its parent's height. The pageScroll, which grows to fill
            // the space, is where tall pages scroll.
            window.style.maxHeight = Length.Percent(92f);
            window.style.display = DisplayStyle.None;

            header = new VisualElement();
            header.AddToClassList("mesh-panel-header");
            closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false),
                "Close the Space Metal window");
            header.Add(closeBox);
            Label title = new Label("Space Metal");
            title.AddToClassList("mesh-panel-title");
            // Ignoring picking lets a press on the title or spacer land on the header itself, so
            // the drag handlers receive it.
            title.pickingMode = PickingMode.Ignore;
            header.Add(title);
            VisualElement sp = new VisualElement();
            sp.AddToClassList("spacer");
            sp.pickingMode = PickingMode.Ignore;
            header.Add(sp);
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
            window.Add(header);

            BuildTopControls();
            BuildTabStrip();

            pageScroll = new ScrollView(ScrollViewMode.Vertical);
            pageScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            pageScroll.style.flexGrow = 1f;
            // Keeps a short page from collapsing the window height when switching tabs.
            pageScroll.style.minHeight = pageMinHeight;
            window.Add(pageScroll);

            pages[TabLook] = NewPage();
            pages[TabReflect] = NewPage();
            pages[TabStudio] = NewPage();
            pages[TabExport] = NewPage();
            BuildLookPage(pages[TabLook]);
            BuildReflectPage(pages[TabReflect]);
            BuildStudioPage(pages[TabStudio]);
            BuildExportPage(pages[TabExport]);

            footer = HeadJarWidgets.Prose("", HeadJarWidgets.TextDim);
            footer.style.marginTop = 6f;
            footer.style.marginBottom = 8f;
            window.Add(footer);

            ShowTab(activeTab);
            // Fires on every layout change. CenterWindow returns at once after a successful
            // placement or a user drag, so later calls do nothing.
            window.RegisterCallback<GeometryChangedEvent>(evt => CenterWindow());
            host.Add(window);
            WindowResizeGrip.Attach(window, minWidth, minHeight, null);
        }

        /// <summary>The effect switch, the light switch, and what it applies to - which decide
        /// everything, so they sit above the tabs and are visible whichever one is open.</summary>
        private void BuildTopControls()
        {
            VisualElement topWrap = new VisualElement();
            HeadJarWidgets.Indent(topWrap);
            topWrap.style.marginTop = 8f;
            // Both checkboxes route their change to their component, show that component's
            // lastReport through Say, then Refresh. The report is read after the setter, so the
            // footer shows the message from this change.
            onBox = HeadJarWidgets.Checkbox("Space Metal",
                "Add the artist metal on top of the PBR look: a broad sun sheen, a tight glint, "
                + "edge-bright reflections of a fake studio and a little diffuse - so metal reads "
                + "in black space, where real metal goes dark. Turns the PBR Display on with it.",
                controller != null && controller.effectOn, theme,
                v =>
                {
                    if (controller == null) return;
                    controller.SetEffectOn(v);
                    Say(controller.lastReport);
                    Refresh();
                });
            topWrap.Add(onBox);
            lightingBox = HeadJarWidgets.Checkbox("Space Lighting",
                "See it the way space lights it: black sky, one hard sun, no ambient, nothing to "
                + "reflect. Everything goes back as it was when you untick it. Aim the sun by "
                + "dragging in Lighting mode.",
                spaceLighting != null && spaceLighting.applied, theme, v =>
                {
                    if (spaceLighting == null) return;
                    spaceLighting.SetApplied(v);
                    Say(spaceLighting.lastReport);
                    Refresh();
                });
            topWrap.Add(lightingBox);
            window.Add(topWrap);

            Label onLabel = HeadJarWidgets.FieldLabel("Applies to");
            onLabel.style.marginLeft = 12f;
            onLabel.style.marginTop = 6f;
            window.Add(onLabel);
            // The value "metal" sets metalOnly to true and any other value sets it to false. The
            // initial selection is "metal" when there is no controller.
            maskSeg = new SegmentedControl(theme);
            maskSeg.onChange = v =>
            {
                if (controller == null) return;
                controller.SetMetalOnly(v == "metal");
                Refresh();
            };
            VisualElement seg = maskSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option
                {
                    value = "metal", label = "Metal areas",
                    tooltip = "Follow the Metallic channel: painted metal gets Space Metal, paint does not."
                },
                new SegmentedControl.Option
                {
                    value = "whole", label = "Whole model",
                    tooltip = "Every surface gets Space Metal, whatever its Metallic value."
                }
            }, controller == null || controller.metalOnly ? "metal" : "whole");
            HeadJarWidgets.Indent(seg);
            window.Add(seg);
            // Starts empty. Refresh fills and shows it only when metal-only mode would visibly
            // change nothing.
            metalNote = HeadJarWidgets.Prose("", HeadJarWidgets.WarnAmber);
            metalNote.style.marginTop = 2f;
            window.Add(metalNote);
        }

        private void BuildTabStrip()
        {
            tabsSeg = new SegmentedControl(theme);
            // A tab change both shows the page and saves the choice, so the next Initialize
            // reopens on it.
            tabsSeg.onChange = v =>
            {
                ShowTab(v);
                UserPreferences.SaveSpaceMetalTab(v);
            };
            VisualElement strip = tabsSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option
                {
                    value = TabLook, label = "Look",
                    tooltip = "A preset, and the two highlights the sun makes."
                },
                new SegmentedControl.Option
                {
                    value = TabReflect, label = "Reflect",
                    tooltip = "How much it reflects, face-on and at the edges."
                },
                new SegmentedControl.Option
                {
                    value = TabStudio, label = "Studio",
                    tooltip = "The fake room the metal reflects - it is never seen, only reflected."
                },
                new SegmentedControl.Option
                {
                    value = TabExport, label = "Export",
                    tooltip = "Take the look to Blender, Unreal, Unity and LightWave."
                }
            }, activeTab);
            HeadJarWidgets.Indent(strip);
            strip.style.marginTop = 10f;
            strip.style.marginBottom = 4f;
            window.Add(strip);
        }

        /// <summary>
        /// Pages start hidden and are appended to pageScroll in creation order. Only ShowTab makes
        /// one visible.
        /// </summary>
        private VisualElement NewPage()
        {
            VisualElement page = new VisualElement();
            page.style.display = DisplayStyle.None;
            page.style.paddingBottom = 10f;
            pageScroll.Add(page);
            return page;
        }

        /// <summary>
        /// For example, ShowTab("colors") finds no such key, shows the Look page and sets activeTab
        /// to "look". tabsSeg already exists during the build because BuildTabStrip runs first.
        /// </summary>
        private void ShowTab(string tab)
        {
            if (!pages.ContainsKey(tab)) tab = TabLook;
            activeTab = tab;
            foreach (KeyValuePair<string, VisualElement> kv in pages)
                kv.Value.style.display = kv.Key == tab ? DisplayStyle.Flex : DisplayStyle.None;
            if (tabsSeg != null) tabsSeg.SetValue(tab);
        }

        private void BuildLookPage(VisualElement page)
        {
            page.Add(Spaced(HeadJarWidgets.SectionLabel("PRESET")));
            // lastPresetIndex is set to -1 by every slider or swatch edit. Max turns that into 0,
            // so the dropdown opens on the first name.
            presetDropdown = HeadJarWidgets.Dropdown(SpaceMetalPresets.Names(),
                controller != null ? Mathf.Max(0, controller.lastPresetIndex) : 0,
                "A starting point. Classic LightWave is the look this tool is named for; Real (black) is "
                + "what physics gives you, kept for comparison.", theme, OnPresetPicked);
            HeadJarWidgets.Indent(presetDropdown);
            page.Add(presetDropdown);

            page.Add(Spaced(HeadJarWidgets.SectionLabel("BROAD SHEEN")));
            // These getter and setter lambdas use controller without a null check. They run only
            // from the value-changed callback, UpdateSliderLabel and Refresh, and each of those
            // returns first when controller is null.
            AddSlider(page, "Strength", 0f, 4f, () => controller.sheenStrength, v => controller.sheenStrength = v,
                "How bright the wide highlight is. It lights faces that reflect nothing at all, which is most of a hull in space.");
            AddSlider(page, "Width", 0f, 1f, () => controller.sheenWidth, v => controller.sheenWidth = v,
                "How far round the hull the sheen spreads. Wide and strong at once is not a real material - that is the point.");
            AddSlider(page, "Metal color", 0f, 1f, () => controller.sheenTint, v => controller.sheenTint = v,
                "0 = white highlights, 1 = highlights take the metal's color (gold stays gold).");

            page.Add(Spaced(HeadJarWidgets.SectionLabel("SUN GLINT")));
            AddSlider(page, "Boost", 0f, 4f, () => controller.highlightBoost, v => controller.highlightBoost = v,
                "Extra brightness in the sharp sun glint, on top of the PBR one.");
            AddSlider(page, "Sharpness", 0f, 1f, () => controller.highlightSharpness,
                v => controller.highlightSharpness = v,
                "How small the glint is. The sun is a point, so real glints are tiny.");

            page.Add(Spaced(HeadJarWidgets.SectionLabel("FILL")));
            AddSlider(page, "Diffuse", 0f, 1f, () => controller.diffuseAmount, v => controller.diffuseAmount = v,
                "A little flat color from the sun, which bare metal does not have.");
            // The range stops at 0.3, so the shadow side can only be lifted a little.
            AddSlider(page, "Ambient floor", 0f, 0.3f, () => controller.ambientFloor, v => controller.ambientFloor = v,
                "Keeps the shadow side from going pure black.");
        }

        private void BuildReflectPage(VisualElement page)
        {
            page.Add(Spaced(HeadJarWidgets.SectionLabel("REFLECTIONS")));
            AddSlider(page, "Strength", 0f, 2f, () => controller.reflectStrength, v => controller.reflectStrength = v,
                "How much of the fake studio the metal reflects.");
            AddSlider(page, "Metal color", 0f, 1f, () => controller.reflectTint, v => controller.reflectTint = v,
                "1 = reflections take the metal's color, as real metals do. 0 = white, like paint.");
            page.Add(Spaced(HeadJarWidgets.SectionLabel("FACE TO EDGE")));
            AddSlider(page, "Face-on", 0f, 1f, () => controller.fresnelFace, v => controller.fresnelFace = v,
                "Reflection where the surface faces you. Low keeps the middle of a panel dark.");
            AddSlider(page, "At the edge", 0f, 1f, () => controller.fresnelEdge, v => controller.fresnelEdge = v,
                "Reflection at grazing angles, where the hull turns away - the bright rims.");
            // The range starts at 0.5 rather than 0, so the exponent never reaches zero.
            AddSlider(page, "Falloff", 0.5f, 8f, () => controller.fresnelPower, v => controller.fresnelPower = v,
                "How close to the edge the brightening happens. Higher = a thinner rim.");
            page.Add(HeadJarWidgets.Prose(
                "Real metal fixes these by what it is made of. Here they are yours.", HeadJarWidgets.TextDim));
        }

        private void BuildStudioPage(VisualElement page)
        {
            page.Add(Spaced(HeadJarWidgets.SectionLabel("WHAT THE METAL REFLECTS")));
            page.Add(HeadJarWidgets.Prose(
                "A room that is never seen, only reflected - so space can stay black while the hull still has "
                + "something to show. Click a swatch to take the brush color.", HeadJarWidgets.TextDim));
            // Each swatch reads and writes one controller colour through the delegates given here.
            AddSwatch(page, "Sky", () => controller.envSky, v => controller.envSky = v);
            AddSwatch(page, "Horizon", () => controller.envHorizon, v => controller.envHorizon = v);
            AddSwatch(page, "Ground", () => controller.envGround, v => controller.envGround = v);
            AddSlider(page, "Horizon band", 0f, 1f, () => controller.envHorizonWidth,
                v => controller.envHorizonWidth = v,
                "How tall the bright horizon line is. It draws the long streak across curved hulls.");
            AddSlider(page, "Softboxes", 0f, 4f, () => controller.envSoftbox, v => controller.envSoftbox = v,
                "Two big studio lights in the room: they become the crisp shapes in the reflection.");
            // A full turn either way, in degrees. Both ends represent the same orientation.
            AddSlider(page, "Turn", -180f, 180f, () => controller.envRotationDegrees,
                v => controller.envRotationDegrees = v,
                "Spin the room round the model to move the reflections.");
            AddSlider(page, "Softness", 0f, 1f, () => controller.envSoftness, v => controller.envSoftness = v,
                "Blur the whole room. Rough metal blurs it more on its own.");
        }

        private void BuildExportPage(VisualElement page)
        {
            page.Add(Spaced(HeadJarWidgets.SectionLabel("THE KIT")));
            // Unlike the sliders, this writes the flag and saves preferences straight away without
            // calling Push.
            kitBox = HeadJarWidgets.Checkbox("Write the kit with every export",
                "Off by default. When ticked, and Space Metal is on, File > Export also writes a "
                + "(name)_SpaceMetal folder beside the textures.",
                controller != null && controller.writeKitWithExports, theme,
                v =>
                {
                    if (controller != null) { controller.writeKitWithExports = v; controller.SavePrefs(); }
                });
            HeadJarWidgets.Indent(kitBox);
            page.Add(kitBox);

            page.Add(HeadJarWidgets.Prose(
                "The kit is a folder beside the textures with the look for each app:", HeadJarWidgets.TextDim));
            page.Add(HeadJarWidgets.Prose(
                "Blender - a script that builds the node material.\n"
                + "Unreal 5 - a script that imports the maps and builds the materials.\n"
                + "Unity URP - a shader and a component that puts it on the model.\n"
                + "LightWave - an LWO export carries it in its surfaces; the numbers are in a text file "
                + "for FBX and OBJ.\n"
                + "Anything else - a recipe file with every value, and the studio as an EXR.",
                HeadJarWidgets.Text));
            page.Add(HeadJarWidgets.Prose(
                "A PBR set export carries the most: the metal mask, roughness and normal maps go with it. "
                + "Use LWO for LightWave.", HeadJarWidgets.TextDim));

            // Clicking calls OpenExport, which looks up the Export window again if it was not
            // found during Initialize.
            Button go = HeadJarWidgets.GreenButton("Export...",
                "Opens the Export window. With Space Metal on, the kit is written beside whatever it exports.",
                OpenExport);
            HeadJarWidgets.Indent(go);
            go.style.marginTop = 10f;
            page.Add(go);
        }

        #endregion

        #region Controls

        /// <summary>
        /// Sets the top margin on the given element and returns that same element, so it can wrap
        /// an argument inline.
        /// </summary>
        private static VisualElement Spaced(VisualElement e) { e.style.marginTop = 12f; return e; }

        /// <summary>
        /// The slider starts at 0, and its real value arrives on the first Refresh. Each change
        /// runs set, sets lastPresetIndex to -1, Pushes and relabels. Saving is deferred to
        /// PointerCaptureOutEvent, so a drag writes preferences once when it ends rather than on
        /// every step.
        /// </summary>
        private void AddSlider(VisualElement page, string text, float min, float max,
            System.Func<float> get, System.Action<float> set, string tooltip)
        {
            SliderBinding b = new SliderBinding { text = text, get = get, set = set };
            b.label = HeadJarWidgets.FieldLabel(text);
            b.label.style.marginLeft = 12f;
            b.label.style.marginTop = 6f;
            page.Add(b.label);
            b.slider = new Slider(min, max, SliderDirection.Horizontal, 0f);
            b.slider.tooltip = tooltip;
            HeadJarWidgets.Indent(b.slider);
            b.slider.RegisterValueChangedCallback(evt =>
            {
                if (controller == null) return;
                b.set(evt.newValue);
                // Refresh only updates the dropdown when the index is zero or more, so -1 leaves
                // it showing the last preset picked.
                controller.lastPresetIndex = -1;
                controller.Push();
                UpdateSliderLabel(b);
            });
            b.slider.RegisterCallback<PointerCaptureOutEvent>(evt =>
            {
                if (controller != null) controller.SavePrefs();
            });
            page.Add(b.slider);
            sliders.Add(b);
        }

        /// <summary>
        /// Label text is the stored name, three spaces, then the value to two places in invariant
        /// culture. For example, a value of 1.254 gives "Strength   1.25" with a full stop in every
        /// locale.
        /// </summary>
        private void UpdateSliderLabel(SliderBinding b)
        {
            if (b.label == null || controller == null) return;
            b.label.text = b.text + "   " + b.get().ToString("0.00",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The swatch has no background of its own until Refresh colours it from get. A click
        /// copies the paint engine's brush colour into the controller, then Pushes, saves and
        /// refreshes. If either the controller or the paint engine is missing, the click does
        /// nothing.
        /// </summary>
        private void AddSwatch(VisualElement page, string text, System.Func<Color> get, System.Action<Color> set)
        {
            VisualElement row = HeadJarWidgets.Row();
            HeadJarWidgets.Indent(row);
            row.style.marginTop = 6f;
            VisualElement swatch = new VisualElement();
            swatch.style.width = 36f;
            swatch.style.height = 18f;
            swatch.style.borderTopLeftRadius = 4f;
            swatch.style.borderTopRightRadius = 4f;
            swatch.style.borderBottomLeftRadius = 4f;
            swatch.style.borderBottomRightRadius = 4f;
            swatch.style.borderTopWidth = 1f;
            swatch.style.borderBottomWidth = 1f;
            swatch.style.borderLeftWidth = 1f;
            swatch.style.borderRightWidth = 1f;
            Color line = HeadJarWidgets.LineStrong;
            swatch.style.borderTopColor = line;
            swatch.style.borderBottomColor = line;
            swatch.style.borderLeftColor = line;
            swatch.style.borderRightColor = line;
            swatch.tooltip = "Click to take the current brush color for the " + text.ToLowerInvariant() + ".";
            swatch.RegisterCallback<ClickEvent>(evt =>
            {
                if (controller == null || paintEngine == null) return;
                Color c = paintEngine.brushColor;
                // Alpha is forced to 1, so the studio colour is opaque whatever the brush alpha
                // is.
                c.a = 1f;
                set(c);
                controller.lastPresetIndex = -1;
                controller.Push();
                controller.SavePrefs();
                Refresh();
            });
            row.Add(swatch);
            Label label = HeadJarWidgets.FieldLabel(text);
            label.style.marginLeft = 8f;
            row.Add(label);
            page.Add(row);
            SwatchBinding s = new SwatchBinding();
            s.swatch = swatch;
            s.get = get;
            swatches.Add(s);
        }

        /// <summary>
        /// Applies the preset, lets the controller react through AfterExternalChange, then reports
        /// it. The index is clamped for the message only; for example, index 7 with five names
        /// reports the fifth name.
        /// </summary>
        private void OnPresetPicked(int index)
        {
            if (controller == null) return;
            SpaceMetalPresets.Apply(controller, index);
            controller.AfterExternalChange();
            Say("Space Metal preset: " + SpaceMetalPresets.Names()[Mathf.Clamp(index, 0,
                SpaceMetalPresets.Names().Count - 1)] + (controller.effectOn ? "." : " (tick Space Metal to see it)."));
        }

        /// <summary>
        /// Looks up the Export window again at click time, because it may have been absent when
        /// Initialize ran.
        /// </summary>
        private void OpenExport()
        {
            if (exportWindow == null) exportWindow = FindObjectOfType<ExportWindow>(true);
            if (exportWindow != null) exportWindow.Open();
            else Say("The Export window is not available.");
        }

        /// <summary>
        /// Null or empty messages are dropped, so a blank report never wipes the footer or status
        /// bar.
        /// </summary>
        private void Say(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            if (footer != null) footer.text = message;
            if (statusBar != null) statusBar.SetStatus(message);
        }

        /// <summary>Put the controls back to match the effect - called after any external change.</summary>
        public void Refresh()
        {
            // Does nothing without a controller. SetValueWithoutNotify keeps the slider callbacks
            // from firing, so a refresh does not reset lastPresetIndex, Push or relabel twice.
            if (controller == null) return;
            HeadJarWidgets.SetCheckbox(onBox, controller.effectOn, theme);
            HeadJarWidgets.SetCheckbox(lightingBox, spaceLighting != null && spaceLighting.applied, theme);
            HeadJarWidgets.SetCheckbox(kitBox, controller.writeKitWithExports, theme);
            if (maskSeg != null) maskSeg.SetValue(controller.metalOnly ? "metal" : "whole");
            if (presetDropdown != null && controller.lastPresetIndex >= 0)
                presetDropdown.SetIndex(controller.lastPresetIndex);
            for (int i = 0; i < sliders.Count; i++)
            {
                sliders[i].slider.SetValueWithoutNotify(sliders[i].get());
                UpdateSliderLabel(sliders[i]);
            }
            for (int i = 0; i < swatches.Count; i++)
                swatches[i].swatch.style.backgroundColor = swatches[i].get();
            if (metalNote != null)
            {
                // The warning shows only when all of these hold: the effect is on, the mask is
                // metal-only, the paint engine exists and reports isPainting, and the model has no
                // metal.
                bool empty = controller.effectOn && controller.metalOnly && paintEngine != null
                             && paintEngine.isPainting && !controller.ModelHasMetal();
                metalNote.text = empty
                    ? "Nothing on this model is metal yet, so nothing changes. Paint Metallic, or pick Whole model."
                    : "";
                metalNote.style.display = empty ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // The footer is filled from lastReport only while it is empty. After Say writes to it,
            // Refresh never overwrites it.
            if (footer != null && string.IsNullOrEmpty(footer.text) && !string.IsNullOrEmpty(controller.lastReport))
                footer.text = controller.lastReport;
        }

        #endregion

        #region Drag, fit

        /// <summary>
        /// Presses on a Button, on a direct child of one, or on the close box are ignored so those
        /// controls click normally. Capturing the pointer on the header keeps move and up events
        /// coming while the pointer leaves the header.
        /// </summary>
        private void OnHeaderDown(PointerDownEvent evt)
        {
            VisualElement t = evt.target as VisualElement;
            if (t is Button || (t != null && t.parent is Button)) return;
            if (t != null && (t == closeBox || t.parent == closeBox)) return;
            dragging = true;
            dragPointerId = evt.pointerId;
            PointerCaptureHelper.CapturePointer(header, evt.pointerId);
            evt.StopPropagation();
        }

        private void OnHeaderMove(PointerMoveEvent evt)
        {
            if (!dragging || evt.pointerId != dragPointerId) return;
            // Set on the first move event of a drag, even one with zero delta, which stops all
            // later centring.
            userMoved = true;
            // A NaN resolved offset falls back to the current layout position. For example, a left
            // of 100 with a delta x of 5 gives 105.
            float left = window.resolvedStyle.left;
            float top = window.resolvedStyle.top;
            if (float.IsNaN(left)) left = window.layout.x;
            if (float.IsNaN(top)) top = window.layout.y;
            window.style.left = left + evt.deltaPosition.x;
            window.style.top = top + evt.deltaPosition.y;
            evt.StopPropagation();
        }

        /// <summary>
        /// Ends only the drag started by the same pointer, and releases capture only if the header
        /// still holds it.
        /// </summary>
        private void OnHeaderUp(PointerUpEvent evt)
        {
            if (!dragging || evt.pointerId != dragPointerId) return;
            dragging = false;
            dragPointerId = -1;
            if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
                PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
            evt.StopPropagation();
        }

        /// <summary>
        /// Does nothing once the user has moved the window or no centring is pending. wantCenter
        /// clears only when Place returns true.
        /// </summary>
        private void CenterWindow()
        {
            if (window == null || userMoved || !wantCenter) return;
            if (DockWindowPlacement.Place(window)) wantCenter = false;
        }

        /// <summary>
        /// Only Escape is handled, and only while the window is open. Other keys pass through
        /// untouched.
        /// </summary>
        private void OnRootKeyDown(KeyDownEvent evt)
        {
            if (!open) return;
            if (evt.keyCode == KeyCode.Escape)
            {
                SetOpen(false);
                evt.StopPropagation();
            }
        }

        #endregion

        /// <summary>
        /// text keeps the bare name, because the label's own text has the current value appended.
        /// </summary>
        private class SliderBinding
        {
            public Slider slider;
            public Label label;
            public string text;
            public System.Func<float> get;
            public System.Action<float> set;
        }

        /// <summary>
        /// Holds only a getter, for Refresh to colour the swatch. Writes go through the set
        /// delegate captured in the click callback.
        /// </summary>
        private class SwatchBinding
        {
            public VisualElement swatch;
            public System.Func<Color> get;
        }
    }
}
