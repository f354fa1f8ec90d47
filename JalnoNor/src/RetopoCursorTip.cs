// A small note beside the pointer saying why the retopo tool will not act here.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Show puts the reason in a label just below and right of the pointer (screen pixels, origin bottom
/// left), kept inside the panel; Hide takes it away. The label never takes clicks.
/// </summary>
public class RetopoCursorTip : MonoBehaviour
{
    public UIDocument uiDocument;
    public Vector2 offset = new Vector2(18f, 18f);

    private Label label;

    public void Show(Vector2 screenPos, string text)
    {
        if (!Ensure()) return;
        VisualElement root = uiDocument.rootVisualElement;
        IPanel panel = root.panel;
        Vector2 p = panel != null
            ? RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y))
            : new Vector2(screenPos.x, Screen.height - screenPos.y);
        label.text = text;
        float width = root.layout.width, height = root.layout.height;
        float x = p.x + offset.x, y = p.y + offset.y;
        if (width > 0f) x = Mathf.Min(x, Mathf.Max(0f, width - 280f));
        if (height > 0f) y = Mathf.Min(y, Mathf.Max(0f, height - 40f));
        label.style.left = x;
        label.style.top = y;
        label.style.display = DisplayStyle.Flex;
    }

    public void Hide()
    {
        if (label != null) label.style.display = DisplayStyle.None;
    }

    private bool Ensure()
    {
        if (label != null) return true;
        if (uiDocument == null) uiDocument = GetComponent<UIDocument>();
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        label = new Label();
        label.name = "retopo-cursor-tip";
        label.pickingMode = PickingMode.Ignore;
        label.style.position = Position.Absolute;
        label.style.maxWidth = 280f;
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.paddingLeft = 6f;
        label.style.paddingRight = 6f;
        label.style.paddingTop = 3f;
        label.style.paddingBottom = 3f;
        label.style.fontSize = 11;
        label.style.color = new Color(1f, 0.85f, 0.55f, 1f);
        label.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f, 0.9f);
        label.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(label);
        return true;
    }

    private void OnDestroy()
    {
        if (label != null && label.parent != null) label.parent.Remove(label);
    }
}
