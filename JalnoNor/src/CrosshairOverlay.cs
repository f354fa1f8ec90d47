using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Thin full-width and full-height lines through the pointer while the polygon fill tool is in
/// use, so corners can be placed precisely. Drawn as two elements over the viewport that follow
/// the pointer and hide when the tool is off.
/// </summary>
public class CrosshairOverlay : MonoBehaviour
{
    public PolygonFillController polygonFill;
    public Color lineColor = new Color(1f, 1f, 1f, 0.35f);

    private VisualElement host;
    private VisualElement horizontal;
    private VisualElement vertical;

    public void Initialize(UIDocument doc, PolygonFillController fill)
    {
        polygonFill = fill;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        host = root.Q("viewport-overlay") ?? root.Q(null, "app") ?? root;
        horizontal = Line(true);
        vertical = Line(false);
        host.Add(horizontal);
        host.Add(vertical);
        Show(false);
    }

    VisualElement Line(bool across)
    {
        VisualElement e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        e.style.backgroundColor = lineColor;
        if (across)
        {
            e.style.left = 0f;
            e.style.right = 0f;
            e.style.height = 1f;
        }
        else
        {
            e.style.top = 0f;
            e.style.bottom = 0f;
            e.style.width = 1f;
        }
        return e;
    }

    void Show(bool on)
    {
        if (horizontal != null) horizontal.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (vertical != null) vertical.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void Update()
    {
        if (host == null) return;
        bool on = polygonFill != null && polygonFill.fillActive;
        Show(on);
        if (!on || host.panel == null) return;
        Vector3 mouse = Input.mousePosition;
        Vector2 p = RuntimePanelUtils.ScreenToPanel(host.panel, new Vector2(mouse.x, Screen.height - mouse.y));
        Vector2 local = host.WorldToLocal(p);
        horizontal.style.top = local.y;
        vertical.style.left = local.x;
    }
}
