/*
 * Builds and drives a barcode panel in UI Toolkit. It shows a live camera preview with an aim
 * line, takes codes from the scanner's event or from Enter in a text field, resolves each one
 * through the lookup, and shows the match as one paint, a list of candidates or advice. Initialize
 * must run first: it applies the saved camera preferences, subscribes to the feed and scanner
 * events, builds the element tree and hides it. SetOpen starts and stops the camera and scanner
 * together, and it and Update each close the panel that is not newest, so only one of the two
 * windows holds the feed. The field current holds the last resolved match; link, forget, jar and
 * copy all read it, and the first three resolve it again after changing the book.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Core;

/// <summary>
/// The barcode scanner window (UI Toolkit).
///
/// It shares the one camera with the Webcam window, so the two are never open
/// at once: opening either one closes the other.
///
/// A barcode read by the camera or typed into the number box is looked up, and
/// its paint becomes the brush color and goes into the Personal Library. An
/// unknown barcode can be linked to the paint picked in Real Paints.
///
/// Drag the grip at the bottom-right corner to resize the window.
///
/// Built in code onto the UIDocument root.
/// </summary>
public class BarcodeScanWindowController : MonoBehaviour
{
    /// <summary>
    /// These sizes are passed by value to WindowResizeGrip.Attach inside BuildWindow, so changing
    /// them after Initialize does not reach the grip.
    /// </summary>
    [Header("Window")]
    public float minWidth = 360f;
    public float minHeight = 520f;

    /// <summary>
    /// Each reference below is null-checked before use, so a missing one switches off only its own
    /// feature. Initialize fills theme with FindObjectOfType when it is empty.
    /// </summary>
    [Header("Wiring (found automatically if left empty)")]
    public WebcamFeed feed;
    public BarcodeScanner scanner;
    public PaintBarcodeLookup lookup;
    public PaintBarcodeBook book;
    public PaintPickerPanel paintPicker;
    public PaintPickerWindowController paintPickerWindow;
    public JarSwatchController jarSwatches;
    public PersonalLibrary personalLibrary;
    public WebcamWindowController webcamWindow;   // the two windows never share the camera
    public StatusBarController statusBar;
    public UIThemeController theme;

    [Header("Aim line")]
    [Tooltip("How long the aim line stays green after the camera picks a barcode digit off it.")]
    public float hitFlashSeconds = 0.35f;

    /// <summary>
    /// LookUp stores only matches whose code is non-empty. It stays null until the first readable
    /// code, and ShowMatch re-shows it on every open.
    /// </summary>
    public PaintBarcodeMatch current;

    // ---- Runtime ----
    private bool open;
    /// <summary>
    /// Set by the first header drag and never cleared, so after that CenterWindow never moves the
    /// window again.
    /// </summary>
    private bool userMoved;
    /// <summary>
    /// Set on each open while the user has not moved the window, and cleared once
    /// DockWindowPlacement.Place succeeds. Until then every GeometryChangedEvent tries again.
    /// </summary>
    private bool wantCenter;
    /// <summary>
    /// The element the window is added to: viewport-overlay if present, otherwise app, otherwise
    /// the document root.
    /// </summary>
    private UnityEngine.UIElements.VisualElement host;
    private UnityEngine.UIElements.VisualElement window;
    private UnityEngine.UIElements.VisualElement header;
    /// <summary>
    /// OnHeaderDown also compares clicks against this button so that pressing it never starts a
    /// drag.
    /// </summary>
    public UnityEngine.UIElements.Button closeBox;

    private DarkDropdown cameraDropdown;
    private UnityEngine.UIElements.VisualElement previewArea;
    private UnityEngine.UIElements.VisualElement previewEl;
    private UnityEngine.UIElements.VisualElement aimLine;
    private UnityEngine.UIElements.Label previewNote;
    private UnityEngine.UIElements.Toggle mirrorBox;

    private UnityEngine.UIElements.TextField codeField;
    private UnityEngine.UIElements.Label codeLabel;
    private UnityEngine.UIElements.VisualElement paintRow;
    private UnityEngine.UIElements.VisualElement paintChip;
    private UnityEngine.UIElements.Label paintName;
    private UnityEngine.UIElements.Label howLabel;
    private UnityEngine.UIElements.VisualElement actionRow;
    private UnityEngine.UIElements.Button jarBtn;
    private UnityEngine.UIElements.Button copyBtn;
    private UnityEngine.UIElements.Button forgetBtn;
    private UnityEngine.UIElements.Label adviceLabel;
    private UnityEngine.UIElements.ScrollView candidateList;
    private UnityEngine.UIElements.VisualElement linkRow;
    private UnityEngine.UIElements.Label linkSentence;
    private UnityEngine.UIElements.Button linkBtn;
    private UnityEngine.UIElements.Button openPaintsBtn;
    private WindowResizeGrip resizeGrip;

    /// <summary>
    /// Kept index-aligned with the dropdown's choices. OnCameraPicked and RefreshFromFeed translate
    /// between dropdown indexes and device names through it.
    /// </summary>
    private List<string> cameraNames = new List<string>();
    /// <summary>
    /// Cache of the sentence last written. RefreshLinkRow runs twice a second, and the label text
    /// is assigned only when the sentence differs.
    /// </summary>
    private string lastLinkSentence = "";
    /// <summary>
    /// The aim-line state last applied, so Update restyles the line only on a change between idle
    /// and hit.
    /// </summary>
    private bool aimLit;
    /// <summary>
    /// Unscaled time of the next link-row refresh. It starts at 0, so the first Update after
    /// opening refreshes at once.
    /// </summary>
    private float nextPoll;
    /// <summary>
    /// The pointer that owns the current header drag, or -1 when no drag is running. Other
    /// pointers' move and up events are ignored.
    /// </summary>
    private int dragPointerId = -1;
    private bool dragging;

    public bool IsOpen { get { return open; } }

    // ======================================================================
    // BUILD
    // ======================================================================

    public void Initialize(UIDocument doc)
    {
        // With no document root nothing is built or subscribed. Later SetOpen calls then only flip
        // the flag, because window stays null.
        if (doc == null || doc.rootVisualElement == null) return;

        var root = doc.rootVisualElement;
        // Falls back to the root when there is no "app" element, and host falls back to app in the
        // same way.
        var app = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? app;

        // The true argument lets FindObjectOfType return an inactive controller as well. This runs
        // before BuildWindow because the widgets there take the theme.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        if (feed != null)
        {
            // Remembered: the scan camera and the mirror toggle survive a restart, the
            // same way the webcam's do. The Webcam window's choice is its own.
            feed.deviceName = UserPreferences.GetBarcodeDevice(UserPreferences.GetWebcamDevice(""));
            feed.mirror = UserPreferences.GetBarcodeMirror(false);
            // Every call to Initialize adds these handlers and builds a new window. OnDestroy
            // removes one subscription of each.
            feed.OnStateChanged += RefreshFromFeed;
        }
        if (scanner != null) scanner.OnCodeScanned += OnCodeScanned;

        BuildWindow();

        // Esc closes it.
        app.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // Leaves the window hidden, the camera stopped and the scanner idle at start. Because
        // SetOpen(false) also runs SavePrefs, the values just loaded are written straight back.
        SetOpen(false);
    }

    /// <summary>
    /// Closes the camera dropdown's popup and unsubscribes from the feed and scanner, so their
    /// events no longer reach a destroyed controller.
    /// </summary>
    void OnDestroy()
    {
        if (cameraDropdown != null) cameraDropdown.ClosePopup();
        if (feed != null) feed.OnStateChanged -= RefreshFromFeed;
        if (scanner != null) scanner.OnCodeScanned -= OnCodeScanned;
    }

    // ======================================================================
    // OPEN / CLOSE
    // ======================================================================

    public void Toggle() { SetOpen(!open); }

    /// <summary>
    /// There is no guard against repeat calls: SetOpen(true) while already open runs the whole
    /// start sequence again, camera start included.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        // The window is null before BuildWindow or after a failed Initialize. The flag and the
        // camera logic below still run.
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;

        if (open)
        {
            // One camera, one chooser. If the Webcam window owns it, hand it over
            // instead of sitting behind it unable to start.
            if (webcamWindow != null && webcamWindow.IsOpen)
            {
                webcamWindow.SetOpen(false);
                ShowStatus("Closed the Webcam window - the barcode scanner is using the camera.");
            }

            // Loads the barcode book before any lookup or link can happen in this open.
            if (book != null) book.EnsureLoaded();
            // The device list is read again on each open, so cameras plugged in since the last
            // open appear in the dropdown.
            RefreshCameraList();
            // Starts the feed on its remembered device rather than the dropdown's index. The
            // dropdown can show the first camera when the saved name is not in the list.
            if (feed != null) feed.StartCamera(feed.deviceName);
            if (scanner != null) scanner.StartScanning();
            // Syncs the preview and note at once instead of waiting for the feed's next state
            // event.
            RefreshFromFeed();
            // Re-shows the last match, so a result survives closing and reopening the window.
            ShowMatch(current);

            if (!userMoved) { wantCenter = true; CenterWindow(); }
            // Focus is deferred by 50 ms so that the field is displayed when it asks for focus.
            // Keys from a USB reader then land in it straight away.
            if (codeField != null)
                codeField.schedule.Execute(() => codeField.Focus()).ExecuteLater(50);
        }
        else
        {
            // The dropdown's popup is closed before the window hides, so it is not left open
            // without its window.
            if (cameraDropdown != null) cameraDropdown.ClosePopup();
            if (scanner != null) scanner.StopScanning();
            if (feed != null) feed.StopCamera();
            // Saving on close stores the device and mirror in force at that moment, including a
            // camera the feed switched to by itself.
            SavePrefs();
        }
    }

    /// <summary>Saves the scan camera and the mirror choice.</summary>
    private void SavePrefs()
    {
        // Without a feed there is nothing to save, and the stored preferences stay as they were.
        if (feed == null) return;
        UserPreferences.SaveBarcodeDevice(feed.deviceName);
        UserPreferences.SaveBarcodeMirror(feed.mirror);
    }

    // ======================================================================
    // WINDOW
    // ======================================================================

    private void BuildWindow()
    {
        // The window starts hidden with a fixed 420 by 640 size, limited to 94% of its parent's
        // height. Its position is set later by CenterWindow or MoveWindowBy.
        window = new VisualElement();
        window.name = "barcode-scan-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = 420;
        window.style.height = 640;
        window.style.maxHeight = Length.Percent(94);
        window.style.display = DisplayStyle.None;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        // The close button goes through SetOpen(false), so closing the window also stops the
        // scanner and the camera and saves preferences.
        closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false),
            "Close the barcode scanner (this also switches the camera off)");
        header.Add(closeBox);

        var title = new Label("Scan Paint Barcode");
        title.AddToClassList("mesh-panel-title");
        // Ignoring picks on the title and spacer lets a press on them reach the header, which
        // starts a drag.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        var spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        // Header drag uses all three pointer events. The down handler captures the pointer, so
        // moves outside the header still arrive.
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);

        // ---- camera chooser ----
        cameraDropdown = HeadJarWidgets.Dropdown(new List<string>(),
            -1, "Which camera to scan with. The list is what your system reports.", theme, OnCameraPicked);
        cameraDropdown.placeholder = "No camera found";
        HeadJarWidgets.Indent(cameraDropdown);
        cameraDropdown.style.marginTop = 8;
        window.Add(cameraDropdown);

        // ---- preview ----
        BuildPreview();

        var row = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(row);
        row.style.marginTop = 6;
        // The checkbox's first state comes from feed.mirror, which Initialize has already set from
        // preferences before calling BuildWindow.
        mirrorBox = HeadJarWidgets.Checkbox("Mirror",
            "Flip the preview left and right. Barcodes read either way; this only changes what you see.",
            feed != null && feed.mirror, theme, OnMirrorChanged);
        row.Add(mirrorBox);
        window.Add(row);

        var help = HeadJarWidgets.Prose(
            "Hold the barcode flat across the red line, about a hand's width from the camera, "
            + "until the line turns green. Or type the number below - a USB barcode reader types into that box too.",
            HeadJarWidgets.TextDim);
        help.style.marginTop = 6;
        window.Add(help);

        // ---- type / scan field ----
        codeField = HeadJarWidgets.NumberField(
            "Type the number under a barcode and press Enter, or scan it with a USB barcode reader while this box has the cursor.");
        codeField.textEdition.placeholder = "Barcode number, then Enter";
        codeField.textEdition.hidePlaceholderOnFocus = true;
        HeadJarWidgets.Indent(codeField);
        codeField.style.marginTop = 8;
        // Registered in the trickle-down phase so Enter is seen before the field's own key
        // handling.
        codeField.RegisterCallback<KeyDownEvent>(OnCodeFieldKey, TrickleDown.TrickleDown);
        window.Add(codeField);

        BuildResult();

        // Keep the window on screen when the layout pass resizes it (first open).
        window.RegisterCallback<GeometryChangedEvent>(evt => CenterWindow());

        // The window joins the host only after all its children are built, so the first layout
        // pass sees the complete tree.
        host.Add(window);
        // The grip is attached after the window has a parent, using the minimum sizes read at this
        // moment.
        resizeGrip = WindowResizeGrip.Attach(window, minWidth, minHeight, null);
    }

    private void BuildPreview()
    {
        // flexGrow 1 gives the preview all the spare height in the window, and Overflow.Hidden
        // clips anything outside it.
        previewArea = new VisualElement();
        previewArea.style.flexGrow = 1;
        previewArea.style.minHeight = 150;
        previewArea.style.marginTop = 8;
        previewArea.style.marginLeft = 12;
        previewArea.style.marginRight = 12;
        previewArea.style.justifyContent = Justify.Center;
        previewArea.style.alignItems = Align.Center;
        previewArea.style.backgroundColor = HeadJarWidgets.Panel2;
        previewArea.style.overflow = Overflow.Hidden;
        // Fits the picture again whenever the area's size changes, for example on resize or on the
        // first layout.
        previewArea.RegisterCallback<GeometryChangedEvent>(evt => LayoutPreview());
        window.Add(previewArea);

        // Sized to the camera's own shape inside that space: the picture is never
        // stretched. Until the camera says what its shape is, it keeps 16:9. It is
        // laid out from the live frame, not asked once.
        previewEl = new VisualElement();
        previewEl.name = "barcode-scan-preview";
        previewEl.style.backgroundColor = Color.black;
        previewEl.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
        // Zero size until LayoutPreview has a real area size. Sizing it from the area instead of
        // using flex growth keeps the camera's shape.
        previewEl.style.width = 0;
        previewEl.style.height = 0;
        previewEl.pickingMode = PickingMode.Ignore;
        previewArea.Add(previewEl);

        // The aim line. The scanner reads a band across the middle of the frame,
        // so a barcode has to lie across this line to be read. Red = aim here; it
        // turns green for a moment each time the scanner reports a hit on it.
        aimLine = new VisualElement();
        aimLine.pickingMode = PickingMode.Ignore;
        aimLine.style.position = Position.Absolute;
        aimLine.style.height = 2;
        aimLine.style.top = Length.Percent(50);   // the scanner's default band line
        aimLine.style.backgroundColor = AimIdle;
        // The line is a child of the picture, not of the area, so its 50% top and its width follow
        // the fitted picture.
        previewEl.Add(aimLine);

        // Overlaid on the area by absolute positioning. RefreshFromFeed hides it whenever its text
        // is empty.
        previewNote = HeadJarWidgets.Prose("", HeadJarWidgets.TextDim);
        previewNote.style.position = Position.Absolute;
        previewNote.style.left = 0;
        previewNote.style.right = 0;
        previewNote.style.unityTextAlign = TextAnchor.MiddleCenter;
        previewNote.style.marginLeft = 12;
        previewNote.style.marginRight = 12;
        previewArea.Add(previewNote);
    }

    /// <summary>
    /// Red while waiting and green after a hit. Update swaps between them and also widens the line
    /// from 2 to 3 pixels on a hit.
    /// </summary>
    private static readonly Color AimIdle = new Color(1f, 0.25f, 0.25f, 0.85f);
    private static readonly Color AimHit = new Color(0.30f, 1f, 0.40f, 0.95f);

    /// <summary>
    /// Builds the result section in display order: code, paint, how it matched, actions, advice,
    /// candidates and linking.
    /// </summary>
    private void BuildResult()
    {
        codeLabel = HeadJarWidgets.Prose("", HeadJarWidgets.TextMid);
        codeLabel.style.marginTop = 8;
        window.Add(codeLabel);

        // The matched paint swatch and name.
        paintRow = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(paintRow);
        paintRow.style.marginTop = 6;

        paintChip = new VisualElement();
        paintChip.style.width = 28;
        paintChip.style.height = 28;
        paintChip.style.flexShrink = 0;
        paintChip.style.marginRight = 8;
        // Thin strong border so a very dark or very light paint chip still stands out from the
        // panel.
        SetBorder(paintChip, HeadJarWidgets.LineStrong);
        paintRow.Add(paintChip);

        paintName = new Label("");
        paintName.style.color = HeadJarWidgets.Text;
        paintName.style.fontSize = 13;
        paintName.style.whiteSpace = WhiteSpace.Normal;
        paintName.style.flexShrink = 1;
        paintRow.Add(paintName);

        window.Add(paintRow);

        howLabel = HeadJarWidgets.Prose("", HeadJarWidgets.TextDim);
        howLabel.style.marginTop = 2;
        window.Add(howLabel);

        // What to do with the paint, and where it sends the brush.
        actionRow = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(actionRow);
        actionRow.style.marginTop = 6;

        jarBtn = HeadJarWidgets.RowButton("Jar", "Stand a jar of this paint in the 3D view - drag it by the lid, click the glass to paint with it", OnJar, theme);
        // flexGrow 0 keeps the action buttons at their own width instead of sharing the row.
        jarBtn.style.flexGrow = 0;
        jarBtn.style.marginRight = 6;
        actionRow.Add(jarBtn);

        copyBtn = HeadJarWidgets.RowButton("Copy", "Copy this paint's brand, code, name and hex, ready for a shop search", OnCopy, theme);
        copyBtn.style.flexGrow = 0;
        copyBtn.style.marginRight = 6;
        actionRow.Add(copyBtn);

        forgetBtn = HeadJarWidgets.RowButton("Forget Link", "Unlink this barcode from this paint. The next scan of it will be unknown again until you link it.", OnForget, theme);
        forgetBtn.style.flexGrow = 0;
        actionRow.Add(forgetBtn);
        window.Add(actionRow);

        adviceLabel = HeadJarWidgets.Prose("", HeadJarWidgets.TextMid);
        adviceLabel.style.marginTop = 6;
        window.Add(adviceLabel);

        candidateList = new ScrollView(ScrollViewMode.Vertical);
        candidateList.style.maxHeight = 150;
        candidateList.style.flexShrink = 0;
        HeadJarWidgets.Indent(candidateList);
        candidateList.style.marginTop = 4;
        window.Add(candidateList);

        // ---- linking ----
        linkRow = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(linkRow);
        linkRow.style.marginTop = 8;
        linkRow.style.marginBottom = 6;

        linkSentence = new Label("");
        linkSentence.style.fontSize = 11;
        linkSentence.style.color = HeadJarWidgets.TextMid;
        linkSentence.style.whiteSpace = WhiteSpace.Normal;
        linkSentence.style.flexGrow = 1;
        linkSentence.style.flexShrink = 1;
        linkSentence.style.marginRight = 8;
        // The sentence ignores picks, so it never takes clicks meant for the buttons beside it.
        linkSentence.pickingMode = PickingMode.Ignore;
        linkRow.Add(linkSentence);

        openPaintsBtn = HeadJarWidgets.RowButton("Real Paints", "Open Real Paints to find and pick the paint this barcode belongs to", OnOpenRealPaints, theme);
        openPaintsBtn.style.flexGrow = 0;
        openPaintsBtn.style.flexShrink = 0;
        openPaintsBtn.style.marginRight = 6;
        linkRow.Add(openPaintsBtn);

        linkBtn = HeadJarWidgets.RowButton("Link To Picked Paint", "Remember that this barcode is the paint picked in Real Paints, so the next scan goes straight to it", OnLinkToPicked, theme);
        linkBtn.style.flexGrow = 0;
        linkBtn.style.flexShrink = 0;
        linkRow.Add(linkBtn);
        window.Add(linkRow);

        // Hides every optional row and shows "No barcode yet." RefreshLinkRow then finds current
        // null and hides the link row too.
        ShowMatch(null);
    }

    /// <summary>
    /// Sets all four sides to a width of 1 and one color. Used for the main swatch and for
    /// candidate chips.
    /// </summary>
    private static void SetBorder(VisualElement e, Color c)
    {
        e.style.borderTopWidth = 1;
        e.style.borderBottomWidth = 1;
        e.style.borderLeftWidth = 1;
        e.style.borderRightWidth = 1;
        e.style.borderTopColor = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor = c;
        e.style.borderRightColor = c;
    }

    // ======================================================================
    // INPUT - typing and the USB barcode gun
    // ======================================================================

    private void OnCodeFieldKey(KeyDownEvent evt)
    {
        // Only Enter and keypad Enter act. Every other key passes through, so normal typing works.
        if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter) return;

        // Trimmed so surrounding spaces never reach Resolve. A null value counts as empty.
        string typed = codeField.value == null ? "" : codeField.value.Trim();
        // Propagation stops even for an empty field, so an Enter here never reaches other key
        // handlers.
        evt.StopPropagation();
        if (typed.Length == 0) return;

        // Cleared without a change event before the lookup, so the next typed or gun-read code
        // starts in an empty box.
        codeField.SetValueWithoutNotify("");
        // typed = true: a typed number is always actioned.
        LookUp(typed, true);
        // Focus is taken back after 10 ms so the next code from a USB reader also lands in this
        // field.
        codeField.schedule.Execute(() => codeField.Focus()).ExecuteLater(10);
    }

    private void OnCodeScanned(string code)
    {
        // Scanner events that arrive while the window is closed are dropped.
        if (!open) return;
        LookUp(code, false);
    }

    /// <summary>Searches the book and the paint list and shows the result.</summary>
    public void LookUp(string raw, bool typed)
    {
        // With no lookup every code fails with a warning, and current stays unchanged.
        if (lookup == null)
        {
            ShowProblem("JalnoNor could not look up paint barcodes in this session.");
            return;
        }

        PaintBarcodeMatch m = lookup.Resolve(raw);
        // A match with an empty code counts as unreadable input. A warning is shown, and current
        // and the display stay unchanged.
        if (m.code.Length == 0)
        {
            ShowProblem("\"" + raw + "\" is not a barcode number JalnoNor can read. Retail barcodes are 8, 12 or 13 digits, and the last digit is a check digit.");
            return;
        }

        // A typed number is always actioned, even if the camera was just on it too.
        if (typed && scanner != null) scanner.ForgetLast();

        // Stored before ShowMatch because RefreshLinkRow, called from there, reads current rather
        // than its argument.
        current = m;
        ShowMatch(m);
        // Only a single resolved paint changes the brush. Candidates wait for a click on one of
        // their rows.
        if (m.paint != null) PickIt(m.paint, "Scanned ");
    }

    /// <summary>Picks a paint for the brush and files it in the Personal Library.</summary>
    private void PickIt(PaintEntry e, string verb)
    {
        // The brush change goes through the Real Paints picker, so PickedEntry then becomes this
        // paint.
        if (paintPicker != null) paintPicker.PickPaint(e);
        bool stored = StoreInLibrary(e);
        // With verb "Scanned " and a stored paint the status reads "Scanned <name> - it is the
        // brush color now, and it is in your Personal Library."; if storing fails it ends after
        // "now.".
        ShowStatus(verb + e.DisplayName() + " - it is the brush color now" + (stored ? ", and it is in your Personal Library." : "."));
    }

    /// <summary>Files the paint in the Personal Library as a real paint. False when there is no library.</summary>
    public bool StoreInLibrary(PaintEntry e)
    {
        // Returns false without touching anything when either the entry or the library is missing.
        if (e == null || personalLibrary == null) return false;
        personalLibrary.EnsureLoaded();
        // True when AddRealPaint returns an entry. The paint's brand, line, code, name, hex and
        // rgb are passed through unchanged.
        return personalLibrary.AddRealPaint(e.brand, e.line, e.code, e.name, e.hex, e.rgb) != null;
    }

    // ======================================================================
    // RESULT
    // ======================================================================

    private void ShowMatch(PaintBarcodeMatch m)
    {
        // codeLabel is null until BuildResult has run, which also protects calls from SetOpen
        // after a failed Initialize.
        if (codeLabel == null) return;

        bool any = m != null && m.code.Length > 0;
        if (!any)
            codeLabel.text = "No barcode yet.";
        else
        {
            // A match whose prefixBrands are A and B shows "Barcode <code> (A / B)". With no
            // brands there are no brackets.
            string hint = m.prefixBrands.Count > 0 ? " (" + string.Join(" / ", m.prefixBrands.ToArray()) + ")" : "";
            codeLabel.text = "Barcode " + m.code + hint;
        }

        // The paint row, how-text and action buttons appear only when the match carries a paint.
        bool hasPaint = any && m.paint != null;
        Show(paintRow, hasPaint);
        Show(howLabel, hasPaint);
        Show(actionRow, hasPaint);

        if (hasPaint)
        {
            // The paint's rgb is cast to Color for the swatch background.
            paintChip.style.backgroundColor = (Color)m.paint.rgb;
            paintName.text = m.paint.DisplayName();
            howLabel.text = m.HowText();
            // Forget Link appears only for a taught match, because only those links are in the
            // book to remove.
            Show(forgetBtn, m.source == PaintBarcodeMatch.Source.Taught);
            // Jar appears only when a jar swatch controller is wired.
            Show(jarBtn, jarSwatches != null);
        }

        // Cleared on every call so rows from an earlier barcode never linger.
        candidateList.Clear();
        // Candidates show only when there is a code, no single paint and at least one candidate.
        bool showCandidates = any && !hasPaint && m.candidates.Count > 0;
        Show(candidateList, showCandidates);
        if (showCandidates)
        {
            for (int i = 0; i < m.candidates.Count; i++)
                candidateList.Add(BuildCandidateRow(m.candidates[i]));
        }

        string advice = "";
        if (any && !hasPaint)
        {
            if (showCandidates)
                advice = "Not sure which paint this is. Click the right one below - that picks it and links this barcode to it, so the next scan is sure.";
            else
                advice = "JalnoNor does not know this barcode yet. Pick its paint in Real Paints, then press Link To Picked Paint. After that this bottle scans straight to it.";

            // Adds the taught id that no longer resolves to a paint. It is shown as the id itself,
            // not as a name.
            if (!string.IsNullOrEmpty(m.staleTaughtId))
                advice += " (It was linked to " + m.staleTaughtId + ", which is no longer in the paint list.)";
        }
        adviceLabel.text = advice;
        Show(adviceLabel, advice.Length > 0);

        // The link row depends on current and on the picker's choice, so it is rebuilt after every
        // result change.
        RefreshLinkRow();
    }

    /// <summary>A clickable row: pick this paint AND teach the barcode in one go.</summary>
    private VisualElement BuildCandidateRow(PaintEntry e)
    {
        // Each row carries its own PaintEntry in the closures below. A click both picks the paint
        // and links the barcode to it.
        var row = HeadJarWidgets.Row();
        row.AddToClassList("paint-picker-match-row");
        row.style.paddingTop = 3;
        row.style.paddingBottom = 3;
        row.tooltip = "Click: pick " + e.DisplayName() + " and link this barcode to it";

        var chip = new VisualElement();
        chip.style.width = 18;
        chip.style.height = 18;
        chip.style.flexShrink = 0;
        chip.style.marginRight = 8;
        chip.style.backgroundColor = (Color)e.rgb;
        SetBorder(chip, HeadJarWidgets.LineStrong);
        chip.pickingMode = PickingMode.Ignore;
        row.Add(chip);

        var label = new Label(e.DisplayName());
        label.style.color = HeadJarWidgets.Text;
        label.style.fontSize = 12;
        label.style.flexShrink = 1;
        label.pickingMode = PickingMode.Ignore;
        row.Add(label);

        // Hover sets a background, and leaving resets it to the stylesheet's value with
        // StyleKeyword.Null.
        row.RegisterCallback<PointerEnterEvent>(evt => row.style.backgroundColor = HeadJarWidgets.LineStrong);
        row.RegisterCallback<PointerLeaveEvent>(evt => row.style.backgroundColor = StyleKeyword.Null);
        row.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only the primary button acts. Stopping propagation keeps the click from reaching
            // handlers further up.
            if (evt.button != 0) return;
            evt.StopPropagation();
            LinkAndPick(e);
        });
        return row;
    }

    private void RefreshLinkRow()
    {
        // Called from Update before the window may exist, so it waits until BuildResult has made
        // the row.
        if (linkRow == null) return;

        PaintBarcodeMatch m = current;
        bool has = m != null && m.code.Length > 0;
        // Read fresh on every call, because the paint picked in Real Paints can change while this
        // window is open.
        PaintEntry picked = paintPicker != null ? paintPicker.PickedEntry : null;

        string sentence = "";
        bool canLink = false;
        if (has)
        {
            // Matched and picked paints count as the same by id. When they are the same there is
            // nothing to link and the sentence stays empty.
            bool alreadySame = m.paint != null && picked != null && m.paint.id == picked.id;
            // With nothing picked, the sentence appears only when the barcode has no paint. For a
            // known paint the row then hides.
            if (picked == null)
            {
                if (m.paint == null) sentence = "Nothing is picked in Real Paints yet.";
            }
            else if (!alreadySame && m.source != PaintBarcodeMatch.Source.Taught)
            {
                sentence = "Links " + m.code + " to " + picked.DisplayName() + ".";
                canLink = true;
            }
            else if (!alreadySame)
            {
                sentence = "Re-links " + m.code + " to " + picked.DisplayName() + ".";
                canLink = true;
            }
        }

        // Change the text only when it changed.
        if (sentence != lastLinkSentence) { linkSentence.text = sentence; lastLinkSentence = sentence; }

        // With no paint for the barcode, the picker is the only way to link it, so
        // the button that opens it stays even when there is nothing to link yet.
        bool showRow = has && (m.paint == null || canLink);
        // For example, a matched paint that is also the picked one gives showRow false. An unknown
        // code with nothing picked shows the row with its sentence and the Real Paints button but
        // no link button.
        Show(linkRow, showRow);
        Show(linkBtn, canLink);
        // Real Paints needs its window wired. It only shows when the row itself is visible.
        Show(openPaintsBtn, showRow && paintPickerWindow != null);
    }

    private static void Show(VisualElement e, bool on)
    {
        // A null element is ignored, so it can be called before the parts it shows have been
        // built.
        if (e != null) e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // ======================================================================
    // ACTIONS
    // ======================================================================

    private void LinkAndPick(PaintEntry e)
    {
        // Does nothing without a readable current code or an entry.
        if (current == null || current.code.Length == 0 || e == null) return;
        if (book == null)
        {
            ShowProblem("JalnoNor could not save barcode links in this session.");
            return;
        }

        // Writes the link first. PickIt then sets the brush, stores the paint in the library and
        // reports "Linked and picked".
        book.Link(current.code, e.id);
        PickIt(e, "Linked and picked ");

        // Resolved again so the display reflects the new link rather than the match from before
        // linking. Without a lookup the old match stays.
        current = lookup != null ? lookup.Resolve(current.code) : current;
        ShowMatch(current);
    }

    private void OnLinkToPicked()
    {
        PaintEntry picked = paintPicker != null ? paintPicker.PickedEntry : null;
        if (picked == null)
        {
            ShowProblem("Pick the paint in Real Paints first, then press Link To Picked Paint.");
            // Refreshes the row at once instead of waiting for the next half-second poll.
            RefreshLinkRow();
            return;
        }
        if (current == null || current.code.Length == 0)
        {
            ShowProblem("Scan or type a barcode first.");
            return;
        }
        if (book == null)
        {
            ShowProblem("JalnoNor could not save barcode links in this session.");
            return;
        }

        book.Link(current.code, picked.id);
        // Unlike LinkAndPick, this does not call PickPaint, because the paint is already the
        // picker's entry. It only stores it in the library.
        bool stored = StoreInLibrary(picked);
        ShowStatus("Linked barcode " + current.code + " to " + picked.DisplayName() + (stored ? " - it is in your Personal Library." : "."));
        // Resolved again after linking so the result section and link row show the new state.
        current = lookup != null ? lookup.Resolve(current.code) : current;
        ShowMatch(current);
    }

    private void OnForget()
    {
        if (current == null || book == null) return;
        // The status appears only when Forget reports a removed link. The match is resolved again
        // and redrawn either way.
        if (book.Forget(current.code)) ShowStatus("Barcode " + current.code + " is no longer linked to a paint.");
        current = lookup != null ? lookup.Resolve(current.code) : current;
        // Calls ForgetLast as LookUp does before acting on a typed number, then redraws the
        // result.
        if (scanner != null) scanner.ForgetLast();
        ShowMatch(current);
    }

    private void OnJar()
    {
        // Does nothing unless the current match has a paint, which matches the action row being
        // shown only then.
        if (current == null || current.paint == null) return;
        if (jarSwatches == null) { ShowProblem("There is no jar bench in this session."); return; }

        jarSwatches.Spawn(current.paint);
    }

    private void OnCopy()
    {
        if (current == null || current.paint == null) return;
        // The clipboard gets the display name, a space and the hex value.
        GUIUtility.systemCopyBuffer = current.paint.DisplayName() + " " + current.paint.hex;
        // The label reads "Copied" for 700 ms, then goes back to the text captured here.
        string original = copyBtn.text;
        copyBtn.text = "Copied";
        copyBtn.schedule.Execute(() => copyBtn.text = original).ExecuteLater(700);
    }

    private void OnOpenRealPaints()
    {
        if (paintPickerWindow != null) paintPickerWindow.SetOpen(true);
        // Brings the scanner back to the front after the picker window opens, within their shared
        // parent.
        if (window != null) window.BringToFront();
    }

    // ======================================================================
    // CAMERA
    // ======================================================================

    private void RefreshCameraList()
    {
        if (cameraDropdown == null) return;
        // Without a feed the list is empty, and the dropdown falls back to its "No camera found"
        // placeholder at index -1.
        cameraNames = feed != null ? feed.DeviceNames() : new List<string>();
        cameraDropdown.SetChoices(cameraNames);
        // A saved device missing from the list makes the dropdown show the first camera. The
        // feed's deviceName is not changed here.
        int idx = feed != null ? cameraNames.IndexOf(feed.deviceName) : -1;
        if (idx < 0 && cameraNames.Count > 0) idx = 0;
        cameraDropdown.SetIndex(idx);
    }

    private void OnCameraPicked(int index)
    {
        // Out-of-range indexes and a missing feed are ignored.
        if (feed == null || index < 0 || index >= cameraNames.Count) return;
        // Re-picking the device that is already live does nothing. Picking it while it is failed
        // or idle starts it again.
        if (cameraNames[index] == feed.deviceName && feed.state == WebcamFeed.State.Live) return;

        feed.StartCamera(cameraNames[index]);
        // Saved on each change, not only on close, so the choice is kept even if the window is
        // never closed.
        SavePrefs();
    }

    private void OnMirrorChanged(bool on)
    {
        if (feed == null) return;
        // Stored on the feed and saved at once. Reading barcodes does not depend on it, as the
        // checkbox tooltip says.
        feed.mirror = on;
        SavePrefs();
    }

    /// <summary>
    /// Sizes the preview area to the camera's own shape and shows the live frame,
    /// or the reason there is no image. Never stretches the picture.
    /// </summary>
    private void RefreshFromFeed()
    {
        if (feed == null || previewEl == null) return;

        // Live means the feed reports Live and has a preview texture. Otherwise the background is
        // cleared to the black fill.
        bool live = feed.state == WebcamFeed.State.Live && feed.preview != null;
        if (live)
            previewEl.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(feed.preview));
        else
            previewEl.style.backgroundImage = new StyleBackground(StyleKeyword.None);

        // The aim line is shown only over a live picture.
        Show(aimLine, live);

        string note = "";
        // Live has no note. A failure shows the feed's own problem text plus a reminder that
        // typing still works.
        if (feed.state == WebcamFeed.State.Starting) note = "Starting camera...";
        else if (feed.state == WebcamFeed.State.Failed) note = feed.problem + " You can still type a barcode below.";
        else if (feed.state == WebcamFeed.State.Idle) note = "Camera off";

        if (previewNote != null)
        {
            previewNote.text = note;
            previewNote.style.display = string.IsNullOrEmpty(note) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        if (cameraDropdown != null)
        {
            // Keeps the dropdown on the feed's device when the feed changes device itself. An
            // unknown name leaves the dropdown as it is.
            int idx = cameraNames.IndexOf(feed.deviceName);
            if (idx >= 0 && cameraDropdown.GetIndex() != idx) cameraDropdown.SetIndex(idx);
        }

        // Fitted again on every state change, since a new device can report a different frame
        // size.
        LayoutPreview();
    }

    /// <summary>
    /// Fits the camera's shape inside the space, as wide as it will go, and
    /// lays the aim line over the band the scanner reads.
    /// </summary>
    private void LayoutPreview()
    {
        if (previewArea == null || previewEl == null) return;

        float areaW = previewArea.resolvedStyle.width;
        float areaH = previewArea.resolvedStyle.height;
        // Before the first layout the resolved sizes are NaN. The GeometryChangedEvent on the area
        // calls this again later.
        if (float.IsNaN(areaW) || float.IsNaN(areaH) || areaW < 2f || areaH < 2f) return;

        // 16:9 until the feed reports a positive frame size. A 640 by 480 frame gives 1.333.
        float aspect = 16f / 9f;
        if (feed != null && feed.frameWidth > 0 && feed.frameHeight > 0)
            aspect = (float)feed.frameWidth / feed.frameHeight;

        // Widest box that fits that shape.
        float w = areaW;
        // Fill the width first and shrink to the height if needed. A 396 by 300 area at 16:9 gives
        // 396 by 222.75; a 396 by 150 area gives 266.67 by 150.
        float h = w / aspect;
        if (h > areaH) { h = areaH; w = h * aspect; }

        previewEl.style.width = w;
        previewEl.style.height = h;

        // The aim line sits on the band the scanner reads, so the barcode has to
        // cross the line to be read at all.
        float band = scanner != null ? scanner.band : 0.7f;
        // Centers the line. With w 396 and band 0.7 it starts at 59.4 and is 277.2 wide.
        aimLine.style.left = w * (0.5f - band * 0.5f);
        aimLine.style.width = w * band;
    }

    /// <summary>
    /// Steps aside when the Webcam window takes the camera, lights the aim line
    /// after a scanner hit, and refreshes the link row twice a second.
    /// </summary>
    private void Update()
    {
        // Nothing runs while closed, so the webcam check and the poll cost nothing then.
        if (!open) return;

        if (webcamWindow != null && webcamWindow.IsOpen)
        {
            // The Webcam window was opened while this one was up. Step aside so the
            // two windows never fight over the one camera.
            SetOpen(false);
            // Returns right after closing, so the aim line and poll are skipped in that frame.
            ShowStatus("Closed the barcode scanner - the Webcam window is using the camera.");
            return;
        }

        // Uses unscaled time, so the flash and the poll keep working with the time scale at zero.
        bool lit = scanner != null && Time.unscaledTime - scanner.lastLineHitTime < hitFlashSeconds;
        // Restyles only when the lit state changes, not every frame.
        if (lit != aimLit && aimLine != null)
        {
            aimLine.style.backgroundColor = lit ? AimHit : AimIdle;
            aimLine.style.height = lit ? 3 : 2;
            aimLit = lit;
        }

        // Polls every half second instead of every frame, since the picker has no event here for
        // its choice.
        if (Time.unscaledTime >= nextPoll)
        {
            nextPoll = Time.unscaledTime + 0.5f;
            // The paint picked in Real Paints can change at any time.
            RefreshLinkRow();
        }
    }

    // ----- status -----

    private void ShowStatus(string message)
    {
        // Without a status bar, plain status messages are dropped.
        if (statusBar != null) statusBar.SetStatus(message);
    }

    private void ShowProblem(string message)
    {
        // Warnings fall back to the Unity log when there is no status bar.
        if (statusBar != null) statusBar.SetWarning(message);
        else Debug.LogWarning("[BarcodeScan] " + message);
    }

    // ======================================================================
    // DRAG / RESIZE
    // ======================================================================

    private void OnHeaderDown(PointerDownEvent evt)
    {
        // Presses on a button, or on a direct child of one, are left to the button and never start
        // a drag. Only one parent level is checked.
        var picked = evt.target as VisualElement;
        if (picked is Button || (picked != null && picked.parent is Button)) return;
        if (picked != null && (picked == closeBox || picked.parent == closeBox)) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer sends its moves and its release to the header even after the
        // cursor leaves it.
        header.CapturePointer(evt.pointerId);
        // Brings the window to the front when a drag starts, so it is not dragged behind other
        // windows.
        window.BringToFront();
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        // Moves from any other pointer, or with no drag running, are ignored.
        if (!dragging || evt.pointerId != dragPointerId) return;
        MoveWindowBy(evt.deltaPosition.x, evt.deltaPosition.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // Capture is released only if the header still holds it.
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Any drag stops automatic centering for the rest of the session.
        userMoved = true;
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // Falls back to the layout position while the resolved style is NaN, such as before the
        // first layout.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;

        left += dx;
        top += dy;

        var parent = window.parent;
        if (parent != null)
        {
            // Keeps the window inside its parent. A 1000-wide parent and a 420-wide window allow
            // left from 0 to 580; a window wider than its parent is pinned at 0.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        window.style.left = left;
        window.style.top = top;
    }

    private void CenterWindow()
    {
        // Centers only while wantCenter is set and the window has never been dragged.
        if (window == null || userMoved || !wantCenter) return;
        // wantCenter clears only when Place reports success, so a failed try repeats on the next
        // geometry change.
        if (DockWindowPlacement.Place(window)) wantCenter = false;
    }

    // ======================================================================
    // KEYS
    // ======================================================================

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        // Esc is ignored while closed, so it stays free for other handlers.
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            // Stopping propagation keeps the same Esc press from also reaching other key handlers.
            evt.StopPropagation();
        }
    }
}
