// The row of saved-camera-view buttons over the viewport.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One small button per saved view of the SavedViewStore, rebuilt whenever the store raises
/// OnViewsChanged. Clicking a button recalls its view; the "+" button saves the current view.
/// </summary>
public class SavedViewFabRow : MonoBehaviour
{
    public SavedViewStore store;
    public UIDocument uiDocument;

    VisualElement row;

    public void Initialize()
    {
        if (store == null) store = FindObjectOfType<SavedViewStore>(true);
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        if (row != null || uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q("viewport") ?? root;
        row = new VisualElement();
        row.name = "saved-view-fab-row";
        row.AddToClassList("saved-view-fab-row");
        row.style.flexDirection = FlexDirection.Row;
        host.Add(row);

        if (store != null) store.OnViewsChanged += Rebuild;
        Rebuild();
    }

    void OnDestroy()
    {
        if (store != null) store.OnViewsChanged -= Rebuild;
    }

    void Rebuild()
    {
        if (row == null) return;
        row.Clear();
        if (store == null) return;

        foreach (SavedCameraView v in store.views)
        {
            SavedCameraView view = v;
            Button b = new Button(() => store.Recall(view));
            b.text = view.slot > 0 ? view.slot.ToString() : "•";
            b.tooltip = view.DisplayName();
            b.AddToClassList("saved-view-fab");
            row.Add(b);
        }

        Button add = new Button(() => store.SaveCurrent(""));
        add.text = "+";
        add.tooltip = "Save the current view";
        add.AddToClassList("saved-view-fab");
        row.Add(add);
    }
}
