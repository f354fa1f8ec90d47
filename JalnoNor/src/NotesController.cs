// The project's viewport notes: small floating note windows over the 3D view, one per NoteData, shown while notes are on.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Keeps one window per open note of <see cref="store"/> in a picking-through overlay over the viewport.
/// A window shows the title (drag it to move), the arrow handle (drag it onto the model to aim the
/// note's pointer), a minimise and a close button and the editable body; edits go straight back into
/// the note. A minimised note folds down to its marker on the model; a closed one lives on in the list
/// window until it is deleted there. <see cref="SyncWindows"/> rebuilds the windows after the store
/// changed from outside (a new model, a loaded project).
/// </summary>
public class NotesController : MonoBehaviour
{
    public NotesStore store;
    public OrbitCamera orbitCamera;
    public ModelImporter modelImporter;
    public SubmeshVisibilityController submeshVisibility;
    public ToolsPanel toolsPanel;
    public NotesPointerLayer pointerLayer;
    public NotesMarkerLayer markerLayer;
    public NotesOptionBar optionBar;
    public NotesListWindow listWindow;

    private UIDocument uiDocument;
    private VisualElement host;
    private bool active = true;
    private readonly Dictionary<int, VisualElement> windows = new Dictionary<int, VisualElement>();

    /// <summary>Notes are shown (the View menu's "Show Notes").</summary>
    public bool IsActive { get { return active; } }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null || doc.rootVisualElement == null || host != null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement parent = root.Q<VisualElement>("viewport-overlay") ?? root;
        host = new VisualElement();
        host.name = "notes-overlay";
        host.pickingMode = PickingMode.Ignore;
        host.style.position = Position.Absolute;
        host.style.left = host.style.top = host.style.right = host.style.bottom = 0f;
        parent.Add(host);
        if (pointerLayer != null) pointerLayer.Initialize(this);
        if (markerLayer != null) markerLayer.Initialize(this);
        if (optionBar != null) optionBar.Initialize(doc, this);
        if (listWindow != null) listWindow.Initialize(doc, this);
        if (store != null) store.OnChanged += SyncWindows;
        SyncWindows();
    }

    public Transform ModelRoot()
    {
        return modelImporter != null && modelImporter.currentModel != null ? modelImporter.currentModel.transform : null;
    }

    public Camera ResolveCamera()
    {
        Camera cam = orbitCamera != null ? orbitCamera.GetComponent<Camera>() : null;
        return cam != null ? cam : Camera.main;
    }

    /// <summary>The element the note windows live in (their positions are in its space).</summary>
    public VisualElement OverlayHost()
    {
        return host;
    }

    public void ToggleFromMenu()
    {
        SetActive(!active);
    }

    public void SetActive(bool on)
    {
        active = on;
        if (host != null) host.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>Adds a note and shows it.</summary>
    public NoteData AddNote()
    {
        if (store == null) return null;
        if (!active) SetActive(true);
        return store.Add("Note", "");
    }

    /// <summary>Folds an aimed note down to its marker on the model; a note without an aimed arrow stays open.</summary>
    public bool Minimize(NoteData n)
    {
        if (n == null || !n.CanMinimizeToAnchor()) return false;
        n.collapsed = true;
        n.showMarker = true;
        if (store != null) store.Changed();
        return true;
    }

    /// <summary>Takes a note off the view; it stays in the list of notes until deleted there.</summary>
    public void Close(NoteData n)
    {
        if (n == null) return;
        n.collapsed = true;
        n.showMarker = false;
        if (store != null) store.Changed();
    }

    /// <summary>Shows a minimised or closed note's window again.</summary>
    public void Reopen(NoteData n)
    {
        if (n == null) return;
        if (!active) SetActive(true);
        n.collapsed = false;
        n.showMarker = false;
        if (store != null) store.Changed();
    }

    public void Delete(NoteData n)
    {
        if (n != null && store != null) store.Remove(n.id);
    }

    /// <summary>Makes the windows match the store: missing ones built, removed ones dropped, the rest refreshed.</summary>
    public void SyncWindows()
    {
        if (host == null) return;
        HashSet<int> keep = new HashSet<int>();
        if (store != null)
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                NoteData n = store.items[i];
                if (n == null) continue;
                keep.Add(n.id);
                VisualElement w;
                if (!windows.TryGetValue(n.id, out w))
                {
                    w = BuildWindow(n);
                    windows[n.id] = w;
                    host.Add(w);
                }
                Layout(w, n);
            }
        }
        List<int> gone = new List<int>();
        foreach (KeyValuePair<int, VisualElement> kv in windows) if (!keep.Contains(kv.Key)) gone.Add(kv.Key);
        for (int i = 0; i < gone.Count; i++)
        {
            windows[gone[i]].RemoveFromHierarchy();
            windows.Remove(gone[i]);
        }
    }

    private VisualElement BuildWindow(NoteData n)
    {
        VisualElement w = new VisualElement();
        w.AddToClassList("note-window");
        w.style.position = Position.Absolute;
        w.style.backgroundColor = new Color(0.98f, 0.93f, 0.62f, 0.96f);
        w.style.borderTopLeftRadius = w.style.borderTopRightRadius = 4f;
        w.style.borderBottomLeftRadius = w.style.borderBottomRightRadius = 4f;

        VisualElement bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        bar.style.paddingLeft = 6f;
        Label title = new Label(n.DisplayTitle());
        title.name = "note-title";
        title.style.flexGrow = 1f;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.color = new Color(0.15f, 0.13f, 0.05f, 1f);
        bar.Add(title);
        Label aim = new Label("Aim");
        aim.name = "note-aim";
        aim.tooltip = "Drag onto the model to point this note at that spot";
        aim.style.color = new Color(0.1f, 0.45f, 0.15f, 1f);
        aim.style.marginRight = 4f;
        if (pointerLayer != null) pointerLayer.AttachAimHandle(aim, n);
        bar.Add(aim);
        Button minimize = new Button(() => Minimize(n)) { text = "_", tooltip = "Minimize to a marker on the model (aim the arrow first)" };
        minimize.name = "note-minimize";
        bar.Add(minimize);
        bar.Add(new Button(() => Close(n)) { text = "x", tooltip = "Close this note (it stays in the List of Notes)" });
        w.Add(bar);

        TextField body = new TextField { multiline = true, value = n.body };
        body.name = "note-body";
        body.style.flexGrow = 1f;
        body.RegisterValueChangedCallback(e =>
        {
            n.body = e.newValue;
            title.text = n.DisplayTitle();
        });
        w.Add(body);

        bool dragging = false;
        Vector2 start = Vector2.zero, from = Vector2.zero;
        bar.RegisterCallback<PointerDownEvent>(e =>
        {
            if (e.button != 0 || e.target is Button) return;
            dragging = true;
            start = e.position;
            from = new Vector2(n.windowX, n.windowY);
            bar.CapturePointer(e.pointerId);
            w.BringToFront();
            e.StopPropagation();
        });
        bar.RegisterCallback<PointerMoveEvent>(e =>
        {
            if (!dragging) return;
            Vector2 d = (Vector2)e.position - start;
            n.windowX = from.x + d.x;
            n.windowY = Mathf.Max(0f, from.y + d.y);
            Layout(w, n);
        });
        bar.RegisterCallback<PointerUpEvent>(e =>
        {
            if (!dragging) return;
            dragging = false;
            if (bar.HasPointerCapture(e.pointerId)) bar.ReleasePointer(e.pointerId);
        });
        return w;
    }

    private static void Layout(VisualElement w, NoteData n)
    {
        w.style.left = n.windowX;
        w.style.top = n.windowY;
        w.style.width = n.windowW;
        w.style.height = n.windowH;
        // A minimised or closed note has no window on the view.
        w.style.display = n.collapsed ? DisplayStyle.None : DisplayStyle.Flex;
        VisualElement body = w.Q<VisualElement>("note-body");
        if (body != null) body.style.fontSize = Mathf.Clamp(n.fontSize, NoteData.MinFontSize, NoteData.MaxFontSize);
        Button minimize = w.Q<Button>("note-minimize");
        if (minimize != null) minimize.SetEnabled(n.CanMinimizeToAnchor());
        if (n.hasColor) w.style.backgroundColor = new Color(n.color.r, n.color.g, n.color.b, 0.96f);
        Label title = w.Q<Label>("note-title");
        if (title != null) title.text = n.DisplayTitle();
    }

    private void OnDestroy()
    {
        if (store != null) store.OnChanged -= SyncWindows;
    }
}
