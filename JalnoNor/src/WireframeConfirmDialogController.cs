using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Asks before building the wireframe mesh: the whole object is re-drawn as a
/// second mesh of every edge, so a heavy model has a real cost.
///
/// Click outside / Escape = Cancel.
///
/// Built in code like every dialog here.
/// </summary>
public class WireframeConfirmDialogController : MonoBehaviour
{
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement appRoot;

    private VisualElement overlay;
    private VisualElement box;
    private Action pendingCancel;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument != null)
        {
            VisualElement root = uiDocument.rootVisualElement;
            // The element with the "app" class is preferred as the host; without one the dialog
            // goes on the document root.
            appRoot = root.Q(null, "app") ?? root;
        }
        // Passing true lets the search also find an inactive theme controller.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
    }

    // polygons is the model's polygon count, shown in the message.
    public void Show(int polygons, Action onConfirm, Action onCancel)
    {
        // Without Initialize there is nowhere to show the dialog, so the build goes ahead as if
        // the user had confirmed.
        if (appRoot == null)
        {
            Debug.LogWarning("[WireframeConfirmDialog] Not initialized.");
            onConfirm?.Invoke();
            return;
        }

        // Any open copy is removed first, and its cancel handler is dropped without being called,
        // so only one dialog is up at a time.
        Hide();
        pendingCancel = onCancel;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only a press on the dim backdrop itself cancels; presses inside the box have the box
            // or a child as target.
            if (evt.target == overlay) Cancel();
        });
        // Escape cancels. A dialog that swallows Escape strands the user with no
        // keyboard way out.
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape) return;
            Cancel();
            evt.StopPropagation();
        });

        box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        BuildView(polygons, onConfirm);
        appRoot.Add(overlay);
    }

    public void Hide()
    {
        if (overlay != null) { overlay.RemoveFromHierarchy(); overlay = null; }
        box = null;
        pendingCancel = null;
    }

    private void BuildView(int polygons, Action onConfirm)
    {
        box.Clear();

        Label title = new Label("Set Up Wireframe?");
        title.AddToClassList("modal-title");
        box.Add(title);

        Label message = new Label(
            "A JalnoNor wireframe is not just a display mode - behind the scenes it " +
            "builds an entire second mesh of every edge in your model. This model is " +
            FormatPolys(polygons) + " polygons, so that build will take a while. A " +
            "progress bar will show while it works, and you can cancel it at any point.");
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
        confirmBtn.text = "Do it, I can wait";
        confirmBtn.AddToClassList("modal-btn");
        confirmBtn.AddToClassList("save-opt-confirm");
        confirmBtn.clicked += () =>
        {
            // Clearing pendingCancel before Hide means confirming never also runs the cancel
            // handler.
            pendingCancel = null;
            Hide();
            onConfirm?.Invoke();
        };
        buttons.Add(confirmBtn);

        // Focus goes to the confirm button, so the keyboard lands inside the dialog and Enter
        // confirms.
        confirmBtn.schedule.Execute(() => confirmBtn.Focus());
    }

    private void Cancel()
    {
        // The handler is taken and cleared before Hide, and called after it, so it runs at most
        // once even if it reopens the dialog.
        var cb = pendingCancel;
        pendingCancel = null;
        Hide();
        cb?.Invoke();
    }

    // Invariant culture, so the count reads the same in every locale.
    private static string FormatPolys(int n)
    {
        // "N0" adds group separators and no decimals: 1234567 shows as 1,234,567.
        return n.ToString("N0", CultureInfo.InvariantCulture);
    }
}
