/*
 * Builds and runs a floating UI Toolkit window for the "Head In A Jar" feature: a tab strip over
 * four scrollable pages (photo, jar, view, print) and a fixed footer with the sheet summary,
 * warnings and export controls. All jar, paper, wrap and sheet state lives on HeadJarController;
 * each control writes straight into a controller field and calls Rebuild, and the controller's
 * OnRebuilt event drives RefreshReadouts back into the labels. Initialize must run first: it loads
 * saved preferences into the controller, builds the window, wires the controller and exporter
 * events, the toolbar button and Esc, then starts closed. Opening rebuilds the preview and closing
 * clears it and saves preferences. Lengths are always held in millimeters and only converted for
 * the text fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

public class HeadJarWindowController : MonoBehaviour
{
    /// <summary>
    /// These keys are at once the keys of pages, the values of the tab strip segments and the
    /// string saved in user preferences; ShowTab falls back to TabPhoto for any other string.
    /// </summary>
    public const string TabPhoto = "photo";
    public const string TabJar = "jar";
    public const string TabView = "view";
    public const string TabPrint = "print";

    const float PhotoThumbSize = 92f;

    /// <summary>
    /// minWidth and minHeight are read only once, when BuildWindow attaches the resize grip.
    /// </summary>
    public float minWidth = 300f;

    public float minHeight = 260f;
    /// <summary>
    /// Applied to the page scroll view in BuildWindow.
    /// </summary>
    public float pageMinHeight = 300f;

    /// <summary>
    /// The colors are read when the labels are created, so changing them after Initialize does not
    /// restyle labels that already exist.
    /// </summary>
    public Color textColor = HeadJarWidgets.Text;
    public Color textDimColor = HeadJarWidgets.TextDim;
    public Color warnColor = HeadJarWidgets.WarnAmber;

    /// <summary>
    /// Nearly every handler returns early when this is null, so without a controller the window
    /// builds but edits do nothing.
    /// </summary>
    public HeadJarController controller;

    public StatusBarController statusBar;
    public ReferenceImageController referenceImages;
    public UIThemeController theme;

    VisualElement appRoot;
    VisualElement host;
    VisualElement window;
    VisualElement header;
    /// <summary>
    /// OnHeaderDown compares against this so a press on the close button never starts a window
    /// drag.
    /// </summary>
    public Button closeBox = null;
    Button toolbarBtn;
    SegmentedControl tabsSeg;
    ScrollView pageScroll;

    /// <summary>
    /// Filled in BuildWindow; while empty, ShowTab does nothing.
    /// </summary>
    readonly Dictionary<string, VisualElement> pages = new Dictionary<string, VisualElement>();
    VisualElement currentPage;
    WindowResizeGrip resizeGrip;

    VisualElement photoThumb;
    Label photoNameLabel;
    HeadJarReferencePicker referencePicker;

    DarkDropdown jarDropdown;
    TextField diameterField;
    TextField heightField;
    SegmentedControl unitsSeg;

    DarkDropdown paperDropdown;
    SegmentedControl dpiSeg;
    Slider arcSlider;
    Slider viewDistSlider;
    Slider eyeHeightSlider;
    Slider photoWidthSlider;
    Toggle cutoutBox;
    Toggle mirrorBox;
    Toggle curveBox;
    Toggle opticsBox;
    Label sheetLabel;
    Label hintLabel;
    Label warnLabel;
    Button exportBtn;
    Button previewBtn;
    Label exportPathLabel;
    public HeadJarPrintPreviewWindow printPreview;

    public AppManager appManager;
    public ProjectSaveButton saveButton;
    Button createJarBtn;

    /// <summary>
    /// Their ToString forms are the DPI segment values, which dpiSeg.onChange parses back into
    /// integers.
    /// </summary>
    static readonly int[] DpiChoices = { 150, 300, 600 };

    /// <summary>
    /// open mirrors the window's visibility. userMoved is set by the first drag and never cleared
    /// in this class, which stops automatic placement. wantCenter asks CenterWindow to place the
    /// window until a placement succeeds.
    /// </summary>
    bool open;
    bool userMoved;
    bool wantCenter;
    bool dragging;
    /// <summary>
    /// Pointer that owns the current header drag; -1 means no drag.
    /// </summary>
    int dragPointerId = -1;

    /// <summary>
    /// Set by LoadPrefs and ShowTab, saved by SavePrefs.
    /// </summary>
    public string activeTab = "photo";

    /// <summary>
    /// Only changes how the diameter and height fields show and parse lengths; stored values stay
    /// in millimeters.
    /// </summary>
    public bool inchesForDisplay;

    public void Initialize(UIDocument doc, HeadJarController backend)
    {
        // The backend is kept even when there is no document, but then nothing is built or wired.
        controller = backend;

        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        VisualElement root = doc.rootVisualElement;

        // Missing named elements fall back to the root, so the window always has a parent to join.
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;

        // Any reference not set in the inspector is searched for across the scene, including
        // inactive objects because of the true argument.
        if (theme == null)
        {
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        }
        if (referenceImages == null)
        {
            referenceImages = UnityEngine.Object.FindObjectOfType<ReferenceImageController>(true);
        }
        if (appManager == null)
        {
            appManager = UnityEngine.Object.FindObjectOfType<AppManager>(true);
        }
        if (saveButton == null)
        {
            saveButton = UnityEngine.Object.FindObjectOfType<ProjectSaveButton>(true);
        }

        // Must run before BuildWindow, because the builders take their starting values (active
        // tab, units, slider positions, DPI) from these fields and from the controller.
        LoadPrefs();

        BuildWindow();

        // Reuses a preview component on the same GameObject, or adds one, and gives it the same
        // host so both windows share that overlay.
        if (printPreview == null)
        {
            printPreview = GetComponent<HeadJarPrintPreviewWindow>();
        }
        if (printPreview == null)
        {
            printPreview = gameObject.AddComponent<HeadJarPrintPreviewWindow>();
        }
        printPreview.Initialize(host, controller);
        // Keeps the footer button's label in step with whether the preview window is open.
        printPreview.OnOpenChanged += delegate (bool v)
        {
            if (previewBtn != null)
            {
                previewBtn.text = v ? "Hide Print Preview" : "Print Preview";
            }
        };

        // Rebuilds refresh the readouts; controller problems and export errors go to the status
        // bar as warnings; a finished export updates both the status text and the clickable path
        // label.
        if (controller != null)
        {
            controller.OnRebuilt += RefreshReadouts;
            controller.OnProblem += ShowProblem;
            if (controller.exporter != null)
            {
                controller.exporter.OnExportComplete += ShowStatus;
                controller.exporter.OnExportComplete += ShowExportPath;
                controller.exporter.OnExportError += ShowProblem;
            }
        }

        toolbarBtn = root.Q<Button>("headjar-btn");
        if (toolbarBtn != null)
        {
            toolbarBtn.clicked += Toggle;
        }

        // Registered on the trickle-down phase so the root sees Esc before child elements handle
        // it.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Starting closed also clears the preview and runs SavePrefs, which writes back the values
        // just loaded.
        SetOpen(false);
    }

    void OnDestroy()
    {
        // Closes any popup left open by the two dropdowns and the reference picker, then detaches
        // the two controller handlers.
        if (jarDropdown != null)
        {
            jarDropdown.ClosePopup();
        }
        if (referencePicker != null)
        {
            referencePicker.ClosePopup();
        }
        if (paperDropdown != null)
        {
            paperDropdown.ClosePopup();
        }
        if (controller != null)
        {
            controller.OnRebuilt -= RefreshReadouts;
            controller.OnProblem -= ShowProblem;
        }
    }

    // SETTINGS

    void LoadPrefs()
    {
        // Without a controller nothing is read, so inchesForDisplay and activeTab keep their field
        // defaults.
        if (controller == null)
        {
            return;
        }

        inchesForDisplay = UserPreferences.GetHeadJarInches(false);
        activeTab = UserPreferences.GetHeadJarTab(TabPhoto);

        // The default preset name is an empty string; when ByName finds no preset, controller.jar
        // keeps whatever jar it already had.
        HeadJarSpec savedJar = HeadJarPresets.ByName(UserPreferences.GetHeadJarPreset(""));
        if (savedJar != null)
        {
            controller.jar = savedJar;
        }
        // Dimensions stored separately so a "Custom" jar survives a restart.
        controller.jar.innerDiameterMm = UserPreferences.GetHeadJarDiameterMm(
            controller.jar.innerDiameterMm);
        controller.jar.usableHeightMm = UserPreferences.GetHeadJarHeightMm(
            controller.jar.usableHeightMm);
        // Each saved value defaults to the current jar's own value, so a missing preference leaves
        // that dimension untouched.
        controller.jar.labelArcDegrees = UserPreferences.GetHeadJarArcDegrees(
            controller.jar.labelArcDegrees);

        if (controller.sheetBuilder != null)
        {
            // 300 is the default DPI when nothing is saved.
            controller.sheetBuilder.dpi = UserPreferences.GetHeadJarDpi(300);
        }

        // Papers are matched by name across the whole list; no match leaves controller.paper as it
        // was, and if several share a name the last one wins.
        string savedPaper = UserPreferences.GetHeadJarPaper("Letter");
        List<PaperSpec> papers = PaperSpec.All();
        for (int i = 0; i < papers.Count; i++)
        {
            if (papers[i].name == savedPaper)
            {
                controller.paper = papers[i];
            }
        }

        // Defaults when nothing is saved: mirror on, backlight on, wall optics off, cut-out on.
        controller.wrapSettings.mirrorForInwardPrint = UserPreferences.GetHeadJarMirror(true);
        controller.useBacklightCurve = UserPreferences.GetHeadJarBacklight(true);
        controller.wrapSettings.useWallOptics = UserPreferences.GetHeadJarWallOptics(false);
        controller.useCutout = UserPreferences.GetHeadJarCutout(true);
    }

    void SavePrefs()
    {
        if (controller == null)
        {
            return;
        }

        // Writes back exactly the twelve settings LoadPrefs reads; the viewing distance, eye
        // height and head size slider values are not among them. Called on close, on every tab
        // change and after an export.
        UserPreferences.SaveHeadJarInches(inchesForDisplay);
        UserPreferences.SaveHeadJarTab(activeTab);
        UserPreferences.SaveHeadJarPreset(controller.jar.name);
        UserPreferences.SaveHeadJarDiameterMm(controller.jar.innerDiameterMm);
        UserPreferences.SaveHeadJarHeightMm(controller.jar.usableHeightMm);
        UserPreferences.SaveHeadJarArcDegrees(controller.jar.labelArcDegrees);
        UserPreferences.SaveHeadJarPaper(controller.paper.name);
        if (controller.sheetBuilder != null)
        {
            UserPreferences.SaveHeadJarDpi(controller.sheetBuilder.dpi);
        }
        UserPreferences.SaveHeadJarMirror(controller.wrapSettings.mirrorForInwardPrint);
        UserPreferences.SaveHeadJarBacklight(controller.useBacklightCurve);
        UserPreferences.SaveHeadJarWallOptics(controller.wrapSettings.useWallOptics);
        UserPreferences.SaveHeadJarCutout(controller.useCutout);
    }

    // OPEN / CLOSED

    public void Toggle()
    {
        SetOpen(!open);
    }

    public void SetOpen(bool value)
    {
        // The controller's showPreview flag follows the window, so the preview exists only while
        // the window is open.
        open = value;

        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        }

        if (controller != null)
        {
            controller.showPreview = open;
            if (open)
            {
                // Opening always rebuilds, so the preview and sheet reflect any settings changed
                // while closed before the readouts are refreshed below.
                controller.Rebuild();
            }
            else if (controller.preview != null)
            {
                controller.preview.Clear();
            }
        }

        if (open)
        {
            RefreshReadouts();
            // Automatic placement happens only until the user has dragged the window once.
            if (!userMoved)
            {
                wantCenter = true;
                CenterWindow();
            }
        }
        else
        {
            // Closing is the main point where settings are persisted, including closes from Esc,
            // the close box and Create A Jar.
            SavePrefs();
        }
    }

    // BUILD

    void BuildWindow()
    {
        // Starts 330 pixels wide, capped at 92 percent of the host's height, and hidden until
        // SetOpen(true).
        window = new VisualElement();
        window.name = "headjar-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = 330f;
        window.style.maxHeight = Length.Percent(92f);
        window.style.display = DisplayStyle.None;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        closeBox = WindowChromeButtons.CreateCloseButton(
            () => SetOpen(false),
            "Close the Head In A Jar window");
        header.Add(closeBox);

        Label title = new Label("Head In A Jar");
        title.AddToClassList("mesh-panel-title");
        // The title and spacer ignore picking, so a press on them targets the header itself and
        // starts a drag.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        VisualElement headerSpacer = new VisualElement();
        headerSpacer.AddToClassList("spacer");
        headerSpacer.pickingMode = PickingMode.Ignore;
        header.Add(headerSpacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);

        // The order of adds sets the vertical order: header, tab strip, the scrolling pages, then
        // the footer, which sits outside the scroll view so it stays visible while a page scrolls.
        BuildTabStrip();

        pageScroll = new ScrollView(ScrollViewMode.Vertical);
        pageScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        pageScroll.style.flexGrow = 1f;
        pageScroll.style.minHeight = pageMinHeight;
        window.Add(pageScroll);

        // NewPage adds each page to pageScroll, so the scroll view must exist first.
        pages[TabPhoto] = NewPage();
        pages[TabJar] = NewPage();
        pages[TabView] = NewPage();
        pages[TabPrint] = NewPage();

        BuildPhotoRow(pages[TabPhoto]);
        BuildJarSection(pages[TabJar]);
        BuildViewSection(pages[TabView]);
        BuildPrintSection(pages[TabPrint]);

        BuildFooter();

        // activeTab comes from preferences; an unknown saved value falls back to the photo tab
        // inside ShowTab.
        ShowTab(activeTab);

        // The dropdowns were built at index 0 and the text fields empty, so they are brought in
        // line with the loaded jar and paper here; an unmatched name leaves index 0 showing.
        PushJarToFields();
        if (controller != null)
        {
            if (jarDropdown != null)
            {
                int savedPresetIndex = IndexOfJarPreset(controller.jar.name);
                if (savedPresetIndex >= 0)
                {
                    jarDropdown.SetIndex(savedPresetIndex);
                }
            }
            if (paperDropdown != null && controller.paper != null)
            {
                int savedPaperIndex = IndexOfPaper(controller.paper.name);
                if (savedPaperIndex >= 0)
                {
                    paperDropdown.SetIndex(savedPaperIndex);
                }
            }
            // SetValueWithoutNotify moves the sliders to the controller's values without firing
            // their change callbacks, so no rebuild runs during construction.
            if (viewDistSlider != null)
            {
                viewDistSlider.SetValueWithoutNotify(controller.wrapSettings.viewDistanceMm);
            }
            if (eyeHeightSlider != null)
            {
                eyeHeightSlider.SetValueWithoutNotify(controller.wrapSettings.eyeHeightOffsetMm);
            }
            if (photoWidthSlider != null)
            {
                photoWidthSlider.SetValueWithoutNotify(controller.wrapSettings.photoWidthMm);
            }
        }

        // Geometry changes fire on every layout pass; CenterWindow's own guards make this act only
        // until one placement succeeds or the user drags.
        window.RegisterCallback<GeometryChangedEvent>(
            delegate (GeometryChangedEvent evt) { CenterWindow(); });

        host.Add(window);
        // The grip is attached after the window joins the host and uses the minimum sizes as they
        // are at this moment.
        resizeGrip = WindowResizeGrip.Attach(window, minWidth, minHeight);
    }

    void BuildTabStrip()
    {
        tabsSeg = new SegmentedControl(theme);
        // A tab change shows its page and saves preferences at once, so the chosen tab survives a
        // restart.
        tabsSeg.onChange = delegate (string v)
        {
            ShowTab(v);
            SavePrefs();
        };

        VisualElement tabStrip = tabsSeg.Build(
            new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = TabPhoto, label = "Photo",
                    tooltip = "The head that goes in the jar." },
                new SegmentedControl.Option { value = TabJar, label = "Jar",
                    tooltip = "The jar's real measurements, and how far round it the picture goes." },
                new SegmentedControl.Option { value = TabView, label = "View",
                    tooltip = "Where the viewer is standing, and what the paper and the glass do to the picture." },
                new SegmentedControl.Option { value = TabPrint, label = "Print",
                    tooltip = "Paper size and resolution." }
            },
            activeTab);
        HeadJarWidgets.Indent(tabStrip);
        tabStrip.style.marginTop = 8f;
        tabStrip.style.marginBottom = 4f;
        window.Add(tabStrip);
    }

    VisualElement NewPage()
    {
        VisualElement page = new VisualElement();
        // Pages start hidden; ShowTab reveals exactly one.
        page.style.display = DisplayStyle.None;
        page.style.paddingBottom = 10f;
        pageScroll.Add(page);
        return page;
    }

    public void ShowTab(string value)
    {
        // Before BuildWindow there are no pages to show.
        if (pages.Count == 0)
        {
            return;
        }

        // Null, empty or unknown values fall back to the photo tab.
        if (string.IsNullOrEmpty(value) || !pages.ContainsKey(value))
        {
            value = TabPhoto;
        }

        activeTab = value;

        foreach (KeyValuePair<string, VisualElement> entry in pages)
        {
            entry.Value.style.display = entry.Key == value ? DisplayStyle.Flex : DisplayStyle.None;
        }
        currentPage = pages[value];

        // Only pushes the value into the tab strip when it differs, so a call coming from the
        // strip's own onChange does not set it again.
        if (tabsSeg != null && tabsSeg.Value != value)
        {
            tabsSeg.SetValue(value);
        }

        if (pageScroll != null)
        {
            // Each tab switch scrolls back to the top of the new page.
            pageScroll.scrollOffset = Vector2.zero;
        }
    }

    // --- PHOTO ---

    void BuildPhotoRow(VisualElement page)
    {
        VisualElement row = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(row);

        photoThumb = new VisualElement();
        photoThumb.style.width = PhotoThumbSize;
        photoThumb.style.height = PhotoThumbSize;
        photoThumb.style.marginRight = 8f;
        photoThumb.style.backgroundColor = HeadJarWidgets.Panel2;
        SetBorder(photoThumb, 1f, HeadJarWidgets.LineStrong);
        row.Add(photoThumb);

        VisualElement col = new VisualElement();
        col.style.flexGrow = 1f;

        Button pick = HeadJarWidgets.RowButton(
            "Choose Photo...",
            "Pick a photo of a head. A cut-out with a transparent background gives the strongest illusion - the face floats and the rest of the jar glows.",
            ChoosePhoto, theme);
        col.Add(pick);

        photoNameLabel = HeadJarWidgets.Prose("No photo loaded", textDimColor);
        photoNameLabel.style.marginLeft = 0f;
        photoNameLabel.style.marginRight = 0f;
        photoNameLabel.style.marginTop = 4f;
        col.Add(photoNameLabel);

        row.Add(col);
        page.Add(row);

        // The reference picker is placed below the photo row and hands its chosen texture to
        // UseReferencePhoto.
        referencePicker = HeadJarReferencePicker.Attach(
            page, referenceImages, theme, UseReferencePhoto);
    }

    public void UseReferencePhoto(Texture2D tex, string displayName)
    {
        if (tex == null)
        {
            return;
        }

        // Same sampling settings as LoadPhoto, so reference images and files are wrapped alike.
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;

        if (controller != null)
        {
            // An empty path is passed because this texture did not come from a file.
            controller.SetPhoto(tex, "");
        }

        if (photoNameLabel != null)
        {
            photoNameLabel.text = string.IsNullOrEmpty(displayName) ? "Reference image" : displayName;
        }
        if (photoThumb != null)
        {
            photoThumb.style.backgroundImage = new StyleBackground(tex);
        }
        RefreshReadouts();
    }

    // --- JAR ---

    void BuildJarSection(VisualElement page)
    {
        // Names are added in the order HeadJarPresets.All() returns, so a dropdown index is also
        // an index into that list for OnJarPresetPicked and IndexOfJarPreset.
        List<HeadJarSpec> presets = HeadJarPresets.All();
        List<string> presetNames = new List<string>();
        for (int i = 0; i < presets.Count; i++)
        {
            presetNames.Add(presets[i].name);
        }

        jarDropdown = HeadJarWidgets.Dropdown(
            presetNames, 0,
            "A starting point, never a lock - every jar sold as a \"quart Mason\" is a slightly different jar. Type over the numbers below once you have measured yours.",
            theme, OnJarPresetPicked);
        HeadJarWidgets.Indent(jarDropdown);
        page.Add(jarDropdown);

        unitsSeg = new SegmentedControl(theme);
        // Switching units only re-renders the two text fields from the stored millimeters; the new
        // choice is persisted with the next SavePrefs.
        unitsSeg.onChange = delegate (string v)
        {
            inchesForDisplay = v == "in";
            PushJarToFields();
        };
        VisualElement unitsRow = unitsSeg.Build(
            new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "mm", label = "mm",
                    tooltip = "Millimeters" },
                new SegmentedControl.Option { value = "in", label = "inches",
                    tooltip = "Inches. Stored as millimeters either way, so switching never changes the jar." }
            },
            inchesForDisplay ? "in" : "mm");
        HeadJarWidgets.Indent(unitsRow);
        page.Add(unitsRow);

        // The callbacks receive values already converted to millimeters by LabeledField on focus
        // loss.
        diameterField = LabeledField(page, "Inside diameter",
            "Measure the INSIDE of the jar. Measuring the outside of a 3 mm wall makes the sheet about 19 mm too long and it will not close.",
            mm => OnDiameterChanged(mm));
        heightField = LabeledField(page, "Usable height",
            "The STRAIGHT part of the wall only. Stop where the shoulder starts curving in - paper cannot follow that curve and will buckle.",
            mm => OnHeightChanged(mm));

        // Range 60 to 360 degrees, starting at the jar's arc or 200 without a controller.
        arcSlider = LabeledSlider(page, "Image arc", 60f, 360f,
            controller != null ? controller.jar.labelArcDegrees : 200f,
            "How much of the way round the jar the picture goes. The rest stays blank and becomes the glue tab.",
            delegate (float v)
            {
                // Fires on every value change, including each step of a drag, and rebuilds each
                // time.
                if (controller != null)
                {
                    controller.jar.labelArcDegrees = v;
                    Rebuild();
                }
            });

        createJarBtn = HeadJarWidgets.RowButton(
            "Create A Jar",
            "Replace the current model with this jar, the picture as its starting texture, ready to paint on. Needs a photo first.",
            OnCreateJar, theme);
        HeadJarWidgets.Indent(createJarBtn);
        createJarBtn.style.marginTop = 18f;
        page.Add(createJarBtn);
    }

    public void OnCreateJar()
    {
        // wrapTexture exists only after a photo has been set, so this covers the no-photo case.
        if (controller == null || controller.wrapTexture == null)
        {
            ShowProblem("Pick a photo first (Photo tab) - the jar is built from it.");
            return;
        }
        if (appManager == null)
        {
            ShowProblem("JalnoNor could not find the app to load the jar into.");
            return;
        }

        // It replaces whatever model is loaded, so with unsaved changes in the
        // project, confirm before throwing it away.
        if (saveButton != null && saveButton.CanSave())
        {
            // The destructive choice runs CreateJarNow; cancelling does nothing further.
            DestructiveConfirmDialog.Show(
                appRoot,
                "Replace the current\nmodel with a jar?",
                "Creating a jar replaces the model and paint in your current " +
                "project. There are unsaved changes that will be lost.\n\n" +
                "Cancel and press Save first if you want to keep this work.",
                "Replace Without Saving",
                CreateJarNow);
            return;
        }

        // With nothing unsaved, or no save button found, the jar is created without asking.
        CreateJarNow();
    }

    void CreateJarNow()
    {
        // Checked again because this can run later from the confirmation dialog.
        if (controller == null || controller.wrapTexture == null || appManager == null)
        {
            return;
        }

        // The mirror setting is passed along with the jar spec and the texture.
        GameObject jar = HeadJarModelFactory.Build(
            controller.jar, controller.wrapTexture,
            controller.wrapSettings.mirrorForInwardPrint);
        if (jar == null)
        {
            ShowProblem("JalnoNor could not build the jar.");
            return;
        }

        // Closing first clears the preview and saves preferences before the new model is loaded.
        SetOpen(false);
        appManager.LoadRebuiltModel(jar, "");
        // Names the source file when the controller has a path, otherwise says "the photo".
        ShowStatus("Created a jar from " +
            (string.IsNullOrEmpty(controller.sourcePhotoPath)
                ? "the photo"
                : Path.GetFileName(controller.sourcePhotoPath)) +
            ". Paint away.");
    }

    // --- VIEW ---

    void BuildViewSection(VisualElement page)
    {
        // Each view slider writes its wrapSettings field and rebuilds; without a controller the
        // starting positions are 1000, 150 and 80 mm.
        viewDistSlider = LabeledSlider(page, "Viewing distance", 0f, 3000f,
            controller != null ? controller.wrapSettings.viewDistanceMm : 1000f,
            "How far away somebody stands. Zero means infinitely far, which is the classic flat-stretch answer; a real porch is about a meter.",
            delegate (float v)
            {
                if (controller != null)
                {
                    controller.wrapSettings.viewDistanceMm = v;
                    Rebuild();
                }
            });

        eyeHeightSlider = LabeledSlider(page, "Eye above jar", -300f, 600f,
            controller != null ? controller.wrapSettings.eyeHeightOffsetMm : 150f,
            "How far the viewer's eye sits above the middle of the picture. A jar on a table is looked down at, which stretches the face vertically unless this says so.",
            delegate (float v)
            {
                if (controller != null)
                {
                    controller.wrapSettings.eyeHeightOffsetMm = v;
                    Rebuild();
                }
            });

        photoWidthSlider = LabeledSlider(page, "Head size", 10f, 400f,
            controller != null ? controller.wrapSettings.photoWidthMm : 80f,
            "How wide the photo appears across the front of the jar. Loading a photo suggests a value from the cut-out; this is where you argue with it.",
            delegate (float v)
            {
                if (controller != null)
                {
                    controller.wrapSettings.photoWidthMm = v;
                    Rebuild();
                }
            });

        VisualElement checks = new VisualElement();
        HeadJarWidgets.Indent(checks);
        checks.style.marginTop = 8f;

        // Cut Out goes through controller.SetCutout and does not call Rebuild here, while Mirror,
        // Backlight and Glass set their field and rebuild.
        cutoutBox = HeadJarWidgets.Checkbox("Cut Out",
            "Remove the background so the jar glows around a floating face instead of around a rectangle of wall. Works on a plain backdrop; on a busy one it declines and says so rather than guessing.",
            controller != null && controller.useCutout, theme,
            delegate (bool v) { if (controller != null) controller.SetCutout(v); });
        checks.Add(cutoutBox);

        mirrorBox = HeadJarWidgets.Checkbox("Mirror",
            "Print with the ink facing INWARD - toward the lamp, away from condensation - so the viewer reads it through the back of the paper. Turn this off only if you are lining the jar the other way.",
            controller != null && controller.wrapSettings.mirrorForInwardPrint, theme,
            delegate (bool v) { if (controller != null) { controller.wrapSettings.mirrorForInwardPrint = v; Rebuild(); } });
        checks.Add(mirrorBox);

        curveBox = HeadJarWidgets.Checkbox("Backlight",
            "Darken and saturate the file by the amount a lamp behind the paper is about to undo. The preview looks too dark on purpose.",
            controller != null && controller.useBacklightCurve, theme,
            delegate (bool v) { if (controller != null) { controller.useBacklightCurve = v; Rebuild(); } });
        checks.Add(curveBox);

        opticsBox = HeadJarWidgets.Checkbox("Glass",
            "Trace the jar wall. On a 3 mm wall it moves the picture by well under a millimeter - its real job is telling you where the image runs out at the edge of the arc.",
            controller != null && controller.wrapSettings.useWallOptics, theme,
            delegate (bool v) { if (controller != null) { controller.wrapSettings.useWallOptics = v; Rebuild(); } });
        checks.Add(opticsBox);

        page.Add(checks);
    }

    // --- PRINT ---

    void BuildPrintSection(VisualElement page)
    {
        // Paper names follow PaperSpec.All() order, matching OnPaperPicked and IndexOfPaper.
        List<PaperSpec> papers = PaperSpec.All();
        List<string> paperNames = new List<string>();
        for (int i = 0; i < papers.Count; i++)
        {
            paperNames.Add(papers[i].name);
        }

        paperDropdown = HeadJarWidgets.Dropdown(
            paperNames, 0,
            "The paper you are about to print on. A strip wider than the sheet is tiled across several pages rather than shrunk, because a scaled sheet no longer fits the jar.",
            theme, OnPaperPicked);
        HeadJarWidgets.Indent(paperDropdown);
        page.Add(paperDropdown);

        dpiSeg = new SegmentedControl(theme);
        // A value that does not parse leaves the DPI unchanged but still rebuilds; values built
        // from DpiChoices always parse.
        dpiSeg.onChange = delegate (string v)
        {
            if (controller == null || controller.sheetBuilder == null)
            {
                return;
            }
            int parsedDpi;
            if (int.TryParse(v, out parsedDpi))
            {
                controller.sheetBuilder.dpi = parsedDpi;
            }
            Rebuild();
        };
        List<SegmentedControl.Option> dpiOptions = new List<SegmentedControl.Option>();
        for (int i = 0; i < DpiChoices.Length; i++)
        {
            dpiOptions.Add(new SegmentedControl.Option
            {
                value = DpiChoices[i].ToString(),
                label = DpiChoices[i].ToString(),
                tooltip = DpiChoices[i] + " dots per inch"
            });
        }
        // The initial selection is the sheet builder's DPI, or 300 when there is none.
        int currentDpi = controller != null && controller.sheetBuilder != null
            ? controller.sheetBuilder.dpi : 300;
        VisualElement dpiRow = dpiSeg.Build(dpiOptions, currentDpi.ToString());
        HeadJarWidgets.Indent(dpiRow);
        page.Add(dpiRow);
    }

    void BuildFooter()
    {
        VisualElement divider = new VisualElement();
        divider.AddToClassList("mesh-divider");
        divider.style.flexShrink = 0f;
        divider.style.marginBottom = 0f;
        window.Add(divider);

        VisualElement body = new VisualElement();
        // flexShrink 0 keeps the footer at full height, so the scroll view above gives up space
        // first.
        body.style.flexShrink = 0f;
        window.Add(body);

        // Filled in by RefreshReadouts.
        sheetLabel = HeadJarWidgets.Prose("", textColor);
        sheetLabel.style.marginTop = 10f;
        body.Add(sheetLabel);

        // Hidden by RefreshReadouts whenever it has no warning to show.
        warnLabel = HeadJarWidgets.Prose("", warnColor);
        warnLabel.style.marginTop = 6f;
        body.Add(warnLabel);

        hintLabel = HeadJarWidgets.Prose(
            "The sheet carries a 100 mm ruler bar. If it does not measure 100 mm on the paper, your printer scaled the page - turn off \"fit to page\" and print again.",
            textDimColor);
        hintLabel.style.marginTop = 6f;
        body.Add(hintLabel);

        exportBtn = HeadJarWidgets.GreenButton("Export JPEG...", "Write the print-ready sheet.",
            OnExport);
        HeadJarWidgets.Indent(exportBtn);
        exportBtn.style.marginTop = 8f;
        body.Add(exportBtn);

        previewBtn = HeadJarWidgets.RowButton("Print Preview",
            "Show or hide a window with the sheet pages exactly as they will print.",
            delegate ()
            {
                if (printPreview != null)
                {
                    printPreview.Toggle();
                }
            }, theme);
        HeadJarWidgets.Indent(previewBtn);
        previewBtn.style.marginTop = 14f;
        // Inserted at the export button's index, so Print Preview sits above Export JPEG although
        // it was created later.
        body.Insert(body.IndexOf(exportBtn), previewBtn);

        exportPathLabel = HeadJarWidgets.Prose("", HeadJarWidgets.TextMid);
        exportPathLabel.style.marginTop = 6f;
        exportPathLabel.style.unityFontStyleAndWeight = FontStyle.Italic;
        exportPathLabel.tooltip = "Click to show the exported file in your file browser.";
        // Clicking reveals the last export in the file browser; hovering brightens the label and
        // leaving restores it.
        exportPathLabel.RegisterCallback<ClickEvent>(
            delegate (ClickEvent e) { OnExportPathClicked(); });
        exportPathLabel.RegisterCallback<PointerEnterEvent>(
            delegate (PointerEnterEvent e) { exportPathLabel.style.color = HeadJarWidgets.Text; });
        exportPathLabel.RegisterCallback<PointerLeaveEvent>(
            delegate (PointerLeaveEvent e) { exportPathLabel.style.color = HeadJarWidgets.TextMid; });
        // Stays hidden until an export completes with a path.
        exportPathLabel.style.display = DisplayStyle.None;
        body.Add(exportPathLabel);

        VisualElement spacer = new VisualElement();
        spacer.style.height = 16f;
        spacer.style.flexShrink = 0f;
        body.Add(spacer);
    }

    // --- ACTIONS ---

    void ChoosePhoto()
    {
        ExtensionFilter[] filters = ImageFileExtensions.Filters();
        string startFolder = ImageDialogFolder.Start();

        // Only the first returned path is used; an empty list, as from a cancel, does nothing.
        FilePicker.Open("Choose a head photo", startFolder, filters, false,
            delegate (List<string> paths)
            {
                if (paths.Count > 0)
                {
                    LoadPhoto(paths[0]);
                }
            });
    }

    public void LoadPhoto(string filePath)
    {
        // A missing or empty path is reported through the image alert and nothing changes.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            ImageLoadAlert.Failure(filePath, "JalnoNor could not find that image file.");
            return;
        }

        try
        {
            // A null texture gets the alert's default message; any exception from loading or
            // applying the photo is caught and reported with its message.
            Texture2D tex = ImageFileLoader.Load(filePath);
            if (tex == null)
            {
                ImageLoadAlert.Failure(filePath);
                return;
            }

            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            if (controller != null)
            {
                controller.SetPhoto(tex, filePath);
            }

            // The label shows the file name only, not the folder.
            photoNameLabel.text = Path.GetFileName(filePath);
            photoThumb.style.backgroundImage = new StyleBackground(tex);
            RefreshReadouts();
        }
        catch (Exception ex)
        {
            ImageLoadAlert.Failure(filePath,
                "JalnoNor could not read that image file. Details: " + ex.Message);
        }
    }

    void OnExport()
    {
        if (controller == null)
        {
            return;
        }

        // The export's outcome arrives later through the exporter events wired in Initialize;
        // preferences are saved right away.
        controller.ExportSheet();
        SavePrefs();
    }

    void OnDiameterChanged(float mm)
    {
        if (controller == null)
        {
            return;
        }
        // Any typed dimension renames the jar "Custom", which is what SavePrefs then stores as the
        // preset name; the dimensions themselves are saved separately.
        controller.jar.innerDiameterMm = mm;
        controller.jar.name = "Custom";
        Rebuild();
    }

    void OnHeightChanged(float mm)
    {
        if (controller == null)
        {
            return;
        }
        controller.jar.usableHeightMm = mm;
        controller.jar.name = "Custom";
        Rebuild();
    }

    /// <summary>
    /// Null-safe wrapper; the readouts are refreshed by the controller's OnRebuilt event, not here.
    /// </summary>
    void Rebuild()
    {
        if (controller != null)
        {
            controller.Rebuild();
        }
    }

    void RefreshReadouts()
    {
        // A null sheetLabel means the window has not been built yet.
        if (controller == null || sheetLabel == null)
        {
            return;
        }

        // The checkboxes are resynced from the controller on every refresh, so they show its
        // current values after any rebuild.
        HeadJarWidgets.SetCheckbox(cutoutBox, controller.useCutout, theme);
        HeadJarWidgets.SetCheckbox(mirrorBox, controller.wrapSettings.mirrorForInwardPrint, theme);
        HeadJarWidgets.SetCheckbox(curveBox, controller.useBacklightCurve, theme);
        HeadJarWidgets.SetCheckbox(opticsBox, controller.wrapSettings.useWallOptics, theme);

        if (controller.sheet != null && !string.IsNullOrEmpty(controller.sheet.summary))
        {
            sheetLabel.text = controller.sheet.summary;
        }
        else
        {
            sheetLabel.text = "Load a photo to lay out a sheet.";
        }

        string warning = "";
        // Priority: a declined cut-out wins, then an arc wider than the usable arc, and the
        // multi-page notice shows only if neither applies.
        if (controller.cutoutDeclined)
        {
            warning = "JalnoNor could not separate the head from this background, so the whole photo is being used. A plainer backdrop cuts out best - or turn Cut Out off and print the rectangle deliberately.";
        }
        else if (!controller.wrapSettings.stretchToArc && controller.usableArcDegrees > 1f &&
                 controller.jar.labelArcDegrees > controller.usableArcDegrees + 1f)
        {
            warning = "Only about " + controller.usableArcDegrees.ToString("0") +
                " degrees of this jar can ever face the viewer, so the edges of a " +
                controller.jar.labelArcDegrees.ToString("0") +
                " degree image are printed onto the part that turns away. Past about 70 " +
                "degrees each side the picture is also stretched more than three to one, " +
                "so the face stops being readable well before it runs out.";
        }

        if (controller.sheet != null && controller.sheet.tiled && string.IsNullOrEmpty(warning))
        {
            warning = "This strip needs more than one page. Print them all and tape them together in order before rolling.";
        }

        // Create A Jar is enabled only once a wrap texture exists.
        if (createJarBtn != null)
        {
            createJarBtn.SetEnabled(controller.wrapTexture != null);
        }

        warnLabel.text = warning;
        // The label is collapsed rather than left blank, so an empty warning takes no space.
        warnLabel.style.display = string.IsNullOrEmpty(warning) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    void PushJarToFields()
    {
        if (controller == null)
        {
            return;
        }
        if (diameterField != null)
        {
            // SetValueWithoutNotify fires no change event, and the fields act only on focus loss
            // anyway, so this never triggers a rebuild.
            diameterField.SetValueWithoutNotify(FromMm(controller.jar.innerDiameterMm));
        }
        if (heightField != null)
        {
            heightField.SetValueWithoutNotify(FromMm(controller.jar.usableHeightMm));
        }
        if (arcSlider != null)
        {
            arcSlider.SetValueWithoutNotify(controller.jar.labelArcDegrees);
        }
    }

    void ShowStatus(string message)
    {
        // With no status bar the message is dropped, unlike ShowProblem, which logs it.
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }

    void ShowExportPath(string message)
    {
        // The message argument is not used; the path comes from the exporter's lastExportPath, and
        // an empty path hides the label.
        if (exportPathLabel == null || controller == null || controller.exporter == null)
        {
            return;
        }
        string fullPath = controller.exporter.lastExportPath;
        if (string.IsNullOrEmpty(fullPath))
        {
            exportPathLabel.style.display = DisplayStyle.None;
            return;
        }
        exportPathLabel.text = "Saved: " + fullPath;
        exportPathLabel.style.display = DisplayStyle.Flex;
    }

    void OnExportPathClicked()
    {
        if (controller == null || controller.exporter == null)
        {
            return;
        }
        string fullPath = controller.exporter.lastExportPath;
        if (string.IsNullOrEmpty(fullPath))
        {
            return;
        }
        // A false result is reported with RevealInFileBrowser.lastError.
        if (!RevealInFileBrowser.Show(fullPath))
        {
            ShowProblem("JalnoNor could not open the folder: " + RevealInFileBrowser.lastError);
        }
    }

    void ShowProblem(string message)
    {
        if (statusBar != null)
        {
            // Without a status bar, problems go to the Unity console as warnings.
            statusBar.SetWarning(message);
        }
        else
        {
            Debug.LogWarning("[HeadJarWindow] " + message);
        }
    }

    // Unit handling. Everything is stored in millimeters.

    string FromMm(float mm)
    {
        // Inches show up to three decimals, millimeters up to one. Example: 86 mm shows as "3.386"
        // in inches, which converts back as 3.386 × 25.4 = 86.0044 mm on the next focus loss.
        if (inchesForDisplay)
        {
            return (mm / 25.4f).ToString("0.###");
        }
        return mm.ToString("0.#");
    }

    bool ToMm(string text, out float mm)
    {
        // mm is zero when parsing fails; the caller then restores the fields instead of using it.
        mm = 0f;
        float value;
        if (!float.TryParse(text, out value))
        {
            return false;
        }
        mm = inchesForDisplay ? value * 25.4f : value;
        return true;
    }

    // Builders

    TextField LabeledField(VisualElement page, string label, string tooltip, Action<float> onMm)
    {
        VisualElement row = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(row);
        row.style.marginTop = 4f;

        Label l = HeadJarWidgets.FieldLabel(label);
        // A fixed 110-pixel label width lines up the diameter and height fields.
        l.style.width = 110f;
        l.style.marginBottom = 0f;
        row.Add(l);

        TextField field = HeadJarWidgets.NumberField(tooltip);
        field.style.flexGrow = 1f;
        // Values apply only on focus loss, not per keystroke, and any parsable text is applied
        // even if it was not edited; unparsable text makes PushJarToFields restore both fields
        // from the controller.
        field.RegisterCallback<FocusOutEvent>(delegate (FocusOutEvent evt)
        {
            float mm;
            if (ToMm(field.value, out mm))
            {
                onMm(mm);
            }
            else
            {
                PushJarToFields();
            }
        });
        row.Add(field);

        page.Add(row);
        return field;
    }

    Slider LabeledSlider(VisualElement page, string label, float min, float max,
        float start, string tooltip, Action<float> onChange)
    {
        Label l = HeadJarWidgets.FieldLabel(label);
        l.style.marginLeft = 12f;
        l.style.marginTop = 8f;
        page.Add(l);

        // The value is set before the change callback is registered, so the starting value does
        // not fire onChange; out-of-range starts are clamped, e.g. 500 on a 60 to 360 slider
        // starts at 360.
        Slider slider = new Slider(min, max, SliderDirection.Horizontal, 0f);
        slider.value = Mathf.Clamp(start, min, max);
        slider.tooltip = tooltip;
        HeadJarWidgets.Indent(slider);
        slider.RegisterValueChangedCallback(delegate (ChangeEvent<float> evt) { onChange(evt.newValue); });
        page.Add(slider);
        return slider;
    }

    void OnJarPresetPicked(int index)
    {
        if (controller == null)
        {
            return;
        }
        // Out-of-range indices are ignored; a valid pick replaces the jar, refreshes the fields
        // with its numbers and rebuilds.
        List<HeadJarSpec> presets = HeadJarPresets.All();
        if (index < 0 || index >= presets.Count)
        {
            return;
        }
        controller.jar = presets[index];
        PushJarToFields();
        Rebuild();
    }

    void OnPaperPicked(int index)
    {
        if (controller == null)
        {
            return;
        }
        // Same bounds check as the jar presets; a valid pick replaces the paper and rebuilds.
        List<PaperSpec> papers = PaperSpec.All();
        if (index < 0 || index >= papers.Count)
        {
            return;
        }
        controller.paper = papers[index];
        Rebuild();
    }

    int IndexOfJarPreset(string name)
    {
        // First match wins; -1 when no preset has that name.
        List<HeadJarSpec> presets = HeadJarPresets.All();
        for (int i = 0; i < presets.Count; i++)
        {
            if (presets[i].name == name)
            {
                return i;
            }
        }
        return -1;
    }

    int IndexOfPaper(string name)
    {
        // First match wins; -1 when no paper has that name.
        List<PaperSpec> papers = PaperSpec.All();
        for (int i = 0; i < papers.Count; i++)
        {
            if (papers[i].name == name)
            {
                return i;
            }
        }
        return -1;
    }

    static void SetBorder(VisualElement e, float w, Color c)
    {
        if (e == null)
        {
            return;
        }
        // Sets one width and one color on all four sides.
        IStyle s = e.style;
        s.borderTopWidth = w;
        s.borderRightWidth = w;
        s.borderBottomWidth = w;
        s.borderLeftWidth = w;
        s.borderTopColor = c;
        s.borderRightColor = c;
        s.borderBottomColor = c;
        s.borderLeftColor = c;
    }

    // WINDOW

    void OnHeaderDown(PointerDownEvent evt)
    {
        VisualElement target = evt.target as VisualElement;
        // Presses on a button, or on an element directly inside one, are left alone so the buttons
        // still click.
        if (target is UnityEngine.UIElements.Button || (target != null && target.parent is UnityEngine.UIElements.Button))
            return;
        if (target != null && (target == closeBox || target.parent == closeBox)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming to the header even when the cursor
        // leaves it mid-drag.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag moves the window.
        if (!dragging || evt.pointerId != dragPointerId)
        {
            return;
        }
        MoveWindowBy(evt.deltaPosition.x, evt.deltaPosition.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId)
        {
            return;
        }
        dragging = false;
        dragPointerId = -1;
        // Capture is released only if the header still holds it.
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
        {
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        }
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null)
        {
            return;
        }

        // The first drag permanently stops automatic placement for this instance.
        userMoved = true;

        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // Before left and top are set they can resolve to NaN, so the laid-out position is used as
        // the starting point instead.
        if (float.IsNaN(left))
        {
            left = window.layout.x;
        }
        if (float.IsNaN(top))
        {
            top = window.layout.y;
        }

        window.style.left = left + dx;
        window.style.top = top + dy;
    }

    void CenterWindow()
    {
        // Acts only while placement is still wanted and the user has not dragged; otherwise every
        // layout pass would move the window back.
        if (window == null || userMoved || !wantCenter)
        {
            return;
        }

        if (DockWindowPlacement.Place(window))
        {
            // Do not keep fighting the saved offset every layout pass.
            wantCenter = false;
        }
    }

    // Esc closes only while the window is open; otherwise leave app Esc
    // handlers (brush menu, picker, etc.) alone.
    void OnRootKeyDown(KeyDownEvent evt)
    {
        if (!open)
        {
            return;
        }

        if (evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            // Stopping the event here, in the trickle-down phase on the root, keeps other Esc
            // handlers from also reacting to this press.
            evt.StopPropagation();
        }
    }
}
