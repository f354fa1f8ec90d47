// The Notes tool's list of notes on the model (its window).

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The List of Notes: one row per note of the store, open, minimised or closed, with its state. A closed
/// note lives on here until it is deleted here: Open brings its window back, Delete removes it for good.
/// </summary>
public class NotesListWindow : FloatingToolWindow
{
    public NotesController controller;

    private VisualElement list;

    protected override string WindowName { get { return "notes-list-window"; } }
    protected override string WindowTitle { get { return "List of Notes"; } }

    public void Initialize(UIDocument doc, NotesController owner)
    {
        Initialize(doc);
        if (controller == null) controller = owner;
        if (controller != null && controller.store != null) controller.store.OnChanged += Rebuild;
    }

    void OnDestroy()
    {
        if (controller != null && controller.store != null) controller.store.OnChanged -= Rebuild;
    }

    protected override void OnOpened()
    {
        Rebuild();
    }

    protected override void BuildContent()
    {
        window.style.left = 220f;
        window.style.top = 110f;
        window.style.width = 320f;
        VisualElement body = PaddedBody(10f, 8f, 10f);
        list = new VisualElement();
        list.name = "notes-list";
        body.Add(list);
        window.Add(body);
    }

    /// <summary>The state a note is in, as the web export names it.</summary>
    public static string StateOf(NoteData n)
    {
        if (!n.collapsed) return "open";
        return n.showMarker && n.CanMinimizeToAnchor() ? "minimized" : "closed";
    }

    public void Rebuild()
    {
        if (list == null) return;
        list.Clear();
        NotesStore store = controller != null ? controller.store : null;
        if (store == null || store.items.Count == 0)
        {
            list.Add(new Label("No notes yet - Add Note puts one on the view."));
            return;
        }
        foreach (NoteData n in store.items)
        {
            if (n == null) continue;
            NoteData note = n;
            VisualElement row = new VisualElement();
            row.AddToClassList("notes-list-row");
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 3f;
            Label title = new Label(n.DisplayTitle());
            title.style.flexGrow = 1f;
            row.Add(title);
            Label state = new Label(StateOf(n));
            state.style.marginRight = 6f;
            state.style.color = new Color(0.62f, 0.66f, 0.7f, 1f);
            row.Add(state);
            Button open = new Button(() => controller.Reopen(note)) { text = "Open", tooltip = "Show this note's window again." };
            open.AddToClassList("tbtn");
            open.SetEnabled(n.collapsed);
            row.Add(open);
            Button delete = new Button(() => controller.Delete(note)) { text = "Delete", tooltip = "Remove this note for good." };
            delete.AddToClassList("tbtn");
            row.Add(delete);
            list.Add(row);
        }
    }
}
