/*
 * Builds a modal notice under the app root. ShowImportError turns a path and an error into a
 * message and passes it to ShowMessage. ShowMessage records the title and text, logs them, removes
 * any notice already up, and builds the overlay, box, labels and OK button. Close is shared by the
 * OK button, the Esc/Enter key handler and ShowMessage itself, and does nothing harmful when
 * nothing is open. Initialize is optional, because ShowMessage looks up a UIDocument itself when
 * no root was set.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The in-app notice shown when a model could not be opened (and for other one-off alerts):
/// a title, the message, and OK. Esc, Enter or OK closes it.
/// </summary>
public class ImportErrorDialogController : MonoBehaviour
{
    /// <summary>
    /// Width of the box in pixels, read each time a notice is built.
    /// </summary>
    public float boxWidth = 440f;
    public bool isOpen;
    /// <summary>
    /// Kept after Close so the last notice can still be read; never null, because ShowMessage swaps
    /// a null title or message for an empty string.
    /// </summary>
    public string lastTitle = "";
    public string lastMessage = "";

    VisualElement appRoot;
    VisualElement overlay;

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        VisualElement root = doc.rootVisualElement;
        // Prefers the first element with the "app" class so the overlay covers the whole app;
        // falls back to the document root.
        appRoot = root.Q(null, "app") ?? root;
    }

    /// <summary>The model at path could not be opened; error says why.</summary>
    public void ShowImportError(string path, string error)
    {
        // With path "C:/models/chair.fbx" and error "Bad header", the message reads "JalnoNor
        // could not open chair.fbx.", a blank line, then "Bad header". An empty error leaves only
        // the first sentence.
        string file = string.IsNullOrEmpty(path) ? "the file" : Path.GetFileName(path);
        string message = "JalnoNor could not open " + file + "."
            + (string.IsNullOrEmpty(error) ? "" : "\n\n" + error);
        ShowMessage("Could not open the model", message);
    }

    public void ShowMessage(string title, string message)
    {
        lastTitle = title ?? "";
        lastMessage = message ?? "";
        // Logged before any UI work, so the text reaches the log even when no document is found
        // and nothing is shown.
        Debug.LogWarning("[ImportErrorDialog] " + lastTitle + ": " + lastMessage);
        // Only one notice exists at a time, so a second call replaces the first instead of
        // stacking on it.
        Close();
        if (appRoot == null)
        {
            UIDocument doc = FindObjectOfType<UIDocument>();
            if (doc != null) Initialize(doc);
        }
        if (appRoot == null) return;

        overlay = new VisualElement();
        overlay.name = "import-error-overlay";
        overlay.AddToClassList("modal-overlay");
        // The overlay is focusable and the OK button is focused at the end, so Esc or Enter
        // pressed on the button bubbles up to this key handler.
        overlay.focusable = true;
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape || evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                Close();
                evt.StopPropagation();
            }
        });

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.width = boxWidth;
        overlay.Add(box);

        var titleLabel = new Label(lastTitle);
        titleLabel.AddToClassList("modal-title");
        box.Add(titleLabel);

        var messageLabel = new Label(lastMessage);
        messageLabel.AddToClassList("modal-message");
        box.Add(messageLabel);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);
        var ok = new Button(Close) { text = "OK" };
        ok.AddToClassList("modal-btn");
        ok.AddToClassList("modal-btn-default");
        buttons.Add(ok);

        appRoot.Add(overlay);
        isOpen = true;
        // Focus is given after the overlay joins the tree, so key presses start at the button and
        // reach the overlay's handler.
        ok.Focus();
    }

    public void Close()
    {
        // Cleared even when there is no overlay, so the flag is false after any Close.
        isOpen = false;
        if (overlay == null) return;
        overlay.RemoveFromHierarchy();
        overlay = null;
    }
}
