// Builds the standard header of a tool's sidebar: the tool's icon, its title and a one-line subtitle.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One place for the look of tool sidebar headers. Initialize keeps the document, mode controller and tools
/// panel it was set up with; BuildHeader fills a given header element (icon left, title over subtitle),
/// tinting the icon with the theme accent.
/// </summary>
public class ToolHeaderController : MonoBehaviour
{
    public UIDocument uiDocument;
    public ModeController modeController;
    public ToolsPanel toolsPanel;
    public UIThemeController theme;
    public float iconSize = 28f;

    public void Initialize(UIDocument doc, ModeController modes, ToolsPanel tools)
    {
        uiDocument = doc;
        modeController = modes;
        toolsPanel = tools;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
    }

    public void BuildHeader(VisualElement header, Texture2D icon, string title, string subtitle)
    {
        if (header == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        header.Clear();
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;

        if (icon != null)
        {
            var image = new Image();
            image.image = icon;
            image.scaleMode = ScaleMode.ScaleToFit;
            image.pickingMode = PickingMode.Ignore;
            image.style.width = iconSize;
            image.style.height = iconSize;
            image.style.flexShrink = 0;
            image.style.marginRight = 10f;
            if (theme != null) image.tintColor = theme.GetAccent();
            header.Add(image);
        }

        var text = new VisualElement();
        text.style.flexDirection = FlexDirection.Column;
        text.style.flexGrow = 1;
        text.style.flexShrink = 1;
        var titleLabel = new Label(title ?? "");
        titleLabel.AddToClassList("panel-title");
        titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        text.Add(titleLabel);
        if (!string.IsNullOrEmpty(subtitle))
        {
            var sub = new Label(subtitle);
            sub.AddToClassList("panel-subtitle");
            sub.style.whiteSpace = WhiteSpace.Normal;
            sub.style.fontSize = 11;
            text.Add(sub);
        }
        header.Add(text);
    }
}
