// The project's option modal: a title, a message, one button per choice and Cancel, built inside the UI document.
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shared by the export dialogs that offer a row of choices: a click outside the box or Escape
/// closes it, and every choice closes it before it runs.
/// </summary>
public abstract class OptionModalController : MonoBehaviour
{
    VisualElement appRoot;
    VisualElement overlay;

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        VisualElement root = doc.rootVisualElement;
        appRoot = root.Q(className: "app") ?? root;
    }

    public bool IsOpen
    {
        get { return overlay != null; }
    }

    /// <summary>False (with a warning under logTag) until Initialize has found the UI.</summary>
    protected bool Ready(string logTag)
    {
        if (appRoot != null) return true;
        Debug.LogWarning(logTag + " Not initialized.");
        return false;
    }

    /// <summary>Replaces any open modal with a new one and returns its button row for AddOption.</summary>
    protected VisualElement OpenModal(string title, string message)
    {
        Hide();
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == overlay) Hide(); });
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape) return;
            Hide();
            evt.StopPropagation();
        });
        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);
        Label titleLabel = new Label(title);
        titleLabel.AddToClassList("modal-title");
        box.Add(titleLabel);
        Label messageLabel = new Label(message);
        messageLabel.AddToClassList("modal-message");
        box.Add(messageLabel);
        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);
        return buttons;
    }

    protected void AddOption(VisualElement row, string text, Action choose)
    {
        Button b = new Button(() =>
        {
            Hide();
            choose();
        });
        b.text = text;
        b.AddToClassList("modal-btn");
        b.AddToClassList("save-opt-confirm");
        row.Add(b);
    }

    /// <summary>Adds Cancel after the options, shows the modal and focuses Cancel.</summary>
    protected void ShowModal(VisualElement row)
    {
        Button cancel = new Button(Hide);
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        row.Add(cancel);
        appRoot.Add(overlay);
        cancel.Focus();
    }

    public void Hide()
    {
        if (overlay == null) return;
        overlay.RemoveFromHierarchy();
        overlay = null;
    }
}
