using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// A one-switch control for PbrMapRepacker.SwapNormalRedBlue, the red/blue
/// swap applied to imported normal maps.
///
/// The value is applied on start and whenever it changes in the Inspector.
/// The model must be re-imported to see the difference.
/// </summary>
public class NormalChannelSwapToggle : MonoBehaviour
{
    public bool swapNormalRedBlue = true;
    public bool logChanges = true;

    /// <summary>
    /// Starts false; Awake applies unconditionally, so the static is set even when the field is
    /// false.
    /// </summary>
    private bool lastApplied;

    void Awake() { Apply(); }

    void Update()
    {
        // Polled so that Inspector edits made in play mode take effect; the log fires once per
        // change, not every frame.
        if (swapNormalRedBlue == lastApplied) return;
        Apply();
    }

    public void Apply()
    {
        // Shared static: NormalProbeRunner also writes it, and the last write wins.
        PbrMapRepacker.SwapNormalRedBlue = swapNormalRedBlue;
        lastApplied = swapNormalRedBlue;
        if (logChanges)
            Debug.Log("[NormalChannelSwapToggle] imported normal map red/blue swap is "
                      + (swapNormalRedBlue ? "ON" : "OFF")
                      + " - re-import the model to see the difference.");
    }

    public void Toggle()
    {
        swapNormalRedBlue = !swapNormalRedBlue;
        Apply();
    }
}
