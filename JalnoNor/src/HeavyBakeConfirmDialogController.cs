/*
 * Shows a modal yes/no question before an expensive operation and routes the answer to one of two
 * callbacks. Show replaces any open dialog, builds the overlay and box in code, and stores the
 * cancel callback in pendingCancel. Confirm clears that callback and runs onConfirm. Cancel, a
 * click on the overlay or Escape runs the stored cancel exactly once. Initialize must run first;
 * without it Show proceeds straight to the confirm callback.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Asks before a normal bake from a very dense source: every triangle of it gets an exact collider
/// first, which takes a while on a multi-million triangle sculpt.
///
/// Click outside / Escape = Cancel. Built in code like every dialog here.
/// </summary>
public class HeavyBakeConfirmDialogController : MonoBehaviour
{
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement appRoot;

    private VisualElement overlay;
    private VisualElement box;
    /// <summary>
    /// Cancel callback of the dialog now showing; it is cleared whenever the dialog closes, so it
    /// never fires twice.
    /// </summary>
    private Action pendingCancel;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument != null)
        {
            VisualElement root = uiDocument.rootVisualElement;
            // Dialogs attach to the element with class "app" when present, else to the document
            // root.
            appRoot = root.Q(null, "app") ?? root;
        }
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
    }

    /// <summary>Shows the question for a source of the given size; without Initialize the bake goes ahead.</summary>
    public void Show(long triangles, string sourceName, Action onConfirm, Action onCancel)
    {
        if (appRoot == null)
        {
            Debug.LogWarning("[HeavyBakeConfirmDialog] Not initialized.");
            // Without a UI there is nobody to ask, so the operation goes ahead.
            onConfirm?.Invoke();
            return;
        }

        // Any earlier dialog is removed first; because Hide clears pendingCancel, that dialog's
        // cancel callback is dropped, not invoked.
        Hide();
        pendingCancel = onCancel;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only clicks on the dim background cancel; clicks inside the box have another target.
            if (evt.target == overlay) Cancel();
        });
        // Key events reach the overlay by bubbling from the focused confirm button inside it.
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape) return;
            Cancel();
            evt.StopPropagation();
        });

        box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        BuildView(triangles, sourceName, onConfirm);
        appRoot.Add(overlay);
    }

    public void Hide()
    {
        if (overlay != null) { overlay.RemoveFromHierarchy(); overlay = null; }
        box = null;
        pendingCancel = null;
    }

    private void BuildView(long triangles, string sourceName, Action onConfirm)
    {
        box.Clear();

        Label title = new Label("Bake From a Heavy Source?");
        title.AddToClassList("modal-title");
        box.Add(title);

        string name = string.IsNullOrEmpty(sourceName) ? "The source" : sourceName;
        // Invariant "N0" formatting groups digits with commas, so 2500000 shows as "2,500,000" on
        // any system locale.
        Label message = new Label(
            name + " has " + triangles.ToString("N0", CultureInfo.InvariantCulture) + " triangles. " +
            "Before the bake can trace it, JalnoNor prepares an exact collision copy of every one of " +
            "them, which takes a while and a good deal of memory. A progress bar shows while it works, " +
            "and you can cancel at any point.");
        message.AddToClassList("modal-message");
        box.Add(message);

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        Button cancelBtn = new Button();
        cancelBtn.text = "Cancel";
        cancelBtn.AddToClassList("modal-btn");
        cancelBtn.clicked += Cancel;
        buttons.Add(cancelBtn);

        Button confirmBtn = new Button();
        confirmBtn.text = "Bake it, I can wait";
        confirmBtn.AddToClassList("modal-btn");
        confirmBtn.AddToClassList("save-opt-confirm");
        confirmBtn.clicked += () =>
        {
            // Clearing the cancel before Hide makes sure a confirm can never also count as a
            // cancel.
            pendingCancel = null;
            Hide();
            onConfirm?.Invoke();
        };
        buttons.Add(confirmBtn);
        // Focus is deferred because the overlay is attached to the app only after BuildView
        // returns.
        confirmBtn.schedule.Execute(() => confirmBtn.Focus());
    }

    private void Cancel()
    {
        // The callback is taken before Hide clears it, and invoked after removal so it may open a
        // new dialog.
        var cb = pendingCancel;
        pendingCancel = null;
        Hide();
        cb?.Invoke();
    }
}
