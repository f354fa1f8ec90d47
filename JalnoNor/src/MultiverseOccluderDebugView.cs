/*
 * Puts the occluder's depth map and a line of its counters in a small corner panel, built the
 * first time it is shown. Start hooks a UI toggle to SetShown. SetShown builds the panel through
 * Ensure and switches its display. Update refreshes the picture and text every frame, but only
 * while the panel is shown and built.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Diagnostic for the Multiverse brush: when shown, puts the occluder depth map (what hides the
/// far side from the projection) in a small corner panel with its occluder count and flip
/// calibration.
/// </summary>
public class MultiverseOccluderDebugView : MonoBehaviour
{
    public MultiverseOccluderDepth occluder;
    public UIDocument uiDocument;
    public bool shown;

    VisualElement panel;
    VisualElement image;
    Label info;

    /// <summary>The Console section's "console-occluder-debug" toggle shows and hides the panel.</summary>
    void Start()
    {
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        // Without a document or a toggle of that name, nothing is hooked, and the panel only
        // appears if SetShown is called from elsewhere.
        Toggle toggle = uiDocument != null ? uiDocument.rootVisualElement.Q<Toggle>("console-occluder-debug") : null;
        if (toggle != null) toggle.RegisterValueChangedCallback(e => SetShown(e.newValue));
    }

    public void SetShown(bool on)
    {
        shown = on;
        // Ensure runs before the display change so the first show builds the panel; hiding never
        // builds it.
        if (on) Ensure();
        if (panel != null) panel.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void Ensure()
    {
        // The panel is built once, and later calls return here. If no document is found, panel
        // stays null: SetShown's display step and Update skip quietly, and the next show tries
        // again.
        if (panel != null) return;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Falls back to the document root when no element is named viewport-overlay.
        VisualElement host = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
        // PickingMode.Ignore on the panel, image and label lets pointer events pass through to the
        // viewport under them.
        panel = new VisualElement { name = "multiverse-occluder-debug", pickingMode = PickingMode.Ignore };
        panel.style.position = Position.Absolute;
        panel.style.left = 8f;
        panel.style.bottom = 8f;
        panel.style.backgroundColor = new Color(0f, 0f, 0f, 0.6f);
        image = new VisualElement { pickingMode = PickingMode.Ignore };
        image.style.width = 192f;
        image.style.height = 108f;
        panel.Add(image);
        info = new Label { pickingMode = PickingMode.Ignore };
        info.style.color = Color.white;
        info.style.fontSize = 10;
        panel.Add(info);
        host.Add(panel);
    }

    void Update()
    {
        // With no occluder nothing is updated, and a shown panel keeps its last picture and text.
        if (!shown || panel == null || occluder == null) return;
        // A new Background is made from depthMap on every frame, so a replaced render texture is
        // picked up; while depthMap is null the previous picture stays.
        if (occluder.depthMap != null) image.style.backgroundImage = Background.FromRenderTexture(occluder.depthMap);
        info.text = "occluders " + occluder.lastOccluderCount + (occluder.twoSidedOccluders ? " (2-sided)" : " (backface)")
            + ", flip " + (occluder.flipY ? "on" : "off") + " - " + occluder.flipCalibrationNote;
    }
}
