/*
 * Builds and runs a floating UI Toolkit panel that edits a roller's settings through a
 * RollerController. Setup sizes and places the panel from the host's resolved size, adds a
 * RollerCropView component, builds the fixed chrome (header, scroll area, footer) once, then fills
 * the page. Rebuild clears and refills only the scrolling page, reassigning the page-owned label
 * and button fields each time. Sliders and toggles write straight into the controller's settings
 * and call Changed, which notifies the controller and then runs Sync. While the window is shown,
 * Update mirrors the controller's status text every frame and runs Sync at most every quarter
 * second.
 */
using System;
using JalnoNor.FactoryWindow;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.Roller
{
    /// <summary>
    /// The Roller window: choose the image, drag the crop rectangle around it, and make the
    /// roller. It is built from <see cref="WindowChromeButtons"/>, <see cref="WindowTitleBar"/>
    /// and <see cref="TfWidgets"/>, with a draggable header, a scrolling body and a fixed
    /// status line and button row at the bottom.
    /// </summary>
    public class RollerWindow : MonoBehaviour
    {
        /// <summary>
        /// Set by Setup. Update, Sync and Rebuild return early while it is null, but BuildChrome
        /// reads it without checking.
        /// </summary>
        public RollerController controller;
        public VisualElement host;
        public UIThemeController theme;
        /// <summary>
        /// Added to this GameObject by Setup. Its frame element is built once and re-added on later
        /// Rebuilds.
        /// </summary>
        public RollerCropView cropView;

        /// <summary>
        /// Panel position in pixels inside host. Setup overwrites these, and header drags update
        /// them and copy them into root.style.left/top.
        /// </summary>
        public float posX = 40f, posY = 40f;
        /// <summary>
        /// width fixes the root's width and, less 24, the crop view's width. Setup lowers maxHeight
        /// to the host height minus 20 when that is smaller.
        /// </summary>
        public float width = 420f, maxHeight = 760f;
        /// <summary>
        /// BuildChrome uses the smaller of this and 40% of maxHeight as the scroll area's minimum
        /// height, so a maxHeight of 500 gives 200.
        /// </summary>
        public float pageFloor = 260f;
        /// <summary>
        /// While true, Update does nothing, so neither the status line nor the readouts refresh.
        /// </summary>
        public bool hidden;

        /// <summary>
        /// root, header, statusLabel, makeSentence and makeButton are built once by BuildChrome.
        /// areaLabel, roundLabel and plainButton are recreated by every Rebuild.
        /// </summary>
        public VisualElement root;
        public VisualElement header;
        public Label statusLabel;
        public Label makeSentence;
        public Label areaLabel;
        public Label roundLabel;
        public Button makeButton;
        public Button plainButton;

        private ScrollView pageScroll;
        private VisualElement page;
        /// <summary>
        /// Last status copied into statusLabel. Comparing against it avoids reassigning the label
        /// text every frame.
        /// </summary>
        private string shownStatus = "";

        /// <summary>
        /// Unscaled time of the next Sync from Update. It starts at 0, so the first Update while
        /// shown syncs at once.
        /// </summary>
        private float nextSentence;
        /// <summary>
        /// Drag state. moving is true between a header press and release, grabStart is the pointer
        /// position at the press, and grabX/grabY are the panel position then. Each move computes
        /// the absolute position from the start rather than adding up deltas.
        /// </summary>
        private bool moving;
        private Vector2 grabStart;
        private float grabX, grabY;

        /// <summary>
        /// Reading this throws when controller is null, which is why callers check controller
        /// first.
        /// </summary>
        private RollerSettings S { get { return controller.settings; } }

        public void Setup(RollerController owner, VisualElement hostElement)
        {
            controller = owner;
            host = hostElement;
            // The true argument makes the search include inactive objects.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

            // resolvedStyle gives NaN before layout has run, so a first placement before layout
            // assumes a 1000 x 700 host.
            float viewWidth = host.resolvedStyle.width;
            if (float.IsNaN(viewWidth) || viewWidth < 1f) viewWidth = 1000f;
            float viewHeight = host.resolvedStyle.height;
            if (float.IsNaN(viewHeight) || viewHeight < 1f) viewHeight = 700f;
            // Keeps 20 px of room. A host 700 tall gives min(760, 680) = 680.
            maxHeight = Mathf.Min(maxHeight, viewHeight - 20f);
            // Puts the panel 24 px from the right edge. A 1000 px host with width 420 gives posX
            // 556; it never goes below 10 on narrow hosts.
            posX = Mathf.Max(10f, viewWidth - width - 24f);
            posY = 16f;

            cropView = gameObject.AddComponent<RollerCropView>();
            cropView.controller = controller;
            cropView.theme = theme;
            cropView.maxWidth = width - 24f;
            // The crop view takes 36% of maxHeight, clamped to 120..270. maxHeight 680 gives
            // 244.8; 760 gives 273.6, which clamps to 270.
            cropView.maxHeight = Mathf.Clamp(maxHeight * 0.36f, 120f, 270f);

            // Must run before Rebuild, which fills the page this creates. It also reads the posX,
            // posY and maxHeight worked out above.
            BuildChrome();
            host.Add(root);
            root.BringToFront();
            Rebuild();
        }

        public void Show()
        {
            hidden = false;
            if (root != null) { root.style.display = DisplayStyle.Flex; root.BringToFront(); }
            // Rebuild rereads every setting, so the sliders show changes made while the window was
            // hidden.
            Rebuild();
        }

        public void HideVisual()
        {
            hidden = true;
            // Hides the panel only visually. root stays in host and keeps its widgets.
            if (root != null) root.style.display = DisplayStyle.None;
        }

        private void Update()
        {
            if (hidden || controller == null) return;
            // The status line is mirrored every frame, but only rewritten when the controller's
            // text differs from the last one shown.
            if (statusLabel != null && controller.lastStatus != shownStatus)
            {
                shownStatus = controller.lastStatus;
                statusLabel.text = shownStatus;
            }

            // Throttles Sync to once per 0.25 s of unscaled time, so it keeps running when
            // Time.timeScale is 0.
            if (Time.unscaledTime >= nextSentence)
            {
                nextSentence = Time.unscaledTime + 0.25f;
                Sync();
            }
        }

        /// <summary>
        /// Refresh every readout and button to the current state - cheap, called ~4 times a second.
        /// </summary>
        public void Sync()
        {
            if (root == null || controller == null || S == null) return;

            // The crop view refreshes only while its dragMode is 0.
            if (cropView != null && cropView.dragMode == 0) cropView.Refresh();

            if (areaLabel != null)
            {
                string text = AreaText();
                // Each readout compares before assigning, so unchanged text is never set again.
                if (areaLabel.text != text) areaLabel.text = text;
            }
            if (roundLabel != null)
            {
                string text = "Once round: " + UnitDisplay.Format(S.CircumferenceMm())
                              + ". The area on the image is " + UnitDisplay.Format(S.lengthMm)
                              + " wide and that tall.";
                if (roundLabel.text != text) roundLabel.text = text;
            }
            if (makeSentence != null)
            {
                string text = controller.Describe();
                if (makeSentence.text != text) makeSentence.text = text;
            }
            if (makeButton != null)
            {
                // The label switches to "Update Roller" once controller.made is true.
                string text = controller.made ? "Update Roller" : "Make Roller";
                if (makeButton.text != text) makeButton.text = text;
                // Making needs an image and a controller that is not Busy.
                makeButton.SetEnabled(controller.HasImage() && !controller.Busy());
            }
            if (plainButton != null)
                plainButton.SetEnabled(controller.made && !controller.Busy());
        }

        /// <summary>The plain-language answer to "what part of my image is this roller made from"?</summary>
        private string AreaText()
        {
            // With no image there is nothing to measure, so the crop rectangle is not computed.
            if (!controller.HasImage())
                return "No image yet. Choose Image... picks one.";

            float u0, v0, uW, vH;
            // RollerCrop.Rect gives the crop rectangle as fractions of the image; uW and vH are
            // its width and height fractions.
            RollerCrop.Rect(controller.imageWidth, controller.imageHeight, S.Aspect(),
                            S.cropCx, S.cropCy, S.cropScale, out u0, out v0, out uW, out vH);
            // Converts fractions to pixels. A 2000 x 1000 image with uW 0.5 and vH 0.8 gives 1000
            // x 800 px.
            int pixelW = Mathf.RoundToInt(uW * controller.imageWidth);
            int pixelH = Mathf.RoundToInt(vH * controller.imageHeight);
            // The 0.999 tolerance lets float rounding still count as the whole image.
            bool whole = uW > 0.999f && vH > 0.999f;
            return controller.photoName + ", " + controller.imageWidth + " x " + controller.imageHeight
                   + " px. " + (whole ? "The roller uses the whole image."
                                      : "The roller uses the bright " + pixelW + " x " + pixelH + " px.")
                   + " Drag it to move it; drag a corner or roll the wheel to resize it.";
        }

        private void BuildChrome()
        {
            root = new VisualElement();
            root.name = "roller-window";
            root.style.position = Position.Absolute;
            root.style.left = posX;
            root.style.top = posY;
            root.style.width = width;
            root.style.maxHeight = maxHeight;
            root.style.backgroundColor = TfWidgets.Panel;
            TfWidgets.Round(root, 10f);
            TfWidgets.SetBorder(root, 1f, TfWidgets.LineStrong);
            // Clips the children to the panel's bounds.
            root.style.overflow = Overflow.Hidden;

            header = new VisualElement();
            WindowTitleBar.StyleHeader(header);
            // These three callbacks together drag the window by its header.
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
            root.Add(header);

            // Closing goes through the controller rather than calling HideVisual directly.
            Button close = WindowChromeButtons.CreateCloseButton(
                () => controller.HideWindow(),
                "Put the Roller window away (Roller Settings... at the bottom of the view brings it back)");
            header.Add(close);
            header.Add(WindowTitleBar.CreateTitle("Roller"));

            pageScroll = new ScrollView(ScrollViewMode.Vertical);
            pageScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // With grow and shrink at 1 and a minimum height, the scroll area takes whatever room
            // maxHeight leaves after the header and footer.
            pageScroll.style.flexGrow = 1f;
            pageScroll.style.flexShrink = 1f;
            pageScroll.style.minHeight = Mathf.Min(pageFloor, maxHeight * 0.4f);
            pageScroll.style.paddingLeft = 12f;
            pageScroll.style.paddingRight = 12f;
            pageScroll.style.paddingBottom = 8f;
            root.Add(pageScroll);

            page = new VisualElement();
            page.style.paddingBottom = 8f;
            pageScroll.Add(page);

            // The bottom: the status line and the big buttons, always visible.
            VisualElement foot = new VisualElement();
            // A shrink of 0 keeps the footer at full height when the panel reaches maxHeight.
            foot.style.flexShrink = 0f;
            foot.style.borderTopWidth = 1f;
            foot.style.borderTopColor = TfWidgets.Line;

            statusLabel = new Label("");
            statusLabel.style.color = TfWidgets.TextDim;
            statusLabel.style.fontSize = 11f;
            statusLabel.style.whiteSpace = WhiteSpace.Normal;
            statusLabel.style.marginLeft = 12f;
            statusLabel.style.marginRight = 12f;
            statusLabel.style.marginTop = 4f;
            statusLabel.style.marginBottom = 6f;
            foot.Add(statusLabel);

            VisualElement buttonRow = new VisualElement();
            buttonRow.style.flexDirection = FlexDirection.Row;
            buttonRow.style.alignItems = Align.Center;
            buttonRow.style.paddingLeft = 12f;
            buttonRow.style.paddingRight = 12f;
            buttonRow.style.paddingTop = 8f;
            buttonRow.style.paddingBottom = 8f;
            buttonRow.style.backgroundColor = TfWidgets.Panel2;
            buttonRow.style.borderTopWidth = 1f;
            buttonRow.style.borderTopColor = TfWidgets.LineStrong;

            // Starts with Describe's text; Sync keeps it current afterwards.
            makeSentence = new Label(controller.Describe());
            makeSentence.style.flexGrow = 1f;
            makeSentence.style.flexShrink = 1f;
            makeSentence.style.whiteSpace = WhiteSpace.Normal;
            makeSentence.style.color = TfWidgets.TextMid;
            makeSentence.style.fontSize = 11f;
            makeSentence.style.marginRight = 8f;
            buttonRow.Add(makeSentence);

            // Passes MakeRoller's returned text to Say, then syncs at once so the button states do
            // not wait up to 0.25 s.
            makeButton = new Button(() => { controller.Say(controller.MakeRoller()); Sync(); });
            makeButton.text = "Make Roller";
            makeButton.tooltip = "Cut the bright area of the image into the roller's surface (light rises, "
                + "dark stays on the shaft) at the Length and Diameter above. The result is real geometry: "
                + "Export STL... writes it for printing.";
            makeButton.AddToClassList("tbtn");
            makeButton.AddToClassList("btn-green");
            makeButton.style.flexShrink = 0f;
            makeButton.style.width = 116f;
            makeButton.style.height = 30f;
            buttonRow.Add(makeButton);
            foot.Add(buttonRow);

            root.Add(foot);
        }

        /// <summary>Rebuild the whole page from the controller - cheap, since there are few widgets.</summary>
        public void Rebuild()
        {
            if (root == null || controller == null || S == null) return;
            // Nulls the fields that point into the page before refilling it, so they only ever
            // refer to widgets of the new page.
            page.Clear();
            areaLabel = null;
            roundLabel = null;
            plainButton = null;

            page.Add(TfWidgets.SectionLabel("Image"));
            VisualElement imageRow = TfWidgets.Row();
            Button open = MakeButton("Choose Image...",
                () => controller.OpenRoller());
            open.tooltip = "Pick the image the roller is made from. Light parts rise, dark parts stay "
                + "on the shaft. It starts a new roller with the largest area that fits.";
            imageRow.Add(open);
            page.Add(imageRow);
            // Builds the crop frame on the first Rebuild and reuses it afterwards.
            page.Add(cropView.frame != null ? cropView.frame : cropView.Build());
            cropView.Refresh();

            areaLabel = Note(page, AreaText());

            page.Add(TfWidgets.SectionLabel("Roller"));
            // Length snaps to whole millimetres.
            AddSlider(page, "Length", S.lengthMinMm, S.lengthMaxMm,
                () => S.lengthMm, v => S.lengthMm = Mathf.Round(v), Len,
                "The roller end to end. It is the WIDTH of the area on the image.");
            // Diameter snaps to 0.5: 31.3 becomes round(62.6) = 63, times 0.5 = 31.5.
            AddSlider(page, "Diameter", S.diameterMinMm, S.diameterMaxMm,
                () => S.diameterMm, v => S.diameterMm = Mathf.Round(v * 2f) * 0.5f, Len,
                "Across the plain shaft. Once round it (3.14 x this) is the HEIGHT of the area on the image.");

            VisualElement fitRow = TfWidgets.Row();
            Button fit = MakeButton("Fit", () =>
            {
                controller.Say(controller.Fit());
                // Fit changes the Diameter, so the page is rebuilt to move its slider. The rebuild
                // is scheduled on root rather than run inside the click handler that belongs to
                // the page being cleared.
                RebuildLater();
            });
            fit.tooltip = "Keep the Length and set the Diameter so the WHOLE image goes exactly once round "
                + "the roller (the area becomes the whole image).";
            fit.style.flexGrow = 0f;
            fit.style.width = 84f;
            fitRow.Add(fit);
            Label fitText = new Label("Sets the Diameter so the whole image goes once round.");
            fitText.style.color = TfWidgets.TextDim;
            fitText.style.fontSize = 11f;
            fitText.style.whiteSpace = WhiteSpace.Normal;
            fitText.style.flexShrink = 1f;
            fitText.style.marginLeft = 6f;
            fitText.style.marginTop = 4f;
            fitRow.Add(fitText);
            page.Add(fitRow);
            // Starts empty; Sync fills it with the circumference text.
            roundLabel = Note(page, "");

            page.Add(TfWidgets.SectionLabel("Surface"));
            // Depth snaps to 0.1: 1.26 becomes round(12.6) = 13, times 0.1 = 1.3.
            AddSlider(page, "Depth", S.depthMinMm, S.depthMaxMm,
                () => S.depthMm, v => S.depthMm = Mathf.Round(v * 10f) * 0.1f, LenFine,
                "How far the lightest parts of the image rise above the plain shaft. Black stays on the shaft.");
            // Detail snaps to 0.05: 0.37 becomes round(7.4) = 7, times 0.05 = 0.35.
            AddSlider(page, "Detail", S.detailMinMm, S.detailMaxMm,
                () => S.detailMm, v => S.detailMm = Mathf.Round(v * 20f) * 0.05f, LenFine,
                "The longest edge of the finished surface. Smaller = a finer picture and more triangles "
                + "(it stops at " + S.maxTrisK.ToString("N0") + "k).");
            AddSlider(page, "Blur", 0f, S.blurMaxMm,
                () => S.blurMm, v => S.blurMm = Mathf.Round(v * 20f) * 0.05f, BlurText,
                "Softens the image's brightness over about this much before it is cut into the roller, so "
                + "photo grain and sharp pixel edges do not come out as spikes. Higher = smoother, rounder "
                + "shapes. 0 = sharp.");
            // Unlike the other ranges, this one is fixed at 0..25 and snaps to whole percent.
            AddSlider(page, "Seam Blend", 0f, 25f,
                () => S.seamBlendPct, v => S.seamBlendPct = Mathf.Round(v), Pct,
                "The top and bottom edges of the area meet round the back. This much of the way round is "
                + "blended across that join so it shows no line. 0 = the image already repeats cleanly.");
            AddSlider(page, "End Margin", 0f, S.endMarginMaxMm,
                () => S.endMarginMm, v => S.endMarginMm = Mathf.Round(v * 2f) * 0.5f, Len,
                "At each end the pattern fades down to the plain shaft over this much, so the ends are clean.");
            AddSlider(page, "Axle Hole", 0f, S.holeMaxMm,
                () => S.holeMm, v => S.holeMm = Mathf.Round(v * 2f) * 0.5f, Hole,
                "A hole straight through the middle for an axle or a handle. 0 = solid.");
            // Toggles write the setting and call Changed themselves, without the slider readout
            // step.
            AddTick(page, "Invert (dark rises instead of light)", S.invert,
                "The roller presses its shape INTO the clay: what rises on the roller is sunk in the print. "
                + "Invert swaps it.", v => { S.invert = v; Changed(); });
            AddTick(page, "Mirror (so a pressed print reads the right way round)", S.mirror,
                "A print is the mirror image of the roller. Turn this on for words or anything with a left "
                + "and a right.", v => { S.mirror = v; Changed(); });

            page.Add(TfWidgets.SectionLabel("Print"));
            AddTick(page, "Split in Half (two flat sides for the print bed)", S.splitHalves,
                "Make Roller cuts the roller in two along its length and lays both halves on their flat cut "
                + "face, side by side, so each prints flat on the bed with no supports. Glue them back "
                + "together after printing (an Axle Hole becomes a channel in each half for a dowel that "
                + "lines them up). The image's wrap seam sits on the joint.",
                v => { S.splitHalves = v; Changed(); });
            // The Gap slider stays live even when Split in Half is off.
            AddSlider(page, "Gap", S.splitGapMinMm, S.splitGapMaxMm,
                () => S.splitGapMm, v => S.splitGapMm = Mathf.Round(v * 2f) * 0.5f, Len,
                "Space between the two halves on the bed (only with Split in Half).");

            VisualElement sendRow = TfWidgets.Row();
            Button export = MakeButton("Export STL...", () => controller.OpenExportStl());
            export.tooltip = "Opens the Export window with STL picked and textures off - the roller is real "
                + "geometry at real size (millimeters), so it prints. OBJ, FBX and GLB are in the same window.";
            sendRow.Add(export);
            plainButton = MakeButton("Plain Roller", () => controller.BackToPlain());
            plainButton.tooltip = "Back to the smooth roller with the image on it, to move the area or "
                + "change the size and watch it follow.";
            sendRow.Add(plainButton);
            page.Add(sendRow);

            Note(page, "Light parts of the image rise, dark parts stay on the shaft. The roller is built "
                        + "at real size: what you set here is what an STL prints.");

            // Runs at the end so the new labels and buttons show the current state immediately.
            Sync();
        }

        private void Changed()
        {
            // The controller hears of the change first, so Sync reads its updated Describe text
            // and button state.
            controller.SettingsChanged();
            Sync();
        }

        private void RebuildLater()
        {
            // Runs Rebuild on a later UI update. Nothing happens if the chrome has not been built.
            if (root != null) root.schedule.Execute(Rebuild);
        }

        private static string Len(float mm)      { return UnitDisplay.Format(mm); }
        private static string LenFine(float mm)  { return UnitDisplay.FormatPrecise(mm); }
        /// <summary>
        /// "Solid" below 0.25 mm. The slider snaps to 0.5, so only 0 shows it.
        /// </summary>
        private static string Hole(float mm)     { return mm < 0.25f ? "Solid" : UnitDisplay.Format(mm); }
        /// <summary>
        /// "Sharp" below 0.025 mm. The slider snaps to 0.05, so only 0 shows it.
        /// </summary>
        private static string BlurText(float mm) { return mm < 0.025f ? "Sharp" : UnitDisplay.FormatPrecise(mm); }
        private static string Pct(float v)       { return Mathf.RoundToInt(v) + "%"; }

        private Button MakeButton(string text, Action onClick)
        {
            // Finds the theme lazily in case Setup ran before one existed.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            return TfWidgets.Button(text, onClick, theme);
        }

        private Label Note(VisualElement parent, string text)
        {
            Label label = new Label(text);
            label.style.color = TfWidgets.TextDim;
            label.style.fontSize = 11f;
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.marginTop = 6f;
            parent.Add(label);
            return label;
        }

        private void AddTick(VisualElement parent, string label, bool value, string tip, Action<bool> onChange)
        {
            // FactoryRows.Check receives the callback, so each toggle owns its own handler.
            Toggle check = FactoryRows.Check(label, value, tip, theme, onChange);
            check.style.marginTop = 4f;
            parent.Add(check);
        }

        /// <summary>
        /// A labelled slider with its value readout. Each slider registers its own change callback.
        /// </summary>
        private void AddSlider(VisualElement parent, string name, float lo, float hi,
            Func<float> read, Action<float> write, Func<float, string> format, string tip)
        {
            VisualElement row = TfWidgets.Row();
            if (!string.IsNullOrEmpty(tip)) row.tooltip = tip;

            Label label = new Label(name);
            label.style.color = TfWidgets.TextMid;
            label.style.width = 84f;
            label.style.fontSize = 11f;
            row.Add(label);

            Slider slider = new Slider(lo, hi);
            // Sets the slider without notifying, so building the page never calls write or
            // Changed. Clamping keeps a stored value outside lo..hi from going past the track
            // ends.
            slider.SetValueWithoutNotify(Mathf.Clamp(read(), lo, hi));
            slider.style.flexGrow = 1f;
            row.Add(slider);

            // The readout uses the unclamped stored value, so it can show a value beyond the
            // slider's range.
            Label value = new Label(format(read()));
            value.style.color = TfWidgets.TextDim;
            value.style.width = 72f;
            value.style.fontSize = 11f;
            value.style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(value);

            slider.RegisterValueChangedCallback(e =>
            {
                // Writes the raw slider value through write, which rounds it, then notifies.
                write(e.newValue);
                Changed();
                // The readout shows the stored, rounded value, while the slider itself keeps its
                // raw position.
                value.text = format(read());
            });
            parent.Add(row);
        }

        // --- dragging the window -----------------------------------------------------------------

        private void OnHeaderDown(PointerDownEvent e)
        {
            // Walks up from the pressed element to the header. A press on a Button, such as Close,
            // does not start a drag, so its click still works.
            for (VisualElement ve = e.target as VisualElement; ve != null && ve != header; ve = ve.parent)
            {
                if (ve is Button) return;
            }
            moving = true;
            grabStart = e.position;
            grabX = posX;
            grabY = posY;
            // Capturing the pointer keeps move and up events arriving after the pointer leaves the
            // header.
            header.CapturePointer(e.pointerId);
            root.BringToFront();
            e.StopPropagation();
        }

        private void OnHeaderMove(PointerMoveEvent e)
        {
            if (!moving) return;
            Vector2 delta = (Vector2)e.position - grabStart;
            float areaWidth = host.resolvedStyle.width;
            float areaHeight = host.resolvedStyle.height;
            posX = grabX + delta.x;
            posY = grabY + delta.y;
            // Keeps at least 60 px of the panel inside horizontally and 28 px vertically. A 1000
            // px wide host caps posX at 940. No clamping happens while the host size is
            // unresolved.
            if (!float.IsNaN(areaWidth) && areaWidth > 1f) posX = Mathf.Clamp(posX, 0f, Mathf.Max(0f, areaWidth - 60f));
            if (!float.IsNaN(areaHeight) && areaHeight > 1f) posY = Mathf.Clamp(posY, 0f, Mathf.Max(0f, areaHeight - 28f));
            root.style.left = posX;
            root.style.top = posY;
            e.StopPropagation();
        }

        private void OnHeaderUp(PointerUpEvent e)
        {
            if (!moving) return;
            moving = false;
            // Releases capture only if the header still holds it.
            if (header.HasPointerCapture(e.pointerId)) header.ReleasePointer(e.pointerId);
            e.StopPropagation();
        }
    }
}
