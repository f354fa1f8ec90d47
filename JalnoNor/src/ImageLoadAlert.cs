/*
 * Logs a warning, then adds a modal notice to the first UIDocument found, preferring its element
 * named "app". Failure builds the message from the file name and, when no message is given, from
 * ImageFileLoader.LastError; Summary joins its items one per line. Each notice is removed by OK,
 * Escape, Return or keypad Enter, and keeps no other state.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Tells the user an image could not be loaded: logs it and shows an in-app notice with an OK
/// button over the app root.
/// </summary>
public static class ImageLoadAlert
{
    public static void Failure(string path, string message = null)
    {
        // Only the file name appears in the notice; the full path goes to the log.
        string file = string.IsNullOrEmpty(path) ? "the image" : Path.GetFileName(path);
        if (string.IsNullOrEmpty(message))
        {
            message = "JalnoNor could not read that image file.";
            if (!string.IsNullOrEmpty(ImageFileLoader.LastError)) message += " Details: " + ImageFileLoader.LastError;
        }
        Debug.LogWarning("[ImageLoadAlert] " + path + ": " + message);
        Show("Could not load " + file, message);
    }

    /// <summary>One notice listing every item that failed; nothing when the list is empty.</summary>
    public static void Summary(string title, List<string> items)
    {
        if (items == null || items.Count == 0) return;
        // Items such as "a.png" and "b.jpg" become two lines in one notice.
        string body = string.Join("\n", items.ToArray());
        Debug.LogWarning("[ImageLoadAlert] " + title + ":\n" + body);
        Show(title, body);
    }

    private static void Show(string title, string message)
    {
        UIDocument doc = Object.FindObjectOfType<UIDocument>();
        // Without a UIDocument, only the log entry remains.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement.Q<VisualElement>("app") ?? doc.rootVisualElement;

        var overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Focusable so the overlay can take part in keyboard focus for the key handler below.
        overlay.focusable = true;

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var titleLabel = new Label(title);
        titleLabel.AddToClassList("modal-title");
        box.Add(titleLabel);

        var messageLabel = new Label(message);
        messageLabel.AddToClassList("modal-message");
        box.Add(messageLabel);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        var ok = new Button();
        ok.text = "OK";
        ok.AddToClassList("modal-btn");
        ok.AddToClassList("modal-btn-default");
        // Each notice removes only itself, so several notices can be stacked.
        ok.clicked += () => overlay.RemoveFromHierarchy();
        buttons.Add(ok);

        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape || evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                overlay.RemoveFromHierarchy();
                evt.StopPropagation();
            }
        });

        root.Add(overlay);
        // Focusing OK lets key presses bubble up to the overlay's KeyDown handler without a click.
        ok.Focus();
    }
}
