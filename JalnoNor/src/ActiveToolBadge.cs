using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A small badge in the viewport's corner naming the tool in use, updated whenever the tools
/// panel switches tool, so it is always clear what a click on the model will do.
/// </summary>
public class ActiveToolBadge : MonoBehaviour
{
    public ToolsPanel toolsPanel;

    private Label badge;

    public string Text { get { return badge != null ? badge.text : ""; } }

    public void Initialize(UIDocument doc, ToolsPanel tools)
    {
        toolsPanel = tools;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement host = root.Q("viewport-overlay") ?? root.Q(null, "app") ?? root;
        badge = new Label("");
        badge.name = "active-tool-badge";
        badge.pickingMode = PickingMode.Ignore;
        badge.style.position = Position.Absolute;
        badge.style.left = 10f;
        badge.style.bottom = 10f;
        badge.style.paddingLeft = 8f;
        badge.style.paddingRight = 8f;
        badge.style.paddingTop = 2f;
        badge.style.paddingBottom = 2f;
        badge.style.backgroundColor = new Color(0f, 0f, 0f, 0.45f);
        badge.style.color = new Color(0.9f, 0.92f, 0.94f, 1f);
        badge.style.fontSize = 11;
        host.Add(badge);
        if (toolsPanel != null) toolsPanel.OnToolChanged += Show;
    }

    void OnDestroy()
    {
        if (toolsPanel != null) toolsPanel.OnToolChanged -= Show;
    }

    /// <summary>Shows a tool id ("brushlasso") as a name ("Brushlasso"); empty hides the badge.</summary>
    public void Show(string toolId)
    {
        if (badge == null) return;
        if (string.IsNullOrEmpty(toolId))
        {
            badge.style.display = DisplayStyle.None;
            return;
        }
        badge.text = char.ToUpperInvariant(toolId[0]) + toolId.Substring(1);
        badge.style.display = DisplayStyle.Flex;
    }
}
