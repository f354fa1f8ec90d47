// The project's standard sidebar panel header: icon, title and subtitle built into a named placeholder.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Panels leave an empty element in the layout and ask for a header by its name; the header
/// (icon from Resources/Icons, bold title, dim subtitle) replaces whatever the placeholder held.
/// </summary>
public class PanelHeaderController : MonoBehaviour
{
    public class HeaderInfo
    {
        /// <summary>Name of the placeholder element.</summary>
        public string placeholder = "";
        /// <summary>Icon name under Resources/Icons; empty for none.</summary>
        public string icon = "";
        public string title = "";
        public string sub = "";
    }

    public float iconSize = 20f;
    private UIDocument uiDocument;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    /// <summary>Builds the header into the placeholder under <paramref name="root"/>; null when there is no such placeholder.</summary>
    public VisualElement BuildHeader(VisualElement root, HeaderInfo info)
    {
        if (root == null && uiDocument != null) root = uiDocument.rootVisualElement;
        if (root == null || info == null || string.IsNullOrEmpty(info.placeholder)) return null;
        VisualElement holder = root.Q<VisualElement>(info.placeholder);
        if (holder == null) return null;
        holder.Clear();
        holder.AddToClassList("panel-header");
        holder.style.flexDirection = FlexDirection.Row;
        holder.style.alignItems = Align.Center;
        holder.style.paddingTop = holder.style.paddingBottom = 6f;

        if (!string.IsNullOrEmpty(info.icon))
        {
            Texture2D tex = Resources.Load<Texture2D>("Icons/" + info.icon);
            if (tex != null)
            {
                VisualElement icon = new VisualElement();
                icon.AddToClassList("panel-header-icon");
                icon.style.width = iconSize;
                icon.style.height = iconSize;
                icon.style.marginRight = 8f;
                icon.style.backgroundImage = new StyleBackground(tex);
                holder.Add(icon);
            }
        }

        VisualElement text = new VisualElement();
        Label title = new Label(info.title ?? "");
        title.AddToClassList("panel-header-title");
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.fontSize = 14f;
        text.Add(title);
        if (!string.IsNullOrEmpty(info.sub))
        {
            Label sub = new Label(info.sub);
            sub.AddToClassList("panel-header-sub");
            sub.style.color = new Color(0.541f, 0.569f, 0.627f, 1f);
            sub.style.fontSize = 11f;
            text.Add(sub);
        }
        holder.Add(text);
        return holder;
    }
}
