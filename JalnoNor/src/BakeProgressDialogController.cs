using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The shared modal that long bakes show while they run: a title, what is happening, a progress bar
/// with the current step, and a Cancel button. One bake owns it at a time (callers check IsOpen).
/// Finish shows the outcome with a Close button, or closes at once when there is nothing to say.
/// </summary>
public class BakeProgressDialogController : MonoBehaviour
{
    public float boxWidth = 420f;

    private VisualElement appRoot;
    private VisualElement overlay;
    private VisualElement fill;
    private Label messageLabel;
    private Label detailLabel;
    private Label percentLabel;
    private Button cancelButton;
    private Action onCancel;
    private bool isOpen;

    /// <summary>True from Show until Finish or Cancel closes the dialog.</summary>
    public bool IsOpen { get { return isOpen; } }

    public float Progress { get; private set; }

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        VisualElement root = doc.rootVisualElement;
        appRoot = root.Q(null, "app") ?? root;
    }

    public void Show(string title, string message, Action cancel = null)
    {
        Close();
        if (appRoot == null)
        {
            UIDocument doc = UnityEngine.Object.FindObjectOfType<UIDocument>();
            if (doc != null) Initialize(doc);
        }
        onCancel = cancel;
        Progress = 0f;
        isOpen = true;
        if (appRoot == null) return;

        overlay = ProgressModal.Overlay("bake-progress-overlay", boxWidth, out VisualElement box);
        ProgressModal.AddLabel(box, title ?? "", "modal-title");
        messageLabel = ProgressModal.AddLabel(box, message ?? "", "modal-message");
        fill = ProgressModal.AddBar(box, true);
        percentLabel = ProgressModal.AddLabel(box, "0%", "modal-message");
        detailLabel = ProgressModal.AddLabel(box, "", "modal-message");

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        cancelButton = new Button();
        cancelButton.text = "Cancel";
        cancelButton.AddToClassList("modal-btn");
        cancelButton.clicked += Cancel;
        cancelButton.SetEnabled(cancel != null);
        buttons.Add(cancelButton);

        appRoot.Add(overlay);
        overlay.BringToFront();
    }

    /// <summary>Progress from 0 to 1 and the step being worked on.</summary>
    public void SetProgress(float progress, string detail)
    {
        if (!isOpen) return;
        Progress = Mathf.Clamp01(progress);
        if (fill != null) fill.style.width = Length.Percent(Progress * 100f);
        if (percentLabel != null) percentLabel.text = Mathf.RoundToInt(Progress * 100f) + "%";
        if (detailLabel != null && detail != null) detailLabel.text = detail;
    }

    /// <summary>
    /// Ends the bake. With a message the dialog stays up showing it and a Close button; without
    /// one it closes at once.
    /// </summary>
    public void Finish(bool ok, string message = null)
    {
        onCancel = null;
        if (string.IsNullOrEmpty(message) || overlay == null)
        {
            Close();
            return;
        }
        isOpen = false;
        if (ok) SetFill(1f);
        if (percentLabel != null) percentLabel.text = ok ? "Done" : "Stopped";
        if (messageLabel != null) messageLabel.text = message;
        if (detailLabel != null) detailLabel.text = "";
        if (cancelButton != null)
        {
            cancelButton.clicked -= Cancel;
            cancelButton.text = "Close";
            cancelButton.SetEnabled(true);
            cancelButton.clicked += Close;
        }
    }

    private void SetFill(float p)
    {
        Progress = p;
        if (fill != null) fill.style.width = Length.Percent(p * 100f);
    }

    private void Cancel()
    {
        Action cancel = onCancel;
        Close();
        if (cancel != null) cancel();
    }

    public void Close()
    {
        isOpen = false;
        onCancel = null;
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
        fill = null;
        messageLabel = null;
        detailLabel = null;
        percentLabel = null;
        cancelButton = null;
    }
}
