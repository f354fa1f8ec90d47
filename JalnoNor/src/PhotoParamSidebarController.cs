/*
 * Drives a UI Toolkit sidebar that edits the photo material's parameters through controls built
 * from PhotoParamSchema. Initialize must run first: it finds the sidebar, builds its contents once
 * and subscribes to the material's OnParametersChanged and OnApplied events. Control edits reach
 * the shared scheduler, and Update polls it each frame, calling RunPreview when Tick reports a due
 * re-run. RunPreview and ApplyFull either apply the photo or re-extract a layer's maps, at preview
 * or full size. They set the applying flag so HandleApplied can tell the panel's own runs from
 * outside ones, and Revert restores the snapshot taken in ShowCommon.
 */
using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The "PhotoPBR..." panel.
///
/// Every photo control re-runs the material from the photo at a preview size, so
/// you watch the controls work. Apply Full Quality runs it again at the photo's
/// real size, and Revert restores the values the panel opened with.
/// </summary>
public class PhotoParamSidebarController : MonoBehaviour
{
    /// <summary>
    /// Source of the parameters, photo, depth model and events; most methods return early when it
    /// is null.
    /// </summary>
    public PhotoMaterialController photoMaterial;
    public ModeController modeController;
    public PanelHeaderController panelHeader;
    public StatusBarController statusBar;
    public PhotoMaterialWindowController photoMaterialWindow;
    public PhotoDepthDownloader depthDownloader;

    /// <summary>
    /// Joined with each group's section to name its CollapsibleSection, and that name is also the
    /// key for the saved open or closed state. For example, a group with section "tone" gets the
    /// name "photo-param-tone".
    /// </summary>
    public string sectionKeyPrefix = "photo-param-";

    /// <summary>
    /// Master switch for live preview. Off means the panel only runs on
    /// Apply Full Quality.
    /// </summary>
    public bool livePreview = true;

    /// <summary>Trailing-edge coalescer for preview re-runs.</summary>
    public PhotoParamRerunScheduler scheduler = new PhotoParamRerunScheduler();

    /// <summary>
    /// One entry per editable schema row; Refresh points each one at the current parameter object.
    /// </summary>
    readonly List<PhotoParamControl> controls = new List<PhotoParamControl>();
    /// <summary>
    /// Value labels for rows that PhotoParamControl.Build turned down, keyed by row.Path().
    /// </summary>
    readonly Dictionary<string, Label> readOnlyLabels = new Dictionary<string, Label>();

    UIDocument uiDocument;
    VisualElement sidebar;
    ScrollView body;

    Label noPhotoBanner;
    Label proxyBanner;
    Label depthNote;
    Button depthDownloadBtn;
    /// <summary>
    /// The busy state seen by the last RefreshDepthNote, so Update refreshes once more on the frame
    /// after a download or verification ends and the note shows the outcome.
    /// </summary>
    bool depthWasBusy;

    Button applyBtn;
    Button revertBtn;

    /// <summary>
    /// Build runs its body only once, and Refresh does nothing until it has.
    /// </summary>
    bool built;
    /// <summary>
    /// Keeps a repeated Initialize from adding the handlers twice; OnDestroy removes them and
    /// clears it.
    /// </summary>
    bool subscribed;
    /// <summary>
    /// Mirrors visibility; Update and RunPreview do nothing while it is false.
    /// </summary>
    bool open;

    // The panel's own snapshot, taken when it opened, for Revert.
    PhotoParams entryParams;

    // True once the panel's own run has made the photo layer. Until then a run
    // borrows CreateNewLayer for the duration of the call.
    bool previewLayerEstablished;
    /// <summary>
    /// True only while a run has forced createNewLayer. If OnApplied fires during that run,
    /// HandleApplied turns it into previewLayerEstablished. If it does not, the finally block
    /// clears it, and the next run borrows again.
    /// </summary>
    bool borrowedLayerCreate;

    // Set around the re-run so HandleApplied can tell the panel's own work apart
    // from the user choosing a photo somewhere else.
    bool applying;

    // Set when the panel was opened against a layer's extract step.
    bool extractMode;
    /// <summary>
    /// Read only while extractMode is true.
    /// </summary>
    int extractLayerIndex;

    public bool IsOpen() => open;

    // -- lifecycle -----------------------------------------------------------

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // An early return leaves sidebar null, which makes Show, Hide and the rest of the panel do
        // nothing.
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        VisualElement root = uiDocument.rootVisualElement;
        sidebar = root.Q<VisualElement>("photo-params-sidebar");
        body = root.Q<ScrollView>("photo-params-sidebar-body");
        if (sidebar == null || body == null)
        {
            Debug.LogWarning("[PhotoParamSidebar] #photo-params-sidebar is missing from PaintTool.uxml.");
            return;
        }

        if (panelHeader != null)
        {
            panelHeader.BuildHeader(root, new PanelHeaderController.HeaderInfo
            {
                placeholder = "photo-params-header",
                icon = "flask",
                title = "PhotoPBR",
                sub = "Every photo tunable",
            });
        }

        // Builds the contents before the handlers are attached, so Refresh has controls to update
        // when an event arrives.
        Build();
        SetVisible(false);

        if (photoMaterial != null && !subscribed)
        {
            photoMaterial.OnParametersChanged += Refresh;
            photoMaterial.OnApplied += HandleApplied;
            subscribed = true;
        }
    }

    void OnDestroy()
    {
        if (photoMaterial != null && subscribed)
        {
            photoMaterial.OnParametersChanged -= Refresh;
            photoMaterial.OnApplied -= HandleApplied;
            subscribed = false;
        }
    }

    void Update()
    {
        if (!open)
        {
            return;
        }

        // The download's progress is polled rather than subscribed to.
        if (depthDownloader != null)
        {
            // Keeps polling while the download or verification is busy, and for one frame
            // afterwards through depthWasBusy, which RefreshDepthNote resets.
            if (depthWasBusy || depthDownloader.isDownloading || depthDownloader.isVerifying)
            {
                RefreshDepthNote();
            }
        }

        if (scheduler == null)
        {
            return;
        }

        if (!livePreview)
        {
            scheduler.CancelPending();    // e.g. the preference was switched off mid-edit.
            return;
        }

        // Uses unscaled time, so the coalescing delay is not affected by Time.timeScale.
        if (scheduler.Tick(Time.unscaledTime))
        {
            RunPreview();
        }
    }

    // -- public surface ------------------------------------------------------

    public void Show()
    {
        // Clears any extract mode left by a previous ShowForLayerExtract.
        extractMode = false;
        ShowCommon();
    }

    /// <summary>
    /// Open against a layer's extract step: previews and Apply Full Quality
    /// re-extract the PBR maps from that layer instead of applying the photo.
    /// </summary>
    public void ShowForLayerExtract(int layerIndex)
    {
        extractMode = true;
        extractLayerIndex = layerIndex;
        ShowCommon();
    }

    void ShowCommon()
    {
        if (sidebar == null)
        {
            return;
        }

        // Saves a Clone rather than the live reference, and stays null when there are no
        // parameters, which makes Revert a no-op.
        entryParams = photoMaterial != null && photoMaterial.parameters != null
            ? photoMaterial.parameters.Clone() : null;
        // Each opening starts over, so the first run after it borrows createNewLayer again.
        previewLayerEstablished = false;

        // Brings the controls and banners up to date before the panel becomes visible.
        Refresh();
        SetVisible(true);

        if (modeController != null)
        {
            modeController.SetPhotoParamsOpen(true);
        }
    }

    public void Hide()
    {
        if (sidebar == null)
        {
            return;
        }

        if (scheduler != null)
        {
            scheduler.Cancel();           // no re-run after the panel is shut.
        }
        SetVisible(false);

        if (modeController != null)
        {
            modeController.SetPhotoParamsOpen(false);
        }
    }

    public void Toggle()
    {
        // Toggle always opens in photo mode, never in extract mode.
        if (IsOpen())
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    public void SetVisible(bool visible)
    {
        // Set before the sidebar check, so IsOpen follows the request even when no sidebar was
        // found.
        open = visible;
        if (!visible && scheduler != null)
        {
            scheduler.Cancel();
        }
        if (sidebar == null)
        {
            return;
        }
        sidebar.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // -- preview and apply ---------------------------------------------------

    void RunPreview()
    {
        if (photoMaterial == null || !open)
        {
            return;
        }

        // Extract mode: the sliders steer the extracted maps in place rather
        // than applying the photo to a new layer.
        if (extractMode)
        {
            // Raised so that an OnApplied fired during the extract only refreshes the banners.
            applying = true;
            try
            {
                photoMaterial.ExtractPbrFromLayer(extractLayerIndex, proxy: true);
            }
            catch (Exception e)
            {
                // Failures are reported and logged but not rethrown, and the finally block still
                // clears applying.
                Report("PBR extract preview failed: " + e.Message, warn: true);
                Debug.LogException(e);
            }
            finally
            {
                applying = false;
            }
            RefreshBanners();
            return;
        }

        if (photoMaterial.sourcePhoto == null)
        {
            Report("No photo loaded - press PhotoPBR... at the top of this panel and choose one.", warn: true);
            return;
        }

        applying = true;
        // Saved before the try block so the finally block can restore it even when ApplyPhoto
        // throws.
        bool priorCreate = photoMaterial.createNewLayer;
        try
        {
            if (!previewLayerEstablished)
            {
                // The first run is also what makes the photo layer; the mode's
                // own CreateNewLayer setting is restored afterwards.
                photoMaterial.createNewLayer = true;
                borrowedLayerCreate = true;
            }

            // true selects the preview-size run, the counterpart of the full-size false in
            // ApplyFull.
            photoMaterial.ApplyPhoto(true);
        }
        catch (Exception e)
        {
            Report("Photo preview failed: " + e.Message, warn: true);
            Debug.LogException(e);
        }
        finally
        {
            photoMaterial.createNewLayer = priorCreate;
            // Cleared regardless of the outcome. If HandleApplied did not see it,
            // previewLayerEstablished stays false.
            borrowedLayerCreate = false;
            applying = false;
        }
        // Refreshes even after a failure, so the proxy banner reflects what the material last
        // recorded.
        RefreshBanners();
    }

    void ApplyFull()
    {
        if (photoMaterial == null)
        {
            return;
        }

        // Same gate as RunPreview's: extract mode re-extracts at full quality,
        // and "needs a photo" is the wrong wall to hit inside it.
        if (extractMode)
        {
            // Unlike RunPreview, this ignores open and livePreview, since the button itself asks
            // for the run.
            applying = true;
            try
            {
                photoMaterial.ExtractPbrFromLayer(extractLayerIndex, proxy: false);
            }
            catch (Exception e)
            {
                Report("PBR extract failed: " + e.Message, warn: true);
                Debug.LogException(e);
            }
            finally
            {
                applying = false;
            }
            RefreshBanners();
            return;
        }

        if (photoMaterial.sourcePhoto == null)
        {
            Report("Choose a photo first - PhotoPBR... at the top of this panel.", warn: true);
            return;
        }

        applying = true;
        bool priorCreate = photoMaterial.createNewLayer;
        try
        {
            // Shares the preview's layer flag, so if no preview has made the layer yet, the
            // full-quality run makes it.
            if (!previewLayerEstablished)
            {
                photoMaterial.createNewLayer = true;
                borrowedLayerCreate = true;
            }

            // preview:false is the full-size apply.
            photoMaterial.ApplyPhoto(false);
        }
        catch (Exception e)
        {
            Report("Photo apply failed: " + e.Message, warn: true);
            Debug.LogException(e);
        }
        finally
        {
            photoMaterial.createNewLayer = priorCreate;
            borrowedLayerCreate = false;
            applying = false;
        }
        RefreshBanners();
    }

    void Revert()
    {
        if (photoMaterial == null || entryParams == null)
        {
            return;
        }

        // Hands the material a Clone instead of entryParams itself, so Revert can be pressed more
        // than once.
        photoMaterial.parameters = entryParams.Clone();
        // The controls keep the old parameter object until Refresh re-targets them, and Refresh is
        // subscribed to OnParametersChanged.
        photoMaterial.RaiseParametersChanged();

        // With live preview off, only the values go back, and the material keeps its last run
        // until Apply Full Quality.
        if (livePreview)
        {
            RunPreview();            // put the preview back too, rather than leaving the sliders lying about it.
        }
        Report("Reverted to the settings this panel opened with.", warn: false);
    }

    void HandleApplied()
    {
        // Reaching here while a run holds the borrowed flag means that run produced the layer, so
        // later runs keep createNewLayer as the mode set it.
        if (borrowedLayerCreate)
        {
            previewLayerEstablished = true;
            borrowedLayerCreate = false;
        }

        // The panel's own runs land here too; they only refresh the banners,
        // so the sliders are not reset mid-drag.
        if (applying)
        {
            RefreshBanners();
            return;
        }

        // An apply from elsewhere may have replaced the parameters, so every control is
        // re-targeted and re-read.
        Refresh();
    }

    // -- construction --------------------------------------------------------

    void Build()
    {
        if (built || body == null)
        {
            return;
        }
        built = true;

        // Empties the body and both collections before the schema is laid out again.
        body.Clear();
        controls.Clear();
        readOnlyLabels.Clear();

        BuildTopMatter();

        // Each schema group becomes one collapsible section, placed below the top matter.
        PhotoParamGroup[] groups = PhotoParamSchema.Groups();
        for (int i = 0; i < groups.Length; i++)
        {
            body.Add(BuildGroup(groups[i]));
        }
    }

    /// <summary>
    /// The banners and buttons that say what is about to happen, placed at the top of the panel.
    /// </summary>
    void BuildTopMatter()
    {
        // Starts hidden; RefreshNoPhotoBanner shows it when the material has no source photo.
        noPhotoBanner = new Label("NO PHOTO LOADED. Every control below will move and change nothing until you choose one - Choose Photo... on the PhotoPBR tool's top bar.");
        noPhotoBanner.AddToClassList("tint-note");
        noPhotoBanner.style.whiteSpace = WhiteSpace.Normal;
        noPhotoBanner.style.marginTop = 6f;
        noPhotoBanner.style.marginBottom = 2f;
        noPhotoBanner.style.display = DisplayStyle.None;
        body.Add(noPhotoBanner);

        applyBtn = new Button(ApplyFull) { text = "Apply Full Quality" };
        applyBtn.tooltip = "Re-run at the photo's real size. Everything else in this panel is a preview";
        applyBtn.AddToClassList("mesh-btn-row");
        body.Add(applyBtn);

        revertBtn = new Button(Revert) { text = "Revert" };
        revertBtn.tooltip = "Put every value back to what it was when this panel opened";
        revertBtn.AddToClassList("mesh-btn-row");
        body.Add(revertBtn);

        proxyBanner = new Label("");
        proxyBanner.AddToClassList("tint-note");
        proxyBanner.style.whiteSpace = WhiteSpace.Normal;
        proxyBanner.style.marginTop = 6f;
        proxyBanner.style.display = DisplayStyle.None;
        body.Add(proxyBanner);

        depthNote = new Label("");
        depthNote.AddToClassList("tint-note");
        depthNote.style.whiteSpace = WhiteSpace.Normal;
        depthNote.style.marginTop = 6f;
        body.Add(depthNote);

        // Its label and visibility are set by RefreshDepthNote, and one button both starts and
        // cancels the download.
        depthDownloadBtn = new Button(DownloadOrCancelDepth);
        depthDownloadBtn.AddToClassList("mesh-btn-row");
        depthDownloadBtn.tooltip = "Download the depth model once; object photos are then measured for real shape";
        depthDownloadBtn.style.display = DisplayStyle.None;
        body.Add(depthDownloadBtn);

        var hint = new Label("Sliders re-run the preview when you LET GO, not while you drag. The first preview makes its own layer and keeps re-using it, so deleting that layer undoes everything this panel did.");
        hint.AddToClassList("tint-note");
        hint.style.whiteSpace = WhiteSpace.Normal;
        hint.style.marginTop = 6f;
        hint.style.marginBottom = 4f;
        body.Add(hint);
    }

    CollapsibleSection BuildGroup(PhotoParamGroup group)
    {
        var section = new CollapsibleSection(group.title);
        section.name = sectionKeyPrefix + group.section;

        if (!string.IsNullOrEmpty(group.blurb))
        {
            var note = new Label(group.blurb);
            note.AddToClassList("tint-note");
            note.style.whiteSpace = WhiteSpace.Normal;
            section.Content.Add(note);
        }

        // Groups whose controls cost a model inference are deferred to an explicit button.
        if (group.expensiveOnChange)
        {
            // Shown only for groups flagged expensiveOnChange, alongside the Update Depth button
            // added after their rows.
            var note = new Label("These two cost a model inference, which a preview size does not make cheaper - so they wait for the button below rather than re-running when you let go.");
            note.AddToClassList("tint-note");
            note.style.whiteSpace = WhiteSpace.Normal;
            section.Content.Add(note);
        }

        for (int i = 0; i < group.rows.Length; i++)
        {
            // expensiveOnChange is passed through as the control's deferred flag.
            section.Content.Add(BuildRow(group.rows[i], group.expensiveOnChange));
        }

        if (group.expensiveOnChange)
        {
            // Calls RunPreview directly, bypassing the scheduler's delay; with live preview off it
            // only posts a status message.
            var update = new Button(() => { if (livePreview) { RunPreview(); } else { Report("Live preview is off - press Apply Full Quality.", warn: false); } });
            update.text = "Update Depth";
            update.tooltip = "Re-run with the depth settings above. This is the slow one";
            update.AddToClassList("mesh-btn-row");
            section.Content.Add(update);
        }

        // The preference stores "open", with group.openByDefault as the fallback, so it is negated
        // into SetCollapsed; the toggle handler saves the inverse of nowCollapsed.
        section.SetCollapsed(!UserPreferences.GetSectionOpen(section.name, group.openByDefault));
        section.OnUserToggled += nowCollapsed => UserPreferences.SaveSectionOpen(section.name, !nowCollapsed);
        return section;
    }

    VisualElement BuildRow(PhotoParamRow row, bool deferred)
    {
        // May be null here; Refresh supplies the real target later through SetTarget.
        PhotoParams target = photoMaterial != null ? photoMaterial.parameters : null;

        // A null result marks a computed, read-only row, which gets a plain label block below.
        PhotoParamControl control = PhotoParamControl.Build(row, target, scheduler, deferred, null);
        if (control != null)
        {
            controls.Add(control);
            return control.root;
        }

        // Computed readouts only.
        var block = new VisualElement();
        block.AddToClassList("slider-row");
        var head = new VisualElement();
        head.AddToClassList("slider-head");
        block.Add(head);
        var label = new Label(row.label);
        label.AddToClassList("slider-label");
        head.Add(label);
        var value = new Label("-");
        value.AddToClassList("slider-value");
        head.Add(value);
        // Keyed by path, so rows that share a path keep only the last label.
        readOnlyLabels[row.Path()] = value;
        if (!string.IsNullOrEmpty(row.help))
        {
            var help = new Label(row.help);
            help.AddToClassList("tint-note");
            help.style.whiteSpace = WhiteSpace.Normal;
            block.Add(help);
        }
        return block;
    }

    // -- refresh -------------------------------------------------------------

    public void Refresh()
    {
        if (!built)
        {
            return;
        }

        PhotoParams target = photoMaterial != null ? photoMaterial.parameters : null;

        for (int i = 0; i < controls.Count; i++)
        {
            if (controls[i] != null)
            {
                controls[i].SetTarget(target);
                controls[i].Refresh();
            }
        }

        // Walks every schema row, but only rows with a stored label are updated; "-" stands in
        // when there are no parameters.
        PhotoParamRow[] readOnly = PhotoParamSchema.AllRows();
        for (int i = 0; i < readOnly.Length; i++)
        {
            Label label;
            if (readOnlyLabels.TryGetValue(readOnly[i].Path(), out label) && label != null)
            {
                label.text = target == null
                    ? "-" : PhotoParamAccess.Describe(target, readOnly[i].section, readOnly[i].field);
            }
        }

        RefreshBanners();
    }

    void RefreshBanners()
    {
        RefreshNoPhotoBanner();
        RefreshProxyBanner();
        RefreshDepthNote();
    }

    void RefreshNoPhotoBanner()
    {
        if (noPhotoBanner == null)
        {
            return;
        }

        // Drives both the banner and the buttons from the same test.
        bool hasPhoto = photoMaterial != null && photoMaterial.sourcePhoto != null;
        noPhotoBanner.style.display = hasPhoto ? DisplayStyle.None : DisplayStyle.Flex;

        if (applyBtn != null)
        {
            // Apply and Revert are disabled with no photo, except in extract mode, where ApplyFull
            // itself does not need one.
            applyBtn.SetEnabled(hasPhoto || extractMode);
        }
        if (revertBtn != null)
        {
            revertBtn.SetEnabled(hasPhoto || extractMode);
        }
    }

    /// <summary>Says which image the material actually holds, so a preview never passes for a full-quality result.</summary>
    void RefreshProxyBanner()
    {
        if (proxyBanner == null)
        {
            return;
        }

        if (photoMaterial == null || !photoMaterial.lastRunWasProxy)
        {
            proxyBanner.style.display = DisplayStyle.None;
            return;
        }

        // For example, a preview size of 1024 and a 4000×3000 photo give "PREVIEW at 1024 (source
        // 4000)", using the longer side.
        int proxy = photoMaterial.livePreviewMaxSize;
        string source = photoMaterial.sourcePhoto != null
            ? Mathf.Max(photoMaterial.sourcePhoto.width, photoMaterial.sourcePhoto.height).ToString()
            : "the photo";

        proxyBanner.text = "PREVIEW at " + proxy + " (source " + source +
            "). Every radius below is in PIXELS, so these values will read differently at full size. " +
            "Press Apply Full Quality when it looks right.";
        proxyBanner.style.display = DisplayStyle.Flex;
    }

    void DownloadOrCancelDepth()
    {
        if (depthDownloader == null)
        {
            return;
        }

        // The same button cancels while a download runs and starts one otherwise.
        if (depthDownloader.isDownloading)
        {
            depthDownloader.CancelDownload();
        }
        else
        {
            depthDownloader.StartDownload();
        }
        RefreshDepthNote();
    }

    void RefreshDepthNote()
    {
        if (depthNote == null)
        {
            return;
        }

        PhotoDepthModel model = photoMaterial != null ? photoMaterial.depthModel : null;
        bool busy = depthDownloader != null && (depthDownloader.isDownloading || depthDownloader.isVerifying);
        // Recorded on every call, so Update's one-extra-refresh check sees the latest state.
        depthWasBusy = busy;

        // A model that is not loaded yet is loaded here rather than reported as missing.
        if (model != null && !model.IsAvailable() && !busy)
        {
            model.EnsureLoaded(null);
        }

        bool available = model != null && model.IsAvailable();

        if (depthDownloadBtn != null)
        {
            // Offered whenever a downloader exists and the model is unavailable; the button is
            // disabled during verification, but can still cancel during a download.
            bool offerDownload = depthDownloader != null && !available;
            depthDownloadBtn.style.display = offerDownload ? DisplayStyle.Flex : DisplayStyle.None;
            if (offerDownload)
            {
                depthDownloadBtn.text = depthDownloader.isDownloading
                    ? "Cancel Download" : "Download Depth Model (" + depthDownloader.SizeText() + ")";
                depthDownloadBtn.SetEnabled(!depthDownloader.isVerifying);
            }
        }

        // While busy, only the progress text is shown, and the usual status is skipped.
        if (busy)
        {
            depthNote.text = depthDownloader.ProgressText();
            depthNote.style.display = DisplayStyle.Flex;
            return;
        }

        string status = photoMaterial != null ? photoMaterial.DepthStatusText() : null;
        if (!available && depthDownloader != null && depthDownloader.lastError.Length > 0)
        {
            // For example, a lastError of "E" with the status "S" shows "E S".
            status = depthDownloader.lastError + " " + status;
        }

        // With no status text and nothing to show, the note is hidden entirely.
        if (string.IsNullOrEmpty(status))
        {
            depthNote.style.display = DisplayStyle.None;
            return;
        }
        depthNote.text = status;
        depthNote.style.display = DisplayStyle.Flex;
    }

    void Report(string message, bool warn)
    {
        // With a status bar, every message goes there. Without one, only warnings reach the log
        // and other messages are dropped.
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
            return;
        }
        if (warn)
        {
            Debug.LogWarning("[PhotoParamSidebar] " + message);
        }
    }
}
