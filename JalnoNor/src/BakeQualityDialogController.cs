/*
 * Builds the dialog in code on each Show and tears it down in Hide, so overlay also serves as the
 * open flag. The controls are copied into the LightingBaker's fields only when Bake is pressed.
 * The baker then reports back through SetProgress, and its completion callback posts the result to
 * the status bar and hides the dialog. While a bake runs, the left button becomes Stop and
 * requests a cancel instead of closing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Bake Max Quality: a modal that bakes the scene lighting into its own layer at a chosen
/// resolution, with shadows and ambient light, showing the bake's progress and letting it be
/// canceled. Opened from the layer context menu.
/// </summary>
public class BakeQualityDialogController : MonoBehaviour
{
    public LightingBaker lightingBaker;
    public StatusBarController statusBar;

    /// <summary>
    /// 0 means the layer's own resolution, as its label says. Dropdown index i maps directly to
    /// entry i here.
    /// </summary>
    static readonly int[] Resolutions = { 0, 1024, 2048, 4096, 8192 };

    private VisualElement appRoot;
    private VisualElement overlay;
    private DropdownField resolutionField;
    private Toggle shadowsToggle;
    private Toggle ambientToggle;
    private Slider exposureSlider;
    private VisualElement fill;
    private Label progressLabel;
    private Button bakeButton;
    private Button closeButton;

    public bool IsShowing { get { return overlay != null; } }

    public void Initialize(UIDocument doc, LightingBaker baker, StatusBarController status)
    {
        lightingBaker = baker;
        statusBar = status;
        if (doc == null || doc.rootVisualElement == null) return;
        // Falls back to the document root when no element has the app class.
        appRoot = doc.rootVisualElement.Q(null, "app") ?? doc.rootVisualElement;
    }

    public void Show()
    {
        // Stops a second overlay from being stacked on the open one.
        if (IsShowing) return;
        if (appRoot == null)
        {
            // Lazy setup when Initialize was never called, keeping the baker and status bar
            // already assigned.
            UIDocument doc = FindObjectOfType<UIDocument>();
            if (doc != null) Initialize(doc, lightingBaker, statusBar);
        }
        if (appRoot == null) return;
        if (lightingBaker == null)
        {
            // Reports through the status bar only; no dialog opens.
            Say("Lighting bake is not available.");
            return;
        }
        overlay = new VisualElement();
        overlay.name = "bake-quality-overlay";
        overlay.AddToClassList("modal-overlay");
        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.width = 420f;
        overlay.Add(box);
        Label title = new Label("Bake Max Quality");
        title.AddToClassList("modal-title");
        box.Add(title);
        Label message = new Label("Bakes the scene's lights into a Lighting layer. Higher resolutions take longer.");
        message.AddToClassList("modal-message");
        box.Add(message);

        var choices = new List<string>();
        int selected = 0;
        for (int i = 0; i < Resolutions.Length; i++)
        {
            choices.Add(Resolutions[i] <= 0 ? "Layer resolution" : Resolutions[i] + " px");
            // Preselects the entry that matches the baker's resolution. A value not in the table,
            // such as 3000, leaves entry 0 selected.
            if (Resolutions[i] == lightingBaker.resolution) selected = i;
        }
        resolutionField = new DropdownField("Resolution", choices, selected);
        box.Add(resolutionField);
        shadowsToggle = new Toggle("Cast shadows");
        shadowsToggle.value = lightingBaker.castShadows;
        box.Add(shadowsToggle);
        ambientToggle = new Toggle("Include ambient light");
        ambientToggle.value = lightingBaker.includeAmbient;
        box.Add(ambientToggle);
        exposureSlider = new Slider("Exposure", 0.25f, 4f);
        exposureSlider.value = lightingBaker.exposure;
        box.Add(exposureSlider);

        // The progress bar is a fixed track with a fill child whose width percent SetProgress
        // updates.
        VisualElement track = new VisualElement();
        track.style.height = 6f;
        track.style.marginTop = 8f;
        track.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
        box.Add(track);
        fill = new VisualElement();
        fill.AddToClassList("accent-bg");
        fill.style.height = Length.Percent(100f);
        fill.style.width = Length.Percent(0f);
        track.Add(fill);
        progressLabel = new Label("");
        progressLabel.AddToClassList("modal-message");
        box.Add(progressLabel);

        VisualElement buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        closeButton = new Button(OnClose);
        closeButton.text = "Cancel";
        closeButton.AddToClassList("tbtn");
        buttons.Add(closeButton);
        bakeButton = new Button(Bake);
        bakeButton.text = "Bake";
        bakeButton.AddToClassList("tbtn");
        buttons.Add(bakeButton);
        box.Add(buttons);

        appRoot.Add(overlay);
        overlay.BringToFront();
    }

    public void Hide()
    {
        if (overlay != null) overlay.RemoveFromHierarchy();
        overlay = null;
        fill = null;
        progressLabel = null;
    }

    void OnClose()
    {
        // While baking, the button only asks for a cancel; the dialog stays until the completion
        // callback hides it.
        if (lightingBaker != null && lightingBaker.isBaking)
        {
            lightingBaker.RequestCancel();
            return;
        }
        Hide();
    }

    void Bake()
    {
        // Repeat presses during a bake do nothing, besides the button being disabled below.
        if (lightingBaker == null || lightingBaker.isBaking) return;
        int index = resolutionField != null ? resolutionField.index : 0;
        // The clamp turns a -1 index (nothing chosen) into entry 0.
        lightingBaker.resolution = Resolutions[Mathf.Clamp(index, 0, Resolutions.Length - 1)];
        // A missing toggle counts as on.
        lightingBaker.castShadows = shadowsToggle == null || shadowsToggle.value;
        lightingBaker.includeAmbient = ambientToggle == null || ambientToggle.value;
        if (exposureSlider != null) lightingBaker.exposure = exposureSlider.value;
        if (bakeButton != null) bakeButton.SetEnabled(false);
        SetProgress(0f, "Starting...");
        // The baker calls SetProgress directly as its progress callback.
        lightingBaker.StartBakeIntoOwnLayer(SetProgress, ok =>
        {
            // lastBakeCanceled decides whether a failed result reads as canceled or as an error.
            string msg = ok ? "Lighting baked into layer \"" + lightingBaker.LayerName() + "\"."
                : lightingBaker.lastBakeCanceled ? "Lighting bake canceled." : "Lighting bake failed. Check console.";
            Say(msg);
            // The Bake button is not re-enabled, because the dialog is removed and the next Show
            // builds a fresh one.
            Hide();
        });
    }

    void SetProgress(float p, string detail)
    {
        if (fill != null) fill.style.width = Length.Percent(Mathf.Clamp01(p) * 100f);
        if (progressLabel != null) progressLabel.text = Mathf.RoundToInt(Mathf.Clamp01(p) * 100f) + "%  " + detail;
        // Any progress report, including the first "Starting..." one, relabels Cancel to Stop, in
        // step with OnClose's cancel path.
        if (closeButton != null) closeButton.text = "Stop";
    }

    void Say(string message)
    {
        // With no status bar the message is dropped.
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
