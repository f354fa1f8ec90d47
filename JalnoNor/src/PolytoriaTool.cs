using UnityEngine;

/// <summary>
/// The Polytoria top-bar tool, started from the Polytoria Starter: selecting it shows the tool's own controls
/// (PolytoriaOptionBar) and the More panel (PolytoriaOptionsPanel), switches bodies, and writes the
/// Clothing PNG / Face PNG through the exporter. The sidebar it hid on start comes back on leaving the tool.
/// </summary>
public class PolytoriaTool : MonoBehaviour
{
    public PolytoriaAvatarController avatar;
    public PolytoriaClothingExporter exporter;
    public PolytoriaBodyCatalog bodies;
    public PolytoriaOptionBar optionBar;
    public PolytoriaOptionsPanel optionsPanel;
    public PaintInputBlocker paintInputBlocker;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;
    public ModeController modeController;
    public bool active;
    public bool hideBrushSidebarOnStart = true;
    public bool hidBrushSidebar;
    public bool restoreSidebarOnLeave = true;
    public int starts;

    /// <summary>
    /// How long the body may be missing while the tool is active before it hands you over to the Brush.
    /// </summary>
    public float noBodyGraceSeconds = 1.5f;
    /// <summary>
    /// Negative means no missing-body timer is running; otherwise it holds the unscaled time the
    /// body was first seen gone.
    /// </summary>
    float noBodySince = -1f;

    void Update()
    {
        if (!active || avatar == null)
        {
            noBodySince = -1f;
            return;
        }
        // A switch briefly takes the body away mid-flight (the old mesh goes, the new one arrives): only give
        // up when it stays gone for the grace period.
        if (avatar.IsPolytoriaAvatarLoaded() || avatar.IsSetupPending())
        {
            noBodySince = -1f;
            return;
        }
        // The first frame without a body only starts the timer, so a one-frame gap never hands
        // over.
        if (noBodySince < 0f)
        {
            noBodySince = Time.unscaledTime;
            return;
        }
        // Unscaled time keeps the grace period running while timeScale is zero.
        if (Time.unscaledTime - noBodySince < noBodyGraceSeconds) return;
        // Reset before handing over, so the next absence starts a fresh grace period.
        noBodySince = -1f;
        Debug.Log("[PolytoriaTool] no Polytoria body on screen - handing over to the Brush");
        if (toolsPanel == null) toolsPanel = FindObjectOfType<ToolsPanel>(true);
        if (toolsPanel != null) toolsPanel.SelectBrush();
    }

    /// <summary>Called by ToolsPanel when the tool is (de)selected.</summary>
    public void SetActive(bool on)
    {
        // Repeated selects or deselects are ignored, so the leave path restores the sidebar at
        // most once per activation.
        if (active == on) return;
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.polytoriaToolActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (on)
        {
            Say("Polytoria: pick a Body on the top bar (your paint comes along), show or hide the Guide, lock the Head, and write the Clothing PNG. More... has the rest. Pick the Brush to paint.");
            return;
        }
        // The More panel belongs to the tool and is closed on leaving, so it is not left open over
        // the Brush.
        if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close();
        if (hidBrushSidebar)
        {
            hidBrushSidebar = false;
            var mc = MC();
            // The sidebar is only brought back if this tool hid it and it is still hidden;
            // switching to Paint mode is what shows it.
            if (restoreSidebarOnLeave && mc != null && !mc.sidebarVisible) mc.SetMode(ModeController.UIMode.Paint);
        }
    }

    /// <summary>The Polytoria Starter's button. Selects the tool if it is not current and hides the paint sidebar.</summary>
    public void StartFromStarter()
    {
        starts++;
        if (toolsPanel == null) toolsPanel = FindObjectOfType<ToolsPanel>(true);
        // Selecting only when the current tool differs avoids calling SelectPolytoria again for a
        // tool that is already active.
        if (toolsPanel != null && toolsPanel.CurrentTool != "polytoria") toolsPanel.SelectPolytoria();
        var mc = MC();
        // The sidebar is hidden only in Paint mode while it shows, and hidBrushSidebar records it
        // so SetActive(false) can restore it.
        if (hideBrushSidebarOnStart && mc != null && mc.sidebarVisible && mc.currentMode == ModeController.UIMode.Paint)
        {
            mc.HideSidebar();
            hidBrushSidebar = true;
        }
        Debug.Log("[PolytoriaTool] start #" + starts + " tool=" + (toolsPanel != null ? toolsPanel.CurrentTool : "none")
            + " hidBrushSidebar=" + hidBrushSidebar + " body=" + (avatar != null ? avatar.CurrentBodyName() : "?"));
        RefreshControls();
    }

    public void ToggleMore()
    {
        if (optionsPanel == null)
        {
            Say("Polytoria: the settings sidebar is not available.");
            return;
        }
        // Opening More drops the claim on the hidden sidebar, so leaving the tool after this no
        // longer restores it.
        hidBrushSidebar = false;
        optionsPanel.Toggle();
    }

    public bool MoreOpen()
    {
        return optionsPanel != null && optionsPanel.IsOpen();
    }

    /// <summary>Put the controls back in step with the model.</summary>
    public void RefreshControls()
    {
        if (optionBar != null) optionBar.SyncFromTool();
        if (optionsPanel != null) optionsPanel.Refresh();
    }

    /// <summary>
    /// The option bar's body picker: switches the avatar to the body at the given index.
    /// </summary>
    public void PickBody(int index)
    {
        if (avatar == null)
        {
            Say("Polytoria: the avatar is not available.");
            return;
        }
        // The message is only shown when the catalog can name the index; the switch itself goes
        // ahead either way.
        if (bodies != null) Say("Loading the Polytoria " + bodies.NameOf(index) + " body...");
        avatar.SwitchBody(index);
    }

    public void ExportClothing()
    {
        if (exporter != null) exporter.ExportClothing();
        else Say("Polytoria export is not available.");
    }

    public void ExportFace()
    {
        if (exporter != null) exporter.ExportFace();
        else Say("Polytoria export is not available.");
    }

    ModeController MC()
    {
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
