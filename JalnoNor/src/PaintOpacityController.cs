/*
 * Keeps the brush's DecalSettings.targetAlpha in step with a 0 to 1 slider in the brush settings,
 * and enables the slider only when ModelOpacityController reports the selected submesh as
 * Transparent. Initialize finds or creates the row, builds the slider, value label and hint, then
 * subscribes to opacity, selection and model-load events, all of which lead to Refresh. Slider
 * moves go through SetOpacity, which clamps and stores the value before calling Refresh. Refresh
 * writes the stored value back without notifying, so the round trip does not loop. OnDestroy
 * removes the same three subscriptions.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Opacity slider of the Paint Color popup: how see-through the brush paints on a mesh
/// flagged Transparent (DecalSettings.targetAlpha; 1 is solid, 0 punches a hole). The slider is
/// live only while the selected mesh is Transparent; otherwise a line says how to make it so.
/// </summary>
public class PaintOpacityController : MonoBehaviour
{
    public DecalSettings settings;
    public ModelOpacityController opacityController;
    public UVPreviewController uvPreview;
    public SubmeshSelectionController submeshSelection;
    public ModelImporter modelImporter;

    private VisualElement row;
    private Slider slider;
    private Label valueLabel;
    private Label hintLabel;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // A row named paint-opacity-row already in the layout is reused; only when it is absent is
        // a new one built.
        row = root.Q("paint-opacity-row");
        if (row == null)
        {
            row = new VisualElement { name = "paint-opacity-row" };
            VisualElement below = root.Q("channel-mask-row");
            // The new row goes into the channel mask row's parent at that row's index, which
            // pushes channel-mask-row below it. Without the mask row, the new row is appended to
            // the brush settings section. With neither, the method stops before the slider exists,
            // so Refresh does nothing.
            VisualElement host = below != null ? below.parent : root.Q("section-brush-settings");
            if (host == null) return;
            if (below != null) host.Insert(host.IndexOf(below), row);
            else host.Add(row);
        }

        VisualElement line = new VisualElement();
        line.style.flexDirection = FlexDirection.Row;
        line.style.alignItems = Align.Center;
        slider = new Slider("Opacity", 0f, 1f)
        {
            tooltip = "How see-through the brush paints on a Transparent mesh: 1.00 is solid, 0 punches a hole. The color still goes down at full strength."
        };
        slider.style.flexGrow = 1f;
        // Drags go through SetOpacity, so the clamp and the label update apply to them as well.
        slider.RegisterValueChangedCallback(e => SetOpacity(e.newValue));
        line.Add(slider);
        valueLabel = new Label();
        valueLabel.style.minWidth = 36f;
        line.Add(valueLabel);
        row.Add(line);
        hintLabel = new Label("Flag this mesh Transparent in the MESHES list to paint see-through.");
        hintLabel.style.whiteSpace = WhiteSpace.Normal;
        hintLabel.style.unityFontStyleAndWeight = FontStyle.Italic;
        row.Add(hintLabel);

        if (opacityController != null) opacityController.OnChanged += Refresh;
        if (submeshSelection != null) submeshSelection.OnSelectionChanged += OnSelection;
        if (modelImporter != null) modelImporter.OnModelLoaded += OnModelLoaded;
        // The first Refresh loads the current targetAlpha and transparency state into the new
        // controls.
        Refresh();
    }

    private void OnDestroy()
    {
        if (opacityController != null) opacityController.OnChanged -= Refresh;
        if (submeshSelection != null) submeshSelection.OnSelectionChanged -= OnSelection;
        if (modelImporter != null) modelImporter.OnModelLoaded -= OnModelLoaded;
    }

    private void OnSelection(int index) { Refresh(); }

    private void OnModelLoaded(GameObject model) { Refresh(); }

    public void SetOpacity(float value)
    {
        if (settings == null) return;
        // A call from code with 1.4 stores 1, and one with -0.2 stores 0.
        settings.targetAlpha = Mathf.Clamp01(value);
        Refresh();
    }

    /// <summary>True when the selected mesh is flagged Transparent, so the slider acts.</summary>
    public bool SelectedIsTransparent()
    {
        if (opacityController == null || submeshSelection == null) return false;
        int index = submeshSelection.SelectedIndex;
        // A negative SelectedIndex means no submesh is selected, which keeps the slider disabled.
        return index >= 0 && opacityController.IsSubmeshTransparent(index);
    }

    public void Refresh()
    {
        if (slider == null) return;
        // Without settings the slider shows 1, which is solid.
        float v = settings != null ? settings.targetAlpha : 1f;
        // Setting the value without notifying avoids firing the change callback, which would call
        // SetOpacity and Refresh again.
        slider.SetValueWithoutNotify(v);
        // Two decimals, so 0.456 reads "0.46".
        valueLabel.text = v.ToString("0.00");
        bool live = SelectedIsTransparent();
        slider.SetEnabled(live);
        // The hint is shown exactly when the slider is disabled.
        hintLabel.style.display = live ? DisplayStyle.None : DisplayStyle.Flex;
    }
}
