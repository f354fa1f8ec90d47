/*
 * Builds and runs a draggable floating window of panorama seam tools, plus a toggle button that
 * opens it, on top of a UI Toolkit document. Initialize restores saved tool settings into the
 * PanoramaSeamTools instance, builds the button and window, and attaches both to the app root.
 * After that, Update decides each frame whether the button may show and tracks the layer manager's
 * active layer. Slider changes write straight to the tools object and to PlayerPrefs, then
 * RefreshSentences rewrites every value label and outcome sentence from the tools' current values.
 * Action buttons go through Run, which forces the next Update to re-read the active layer.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.SpherePainter
{
    /// <summary>
    /// A free window for the tidying a photograph a paintable sphere asks for.
    ///
    /// Same shape as every other window here: a header with a red close
    /// cross, a body, and a button that opens it. While the window is open
    /// the button and the window's border take the accent colour.
    ///
    /// Every sentence under a control names its outcome: what lands in the
    /// Layers window and what happens to the selected layer.
    /// </summary>
    public class PanoramaToolsPanel : MonoBehaviour
    {
        /// <summary>
        /// Its fields hold the current settings and its methods do the work. When null, sliders
        /// still save prefs, but no action runs and RefreshSentences leaves every label empty.
        /// </summary>
        public PanoramaSeamTools tools;
        public UIThemeController theme;

        /// <summary>
        /// Read only while ActionRow builds the buttons, so changing it after Initialize does not
        /// resize existing buttons.
        /// </summary>
        public float actionButtonWidth = 108f;

        /// <summary>
        /// PlayerPrefs keys: seam width, blur radius and overlap are stored as ints, rotation as a
        /// float.
        /// </summary>
        public const string PrefSeamWidth = "smp.pano.seamwidth";
        public const string PrefBlurRadius = "smp.pano.blurradius";
        public const string PrefOverlap = "smp.pano.overlap";
        public const string PrefRotate = "smp.pano.rotate";

        private VisualElement appRoot;
        private Button openBtn;

        private VisualElement window;
        private VisualElement header;
        private bool windowOpen;

        private VisualElement texturesWindow;
        /// <summary>
        /// Other tools' buttons, looked up by name in Update until found; while any of them is
        /// displayed, this button stays hidden.
        /// </summary>
        private VisualElement grassBtn, skyboxBtn, photoMeshBtn, lightMeshBtn;

        private Label mirrorSentence, blurSentence, overlapSentence, rotateSentence, duplicateSentence;
        private Label seamValue, blurValue, overlapValue, rotateValue;
        private Label targetLine;

        /// <summary>
        /// True only when the last test ran with the window open and LooksEmpty reported the active
        /// layer empty; it turns the target line into a warning and recolours it.
        /// </summary>
        private bool lastActiveEmpty;

        /// <summary>
        /// Hides the open button. A window that is already open stays; this
        /// is only about whether the button appears.
        /// </summary>
        public bool suppressOpenButton;

        /// <summary>
        /// dragPointerId holds the pointer that started the drag so moves and releases from other
        /// pointers are ignored; it is -1 when no drag is running.
        /// </summary>
        private bool dragging;
        private int dragPointerId = -1;
        /// <summary>
        /// userMoved stops automatic centring once the user has dragged the window; wantCenter
        /// marks a centring still owed because layout was not ready.
        /// </summary>
        private bool userMoved;
        private bool wantCenter;

        /// <summary>
        /// Snapshot of the layer manager that Update compares against. The starting values of -2
        /// and -1 differ from any index of -1 or above and any count of 0 or above, so the first
        /// ready Update refreshes.
        /// </summary>
        private int lastActiveIndex = -2;
        private int lastLayerCount = -1;
        private string lastActiveName;
        /// <summary>
        /// Time of the last emptiness test; emptyRecheckSeconds is the minimum gap between repeat
        /// tests while nothing else changes.
        /// </summary>
        private float lastEmptyCheckTime = -10f;
        public float emptyRecheckSeconds = 0.5f;

        public bool IsWindowOpen() => windowOpen;

        public void Initialize(UIDocument doc)
        {
            // Without a document root nothing is built, so openBtn stays null and Update returns
            // at once.
            if (doc == null || doc.rootVisualElement == null) return;
            VisualElement root = doc.rootVisualElement;

            // Controls attach to the first element with the app class, or to the root when there
            // is none; centring and dragging are bounded by this element's content rect.
            appRoot = root.Q(null, "app") ?? root;

            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

            // While the textures window is open, the button stays hidden.
            texturesWindow = root.Q<VisualElement>("textures-window");

            // Restore the saved tool settings.
            if (tools != null)
            {
                // Restored before BuildWindow so the sliders start at the saved values; each
                // current value is the fallback when no key is saved.
                tools.seamWidth = PlayerPrefs.GetInt(PrefSeamWidth, tools.seamWidth);
                tools.blurRadius = PlayerPrefs.GetInt(PrefBlurRadius, tools.blurRadius);
                tools.overlapPixels = PlayerPrefs.GetInt(PrefOverlap, tools.overlapPixels);
                tools.rotateDegrees = PlayerPrefs.GetFloat(PrefRotate, tools.rotateDegrees);
            }

            BuildButton();
            BuildWindow();

            // Added after the button, so the window is the later child and draws above it.
            appRoot.Add(openBtn);
            appRoot.Add(window);

            // On first open the window usually has no layout yet, so CenterWindow bails out. This
            // retries after each layout pass until centring succeeds and clears wantCenter.
            window.RegisterCallback<GeometryChangedEvent>(e =>
            {
                if (wantCenter) CenterWindow();
            });

            // Closing here also resets the button's accent look through SetButtonActive, so
            // openBtn must already exist.
            SetWindowOpen(false);

            // Hidden until Update finds a panorama ready.
            openBtn.style.display = DisplayStyle.None;

            // Fills the value labels once; the sentences stay generic until Update reads an active
            // layer name.
            RefreshSentences();
        }

        // ---------------------------------------------------------------------
        // The button.
        // ---------------------------------------------------------------------

        private void BuildButton()
        {
            openBtn = new Button(ToggleWindow);
            openBtn.name = "panorama-tools-btn";
            openBtn.text = "Panorama Tools...";
            openBtn.tooltip = "Seam fixes, rotate and duplicate for the open panorama";
            openBtn.AddToClassList("photomesh-settings-btn");
            openBtn.style.display = DisplayStyle.None;
        }

        // ---------------------------------------------------------------------
        // The window.
        // ---------------------------------------------------------------------

        private void BuildWindow()
        {
            window = new VisualElement();
            window.name = "panorama-tools-window";
            window.AddToClassList("photomesh-window");
            // Absolute positioning lets the left and top set by centring and dragging place the
            // window inside the app root.
            window.style.position = Position.Absolute;
            window.style.width = 380;
            window.style.display = DisplayStyle.None;

            BuildHeader();

            VisualElement body = new VisualElement();
            body.style.marginLeft = 2;
            body.style.marginRight = 2;
            body.style.marginTop = 6;
            body.style.marginBottom = 4;
            window.Add(body);

            // Which layer the tools below act on.
            targetLine = new Label("");
            targetLine.AddToClassList("tint-note");
            targetLine.style.whiteSpace = WhiteSpace.Normal;
            targetLine.style.marginTop = 2;
            body.Add(targetLine);

            body.Add(SectionLabel("Seam"));
            // Each slider starts from the tools' value or, with no tools, the literal shown. The
            // handler rounds to a whole pixel before storing and saving, so 63.6 becomes 64.
            body.Add(SliderRow("Seam Width", 4, 512, tools != null ? tools.seamWidth : 64,
                out seamValue, v =>
                {
                    if (tools != null) tools.seamWidth = Mathf.RoundToInt(v);
                    PlayerPrefs.SetInt(PrefSeamWidth, Mathf.RoundToInt(v));
                },
                "How far from the seam, on each side, Mirror Seam and Blur Seam reach"));

            // ActionRow adds the row to body itself and returns only the sentence label, which
            // RefreshSentences fills.
            mirrorSentence = ActionRow(body, "Mirror Seam",
                () => Run(t => t.MirrorSeam()),
                "Mirror each end of the selected layer across the seam onto a new layer");

            body.Add(SliderRow("Blur Radius", 1, 64, tools != null ? tools.blurRadius : 12,
                out blurValue, v =>
                {
                    if (tools != null) tools.blurRadius = Mathf.RoundToInt(v);
                    PlayerPrefs.SetInt(PrefBlurRadius, Mathf.RoundToInt(v));
                },
                "How far the blur reaches across the seam"));

            blurSentence = ActionRow(body, "Blur Seam",
                () => Run(t => t.BlurSeam()),
                "Blur the selected layer straight across the seam, wrapping from one end to the other, onto a new layer");

            body.Add(SliderRow("Overlap", 2, 400, tools != null ? tools.overlapPixels : 20,
                out overlapValue, v =>
                {
                    if (tools != null) tools.overlapPixels = Mathf.RoundToInt(v);
                    PlayerPrefs.SetInt(PrefOverlap, Mathf.RoundToInt(v));
                },
                "Total pixels the image is stretched by - half past each end"));

            overlapSentence = ActionRow(body, "Overlap Seam",
                () => Run(t => t.OverlapSeam()),
                "Stretch the selected layer a little wider so its two ends overlap");

            body.Add(SectionLabel("Rotate"));
            // Rounding keeps tools.rotateDegrees, the saved pref and the label in whole degrees;
            // Mathf.Round sends halves to the even number, so 44.5 becomes 44.
            body.Add(SliderRow("Degrees", -180, 180, tools != null ? tools.rotateDegrees : 90f,
                out rotateValue, v =>
                {
                    // Whole degrees.
                    float r = Mathf.Round(v);
                    if (tools != null) tools.rotateDegrees = r;
                    PlayerPrefs.SetFloat(PrefRotate, r);
                },
                "Positive turns what is on your right round to the front"));

            rotateSentence = ActionRow(body, "Rotate",
                () => Run(t => t.Rotate()),
                "Turn the selected layer about the vertical axis - exact, no resampling");

            body.Add(SectionLabel("Layer"));
            // Duplicate has no slider, so its sentence depends only on the active layer name.
            duplicateSentence = ActionRow(body, "Duplicate",
                () => Run(t => t.DuplicateActiveLayer()),
                "Copy the active layer onto a new layer above it");
        }

        private void BuildHeader()
        {
            header = new VisualElement();
            header.AddToClassList("mesh-panel-header");
            WindowTitleBar.StyleHeaderFullBleed(header, 14f, 6f, 4f);
            header.style.borderTopLeftRadius = 8f;
            header.style.borderTopRightRadius = 8f;

            header.Add(WindowChromeButtons.CreateCloseButton(() => SetWindowOpen(false),
                "Close the Panorama Tools window"));

            Label title = WindowTitleBar.CreateTitle("Panorama Tools");
            header.Add(title);

            // Drag from anywhere on the header that is not a button.
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);

            window.Add(header);
        }

        private static Label SectionLabel(string text)
        {
            Label l = new Label(text);
            l.AddToClassList("mesh-section-label");
            l.style.marginTop = 10;
            return l;
        }

        private VisualElement SliderRow(string label, float min, float max, float value,
            out Label valueLabel, Action<float> onChange, string tooltip)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("slider-row");
            row.style.marginTop = 8;
            row.tooltip = tooltip;

            VisualElement head = new VisualElement();
            head.AddToClassList("slider-head");
            row.Add(head);

            Label l = new Label(label);
            l.AddToClassList("slider-label");
            head.Add(l);

            Label vl = new Label("");
            vl.AddToClassList("slider-value");
            head.Add(vl);
            valueLabel = vl;

            Slider s = new Slider(min, max, SliderDirection.Horizontal);
            // SetValueWithoutNotify keeps construction from firing onChange and writing prefs. The
            // clamp is display only: a saved seam width of 1000 shows as 512 while tools.seamWidth
            // stays 1000 until the slider moves.
            s.SetValueWithoutNotify(Mathf.Clamp(value, min, max));
            s.RegisterValueChangedCallback(e =>
            {
                // onChange must store the value before RefreshSentences reads it back from tools.
                onChange(e.newValue);
                // The sentences have to agree with the new value.
                RefreshSentences();
            });
            row.Add(s);

            return row;
        }

        /// <summary>
        /// Sentence on the left, button on the right.
        /// </summary>
        private Label ActionRow(VisualElement body, string buttonText, Action onClick, string tooltip)
        {
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginTop = 6;
            body.Add(row);

            Label sentence = new Label("");
            sentence.AddToClassList("tint-note");
            sentence.style.whiteSpace = WhiteSpace.Normal;
            sentence.style.flexGrow = 1;
            sentence.style.flexShrink = 1;
            sentence.style.marginTop = 0;
            sentence.style.marginRight = 8;
            row.Add(sentence);

            Button b = new Button(onClick);
            b.text = buttonText;
            b.tooltip = tooltip;
            b.AddToClassList("tbtn");
            b.AddToClassList("tbtn-edged");
            // flexShrink 0 keeps the fixed width while the sentence grows, shrinks and wraps to
            // fill the rest of the row.
            b.style.width = actionButtonWidth;
            b.style.flexShrink = 0;
            row.Add(b);

            // Returning the label rather than the button is how each caller keeps a handle on its
            // sentence.
            return sentence;
        }

        // ---------------------------------------------------------------------
        // Words: the slider values and the sentence beside each button.
        // ---------------------------------------------------------------------

        public void RefreshSentences()
        {
            // Without tools every label keeps its empty text, including the target line.
            if (tools == null) return;

            if (seamValue != null) seamValue.text = tools.seamWidth + " px";
            if (blurValue != null) blurValue.text = tools.blurRadius + " px";
            if (overlapValue != null) overlapValue.text = tools.overlapPixels + " px";
            // ToString("0") shows the value rounded to whole degrees.
            if (rotateValue != null) rotateValue.text = tools.rotateDegrees.ToString("0") + " deg";

            if (mirrorSentence != null)
                mirrorSentence.text = "New layer \"Mirrored Seam\": each end of " + Selected() +
                    " mirrored " + tools.seamWidth + " px across the seam.";
            if (blurSentence != null)
                blurSentence.text = "New layer \"Blurred Seam\": " + Selected() +
                    " blurred " + tools.blurRadius + " px across the seam, fading out over " +
                    tools.seamWidth + " px.";
            // Half the overlap uses integer division: 20 gives 10 px past each end, and 21 also
            // gives 10.
            if (overlapSentence != null)
                overlapSentence.text = Upper(Selected()) + " stretched " + tools.overlapPixels +
                    " px wider, " + (tools.overlapPixels / 2) + " px past each end. Resamples.";
            if (rotateSentence != null)
            {
                // The pixel shift comes from the tools. It is shown as a magnitude and left out
                // when zero, and the sign of the degrees alone picks the wording, so 0 reads as
                // "your right".
                int shift = tools.RotateShiftPixels();
                rotateSentence.text = Upper(Selected()) + " turned " + tools.rotateDegrees.ToString("0") + " deg" +
                    (shift != 0 ? " (" + Mathf.Abs(shift) + " px)" : "") + ": " +
                    (tools.rotateDegrees >= 0 ? "your right comes to the front." : "your left comes to the front.");
            }
            if (targetLine != null)
            {
                // Three cases: no known name, a name flagged empty, or a plain name.
                if (string.IsNullOrEmpty(lastActiveName))
                    targetLine.text = "Every tool works on the selected layer only.";
                else if (lastActiveEmpty)
                    targetLine.text = "Selected layer: \"" + lastActiveName + "\" - EMPTY. The tools will change " +
                        "nothing you can see. Select the photo (the bottom layer in Layers).";
                else
                    targetLine.text = "Selected layer: \"" + lastActiveName + "\". Every tool works on " +
                        "this layer only.";
                // StyleKeyword.Null drops the inline colour so the stylesheet colour applies
                // again.
                targetLine.style.color = lastActiveEmpty
                    ? new StyleColor(new Color(1f, 0.42f, 0.47f, 1f))
                    : new StyleColor(StyleKeyword.Null);
            }
            if (duplicateSentence != null)
                duplicateSentence.text = string.IsNullOrEmpty(lastActiveName)
                    ? "New layer: a copy of the active layer."
                    : "New layer: a copy of \"" + lastActiveName + "\".";
        }

        private string Selected()
        {
            // Quoted name when one is known; otherwise a generic phrase that Upper turns into "The
            // selected layer".
            return string.IsNullOrEmpty(lastActiveName) ? "the selected layer" : "\"" + lastActiveName + "\"";
        }

        private static string Upper(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Only the first character is raised; for a quoted name that character is the quote
            // mark, so the name is unchanged.
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        private void Run(Action<PanoramaSeamTools> action)
        {
            // With no tools the click does nothing and the snapshot is left as it was.
            if (tools == null) return;
            action(tools);
            // The tool added, moved or removed a layer: the next Update has to
            // see that even if the active index is the same number.
            lastActiveIndex = -2;
            // The sentences refresh now with the old name; the next Update replaces it if the tool
            // changed the active layer.
            RefreshSentences();
        }

        private void Update()
        {
            // Nothing is built until Initialize has run with a document.
            if (openBtn == null) return;

            // (Re)find the texture buttons if they appeared after this ran.
            if (appRoot != null)
            {
                // Each lookup repeats every frame while its element is missing; once found, it is
                // kept and not looked up again.
                if (grassBtn == null) grassBtn = appRoot.Q<VisualElement>("grass-settings-btn");
                if (skyboxBtn == null) skyboxBtn = appRoot.Q<VisualElement>("skybox-settings-btn");
                if (photoMeshBtn == null) photoMeshBtn = appRoot.Q<VisualElement>("photomesh-mini-bar");
                if (lightMeshBtn == null) lightMeshBtn = appRoot.Q<VisualElement>("lightmesh-mini-bar");
            }

            // Offered only while a panorama is ready and neither the textures
            // window nor another tool's button is showing.
            bool ready = tools != null && tools.IsReady();
            // resolvedStyle gives the computed display, including class styles, not only the
            // inline style.
            bool texturesOpen = texturesWindow != null && texturesWindow.resolvedStyle.display == DisplayStyle.Flex;
            bool anotherTool = IsShowing(grassBtn) || IsShowing(skyboxBtn) || IsShowing(photoMeshBtn) || IsShowing(lightMeshBtn);

            bool showButton = ready && !texturesOpen && !anotherTool;
            // suppressOpenButton is not part of showButton, so it hides only the button and never
            // closes an open window.
            openBtn.style.display = (showButton && !suppressOpenButton) ? DisplayStyle.Flex : DisplayStyle.None;

            // When the panorama stops being ready or another tool takes the spot, an open window
            // is closed too.
            if (!showButton && windowOpen)
                SetWindowOpen(false);

            // The selected layer can change elsewhere; follow it.
            if (tools != null && tools.layerManager != null && ready)
            {
                int active = tools.layerManager.GetActiveLayerIndex();
                int count = tools.layerManager.GetLayerCount();
                // A negative index means no active layer; the name becomes null, which the
                // sentences treat as unknown.
                string activeName = active >= 0 ? tools.layerManager.GetLayerName(active) : null;

                // Index and count are compared as well, because a tool can change the layer stack
                // while the active name stays the same.
                if (activeName != lastActiveName || active != lastActiveIndex || count != lastLayerCount)
                {
                    lastActiveName = activeName;
                    lastActiveIndex = active;
                    lastLayerCount = count;
                    // Checked only while the window is open.
                    lastActiveEmpty = windowOpen && active >= 0 && tools.LooksEmpty(active);
                    lastEmptyCheckTime = Time.unscaledTime;
                    RefreshSentences();
                }
                else if (windowOpen && active >= 0 &&
                         Time.unscaledTime - lastEmptyCheckTime >= emptyRecheckSeconds &&
                         tools.ExactEmptyTestAvailable())
                {
                    // Re-check emptiness now that the exact test is available.
                    lastEmptyCheckTime = Time.unscaledTime;
                    // Runs at most once per emptyRecheckSeconds (twice a second at 0.5) and
                    // rewrites text only when the answer flips.
                    bool now = tools.LooksEmpty(active);
                    if (now != lastActiveEmpty)
                    {
                        lastActiveEmpty = now;
                        RefreshSentences();
                    }
                }
            }
        }

        /// <summary>
        /// Null counts as not showing, so tools whose buttons never appear do not block this one.
        /// </summary>
        private static bool IsShowing(VisualElement e) => e != null && e.resolvedStyle.display == DisplayStyle.Flex;

        // ---------------------------------------------------------------------
        // Open / close, the accent border, the button's two states.
        // ---------------------------------------------------------------------

        private void ToggleWindow() => SetWindowOpen(!windowOpen);

        public void SetWindowOpen(bool open)
        {
            // The flag is set even without a window, so IsWindowOpen and Update follow the last
            // request.
            windowOpen = open;

            if (window != null)
            {
                window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
                if (open)
                {
                    ApplyWindowAccentBorder();
                    // Centring applies only until the user drags. wantCenter stays true when
                    // layout is not ready, so the geometry callback finishes the job.
                    if (!userMoved) { wantCenter = true; CenterWindow(); }
                    // Brought in front of sibling elements each time it opens.
                    window.BringToFront();
                    // The selected layer may have changed while the window
                    // was shut.
                    lastActiveIndex = -2;
                    RefreshSentences();
                }
            }

            SetButtonActive(open);
        }

        private void CenterWindow()
        {
            if (window == null || appRoot == null) return;
            float w = window.layout.width;
            float h = window.layout.height;
            float cw = appRoot.contentRect.width;
            float ch = appRoot.contentRect.height;
            // Before the first layout, sizes are NaN or zero; returning here leaves wantCenter set
            // for a later try.
            if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || cw <= 1f || ch <= 1f) return;
            // A 1280 by 720 area and a 380 by 300 window give left 450 and top 210; a window
            // larger than the area is pinned at 0.
            window.style.left = Mathf.Max(0f, (cw - w) * 0.5f);
            window.style.top = Mathf.Max(0f, (ch - h) * 0.5f);
            wantCenter = false;
        }

        /// <summary>
        /// Any Button between the hit element and the header, such as the close cross, makes the
        /// handler return before a drag starts, so the button's click still fires.
        /// </summary>
        private void OnHeaderDown(PointerDownEvent evt)
        {
            // Leave the close button's own click alone.
            for (var e = evt.target as VisualElement; e != null && e != header; e = e.parent)
                if (e is Button) return;

            dragging = true;
            dragPointerId = evt.pointerId;
            userMoved = true;
            wantCenter = false;
            // Capture sends later moves and the release to the header even after the pointer
            // leaves it, so a fast drag is not dropped.
            header.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        private void OnHeaderMove(PointerMoveEvent evt)
        {
            if (!dragging || evt.pointerId != dragPointerId) return;

            float left = window.resolvedStyle.left;
            float top = window.resolvedStyle.top;
            // Before any left or top has been set, the resolved values may be NaN, so the laid-out
            // position stands in.
            if (float.IsNaN(left)) left = window.layout.x;
            if (float.IsNaN(top)) top = window.layout.y;

            left += evt.deltaPosition.x;
            top += evt.deltaPosition.y;

            // Keeps the whole window inside the app root; when the window is larger, the maximum
            // is 0 and it pins to that edge.
            float maxLeft = Mathf.Max(0f, appRoot.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, appRoot.contentRect.height - window.layout.height);

            window.style.left = Mathf.Clamp(left, 0f, maxLeft);
            window.style.top = Mathf.Clamp(top, 0f, maxTop);
            evt.StopPropagation();
        }

        private void OnHeaderUp(PointerUpEvent evt)
        {
            if (!dragging || evt.pointerId != dragPointerId) return;
            dragging = false;
            dragPointerId = -1;
            // Released only while still held, since the capture may already be gone.
            if (header.HasPointerCapture(evt.pointerId))
                header.ReleasePointer(evt.pointerId);
            evt.StopPropagation();
        }

        private Color Accent()
        {
            // The theme is looked up lazily, because it may not have been found when Initialize
            // ran; without one, a fixed fallback colour is used.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            return theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        }

        private void ApplyWindowAccentBorder()
        {
            if (window == null) return;
            Color c = Accent();
            // The theme sets the border colour when present; otherwise SetBorder sets all four
            // sides directly.
            if (theme != null) theme.SetBorderColor(window, c);
            else SetBorder(window, c);
        }

        private void SetButtonActive(bool on)
        {
            if (openBtn == null) return;
            if (on)
            {
                Color c = Accent();
                openBtn.AddToClassList("accent-vivid-fg");
                openBtn.style.color = c;
                // Inline border widths of 1 make the accent border visible whatever width the
                // stylesheet gives.
                openBtn.style.borderTopWidth = 1f;
                openBtn.style.borderRightWidth = 1f;
                openBtn.style.borderBottomWidth = 1f;
                openBtn.style.borderLeftWidth = 1f;
                if (theme != null) theme.SetBorderColor(openBtn, c);
                else SetBorder(openBtn, c);
            }
            else
            {
                // Every inline override set in the active state, including the four border
                // colours, is cleared to StyleKeyword.Null so the stylesheet look returns.
                openBtn.RemoveFromClassList("accent-vivid-fg");
                openBtn.style.color = StyleKeyword.Null;
                openBtn.style.borderTopWidth = StyleKeyword.Null;
                openBtn.style.borderRightWidth = StyleKeyword.Null;
                openBtn.style.borderBottomWidth = StyleKeyword.Null;
                openBtn.style.borderLeftWidth = StyleKeyword.Null;
                openBtn.style.borderTopColor = StyleKeyword.Null;
                openBtn.style.borderRightColor = StyleKeyword.Null;
                openBtn.style.borderBottomColor = StyleKeyword.Null;
                openBtn.style.borderLeftColor = StyleKeyword.Null;
            }
        }

        private static void SetBorder(VisualElement e, Color c)
        {
            e.style.borderTopColor = c;
            e.style.borderRightColor = c;
            e.style.borderBottomColor = c;
            e.style.borderLeftColor = c;
        }
    }
}
