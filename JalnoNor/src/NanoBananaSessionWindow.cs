// The Nano Banana session window: the open photograph, the prompt, what came back, and Send / Paint / Retake / Close.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A floating panel over the viewport for the brush's current shot. It shows the photograph and the
/// returned picture side by side, keeps the user's prompt in NanoBananaKeyStore, and hands each button to
/// the brush. The brush calls SyncPrompt and ShowShot when a photo is taken and Refresh whenever its
/// state changes.
/// </summary>
public class NanoBananaSessionWindow : MonoBehaviour
{
    public NanoBananaBrushController brush;
    public UIDocument uiDocument;
    public UIThemeController theme;

    private VisualElement panel;
    private TextField promptField;
    private Image captureImage;
    private Image resultImage;
    private Label stateLabel;
    private Button sendButton;
    private Button paintButton;
    private Button retakeButton;
    /// <summary>
    /// True only while a built panel is displayed, so IsOpen stays false when the document could
    /// not be found.
    /// </summary>
    private bool open;

    public bool IsOpen
    {
        get { return open; }
    }

    public void SetOpen(bool on)
    {
        if (on) Build();
        // If Build could not make the panel, open stays false and nothing is shown.
        open = on && panel != null;
        if (panel != null) panel.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // Refreshes on opening so the pictures, buttons and state line match the brush's current
        // shot.
        if (open) Refresh();
    }

    /// <summary>Loads the saved prompt into the field.</summary>
    public void SyncPrompt()
    {
        Build();
        // The saved prompt is set without notification, so the change callback does not save it
        // straight back.
        if (promptField != null) promptField.SetValueWithoutNotify(NanoBananaKeyStore.LoadPrompt());
    }

    /// <summary>Opens the window on the brush's current shot.</summary>
    public void ShowShot()
    {
        SetOpen(true);
    }

    public void Refresh()
    {
        // Before the panel is built there is nothing to refresh, and the image and button fields
        // are still null.
        if (panel == null) return;
        NanoBananaShot shot = brush != null ? brush.shot : null;
        captureImage.image = shot != null ? shot.capture : null;
        resultImage.image = shot != null ? shot.result : null;
        bool busy = brush != null && brush.busy;
        bool hasShot = shot != null && shot.capture != null;
        // One button serves three roles: Stop while busy, Try again once a result exists,
        // otherwise Send. OnSend reads brush.busy to choose between cancelling and sending.
        sendButton.text = busy ? "Stop" : shot != null && shot.HasResult ? "Try again" : "Send";
        // Enabled whenever a capture exists, which also keeps Stop pressable during a request.
        sendButton.SetEnabled(hasShot);
        // Paint needs a result and no running request.
        paintButton.SetEnabled(!busy && shot != null && shot.HasResult);
        retakeButton.SetEnabled(!busy && hasShot);
        // The prompt cannot be edited while a request runs.
        promptField.SetEnabled(!busy);
        stateLabel.text = StateText(shot, busy);
    }

    private string StateText(NanoBananaShot shot, bool busy)
    {
        // The first match wins: running phase, last refusal, last result, then guidance based on
        // the shot. For example, an empty phase at 7.9 seconds reads "Working (7 s)".
        if (brush == null) return "The NanoBanana brush is not wired up in this session.";
        if (busy)
        {
            string phase = string.IsNullOrEmpty(brush.phase) ? "Working" : brush.phase;
            return phase + " (" + Mathf.FloorToInt(brush.ElapsedSeconds()) + " s)";
        }
        if (!string.IsNullOrEmpty(brush.lastRefusal)) return brush.lastRefusal;
        if (!string.IsNullOrEmpty(brush.lastResult)) return brush.lastResult;
        if (shot == null) return "Click in the view to photograph a square.";
        if (!shot.HasResult) return "Edit the prompt if you want to, then press Send.";
        return "Compare them, then Paint or Try again.";
    }

    private void Build()
    {
        if (panel != null) return;
        // Borrows the brush's document when none was wired here.
        if (uiDocument == null && brush != null) uiDocument = brush.uiDocument;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The FindObjectOfType search with true includes inactive objects.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        panel = new VisualElement();
        panel.name = "nano-banana-session";
        panel.AddToClassList("floating-panel");
        panel.style.position = Position.Absolute;
        panel.style.right = 16f;
        panel.style.top = 64f;
        panel.style.width = 420f;
        panel.style.paddingLeft = 10f;
        panel.style.paddingRight = 10f;
        panel.style.paddingTop = 8f;
        panel.style.paddingBottom = 10f;
        panel.style.backgroundColor = new Color(0.12f, 0.125f, 0.14f, 0.97f);
        // Hidden until SetOpen displays it.
        panel.style.display = DisplayStyle.None;

        panel.Add(NanoBananaWidgets.SectionLabel("AI BRUSH"));

        var pictures = new VisualElement();
        pictures.style.flexDirection = FlexDirection.Row;
        pictures.style.justifyContent = Justify.SpaceBetween;
        pictures.style.marginTop = 6f;
        captureImage = Picture(pictures, "Photographed");
        resultImage = Picture(pictures, "Came back");
        panel.Add(pictures);

        panel.Add(NanoBananaWidgets.SectionLabel("PROMPT"));
        promptField = NanoBananaWidgets.Multiline(60f);
        promptField.RegisterValueChangedCallback(evt =>
        {
            // Every change of value is saved at once. A failure is shown in the state line until
            // the next Refresh rewrites it.
            if (!NanoBananaKeyStore.SavePrompt(evt.newValue, out string error) && stateLabel != null)
                stateLabel.text = "The prompt could not be saved: " + error;
        });
        panel.Add(promptField);

        stateLabel = NanoBananaWidgets.Body("");
        stateLabel.style.marginTop = 6f;
        panel.Add(stateLabel);

        var buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.marginTop = 8f;
        sendButton = AddButton(buttons, "Send", OnSend);
        paintButton = AddButton(buttons, "Paint", () => { if (brush != null) brush.PaintCurrentResult(); Refresh(); });
        retakeButton = AddButton(buttons, "Retake", () => { if (brush != null) brush.BeginRetake(); Refresh(); });
        // Close asks the brush to discard its shot before hiding the window.
        AddButton(buttons, "Close", () => { if (brush != null) brush.DiscardShot(); SetOpen(false); });
        panel.Add(buttons);

        uiDocument.rootVisualElement.Add(panel);
        // The theme is applied after the panel joins the document tree.
        if (theme != null) theme.Reapply(panel);
    }

    private void OnSend()
    {
        if (brush == null) return;
        // Follows the Send button's label: while busy the press cancels instead of sending.
        if (brush.busy) brush.RequestCancel();
        else brush.SendCurrentShot();
        Refresh();
    }

    private static Image Picture(VisualElement row, string caption)
    {
        var column = new VisualElement();
        // Two 196-pixel columns fit the 420-pixel panel's 400 pixels inside its paddings, leaving
        // 8 pixels between them under SpaceBetween.
        column.style.width = 196f;
        var image = new Image();
        image.scaleMode = ScaleMode.ScaleToFit;
        image.style.width = 196f;
        image.style.height = 196f;
        image.style.backgroundColor = new Color(0f, 0f, 0f, 0.35f);
        column.Add(image);
        Label label = NanoBananaWidgets.Body(caption);
        label.style.unityTextAlign = TextAnchor.MiddleCenter;
        column.Add(label);
        row.Add(column);
        return image;
    }

    private static Button AddButton(VisualElement row, string text, System.Action onClick)
    {
        var button = new Button(onClick);
        button.text = text;
        button.AddToClassList("tbtn");
        button.style.flexGrow = 1f;
        row.Add(button);
        return button;
    }
}
