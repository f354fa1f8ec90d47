/*
 * Runs a floating, draggable UI Toolkit window where the user picks a photo (file dialog or
 * clipboard), turns it in quarter turns, sets mesh resolution and height inversion, and passes the
 * photo to a PhotoMeshBuilder to build a mesh. Initialize must run first: it builds the window,
 * attaches it to the app root, hides it and subscribes HandleBuilt to the builder's OnBuilt event.
 * Loading, rotating and changing settings go through MarkDirty, which refreshes the buttons and
 * notes and bumps stateVersion. Generate hands the photo to the builder and records builtPhoto.
 * When the builder reports a finished build, HandleBuilt closes the window and may select the
 * tools panel and reopen the tool's More view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.PBR;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

public class PhotoMeshWindowController : MonoBehaviour
{
    /// <summary>
    /// Builder that receives sourcePhoto, tessellation, invertHeight and displacement from this
    /// controller, and whose OnBuilt event ends each build.
    /// </summary>
    public PhotoMeshBuilder meshBuilder;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;
    public PhotoMeshTool tool;

    /// <summary>
    /// Counter bumped by every RefreshGenerate and SyncFromBuilder call, so a caller can compare it
    /// to notice that the window's state changed.
    /// </summary>
    public int stateVersion;

    /// <summary>
    /// Set by GenerateNow and GenerateAndOpenTool, and cleared by GenerateWithCurrentSettings and
    /// HandleBuilt; HandleBuilt treats it, or an open window, as a sign that the user started the
    /// build.
    /// </summary>
    public bool generateRequested;
    /// <summary>
    /// Captured before a build starts; HandleBuilt reads it, clears it, and uses it to decide
    /// whether to call tool.OpenMore.
    /// </summary>
    private bool reopenMoreAfterBuild;

    /// <summary>
    /// When null, pasting is refused and a rotated photo is not saved to disk.
    /// </summary>
    public ImageCacheManager imageCache;

    /// <summary>
    /// Pixel edge length of the square preview and of the paste button beside it.
    /// </summary>
    public const int PhotoThumbSize = 84;

    private UIDocument uiDocument;
    private VisualElement appRoot;
    private VisualElement window;
    private VisualElement header;

    public Button closeBox;
    private VisualElement preview;
    private Button clipboardBtn;

    private Label photoNameLabel;
    private SegmentedControl resolutionSeg;
    private Button rotateLeftBtn;
    private Button rotateRightBtn;
    private Button invertBtn;
    /// <summary>
    /// Local invert flag, used as the effective value only when meshBuilder is null; otherwise the
    /// builder's invertHeight decides.
    /// </summary>
    private bool invertOn;

    private Button generateBtn;
    private Label statusNote;
    private Label vertexNote;
    public UIThemeController theme;

    /// <summary>
    /// Texture owned by this controller: LoadPhoto destroys the previous one when replacing it, and
    /// OnDestroy destroys the last one.
    /// </summary>
    private Texture2D loadedPhoto;
    /// <summary>
    /// Path of the image file behind loadedPhoto; after a rotation it points at the cached PNG if
    /// saving worked.
    /// </summary>
    private string loadedPhotoPath;
    private bool builtWithCurrentSettings;

    private bool open;
    private bool dragging;
    /// <summary>
    /// Pointer position minus the window's top-left corner at press time, so the window keeps the
    /// same grab point while it is dragged.
    /// </summary>
    private Vector2 dragOffset;
    /// <summary>
    /// Once the user has dragged the window, opening it no longer re-centres it.
    /// </summary>
    private bool userMoved;
    /// <summary>
    /// Stays true until centering succeeds with measured sizes; the GeometryChangedEvent callback
    /// keeps retrying while it is set.
    /// </summary>
    private bool wantCenter;

    public event System.Action OnPhotoLoaded;

    /// <summary>
    /// Texture used by the last Generate call; it is compared by reference with loadedPhoto to tell
    /// whether the current photo has been built.
    /// </summary>
    public Texture2D builtPhoto;

    /// <summary>
    /// Never returns null: gives an empty string when no photo is loaded.
    /// </summary>
    public string GetLoadedPhotoPath()
    {
        return loadedPhotoPath ?? "";
    }

    /// <summary>
    /// Returns early and leaves the window unbuilt if the document or its root is missing.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        VisualElement root = uiDocument.rootVisualElement;
        // The window goes under the element with class "app" if there is one, otherwise under the
        // root; dragging and centering measure against this element.
        appRoot = root.Q(null, "app") ?? root;

        if (theme == null)
        {
            // The true argument lets the search also find inactive objects.
            theme = FindObjectOfType<UIThemeController>(true);
        }

        Button launch = root.Q<Button>("photo-mesh-launch-btn");
        if (launch != null)
        {
            launch.clicked += delegate
            {
                Toggle();
            };
        }

        Button dock = root.Q<Button>("photomesh-dock-btn");
        if (dock != null)
        {
            dock.clicked += delegate
            {
                OpenTool();
            };
        }

        // BuildWindow creates the window hidden, and it must exist before it is attached and
        // before SetOpen touches its style.
        BuildWindow();
        appRoot.Add(window);
        SetOpen(false);

        if (meshBuilder != null)
        {
            // Unsubscribed again in OnDestroy.
            meshBuilder.OnBuilt += HandleBuilt;
        }
    }

    void OnDestroy()
    {
        if (meshBuilder != null)
        {
            meshBuilder.OnBuilt -= HandleBuilt;
        }

        if (loadedPhoto != null)
        {
            Destroy(loadedPhoto);
        }
        loadedPhoto = null;
    }

    public bool IsOpen()
    {
        return open;
    }

    public void Toggle()
    {
        SetOpen(!open);
    }

    /// <summary>
    /// Uses the tool's own select-and-open path when there is one; without a tool it just toggles
    /// this window.
    /// </summary>
    public void OpenTool()
    {
        if (tool != null)
        {
            tool.SelectAndOpenMore();
        }
        else
        {
            Toggle();
        }
    }

    public bool HasPhoto()
    {
        return loadedPhoto != null;
    }

    public Texture2D LoadedPhoto()
    {
        return loadedPhoto;
    }

    public string PhotoName()
    {
        if (loadedPhoto == null)
        {
            return "No photo";
        }
        // For example, "photo  (1024 x 768)", with two spaces before the bracket.
        return loadedPhoto.name + "  (" + loadedPhoto.width + " x " + loadedPhoto.height + ")";
    }

    public bool CanGenerate()
    {
        return meshBuilder != null && loadedPhoto != null;
    }

    public bool HasBuiltThisPhoto()
    {
        // Uses reference equality, so loading a new photo makes this false until it is built;
        // RotatePhoto carries builtPhoto forward when the turned photo had already been built.
        return meshBuilder != null && loadedPhoto != null && builtPhoto == loadedPhoto && meshBuilder.HasMesh();
    }

    public string BuildButtonText()
    {
        return HasBuiltThisPhoto() ? "Rebuild" : "Build";
    }

    public bool CanPaste()
    {
        return imageCache != null;
    }

    public int Resolution()
    {
        // 256 matches the segmented control's default option when there is no builder.
        return meshBuilder == null ? 256 : meshBuilder.tessellation;
    }

    public bool InvertOn()
    {
        return meshBuilder == null ? invertOn : meshBuilder.invertHeight;
    }

    public void SetResolution(int value)
    {
        if (meshBuilder != null)
        {
            meshBuilder.tessellation = value;
        }
        if (resolutionSeg != null)
        {
            resolutionSeg.SetValue(value.ToString());
        }
        // Refreshes the buttons, the status text and the vertex estimate for the new tessellation.
        MarkDirty();
    }

    public void RotateLeft()
    {
        RotatePhoto(false);
    }

    public void RotateRight()
    {
        RotatePhoto(true);
    }

    public void GenerateNow()
    {
        if (!CanGenerate())
        {
            Report("Choose a photo first.");
            return;
        }

        generateRequested = true;
        // Keeps the tool's More view open after the build only if it was open when the build
        // started.
        reopenMoreAfterBuild = tool != null && tool.MoreOpen();
        Generate();
    }

    public void GenerateAndOpenTool()
    {
        if (!CanGenerate())
        {
            Report("Choose a photo first.");
            return;
        }

        generateRequested = true;
        // Always asks HandleBuilt to open the tool's More view after this build.
        reopenMoreAfterBuild = true;
        Generate();
    }

    public string StatusText()
    {
        if (loadedPhoto == null)
        {
            return "Choose a photo to begin.";
        }
        if (HasBuiltThisPhoto())
        {
            return "Rebuild: makes the mesh again with your changed settings (Height is kept).";
        }
        return "Build: makes the mesh from the photo. It REPLACES the current model - save first.";
    }

    public string VertexText()
    {
        if (meshBuilder == null)
        {
            return "";
        }
        int predicted = meshBuilder.PredictedVertexCount();
        if (predicted <= 0)
        {
            return "";
        }
        // Integer division truncates: 65,536 vertices gives "About 65k vertices.", and anything
        // under 1000 gives "About 0k vertices.".
        return "About " + (predicted / 1000) + "k vertices.";
    }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (open)
        {
            // If the layout has no size yet, CenterWindow returns early and leaves wantCenter
            // true, and the geometry callback finishes the centering.
            if (!userMoved)
            {
                wantCenter = true;
                CenterWindow();
            }
            window.BringToFront();
            RefreshClipboardButton();
            RefreshGenerate();
        }
    }

    /// <summary>
    /// Builds the whole window tree, removing any earlier window first. BuildHeader runs before the
    /// body is added, so the header is the first child.
    /// </summary>
    private void BuildWindow()
    {
        if (window != null)
        {
            window.RemoveFromHierarchy();
        }

        window = new VisualElement();
        window.name = "photo-mesh-window";
        window.AddToClassList("mesh-panel");
        // Absolute positioning lets the drag and centering code place the window by setting left
        // and top inside appRoot.
        window.style.position = Position.Absolute;
        window.style.width = 320f;
        window.style.display = DisplayStyle.None;

        BuildHeader();

        VisualElement body = new VisualElement();
        body.style.marginLeft = 12f;
        body.style.marginRight = 12f;
        body.style.marginTop = 8f;
        body.style.marginBottom = 10f;
        window.Add(body);

        VisualElement photoRow = new VisualElement();
        photoRow.style.flexDirection = FlexDirection.Row;
        photoRow.style.marginBottom = 6f;
        body.Add(photoRow);

        preview = new VisualElement();
        preview.AddToClassList("stamp-thumb");
        preview.style.width = PhotoThumbSize;
        preview.style.height = PhotoThumbSize;
        photoRow.Add(preview);

        // Whether this button shows is decided by RefreshClipboardButton each time the window
        // opens.
        clipboardBtn = new Button(UseClipboardPhoto);
        clipboardBtn.tooltip = "Use the image on the clipboard";
        clipboardBtn.AddToClassList("tool-icon-btn");
        clipboardBtn.AddToClassList("paste-btn");
        clipboardBtn.style.width = PhotoThumbSize;
        clipboardBtn.style.height = PhotoThumbSize;
        clipboardBtn.style.marginLeft = 6f;
        clipboardBtn.style.marginTop = 0f;
        clipboardBtn.style.marginBottom = 0f;
        clipboardBtn.style.marginRight = 0f;
        clipboardBtn.style.backgroundSize = new BackgroundSize(new Length(36f, LengthUnit.Pixel), new Length(36f, LengthUnit.Pixel));
        photoRow.Add(clipboardBtn);

        photoNameLabel = new Label("No photo chosen.");
        photoNameLabel.AddToClassList("tint-note");
        body.Add(photoNameLabel);

        VisualElement rotateRow = new VisualElement();
        rotateRow.style.flexDirection = FlexDirection.Row;
        rotateRow.style.marginTop = 4f;
        body.Add(rotateRow);

        rotateLeftBtn = new Button(delegate { RotatePhoto(false); });
        rotateLeftBtn.text = "Rotate Left";
        rotateLeftBtn.tooltip = "Turn the photo a quarter turn anticlockwise";
        rotateLeftBtn.AddToClassList("tbtn");
        rotateLeftBtn.AddToClassList("tbtn-edged");
        rotateLeftBtn.style.flexGrow = 1f;
        rotateLeftBtn.style.marginTop = 0f;
        rotateLeftBtn.style.marginBottom = 0f;
        rotateLeftBtn.style.marginRight = 3f;
        rotateRow.Add(rotateLeftBtn);

        rotateRightBtn = new Button(delegate { RotatePhoto(true); });
        rotateRightBtn.text = "Rotate Right";
        rotateRightBtn.tooltip = "Turn the photo a quarter turn clockwise";
        rotateRightBtn.AddToClassList("tbtn");
        rotateRightBtn.AddToClassList("tbtn-edged");
        rotateRightBtn.style.flexGrow = 1f;
        rotateRightBtn.style.marginTop = 0f;
        rotateRightBtn.style.marginBottom = 0f;
        rotateRightBtn.style.marginLeft = 3f;
        rotateRow.Add(rotateRightBtn);

        Button chooseBtn = new Button(ChoosePhoto);
        chooseBtn.text = "Choose Photo...";
        chooseBtn.AddToClassList("tbtn");
        chooseBtn.AddToClassList("tbtn-edged");
        chooseBtn.style.marginTop = 4f;
        body.Add(chooseBtn);

        Label resolutionLabel = new Label("Resolution");
        resolutionLabel.AddToClassList("mesh-section-label");
        resolutionLabel.style.marginTop = 10f;
        body.Add(resolutionLabel);

        VisualElement resolutionRow = new VisualElement();
        body.Add(resolutionRow);
        resolutionSeg = new SegmentedControl(theme);
        // The option value is parsed back to an int, falling back to 256 if it is not numeric.
        resolutionSeg.onChange = delegate(string value)
        {
            if (meshBuilder != null)
            {
                meshBuilder.tessellation = ParseInt(value, 256);
            }
            MarkDirty();
        };
        resolutionRow.Add(resolutionSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "128", label = "128", tooltip = "Fastest. Broad shapes only." },
            new SegmentedControl.Option { value = "256", label = "256", tooltip = "Balanced - about 65k vertices." },
            new SegmentedControl.Option { value = "512", label = "512", tooltip = "Detailed. About 260k vertices." },
            new SegmentedControl.Option { value = "1024", label = "1024", tooltip = "Very heavy - about a million vertices. Slow to build and to paint." }
        }, "256"));

        vertexNote = new Label("");
        vertexNote.AddToClassList("tint-note");
        body.Add(vertexNote);

        invertBtn = new Button(ToggleInvert);
        invertBtn.text = "Invert (light areas sink)";
        invertBtn.AddToClassList("tbtn");
        invertBtn.AddToClassList("tbtn-edged");
        invertBtn.tooltip = "Off: bright areas rise toward you. On: bright areas sink away.";
        invertBtn.style.marginTop = 10f;
        body.Add(invertBtn);
        // Sets the button's first look from the current invertOn value.
        RefreshInvertButton();

        // Calls the private Generate directly, leaving generateRequested and reopenMoreAfterBuild
        // unchanged; HandleBuilt still treats the build as user-started because the window is
        // open.
        generateBtn = new Button(Generate);
        generateBtn.text = "Generate";
        generateBtn.AddToClassList("tbtn");
        generateBtn.AddToClassList("tbtn-edged");
        generateBtn.style.marginTop = 12f;
        body.Add(generateBtn);

        statusNote = new Label("Choose a photo to begin.");
        statusNote.AddToClassList("tint-note");
        statusNote.style.marginTop = 3f;
        body.Add(statusNote);

        // Sizes are only known after layout, so centering is retried on each geometry change until
        // it succeeds.
        window.RegisterCallback<GeometryChangedEvent>(delegate
        {
            if (wantCenter)
            {
                CenterWindow();
            }
        });
    }

    private void BuildHeader()
    {
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        // OnHeaderDown ignores presses on this button or its direct child, so a click closes the
        // window instead of starting a drag.
        closeBox = WindowChromeButtons.CreateCloseButton(delegate
        {
            SetOpen(false);
        }, "Close the PhotoMesh window");
        header.Add(closeBox);

        Label title = new Label("PhotoMesh");
        title.AddToClassList("mesh-panel-title");
        // The strip itself is the drag handle.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        VisualElement spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        // The header strip handles press, move and release to drag the whole window.
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);

        window.Add(header);
    }

    public void ChoosePhoto()
    {
        ExtensionFilter[] filters = ImageFileExtensions.Filters();
        string start = ImageDialogFolder.Start();
        FilePicker.Open("Choose Photo", start, filters, false, delegate(List<string> paths)
        {
            // Only the first chosen path is used; an empty selection does nothing.
            if (paths.Count > 0)
            {
                LoadPhoto(paths[0]);
            }
        });
    }

    /// <summary>
    /// Each failure is reported and stops the method. On success, the PNG is saved into the cache
    /// and loaded from there, so loadedPhotoPath names a real file.
    /// </summary>
    public void UseClipboardPhoto()
    {
        if (imageCache == null)
        {
            Report("JalnoNor cannot cache a pasted image right now.");
            return;
        }
        if (!CWClipboardBridge.HasImage())
        {
            Report("There is no image on the clipboard. Copy one first, then try again.");
            return;
        }

        byte[] png;
        if (!CWClipboardBridge.TryGetImagePng(out png) || png == null || png.Length == 0)
        {
            Report("JalnoNor could not read the image on the clipboard.");
            return;
        }

        string savedImage = imageCache.SaveBytes(png, "png");
        if (string.IsNullOrEmpty(savedImage))
        {
            Report("JalnoNor could not save the pasted image.");
            return;
        }

        LoadPhoto(savedImage);
    }

    private void RefreshClipboardButton()
    {
        if (clipboardBtn == null)
        {
            return;
        }
        clipboardBtn.style.display = imageCache != null ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void LoadPhoto(string filePath)
    {
        // Reports the failure and leaves the current photo and path unchanged.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            ImageLoadAlert.Failure(filePath, "JalnoNor could not find that image file.");
            return;
        }

        try
        {
            Texture2D photo = ImageFileLoader.Load(filePath);
            if (photo == null)
            {
                ImageLoadAlert.Failure(filePath);
                return;
            }

            // Clamp stops edge pixels from wrapping around when the texture is sampled.
            photo.wrapMode = TextureWrapMode.Clamp;
            photo.filterMode = FilterMode.Bilinear;

            // The old texture is destroyed only after the new one has loaded, so a failed load
            // keeps the previous photo.
            if (loadedPhoto != null)
            {
                Destroy(loadedPhoto);
            }

            loadedPhoto = photo;
            loadedPhotoPath = filePath;

            if (meshBuilder != null)
            {
                meshBuilder.sourcePhoto = loadedPhoto;
                // OnPhotoLoaded fires only when there is a builder to receive the photo.
                meshBuilder.TryLoadAutoPreset();
                if (OnPhotoLoaded != null)
                {
                    OnPhotoLoaded();
                }
            }

            UpdatePreview();
            MarkDirty();
        }
        catch (Exception e)
        {
            ImageLoadAlert.Failure(filePath, "JalnoNor could not read that image file. Details: " + e.Message);
        }
    }

    private void RotatePhoto(bool clockwise)
    {
        if (loadedPhoto == null)
        {
            Report("Choose a photo first.");
            return;
        }

        // Worked out before rotating, because the rotation replaces the loadedPhoto reference that
        // builtPhoto is compared with.
        bool builtHere = builtPhoto != null && builtPhoto == loadedPhoto;

        loadedPhoto = TextureOrientation.Rotate90(loadedPhoto, clockwise);
        if (builtHere)
        {
            builtPhoto = loadedPhoto;
        }

        if (meshBuilder != null)
        {
            meshBuilder.sourcePhoto = loadedPhoto;
        }

        // Quarter turns change the dimensions, and PhotoPBR reads image files - so a turned
        // photo travels through the cache as a saved image.
        if (imageCache != null)
        {
            try
            {
                // If encoding or saving fails, the turn is kept and reported, but loadedPhotoPath
                // still names the earlier file.
                byte[] png = loadedPhoto.EncodeToPNG();
                if (png != null && png.Length != 0)
                {
                    string saved = imageCache.SaveBytes(png, "png");
                    if (!string.IsNullOrEmpty(saved))
                    {
                        loadedPhotoPath = saved;
                    }
                    else
                    {
                        Report("The photo was turned, but it could not be saved - PhotoPBR will still see the original.");
                    }
                }
            }
            catch (Exception e)
            {
                Report("The photo was turned, but it could not be saved. PhotoPBR will still see the original. Details: " + e.Message);
            }
        }
        else
        {
            Report("The photo was turned, but with no image cache PhotoPBR will still see the original.");
        }

        UpdatePreview();
        MarkDirty();
    }

    public void GenerateWithCurrentSettings()
    {
        // Clearing the flag means HandleBuilt treats this build as user-started only if the window
        // is open; reopenMoreAfterBuild is left as it is.
        generateRequested = false;
        Generate();
    }

    /// Re-reads the builder's values into the controls and bumps stateVersion.
    public void SyncFromBuilder()
    {
        if (meshBuilder == null)
        {
            return;
        }
        if (resolutionSeg != null)
        {
            resolutionSeg.SetValue(meshBuilder.tessellation.ToString());
        }
        // The invert button's style is redrawn only when the value actually differs.
        if (invertOn != meshBuilder.invertHeight)
        {
            invertOn = meshBuilder.invertHeight;
            RefreshInvertButton();
        }
        stateVersion++;
    }

    private void Generate()
    {
        // Does nothing at all when there is no builder or no photo.
        if (meshBuilder == null || loadedPhoto == null)
        {
            return;
        }

        meshBuilder.sourcePhoto = loadedPhoto;
        // Displacement is reset to zero before each build.
        meshBuilder.displacement = 0f;
        // Recorded before Build so HandleBuilt and HasBuiltThisPhoto see the photo that was built.
        builtPhoto = loadedPhoto;
        meshBuilder.Build();
    }

    private void HandleBuilt()
    {
        // Refreshing now makes the status note read as built, because builtPhoto was set in
        // Generate.
        builtWithCurrentSettings = true;
        RefreshGenerate();

        // Must be read before SetOpen(false), which clears open.
        bool wasGenerate = open || generateRequested;
        bool wantMore = reopenMoreAfterBuild;
        generateRequested = false;
        reopenMoreAfterBuild = false;

        // The window closes after every finished build, including quiet override builds.
        SetOpen(false);

        // A PhotoPBR spot rebuild uses the builder override path, so it stays quiet.
        if (wasGenerate && meshBuilder != null && !meshBuilder.lastBuildWasOverride)
        {
            if (toolsPanel != null)
            {
                toolsPanel.SelectPhotoMesh();
            }
            if (wantMore && tool != null)
            {
                tool.OpenMore();
            }
        }
    }

    public void ToggleInvert()
    {
        // Flips the effective value through InvertOn, so with a builder the builder's flag is
        // toggled even if invertOn was stale.
        invertOn = !InvertOn();
        if (meshBuilder != null)
        {
            meshBuilder.invertHeight = invertOn;
        }
        RefreshInvertButton();
        MarkDirty();
    }

    private void RefreshInvertButton()
    {
        if (invertBtn == null)
        {
            return;
        }

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
        // Falls back to a fixed orange when no theme controller can be found.
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        if (invertOn)
        {
            invertBtn.AddToClassList("accent-vivid-fg");
            invertBtn.style.color = accent;
            invertBtn.style.borderTopWidth = 1;
            invertBtn.style.borderRightWidth = 1;
            invertBtn.style.borderBottomWidth = 1;
            invertBtn.style.borderLeftWidth = 1;
            if (theme != null) { theme.SetBorderColor(invertBtn, accent); }
        }
        else
        {
            invertBtn.RemoveFromClassList("accent-vivid-fg");
            invertBtn.style.color = Color.white;
            // StyleKeyword.Null removes the inline values, so the stylesheet's border and colour
            // rules apply again.
            invertBtn.style.borderTopWidth = StyleKeyword.Null;
            invertBtn.style.borderRightWidth = StyleKeyword.Null;
            invertBtn.style.borderBottomWidth = StyleKeyword.Null;
            invertBtn.style.borderLeftWidth = StyleKeyword.Null;
            invertBtn.style.borderTopColor = StyleKeyword.Null;
            invertBtn.style.borderRightColor = StyleKeyword.Null;
            invertBtn.style.borderBottomColor = StyleKeyword.Null;
            invertBtn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    private void MarkDirty()
    {
        // Any setting or photo change lands here so the buttons and notes are redrawn.
        builtWithCurrentSettings = false;
        RefreshGenerate();
    }

    private void Bump()
    {
        stateVersion++;
    }

    private void RefreshGenerate()
    {
        // Bumps stateVersion first, so every refresh is visible to anything watching the counter.
        Bump();

        // Generate and both rotate buttons are enabled only while a photo is loaded.
        bool canGenerate = loadedPhoto != null;
        if (generateBtn != null)
        {
            generateBtn.SetEnabled(canGenerate);
        }
        if (rotateLeftBtn != null)
        {
            rotateLeftBtn.SetEnabled(canGenerate);
        }
        if (rotateRightBtn != null)
        {
            rotateRightBtn.SetEnabled(canGenerate);
        }

        if (statusNote != null)
        {
            if (!canGenerate)
            {
                statusNote.text = "Choose a photo to begin.";
            }
            else if (HasBuiltThisPhoto())
            {
                statusNote.text = "Mesh built. Rebuild applies your changes.";
            }
            else
            {
                statusNote.text = "Build REPLACES the current model.";
            }
        }

        if (vertexNote != null && meshBuilder != null)
        {
            int predicted = meshBuilder.PredictedVertexCount();
            // Same rounding as VertexText: the count is truncated to whole thousands.
            vertexNote.text = predicted > 0 ? "About " + (predicted / 1000) + "k vertices." : "";
        }
    }

    private void UpdatePreview()
    {
        if (preview != null)
        {
            if (loadedPhoto != null)
            {
                // The preview shows the loaded texture itself, scaled by the stamp-thumb class.
                preview.style.backgroundImage = new StyleBackground(loadedPhoto);
            }
            else
            {
                preview.style.backgroundImage = StyleKeyword.None;
            }
        }
        if (photoNameLabel != null)
        {
            photoNameLabel.text = loadedPhoto != null
                ? loadedPhoto.name + "  (" + loadedPhoto.width + " x " + loadedPhoto.height + ")"
                : "No photo chosen.";
        }
    }

    private static int ParseInt(string s, int fallback)
    {
        int result;
        // Returns the fallback for null or non-numeric text.
        return int.TryParse(s, out result) ? result : fallback;
    }

    private void OnHeaderDown(PointerDownEvent evt)
    {
        VisualElement target = evt.target as VisualElement;
        // A press on the close button or its direct child is left alone so the click reaches the
        // button.
        if (target != null && (target == closeBox || target.parent == closeBox))
        {
            return;
        }

        dragging = true;
        userMoved = true;
        wantCenter = false;
        // Event position is compared with the window's resolved left and top, both measured in the
        // same parent space.
        dragOffset = (Vector2)evt.position - new Vector2(window.resolvedStyle.left, window.resolvedStyle.top);
        // Capturing keeps move and up events coming to the header even when the pointer leaves it
        // during a drag.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging)
        {
            return;
        }
        // Applying the stored offset keeps the grabbed point under the pointer, and ClampInto
        // keeps the window inside appRoot.
        Vector2 pos = (Vector2)evt.position - dragOffset;
        ClampInto(pos.x, pos.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging)
        {
            return;
        }
        dragging = false;
        PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    private void ClampInto(float left, float top)
    {
        if (appRoot == null || window == null)
        {
            return;
        }
        float maxX = appRoot.resolvedStyle.width;
        float maxY = appRoot.resolvedStyle.height;
        float w = window.resolvedStyle.width;
        float h = window.resolvedStyle.height;
        // Example: with appRoot 1280 wide and the window 320 wide, left is clamped to 0..960; a
        // window wider than the root is pinned at 0.
        window.style.left = Mathf.Clamp(left, 0f, Mathf.Max(0f, maxX - w));
        window.style.top = Mathf.Clamp(top, 0f, Mathf.Max(0f, maxY - h));
    }

    private void CenterWindow()
    {
        if (appRoot == null || window == null)
        {
            return;
        }
        float maxX = appRoot.resolvedStyle.width;
        float maxY = appRoot.resolvedStyle.height;
        float w = window.resolvedStyle.width;
        float h = window.resolvedStyle.height;
        // A zero size means layout has not run yet; returning here leaves wantCenter true so the
        // geometry callback can retry.
        if (maxX <= 0f || maxY <= 0f || w <= 0f || h <= 0f)
        {
            return;
        }
        // Example: a 1280 x 720 root and a 320 x 400 window give left 480 and top 160.
        window.style.left = Mathf.Max(0f, (maxX - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (maxY - h) * 0.5f);
        wantCenter = false;
    }

    private void Report(string message)
    {
        // Every message is written to the log with a [PhotoMesh] prefix, and also shown on the
        // status bar when there is one.
        Debug.LogWarning("[PhotoMesh] " + message);
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
