/*
 * Builds an OK-only modal message box in UI Toolkit at runtime and attaches it under the first
 * element with class "app", or the panel root if there is none. Show first tears down any box it
 * already has open and records the title and message. If no UI root can be found, it logs a
 * warning instead of showing anything. Hide removes the overlay and clears isOpen. It runs from
 * the OK button, from Escape, Return, keypad Enter or Ctrl/Cmd+Period, and on destroy.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// An OK dialog shown when a touch-decimation Apply refuses to edit.
/// Built in C# only, with the shared modal styling.
/// </summary>
public class DecimateRefusalDialog : MonoBehaviour
{
    public UIDocument uiDocument;
    public bool isOpen;
    public string lastTitle = "", lastMessage = "";
    private VisualElement overlay;

    public void Show(string title, string message)
    {
        // Hide runs first so this component keeps at most one overlay in the tree, because the
        // overlay field is overwritten below.
        Hide();
        // These are stored before the UI-root check, so they still reflect the latest request when
        // only a warning is logged.
        lastTitle = title; lastMessage = message;
        if (uiDocument == null) {
            uiDocument = Object.FindObjectOfType<UIDocument>();
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null) {
            Debug.LogWarning("[DecimateRefusalDialog] No UI root: " + title.Replace("\n", " ") + " " + message);
            return;
        }
        var panelRoot = uiDocument.rootVisualElement;
        var root = panelRoot.Q(null, "app") ?? panelRoot;
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.focusable = true;
        overlay.RegisterCallback<KeyDownEvent>(evt => {
            if (evt.keyCode == KeyCode.Escape || evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter
                || (evt.keyCode == KeyCode.Period && (evt.commandKey || evt.ctrlKey))) {
                Hide();
                // Stopping the event keeps the dismissing key from also reaching handlers further
                // up the tree.
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);
        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);
        var titleLabel = new Label(title);
        titleLabel.AddToClassList("modal-title");
        box.Add(titleLabel);
        var msgLabel = new Label(message);
        msgLabel.AddToClassList("modal-message");
        box.Add(msgLabel);
        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);
        // OK-only: no Cancel pair.
        var ok = new Button();
        ok.text = "OK";
        ok.AddToClassList("modal-btn");
        ok.AddToClassList("modal-btn-default");
        ok.clicked += () => Hide();
        buttons.Add(ok);
        root.Add(overlay);
        // With OK focused, key presses bubble from the button up to the overlay's KeyDown handler.
        ok.Focus();
        isOpen = true;
    }

    public void Hide()
    {
        if (overlay != null) {
            overlay.RemoveFromHierarchy();
            // Clearing the field makes repeat Hide calls do nothing beyond resetting isOpen.
            overlay = null;
        }
        isOpen = false;
    }

    void OnDestroy()
    {
        Hide();
    }
}
