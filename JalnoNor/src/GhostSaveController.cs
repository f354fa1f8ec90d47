/*
 * Builds the window under the app element on the first Open, and afterwards hides it through
 * display rather than removing it. Every open, save or delete rebuilds the list from store.Names()
 * and resets the name field to the next "Ghost N". Results of saving and restoring are reported on
 * the status bar.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The "Saved ghosts" window: saves the Ghost brush's current marks under a name
/// (GhostPaintStore) and lists the saved sets, each with Hide (put back and hide), Mark (put
/// back, shown) and Delete.
/// </summary>
public class GhostSaveController : MonoBehaviour
{
    public StatusBarController statusBar;

    GhostPaintStore store;
    MeshGhoster ghoster;
    UIDocument uiDocument;
    VisualElement window;
    TextField nameField;
    VisualElement list;

    /// <summary>
    /// Only stores the references. Nothing is built until Open.
    /// </summary>
    public void Initialize(UIDocument doc, GhostPaintStore ghostStore, MeshGhoster meshGhoster)
    {
        uiDocument = doc;
        store = ghostStore;
        ghoster = meshGhoster;
    }

    void Build()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        window = new VisualElement { name = "ghost-save-window" };
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.right = 24; window.style.top = 80;
        window.style.width = 320; window.style.maxHeight = 460;

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.Add(WindowChromeButtons.CreateCloseButton(Close, "Close"));
        var title = new Label("Saved ghosts");
        title.AddToClassList("stamps-window-title");
        header.Add(title);
        window.Add(header);

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        nameField = new TextField { value = "Ghost 1" };
        nameField.style.flexGrow = 1;
        row.Add(nameField);
        var save = new Button(SaveCurrent) { text = "Save" };
        save.AddToClassList("tbtn");
        row.Add(save);
        window.Add(row);

        list = new ScrollView();
        list.style.flexGrow = 1;
        window.Add(list);
        (root.Q("app") ?? root).Add(window);
    }

    public void Open()
    {
        if (window == null) Build();
        // Build leaves window null when there is no document, and Open then stops.
        if (window == null) return;
        Refresh();
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
    }

    void Close()
    {
        if (window != null) window.style.display = DisplayStyle.None;
    }

    void SaveCurrent()
    {
        if (store == null) return;
        // Hands its own ghoster to the store, so the save uses it instead of the store's lookup.
        if (ghoster != null) store.ghoster = ghoster;
        string name = nameField.value;
        // The store cleans the name itself, and the message only trims it.
        Say(store.Save(name) ? "Saved the ghosted faces as \"" + name.Trim() + "\"." : "Nothing is ghosted to save, or the name is empty.");
        Refresh();
    }

    void Refresh()
    {
        // Relies on Build having made list. Refresh is reached only through Open or the window's
        // own buttons.
        list.Clear();
        if (store == null) return;
        foreach (string n in store.Names())
        {
            string name = n;
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            var label = new Label(name);
            label.style.flexGrow = 1;
            row.Add(label);
            // Each row's buttons act on that row's name.
            row.Add(Small("Hide", () => Say(store.Restore(name, true) ? "Ghosted \"" + name + "\"." : "Could not put back \"" + name + "\".")));
            row.Add(Small("Mark", () => Say(store.Restore(name, false) ? "Marked \"" + name + "\"." : "Could not put back \"" + name + "\".")));
            // Deletes the set and rebuilds the list straight away.
            row.Add(Small("Delete", () => { store.Delete(name); Refresh(); }));
            list.Add(row);
        }
        // With two sets saved, this suggests "Ghost 3". SetValueWithoutNotify changes the field
        // without raising its change event.
        nameField.SetValueWithoutNotify("Ghost " + (store.Names().Count + 1));
    }

    static Button Small(string text, System.Action click)
    {
        var b = new Button(click) { text = text };
        b.AddToClassList("tbtn");
        return b;
    }

    void Say(string message)
    {
        // The status bar is found on first use when none was assigned.
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
