using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The faint product name and version in the viewport's lower right corner, so a screenshot
/// shows which build it came from.
/// </summary>
public class BrandVersionStamp : MonoBehaviour
{
    public string productName = "JalnoNor";

    private Label stamp;

    public string Text { get { return productName + " " + Application.version; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement host = root.Q("viewport-overlay") ?? root.Q(null, "app") ?? root;
        if (stamp != null) stamp.RemoveFromHierarchy();
        stamp = new Label(Text);
        stamp.name = "brand-version-stamp";
        stamp.pickingMode = PickingMode.Ignore;
        stamp.style.position = Position.Absolute;
        stamp.style.right = 10f;
        stamp.style.bottom = 6f;
        stamp.style.fontSize = 10;
        stamp.style.color = new Color(1f, 1f, 1f, 0.35f);
        host.Add(stamp);
    }
}
