/*
 * Keeps the selection line width in whole pixels from 1 to 5, in step across a stored preference,
 * an optional slider and label, and the selection tool. Initialize loads and applies the stored
 * width and then wires the slider. Every later change goes through SetLineWidth, which rounds,
 * clamps, saves and pushes the width to all three.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class SelectionSettingsPanel : MonoBehaviour
{
    public SelectionTool selectionTool;
    public float lineWidth = 1f;

    private Slider widthSlider;
    private Label widthValue;

    public void Initialize(UIDocument doc, SelectionTool tool)
    {
        selectionTool = tool;
        lineWidth = Mathf.Clamp(Mathf.Round(UserPreferences.GetSelectionLineWidth(1f)), 1f, 5f);
        if (selectionTool != null) selectionTool.SetLineWidth(lineWidth);

        var root = doc.rootVisualElement;
        widthSlider = root.Q<Slider>("selection-width-slider");
        widthValue = root.Q<Label>("selection-width-value");

        if (widthSlider != null)
        {
            // Setting without notify keeps the loaded value from firing the callback and saving it
            // straight back.
            widthSlider.SetValueWithoutNotify(lineWidth);
            widthSlider.RegisterValueChangedCallback(evt => SetLineWidth(evt.newValue));
        }
        UpdateLabel();
    }

    public void SetLineWidth(float v)
    {
        // Examples: 3.6 rounds to 4, 7 clamps to 5, and 0.2 rounds to 0 and then clamps to 1.
        lineWidth = Mathf.Clamp(Mathf.Round(v), 1f, 5f);
        if (widthSlider != null) widthSlider.SetValueWithoutNotify(lineWidth);
        UserPreferences.SaveSelectionLineWidth(lineWidth);
        if (selectionTool != null) selectionTool.SetLineWidth(lineWidth);
        UpdateLabel();
    }

    private void UpdateLabel()
    {
        if (widthValue != null) widthValue.text = ((int)lineWidth) + " px";
    }
}
