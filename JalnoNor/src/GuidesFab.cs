using UnityEngine;
using UnityEngine.UIElements;

// The viewport Guides button (and the View menu's Guides row): shows or hides the guides. The
// button takes the "guides-fab-on" class while they show.
public class GuidesFab : MonoBehaviour
{
    public GuidesStore store;
    public Button fab;

    const string OnClass = "guides-fab-on";

    public void Initialize(UIDocument doc)
    {
        if (store == null) store = FindObjectOfType<GuidesStore>(true);
        if (store != null) store.OnChanged += Refresh;
        if (doc == null || doc.rootVisualElement == null) return;
        fab = doc.rootVisualElement.Q<Button>("guides-fab");
        if (fab != null)
        {
            fab.clicked += ToggleGuides;
            fab.tooltip = "Show or hide the guides.";
        }
        Refresh();
    }

    private void OnDestroy()
    {
        if (store != null) store.OnChanged -= Refresh;
    }

    public void ToggleGuides()
    {
        if (store == null) store = FindObjectOfType<GuidesStore>(true);
        if (store == null) return;
        store.SetVisible(!store.visible);
        Refresh();
    }

    void Refresh()
    {
        if (fab == null || store == null) return;
        if (store.visible) fab.AddToClassList(OnClass);
        else fab.RemoveFromClassList(OnClass);
    }
}
