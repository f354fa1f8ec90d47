using UnityEngine;

/// <summary>
/// Switches the AI tools on or off as a whole: the saved flag (AiUnlock), the AI tool buttons in
/// the tools panel, the AI entries of the feature search, and the AI session window, which closes
/// when the tools go off.
/// </summary>
public class AiToolsGate : MonoBehaviour
{
    public ToolsPanel toolsPanel;
    public FeatureRegistry registry;
    public NanoBananaSessionWindow sessionWindow;

    public bool IsEnabled { get { return AiUnlock.IsEnabled(); } }

    /// <summary>Applies the saved state to everything the gate controls.</summary>
    public void Initialize()
    {
        Apply(AiUnlock.IsEnabled());
    }

    public void SetEnabled(bool on)
    {
        AiUnlock.Save(on);
        Apply(on);
    }

    void Apply(bool on)
    {
        if (toolsPanel != null) toolsPanel.SetAiToolsVisible(on);
        if (registry != null) registry.SetGateHidden(AiUnlock.GateTag, !on);
        if (!on && sessionWindow != null && sessionWindow.IsOpen) sessionWindow.SetOpen(false);
    }
}
