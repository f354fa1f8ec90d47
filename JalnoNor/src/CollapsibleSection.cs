using System;
using UnityEngine.UIElements;

/// <summary>
/// A sidebar section with a clickable header (arrow and title) over a content element that the
/// header shows and hides. Uses the same USS classes as the UXML sections it replaces.
/// </summary>
public class CollapsibleSection : VisualElement
{
    public const string rootClass = "collapsible-section";
    public const string headerClass = "collapsible-header";
    public const string titleClass = "collapsible-title";
    public const string arrowClass = "collapsible-arrow";
    public const string contentClass = "collapsible-content";
    public const string collapsedClass = "collapsible-collapsed";

    private readonly VisualElement header;
    private readonly Label arrow;
    private readonly Label titleLabel;
    private readonly VisualElement content;
    private bool collapsed;
    private bool collapsible = true;

    /// <summary>Raised on every change of the collapsed state, with the new state.</summary>
    public event Action<bool> OnToggled;
    /// <summary>Raised only when the user clicks the header, with the new state.</summary>
    public event Action<bool> OnUserToggled;

    public CollapsibleSection() : this("")
    {
    }

    public CollapsibleSection(string title)
    {
        AddToClassList(rootClass);

        header = new VisualElement();
        header.AddToClassList(headerClass);
        header.style.flexDirection = FlexDirection.Row;
        header.RegisterCallback<ClickEvent>(evt =>
        {
            if (!collapsible) return;
            SetCollapsed(!collapsed);
            if (OnUserToggled != null) OnUserToggled(collapsed);
        });
        hierarchy.Add(header);

        arrow = new Label("\u25BE");
        arrow.AddToClassList(arrowClass);
        header.Add(arrow);

        titleLabel = new Label(title ?? "");
        titleLabel.AddToClassList(titleClass);
        header.Add(titleLabel);

        content = new VisualElement();
        content.AddToClassList(contentClass);
        hierarchy.Add(content);
    }

    /// <summary>Where the section's controls go.</summary>
    public VisualElement Content { get { return content; } }

    public override VisualElement contentContainer { get { return content; } }

    public string Title
    {
        get { return titleLabel.text; }
        set { titleLabel.text = value ?? ""; }
    }

    public bool IsCollapsed { get { return collapsed; } }

    public bool IsCollapsible { get { return collapsible; } }

    public void SetCollapsed(bool value)
    {
        if (!collapsible && value) return;
        bool changed = collapsed != value;
        collapsed = value;
        content.style.display = value ? DisplayStyle.None : DisplayStyle.Flex;
        arrow.text = value ? "\u25B8" : "\u25BE";
        EnableInClassList(collapsedClass, value);
        if (changed && OnToggled != null) OnToggled(value);
    }

    /// <summary>A section that cannot collapse stays open and ignores header clicks.</summary>
    public void SetCollapsible(bool value)
    {
        collapsible = value;
        arrow.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        if (!value) SetCollapsed(false);
    }
}
