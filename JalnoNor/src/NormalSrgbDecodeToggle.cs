using UnityEngine;

/// <summary>
/// Runtime hook behind the undo-sRGB probe toggle. Pushes its setting into
/// <see cref="PbrMapRepacker.DecodeNormalAsSrgb"/> on start and whenever it changes;
/// the change only shows once a normal map is re-imported.
/// </summary>
public class NormalSrgbDecodeToggle : MonoBehaviour
{
    public bool decodeNormalAsSrgb = true;
    public bool logChanges = true;

    bool lastApplied;

    /// <summary>
    /// Applies without comparing first. lastApplied starts false, so a comparison would never push
    /// a false setting on start.
    /// </summary>
    void Awake() => Apply();

    void Update()
    {
        // Pushes only after the field has changed since the last Apply, such as an inspector edit.
        // Frames with no change do nothing.
        if (decodeNormalAsSrgb == lastApplied) return;
        Apply();
    }

    public void Apply()
    {
        PbrMapRepacker.DecodeNormalAsSrgb = decodeNormalAsSrgb;
        lastApplied = decodeNormalAsSrgb;
        if (logChanges)
            Debug.Log("[NormalSrgbDecodeToggle] imported normal map sRGB undo is " +
                      (decodeNormalAsSrgb ? "ON (correct)" : "OFF (the 08-23 mistake: tilted, over-strong normal)") +
                      " - re-import the model to see the difference.");
    }

    public void Toggle()
    {
        decodeNormalAsSrgb = !decodeNormalAsSrgb;
        Apply();
    }
}
