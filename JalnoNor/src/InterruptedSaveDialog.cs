/*
 * Puts up a modal with three choices for an interrupted save. Show replaces any overlay already up
 * with a new one built from the find. Each button calls InterruptedSave to act on the find, then
 * Choose records the choice, removes the overlay and reports the result on the status bar and in
 * the log. IsShowing stays true until a button is pressed or Hide is called.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Offers a save a crash left behind: Recover installs it at its destination, Discard deletes
/// it, Later leaves it for the next start. Stays up (IsShowing) until one is chosen.
/// </summary>
public class InterruptedSaveDialog : MonoBehaviour
{
    public StatusBarController statusBar;
    /// <summary>
    /// Set to "later", "discard" or "recover" by Choose; empty until a choice is made.
    /// </summary>
    public string lastChoice = "";

    VisualElement appRoot;
    VisualElement overlay;

    public bool IsShowing { get { return overlay != null; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        // Uses the first element with the "app" class so the overlay covers the app; falls back to
        // the root.
        appRoot = doc.rootVisualElement.Q(null, "app") ?? doc.rootVisualElement;
    }

    public void Show(InterruptedSaveFind find)
    {
        // Does nothing when Initialize found no root.
        if (find == null || appRoot == null) return;
        Hide();
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);
        var title = new Label("Recover an unfinished save?");
        title.AddToClassList("modal-title");
        box.Add(title);
        var message = new Label("JalnoNor stopped while saving " + find.Describe() + ". The save was written in full but never put in place.\n\n"
            + "Recover puts it at " + find.targetPath + " (a file already there is kept beside it).");
        message.AddToClassList("modal-message");
        box.Add(message);
        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);
        buttons.Add(MakeButton("Later", () => Choose("later", "The unfinished save is kept and will be offered again next time.")));
        buttons.Add(MakeButton("Discard", () =>
        {
            bool gone = InterruptedSave.Discard(find);
            Choose("discard", gone ? "The unfinished save was deleted." : "The unfinished save could not be deleted.");
        }));
        buttons.Add(MakeButton("Recover", () =>
        {
            string error;
            bool ok = InterruptedSave.Recover(find, out error);
            // On failure, the status shows the error text Recover gave back.
            Choose("recover", ok ? "Recovered " + find.FileName + " - open it from Open Project." : error);
        }, true));
        appRoot.Add(overlay);
    }

    Button MakeButton(string text, System.Action action, bool primary = false)
    {
        var b = new Button(action) { text = text };
        b.AddToClassList("modal-btn");
        // Recover is the only button given the primary style.
        b.AddToClassList(primary ? "modal-btn-primary" : "modal-btn-default");
        return b;
    }

    void Choose(string choice, string message)
    {
        lastChoice = choice;
        // Hidden before reporting, so IsShowing is already false when the status is set.
        Hide();
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(message);
        Debug.Log("[InterruptedSave] " + message);
    }

    public void Hide()
    {
        if (overlay == null) return;
        overlay.RemoveFromHierarchy();
        overlay = null;
    }
}
