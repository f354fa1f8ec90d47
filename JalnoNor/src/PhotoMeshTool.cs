using UnityEngine;
using UnityEngine.UIElements;

// The PhotoMesh tool: selecting it shows its option bar, lights its dock button
// and gives a status hint; leaving it closes the settings sidebar.
public class PhotoMeshTool : MonoBehaviour
{
    public PhotoMeshSettingsPanel controller;
    public PhotoMeshOptionBar optionBar;               // the visible buttons while selected
    public PhotoMeshOptionsPanel optionsPanel;         // "More..." -> the settings sidebar
    public PhotoMeshWindowController photoMeshWindow;
    public PaintInputBlocker paintInputBlocker;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;
    public UIDocument uiDocument;
    public UIThemeController theme;

    public bool active;

    Button dockBtn;                       // the dock entry highlights while selected

    // ToolsPanel calls this on every selection change. Leaving the tool closes the
    // sidebar so it never hangs over another tool.
    public void SetActive(bool on)
    {
        // Repeated calls with the same state are ignored, so ToolsPanel can call this on every
        // selection change without re-highlighting or repeating the hint.
        if (active == on) return;
        active = on;

        // Tells the input blocker the tool is active, so painting input is handled differently
        // while it is selected.
        if (paintInputBlocker != null) paintInputBlocker.photoMeshActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        LightDockButton(on);

        if (on)
        {
            // The hint depends on progress: no photo, photo but no mesh, or mesh already built.
            if (controller == null || !controller.HasPhotoMesh())
            {
                if (photoMeshWindow != null && photoMeshWindow.HasPhoto())
                    Say("PhotoMesh: press Generate. More... has resolution, invert and the depth model.");
                else
                    Say("PhotoMesh: Choose Photo... on the top bar, then Generate.");
            }
            else
                Say("PhotoMesh: Height is live. More... has resolution, invert, the depth model, Cut Stretched, Save Solid and Auto PhotoPBR.");

            // Brings the bar up to date on selection, since it may have been hidden while values
            // changed.
            RefreshControls();
        }
        else if (optionsPanel != null && optionsPanel.IsOpen())
        {
            optionsPanel.Close();
        }
    }

    // Called after the window builds a mesh or paints a pixel, so the bar can never
    // sit showing a stale value.
    public void RefreshControls()
    {
        if (optionBar != null) optionBar.SyncFromController();

        // The settings sidebar also shows live state - keep it in step.
        if (optionsPanel != null) optionsPanel.Refresh();
    }

    public void OpenMore()
    {
        if (optionsPanel == null) { Say("PhotoMesh: the settings sidebar is not available."); return; }
        optionsPanel.Open();
    }

    // True while the settings sidebar is open.
    public bool MoreOpen()
    {
        return optionsPanel != null && optionsPanel.IsOpen();
    }

    // Selects this tool and shows the settings sidebar. No ToolsPanel means no
    // current-tool tracking, so the tool is activated directly.
    public void SelectAndOpenMore()
    {
        // Selecting through ToolsPanel lets it deactivate the previous tool and call SetActive
        // here.
        if (toolsPanel != null) toolsPanel.SelectPhotoMesh();
        else                    SetActive(true);       // fallback when there is no dock to notify

        // Opened after selection, so the tool is active before the sidebar appears.
        OpenMore();
        // Run after opening, so the freshly opened sidebar shows current state.
        RefreshControls();
    }

    void LightDockButton(bool on)
    {
        // Active treatment: fill + accent border + vivid fg, so the dock button
        // signals the current tool.
        if (dockBtn == null && uiDocument != null && uiDocument.rootVisualElement != null)
            dockBtn = uiDocument.rootVisualElement.Q<Button>("photomesh-dock-btn");
        if (dockBtn == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // The icon is found by its "seg-icon" class; the null argument means any name.
        VisualElement img = dockBtn.Q(null, "seg-icon");
        if (on)
        {
            dockBtn.AddToClassList("seg-btn-active");
            dockBtn.AddToClassList("accent-fill");
            dockBtn.AddToClassList("accent-border");
            dockBtn.AddToClassList("accent-vivid-fg");
            if (img != null) img.AddToClassList("accent-vivid-image");

            // Inline accent colours are set on top of the classes so the highlight follows the
            // current theme accent.
            if (theme != null)
            {
                Color a = theme.GetAccent();
                dockBtn.style.backgroundColor = new StyleColor(theme.GetAccentFill());
                // The accent border uses 55% alpha of the accent colour.
                Color edge = new Color(a.r, a.g, a.b, 0.55f);
                dockBtn.style.borderTopColor = edge;
                dockBtn.style.borderRightColor = edge;
                dockBtn.style.borderBottomColor = edge;
                dockBtn.style.borderLeftColor = edge;
            }
        }
        else
        {
            dockBtn.RemoveFromClassList("seg-btn-active");
            dockBtn.RemoveFromClassList("accent-fill");
            dockBtn.RemoveFromClassList("accent-border");
            dockBtn.RemoveFromClassList("accent-vivid-fg");
            if (img != null) img.RemoveFromClassList("accent-vivid-image");

            // StyleKeyword.Null removes the inline colours so the stylesheet values apply again
            // after deselection.
            dockBtn.style.backgroundColor = StyleKeyword.Null;
            dockBtn.style.borderTopColor = StyleKeyword.Null;
            dockBtn.style.borderRightColor = StyleKeyword.Null;
            dockBtn.style.borderBottomColor = StyleKeyword.Null;
            dockBtn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
