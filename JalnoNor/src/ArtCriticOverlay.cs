using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shows an Art Critic view (grayscale, value map, contrast map...) over the viewport, centred
/// and square like the snapshot it came from, until hidden.
/// </summary>
public class ArtCriticOverlay : MonoBehaviour
{
    private VisualElement image;
    private Texture2D shown;

    public bool IsShowing { get { return shown != null; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement host = root.Q("viewport-overlay") ?? root.Q(null, "app") ?? root;
        image = new VisualElement();
        image.name = "art-critic-overlay";
        image.pickingMode = PickingMode.Ignore;
        image.style.position = Position.Absolute;
        image.style.left = Length.Percent(10f);
        image.style.right = Length.Percent(10f);
        image.style.top = Length.Percent(5f);
        image.style.bottom = Length.Percent(5f);
        image.style.display = DisplayStyle.None;
        host.Add(image);
    }

    /// <summary>Shows tex (the overlay owns it from now on and destroys it when replaced).</summary>
    public void Show(Texture2D tex)
    {
        Hide();
        shown = tex;
        if (image == null || tex == null) return;
        image.style.backgroundImage = new StyleBackground(tex);
        image.style.display = DisplayStyle.Flex;
    }

    public void Hide()
    {
        if (shown != null) Destroy(shown);
        shown = null;
        if (image != null) image.style.display = DisplayStyle.None;
    }
}
