using UnityEngine;

/// <summary>
/// Holds the diagnostic-paint checks together: the status bar they report to and the model's
/// opacity controller, whose Transparent meshes the checks must treat as see-through. Initialize
/// fills in any reference the scene setup left unset.
/// </summary>
public class PaintDiagnosisController : MonoBehaviour
{
    public StatusBarController statusBar;
    public ModelOpacityController opacity;
    public bool initialized;

    public void Initialize()
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (opacity == null) opacity = FindObjectOfType<ModelOpacityController>(true);
        initialized = true;
    }
}
