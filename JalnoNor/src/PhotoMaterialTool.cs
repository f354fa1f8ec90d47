using UnityEngine;

/// <summary>
/// ORCHESTRATOR. Owns no UI building and no pixel work: it shows the PhotoPBR option bar while the tool is
/// live, opens the <c>PhotoParamSidebarController</c> (right sidebar) on More..., and, when picked from the
/// Create grid, loads Square first and arms the tool once that load lands.
/// </summary>

public class PhotoMaterialTool : MonoBehaviour
{
    public PhotoMaterialWindowController controller;
    public PhotoMaterialOptionBar optionBar;       // the second settings strip
    public PhotoParamSidebarController paramSidebar;  // the right sidebar holding every fit tweak (More...)
    public PaintInputBlocker paintInputBlocker;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;
    public AppManager appManager;

    public bool active;

    // Set while Square loads; the tool is armed when that load lands.
    public bool pendingSelect;
    string pendingPhotoPath;                 // the photo to load once Square lands
    bool subscribed;

    public void SetActive(bool on)
    {
        // Repeated calls with the same state are ignored, so the bar and status message are not
        // redone.
        if (active == on) return;
        active = on;
        // Paint input is blocked exactly while the tool is active.
        if (paintInputBlocker != null) paintInputBlocker.photoMaterialActive = on;
        if (optionBar != null) optionBar.SetVisible(on);   // the second strip lives and dies with the tool

        if (on)
        {
            if (controller != null && controller.HasPhoto())
                Say("PhotoPBR: pick Surface or Object and press Apply. More... has every setting with a live preview.");
            else
                Say("PhotoPBR: choose a photo, then Apply turns it into color, normal, roughness, metallic, AO and height.");
            RefreshControls();
        }
        else
        {
            // Unselecting the tool closes its settings sidebar too.
            if (paramSidebar != null && paramSidebar.IsOpen()) paramSidebar.Hide();
        }
    }

    /// <summary>Keep the option bar in step with the controller (photo name, Surface/Object toggle, Apply state).</summary>
    public void RefreshControls()
    {
        if (optionBar != null) optionBar.SyncFromController();
    }

    /// <summary>More...: open the tool's right sidebar of fit tweaks.</summary>
    public void OpenMore()
    {
        if (paramSidebar == null) { Say("PhotoPBR: the settings sidebar is not available."); return; }
        // Show is skipped only when the sidebar is open and, if a mode controller exists, its
        // photo params panel is the one open.
        if (!(paramSidebar.IsOpen() && (paramSidebar.modeController == null || paramSidebar.modeController.photoParamsOpen)))
            paramSidebar.Show();
    }

    /// <summary>True while the settings sidebar is open.</summary>
    public bool MoreOpen()
    {
        return paramSidebar != null && paramSidebar.IsOpen();
    }

    // ---------------- starting on Square ----------------

    /// <summary>Picking PhotoPBR from the Create grid starts on Square; the tool is armed once that load lands.</summary>
    public void StartOnSquare()
    {
        // Without an app manager there is no Square to load, so the tool is armed at once with no
        // photo.
        if (appManager == null) { Select(null); return; }

        // Clear any leftover path so an older request cannot load a stale photo when Square lands.
        pendingPhotoPath = null;
        pendingSelect = true;
        Subscribe();
        appManager.LoadSquare();
    }

    void Subscribe()
    {
        // Subscribes at most once; the handler stays attached until OnDestroy and pendingSelect
        // gates it.
        if (subscribed || appManager == null) return;
        appManager.OnStateChanged += OnStateChanged;
        subscribed = true;
    }

    void OnStateChanged(AppManager.AppState state)
    {
        // State changes unrelated to a pending start are ignored.
        if (!pendingSelect) return;
        if (state == AppManager.AppState.Painting)
        {
            // Cleared before Select so a state change raised during selection cannot arm the tool
            // twice.
            pendingSelect = false;
            Select(pendingPhotoPath);
            pendingPhotoPath = null;
            // Arriving from the Create grid opens the settings sidebar straight away.
            OpenMore();
        }
        else if (state == AppManager.AppState.Empty)
        {
            // Returning to None means the Square load did not land, so the pending start is
            // dropped.
            pendingSelect = false;   // the load was cancelled
            pendingPhotoPath = null;
        }
    }

    void OnDestroy()
    {
        if (subscribed && appManager != null) appManager.OnStateChanged -= OnStateChanged;
        subscribed = false;
    }

    /// <summary>Arm the shared window for the PhotoPBR tool; with a path, load that photo too.</summary>
    public void Select(string photoPath)
    {
        // ToolsPanel.SelectPhotoMaterial selects the tool and brings SetActive (and so the second bar) up.
        if (toolsPanel != null) toolsPanel.SelectPhotoMaterial();

        // Missing or empty paths are skipped quietly; the tool is still selected.
        if (!string.IsNullOrEmpty(photoPath) && controller != null && System.IO.File.Exists(photoPath))
            controller.LoadPhoto(photoPath);
        RefreshControls();
    }

    void Say(string msg) { if (statusBar != null) statusBar.SetStatus(msg); }
}
