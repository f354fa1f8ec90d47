using JalnoNor.PBR;
using UnityEngine;

public class LightMeshTool : MonoBehaviour
{
    public GrayscaleHeightmapBuilder builder;
    public LightMeshOptionBar optionBar;
    public LightMeshOptionsPanel optionsPanel;
    public LightMeshSettingsPanel settingsPanel;
    public ModeController modeController;
    public PaintInputBlocker paintInputBlocker;
    public GrayscaleHeightmapPanel pickerWindow;

    /// <summary>Keeps the camera still across a build this class drives.</summary>
    public PhotoMeshCameraHold cameraHold;

    /// <summary>Where edits are reported.</summary>
    public StatusBarController statusBar;

    /// <summary>Delay before Blur/Type re-render - the dial settles first, and a stretch of
    /// <see cref="RequestRefresh"/> calls feeds ONE build instead of one per call.</summary>
    public float refreshDelay = 0.2f;

    public bool active;
    bool pending;
    float pendingAt;

    /// <summary>Switch the tool on or off. On: the options open; off: any pending refresh is
    /// rendered first.</summary>
    public void SetActive(bool on)
    {
        // Repeated calls with the same state do nothing, so options are not reopened.
        if (active == on) return;
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.lightMeshActive = on;
        if (optionBar != null) optionBar.SetVisible(on);

        if (on) OpenOptions();
        if (on)
        {
            if (builder == null || !builder.HasHeightmapMesh())
            {
                // Nothing built yet - straight to the picker to build one.
                Say("LightMesh: choose an image and press Generate Mesh.");
                if (pickerWindow != null) pickerWindow.SetOpen(true);
            }
            else
            {
                Say("LightMesh: Height is live; Blur and Type update the mesh when you stop dragging. More... has the rest.");
            }
        }
        else
        {
            // A queued Blur or Type change is rendered before switching off, so it is not lost.
            if (pending) RefreshNow(false);   // keep the current dial value's result
            if (modeController != null) modeController.CloseLightMeshOptions();
        }
    }

    /// <summary>Bring the LightMesh options to the front - but only when they aren't already
    /// there, since switching modes tears down whatever sheet is up.</summary>
    public void OpenOptions()
    {
        if (modeController == null) modeController = Object.FindObjectOfType<ModeController>(true);
        if (modeController == null) return;
        // Already showing LightMesh options with the sidebar up and photo parameters closed:
        // switching again would rebuild the sheet.
        if (modeController.sidebarVisible && !modeController.photoParamsOpen
            && modeController.currentMode == ModeController.UIMode.LightMeshOptions)
            return;
        modeController.SetMode(ModeController.UIMode.LightMeshOptions);
        if (optionsPanel != null) optionsPanel.SyncFromBuilder();
    }

    /// <summary>Rebuild the height from what has been drawn, now.</summary>
    public void UpdateFromDrawing()
    {
        if (builder == null || !builder.HasHeightmapMesh())
        {
            Say("LightMesh: build one first (Blank Canvas or an image).");
            return;
        }
        // A queued refresh runs first so the layer rebuild starts from the current settings.
        if (pending) RefreshNow(false);
        bool captured = cameraHold != null && cameraHold.Capture();
        bool ready = builder.RebuildHeightFromLayers();
        if (captured)
        {
            if (ready) cameraHold.Hold();
            else cameraHold.Cancel();
        }
        SyncAll();
    }

    /// <summary>Leave solid black areas out of the mesh and the export (or show the whole sheet
    /// again).</summary>
    public void SetHideBlack(bool on)
    {
        if (builder == null) return;
        builder.SetHideBlack(on);
        RequestRefresh();
        Say(on
            ? "LightMesh: Hide Black on - solid black areas are left out of the mesh and the export."
            : "LightMesh: Hide Black off - the whole sheet is back.");
        SyncAll();
    }

    /// <summary>Hands off to the picker's blank start.</summary>
    public void StartBlank()
    {
        if (pickerWindow != null) pickerWindow.StartBlank();
    }

    void SyncAll()
    {
        if (optionsPanel != null) optionsPanel.SyncFromBuilder();
        if (settingsPanel != null) settingsPanel.SyncFromBuilder();
        if (optionBar != null) optionBar.SyncFromBuilder();
    }

    public void SetHeight(float v)
    {
        if (builder != null) builder.SetMaxOffset(v);
    }
    /// <summary>Blur radius (0 = off) - debounced, since a blur re-renders on the build.</summary>
    public void SetBlur(float px)
    {
        if (builder == null) return;
        // Negative radii become 0, which is off.
        builder.blurRadius = Mathf.Max(0f, px);
        RequestRefresh();
    }
    /// <summary>The Type dial, clamped to 0..2 - debounced.</summary>
    public void SetType(int type)
    {
        if (builder == null) return;
        // Values outside 0..2 are clamped, not rejected.
        builder.mapType = Mathf.Clamp(type, 0, 2);
        RequestRefresh();
    }

    /// <summary>Ask for a re-render - coalesced and debounced.</summary>
    public void RequestRefresh()
    {
        pending = true;
        pendingAt = Time.unscaledTime;
    }

    /// <summary>Whether a refresh is queued but not yet run.</summary>
    public bool IsRefreshPending()
    {
        return pending;
    }

    /// <summary>Render now: a full build or a refresh from the current source.</summary>
    public void RefreshNow(bool full)
    {
        // Cleared first, so a refresh with no mesh to render is dropped rather than retried every
        // frame.
        pending = false;
        if (builder == null || !builder.HasHeightmapMesh()) return;
        // The camera is held only when a capture was taken; a failed build cancels it so the view
        // is not pinned to nothing.
        bool captured = cameraHold != null && cameraHold.Capture();
        bool ready = full ? builder.Build() : builder.Refresh();
        if (captured)
        {
            if (ready) cameraHold.Hold();
            else cameraHold.Cancel();
        }
        if (optionsPanel != null) optionsPanel.SyncFromBuilder();
        if (settingsPanel != null) settingsPanel.SyncFromBuilder();
        if (optionBar != null) optionBar.SyncFromBuilder();
    }

    void Update()
    {
        // Unscaled time keeps the debounce running while the game is paused or time-scaled. Each
        // RequestRefresh pushes pendingAt forward, so a steady drag renders once, refreshDelay
        // seconds after the last call.
        if (pending && Time.unscaledTime - pendingAt >= refreshDelay) RefreshNow(false);
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
