// Shows UI Toolkit tooltips at run time: the hovered element's tooltip text appears beside the pointer after a short delay.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// UI Toolkit only shows tooltips in the editor, so the app shows them itself. After Initialize the manager
/// watches the pointer over the document; when it rests on an element (or inside one) that has a tooltip
/// for hoverDelay seconds, a label with that text appears below-right of the pointer, kept inside the panel.
/// Moving to another element, pressing, or leaving the document hides it.
/// </summary>
public class RuntimeTooltipManager : MonoBehaviour
{
    public UIDocument uiDocument;
    public float hoverDelay = 0.6f;
    public float maxWidth = 320f;

    private VisualElement root;
    private Label label;
    private VisualElement hovered;
    private Vector2 pointer;
    private float hoverSince;
    private bool showing;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (root != null)
        {
            root.UnregisterCallback<PointerMoveEvent>(OnMove);
            root.UnregisterCallback<PointerLeaveEvent>(OnLeave);
            root.UnregisterCallback<PointerDownEvent>(OnDown);
        }
        root = uiDocument.rootVisualElement;
        root.RegisterCallback<PointerMoveEvent>(OnMove);
        root.RegisterCallback<PointerLeaveEvent>(OnLeave);
        root.RegisterCallback<PointerDownEvent>(OnDown);
        if (label == null)
        {
            label = new Label();
            label.name = "runtime-tooltip";
            label.pickingMode = PickingMode.Ignore;
            label.style.position = Position.Absolute;
            label.style.maxWidth = maxWidth;
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.paddingLeft = 7f;
            label.style.paddingRight = 7f;
            label.style.paddingTop = 4f;
            label.style.paddingBottom = 4f;
            label.style.fontSize = 11;
            label.style.color = new Color(0.9f, 0.92f, 0.95f, 1f);
            label.style.backgroundColor = new Color(0.07f, 0.07f, 0.08f, 0.95f);
            label.style.display = DisplayStyle.None;
        }
        root.Add(label);
    }

    private void OnMove(PointerMoveEvent evt)
    {
        pointer = new Vector2(evt.position.x, evt.position.y);
        VisualElement over = WithTooltip(evt.target as VisualElement);
        if (over == hovered) return;
        hovered = over;
        hoverSince = Time.unscaledTime;
        Hide();
    }

    private void OnLeave(PointerLeaveEvent evt)
    {
        hovered = null;
        Hide();
    }

    private void OnDown(PointerDownEvent evt)
    {
        Hide();
        hoverSince = float.MaxValue;
    }

    private void Update()
    {
        if (showing || hovered == null || label == null) return;
        if (Time.unscaledTime - hoverSince < hoverDelay) return;
        if (hovered.panel == null) return;
        label.text = hovered.tooltip;
        float x = pointer.x + 14f, y = pointer.y + 20f;
        float width = root.layout.width, height = root.layout.height;
        if (width > 0f) x = Mathf.Clamp(x, 0f, Mathf.Max(0f, width - maxWidth));
        if (height > 0f) y = Mathf.Clamp(y, 0f, Mathf.Max(0f, height - 60f));
        label.style.left = x;
        label.style.top = y;
        label.style.display = DisplayStyle.Flex;
        label.BringToFront();
        showing = true;
    }

    private void Hide()
    {
        showing = false;
        if (label != null) label.style.display = DisplayStyle.None;
    }

    // The element itself or the nearest parent that has tooltip text.
    private static VisualElement WithTooltip(VisualElement e)
    {
        for (VisualElement v = e; v != null; v = v.parent)
        {
            if (!string.IsNullOrEmpty(v.tooltip)) return v;
        }
        return null;
    }

    private void OnDestroy()
    {
        if (root != null)
        {
            root.UnregisterCallback<PointerMoveEvent>(OnMove);
            root.UnregisterCallback<PointerLeaveEvent>(OnLeave);
            root.UnregisterCallback<PointerDownEvent>(OnDown);
        }
        if (label != null && label.parent != null) label.parent.Remove(label);
    }
}
