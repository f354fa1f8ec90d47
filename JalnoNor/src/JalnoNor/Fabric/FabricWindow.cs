/*
 * Builds and runs a floating, draggable panel of UI Toolkit controls that edit the controller's
 * shared FabricSettings. Setup sizes and places the window inside its host and builds the fixed
 * chrome once: the title bar, the page tabs, a scroll view holding one container per page, and a
 * status line. Rebuild then clears and refills every page from the current settings. Each control
 * writes straight into the settings, saves them, and asks the controller to redo the cloth, trim,
 * pose, props or look; choices that change which controls exist also schedule a Rebuild. Update
 * polls the controller's status and export text each frame, and the header's pointer handlers drag
 * the window within its host.
 */
using System;
using System.Collections.Generic;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// The Fabric panel: a floating window in the editor.
    ///
    /// The window does no painting of its own: it reads and writes <see cref="FabricSettings"/> and
    /// tells <see cref="FabricController"/> what to rebuild. Every page and row is drawn by
    /// the code below.
    /// </summary>
    public class FabricWindow : MonoBehaviour
    {
        /// <summary>
        /// Every page builder reads the settings through this and calls it for rebuilds, status and
        /// export, so Setup must assign it before anything is built.
        /// </summary>
        public FabricController controller;

        /// <summary>
        /// Top-left corner of the window in the host's coordinates; Setup overwrites both to pin
        /// the window near the host's right edge, and dragging updates them.
        /// </summary>
        public float posX = 40f;
        public float posY = 40f;
        public float width = 360f;
        /// <summary>
        /// Setup lowers this to the host height minus 20 when the host is shorter; longer pages
        /// then scroll inside pageScroll.
        /// </summary>
        public float maxHeight = 640f;

        /// <summary>The element the floating window is placed in.</summary>
        public VisualElement host;

        public UIThemeController theme;

        /// <summary>
        /// Set by HideVisual and cleared by Show; while true, Update does no polling.
        /// </summary>
        public bool hidden;

        /// <summary>
        /// These ids serve as keys in pages, as the values of the page tabs and as what is stored
        /// in S.page; ShowPage falls back to PageFabric for any other id.
        /// </summary>
        public const string PageFabric = "fabric";
        public const string PageShape = "shape";
        public const string PageScene = "scene";
        public const string PageLook = "look";
        public const string PageExport = "export";

        /// <summary>
        /// Stays null until BuildChrome runs, which is why Show, HideVisual and Rebuild check it
        /// first.
        /// </summary>
        public VisualElement root;
        public VisualElement header;
        public Label statusLabel;
        /// <summary>
        /// exportSentence and patternLabel are replaced by new labels on every Rebuild; Update
        /// writes to the current exportSentence.
        /// </summary>
        public Label exportSentence;
        public Label patternLabel;
        public Button playButton;

        /// <summary>
        /// Survives Rebuild, which re-shows this page after refilling all of them.
        /// </summary>
        public string activePage = PageFabric;
        /// <summary>
        /// Filled once in BuildChrome with five containers; Rebuild only clears their children, so
        /// the containers and their order in the scroll view never change.
        /// </summary>
        private readonly Dictionary<string, VisualElement> pages = new Dictionary<string, VisualElement>();
        private SegmentedControl pageSeg;
        private ScrollView pageScroll;

        /// <summary>
        /// Every dropdown made by AddDrop since the last Rebuild, kept so CloseAllPopups can reach
        /// their popups.
        /// </summary>
        private readonly List<DarkDropdown> drops = new List<DarkDropdown>();

        /// <summary>
        /// Drag state: moving is true between a header pointer-down and pointer-up; grabStart is
        /// the pointer position at the down and grabX/grabY the window position then, so each move
        /// is measured from the start rather than summed step by step.
        /// </summary>
        private bool moving;
        private Vector2 grabStart;
        private float grabX;
        private float grabY;

        /// <summary>
        /// Last status text copied into statusLabel; Update compares against it so the label is
        /// only written when the controller's text changes.
        /// </summary>
        private string shownStatus = "";

        /// <summary>
        /// Reads through controller each time, so it fails if controller is null; Rebuild and
        /// Update check controller before using it.
        /// </summary>
        private FabricSettings S => controller.settings;

        /// <summary>
        /// The order matters: the position is worked out from the host size before BuildChrome
        /// reads posX, posY and maxHeight, root is added to the host before Rebuild, and
        /// ShowPage(S.page) comes last to restore the saved page.
        /// </summary>
        public void Setup(FabricController owner, VisualElement hostElement)
        {
            controller = owner;
            host = hostElement;
            // The true argument lets the search include inactive objects.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

            // Before layout has run, resolvedStyle can give NaN or zero, so the host is taken as
            // 1000 by 700 in that case.
            float max = host.resolvedStyle.width;
            if (float.IsNaN(max) || max < 1f) max = 1000f;
            float maxH = host.resolvedStyle.height;
            if (float.IsNaN(maxH) || maxH < 1f) maxH = 700f;
            // Example: a host 500 tall gives min(640, 480) = 480; a host 900 tall leaves 640.
            maxHeight = Mathf.Min(maxHeight, maxH - 20f);
            // Example: a host 1000 wide gives 1000 - 360 - 24 = 616, so the window's right edge
            // sits 24 px in from the host's; a host 300 wide gives max(10, -84) = 10.
            posX = Mathf.Max(10f, max - width - 24f);
            posY = 16f;

            BuildChrome();
            host.Add(root);
            root.BringToFront();
            Rebuild();
            ShowPage(S.page);
        }

        public void Show()
        {
            hidden = false;
            if (root != null)
            {
                root.style.display = DisplayStyle.Flex;
                root.BringToFront();
            }
            // Refills every page so settings changed while hidden show up; Rebuild does nothing if
            // Setup has not run.
            Rebuild();
        }

        public void HideVisual()
        {
            hidden = true;
            // Popups are closed before the window goes, so none stay open over the host with
            // nothing showing behind them.
            CloseAllPopups();
            if (root != null) root.style.display = DisplayStyle.None;
        }

        private void OnDestroy()
        {
            // drops holds the dropdowns from the last Rebuild, so this reaches every popup the
            // pages can have open.
            CloseAllPopups();
        }

        private void Update()
        {
            // Nothing is polled while hidden or before Setup has assigned a controller.
            if (hidden || controller == null) return;
            if (statusLabel != null && controller.lastStatus != shownStatus)
            {
                shownStatus = controller.lastStatus;
                statusLabel.text = shownStatus;
            }
            // Describe runs every frame, but only while the Export page is showing, and the label
            // is only assigned when its text differs.
            if (exportSentence != null && controller.exporter != null && activePage == PageExport)
            {
                string s = controller.exporter.Describe();
                if (exportSentence.text != s) exportSentence.text = s;
            }
        }

        // ---------------- Chrome ----------------

        private void BuildChrome()
        {
            // The window is placed absolutely at posX/posY within the host; maxHeight caps its
            // growth and the hidden overflow clips children to the rounded corners.
            root = new VisualElement();
            root.name = "fabric-window";
            root.style.position = Position.Absolute;
            root.style.left = posX;
            root.style.top = posY;
            root.style.width = width;
            root.style.maxHeight = maxHeight;
            root.style.backgroundColor = TfWidgets.Panel;
            TfWidgets.Round(root, 10f);
            TfWidgets.SetBorder(root, 1f, TfWidgets.LineStrong);
            root.style.overflow = Overflow.Hidden;

            header = new VisualElement();
            WindowTitleBar.StyleHeader(header);
            // All three pointer callbacks go on the header only, so dragging can start nowhere
            // else in the window.
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
            root.Add(header);

            // The close button goes through the controller's HideWindow rather than calling
            // HideVisual here.
            var close = WindowChromeButtons.CreateCloseButton(() => controller.HideWindow(),
                "Put the Fabric window away (Fabric Settings... brings it back)");
            header.Add(close);

            var title = WindowTitleBar.CreateTitle("Fabric");
            header.Add(title);

            // Tab changes show the page and persist it; later calls to ShowPage keep the tabs in
            // step through SetValue.
            pageSeg = new SegmentedControl(theme);
            pageSeg.onChange = (v) =>
            {
                ShowPage(v);
                // Stored from activePage rather than v, so a value ShowPage rejected is saved as
                // the fallback page.
                S.page = activePage;
                S.Save();
            };
            var tabs = pageSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = PageFabric, label = "Fabric", tooltip = "What it is, the pattern on it, and how big." },
                new SegmentedControl.Option { value = PageShape, label = "Shape", tooltip = "Fringe, grommets, header, curtain panels." },
                new SegmentedControl.Option { value = PageScene, label = "Scene", tooltip = "Flying on a pole, on a floor, or at a window - and the wind." },
                new SegmentedControl.Option { value = PageLook, label = "Look", tooltip = "Fabric type: shine, weave, weight." },
                new SegmentedControl.Option { value = PageExport, label = "Export", tooltip = "OBJ + MTL + PNG." }
            }, PageFabric);
            tabs.style.marginLeft = 8f;
            tabs.style.marginRight = 8f;
            tabs.style.marginTop = 8f;
            tabs.style.marginBottom = 4f;
            tabs.style.flexShrink = 0f;
            root.Add(tabs);

            // The scroll view takes whatever height is left (grow and shrink 1) while the tabs and
            // status line have flexShrink 0, so they stay visible when root reaches maxHeight.
            pageScroll = new ScrollView(ScrollViewMode.Vertical);
            pageScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            pageScroll.style.flexGrow = 1f;
            pageScroll.style.flexShrink = 1f;
            pageScroll.style.paddingLeft = 12f;
            pageScroll.style.paddingRight = 12f;
            pageScroll.style.paddingBottom = 8f;
            root.Add(pageScroll);

            // One container per page, all hidden at first; ShowPage only switches their display.
            foreach (var id in new[] { PageFabric, PageShape, PageScene, PageLook, PageExport })
            {
                var p = new VisualElement();
                p.style.display = DisplayStyle.None;
                p.style.paddingBottom = 8f;
                pageScroll.Add(p);
                pages[id] = p;
            }

            // Status line
            var bottom = new VisualElement();
            bottom.style.flexShrink = 0f;
            bottom.style.borderTopWidth = 1f;
            bottom.style.borderTopColor = TfWidgets.Line;
            bottom.style.paddingLeft = 12f;
            bottom.style.paddingRight = 12f;
            bottom.style.paddingTop = 4f;
            bottom.style.paddingBottom = 6f;
            statusLabel = new Label("");
            statusLabel.style.color = TfWidgets.TextDim;
            statusLabel.style.fontSize = 11f;
            statusLabel.style.whiteSpace = WhiteSpace.Normal;
            bottom.Add(statusLabel);
            root.Add(bottom);
        }

        public void ShowPage(string id)
        {
            // An empty or unknown id, such as a bad saved S.page, falls back to PageFabric.
            if (string.IsNullOrEmpty(id) || !pages.ContainsKey(id)) id = PageFabric;
            activePage = id;
            foreach (var kv in pages)
                kv.Value.style.display = kv.Key == id ? DisplayStyle.Flex : DisplayStyle.None;
            if (pageSeg != null) pageSeg.SetValue(id);
            // Each page switch starts at the top, and popups close because their dropdown may now
            // sit on a hidden page.
            if (pageScroll != null) pageScroll.scrollOffset = Vector2.zero;
            CloseAllPopups();
        }

        // ---------------- Build ----------------

        public void Rebuild()
        {
            // Does nothing until Setup has run. Popups are closed before drops is cleared, because
            // after the clear the old dropdowns could no longer be reached.
            if (root == null || controller == null || S == null) return;
            CloseAllPopups();
            drops.Clear();
            foreach (var page in pages.Values) page.Clear();

            // Every page is rebuilt, not just the shown one, so switching tabs later needs no
            // rebuild.
            BuildFabricPage(pages[PageFabric]);
            BuildShapePage(pages[PageShape]);
            BuildScenePage(pages[PageScene]);
            BuildLookPage(pages[PageLook]);
            BuildExportPage(pages[PageExport]);

            // Re-applies visibility to the refilled pages, resets the scroll and syncs the tabs.
            ShowPage(activePage);
        }

        private void Changed()
        {
            // Every control calls this after writing S; it only persists, and any update of the
            // cloth is a separate controller call.
            S.Save();
        }

        private void RebuildLater()
        {
            // Rebuild is deferred to the UI scheduler so the page holding the control whose
            // callback is running is not cleared during that callback.
            if (root != null) root.schedule.Execute(new Action(Rebuild));
        }

        private void Status(string s)
        {
            // Null or empty messages are dropped, so the status line keeps its last text when a
            // call returns nothing.
            if (!string.IsNullOrEmpty(s)) controller.Say(s);
        }

        // ---------------- Fabric page ----------------

        private void BuildFabricPage(VisualElement page)
        {
            page.Add(TfWidgets.SectionLabel("Kind"));
            // The values are FabricKind's integer values as strings, parsed back in the callback.
            AddSeg(page, new[] { "0", "1", "2", "3" }, new[] { "Rug", "Round", "Flag", "Curtain" },
                new[] { "Rectangular rug: lies on the floor, fringe on the ends.",
                        "Round rug: the middle square of the pattern, cut to a circle.",
                        "Flag: grommets and a canvas header along the pole edge.",
                        "Curtain: one panel or a pair, pleated on a rod." },
                ((int)S.kind).ToString(), (v) =>
                {
                    var k = (FabricKind)int.Parse(v);
                    // Picking the kind already set does nothing.
                    if (k == S.kind) return;
                    S.kind = k;
                    // The current material preset is applied again under the new kind, then the
                    // cloth is rebuilt and the window refilled, since the size and Shape controls
                    // depend on the kind.
                    S.ApplyPreset(S.PresetIndex);
                    Changed();
                    controller.RequestRebuild(0f);
                    RebuildLater();
                });

            page.Add(TfWidgets.SectionLabel("Pattern"));
            var patternRow = TfWidgets.Row();
            // The controller reports back with a message; the page is rebuilt afterwards so the
            // pattern note and size sliders show the loaded pattern.
            var load = MakeButton("Load Pattern...", () =>
                controller.LoadPattern((msg) => { Status(msg); RebuildLater(); }));
            load.tooltip = "Pick an image. It goes on its own Pattern layer under your Paint layer, and the cloth takes its shape.";
            patternRow.Add(load);
            page.Add(patternRow);
            // The note is fixed when the page is built; the size in pixels is only shown when a
            // pattern texture is held.
            patternLabel = Note(page, string.IsNullOrEmpty(controller.patternName)
                ? "No pattern yet - the cloth is plain. You can also just paint on it."
                : "On the cloth: " + controller.patternName +
                  (controller.pattern != null ? " (" + controller.pattern.width + " x " + controller.pattern.height + " px)" : ""));

            page.Add(TfWidgets.SectionLabel("Size"));
            if (S.kind == FabricKind.RoundRug)
            {
                // A round rug gets a single slider, and its diameter is stored in WidthMm.
                AddSlider(page, "Diameter", 300f, 5000f, () => S.WidthMm, (v) => { S.WidthMm = v; Changed(); controller.RequestRebuild(0.5f); },
                    Len, "Across the rug. Changing it rebuilds the cloth; paint comes with it.");
            }
            else
            {
                // A flag's fly is its long edge and rugs/curtains put their long edge across the
                // top, so the labels track what the shape reads as rather than just the numbers.
                float maxA = S.kind == FabricKind.Flag ? 5000f : 6000f;
                // Example: a Curtain gets Width up to 6000 and Drop up to 4000; a Flag gets Fly up
                // to 5000 and Hoist up to 3000; a rectangular rug gets Width and Length up to 6000
                // each.
                float maxB = S.kind == FabricKind.Curtain ? 4000f : (S.kind == FabricKind.Flag ? 3000f : 6000f);
                string aLabel = S.kind == FabricKind.Flag ? "Fly" : "Width";
                string bLabel = S.kind == FabricKind.Flag ? "Hoist" : (S.kind == FabricKind.Curtain ? "Drop" : "Length");
                AddSlider(page, aLabel, 200f, maxA, () => S.WidthMm, (v) => { S.WidthMm = v; Changed(); controller.RequestRebuild(0.5f); },
                    Len, S.kind == FabricKind.Flag ? "Fly: from the pole to the free end." : "Left to right across the pattern.");
                AddSlider(page, bLabel, 200f, maxB, () => S.HeightMm, (v) => { S.HeightMm = v; Changed(); controller.RequestRebuild(0.5f); },
                    Len, S.kind == FabricKind.Flag ? "Hoist: the edge along the pole." : "Bottom to top of the pattern.");
            }
            Note(page, "Loading a pattern sets the shape to match it. Size changes rebuild the cloth; the pattern and your paint come with it.");

            page.Add(TfWidgets.SectionLabel("Detail"));
            var detRow = new List<string>();
            // One entry per detail level, with a vertex estimate worked out for the settings as
            // they are when the page is built.
            for (int i = 0; i < FabricSettings.DetailNames.Length; i++)
                detRow.Add(FabricSettings.DetailNames[i] + " - " + FabricMeshBuilder.EstimateVertices(S, i).ToString("N0") + " vertices");
            // No label, so the dropdown fills the row; the picked index is stored directly as
            // S.detail.
            AddDrop(page, null, detRow, S.detail, (i) => { S.detail = i; Changed(); controller.RequestRebuild(0.05f); });
        }

        // ---------------- Shape page ----------------

        private void BuildShapePage(VisualElement page)
        {
            // Flags and curtains get their own builders; every other kind gets the fringe
            // controls.
            switch (S.kind)
            {
                case FabricKind.Flag: BuildFlagTrim(page); break;
                case FabricKind.Curtain: BuildCurtainShape(page); break;
                default: BuildFringe(page); break;
            }
        }

        private void BuildFringe(VisualElement page)
        {
            page.Add(TfWidgets.SectionLabel("Fringe"));
            // A round rug has no straight end, so "ends" is not a word that fits it.
            if (S.kind == FabricKind.RoundRug)
            {
                // Only 0 or 3 can be picked here, and any positive fringeMode shows as "3"; e.g. a
                // mode of 1 shows "Fringe all round" while S still holds 1 until the user picks.
                AddSeg(page, new[] { "0", "3" }, new[] { "No fringe", "Fringe all round" }, null,
                    S.fringeMode > 0 ? "3" : "0", (v) => { S.fringeMode = int.Parse(v); Changed(); controller.RefreshTrim(); RebuildLater(); });
            }
            else
            {
                // The dropdown index is the fringe mode itself, so FringeModeNames must list modes
                // in their numeric order.
                AddDrop(page, "Where", new List<string>(FabricSettings.FringeModeNames), S.fringeMode,
                    (i) => { S.fringeMode = i; Changed(); controller.RefreshTrim(); RebuildLater(); });
            }
            // With fringe off, its length, spacing and colour stay hidden; the mode callbacks call
            // RebuildLater so they appear once fringe is turned on.
            if (S.fringeMode <= 0) return;

            // Fringe changes only call RefreshTrim; the cloth itself is not rebuilt.
            AddSlider(page, "Length", 20f, 250f, () => S.fringeLengthMm, (v) => { S.fringeLengthMm = v; Changed(); controller.RefreshTrim(); },
                Len, "How far the tassels reach past the edge.");
            AddSlider(page, "Spacing", 4f, 20f, () => S.fringeSpacingMm, (v) => { S.fringeSpacingMm = v; Changed(); controller.RefreshTrim(); },
                Len, "Distance between tassels.");
            AddDrop(page, "Color", new List<string>(FabricSettings.FringeColorNames), S.fringeColor,
                (i) => { S.fringeColor = i; Changed(); controller.RefreshTrim(); });
        }

        private void BuildFlagTrim(VisualElement page)
        {
            page.Add(TfWidgets.SectionLabel("Hoist edge"));
            // The segment values "1" and "0" stand for S.header true and false.
            AddSeg(page, new[] { "1", "0" }, new[] { "Canvas header", "Plain edge" },
                new[] { "A white canvas band along the pole edge carries the grommets.",
                        "The grommets go straight through the printed cloth." },
                S.header ? "1" : "0", (v) =>
                {
                    S.header = v == "1";
                    Changed();
                    // Going between the two changes where the holes are cut, so it needs the
                    // cloth rebuilt; between two grommet counts the header does not move.
                    controller.RequestRebuild(0.05f);
                    RebuildLater();
                });

            page.Add(TfWidgets.SectionLabel("Grommets"));
            var counts = new List<string>();
            // A count of 0 is shown as tied at the corners; the stored grommetCount is the index
            // into GrommetCounts, not the count.
            for (int i = 0; i < FabricSettings.GrommetCounts.Length; i++)
                counts.Add(FabricSettings.GrommetCounts[i] == 0 ? "None (tied at the corners)" : FabricSettings.GrommetCounts[i] + " grommets");
            AddDrop(page, "How many", counts, S.grommetCount, (i) => { S.grommetCount = i; Changed(); GrommetsChanged(); });

            var sizes = new List<string>();
            // Hole sizes are shown in the user's units, and grommetSize stores the index, not the
            // size.
            for (int i = 0; i < FabricSettings.GrommetHoleMm.Length; i++)
                sizes.Add(UnitDisplay.Format(FabricSettings.GrommetHoleMm[i]) + " hole");
            AddDrop(page, "Hole size", sizes, S.grommetSize, (i) => { S.grommetSize = i; Changed(); GrommetsChanged(); });
            AddDrop(page, "Metal", new List<string>(FabricSettings.MetalNames), S.grommetMetal,
                (i) => { S.grommetMetal = i; Changed(); controller.RefreshTrim(); });

            // The note follows S.header as it was at build time; changing the header calls
            // RebuildLater so the note is rebuilt.
            Note(page, S.header
                ? "Grommets sit in the header, so changing them leaves the printed cloth alone."
                : "With a plain edge the holes are cut through the cloth, so changing them rebuilds it (paint comes with it).");
        }

        private void GrommetsChanged()
        {
            // The choice goes by HeaderWidth rather than the header flag: with a header of
            // positive width only the trim and props are redone, otherwise the holes are in the
            // cloth and it is rebuilt.
            if (S.HeaderWidth() > 0f) { controller.RefreshTrim(); controller.RequestProps(); }
            else controller.RequestRebuild(0.05f);
        }

        private void BuildCurtainShape(VisualElement page)
        {
            page.Add(TfWidgets.SectionLabel("Panels"));
            // RebuildLater after a change so the Open slider appears or disappears with the pair.
            AddSeg(page, new[] { "1", "2" }, new[] { "One panel", "A pair" },
                new[] { "One curtain across the window.", "Two curtains that part in the middle. The pattern runs across both." },
                S.panels.ToString(), (v) => { S.panels = int.Parse(v); Changed(); controller.RequestRebuild(0.05f); RebuildLater(); });
            if (S.panels == 2)
            {
                // The gap only moves the pose and props; the cloth is not rebuilt.
                AddSlider(page, "Open", 0f, 2000f, () => S.openMm, (v) => { S.openMm = v; Changed(); controller.NotePose(); controller.RequestProps(); },
                    Len, "The gap between the two panels.");
            }
            // Gathering lives on the Scene page: there it is a property of how the curtain is
            // hung and what can move it, and that is the same for any fabric of any shape.
            Note(page, "Fullness and pleat width are on the Scene page under Window - any fabric can hang there.");
        }

        // ---------------- Scene page ----------------

        private void BuildScenePage(VisualElement page)
        {
            page.Add(TfWidgets.SectionLabel("Where"));
            // The values are FabricScene's integer values as strings; the window is refilled
            // because each scene shows different sections.
            AddSeg(page, new[] { "0", "1", "2" }, new[] { "Flying", "Floor", "Window" },
                new[] { "On a flagpole, pinned along the left edge, in the wind.", "Lying on floorboards.", "Hung from a rod at the top edge in front of a lit window." },
                ((int)S.Scene).ToString(), (v) => { S.Scene = (FabricScene)int.Parse(v); Changed(); controller.NoteScene(); RebuildLater(); });

            // Floor gets the wrinkle controls; Flying and Window share the wind controls under
            // different labels, and Window also gets the hanging controls.
            switch (S.Scene)
            {
                case FabricScene.Floor:
                    page.Add(TfWidgets.SectionLabel("On the floor"));
                    AddSlider(page, "Wrinkles", 0f, 1f, () => S.wrinkles, (v) => { S.wrinkles = v; Changed(); controller.NotePose(); },
                        Pct, "Soft ridges where the rug has rucked up.");
                    AddSlider(page, "Curled corner", 0f, 1f, () => S.curl, (v) => { S.curl = v; Changed(); controller.NotePose(); },
                        Pct, "One corner lifting off the floor.");
                    var shuffleRow = TfWidgets.Row();
                    // Bumping the seed keeps the wrinkle and curl amounts but changes where they
                    // fall.
                    var shuffle = MakeButton("Shuffle wrinkles", () => { S.seed++; Changed(); controller.NotePose(); });
                    shuffle.tooltip = "Same amount, different places (and a different curled corner).";
                    shuffleRow.Add(shuffle);
                    page.Add(shuffleRow);
                    break;

                default:
                    page.Add(TfWidgets.SectionLabel(S.Scene == FabricScene.Flying ? "Wind" : "Breeze"));
                    AddSlider(page, S.Scene == FabricScene.Flying ? "Wind" : "Breeze", 0f, 1f, () => S.wind, (v) => { S.wind = v; Changed(); controller.NotePose(); },
                        Pct, S.Scene == FabricScene.Flying ? "Calm droops, strong streams out and ripples fast." : "How much the hem sways.");
                    var playRow = TfWidgets.Row();
                    // Kept in a field so the click handler can relabel this same button after
                    // toggling S.playing, without a Rebuild.
                    playButton = MakeButton(S.playing ? "Pause" : "Play", () =>
                    {
                        S.playing = !S.playing;
                        Changed();
                        controller.NotePose();
                        if (playButton != null) playButton.text = S.playing ? "Pause" : "Play";
                    });
                    playButton.tooltip = "Stop the motion where it is, to look closely or to paint.";
                    playRow.Add(playButton);
                    page.Add(playRow);
                    Note(page, "While it moves, a brush stroke lands where the cloth last stood still. Pause to paint exactly where you click.");

                    if (S.Scene == FabricScene.Window)
                    {
                        page.Add(TfWidgets.SectionLabel("Hanging"));
                        AddSlider(page, "Fullness", 0f, 1f, () => S.fullness, (v) => { S.fullness = v; Changed(); controller.NotePose(); controller.RequestProps(); },
                            Pct, "0 hangs flat like a banner; 100% is deeply gathered.");
                        AddSlider(page, "Pleat width", 60f, 300f, () => S.pleatWidthMm, (v) => { S.pleatWidthMm = v; Changed(); controller.NotePose(); controller.RequestProps(); },
                            Len, "Cloth used by one fold, measured flat.");
                        AddSlider(page, "Backlight", 0f, 1f, () => S.backlight, (v) => { S.backlight = v; Changed(); controller.NoteLook(); },
                            Pct, "Daylight coming through the cloth.");
                    }
                    break;
            }
        }

        // ---------------- Look page ----------------

        private void BuildLookPage(VisualElement page)
        {
            page.Add(TfWidgets.SectionLabel("Fabric"));
            // A preset overwrites the sliders' values in S, so the page is rebuilt to show them,
            // because each slider only reads its value when it is built.
            AddDrop(page, null, FabricMaterialPreset.Names(), S.PresetIndex, (i) =>
            {
                S.ApplyPreset(i);
                Changed();
                controller.NoteLook();
                controller.NotePose();
                controller.RequestProps();
                RebuildLater();
                // The status shows the chosen preset's name followed by its hint.
                Status(FabricMaterialPreset.Get(i).name + ": " + FabricMaterialPreset.Get(i).hint + ".");
            });
            // Uses the hint of the preset current at build time; RebuildLater after a pick keeps
            // it in step.
            Note(page, S.Preset.hint + ". Picking a fabric sets the sliders below; after that they are yours.");

            AddSlider(page, "Shine", 0f, 1f, () => S.smoothness, (v) => { S.smoothness = v; Changed(); controller.NoteLook(); },
                Pct, "Matte wool at 0, satin near the top.");
            // The range goes to 2 and uses Pct, so the top of the slider reads "200%".
            AddSlider(page, "Weave", 0f, 2f, () => S.weaveStrength, (v) => { S.weaveStrength = v; Changed(); controller.NoteLook(); },
                Pct, "How strongly the threads show up close.");
            AddSlider(page, "Weight", 0f, 1f, () => S.weight, (v) => { S.weight = v; Changed(); controller.NotePose(); controller.RequestProps(); },
                Pct, "Heavy cloth moves slower, waves smaller and droops more.");
            AddSlider(page, "Stiffness", 0f, 1f, () => S.stiffness, (v) => { S.stiffness = v; Changed(); controller.NotePose(); controller.RequestProps(); },
                Pct, "Stiff cloth makes longer waves and broader folds.");
        }

        // ---------------- Export page ----------------

        private void BuildExportPage(VisualElement page)
        {
            page.Add(TfWidgets.SectionLabel("Pose"));
            AddSeg(page, new[] { "shown", "flat" }, new[] { "As shown", "Flat" },
                new[] { "The cloth exactly as it is on screen now.", "Laid out flat - for an engine that drapes it itself." },
                S.exportFlat ? "flat" : "shown", (v) => { S.exportFlat = v == "flat"; Changed(); });
            Note(page, "The PNG is every visible layer flattened. The trim (fringe, grommets, header) goes in the OBJ as its own objects with plain colours.");

            var bottomRow = new VisualElement();
            bottomRow.style.flexDirection = FlexDirection.Row;
            bottomRow.style.alignItems = Align.Center;
            bottomRow.style.marginTop = 12f;
            // The negative side margins cancel the scroll view's 12 px padding so the bar spans
            // the window's full width, and the padding puts the inner spacing back.
            bottomRow.style.marginLeft = -12f;
            bottomRow.style.marginRight = -12f;
            bottomRow.style.paddingLeft = 12f;
            bottomRow.style.paddingRight = 12f;
            bottomRow.style.paddingTop = 8f;
            bottomRow.style.paddingBottom = 8f;
            bottomRow.style.backgroundColor = TfWidgets.Panel2;
            bottomRow.style.borderTopWidth = 1f;
            bottomRow.style.borderTopColor = TfWidgets.LineStrong;

            // Starts empty when there is no exporter; while the Export page is showing, Update
            // keeps it current.
            exportSentence = new Label(controller.exporter != null ? controller.exporter.Describe() : "");
            exportSentence.style.flexGrow = 1f;
            exportSentence.style.flexShrink = 1f;
            exportSentence.style.whiteSpace = WhiteSpace.Normal;
            exportSentence.style.color = TfWidgets.TextMid;
            exportSentence.style.fontSize = 11f;
            exportSentence.style.marginRight = 8f;
            bottomRow.Add(exportSentence);

            var export = MakeButton("Export...", () =>
            {
                // Export's returned text goes to the status line; an empty result leaves the
                // status unchanged.
                if (controller.exporter != null) Status(controller.exporter.Export());
            });
            export.style.flexGrow = 0f;
            export.style.width = 92f;
            bottomRow.Add(export);

            page.Add(bottomRow);
        }

        // ---------------- Formatting ----------------

        private static string Len(float mm) { return UnitDisplay.Format(mm); }
        /// <summary>
        /// Example: 0.456 gives RoundToInt(45.6) = 46, shown as "46%".
        /// </summary>
        private static string Pct(float v) { return Mathf.RoundToInt(v * 100f) + "%"; }

        private Button MakeButton(string text, Action onClick)
        {
            // The theme may still be null if Setup found none, so the lookup is tried again for
            // each button.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            return TfWidgets.Button(text, onClick, theme);
        }

        /// <summary>
        /// Returns the label so a caller can keep it, as BuildFabricPage does for patternLabel.
        /// </summary>
        private Label Note(VisualElement parent, string text)
        {
            var l = new Label(text);
            l.style.color = TfWidgets.TextDim;
            l.style.fontSize = 11f;
            l.style.whiteSpace = WhiteSpace.Normal;
            l.style.marginTop = 6f;
            parent.Add(l);
            return l;
        }

        /// <summary>
        /// values and labels are parallel arrays; tips may be null or shorter, and any missing tip
        /// falls back to that option's label.
        /// </summary>
        private void AddSeg(VisualElement parent, string[] values, string[] labels, string[] tips,
            string current, Action<string> onChange)
        {
            var seg = new SegmentedControl(theme);
            var options = new List<SegmentedControl.Option>();
            for (int i = 0; i < values.Length; i++)
                options.Add(new SegmentedControl.Option
                {
                    value = values[i],
                    label = labels[i],
                    tooltip = tips != null && i < tips.Length ? tips[i] : labels[i]
                });
            var el = seg.Build(options, current);
            el.style.marginTop = 2f;
            el.style.marginBottom = 2f;
            // onChange is assigned after Build, so selecting the initial value while building
            // cannot reach the callback.
            seg.onChange = (v) => { if (onChange != null) onChange(v); };
            parent.Add(el);
        }

        /// <summary>A picker with an optional label on its left.</summary>
        private void AddDrop(VisualElement parent, string label, List<string> choices, int index, Action<int> onPick)
        {
            var row = TfWidgets.Row();
            if (!string.IsNullOrEmpty(label))
            {
                var l = new Label(label);
                l.style.color = TfWidgets.TextMid;
                l.style.width = 84f;
                l.style.fontSize = 11f;
                row.Add(l);
            }
            var drop = TfWidgets.Dropdown(choices, index, onPick);
            // The theme is only passed on when one was found; each dropdown is recorded in drops
            // so its popup can be closed later.
            if (theme != null) drop.theme = theme;
            drop.style.flexGrow = 1f;
            drops.Add(drop);
            row.Add(drop);
            parent.Add(row);
        }

        /// <summary>
        /// A named slider with a readout to the right.
        /// <paramref name="read"/> gives the value the slider starts at.
        /// </summary>
        private void AddSlider(VisualElement parent, string name, float lo, float hi,
            Func<float> read, Action<float> write, Func<float, string> format, string tip)
        {
            var row = TfWidgets.Row();
            if (!string.IsNullOrEmpty(tip)) row.tooltip = tip;

            var label = new Label(name);
            label.style.color = TfWidgets.TextMid;
            label.style.width = 84f;
            label.style.fontSize = 11f;
            row.Add(label);

            // The value is set without a notification so building the page does not call write and
            // save. Clamping only affects what is shown: e.g. a stored width of 8000 with hi 6000
            // shows 6000, while S keeps 8000 until the slider is moved.
            var slider = new Slider(lo, hi, SliderDirection.Horizontal, 0f);
            slider.SetValueWithoutNotify(Mathf.Clamp(read(), lo, hi));
            slider.style.flexGrow = 1f;
            row.Add(slider);

            // The readout is formatted from the clamped slider value, not from read(), so it
            // matches the slider's position.
            var readout = new Label(format(slider.value));
            readout.style.color = TfWidgets.TextDim;
            readout.style.width = 64f;
            readout.style.fontSize = 11f;
            readout.style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(readout);

            slider.RegisterValueChangedCallback(evt =>
            {
                // write runs first so S holds the new value before the readout changes; each drag
                // step calls write again.
                write(evt.newValue);
                readout.text = format(evt.newValue);
            });

            parent.Add(row);
        }

        private void CloseAllPopups()
        {
            // Null entries are skipped.
            for (int i = 0; i < drops.Count; i++)
                if (drops[i] != null) drops[i].ClosePopup();
        }

        // ---------------- Move ----------------

        private void OnHeaderDown(PointerDownEvent e)
        {
            // Walks from the pressed element up to the header, so a press on any Button inside it,
            // such as the close button, does not start a drag.
            var target = e.target as VisualElement;
            for (var el = target; el != null && el != header; el = el.parent)
                if (el is Button) return;

            moving = true;
            grabStart = e.position;
            grabX = posX;
            grabY = posY;
            // The pointer is captured so move and up events keep reaching the header when a fast
            // drag leaves it.
            PointerCaptureHelper.CapturePointer(header, e.pointerId);
            root.BringToFront();
            e.StopPropagation();
        }

        private void OnHeaderMove(PointerMoveEvent e)
        {
            if (!moving) return;
            // The window moves by the pointer's total offset from grabStart, added to the position
            // it had at the press.
            var d = (Vector2)e.position - grabStart;
            float maxX = host.resolvedStyle.width;
            float maxY = host.resolvedStyle.height;
            posX = grabX + d.x;
            posY = grabY + d.y;
            // Example: with a host 1000 wide posX is kept between 0 and 940, so at least 60 px of
            // the window stays inside; the clamp is skipped while the host size is unknown.
            if (!float.IsNaN(maxX) && maxX > 1f) posX = Mathf.Clamp(posX, 0f, Mathf.Max(0f, maxX - 60f));
            if (!float.IsNaN(maxY) && maxY > 1f) posY = Mathf.Clamp(posY, 0f, Mathf.Max(0f, maxY - 28f));
            root.style.left = posX;
            root.style.top = posY;
            e.StopPropagation();
        }

        private void OnHeaderUp(PointerUpEvent e)
        {
            // An up without a drag is ignored, and capture is only released when the header still
            // holds it.
            if (!moving) return;
            moving = false;
            if (PointerCaptureHelper.HasPointerCapture(header, e.pointerId))
                PointerCaptureHelper.ReleasePointer(header, e.pointerId);
            e.StopPropagation();
        }
    }
}
