using UnityEngine;

/// <summary>
/// Reticle for mirror painting. Callers only switch the Brush Reticle preference on it; nothing
/// wires a mirror plane or brush to it, so it keeps the setting and draws nothing.
/// </summary>
public class MirrorCursorOverlay : MonoBehaviour
{
    public bool showReticle = true;

    void Awake()
    {
        showReticle = UserPreferences.GetBrushReticle(true);
    }

    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
    }
}
