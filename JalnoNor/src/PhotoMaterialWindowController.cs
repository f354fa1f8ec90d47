using System;
using System.IO;
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The photo material panel: choose one photo and it becomes color, normal,
/// roughness, metallic, ambient occlusion and height, applied to the CURRENT
/// layer. Everything else (output size, seamless edges, scale) is behind
/// Advanced in the shared parameter sidebar.
/// </summary>
public class PhotoMaterialWindowController : MonoBehaviour
{
    public PhotoMaterialController photoMaterial;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;
    public PhotoDepthModel depthModel;
    public PhotoDepthDownloader depthDownloader;

    // The everything-else sidebar.
    public PhotoParamSidebarController paramSidebar;

    private UIDocument uiDocument;
    private VisualElement appRoot;
    private VisualElement overlay;
    private VisualElement preview;
    private Label photoNameLabel;
    private Label modeNote;
    private Button applyBtn;
    private Button surfaceBtn;
    private Button objectBtn;

    // The everyday controls, on the panel itself.
    private SliderInt scaleSlider;
    private Label scaleValue;
    private Toggle seamlessToggle;
    private Label scaleNote;

    private Texture2D loadedPhoto;
    private bool objectMode;

    /// <summary>When false, the texture scale section is built but not shown.</summary>
    public bool showTextureScale;

    // The scale goes back the way it was found if this panel is cancelled.
    private bool presetLoadedOnce;
    private int entryTiles;
    private string entrySeamless;
    // Applied this session means the new scale is the point: cancelling the panel
    // afterwards (a stray click, Escape) must not throw it away.
    private bool appliedThisSession;
    // Ever got as far as sending PhotoPBR into the layer.
    private bool everApplied;

    public bool HasEverApplied()
    {
        return everApplied;
    }

    // Refreshed when a new photo is loaded.
    public PhotoMaterialTool tool;

    /// <summary>True once a photo has been chosen this session.</summary>
    public bool HasPhoto()
    {
        return loadedPhoto != null;
    }

    /// <summary>The chosen photo, so the tile panel can show the image it is shaping, or null.</summary>
    public Texture2D LoadedPhoto()
    {
        return loadedPhoto;
    }

    /// <summary>True when the object line is selected.</summary>
    public bool IsObjectMode()
    {
        return objectMode;
    }

    /// <summary>The chosen photo's name and size, for labels elsewhere in the app
    /// ("photo.png  (640 x 480)"), or a note that there is none.</summary>
    public string PhotoName()
    {
        if (loadedPhoto == null)
        {
            return "No photo chosen.";
        }
        return loadedPhoto.name + "  (" + loadedPhoto.width + " x " + loadedPhoto.height + ")";
    }

    /// <summary>True when there is something to send into the layer: a photo and a painting layer.</summary>
    public bool CanApply()
    {
        // Mirrors the checks in ApplyNow, so callers can grey out a control instead of getting an
        // error message.
        return loadedPhoto != null && photoMaterial != null && paintEngine != null && paintEngine.isPainting;
    }

    /// <summary>
    /// Send the chosen photo into the current layer, with whatever the panel is
    /// showing. Never opens a window - the user asked, so this goes straight
    /// through instead of leaving a panel on screen with the model hidden behind it.
    /// </summary>
    public void ApplyNow()
    {
        if (photoMaterial == null)
        {
            Report("PhotoPBR is not available in this session.", true);
            return;
        }
        if (paintEngine == null || !paintEngine.isPainting)
        {
            Report("Load a model before making a photo material.", true);
            return;
        }
        if (loadedPhoto == null)
        {
            Report("Choose a photo first.", true);
            return;
        }
        // If the panel has never been built, no preset has been loaded yet. SetObjectMode with the
        // current flag forces the first load, because firstLoad counts as a change.
        if (!presetLoadedOnce)
        {
            // Never opened this session, so the object line has not been applied
            // yet - set it before trusting the mode flag.
            SetObjectMode(objectMode);
        }
        photoMaterial.sourcePhoto = loadedPhoto;
        // Marked before ApplyPhoto so a later Hide keeps the new scale instead of rolling it back.
        appliedThisSession = true;
        everApplied = true;
        SaveTiles();
        photoMaterial.ApplyPhoto();
    }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }
        VisualElement root = uiDocument.rootVisualElement;
        appRoot = root.Q(name: "app") ?? root;
        Button entry = root.Q<Button>("photo-material-launch-btn");
        if (entry != null)
        {
            entry.clicked += Show;
        }
    }

    public bool IsOpen()
    {
        return overlay != null;
    }

    public void Show()
    {
        if (appRoot == null)
        {
            Report("PhotoPBR is not available in this session.", true);
            return;
        }
        if (paintEngine == null || !paintEngine.isPainting)
        {
            Report("Load a model before making a photo material.", true);
            return;
        }
        // Drop a panel that is already open before building a new one.
        Hide();
        // Captured before Build so a cancel can put back exactly what was found, even after the
        // slider or toggle changes it.
        entryTiles = CurrentTiles();
        entrySeamless = photoMaterial != null && photoMaterial.parameters != null
            ? photoMaterial.parameters.global.seamless
            : "off";
        // Reset on every opening: an Apply in an earlier opening must not stop a cancel in this
        // one from restoring.
        appliedThisSession = false;
        Build();
        appRoot.Add(overlay);
        overlay.Focus();
        RefreshEnabled();
    }

    public void Hide()
    {
        // Cancelling puts the scale back. Applying does not: the new scale is the
        // point, and Apply already carried it across.
        if (overlay != null && !appliedThisSession && photoMaterial != null)
        {
            // Measured before SetPhotoTiles overwrites it, so the preference is only rewritten and
            // listeners only told when the scale really moved.
            bool changed = photoMaterial.photoTilesU != entryTiles;
            photoMaterial.SetPhotoTiles(entryTiles);
            // entrySeamless can be null if the parameters reported a null seamless value at Show
            // time; a null is never written back.
            if (photoMaterial.parameters != null && entrySeamless != null)
            {
                photoMaterial.parameters.global.seamless = entrySeamless;
            }
            if (changed)
            {
                // The restored scale goes back into the stored preference too.
                UserPreferences.SavePhotoMaterialTiles(entryTiles);
                photoMaterial.RaiseParametersChanged();
            }
        }
        // Restoring comes first because it needs overlay to still be set, which is what marks a
        // panel as open.
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
        preview = null;
        photoNameLabel = null;
        modeNote = null;
        applyBtn = null;
        surfaceBtn = null;
        objectBtn = null;
        scaleSlider = null;
        scaleValue = null;
        seamlessToggle = null;
        scaleNote = null;
        depthHeader = null;
        depthStatus = null;
        depthCheckBtn = null;
        depthDownloadBtn = null;
    }

    private void Build()
    {
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.focusable = true;
        // Only a press on the dimmed backdrop itself closes the panel. A press inside the box has
        // a child element as its target.
        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.target == overlay)
            {
                Hide();
            }
        });
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                Hide();
                // Stopped so the same Escape does not also reach handlers further up the tree.
                evt.StopPropagation();
            }
        });

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        Label title = new Label("PhotoPBR");
        title.AddToClassList("modal-title");
        box.Add(title);

        Label info = new Label("One photo becomes color, normal, roughness, metallic, ambient occlusion and height. It goes into the CURRENT layer - add a new layer first if you want to keep what is under it.");
        info.AddToClassList("modal-message");
        box.Add(info);

        Label photoHeader = new Label("PHOTO");
        photoHeader.AddToClassList("modal-section-header");
        box.Add(photoHeader);

        preview = new VisualElement();
        preview.AddToClassList("stamp-thumb");
        preview.style.width = 96;
        preview.style.height = 96;
        preview.style.marginBottom = 6;
        box.Add(preview);

        photoNameLabel = new Label("No photo chosen.");
        photoNameLabel.AddToClassList("modal-message");
        box.Add(photoNameLabel);

        Button choose = new Button(ChoosePhoto);
        choose.text = "Choose Photo...";
        choose.AddToClassList("modal-btn");
        box.Add(choose);

        Label whatHeader = new Label("WHAT IS IN THE PHOTO");
        whatHeader.AddToClassList("modal-section-header");
        box.Add(whatHeader);

        VisualElement modeRow = new VisualElement();
        modeRow.AddToClassList("modal-section-row");
        box.Add(modeRow);

        surfaceBtn = new Button(() => SetObjectMode(false));
        surfaceBtn.text = "Surface";
        surfaceBtn.AddToClassList("save-opt-btn");
        modeRow.Add(surfaceBtn);

        objectBtn = new Button(() => SetObjectMode(true));
        objectBtn.text = "Object";
        objectBtn.AddToClassList("save-opt-btn");
        modeRow.Add(objectBtn);

        modeNote = new Label("");
        modeNote.AddToClassList("modal-message");
        box.Add(modeNote);

        BuildDepthSection(box);
        BuildScaleSection(box);

        // The rest moves to the sidebar and follows the model, so choosing that
        // instead of Apply sends this panel away.
        if (paramSidebar != null)
        {
            Label extraHeader = new Label("EVERYTHING ELSE");
            extraHeader.AddToClassList("modal-section-header");
            box.Add(extraHeader);

            // Hide runs before the sidebar opens, and without Apply, so the scale goes back to its
            // entry value.
            Button advanced = new Button(() => { Hide(); paramSidebar.Show(); });
            advanced.text = "Advanced...";
            advanced.tooltip = "Every engine tunable, in a sidebar, with the model still visible";
            advanced.AddToClassList("modal-btn");
            box.Add(advanced);
        }

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        Button cancel = new Button(Hide);
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        buttons.Add(cancel);

        applyBtn = new Button(Apply);
        applyBtn.text = "Apply";
        applyBtn.AddToClassList("modal-btn");
        applyBtn.AddToClassList("save-opt-confirm");
        buttons.Add(applyBtn);

        SetObjectMode(objectMode);
        UpdatePreview();
    }

    // -------- depth model --------

    // Whether the depth model is installed, and the download for it. The size is
    // read from the depth downloader.
    private void BuildDepthSection(VisualElement box)
    {
        Label header = new Label("SHAPE");
        header.AddToClassList("modal-section-header");
        box.Add(header);
        depthHeader = header;

        depthStatus = new Label("");
        depthStatus.AddToClassList("modal-message");
        box.Add(depthStatus);

        depthDownloadBtn = new Button(DownloadOrCancelDepth);
        depthDownloadBtn.AddToClassList("modal-btn");
        box.Add(depthDownloadBtn);

        depthCheckBtn = new Button(CheckDepth);
        depthCheckBtn.text = "Check Depth Model";
        depthCheckBtn.AddToClassList("modal-btn");
        box.Add(depthCheckBtn);

        // Progress only changes while a download is running, but polling it is one
        // comparison over a handful of fields, and a callback would have to survive
        // the overlay being rebuilt every time the panel is reopened.
        depthStatus.schedule.Execute(() =>
        {
            if (depthDownloader != null
                && (depthDownloader.isDownloading || depthDownloader.isVerifying || depthWasBusy))
            {
                RefreshDepth();
            }
        }).Every(250);

        RefreshDepth();
    }

    private Button depthDownloadBtn;
    private bool depthWasBusy;
    private Label depthHeader;
    private Label depthStatus;
    private Button depthCheckBtn;

    // One button: starts the download, or cancels the one that is running.
    private void DownloadOrCancelDepth()
    {
        if (depthDownloader == null)
        {
            return;
        }
        if (depthDownloader.isDownloading)
        {
            depthDownloader.CancelDownload();
        }
        else
        {
            depthDownloader.StartDownload();
        }
        RefreshDepth();
    }

    // The depth section is shown only under Object.
    private void RefreshDepth()
    {
        if (depthStatus == null)
        {
            return;
        }
        // All four depth elements follow the mode. The download button can be hidden again further
        // down once the model is ready.
        DisplayStyle show = objectMode ? DisplayStyle.Flex : DisplayStyle.None;
        if (depthHeader != null)
        {
            depthHeader.style.display = show;
        }
        depthStatus.style.display = show;
        if (depthCheckBtn != null)
        {
            depthCheckBtn.style.display = show;
        }
        if (depthDownloadBtn != null)
        {
            depthDownloadBtn.style.display = show;
        }
        if (!objectMode)
        {
            return;   // not relevant under Surface
        }
        bool busy = depthDownloader != null && (depthDownloader.isDownloading || depthDownloader.isVerifying);
        // Recorded only under Object mode, because the early return above skips it under Surface.
        depthWasBusy = busy;
        // Try to load the model whenever it is missing and nothing is downloading.
        if (depthModel != null && !depthModel.IsAvailable() && !busy)
        {
            depthModel.EnsureLoaded(null);
        }
        bool ready = depthModel != null && depthModel.IsAvailable();
        if (busy)
        {
            depthStatus.text = depthDownloader.ProgressText();
        }
        else if (ready)
        {
            depthStatus.text = "Depth: ON. This photo's shape will be measured, not guessed.";
        }
        else
        {
            // Name the failure first, when there is one.
            string why = depthDownloader != null && depthDownloader.lastError.Length > 0
                ? depthDownloader.lastError + " "
                : "";
            depthStatus.text = why + "Depth: OFF (model not installed). Shape will be estimated from brightness, which is wrong for anything lit from one side - expect a bulge toward the light.";
        }
        if (depthDownloadBtn != null)
        {
            bool needed = depthDownloader != null && !ready;
            depthDownloadBtn.style.display = needed ? DisplayStyle.Flex : DisplayStyle.None;
            if (needed)
            {
                depthDownloadBtn.text = depthDownloader.isDownloading
                    ? "Cancel Download"
                    : "Download Depth Model (" + depthDownloader.SizeText() + ")";
                // The button stays visible while verifying but cannot be pressed, because there is
                // nothing to cancel then.
                depthDownloadBtn.SetEnabled(!depthDownloader.isVerifying);
            }
        }
        if (depthCheckBtn != null)
        {
            depthCheckBtn.SetEnabled(depthModel != null);
        }
    }

    /// <summary>
    /// Re-check the installed depth model and refresh the section.
    /// </summary>
    private void CheckDepth()
    {
        if (depthModel == null)
        {
            Report("Depth checking is not available in this session.", true);
            return;
        }
        depthModel.CheckDepthModel();
        RefreshDepth();
    }

    // -------- the sizing controls on this panel --------
    //
    // The other tunables live behind Advanced. These two are plain controls and
    // belong here, where you are already in the photo panel.
    private void BuildScaleSection(VisualElement box)
    {
        // Built either way so the controls exist, but only shown when asked for.
        VisualElement scaleBox = new VisualElement();
        // The box is attached only when showTextureScale is set. The slider and toggle still exist
        // and still drive photoMaterial either way.
        if (showTextureScale)
        {
            box.Add(scaleBox);
        }
        // From here on, box is the detached or attached scale container rather than the panel box.
        box = scaleBox;

        Label header = new Label("TEXTURE SCALE");
        header.AddToClassList("modal-section-header");
        box.Add(header);

        VisualElement row = new VisualElement();
        row.AddToClassList("slider-row");
        box.Add(row);

        VisualElement head = new VisualElement();
        head.AddToClassList("slider-head");
        row.Add(head);

        Label name = new Label("Repeats");
        name.AddToClassList("slider-label");
        head.Add(name);

        scaleValue = new Label("1");
        scaleValue.AddToClassList("slider-value");
        head.Add(scaleValue);

        int current = CurrentTiles();
        scaleSlider = new SliderInt(1, 32, SliderDirection.Horizontal, 0);
        // Set without notifying, so building the panel does not push a tile value back through
        // SetTiles. SetTiles runs once at the end instead.
        scaleSlider.SetValueWithoutNotify(current);
        // Dragging changes the material live but is not saved; only the two release events below
        // write the preference.
        scaleSlider.RegisterValueChangedCallback(e => { SetTiles(e.newValue); });
        // Moving the handle is not the end of the value. Releasing the pointer and
        // a key release both save it.
        scaleSlider.RegisterCallback<PointerCaptureOutEvent>(_ => { SaveTiles(); });
        scaleSlider.RegisterCallback<KeyUpEvent>(_ => { SaveTiles(); });
        row.Add(scaleSlider);

        seamlessToggle = new Toggle("Make it tile");
        seamlessToggle.SetValueWithoutNotify(SeamlessRequested());
        seamlessToggle.RegisterValueChangedCallback(e => { SetSeamless(e.newValue); });
        box.Add(seamlessToggle);

        scaleNote = new Label("");
        scaleNote.AddToClassList("modal-message");
        box.Add(scaleNote);

        SetTiles(current);
    }

    // PhotoPBR's setting, or the remembered one before anything has loaded.
    private int CurrentTiles()
    {
        // With no PhotoPBR the remembered preference is read, with 1 as its default.
        return photoMaterial != null
            ? photoMaterial.photoTilesU
            : UserPreferences.GetPhotoMaterialTiles(1);
    }

    private void SaveTiles()
    {
        UserPreferences.SavePhotoMaterialTiles(CurrentTiles());
    }

    private void SetTiles(int tiles)
    {
        // ClampTiles runs before anything is stored, so the material, the label and the note all
        // show the same clamped value.
        tiles = PhotoTile.ClampTiles(tiles);
        if (photoMaterial != null)
        {
            photoMaterial.SetPhotoTiles(tiles);
        }
        if (scaleValue != null)
        {
            scaleValue.text = tiles.ToString();
        }
        RefreshScaleNote();
    }

    private bool SeamlessRequested()
    {
        if (photoMaterial == null || photoMaterial.parameters == null)
        {
            return false;
        }
        // Only the exact string "make" counts as on. Any other stored value shows the toggle off.
        return photoMaterial.parameters.global.seamless == "make";
    }

    private void SetSeamless(bool on)
    {
        if (photoMaterial == null || photoMaterial.parameters == null)
        {
            return;
        }
        photoMaterial.parameters.global.seamless = on ? "make" : "off";
        RefreshScaleNote();
    }

    // Says what the scale does no matter where the value was set from.
    private void RefreshScaleNote()
    {
        if (scaleNote == null)
        {
            return;
        }
        int tiles = CurrentTiles();
        // Anything at or below 1 counts as a single stretched copy. For example, 8 reads "8 copies
        // across and 8 down".
        if (tiles <= 1)
        {
            scaleNote.text = "One copy stretched over the whole UV map. Raise this to repeat a material - a brick photo at 8 becomes a brick wall.";
            return;
        }
        string n = tiles.ToString();
        scaleNote.text = SeamlessRequested()
            ? n + " copies across and " + n + " down. The photo is being repaired to tile, so the joins should not show."
            : n + " copies across and " + n + " down. If you can see the grid, turn on \"Make it tile\" - a photo that was not shot to repeat will show its joins.";
    }

    public void SetObjectMode(bool on)
    {
        // The preset is loaded the first time, and again only when the mode changes.
        bool firstLoad = !presetLoadedOnce;
        bool changed = objectMode != on || firstLoad;
        objectMode = on;
        if (changed && photoMaterial != null)
        {
            if (on)
            {
                photoMaterial.UseObjectPhotoPreset();
            }
            else
            {
                photoMaterial.UseSurfacePhotoPreset();
            }
            presetLoadedOnce = true;
            // Loading a preset can overwrite seamless, so the toggle's value is written back over
            // it.
            if (seamlessToggle != null)
            {
                SetSeamless(seamlessToggle.value);
            }
        }
        // objectBtn is built together with surfaceBtn, so checking one covers both.
        if (surfaceBtn != null)
        {
            SetActiveClass(surfaceBtn, !on);
            SetActiveClass(objectBtn, on);
        }
        if (modeNote != null)
        {
            modeNote.text = on
                ? "A statue, a rock, a prop against a backdrop. Keeps the object's bulk and solves carved detail as shape rather than as edges. Note that a side-lit object still cannot be measured accurately from brightness alone."
                : "A flat material shot straight on under even light - brick, fabric, stone, bark. This is what the defaults are tuned for.";
        }
        RefreshDepth();
    }

    private static void SetActiveClass(Button b, bool active)
    {
        if (b == null)
        {
            return;
        }
        // The class is checked first so it is never added twice.
        bool isActive = b.ClassListContains("save-opt-btn-active");
        if (active && !isActive)
        {
            b.AddToClassList("save-opt-btn-active");
        }
        else if (!active && isActive)
        {
            b.RemoveFromClassList("save-opt-btn-active");
        }
    }

    public void ChoosePhoto()
    {
        ExtensionFilter[] filters = ImageFileExtensions.Filters();
        // Starts in the folder the image dialog helper picks.
        string start = ImageDialogFolder.Start();
        FilePicker.Open("Choose Photo", start, filters, false, paths =>
        {
            // A cancelled dialog gives an empty list, and nothing changes. Only the first path is
            // used because multiselect is false.
            if (paths.Count > 0)
            {
                LoadPhoto(paths[0]);
            }
        });
    }

    public void LoadPhoto(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            Report("JalnoNor could not find that image file.", true);
            return;
        }
        try
        {
            Texture2D tex = ImageFileLoader.Load(filePath);
            if (tex == null)
            {
                ImageLoadAlert.Failure(filePath);
                return;
            }
            // Repeat wrapping is what lets a tile count above 1 repeat the photo rather than smear
            // its edges.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            // The new texture is handed to photoMaterial before the old one is destroyed, so
            // photoMaterial never points at a destroyed texture.
            Texture2D previous = loadedPhoto;
            loadedPhoto = tex;
            if (photoMaterial != null)
            {
                photoMaterial.sourcePhoto = tex;
            }
            if (previous != null)
            {
                Destroy(previous);
            }
            if (photoMaterial != null)
            {
                // Runs after sourcePhoto is set, so the auto preset sees the new photo.
                photoMaterial.TryLoadAutoPreset();
            }
            UpdatePreview();
            RefreshEnabled();
            if (tool != null)
            {
                tool.RefreshControls();
            }
        }
        catch (Exception e)
        {
            Report("JalnoNor could not read that image file. Details: " + e.Message, true);
        }
    }

    private void UpdatePreview()
    {
        if (preview != null)
        {
            if (loadedPhoto != null)
            {
                preview.style.backgroundImage = new StyleBackground(loadedPhoto);
            }
            else
            {
                preview.style.backgroundImage = StyleKeyword.Null;
            }
        }
        if (photoNameLabel != null)
        {
            photoNameLabel.text = loadedPhoto != null
                ? loadedPhoto.name + "  (" + loadedPhoto.width + " x " + loadedPhoto.height + ")"
                : "No photo chosen.";
        }
    }

    private void RefreshEnabled()
    {
        if (applyBtn != null)
        {
            // Only the photo is checked here. A missing model is caught earlier, because Show
            // refuses to open without one.
            applyBtn.SetEnabled(loadedPhoto != null);
        }
    }

    private void Apply()
    {
        if (photoMaterial == null)
        {
            Report("PhotoPBR is not available in this session.", true);
            return;
        }
        if (loadedPhoto == null)
        {
            return;
        }
        photoMaterial.sourcePhoto = loadedPhoto;
        appliedThisSession = true;
        everApplied = true;
        // The scale is part of the panel too, and is saved when Apply is pressed.
        SaveTiles();
        // Hide runs after appliedThisSession is set, so closing here keeps the applied scale. It
        // also runs before ApplyPhoto, so the panel is gone while the layer updates.
        Hide();
        photoMaterial.ApplyPhoto();
    }

    private void OnDestroy()
    {
        // The reference is cleared only if photoMaterial still holds this panel's texture. It must
        // not point at it once it is destroyed below.
        if (photoMaterial != null && photoMaterial.sourcePhoto == loadedPhoto)
        {
            photoMaterial.sourcePhoto = null;
        }
        if (loadedPhoto != null)
        {
            Destroy(loadedPhoto);
        }
        loadedPhoto = null;
    }

    private void Report(string message, bool isError)
    {
        if (isError)
        {
            // Errors go to the log as warnings. In both cases the same text goes to the status bar
            // when there is one.
            Debug.LogWarning("[PhotoMaterial] " + message);
        }
        else
        {
            Debug.Log("[PhotoMaterial] " + message);
        }
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
