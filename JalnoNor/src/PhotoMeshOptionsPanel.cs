/*
 * Builds a sidebar column of UI Toolkit controls for PhotoMesh mode and keeps it in step with the
 * objects that own the settings. EnsureBuilt creates every element once under the document root.
 * It wires each click to the settings panel (controller), the photo mesh window or the depth
 * downloader, and most handlers then call Refresh so the column re-reads their state. Refresh only
 * reads: it does nothing until body exists and controller is set. Update polls while the column is
 * open: it sets the save buttons' enabled state, runs a full Refresh when the window's
 * stateVersion moves, and redraws the depth note during a download and once after it. Open and
 * Toggle build the column before switching the mode tab, so the first open also creates the UI.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The left column for PhotoMesh mode, in the same style as the PhotoPBR column. Generation
/// controls here are PENDING: nothing changes the mesh until Build/Rebuild is pressed, the
/// same rule as the PhotoPBR column.
/// </summary>
public class PhotoMeshOptionsPanel : MonoBehaviour
{
    /// <summary>
    /// EnsureBuilt needs this document's rootVisualElement. Until it exists, body stays null and
    /// every refresh method returns at once.
    /// </summary>
    public UIDocument uiDocument;
    /// <summary>
    /// If unassigned, this is found in the scene on first build or first SetLit. It is handed to
    /// the segmented control and the tick box, and SetLit falls back to a fixed orange when it is
    /// missing.
    /// </summary>
    public UIThemeController theme;

    /// <summary>
    /// Refresh and Update both return early while this is null, so without it the column is built
    /// but never updated.
    /// </summary>
    [Tooltip("The panel that actually owns the options (resolution, invert, photo, generate).")]
    public PhotoMeshSettingsPanel controller;

    public ModeController modeController;
    /// <summary>
    /// Supplies photo, resolution, invert and status text, and its stateVersion counter tells
    /// Update when the photo rows need redrawing.
    /// </summary>
    public PhotoMeshWindowController photoMeshWindow;

    /// <summary>
    /// RefreshDepthNote asks this model to load whenever it is unavailable and no download or
    /// verification is running.
    /// </summary>
    [Tooltip("The on-device depth model the import button reads photo shape from. Loaded on demand.")]
    public JalnoNor.PBR.PhotoDepthModel depthModel;

    [Tooltip("Downloads the depth model on first run.")]
    public JalnoNor.PBR.PhotoDepthDownloader depthDownloader;

    /// <summary>
    /// Builds its own rows into this column and is refreshed from Refresh.
    /// </summary>
    public PhotoMeshHeightSettings heightSettings;

    /// <summary>
    /// Null until EnsureBuilt succeeds, so it also serves as the "built" flag checked by Refresh
    /// and Update.
    /// </summary>
    VisualElement body;
    Button autoBtn;
    /// <summary>
    /// Painter returned by TickBoxButton.Decorate; Refresh calls it with the current auto state to
    /// draw the tick.
    /// </summary>
    System.Action<bool> paintAuto;
    Button cutBtn;
    Label cutNote;
    Button faceBtn;
    Button solidBtn;
    Button pasteBtn;
    Button rotLeftBtn;
    Button rotRightBtn;
    SegmentedControl resolutionSeg;
    Label vertexNote;
    Button invertBtn;
    Label generateNote;
    Label depthNote;
    Button depthDownloadBtn;
    // Whether the downloader was busy at the last depth-note redraw, so a finished download
    // still gets one more refresh of the note.
    bool depthWasBusy;
    Label photoNameNote;
    /// <summary>
    /// The window's stateVersion as of the last photo-row redraw; Update compares against it to
    /// decide whether to Refresh.
    /// </summary>
    int lastVersion = -1;

    /// <summary>
    /// Finds the ModeController lazily, including inactive objects, and caches it; callers handle a
    /// null result when none exists.
    /// </summary>
    ModeController MC()
    {
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool IsOpen() { return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.PhotoMeshOptions); }

    /// <summary>
    /// Toggle forwards the tab click unconditionally, so it can close the column, while Open
    /// forwards it only when not already open and so never closes it.
    /// </summary>
    public void Toggle() { EnsureBuilt(); var m = MC(); if (m != null) m.OnTabClicked(ModeController.UIMode.PhotoMeshOptions); Refresh(); }
    public void Open()   { EnsureBuilt(); var m = MC(); if (m != null && !IsOpen()) m.OnTabClicked(ModeController.UIMode.PhotoMeshOptions); Refresh(); }
    /// <summary>
    /// Close does not build the UI, since there is nothing to hide before it exists.
    /// </summary>
    public void Close()  { var m = MC(); if (m != null) m.ClosePhotoMeshOptions(); }

    public void Refresh()
    {
        if (body == null || controller == null) return;

        if (autoBtn != null)
        {
            // The auto button is hidden entirely when the controller reports auto as unavailable,
            // and its tooltip switches on whether auto has been armed by a manual PhotoPBR run.
            autoBtn.style.display = controller.AutoAvailable()
                ? DisplayStyle.Flex : DisplayStyle.None;
            autoBtn.tooltip = controller.AutoArmed()
                ? "Re-run PhotoPBR with your last settings every time a photo mesh is generated"
                : "Apply PhotoPBR by hand once, then this repeats those settings on every new photo";
            if (paintAuto != null) paintAuto.Invoke(controller.AutoOn());
        }
        SetLit(cutBtn, controller.CutStretchedOn());
        if (cutNote != null) cutNote.text = controller.CutStretchedNote();

        // Photo rows, depth note and height settings are refreshed after the PhotoPBR and shape
        // rows, each guarding its own missing references.
        RefreshPhotoRows();
        RefreshDepthNote();
        if (heightSettings != null) heightSettings.Refresh();
    }

    void RefreshPhotoRows()
    {
        if (photoMeshWindow == null) return;
        // The version is recorded before the rows are read, so Update does not Refresh again for a
        // change already drawn here.
        lastVersion = photoMeshWindow.stateVersion;
        bool hasPhoto = photoMeshWindow.HasPhoto();

        if (pasteBtn != null)
            pasteBtn.style.display = photoMeshWindow.CanPaste()
                ? DisplayStyle.Flex : DisplayStyle.None;
        // Rotation is only possible with a photo loaded, so both buttons are disabled otherwise.
        if (rotLeftBtn  != null) rotLeftBtn .SetEnabled(hasPhoto);
        if (rotRightBtn != null) rotRightBtn.SetEnabled(hasPhoto);

        // The selected segment is matched by the resolution's string form, for example 512 selects
        // the "512" option.
        if (resolutionSeg != null)
            resolutionSeg.SetValue(photoMeshWindow.Resolution().ToString());
        if (vertexNote != null) vertexNote.text = photoMeshWindow.VertexText();

        SetLit(invertBtn, photoMeshWindow.InvertOn());
        if (generateNote != null) generateNote.text = photoMeshWindow.StatusText();
        if (photoNameNote != null) photoNameNote.text = photoMeshWindow.PhotoName();
    }

    /// <summary>
    /// Nothing here runs while the column is closed or unbuilt, so changes made meanwhile are
    /// picked up by the Refresh in Open or Toggle.
    /// </summary>
    void Update()
    {
        if (body == null || controller == null || !IsOpen()) return;

        bool face  = controller.CanSaveFace();
        // SetEnabled is called only when the state actually differs, avoiding a style change on
        // every frame.
        if (faceBtn != null && faceBtn.enabledSelf != face) faceBtn.SetEnabled(face);
        bool solid = controller.CanSaveSolid();
        if (solidBtn != null && solidBtn.enabledSelf != solid) solidBtn.SetEnabled(solid);

        if (photoMeshWindow != null && photoMeshWindow.stateVersion != lastVersion)
            Refresh();
        // The depth note is redrawn while the downloader is busy and once more after it stops,
        // so progress and completion show up even with nothing else changing.
        if (depthDownloader != null)
        {
            // Example: during a download, busy is true and RefreshDepthNote sets depthWasBusy. On
            // the frame it ends, busy is false but depthWasBusy is true, giving one final redraw
            // that clears depthWasBusy. From the next frame on, neither flag is set and the
            // redraws stop.
            bool busy = depthDownloader.isDownloading || depthDownloader.isVerifying;
            if (depthWasBusy || busy) RefreshDepthNote();
        }
    }

    /// <summary>
    /// One button both starts and cancels: a running download is cancelled, otherwise a new one
    /// starts. The note is redrawn immediately instead of waiting for Update.
    /// </summary>
    void DownloadOrCancelDepth()
    {
        if (depthDownloader == null) return;
        if (depthDownloader.isDownloading) depthDownloader.CancelDownload();
        else depthDownloader.StartDownload();
        RefreshDepthNote();
    }

    void RefreshDepthNote()
    {
        if (depthNote == null) return;

        // Downloader first: while it is fetching, the note shows its progress, so a missing
        // depthModel field cannot stop the status from changing.
        bool busy = depthDownloader != null
                 && (depthDownloader.isDownloading || depthDownloader.isVerifying);
        // Stored here so Update knows to grant one extra redraw after the busy state ends.
        depthWasBusy = busy;

        if (depthModel != null && !depthModel.IsAvailable() && !busy)
            depthModel.EnsureLoaded(null);

        // Checked after the load attempt, so a model that loaded just now counts as loaded in this
        // same redraw.
        bool loaded = depthModel != null && depthModel.IsAvailable();

        if (depthDownloadBtn != null)
        {
            // The button is the way to get the model, so it is up whenever there is no model -
            // absent, still downloading, or failed.
            bool show = depthDownloader != null && !loaded;
            depthDownloadBtn.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (show)
            {
                depthDownloadBtn.text = depthDownloader.isDownloading
                    ? "Cancel Download"
                    : "Download Depth Model (" + depthDownloader.SizeText() + ")";
                // Disabled while verifying, since a click then would start a new download rather
                // than cancel.
                depthDownloadBtn.SetEnabled(!depthDownloader.isVerifying);
            }
        }

        // The note says whether the model is downloading, present, or absent.
        if (busy) { depthNote.text = depthDownloader.ProgressText(); return; }

        // Past the busy return, the note text depends on the build settings, whether a depth model
        // is set, and whether it is loaded, in that order of precedence.
        var builder = controller != null ? controller.meshBuilder : null;
        // If parameters or its depth block is missing, this branch is skipped and the note falls
        // through to the model-based wording.
        if (builder != null && builder.parameters != null && builder.parameters.depth != null
            && builder.parameters.depth.mode != "model")
        {
            // Settings whose depth mode is not "model" do not read depth at all, so a depth
            // note here would be describing something that has no effect on the result.
            depthNote.text = "Depth: not used (these settings estimate shape from brightness).";
        }
        else if (depthModel == null)
        {
            depthNote.text = "Depth: OFF (model not loaded). Shape is estimated from brightness.";
        }
        else if (loaded)
        {
            depthNote.text = depthModel.StatusText()
                + ". The photo's shape is measured, not guessed from brightness.";
            // Adds a rebuild hint when a photo mesh exists but the builder reports it was made
            // without depth, for example after the model finished loading post-build.
            if (controller != null && controller.HasPhotoMesh()
                && builder != null && !builder.usedDepth)
            {
                depthNote.text += " This mesh was built without it - Rebuild to use it.";
            }
        }
        else
        {
            depthNote.text = depthModel.StatusText()
                + ". Shape is estimated from brightness, which is wrong for anything lit from the side. Download the depth model once to measure it.";
        }

        // Any stored download error is prefixed to whichever note was chosen, but only while the
        // model is not loaded. For example, an error "E" turns the text into "E Depth: ...".
        if (!loaded && depthDownloader != null && depthDownloader.lastError.Length > 0)
            depthNote.text = depthDownloader.lastError + " " + depthNote.text;
    }

    /// <summary>
    /// Runs once; if the document or the sidebar page is not ready, body stays null and a later
    /// Open or Toggle tries again.
    /// </summary>
    void EnsureBuilt()
    {
        if (body != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // A null result from the page builder leaves body null, so the column counts as unbuilt.
        body = ToolOptionsSidebarPage.Build(
            uiDocument.rootVisualElement, "photomesh-options-sidebar", "photomesh-options-column");
        if (body == null) return;

        // ---- PHOTO -------------------------------------------------------------------
        body.Add(SidebarSliderRow.Heading("PHOTO"));
        body.Add(Note("Choose Photo..., Height and Build / Rebuild are on the top bar. Changes here wait for Rebuild."));

        // Shown or hidden by RefreshPhotoRows depending on whether the window can paste.
        pasteBtn = MakeButton("Paste Photo", "Use the image on the clipboard as the photo", () =>
        {
            if (photoMeshWindow != null) photoMeshWindow.UseClipboardPhoto();
            Refresh();
        });
        body.Add(pasteBtn);

        var rotRow = new VisualElement();
        rotRow.style.flexDirection = FlexDirection.Row;

        rotLeftBtn = MakeButton("Rotate Left", "Turn the photo a quarter turn anticlockwise", () =>
        {
            if (photoMeshWindow != null) photoMeshWindow.RotateLeft();
            Refresh();
        });
        // Both rotate buttons grow equally to split the row, and the 3-pixel margins on their
        // inner sides leave a 6-pixel gap.
        rotLeftBtn.style.flexGrow = 1;
        rotLeftBtn.style.marginRight = 3;
        rotRow.Add(rotLeftBtn);

        rotRightBtn = MakeButton("Rotate Right", "Turn the photo a quarter turn clockwise", () =>
        {
            if (photoMeshWindow != null) photoMeshWindow.RotateRight();
            Refresh();
        });
        rotRightBtn.style.flexGrow = 1;
        rotRightBtn.style.marginLeft = 3;
        rotRow.Add(rotRightBtn);

        body.Add(rotRow);
        body.Add(Note("For a photo with no orientation tag (screenshots, re-saved files) that comes in sideways. A turn needs Rebuild."));

        body.Add(SidebarSliderRow.Rule());

        // ---- GENERATE ----------------------------------------------------------------
        body.Add(SidebarSliderRow.Heading("GENERATE"));

        var resLabel = new Label("Resolution");
        resLabel.AddToClassList("mesh-section-label");
        resLabel.style.marginTop = 4;
        body.Add(resLabel);

        resolutionSeg = new SegmentedControl(theme);
        resolutionSeg.onChange = (value) =>
        {
            int res;
            // A value that is not a number falls back to 256, the same default used when there is
            // no window.
            if (!int.TryParse(value, out res)) res = 256;
            if (photoMeshWindow != null) photoMeshWindow.SetResolution(res);
            Refresh();
        };
        // The initial selection comes from the window's current resolution, or "256" when there is
        // no window.
        body.Add(resolutionSeg.Build(new System.Collections.Generic.List<SegmentedControl.Option> {
            new SegmentedControl.Option { value = "128",  label = "128",  tooltip = "Fastest. Broad shapes only." },
            new SegmentedControl.Option { value = "256",  label = "256",  tooltip = "Balanced - about 65k vertices." },
            new SegmentedControl.Option { value = "512",  label = "512",  tooltip = "Detailed. About 260k vertices." },
            new SegmentedControl.Option { value = "1024", label = "1024", tooltip = "Very heavy - about a million vertices. Slow to build and to paint." },
        }, photoMeshWindow != null ? photoMeshWindow.Resolution().ToString() : "256"));

        // Empty until RefreshPhotoRows fills it with the window's vertex text; generateNote below
        // works the same way with status text.
        vertexNote = Note("");
        body.Add(vertexNote);

        invertBtn = MakeButton("Invert (light areas sink)", "Off: bright areas rise toward you. On: bright areas sink away. Needs Rebuild.", () =>
        {
            if (photoMeshWindow != null) photoMeshWindow.ToggleInvert();
            Refresh();
        });
        body.Add(invertBtn);

        generateNote = Note("");
        body.Add(generateNote);

        body.Add(SidebarSliderRow.Rule());

        // ---- DEPTH -------------------------------------------------------------------
        body.Add(SidebarSliderRow.Heading("DEPTH"));
        depthNote = Note("");
        body.Add(depthNote);

        // Hidden here; RefreshDepthNote decides when it appears and what it says.
        depthDownloadBtn = MakeButton("Download Depth Model", "Download the depth model once; photos are then measured for real shape", DownloadOrCancelDepth);
        depthDownloadBtn.style.display = DisplayStyle.None;
        body.Add(depthDownloadBtn);

        body.Add(SidebarSliderRow.Rule());

        // ---- PHOTOPBR ----------------------------------------------------------------
        body.Add(SidebarSliderRow.Heading("PHOTOPBR"));
        body.Add(Note("Height and Save Face are on the top bar; the pill on the bottom bar is the same Height."));

        body.Add(MakeButton("PhotoPBR...", "Turn this photo into color, normal, roughness, metallic, AO and height on the mesh", () =>
        {
            if (controller != null) controller.OpenPhotoMaterial();
        }));

        // Built by hand with the same classes, height and margin as MakeButton, then decorated as
        // a tick box whose state is painted through paintAuto.
        autoBtn = new Button();
        autoBtn.AddToClassList("tbtn");
        autoBtn.AddToClassList("tbtn-edged");
        autoBtn.style.height = 28;
        autoBtn.style.marginTop = 6;
        paintAuto = TickBoxButton.Decorate(autoBtn, "Auto PhotoPBR", theme);
        autoBtn.clicked += () =>
        {
            if (controller != null) controller.ToggleAutoPbr();
            Refresh();
        };
        body.Add(autoBtn);

        body.Add(SidebarSliderRow.Rule());

        // ---- SHAPE -------------------------------------------------------------------
        body.Add(SidebarSliderRow.Heading("SHAPE"));

        // Its lit state and the note below come from the controller in Refresh.
        cutBtn = MakeButton("Cut Stretched Triangles",
            "Leave out the triangles that smear across a depth edge, turning the sheet into cut-out flats floating at different depths. Judged at the current Height. Press Rebuild to apply.",
            () =>
            {
                if (controller != null) controller.ToggleCutStretched();
                Refresh();
            });
        body.Add(cutBtn);

        cutNote = Note("");
        body.Add(cutNote);

        body.Add(SidebarSliderRow.Rule());

        // ---- SAVE --------------------------------------------------------------------
        body.Add(SidebarSliderRow.Heading("SAVE"));

        // The enabled state of this button and the solid one is not set here or in Refresh; Update
        // polls CanSaveFace and CanSaveSolid each frame while open.
        faceBtn = MakeButton("Save Face", "Save just the distorted surface you can see, with the photo's own UV map. Nothing on screen changes", () =>
        {
            if (controller != null) controller.SaveFace();
        });
        body.Add(faceBtn);
        body.Add(Note("The single distorted surface - no back, no sides. The photo's own UV map is kept, so nothing is rebaked and your model, camera and paint layers are left alone."));

        solidBtn = MakeButton("Save Solid", "Close the sheet with a back plate and solid side walls, rebake the photo onto it, and save it", () =>
        {
            if (controller != null) controller.SaveSolid();
        });
        body.Add(solidBtn);
        body.Add(Note("Adds a back plate behind the deepest point, so the sides come out solid. The photo is rebaked onto the new UVs and you choose where to save it. Needs Cut Stretched off."));

        // The height settings sit with the rest of this column's PhotoMesh-specific controls.
        if (heightSettings != null) heightSettings.BuildInto(body);

        body.Add(SidebarSliderRow.Rule());

        // ---- IMAGE: step through the photos in the photo's own folder ----------------
        body.Add(SidebarSliderRow.Heading("IMAGE"));

        var imageRow = new VisualElement();
        imageRow.style.flexDirection = FlexDirection.Row;

        // Steps the folder by -1 or +1 through the controller; these handlers do not call Refresh
        // themselves.
        var prevBtn = MakeButton("<", "Previous photo in this folder (wraps around)", () =>
        {
            if (controller != null) controller.StepFolder(-1);
        });
        prevBtn.style.width = 36;
        imageRow.Add(prevBtn);

        // The name label fills the space between the two 36-pixel arrows, stays on one line, and
        // is cut with an ellipsis when too long.
        photoNameNote = Note("");
        photoNameNote.style.flexGrow = 1;
        photoNameNote.style.flexShrink = 1;
        photoNameNote.style.marginTop = 6;
        photoNameNote.style.marginLeft = 6;
        photoNameNote.style.marginRight = 6;
        photoNameNote.style.unityTextAlign = TextAnchor.MiddleCenter;
        photoNameNote.style.overflow = Overflow.Hidden;
        photoNameNote.style.textOverflow = TextOverflow.Ellipsis;
        photoNameNote.style.whiteSpace = WhiteSpace.NoWrap;
        imageRow.Add(photoNameNote);

        var nextBtn = MakeButton(">", "Next photo in this folder (wraps around)", () =>
        {
            if (controller != null) controller.StepFolder(+1);
        });
        nextBtn.style.width = 36;
        imageRow.Add(nextBtn);

        body.Add(imageRow);
        body.Add(Note("The arrows load the previous or next image in the same folder, with these settings and this height, and generate it. The bottom bar has the same arrows."));

        // The first Refresh fills the empty notes and button states that were created above.
        Refresh();
    }

    /// <summary>Lights a toggle button in the accent colour while its option is on.</summary>
    void SetLit(Button b, bool on)
    {
        if (b == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Without a theme, a fixed orange is used as the accent, and the border colour is left
        // unset.
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f);
        if (on)
        {
            b.AddToClassList("accent-vivid-fg");
            b.style.color = accent;
            b.style.borderTopWidth = 1f;
            b.style.borderRightWidth = 1f;
            b.style.borderBottomWidth = 1f;
            b.style.borderLeftWidth = 1f;
            if (theme != null) theme.SetBorderColor(b, accent);
        }
        else
        {
            b.RemoveFromClassList("accent-vivid-fg");
            b.style.color = Color.white;
            // StyleKeyword.Null removes the inline border values so the stylesheet's borders apply
            // again, while the text colour is set to white explicitly rather than cleared.
            b.style.borderTopWidth = StyleKeyword.Null;
            b.style.borderRightWidth = StyleKeyword.Null;
            b.style.borderBottomWidth = StyleKeyword.Null;
            b.style.borderLeftWidth = StyleKeyword.Null;
            b.style.borderTopColor = StyleKeyword.Null;
            b.style.borderRightColor = StyleKeyword.Null;
            b.style.borderBottomColor = StyleKeyword.Null;
            b.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    /// <summary>
    /// Notes wrap onto several lines and carry the tint-note class.
    /// </summary>
    static Label Note(string text)
    {
        var l = new Label(text);
        l.AddToClassList("tint-note");
        l.style.whiteSpace = WhiteSpace.Normal;
        l.style.marginTop = 4;
        return l;
    }

    /// <summary>
    /// Every button made here has the same classes, 28-pixel height and 6-pixel top margin, with
    /// onClick attached to its clicked event.
    /// </summary>
    Button MakeButton(string text, string tooltip, System.Action onClick)
    {
        var b = new Button();
        b.text = text;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 28;
        b.style.marginTop = 6;
        b.clicked += onClick;
        return b;
    }
}
