using System.Collections.Generic;
using System.IO;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// LightMesh's on-model controls: a compact minibar parked on the Undo row (Height and the
/// pencil Name), a <c>Name</c> press that toggles the tool, a <c>Start Over...</c> that re-opens
/// the picker, the Freeze buttons, and the <c>&lt; prev | next &gt;</c> step.
/// Modelled on <see cref="PhotoMeshSettingsPanel"/>, but simpler.
/// </summary>
public class LightMeshSettingsPanel : MonoBehaviour
{
    /// <summary>The live mesh builder this panel drives.</summary>
    public LightMeshTool tool;
    public LightMeshFreezer freezer;

    public ModeController modeController;
    public ToolsPanel toolsPanel;
    public StatusBarController statusBar;
    /// <summary>Drives the minibar skin. Optional.</summary>
    public UIThemeController theme;

    VisualElement appRoot;          // the overlay the bar sits in
    VisualElement viewportHost;     // the viewport column itself
    VisualElement texturesWindow;   // the picker, open - the mini-bar steps aside
    VisualElement grassBar, skyboxWindow; // the environment editors, open - likewise
    VisualElement undoBtn;
    PhotoMeshMiniBar miniBar;

    GrayscaleHeightmapBuilder B => tool != null ? tool.builder : null;

    /// <summary>Finds every control from the document and hooks it up.</summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element carries the "app" class.
        appRoot = root.Q(null, "app") ?? root;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        viewportHost = root.Q<VisualElement>("viewport-overlay");
        texturesWindow = root.Q<VisualElement>("textures-window");
        undoBtn = root.Q<VisualElement>("undo-btn");

        BuildMiniBar();

        // On top of the retained UI.
        appRoot.Add(miniBar.Root);

        // Unsubscribed in OnDestroy; B is read again there, so a builder swapped in between would
        // keep this handler.
        if (B != null) B.OnBuilt += SyncFromBuilder;
    }

    void OnDestroy()
    {
        if (B != null) B.OnBuilt -= SyncFromBuilder;
    }

    /// <summary>Pull the builder's current values into the controls (after a new build, a load, or a
    /// paint Undo - VisualElements don't hold two-way changes on their own).</summary>
    public void SyncFromBuilder()
    {
        if (B == null || miniBar == null) return;
        miniBar.SetHeightWithoutNotify(B.maxOffset);
    }

    void BuildMiniBar()
    {
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        miniBar = new PhotoMeshMiniBar(theme);
        miniBar.onStep = StepFolder;
        miniBar.onHeightChanged = v =>
        {
            if (tool != null) tool.SetHeight(v);
            // The top bar's Height is re-synced so both controls show the same value.
            if (tool != null && tool.optionBar != null) tool.optionBar.SyncFromBuilder();
        };
        miniBar.onName = PressName;
        // The slider ceiling is kept above zero so the range never collapses; without a builder it
        // is 0..1 starting at 0.2.
        float limit = B != null ? Mathf.Max(0.001f, B.maxOffsetLimit) : 1f;
        miniBar.Build("LightMesh",
            "The LightMesh tool: Height, Blur and Type on the top bar, everything else in More... "
            + "Press again while it is up to open or close More...",
            0f, limit, B != null ? B.maxOffset : 0.2f);
        miniBar.Root.name = "lightmesh-mini-bar";
    }

    void Update()
    {
        if (miniBar == null) return;
        // Only once there is a LightMesh mesh to edit.
        bool ready = B != null && B.HasHeightmapMesh();
        // A full editor open over the viewport hides the bar.
        bool openOnView = texturesWindow != null
                          && texturesWindow.resolvedStyle.display == DisplayStyle.Flex;
        // The editors are built after this panel, so they are looked up until they exist.
        if (grassBar == null) grassBar = appRoot.Q<VisualElement>("grass-settings");
        if (skyboxWindow == null) skyboxWindow = appRoot.Q<VisualElement>("skybox-settings-window");
        bool envOpen = (grassBar != null && grassBar.resolvedStyle.display == DisplayStyle.Flex)
                       || (skyboxWindow != null && skyboxWindow.resolvedStyle.display == DisplayStyle.Flex);
        bool pickerOpen = tool != null && tool.pickerWindow != null && tool.pickerWindow.IsOpen();
        bool wanted = ready && !openOnView && !envOpen && !pickerOpen;
        // Park on the Undo row when it has laid out.
        float undoY;
        bool parkLive = UndoRowCenterY(out undoY);
        // NaN tells the bar there is no Undo row to park on this frame.
        miniBar.parkCenterY = parkLive ? undoY : float.NaN;

        // A hidden bar still gets its park height above, so it is current when it comes back.
        if (!wanted)
        {
            if (miniBar.IsVisible()) miniBar.SetVisible(false);
            return;
        }
        // Sync BEFORE it is revealed, so it never shows a stale number for a frame.
        if (!miniBar.IsVisible())
        {
            SyncFromBuilder();
            miniBar.ApplyAccentBorder();
            miniBar.SetVisible(true);
        }
        // Laid out every frame while shown, so it follows the viewport as it resizes.
        miniBar.LayoutInto(viewportHost, appRoot);
        // The pencil is lit while the tool is active.
        bool lit = tool != null && tool.active;
        // The pencil is repainted only when the active state flips, not every frame; litKnown
        // forces the first call.
        if (!litKnown || lit != lastLit) { litKnown = true; lastLit = lit; miniBar.SetNameLit(lit); }
    }
    bool lastLit, litKnown;

    /// <summary>Whether the minibar is up.</summary>
    public bool IsBarShown() { return miniBar != null && miniBar.IsVisible(); }

    /// <summary>The Undo row's centre height in the overlay's local space, or false before it has
    /// laid out.</summary>
    public bool UndoRowCenterY(out float y)
    {
        y = 0f;
        if (undoBtn == null || appRoot == null) return false;
        if (undoBtn.resolvedStyle.display != DisplayStyle.Flex) return false;
        Rect wb = undoBtn.worldBound;
        // A height of 1 pixel or less, or NaN, means the row has not laid out yet.
        if (float.IsNaN(wb.height) || wb.height <= 1f) return false;
        y = appRoot.WorldToLocal(wb.center).y;
        return !float.IsNaN(y);
    }

    /// <summary>The <c>Name</c> press: selects the LightMesh tool through the Tools panel; pressed
    /// again while the tool is active, it opens or closes More...</summary>
    public void PressName()
    {
        // Press again while the tool is up: open or close More...
        if (tool != null && tool.active)
        {
            // Without an option bar, the mode controller's tab stands in for the More... toggle.
            if (tool.optionBar != null) tool.optionBar.ToggleOptionsPanel();
            else if (modeController != null)
                modeController.OnTabClicked(ModeController.UIMode.LightMeshOptions);
            return;
        }
        // Tool selection goes through the Tools panel rather than setting the tool active
        // directly.
        if (toolsPanel == null) { Report("The LightMesh tool is not available."); return; }
        toolsPanel.SelectLightMesh();
    }

    /// <summary>The <c>Start Over...</c> button: re-open the picker.</summary>
    public void StartOver()
    {
        if (tool == null || tool.pickerWindow == null) { Report("The LightMesh picker is not available."); return; }
        tool.pickerWindow.SetOpen(true);
    }

    /// <summary>The <c>Freeze Model...</c> button.</summary>
    public void FreezeModel()
    {
        if (freezer != null) freezer.FreezeModel();
        else Report("Freeze is not available.");
    }

    /// <summary>The <c>Watertight Model...</c> button.</summary>
    public void FreezeWatertight()
    {
        if (freezer != null) freezer.FreezeWatertight();
        else Report("Freeze is not available.");
    }

    /// <summary>The <c>&lt; prev | next &gt;</c> step: the image next to the one in the mesh, in
    /// its folder, wrapping. Reports the new position.</summary>
    public void StepFolder(int direction)
    {
        if (B == null || tool == null) return;
        string current = B.sourcePath;
        // Stepping needs a real file on disk to find its folder, so a blank canvas or a moved
        // image falls back to Start Over...
        if (string.IsNullOrEmpty(current) || !File.Exists(current))
        {
            Report("The LightMesh image's folder cannot be found - use Start Over... to choose one.");
            return;
        }
        string folder = Path.GetDirectoryName(current);
        List<string> photos = PhotoMeshFolderNavigator.ListPhotos(folder);
        if (photos.Count == 0) { Report("No images in that folder."); return; }

        int index = -1;
        for (int i = 0; i < photos.Count; i++)
            if (PhotoMeshFolderNavigator.SamePath(photos[i], current)) { index = i; break; }
        // A single image that is the current one has nowhere to step to; a single image that is
        // not the current one still loads as index 0.
        if (photos.Count == 1 && index == 0)
        {
            Report("That is the only image in its folder.");
            return;
        }
        // Double modulo keeps the result in 0..Count-1 even for a negative step; e.g. index 0,
        // direction -1, 5 photos: (-1 % 5 + 5) % 5 = 4, the last image. A current file not found
        // in the list starts at the first image.
        int next = index < 0 ? 0 : ((index + direction) % photos.Count + photos.Count) % photos.Count;
        // A failed load leaves the mesh, picker and bar as they were and reports nothing here.
        if (!B.LoadImage(photos[next])) return;
        // A full build, not a refresh, since the source image itself has changed.
        tool.RefreshNow(true);
        if (tool.pickerWindow != null) tool.pickerWindow.Refresh();
        SyncFromBuilder();
        Report(Path.GetFileName(photos[next]) + "  (" + (next + 1) + " of " + photos.Count + ")");
    }

    void Report(string message)
    {
        Debug.Log("[LightMeshBar] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
