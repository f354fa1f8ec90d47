using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

// PhotoMeshSettingsPanel.cs - the mini settings bar for the photo mesh tool.
//
// THIS file builds the little horizontal mini-bar that only appears once a
// photo mesh exists. It carries the settings you tune while the mesh is
// around - Height, PhotoPBR, Save Face - and hides while another surface
// needs the viewport.
//
// The Name is the mini bar's title: while the tool is active, pressing it
// opens or closes the tool's More... options.

public class PhotoMeshSettingsPanel : MonoBehaviour
{
    public PhotoMeshBuilder meshBuilder;
    public PhotoMeshSolidifier solidifier;
    // The button that writes the photo wrapped onto the mesh. It is wired by
    // hand and guarded against being empty.
    public PhotoMeshFaceSaver faceSaver;
    public PhotoMaterialWindowController photoMaterialWindow;
    public PhotoMeshWindowController photoMeshWindow;
    public PhotoMeshFolderNavigator folderNavigator;
    public PhotoMeshAutoPbr autoPbr;
    public StatusBarController statusBar;
    public UIThemeController theme;
    public PhotoMeshTool tool;
    public ToolsPanel toolsPanel;
    public ModeController modeController;

    public const float HeightMin = 0f;
    public const float HeightMax = 1f;
    public const float HeightDefault = 0.35f;

    public float height = HeightDefault;

    VisualElement appRoot;
    VisualElement viewportHost;
    VisualElement texturesWindow;
    VisualElement grassBar;
    VisualElement skyboxWindow;
    PhotoMeshMiniBar miniBar;

    // The last state the Name button was drawn in, so we only repaint on
    // a change rather than every frame.
    bool lastLit;
    bool litKnown;

    // True only while the panel itself triggers a build, so HandleBuilt
    // does not re-apply the depth in the middle of it.
    bool selfBuild;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element with the "app" class exists.
        appRoot = root.Q(null, "app") ?? root;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        viewportHost = root.Q<VisualElement>("viewport-overlay");
        texturesWindow = root.Q<VisualElement>("textures-window");
        // The two background editors, built before this panel. The bar hides while either is open.
        grassBar = root.Q<VisualElement>("grass-settings");
        skyboxWindow = root.Q<VisualElement>("skybox-settings-window");

        BuildMiniBar();

        appRoot.Add(miniBar.Root);

        // The handler is removed in OnDestroy; Initialize is expected to run once, as a second
        // call would subscribe twice and add a second bar.
        if (meshBuilder != null) meshBuilder.OnBuilt += HandleBuilt;
    }

    void OnDestroy()
    {
        if (meshBuilder != null) meshBuilder.OnBuilt -= HandleBuilt;
    }

    void BuildMiniBar()
    {
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        miniBar = new PhotoMeshMiniBar(theme);
        miniBar.onStep = StepFolder;
        // Changes from the bar pass notifyBar false, since the bar already shows the value.
        miniBar.onHeightChanged = v => SetHeight(v, false);
        miniBar.onName = PressName;

        miniBar.Build(
            "PhotoMesh",
            "The PhotoMesh tool: Height, PhotoPBR and Save Face on the top bar, everything else in More... Press again while it is up to open or close More...",
            HeightMin, HeightMax, height);
    }

    void HandleBuilt()
    {
        // Override builds are ignored here, matching HasPhotoMesh, which never shows the bar for
        // them.
        if (meshBuilder == null || meshBuilder.lastBuildWasOverride) return;
        // A build the panel did not ask for gets the current height applied.
        if (!selfBuild) meshBuilder.SetDepth(height);
        RefreshControls();
    }

    // True while there is an actual photo mesh in the scene - the only
    // state the mini bar is shown in.
    public bool HasPhotoMesh()
    {
        return meshBuilder != null && meshBuilder.HasMesh() && !meshBuilder.lastBuildWasOverride;
    }

    void Update()
    {
        if (miniBar == null) return;

        // Another surface owns the viewport while one of these is open, so
        // hold back rather than overlap it: the textures window and the two
        // background editors.
        bool texturesOpen = texturesWindow != null &&
                            texturesWindow.resolvedStyle.display != DisplayStyle.None;
        bool backgroundOpen = (grassBar != null &&
                               grassBar.resolvedStyle.display != DisplayStyle.None) ||
                              (skyboxWindow != null &&
                               skyboxWindow.resolvedStyle.display != DisplayStyle.None);

        // The bar also yields to the Photo to Mesh window when that is up.
        bool photoMeshOpen = photoMeshWindow != null && photoMeshWindow.IsOpen();

        // The Name's lit state simply mirrors the tool it drives.
        bool active = tool != null && tool.active;

        // The bar exists exactly when a photo mesh exists and nothing else
        // needs the viewport.
        bool shouldShow = HasPhotoMesh() && !texturesOpen && !backgroundOpen
                          && !photoMeshOpen;

        if (!shouldShow)
        {
            if (miniBar.IsVisible()) miniBar.SetVisible(false);
            return;
        }

        if (!miniBar.IsVisible())
        {
            // The height is pushed only when the bar reappears, because it may have changed
            // through SetHeight while the bar was hidden.
            miniBar.SetHeightWithoutNotify(height);
            miniBar.ApplyAccentBorder();
            miniBar.SetVisible(true);
        }

        // Layout runs every visible frame so the bar follows the viewport's size and position.
        miniBar.LayoutInto(viewportHost, appRoot);

        // litKnown forces the first paint; after that SetNameLit runs only when the tool's active
        // state flips.
        if (!litKnown || active != lastLit)
        {
            litKnown = true;
            lastLit = active;
            miniBar.SetNameLit(active);
        }
    }

    // True while the bar is actually on screen.
    public bool IsBarShown()
    {
        return miniBar != null && miniBar.IsVisible();
    }

    void RefreshControls()
    {
        if (miniBar != null) miniBar.SetHeightWithoutNotify(height);
        if (tool != null) tool.RefreshControls();
    }

    // The Name is the mini bar's title. While the tool is active it opens or
    // closes the tool's options panel; otherwise it selects the tool through
    // the ToolsPanel.
    public void PressName()
    {
        if (tool != null && tool.active)
        {
            // With no options panel the press does nothing and does not fall through to selecting
            // the tool again.
            if (tool.optionsPanel != null) tool.optionsPanel.Toggle();
            return;
        }

        if (toolsPanel == null)
        {
            Report("The PhotoMesh tool is not available.");
            return;
        }

        toolsPanel.SelectPhotoMesh();
    }

    // The single place depth changes, so the slider, the number box and
    // the initial build all address the builder in the same units.
    // notifyBar is false when the change came from the bar itself, so the
    // bar is not written back to.
    public void SetHeight(float value, bool notifyBar)
    {
        // Every path clamps to 0..1, so a typed 1.7 becomes 1 and -0.2 becomes 0 before it reaches
        // the builder.
        height = Mathf.Clamp(value, HeightMin, HeightMax);
        if (meshBuilder != null) meshBuilder.SetDepth(height);
        // The bar is written with SetHeightWithoutNotify so it does not raise onHeightChanged and
        // call back into SetHeight.
        if (notifyBar && miniBar != null) miniBar.SetHeightWithoutNotify(height);
        if (tool != null && tool.optionBar != null)
            tool.optionBar.SyncFromController();
    }

    public void SetHeight(float value)
    {
        SetHeight(value, true);
    }

    // "New" simply opens the Photo to Mesh window for another photo.
    public void StartOver()
    {
        if (photoMeshWindow == null)
        {
            Report("The Photo To Mesh window is not available.");
            return;
        }

        photoMeshWindow.ChoosePhoto();
    }

    // Picks another photo from the folder the current one was loaded from.
    public void StepFolder(int direction)
    {
        if (folderNavigator == null)
        {
            Report("Folder navigation is not available.");
            return;
        }

        // A rebuild caused by the step is judged against the current height.
        if (meshBuilder != null) meshBuilder.stretchCutReferenceHeight = height;
        // Another photo lands with the current depth - no reset.
        selfBuild = true;
        bool loaded;
        // finally clears selfBuild even if Step throws, so a failed step cannot leave later builds
        // skipping the depth reapply in HandleBuilt.
        try { loaded = folderNavigator.Step(direction); }
        finally { selfBuild = false; }
        if (!loaded) return;
        // Depth is set after the step returns, since HandleBuilt skipped it while selfBuild was
        // true; a failed step leaves the old mesh and depth untouched.
        if (meshBuilder != null) meshBuilder.SetDepth(height);
        RefreshControls();
    }

    // Builds the current photo mesh again with the current settings,
    // keeping the height.
    public void RebuildFromSettings()
    {
        RebuildFromSettings(true);
    }

    // Same build; seedCutReference decides whether the current height
    // becomes the cut reference.
    public void RebuildFromSettings(bool seedCutReference)
    {
        if (meshBuilder == null || photoMeshWindow == null) return;
        // No mesh, no build: tuning the panel without a photo in the
        // scene must not make one appear.
        if (!meshBuilder.HasMesh()) return;

        if (seedCutReference) meshBuilder.stretchCutReferenceHeight = height;
        selfBuild = true;
        // Same guard as StepFolder: selfBuild is cleared even on an exception, and the depth is
        // applied once afterwards instead of inside HandleBuilt.
        try { photoMeshWindow.GenerateWithCurrentSettings(); }
        finally { selfBuild = false; }
        meshBuilder.SetDepth(height);
        RefreshControls();
    }

    public void ToggleCutStretched()
    {
        if (meshBuilder == null) return;
        bool on = !meshBuilder.cutStretchedTriangles;
        meshBuilder.cutStretchedTriangles = on;
        // The choice is saved at once so it carries over to later sessions.
        UserPreferences.SavePhotoMeshCutStretched(on);

        // Without a mesh or window there is nothing to rebuild, so the message speaks of the next
        // mesh; otherwise the change waits for Rebuild.
        if (photoMeshWindow == null || !meshBuilder.HasMesh())
        {
            Report(on
                ? "Stretched triangles will be cut from the next photo mesh."
                : "The next photo mesh will be built as one whole sheet.");
            RefreshControls();
            return;
        }

        Report(on
            ? "Cut Stretched Triangles on - press Rebuild to cut the mesh."
            : "Cut Stretched Triangles off - press Rebuild for one whole sheet.");
        RefreshControls();
    }

    // Drives the Cut Stretched Triangles checkbox.
    public bool CutStretchedOn()
    {
        return meshBuilder != null && meshBuilder.cutStretchedTriangles;
    }

    public string CutStretchedNote()
    {
        // Off means the mesh stays one continuous sheet, so it will have
        // faces that stretch.
        if (!CutStretchedOn()) return "The mesh is one continuous sheet, so depth edges come out stretched.";

        // Both counts must be positive: a zero total would divide by zero, and zero cut falls
        // through to the nothing-cut note. For 120 cut of 800 total the percent is 15.
        if (meshBuilder.lastTotalTriangles > 0 && meshBuilder.lastCutTriangles > 0)
        {
            // The float factor makes the division fractional before rounding, so 1 of 3 gives 33
            // rather than 0.
            int percent = Mathf.RoundToInt(100f * meshBuilder.lastCutTriangles
                / meshBuilder.lastTotalTriangles);
            return "Cut " + meshBuilder.lastCutTriangles + " triangles (" + percent +
                   "%). The holes are on purpose - painting through one lands on whatever is behind it.";
        }

        return "Nothing was steep enough to cut at this height. Raise Height and it will rebuild with more taken out.";
    }

    public bool AutoAvailable()
    {
        return autoPbr != null;
    }

    public bool AutoOn()
    {
        return autoPbr != null && autoPbr.autoOn;
    }

    public bool AutoArmed()
    {
        return autoPbr != null && autoPbr.IsArmed();
    }

    public void ToggleAutoPbr()
    {
        if (autoPbr == null) return;
        autoPbr.ToggleAuto();
        // Switching it on does not calculate anything until PhotoPBR has been
        // applied once. Say so, because an "on" switch that does nothing
        // looks broken.
        if (autoPbr.autoOn && !autoPbr.IsArmed())
            Report("Auto is on, but PhotoPBR has not been applied yet - apply it once and Auto will repeat those settings.");
        RefreshControls();
    }

    // Opening the PhotoPBR window from here carries the loaded photo over,
    // so the picture there is the one being modelled.
    public void OpenPhotoMaterial()
    {
        if (photoMaterialWindow == null) { Report("The PhotoPBR window is not available."); return; }
        string path = photoMeshWindow != null ? photoMeshWindow.GetLoadedPhotoPath() : "";
        // A missing or deleted file becomes null so the material window is opened without a photo
        // rather than given a path that will not load.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) path = null;

        // Select both shows the window and loads the photo; without the tool
        // the window is shown and the photo loaded directly.
        if (photoMaterialWindow.tool != null)
            photoMaterialWindow.tool.Select(path);
        else
        {
            photoMaterialWindow.Show();
            if (path != null) photoMaterialWindow.LoadPhoto(path);
        }
    }

    public bool CanSaveFace()
    {
        return faceSaver != null && faceSaver.CanSaveFace();
    }

    public bool CanSaveSolid()
    {
        return solidifier != null && solidifier.CanSolidify();
    }

    public void SaveFace()
    {
        if (faceSaver == null) { Report("Save Face is not available."); return; }
        // Depth is reapplied before saving so the file matches the current height even if a build
        // changed it.
        if (meshBuilder != null) meshBuilder.SetDepth(height);
        faceSaver.SaveFace();
    }

    // Turns the current photo mesh into a solid object.
    public void SaveSolid()
    {
        if (solidifier == null) { Report("Save Solid is not available."); return; }

        // A cut mesh has holes, so it cannot be closed into a solid. It has
        // to be one continuous sheet while solidifying.
        if (meshBuilder != null && meshBuilder.cutStretchedTriangles)
        {
            Report("Save Solid needs a continuous surface. Turn off Cut Stretched Triangles first - the mesh will rebuild whole and can then be solidified. Save Face works as it is, holes and all.");
            return;
        }

        // The same reapply before solidifying, done only after the cut check has passed.
        if (meshBuilder != null) meshBuilder.SetDepth(height);
        solidifier.Solidify();
    }

    // ----- helpers -----------------------------------------------------

    void Report(string message)
    {
        // Every failure is logged and, when a status bar is wired, also shown to the user.
        Debug.LogWarning("[PhotoMeshSettings] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
