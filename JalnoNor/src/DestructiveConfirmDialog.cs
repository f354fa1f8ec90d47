using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// In-app confirmation overlay for a destructive action: a confirm button and a Cancel button.
/// </summary>
public static class DestructiveConfirmDialog
{
    public static VisualElement Show(
        VisualElement appRoot,
        string title,
        string message,
        string confirmText,
        Action onConfirm,
        Action onCancel = null)
    {
        // With no root the overlay cannot be shown, so neither callback runs.
        if (appRoot == null)
        {
            // Refuse rather than confirm silently.
            Debug.LogWarning("[DestructiveConfirmDialog] No app root - refusing to run \"" + confirmText + "\" without asking.");
            return null;
        }

        var overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.focusable = true;   // Escape lands on the dialog, not on whatever had focus behind it

        // Cancel and confirm both detach the overlay before calling back, so a callback that opens
        // another dialog stacks on a clean root.
        Action cancel = () =>
        {
            overlay.RemoveFromHierarchy();
            if (onCancel != null) onCancel();
        };

        // Return and Enter cancel rather than confirm, so a stray keypress never runs the
        // destructive action.
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Escape, Return/Enter, and Cmd+. or Ctrl+. all cancel.
            if (evt.keyCode == KeyCode.Escape || evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter ||
                (evt.keyCode == KeyCode.Period && (evt.commandKey || evt.ctrlKey)))
            {
                cancel();
                // Stopping propagation keeps the key from reaching handlers behind the dialog.
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var head = new VisualElement();
        head.AddToClassList("modal-head");
        box.Add(head);

        // The icon is a tile with a glyph inside, both styled through USS classes.
        var iconTile = new VisualElement();
        iconTile.AddToClassList("modal-icon-tile");
        var iconGlyph = new VisualElement();
        iconGlyph.AddToClassList("modal-icon-glyph");
        // Clicks on the glyph fall through to the tile.
        iconGlyph.pickingMode = PickingMode.Ignore;
        iconTile.Add(iconGlyph);
        head.Add(iconTile);

        var titleLabel = new Label(title);
        titleLabel.AddToClassList("modal-title");
        titleLabel.AddToClassList("modal-head-title");
        head.Add(titleLabel);

        var messageLabel = new Label(message);
        messageLabel.AddToClassList("modal-message");
        box.Add(messageLabel);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        var confirm = new Button();
        confirm.text = confirmText;
        confirm.AddToClassList("modal-btn");
        confirm.AddToClassList("modal-btn-danger");
        confirm.clicked += () =>
        {
            // Removed first so onConfirm runs with the dialog already gone, even if it throws.
            overlay.RemoveFromHierarchy();
            if (onConfirm != null) onConfirm();
        };
        buttons.Add(confirm);

        var cancelBtn = new Button();
        cancelBtn.text = "Cancel";
        cancelBtn.AddToClassList("modal-btn");
        cancelBtn.AddToClassList("modal-btn-default");
        cancelBtn.clicked += () => cancel();
        buttons.Add(cancelBtn);

        // Clicking outside the box does not close the dialog; Escape still cancels.
        appRoot.Add(overlay);

        // Cancel gets the focus, not the destructive button.
        cancelBtn.Focus();

        // Returned so the caller can remove the dialog itself; null means nothing was shown.
        return overlay;
    }
}
