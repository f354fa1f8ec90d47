/*
 * Modal dialog that edits one layer's colour through LayerColorAdjuster. Open starts an adjust
 * session, blocks painting, and builds sliders whose every change calls Preview. Close ends the
 * session exactly once: Apply commits; Cancel, Escape or a background click cancel. Reopening
 * while open cancels the earlier session first.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Layers > Adjust Color: hue, saturation, lightness, brightness, contrast and invert for one paint
/// layer, previewed live on the model through LayerColorAdjuster. Apply keeps the result; Cancel,
/// Escape or a click outside restores the layer. Painting is blocked while it is open.
/// </summary>
public class HueSatAdjustWindow : MonoBehaviour
{
    public LayerColorAdjuster adjuster;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public PaintInputBlocker inputBlocker;
    public StatusBarController statusBar;

    /// <summary>
    /// True between a successful Open and Close; it also gates Preview and makes Close run once.
    /// </summary>
    public bool isOpen;

    VisualElement appRoot;
    VisualElement overlay;
    Slider hue, sat, light, bright, contrast;
    Toggle invert;

    public void Initialize(UIDocument doc, LayerColorAdjuster colorAdjuster, PaintEngine engine, LayerManager layers, PaintInputBlocker blocker)
    {
        adjuster = colorAdjuster;
        paintEngine = engine;
        layerManager = layers;
        inputBlocker = blocker;
        if (doc != null && doc.rootVisualElement != null)
            appRoot = doc.rootVisualElement.Q(null, "app") ?? doc.rootVisualElement;
    }

    public void Open(int layerIndex)
    {
        // An open session is canceled, not applied, before another starts.
        if (isOpen) Close(false);
        if (adjuster == null || appRoot == null) return;
        // When the adjuster refuses the layer, its reason is shown and no dialog opens.
        if (!adjuster.BeginAdjust(layerIndex))
        {
            Say(adjuster.lastFailureReason);
            return;
        }
        isOpen = true;
        if (inputBlocker != null) inputBlocker.colorAdjustActive = true;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Only a click on the background closes; clicks inside the box target other elements.
        overlay.RegisterCallback<PointerDownEvent>(e => { if (e.target == overlay) Close(false); });
        overlay.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode != KeyCode.Escape) return;
            Close(false);
            e.StopPropagation();
        });
        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        string name = layerManager != null ? layerManager.GetLayerName(layerIndex) : "layer";
        Label title = new Label("Adjust Color - " + name);
        title.AddToClassList("modal-title");
        box.Add(title);

        // Hue is in degrees, −180 to 180; the other sliders run −1 to 1, and 0 everywhere means
        // unchanged.
        hue = AddSlider(box, "Hue", -180f, 180f);
        sat = AddSlider(box, "Saturation", -1f, 1f);
        light = AddSlider(box, "Lightness", -1f, 1f);
        bright = AddSlider(box, "Brightness", -1f, 1f);
        contrast = AddSlider(box, "Contrast", -1f, 1f);
        invert = new Toggle("Invert");
        invert.RegisterValueChangedCallback(e => Preview());
        box.Add(invert);

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);
        // Reset sets all controls without notifications, then previews once, not six times.
        Button reset = new Button(Reset) { text = "Reset" };
        reset.AddToClassList("modal-btn");
        buttons.Add(reset);
        Button cancel = new Button(() => Close(false)) { text = "Cancel" };
        cancel.AddToClassList("modal-btn");
        buttons.Add(cancel);
        Button apply = new Button(() => Close(true)) { text = "Apply" };
        apply.AddToClassList("modal-btn");
        apply.AddToClassList("save-opt-confirm");
        buttons.Add(apply);

        appRoot.Add(overlay);
        // Focus on Apply lets Escape bubble from the button to the overlay's key handler.
        apply.Focus();
    }

    Slider AddSlider(VisualElement parent, string label, float lo, float hi)
    {
        Slider s = new Slider(label, lo, hi) { value = 0f };
        s.AddToClassList("modal-slider");
        s.RegisterValueChangedCallback(e => Preview());
        parent.Add(s);
        return s;
    }

    void Preview()
    {
        // Late value changes after Close are ignored.
        if (!isOpen || adjuster == null) return;
        adjuster.Preview(hue.value, sat.value, light.value, bright.value, contrast.value, invert.value);
    }

    void Reset()
    {
        hue.SetValueWithoutNotify(0f);
        sat.SetValueWithoutNotify(0f);
        light.SetValueWithoutNotify(0f);
        bright.SetValueWithoutNotify(0f);
        contrast.SetValueWithoutNotify(0f);
        invert.SetValueWithoutNotify(false);
        Preview();
    }

    void Close(bool keep)
    {
        if (!isOpen) return;
        isOpen = false;
        if (adjuster != null)
        {
            // Commit keeps the previewed result; Cancel restores the layer.
            if (keep) adjuster.Commit();
            else adjuster.Cancel();
        }
        if (inputBlocker != null) inputBlocker.colorAdjustActive = false;
        if (overlay != null) overlay.RemoveFromHierarchy();
        overlay = null;
        Say(keep ? "Color adjustment applied." : "Color adjustment canceled.");
    }

    void Say(string msg)
    {
        // Empty messages, such as a missing failure reason, leave the status bar unchanged.
        if (statusBar != null && !string.IsNullOrEmpty(msg)) statusBar.SetStatus(msg);
    }
}
