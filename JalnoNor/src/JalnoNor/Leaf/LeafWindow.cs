/*
 * A floating UI Toolkit panel for leaf settings, built once by Setup and then drawn inside a host
 * element. BuildChrome makes the fixed frame: a draggable header, a page switcher, a scroll area
 * holding three page containers, and a bottom strip with the status line and the stamp button.
 * Rebuild empties those containers and fills them again from the controller's LeafSettings. Each
 * control writes one settings field and saves it, and knobs that change the built leaf also ask
 * the controller for a delayed rebuild. Update polls the controller's status, description and
 * rebuilding flag instead of being told about changes.
 */
using System.Collections.Generic;
using JalnoNor.FactoryWindow;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.Leaf
{
    /// The floating leaf window: drag by its header, close with the close button. Three pages -
    /// OUTLINE (photo, edit, auto outline), LEAF (size, thickness, fold, droop, veins) and
    /// TWIG (the stem) - and a sentence at the bottom that says what the next stamp
    /// will build.
    ///
    /// Every control writes one value in the controller's LeafSettings and saves it.
    /// `Stamp Leaf` does the whole build; the knobs on the Leaf and Twig pages ask for a
    /// rebuild by themselves.
    public class LeafWindow : MonoBehaviour
    {
        /// Where the window sits inside the host, in pixels from its top left.
        public float posX = 40f;
        /// <summary>
        /// Setup sets posY to 16 and recomputes posX, so these starting values are replaced before
        /// the window is first drawn.
        /// </summary>
        public float posY = 40f;
        /// <summary>
        /// Setup uses width to place the window near the host's right edge, and lowers maxHeight to
        /// the host height minus 20.
        /// </summary>
        public float width = 340f;
        public float maxHeight = 600f;

        /// The page scroll area won't get shorter than this.
        public float pageFloor = 300f;

        /// <summary>
        /// The source of the settings, the status text and every build action; S and most handlers
        /// dereference it.
        /// </summary>
        public LeafController controller;
        public UnityEngine.UIElements.VisualElement host;
        public UIThemeController theme;

        /// <summary>
        /// While true, Update does nothing, so the status line and the stamp sentence stop
        /// refreshing.
        /// </summary>
        public bool hidden;

        /// <summary>
        /// These ids serve as keys into pages, as the page switcher's option values and as the
        /// value saved in S.page.
        /// </summary>
        public const string PageOutline = "outline";
        public const string PageLeaf = "leaf";
        public const string PageTwig = "twig";

        /// <summary>
        /// ShowPage only stores an id that exists in pages, so after a Rebuild the same page is
        /// shown again.
        /// </summary>
        public string activePage = PageOutline;

        public UnityEngine.UIElements.VisualElement root;
        public UnityEngine.UIElements.VisualElement header;
        /// <summary>
        /// The three containers are made once in BuildChrome. Rebuild only clears and refills their
        /// children, so the containers stay in the scroll view.
        /// </summary>
        private readonly Dictionary<string, UnityEngine.UIElements.VisualElement> pages = new Dictionary<string, UnityEngine.UIElements.VisualElement>();
        private SegmentedControl pageSeg;
        private UnityEngine.UIElements.ScrollView pageScroll;

        public UnityEngine.UIElements.Label statusLabel;
        public UnityEngine.UIElements.Label stampSentence;
        public UnityEngine.UIElements.Button editButton;
        public UnityEngine.UIElements.Button stampButton;

        /// <summary>
        /// Holds the dropdowns made by the current build, so their popups can be closed before the
        /// controls are removed or hidden.
        /// </summary>
        private readonly List<DarkDropdown> drops = new List<DarkDropdown>();
        /// <summary>
        /// The text last put on statusLabel; comparing against it avoids setting the label on every
        /// frame.
        /// </summary>
        private string shownStatus = "";

        /// How long a knob change waits before the leaf is stamped again.
        public float autoStampDelay = 0.6f;

        /// <summary>
        /// The unscaled time of the next sentence refresh; it starts at 0, so the first Update
        /// refreshes at once.
        /// </summary>
        private float nextSentence;

        /// <summary>
        /// Reads through the controller on every use, so it requires controller to be set.
        /// </summary>
        private LeafSettings S { get { return controller.settings; } }

        // ------------------------------------------------------------- build ---

        public void Setup(LeafController owner, UnityEngine.UIElements.VisualElement hostElement)
        {
            // The order matters: the host size must be known before BuildChrome, which reads posX,
            // posY and maxHeight.
            this.controller = owner;
            this.host = hostElement;
            // The lookup includes inactive objects.
            if (theme == null)
                theme = FindObjectOfType<UIThemeController>(true);

            // Open near the top right of the host.
            float hostW = host.resolvedStyle.width;
            // resolvedStyle is NaN before the first layout, so 1000 x 700 is assumed. With that
            // fallback: maxHeight = min(600, 680) = 600 and posX = max(10, 1000 - 340 - 24) = 636.
            if (float.IsNaN(hostW) || hostW < 1f) hostW = 1000f;
            float hostH = host.resolvedStyle.height;
            if (float.IsNaN(hostH) || hostH < 1f) hostH = 700f;
            maxHeight = Mathf.Min(maxHeight, hostH - 20f);
            posX = Mathf.Max(10f, hostW - width - 24f);
            posY = 16f;

            // Creates root, so host.Add must follow it.
            BuildChrome();
            host.Add(root);
            root.BringToFront();
            // Rebuild shows the default page; ShowPage(S.page) then switches to the saved one, or
            // to Outline if the saved id is unknown.
            Rebuild();
            ShowPage(S.page);
        }

        public void Show()
        {
            // Show rebuilds the pages so they match settings that changed while the window was
            // hidden.
            hidden = false;
            if (root != null)
            {
                root.style.display = DisplayStyle.Flex;
                root.BringToFront();
            }
            Rebuild();
        }

        public void HideVisual()
        {
            hidden = true;
            // Dropdown popups are closed so none stays open after the window is hidden.
            CloseAllPopups();
            if (root != null)
                root.style.display = DisplayStyle.None;
        }

        void OnDestroy()
        {
            // Dropdown popups are closed when the component goes away.
            CloseAllPopups();
        }

        void Update()
        {
            // No controller means nothing to poll.
            if (hidden || controller == null) return;

            // The status line tracks the controller, whatever part of the window is open.
            if (statusLabel != null && controller.lastStatus != shownStatus)
            {
                // The label changes only when the controller's text differs from what is already
                // shown.
                shownStatus = controller.lastStatus;
                statusLabel.text = shownStatus;
            }

            // The "Will stamp" sentence rebuilds strings, so it is refreshed every quarter second.
            if (Time.unscaledTime >= nextSentence)
            {
                // Throttled with unscaled time, so the refresh keeps running when the time scale
                // is 0.
                nextSentence = Time.unscaledTime + 0.25f;
                if (stampSentence != null)
                {
                    // While a rebuild runs, the sentence shows "Stamping..." instead of the
                    // description.
                    string text = controller.rebuilding ? "Stamping..." : controller.Describe();
                    if (stampSentence.text != text) stampSentence.text = text;
                }
                // The button is disabled while the controller is rebuilding and enabled again on
                // the next refresh after it stops.
                if (stampButton != null) stampButton.SetEnabled(!controller.rebuilding);
            }
        }

        void BuildChrome()
        {
            // Absolute positioning lets left and top follow posX and posY. Overflow is hidden so
            // children are clipped to the rounded frame.
            root = new UnityEngine.UIElements.VisualElement();
            root.name = "leaf-window";
            root.style.position = UnityEngine.UIElements.Position.Absolute;
            root.style.left = posX;
            root.style.top = posY;
            root.style.width = width;
            root.style.maxHeight = maxHeight;
            root.style.backgroundColor = TfWidgets.Panel;
            TfWidgets.Round(root, 10f);
            TfWidgets.SetBorder(root, 1f, TfWidgets.LineStrong);
            root.style.overflow = Overflow.Hidden;

            header = new UnityEngine.UIElements.VisualElement();
            WindowTitleBar.StyleHeader(header);
            // The three pointer callbacks together implement dragging the window by its header.
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
            root.Add(header);
            // Closing goes through controller.HideWindow rather than HideVisual, so the controller
            // decides how the window goes away.
            var x = WindowChromeButtons.CreateCloseButton(() => controller.HideWindow(),
                "Put the Leaf window away (Leaf Settings... at the bottom of the view brings it back)");
            header.Add(x);
            header.Add(WindowTitleBar.CreateTitle("Leaf"));

            pageSeg = new SegmentedControl(theme);
            // activePage is saved instead of v because ShowPage has already replaced an unknown id
            // with Outline.
            pageSeg.onChange = v => { ShowPage(v); S.page = activePage; S.Save(); };
            // Built with Outline selected; Setup's ShowPage call then moves the switcher to the
            // saved page through SetValue.
            var seg = pageSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = PageOutline, label = "Outline", tooltip = "The photo, editing the dots, and the auto outline." },
                new SegmentedControl.Option { value = PageLeaf, label = "Leaf", tooltip = "How long the leaf is and how thick." },
                new SegmentedControl.Option { value = PageTwig, label = "Twig", tooltip = "A stem on the leaf: length, width, bend." },
            }, PageOutline);
            seg.style.marginLeft = 8f; seg.style.marginRight = 8f; seg.style.marginTop = 8f;
            seg.style.marginBottom = 4f;
            // The switcher does not shrink, so only the scroll area gives up height when the
            // window meets maxHeight.
            seg.style.flexShrink = 0f;
            root.Add(seg);

            pageScroll = new UnityEngine.UIElements.ScrollView(ScrollViewMode.Vertical);
            pageScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // The scroll area takes the height left inside maxHeight, but never less than
            // pageFloor.
            pageScroll.style.flexGrow = 1f;
            pageScroll.style.flexShrink = 1f;
            pageScroll.style.minHeight = pageFloor;
            pageScroll.style.paddingLeft = 12f; pageScroll.style.paddingRight = 12f;
            pageScroll.style.paddingBottom = 8f;
            root.Add(pageScroll);

            // All three page containers start hidden; ShowPage makes one of them visible.
            string[] ids = { PageOutline, PageLeaf, PageTwig };
            for (int i = 0; i < ids.Length; i++)
            {
                var p = new UnityEngine.UIElements.VisualElement();
                p.style.display = DisplayStyle.None;
                p.style.paddingBottom = 8f;
                pageScroll.Add(p);
                pages[ids[i]] = p;
            }

            // Status line + the stamp button, pinned under the scroll area.
            var bottom = new UnityEngine.UIElements.VisualElement();
            // The bottom strip does not shrink, so the status line and the button stay visible
            // under the scrolling pages.
            bottom.style.flexShrink = 0f;
            bottom.style.borderTopWidth = 1f;
            bottom.style.borderTopColor = TfWidgets.Line;

            statusLabel = new UnityEngine.UIElements.Label("");
            statusLabel.style.color = TfWidgets.TextDim;
            statusLabel.style.fontSize = 11;
            statusLabel.style.whiteSpace = WhiteSpace.Normal;
            statusLabel.style.marginLeft = 12f; statusLabel.style.marginRight = 12f;
            statusLabel.style.marginTop = 4f; statusLabel.style.marginBottom = 6f;
            bottom.Add(statusLabel);

            var strip = new UnityEngine.UIElements.VisualElement();
            strip.style.flexDirection = FlexDirection.Row;
            strip.style.alignItems = Align.Center;
            strip.style.paddingLeft = 12f; strip.style.paddingRight = 12f;
            strip.style.paddingTop = 8f; strip.style.paddingBottom = 8f;
            strip.style.backgroundColor = TfWidgets.Panel2;
            strip.style.borderTopWidth = 1f;
            strip.style.borderTopColor = TfWidgets.LineStrong;

            // Starts with the controller's description; Update then keeps it current.
            stampSentence = new UnityEngine.UIElements.Label(controller.Describe());
            stampSentence.style.flexGrow = 1f;
            stampSentence.style.flexShrink = 1f;
            stampSentence.style.whiteSpace = WhiteSpace.Normal;
            stampSentence.style.color = TfWidgets.TextMid;
            stampSentence.style.fontSize = 11;
            stampSentence.style.marginRight = 8f;
            strip.Add(stampSentence);

            // Stamp returns a message, and Status passes it on to the controller only when it is
            // not empty.
            stampButton = new UnityEngine.UIElements.Button(() => Status(controller.Stamp()));
            stampButton.text = "Stamp Leaf";
            stampButton.tooltip = "Build the two-sided leaf from the dots and the settings (Enter while editing)";
            stampButton.AddToClassList("tbtn");
            stampButton.AddToClassList("btn-green");
            stampButton.style.flexShrink = 0f;
            stampButton.style.width = 104f;
            stampButton.style.height = 30f;
            strip.Add(stampButton);

            bottom.Add(strip);
            root.Add(bottom);
        }

        /// Show one page and hide the others.
        public void ShowPage(string id)
        {
            // A null, empty or unknown id falls back to Outline. For example, "veins" shows the
            // Outline page.
            if (string.IsNullOrEmpty(id) || !pages.ContainsKey(id)) id = PageOutline;
            activePage = id;
            foreach (var kv in pages)
                kv.Value.style.display = kv.Key == id ? DisplayStyle.Flex : DisplayStyle.None;
            if (pageSeg != null) pageSeg.SetValue(id);
            // Switching pages starts the scroll area at the top again.
            if (pageScroll != null) pageScroll.scrollOffset = Vector2.zero;
            CloseAllPopups();
        }

        /// Build every page's contents again, for any change that alters what a page
        /// contains; open dropdown popups are closed first.
        public void Rebuild()
        {
            // Before Setup, root is null, so the call is a silent no-op.
            if (root == null || controller == null || S == null) return;
            // Popups are closed while drops still lists them, then the list is emptied, because
            // the dropdowns are about to be removed.
            CloseAllPopups();
            drops.Clear();
            foreach (var kv in pages) kv.Value.Clear();

            BuildOutlinePage(pages[PageOutline]);
            BuildLeafPage(pages[PageLeaf]);
            BuildTwigPage(pages[PageTwig]);
            // Reapplies page visibility and also scrolls back to the top.
            ShowPage(activePage);
        }

        /// Reflect the tool's edit state on the Edit Outline button.
        public void SyncEditButton()
        {
            // editButton is replaced on every Rebuild; this updates whichever button is current.
            if (editButton == null || controller == null || controller.tool == null) return;
            bool edit = controller.tool.editing;
            editButton.text = edit ? "Done Editing" : "Edit Outline";
            editButton.tooltip = edit
                ? "Stop editing the dots and give the mouse back to the brush (the dots stay as they are)"
                : "Show the dots on the leaf and drag them onto its edge (painting is off while editing)";
        }

        // ----------------------------------------------------- knob wiring ---

        /// Every settings change is saved right away.
        void Changed()
        {
            // Saving happens on every change, including each step of a slider drag.
            S.Save();
        }

        void AutoStamp()
        {
            // The delay (0.6 s by default) is passed to the controller, which decides when the
            // rebuild actually runs.
            controller.RequestRebuild(autoStampDelay);
        }

        /// <summary>
        /// Used when a change alters which controls a page contains, such as the thickness slider
        /// appearing or the twig sliders going away.
        /// </summary>
        void RebuildLater()
        {
            // Deferred, so the control that fired the change isn't torn down inside its own callback.
            if (root != null) root.schedule.Execute(Rebuild);
        }

        void Status(string s)
        {
            // Empty or null messages are dropped, so the status line keeps its current text.
            if (!string.IsNullOrEmpty(s)) controller.Say(s);
        }

        // ----------------------------------------------------------- pages ---

        void BuildOutlinePage(UnityEngine.UIElements.VisualElement page)
        {
            // The outline knobs only save their values; they take effect when Auto Outline Again
            // runs, because none of them calls AutoStamp.
            page.Add(TfWidgets.SectionLabel("Photo"));
            var photoRow = TfWidgets.Row();
            var loadBtn = MakeButton("Load Leaf Photo...", () => controller.OpenLeaf());
            loadBtn.tooltip = "Pick another photo of a leaf on a plain background. It starts a new leaf (paint on this one is not carried).";
            photoRow.Add(loadBtn);
            page.Add(photoRow);

            // The note reports the photo size from the controller's texture, or says that no photo
            // has been loaded.
            Note(page, controller.photo != null
                ? controller.photoName + " (" + controller.photo.width + " x " + controller.photo.height
                  + " px, cropped to the leaf). The front and the back each have their own copy of it on the canvas, so each side can be painted."
                : "No photo yet.");

            page.Add(TfWidgets.SectionLabel("Edit"));
            var editRow = TfWidgets.Row();
            // The click flips the tool's editing flag and then relabels the button to match.
            editButton = MakeButton("Edit Outline", () =>
            {
                if (controller.tool != null) controller.tool.SetEditing(!controller.tool.editing);
                SyncEditButton();
            });
            editRow.Add(editButton);
            // Face On tells the controller whether the tool is currently editing.
            var faceButton = MakeButton("Face On", () => controller.FaceOn(controller.tool != null && controller.tool.editing));
            faceButton.tooltip = "Look straight at the front of the leaf";
            faceButton.style.width = 80f;
            faceButton.style.flexGrow = 0f;
            editRow.Add(faceButton);
            page.Add(editRow);
            // Called here so a freshly built button already shows the current edit state.
            SyncEditButton();

            AddTick(page, "Photo behind the leaf while editing", S.showPhoto,
                "The whole photo, faded, just behind the leaf - so you can see where its real edge is.",
                v => { S.showPhoto = v; Changed(); });

            Note(page, "Drag a dot onto the edge. Click the line to add a dot. Double click a dot for a sharp corner (square) or a soft one (round). Delete removes the selected dot, H puts its handles back on the automatic curve. The round diamond moves where the twig joins, the pointed one aims it. Dashed = not stamped yet: Stamp Leaf or Enter.");

            page.Add(TfWidgets.SectionLabel("Auto outline"));
            // The slider runs from 0.5 to 1.6, which Pct shows as 50% to 160%.
            AddSlider(page, "Sensitivity", 0.5f, 1.6f, () => S.sensitivity, v => { S.sensitivity = v; Changed(); }, Pct,
                "Lower takes in more (pale edges, but maybe shadow); higher takes in less.");
            // The detail names are copied into a new list; S.detail is used as the selected index.
            AddDrop(page, "Detail", new List<string>(LeafSettings.DetailNames), S.detail,
                i => { S.detail = i; Changed(); });
            AddTick(page, "Cut the photo's stem off (the twig replaces it)", S.removeStem,
                "Off = the stem stays part of the flat outline.",
                v => { S.removeStem = v; Changed(); });
            var againRow = TfWidgets.Row();
            var againBtn = MakeButton("Auto Outline Again", () => controller.AutoOutline());
            againBtn.tooltip = "Find the edge again with the knobs above. It replaces the dots (Undo brings yours back).";
            againRow.Add(againBtn);
            page.Add(againRow);

            // The detection report appears only when the controller has a detection result.
            if (controller.detection != null) Note(page, controller.detection.report);
        }

        void BuildLeafPage(UnityEngine.UIElements.VisualElement page)
        {
            page.Add(TfWidgets.SectionLabel("Size"));
            // Every Leaf page knob follows the same pattern: write the field, save, then ask for a
            // delayed stamp.
            AddSlider(page, "Length", 10f, 400f, () => S.lengthMm, v => { S.lengthMm = v; Changed(); AutoStamp(); }, Len,
                "The leaf's long side, tip to base, without the twig.");

            page.Add(TfWidgets.SectionLabel("Thickness"));
            // The page rebuilds after this change because the Thickness slider exists only when
            // thick is chosen.
            AddSeg(page, new[] { "thin", "thick" }, new[] { "Paper thin", "Thick" },
                new[] { "Front and back face almost touch; no edge.",
                        "A narrow edge joins the front and the back, so the leaf has a little body." },
                S.thick ? "thick" : "thin",
                v => { S.thick = v == "thick"; Changed(); AutoStamp(); RebuildLater(); });
            if (S.thick)
                AddSlider(page, "Thickness", 0.1f, 5f, () => S.thicknessMm, v => { S.thicknessMm = v; Changed(); AutoStamp(); }, Len,
                    "Front face to back face.");

            page.Add(TfWidgets.SectionLabel("Shape"));
            AddSlider(page, "Fold", -45f, 60f, () => S.foldDeg, v => { S.foldDeg = v; Changed(); AutoStamp(); }, Deg,
                "Each half rises off the midrib by this angle - a crease down the middle. 0 = flat.");
            AddSlider(page, "Droop", 0f, 1f, () => S.droop, v => { S.droop = v; Changed(); AutoStamp(); }, Pct,
                "The leaf bends back toward its tip.");
            // The slider is continuous, but the setting is stored as a whole number: a slider
            // value of 7.6 is saved as 8 and shown as "8".
            AddSlider(page, "Veins", 2f, 24f, () => S.veinsPerSide, v => { S.veinsPerSide = Mathf.RoundToInt(v); Changed(); AutoStamp(); }, WholeNumber,
                "Side veins each side of the midrib: how many strips the face is cut into, so it can fold and bend.");
            // The note appears only when the last build reported a reason in veinFail.
            if (controller.lastStats != null && !string.IsNullOrEmpty(controller.lastStats.veinFail))
                Note(page, "This outline got a plain face (" + controller.lastStats.veinFail
                           + "), so Fold and Droop only tilt it. Move the twig's round diamond to the base of the leaf and Stamp again.");

            Note(page, "Both sides are paintable. Seen from behind, the photo is mirrored - like a real leaf. The edge borrows the colors along the front's outline. Changes here stamp the leaf by themselves; your paint comes along.");
        }

        void BuildTwigPage(UnityEngine.UIElements.VisualElement page)
        {
            page.Add(TfWidgets.SectionLabel("Twig"));
            // Turning the twig on or off adds or removes the sliders below, so the page is rebuilt
            // after the change.
            AddSeg(page, new[] { "off", "on" }, new[] { "No twig", "Twig" },
                new[] { "Just the leaf.", "A round stem coming out of the leaf." },
                S.twig ? "on" : "off",
                v => { S.twig = v == "on"; Changed(); AutoStamp(); RebuildLater(); });

            // With the twig off, the page stops after this note and no twig sliders are built.
            if (!S.twig)
            {
                Note(page, "Turn the twig on to give the leaf a stem. It starts where the photo's stem was (or at the bottom of the leaf).");
                return;
            }

            AddSlider(page, "Length", 1f, 200f, () => S.twigLengthMm, v => { S.twigLengthMm = v; Changed(); AutoStamp(); }, Len,
                "Where it meets the leaf to its tip, in a straight line.");
            AddSlider(page, "Width", 0.3f, 8f, () => S.twigWidthMm, v => { S.twigWidthMm = v; Changed(); AutoStamp(); }, Len,
                "Across the twig where it meets the leaf; it thins toward the tip.");
            // Signed shows, for example, 0.25 as "+25%", -0.3 as "-30%" and 0.004 as "0%".
            AddSlider(page, "Bend", -1f, 1f, () => S.twigBend, v => { S.twigBend = v; Changed(); AutoStamp(); }, Signed,
                "Curl it one way or the other, on top of its own shape.");

            var fromPhotoRow = TfWidgets.Row();
            var fromPhotoBtn = MakeButton("From the Photo", () =>
            {
                controller.TwigFromPhoto();
                // Asks for an almost immediate stamp, then rebuilds the page so the sliders show
                // the values taken from the photo.
                controller.RequestRebuild(0.05f);
                RebuildLater();
            });
            fromPhotoBtn.tooltip = "Put the twig back where the photo's stem was, with its curve, length and width.";
            fromPhotoRow.Add(fromPhotoBtn);
            page.Add(fromPhotoRow);

            Note(page, controller.twigFromPhoto
                ? "The twig follows the curve of the photo's own stem. Drag its diamonds in Edit Outline to move or aim it."
                : "This photo had no stem, so the twig is straight. Drag its diamonds in Edit Outline to move or aim it.");
        }

        /// <summary>
        /// Value formatters for sliders. For example, Pct shows 0.456 as "46%" and Deg shows 12.6
        /// as "13 deg".
        /// </summary>
        static string Len(float mm) { return UnitDisplay.Format(mm); }
        static string Deg(float v) { return Mathf.RoundToInt(v) + " deg"; }
        static string WholeNumber(float v) { return Mathf.RoundToInt(v).ToString(); }
        static string Pct(float v) { return Mathf.RoundToInt(v * 100f) + "%"; }
        /// <summary>
        /// The "+" appears only above 0.005, so values that round to 0% get no sign; 0.006 becomes
        /// "+1%".
        /// </summary>
        static string Signed(float v) { return (v > 0.005f ? "+" : "") + Mathf.RoundToInt(v * 100f) + "%"; }

        UnityEngine.UIElements.Button MakeButton(string text, System.Action onClick)
        {
            // If the theme could not be found earlier, it is looked up again here before each
            // button is made.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            return TfWidgets.Button(text, onClick, theme);
        }

        /// <summary>
        /// Dim, wrapping small text, used for hints and reports under the controls.
        /// </summary>
        UnityEngine.UIElements.Label Note(UnityEngine.UIElements.VisualElement parent, string text)
        {
            var l = new UnityEngine.UIElements.Label(text);
            l.style.color = TfWidgets.TextDim;
            l.style.fontSize = 11;
            l.style.whiteSpace = WhiteSpace.Normal;
            l.style.marginTop = 6f;
            parent.Add(l);
            return l;
        }

        void AddTick(UnityEngine.UIElements.VisualElement parent, string label, bool value, string tip, System.Action<bool> onChange)
        {
            // The check row calls onChange with the new state; the window only adds spacing and
            // adds it to the parent.
            var toggle = FactoryRows.Check(label, value, tip, theme, onChange);
            toggle.style.marginTop = 4f;
            parent.Add(toggle);
        }

        /// <summary>
        /// labels must have at least as many entries as values. Missing or absent tips fall back to
        /// the option's label.
        /// </summary>
        void AddSeg(UnityEngine.UIElements.VisualElement parent, string[] values, string[] labels, string[] tips, string current, System.Action<string> onChange)
        {
            var seg = new SegmentedControl(theme);
            var options = new List<SegmentedControl.Option>();
            for (int i = 0; i < values.Length; i++)
                options.Add(new SegmentedControl.Option
                {
                    value = values[i],
                    label = labels[i],
                    tooltip = tips != null && i < tips.Length ? tips[i] : labels[i],
                });
            var control = seg.Build(options, current);
            control.style.marginTop = 2f; control.style.marginBottom = 2f;
            // The null-conditional call lets a caller pass no handler.
            seg.onChange = v => onChange?.Invoke(v);
            parent.Add(control);
        }

        void AddDrop(UnityEngine.UIElements.VisualElement parent, string label, List<string> choices, int index, System.Action<int> onPick)
        {
            var row = TfWidgets.Row();
            if (!string.IsNullOrEmpty(label))
            {
                var l = new UnityEngine.UIElements.Label(label);
                l.style.color = TfWidgets.TextMid;
                l.style.width = 84f;
                l.style.fontSize = 11;
                row.Add(l);
            }
            // Each dropdown is recorded in drops so CloseAllPopups can reach its popup.
            var dd = TfWidgets.Dropdown(choices, index, onPick);
            if (theme != null) dd.theme = theme;
            dd.style.flexGrow = 1f;
            drops.Add(dd);
            row.Add(dd);
            parent.Add(row);
        }

        /// <summary>
        /// The slider position is clamped for display, but the stored value is not. For example, a
        /// saved length of 500 shows at 400 and stays 500 until the slider is moved.
        /// </summary>
        void AddSlider(UnityEngine.UIElements.VisualElement parent, string name, float lo, float hi,
            System.Func<float> read, System.Action<float> write, System.Func<float, string> format, string tip)
        {
            var row = TfWidgets.Row();
            if (!string.IsNullOrEmpty(tip)) row.tooltip = tip;
            var lbl = new UnityEngine.UIElements.Label(name);
            lbl.style.color = TfWidgets.TextMid;
            lbl.style.width = 84f;
            lbl.style.fontSize = 11;
            row.Add(lbl);
            var slider = new UnityEngine.UIElements.Slider(lo, hi, SliderDirection.Horizontal, 0f);
            // Setting the value without notifying means building the page does not write or save
            // anything.
            slider.SetValueWithoutNotify(Mathf.Clamp(read(), lo, hi));
            slider.style.flexGrow = 1f;
            row.Add(slider);
            var val = new UnityEngine.UIElements.Label(format(slider.value));
            val.style.color = TfWidgets.TextDim;
            val.style.width = 64f;
            val.style.fontSize = 11;
            val.style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(val);
            // Each change writes the new value through write and then updates the readout.
            slider.RegisterValueChangedCallback(e =>
            {
                write(e.newValue);
                val.text = format(e.newValue);
            });
            parent.Add(row);
        }

        // ------------------------------------------------------- popup care ---

        void CloseAllPopups()
        {
            // Null entries are skipped.
            for (int i = 0; i < drops.Count; i++)
                if (drops[i] != null) drops[i].ClosePopup();
        }

        // --------------------------------------------------------- dragging ---

        bool moving;
        /// <summary>
        /// Drag state: the pointer position and window position at grab time, so each move is
        /// measured from the grab rather than added step by step.
        /// </summary>
        Vector2 grabStart;
        float grabX;
        float grabY;

        void OnHeaderDown(PointerDownEvent e)
        {
            // Walks from the pressed element up to the header; a press on a button inside it, such
            // as the close button, does not start a drag.
            for (var el = e.target as UnityEngine.UIElements.VisualElement; el != null && el != header; el = el.parent)
                if (el is UnityEngine.UIElements.Button) return;
            moving = true;
            grabStart = e.position;
            grabX = posX;
            grabY = posY;
            // Capturing the pointer keeps move and up events coming to the header even when the
            // cursor leaves it.
            header.CapturePointer(e.pointerId);
            root.BringToFront();
            e.StopPropagation();
        }

        void OnHeaderMove(PointerMoveEvent e)
        {
            if (!moving) return;
            Vector2 delta = (Vector2)e.position - grabStart;
            float hostW = host.resolvedStyle.width, hostH = host.resolvedStyle.height;
            // The clamp keeps the top-left corner on the host. For a host 1000 x 700, posX stays
            // in 0..940 and posY in 0..672. If the host has no resolved size, there is no clamp.
            posX = grabX + delta.x;
            posY = grabY + delta.y;
            // Stay where it can be grabbed: the title bar on screen and reachable from there.
            if (!float.IsNaN(hostW) && hostW > 1f) posX = Mathf.Clamp(posX, 0f, Mathf.Max(0f, hostW - 60f));
            if (!float.IsNaN(hostH) && hostH > 1f) posY = Mathf.Clamp(posY, 0f, Mathf.Max(0f, hostH - 28f));
            // Only the style position changes; the window is not rebuilt while dragging.
            root.style.left = posX;
            root.style.top = posY;
            e.StopPropagation();
        }

        void OnHeaderUp(PointerUpEvent e)
        {
            // An up event without a drag started here is ignored.
            if (!moving) return;
            moving = false;
            // The capture is released only if the header still holds it.
            if (header.HasPointerCapture(e.pointerId)) header.ReleasePointer(e.pointerId);
            e.StopPropagation();
        }
    }
}
