// The icon buttons at the right of the top bar.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Adds a library icon button ("top-library-btn") to the layout's "topbar"; it toggles the
/// personal library window and shows the active class while the window is open.
/// </summary>
public class TopToolbarIcons : MonoBehaviour
{
    public PersonalLibraryWindowController libraryWindow;

    const string ActiveClass = "top-icon-btn-active";
    Button libraryBtn;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null || libraryBtn != null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement bar = root.Q("topbar") ?? root.Q("toolbar");
        if (bar == null) return;

        libraryBtn = new Button(OnLibrary);
        libraryBtn.name = "top-library-btn";
        libraryBtn.tooltip = "Personal library";
        libraryBtn.AddToClassList("top-icon-btn");
        VisualElement glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        Texture2D tex = Resources.Load<Texture2D>("Icons/library");
        if (tex != null) glyph.style.backgroundImage = new StyleBackground(tex);
        else libraryBtn.text = "Library";
        libraryBtn.Add(glyph);
        bar.Add(libraryBtn);
    }

    void OnLibrary()
    {
        if (libraryWindow != null) libraryWindow.Toggle();
    }

    void Update()
    {
        if (libraryBtn == null) return;
        bool open = libraryWindow != null && libraryWindow.IsOpen;
        if (open != libraryBtn.ClassListContains(ActiveClass)) libraryBtn.EnableInClassList(ActiveClass, open);
    }
}
