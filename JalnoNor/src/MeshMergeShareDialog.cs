/*
 * Builds a UI Toolkit modal asking whether a newly added mesh should share the UV map of a part
 * already on the model or keep its own texture set. Show replaces any open overlay, stores the two
 * callbacks, and builds one button per part name plus Cancel and Keep Separate. It then attaches
 * the overlay and focuses Keep Separate. Choose and Cancel clear both stored callbacks and remove
 * the overlay before invoking the saved callback, so each shown dialog reports at most once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Modal asked when a new mesh lands while another part already exists: share that part's
/// UV map (one texture set on export) or keep a separate set.
/// The overlay is added to the UIDocument's "app" element (or its root) on Show and removed again
/// from the hierarchy when a choice is made.
/// </summary>
public class MeshMergeShareDialog : MonoBehaviour
{
    public UIDocument uiDocument;

    public Color choiceBorderColor = new Color(0.204f, 0.878f, 0.408f, 1f); // #34E068
    public float choiceBorderWidth = 2f;
    /// <summary>
    /// Cap on the part list's height in pixels; longer lists scroll inside the box.
    /// </summary>
    public float listMaxHeight = 280f;

    /// <summary>
    /// Non-null only while the dialog is attached; IsShowing and Remove both key off it.
    /// </summary>
    private VisualElement overlay;
    private Action<int> onChosen;
    private Action onCancel;

    public bool IsShowing => overlay != null;

    /// <param name="partNames">Names of the parts already on the model, one row each.</param>
    /// <param name="chosen">-1 = keep separate, otherwise the index of the chosen row in partNames.</param>
    /// <param name="cancelled">Drop abandoned: nothing added.</param>
    public bool Show(string fileName, int newPartCount, List<string> partNames, Action<int> chosen, Action cancelled)
    {
        // Only the overlay is dropped here; a previous dialog's callbacks are overwritten below
        // without being invoked.
        Remove(); // never two dialogs in flight

        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        // With no document root, nothing is built and neither callback will ever fire, so the
        // caller must act on the false return.
        if (root == null) return false;
        VisualElement app = root.Q(className: "app") ?? root;

        onChosen = chosen;
        onCancel = cancelled;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Focusable so key events from the focused button bubble up to this bubble-phase handler.
        overlay.focusable = true;
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Escape or Ctrl/Cmd+Delete cancels, while Enter acts like Keep Separate (index -1).
            if (evt.keyCode == KeyCode.Escape ||
                (evt.keyCode == KeyCode.Delete && (evt.commandKey || evt.ctrlKey)))
            {
                Cancel();
                // Stops the key from also reaching handlers higher in the app.
                evt.StopPropagation();
            }
            else if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                Choose(-1);
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.borderTopColor = box.style.borderBottomColor =
            box.style.borderLeftColor = box.style.borderRightColor = choiceBorderColor;
        box.style.borderTopWidth = box.style.borderBottomWidth =
            box.style.borderLeftWidth = box.style.borderRightWidth = choiceBorderWidth;
        overlay.Add(box);

        var title = new Label("Share a UV map?");
        title.AddToClassList("modal-title");
        box.Add(title);

        string partsWord = newPartCount == 1 ? "1 part" : newPartCount + " parts";
        var message = new Label(fileName + " (" + partsWord + ") can keep its own texture set, " +
            "or share the UV map of a part already on the model, so the two export as ONE image " +
            "set. Share only when its UVs were laid out beside that part's islands. Adding a mesh " +
            "clears the undo history.");
        message.AddToClassList("modal-message");
        message.style.whiteSpace = WhiteSpace.Normal;
        box.Add(message);

        var listLabel = new Label("Share with:");
        listLabel.AddToClassList("modal-message");
        listLabel.style.marginTop = 6f;
        listLabel.style.marginBottom = 2f;
        box.Add(listLabel);

        var list = new ScrollView(ScrollViewMode.Vertical);
        list.style.maxHeight = listMaxHeight;
        list.style.marginBottom = 8f;
        box.Add(list);
        for (int i = 0; i < partNames.Count; i++)
        {
            // Copies the loop variable so each click lambda keeps its own row index; for example,
            // the third row passes 2.
            int index = i;
            var row = new Button();
            row.text = partNames[i];
            row.tooltip = "Share " + partNames[i] + "'s UV map: one image set for both on export.";
            row.AddToClassList("modal-btn");
            row.style.unityTextAlign = TextAnchor.MiddleLeft;
            row.style.marginLeft = 0f;
            row.style.marginRight = 0f;
            row.style.marginBottom = 3f;
            row.clicked += () => Choose(index);
            list.Add(row);
        }

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        var cancel = new Button();
        cancel.text = "Cancel";
        cancel.tooltip = "Do not add the mesh.";
        cancel.AddToClassList("modal-btn");
        cancel.clicked += Cancel;
        buttons.Add(cancel);

        var separate = new Button();
        separate.text = "Keep Separate";
        separate.tooltip = "The new mesh gets its own texture set.";
        separate.AddToClassList("modal-btn");
        separate.AddToClassList("modal-btn-default");
        separate.clicked += () => Choose(-1);
        buttons.Add(separate);

        app.Add(overlay);
        // Moves the overlay to the end of app's children so it draws above the other content.
        overlay.BringToFront();
        // Gives keyboard focus to the default choice, so Enter and Escape work at once.
        separate.Focus();
        return true;
    }

    public void Remove()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
    }

    private void Choose(int positional)
    {
        // The callback is saved and both fields cleared before Remove and Invoke, so a callback
        // that calls Show again keeps the new dialog's callbacks.
        Action<int> c = onChosen;
        onChosen = null;
        onCancel = null;
        Remove();
        c?.Invoke(positional);
    }

    private void Cancel()
    {
        // Same order as Choose, so Cancel and Choose cannot both fire for one dialog.
        Action c = onCancel;
        onChosen = null;
        onCancel = null;
        Remove();
        c?.Invoke();
    }
}
