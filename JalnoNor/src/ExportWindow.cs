/*
 * Runs a draggable export dialog that lives in a UI Toolkit overlay. It seeds an export plan from
 * saved preferences, a texture export link and the imported model's path, then hands that plan to
 * the runner, or to the icon exporter when an icon is loaded. Initialize builds the window hidden,
 * and each Open reseeds the plan and syncs every section. Refresh is triggered from Update
 * whenever the runner's busy state changes, and it recomputes the auto-picked file name and the
 * button state. The auto* fields are shared between SeedSafeDefault and Refresh, so an automatic
 * name keeps tracking only until the user edits the stem or folder.
 */
using System.Collections.Generic;
using JalnoNor.Export;
using UnityEngine;
using UnityEngine.UIElements;

public class ExportWindow : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public StatusBarController statusBar;
    public ExportPlanRunner runner;
    public LayeredTextureExporter layeredExporter;
    public PbrExporter pbrExporter;
    public SharedTextureMerger sharedMerger;
    public AppManager appManager;
    public ModelImporter modelImporter;
    public TextureExportLink exportLink;
    public PaintEngine paintEngine;
    public MeasureState measureState;
    public ProjectManager projectManager;
    public SkyboxController skyboxController;
    public SkyboxExporter skyboxExporter;
    public RobloxAvatarController robloxAvatar;
    public RobloxExportDialogController robloxExportDialog;
    public RobloxR15AvatarController r15Avatar;
    public RobloxR15ExportDialogController r15ExportDialog;
    public PolytoriaAvatarController polytoriaAvatar;
    public PolytoriaClothingExporter polytoriaExporter;
    public PbrDecalExporter pbrDecalExporter;
    public WebExporter webExporter;
    public IconBuilderController iconController;
    public IconExporter iconExporter;

    /// <summary>
    /// The stem, folder and source path last chosen automatically. An empty autoStem means no
    /// automatic name is being tracked.
    /// </summary>
    public string autoStem = "";
    public string autoFolder = "";
    public string autoSource = "";

    public bool open;

    public Color textColor = new Color(0.86f, 0.88f, 0.93f, 1f);
    public Color textDimColor = new Color(0.62f, 0.65f, 0.72f, 1f);
    public float windowWidth = 560f;

    public ExportPlan plan = new ExportPlan();
    /// <summary>
    /// Holds -1 whenever no header drag is in progress.
    /// </summary>
    int dragPointerId = -1;
    /// <summary>
    /// Stays true until CenterWindow succeeds once the layout has real sizes.
    /// </summary>
    bool wantCenter = true;

    /// <summary>
    /// Holds the folder last taken from FolderRouter.Stated. It is cleared when none is stated or
    /// when the safe default or restored user values override it.
    /// </summary>
    public string statedFolder = "";

    VisualElement appRoot;
    VisualElement host;
    VisualElement window;
    VisualElement header;
    Button closeBox;
    ScrollView body;
    ExportWindowFooter footer;
    Button exportBtn;
    ExportWindowMeshSection meshSection;
    ExportWindowTextureSection textureSection;
    ExportWindowDestination destination;
    ExportWindowSpecialSection specialSection;
    Label iconNote;
    bool dragging;
    bool userMoved;
    bool built;
    /// <summary>
    /// Records the busy state the export button last showed, so Update refreshes only on
    /// transitions.
    /// </summary>
    bool shownRunning;

    public static readonly Color ForkGreen = new Color(0.20392157f, 0.8784314f, 0.40784314f, 1f);

    /// <summary>
    /// Does nothing without a document. The plan is seeded before BuildWindow, and the window
    /// starts hidden.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null || doc.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when there is no "app" element, and the overlay host
        // falls back to appRoot.
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;

        SeedPlanFromPreferences();
        BuildWindow();
        // Registered in the trickle-down phase so Escape reaches this handler before child
        // elements handle it.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        SetOpen(false);
    }

    void SeedPlanFromPreferences()
    {
        plan.format = TextureExportFormatSetting.Current();
        plan.naming = NamingConventionCatalog.FromInt(
            UserPreferences.GetExportNaming((int)NamingConventionCatalog.Default));
        // Always starts false, unlike the other flags, which come from stored preferences.
        plan.includeSceneRig = false;
        plan.useOriginalScale = UserPreferences.GetExportOriginalScale(true);
        plan.useOriginalOrientation = UserPreferences.GetExportOriginalOrientation(true);
        plan.embedTextures = UserPreferences.GetExportEmbedTextures(true);
        plan.weldPoints = UserPreferences.GetExportWeldPoints(true);
        plan.sharedTexture = UserPreferences.GetExportSharedTexture(false);
        SeedFromLink();
    }

    /// <summary>
    /// With a link target, folder, stem, submesh, merge and format come from the link. An empty
    /// folder is then filled from the last export folder, and the stem falls back to the model
    /// name.
    /// </summary>
    void SeedFromLink()
    {
        if (exportLink != null && exportLink.HasTarget())
        {
            plan.folder = exportLink.folder;
            plan.stem = exportLink.stem;
            plan.allSubmeshes = exportLink.allSubmeshes;
            plan.merge = exportLink.merge;
            plan.format = exportLink.format;
            plan.keepLink = true;
        }
        else plan.format = TextureExportFormatSetting.Current();
        if (string.IsNullOrEmpty(plan.folder))
        {
            string last = FolderRouter.AsFolder(UserPreferences.GetExportWindowFolder());
            if (!string.IsNullOrEmpty(last)) plan.folder = last;
        }
        // Runs after the link and last-used folder, so a stated folder for the current purpose
        // replaces both.
        ApplyStatedFolder();
        if (string.IsNullOrEmpty(plan.stem)) plan.stem = ModelName();
    }

    public FolderPurpose DestinationPurpose()
    {
        // Icon exports and any plan that writes textures use the texture purpose. Only plans with
        // exportTextures off route to the model folder.
        if (IconActive()) return FolderPurpose.ExportTexture;
        if (!plan.exportTextures) return FolderPurpose.ExportModel;
        return FolderPurpose.ExportTexture;
    }

    /// <summary>
    /// Returns true only when a stated folder replaced a different plan.folder. When nothing is
    /// stated, plan.folder is left untouched.
    /// </summary>
    public bool ApplyStatedFolder()
    {
        string want = FolderRouter.Stated(DestinationPurpose());
        if (string.IsNullOrEmpty(want))
        {
            statedFolder = "";
            return false;
        }
        bool changed = plan.folder != want;
        plan.folder = want;
        statedFolder = want;
        return changed;
    }

    public void Open()
    {
        if (window == null) return;
        // The check is skipped when paintEngine is unassigned.
        if (paintEngine != null && !paintEngine.isPainting)
        {
            Report("Load a model first - there is nothing to export yet.");
            return;
        }
        // Captured before SeedFromLink overwrites them, so SeedSafeDefault can restore names the
        // user typed earlier.
        string prevFolder = plan.folder;
        string prevStem = plan.stem;
        SeedFromLink();
        SeedSafeDefault(prevFolder, prevStem);
        // Icon exports never keep the texture link.
        if (IconActive()) plan.keepLink = false;
        if (meshSection != null) meshSection.Sync();
        if (textureSection != null) textureSection.Sync();
        if (destination != null) destination.Sync();
        if (specialSection != null) specialSection.Sync();
        SyncIconMode();
        SetOpen(true);
        window.BringToFront();
        CenterWindow();
        Refresh();
    }

    public void Close()
    {
        SetOpen(false);
    }

    public void Toggle()
    {
        if (open) Close(); else Open();
    }

    public bool IsOpen()
    {
        return open;
    }

    /// <summary>
    /// The open flag is updated even when the window does not exist yet.
    /// </summary>
    void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void OnDestroy()
    {
        // Unregisters with the same trickle-down phase used in Initialize, since a different phase
        // would not remove the callback.
        if (appRoot != null) appRoot.UnregisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        if (textureSection != null && textureSection.namingDropdown != null) textureSection.namingDropdown.ClosePopup();
        if (window != null) window.RemoveFromHierarchy();
    }

    void BuildWindow()
    {
        // Removes any earlier window so repeated builds do not stack copies in the host.
        if (window != null) window.RemoveFromHierarchy();
        window = new VisualElement();
        window.name = "export-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = windowWidth;
        window.style.maxHeight = Length.Percent(92f);
        window.style.display = DisplayStyle.None;
        window.style.borderTopWidth = window.style.borderBottomWidth = 2f;
        window.style.borderLeftWidth = window.style.borderRightWidth = 2f;
        window.style.borderTopColor = window.style.borderBottomColor = ForkGreen;
        window.style.borderLeftColor = window.style.borderRightColor = ForkGreen;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        closeBox = WindowChromeButtons.CreateCloseButton(Close, "Close without exporting");
        header.Add(closeBox);
        Label title = new Label("Export");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        VisualElement headerSpacer = new VisualElement();
        headerSpacer.AddToClassList("spacer");
        headerSpacer.pickingMode = PickingMode.Ignore;
        header.Add(headerSpacer);
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp, TrickleDown.NoTrickleDown);
        window.Add(header);

        body = new ScrollView(ScrollViewMode.Vertical);
        body.style.flexGrow = 1f;
        body.style.minHeight = 200f;
        body.style.maxHeight = 620f;
        window.Add(body);

        iconNote = new Label("");
        iconNote.style.marginLeft = 12f;
        iconNote.style.marginRight = 12f;
        iconNote.style.marginTop = 10f;
        iconNote.style.marginBottom = 4f;
        iconNote.style.fontSize = 11f;
        iconNote.style.color = textColor;
        iconNote.style.whiteSpace = WhiteSpace.Normal;
        iconNote.style.display = DisplayStyle.None;
        body.Add(iconNote);
        // Sections are added in this order, so they appear below the icon note in the same order.
        meshSection = new ExportWindowMeshSection();
        meshSection.Build(body, this);
        textureSection = new ExportWindowTextureSection();
        textureSection.Build(body, this);
        destination = new ExportWindowDestination();
        destination.Build(body, this);
        specialSection = new ExportWindowSpecialSection();
        specialSection.Build(body, this);

        footer = new ExportWindowFooter();
        footer.Build(window, this, OnExport);
        exportBtn = footer.exportBtn;

        // Layout sizes are NaN or zero before the first layout pass. This keeps retrying centering
        // on geometry changes until one attempt clears wantCenter.
        window.RegisterCallback<GeometryChangedEvent>(evt => { if (wantCenter) CenterWindow(); });

        if (host != null) host.Add(window);
        built = true;
    }

    void Update()
    {
        if (!built) return;
        // Refreshing only when isRunning flips means, for example, that a run start shows
        // "Exporting..." once, and its end re-enables the button.
        bool running = runner != null && runner.isRunning;
        if (running != shownRunning) Refresh();
    }

    public void Refresh()
    {
        if (!built) return;

        // Evaluated before ApplyStatedFolder may change plan.folder, so a program-picked stem
        // keeps being re-picked for the new folder.
        bool autoInEffect = AutoNameTracking();
        // Reapplies the stated folder only while plan.folder still equals it, so a folder the user
        // browsed to elsewhere is kept. A changed purpose can switch it, for example when textures
        // are toggled off.
        if (!string.IsNullOrEmpty(statedFolder) && plan.folder == statedFolder && ApplyStatedFolder())
            if (destination != null) destination.Sync();

        if (autoInEffect && (runner == null || !runner.isRunning) && SafeDefaultApplies())
        {
            autoFolder = plan.folder;
            // Re-picks a stem whose planned files do not yet exist in the current folder. The
            // folder and stem are then recorded as automatic again.
            string pick = PickSafeStem(SourceStem(), plan.folder);
            if (pick != plan.stem) { plan.stem = pick; if (destination != null) destination.Sync(); }
            autoStem = plan.stem;
        }

        if (destination != null) destination.RefreshFiles();
        if (textureSection != null) textureSection.RefreshWritesLine();

        int count = destination != null ? destination.FileCount() : 0;
        bool hasFolder = !string.IsNullOrEmpty(plan.folder);
        // Icon mode only needs at least one listed file, while normal mode also needs the plan to
        // write something. While busy, the button is always disabled.
        bool hasWork = IconActive() ? count > 0 : (count > 0 && plan.WritesAnything());
        bool busy = runner != null && runner.isRunning;
        shownRunning = busy;
        if (busy) hasWork = false;

        if (exportBtn != null)
        {
            // "Export..." signals that OnExport will open the folder browser first, because no
            // folder is set.
            exportBtn.text = busy ? "Exporting..." : (hasFolder ? "Export" : "Export...");
            exportBtn.SetEnabled(hasWork);
            exportBtn.style.opacity = hasWork ? 1f : 0.45f;
        }

        if (footer != null)
            footer.Refresh(destination != null ? destination.LastFiles() : null, hasFolder);
    }

    public bool HasProjectFile()
    {
        if (projectManager == null) projectManager = FindObjectOfType<ProjectManager>(true);
        return projectManager != null && !string.IsNullOrEmpty(projectManager.currentProjectFilePath);
    }

    /// <summary>
    /// The automatic safe name applies only to a loose model: not in icon mode, with no link target
    /// and with no saved project file.
    /// </summary>
    public bool SafeDefaultApplies()
    {
        if (IconActive()) return false;
        if (exportLink != null && exportLink.HasTarget()) return false;
        return !HasProjectFile();
    }

    public string SourcePath()
    {
        if (modelImporter == null || string.IsNullOrEmpty(modelImporter.currentFilePath)) return "";
        return modelImporter.currentFilePath;
    }

    /// <summary>
    /// For example, ".../chair.fbx" gives "chair". With no source path it gives ModelName, which
    /// falls back to "Texture".
    /// </summary>
    public string SourceStem()
    {
        string path = SourcePath();
        string file = string.IsNullOrEmpty(path) ? "" : System.IO.Path.GetFileNameWithoutExtension(path);
        return string.IsNullOrEmpty(file) ? ModelName() : file;
    }

    public bool AutoNameTracking()
    {
        // True only while both stem and folder still equal the automatically chosen pair.
        return !string.IsNullOrEmpty(autoStem) && plan.stem == autoStem && plan.folder == autoFolder;
    }

    /// <summary>
    /// Handles three cases. When the safe default does not apply, tracking is cleared. When the
    /// same source was tracked but the user had edited the name, the user's folder and stem are
    /// restored. Otherwise the folder is derived from the source path and a free stem is picked.
    /// </summary>
    void SeedSafeDefault(string prevFolder, string prevStem)
    {
        if (!SafeDefaultApplies()) { autoStem = ""; autoFolder = ""; autoSource = ""; return; }

        string path = SourcePath();
        bool trackedSource = !string.IsNullOrEmpty(autoStem) && path == autoSource;
        bool mineStill = trackedSource && prevStem == autoStem && prevFolder == autoFolder;
        if (trackedSource && !mineStill)
        {
            if (!string.IsNullOrEmpty(prevFolder)) plan.folder = prevFolder;
            if (!string.IsNullOrEmpty(prevStem)) plan.stem = prevStem;
            // Clearing this stops Refresh from reapplying a stated folder over the restored user
            // folder.
            statedFolder = "";
            return;
        }

        string folder = ExportSafeName.SourceFolder(path);
        if (!string.IsNullOrEmpty(folder)) { plan.folder = folder; statedFolder = ""; }
        plan.stem = PickSafeStem(SourceStem(), plan.folder);
        autoStem = plan.stem;
        autoFolder = plan.folder;
        autoSource = path;
    }

    /// <summary>
    /// Splits the stem into a base and a version. It then tries candidates from that version up to
    /// 999 and returns the first one whose planned files are all absent. Without a folder it
    /// returns the first candidate. If every try exists, or the parsed version is above 999, it
    /// returns the last candidate built.
    /// </summary>
    public string PickSafeStem(string sourceStem, string folder)
    {
        string baseName; int version;
        ExportSafeName.Split(sourceStem, out baseName, out version);
        string candidate = ExportSafeName.Candidate(baseName, version);
        if (string.IsNullOrEmpty(folder)) return candidate;
        while (version <= 999)
        {
            candidate = ExportSafeName.Candidate(baseName, version);
            if (!ExportSafeName.AnyExists(folder, PlannedFilesFor(candidate))) return candidate;
            version++;
        }
        return candidate;
    }

    public List<string> PlannedFilesFor(string stem)
    {
        // The stem is swapped temporarily and restored in finally, even when listing throws, so
        // the plan's real stem survives. A failure yields an empty list.
        string prev = plan.stem;
        plan.stem = stem;
        try { return ExportPlanFileList.Files(plan, layeredExporter, pbrExporter, ModelName(), new List<string>()); }
        catch (System.Exception) { return new List<string>(); }
        finally { plan.stem = prev; }
    }

    public bool IconActive()
    {
        // Requires both the controller and the exporter to be assigned, as well as a loaded icon.
        return iconController != null && iconExporter != null && iconController.IsIconLoaded();
    }

    void SyncIconMode()
    {
        // Icon mode hides the mesh, texture and special sections but leaves the destination
        // visible, and it shows the note.
        bool icon = IconActive();
        if (meshSection != null && meshSection.root != null)
            meshSection.root.style.display = icon ? DisplayStyle.None : DisplayStyle.Flex;
        if (textureSection != null && textureSection.root != null)
            textureSection.root.style.display = icon ? DisplayStyle.None : DisplayStyle.Flex;
        if (specialSection != null && specialSection.root != null)
            specialSection.root.style.display = icon ? DisplayStyle.None : DisplayStyle.Flex;
        if (iconNote != null)
        {
            iconNote.style.display = icon ? DisplayStyle.Flex : DisplayStyle.None;
            if (icon) iconNote.text = "You have selected to export this as: " + iconController.ModeLabel() + ", " + iconController.exportSize + "x" + iconController.exportSize
                + "\nYou can change this at the bottom of the 3D viewport below the icon.";
        }
    }

    public string ModelName()
    {
        if (appManager != null && !string.IsNullOrEmpty(appManager.currentModelName)) return appManager.currentModelName;
        return "Texture";
    }

    public MeshExportFormat ImportedFormat()
    {
        // Returns None when no file has been imported.
        if (modelImporter == null || string.IsNullOrEmpty(modelImporter.currentFilePath)) return MeshExportFormat.None;
        return ExportPlan.FromExtension(System.IO.Path.GetExtension(modelImporter.currentFilePath));
    }

    void OnExport()
    {
        // Icon exports bypass the runner. The folder is saved as the last-used one, and the window
        // closes, only when the export succeeds.
        if (IconActive())
        {
            if (string.IsNullOrEmpty(plan.folder))
            {
                if (destination != null) destination.Browse();
                // Still empty after Browse means no folder was chosen, so nothing is exported.
                if (string.IsNullOrEmpty(plan.folder)) return;
            }
            bool done = iconExporter.ExportTo(plan.folder, plan.stem);
            if (done) { UserPreferences.SaveExportWindowFolder(plan.folder); Close(); }
            return;
        }

        if (runner == null) { Report("Export is not wired."); return; }
        if (!plan.WritesAnything()) { Report("Nothing selected to write."); return; }
        if (string.IsNullOrEmpty(plan.folder))
        {
            if (destination != null) destination.Browse();
            if (string.IsNullOrEmpty(plan.folder)) return;
        }

        // The callback runs when the run finishes, so a failed run leaves the window open. When
        // the runner does not start, nothing is reported.
        bool started = runner.Run(plan, (ok, summary) =>
        {
            if (ok) { UserPreferences.SaveExportWindowFolder(plan.folder); Close(); }
        });
        if (started) Report("Exporting...");
    }

    public static Label SectionLabel(string text, float marginTop = 0f)
    {
        Label label = new Label(text);
        label.AddToClassList("mesh-section-label");
        label.style.marginTop = marginTop;
        label.style.marginBottom = 4f;
        return label;
    }

    /// <summary>
    /// Styles the first Label inside the toggle with the window's text color.
    /// </summary>
    public static void StyleToggle(Toggle t, ExportWindow win)
    {
        t.style.marginLeft = 0f;
        t.style.marginTop = 2f;
        t.style.marginBottom = 2f;
        Label lbl = t.Q<Label>();
        if (lbl != null)
        {
            lbl.style.color = win.textColor;
            lbl.style.fontSize = 11f;
            lbl.style.minWidth = 0f;
            lbl.style.marginRight = 6f;
        }
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        VisualElement target = evt.target as VisualElement;
        // Presses on the close button or its direct child are ignored, so its click still works.
        if (target != null && (target == closeBox || target.parent == closeBox)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture keeps move and up events arriving even when the pointer leaves the header.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag can move the window.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Once the user has moved the window, CenterWindow no longer repositions it.
        userMoved = true;
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // A NaN resolved position falls back to the layout position.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx;
        top += dy;
        VisualElement parent = window.parent;
        if (parent != null)
        {
            // Clamps the window inside the parent. For example, a parent 1000 wide and a window
            // 560 wide keep left between 0 and 440.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }
        window.style.left = left;
        window.style.top = top;
    }

    void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;
        VisualElement parent = window.parent;
        if (parent == null) return;
        float w = window.layout.width;
        float h = window.layout.height;
        float pw = parent.contentRect.width;
        float ph = parent.contentRect.height;
        // Waits until every size exceeds 1 pixel. For example, a 1200x800 parent and a 560x600
        // window give left 320 and top 100.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f) return;
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (ph - h) * 0.5f);
        wantCenter = false;
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Acts only while the window is open, and it stops propagation so Escape is not handled
        // again elsewhere.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            Close();
            evt.StopPropagation();
        }
    }

    public void Report(string msg)
    {
        // Falls back to the Unity console when no status bar is assigned.
        if (statusBar != null) statusBar.SetStatus(msg);
        else Debug.Log("[ExportWindow] " + msg);
    }
}
