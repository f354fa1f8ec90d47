using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The shared frame of the tool options sidebars: a header and a scrolling column built inside
/// the named sidebar of the document, either as a plain page or as a stack of collapsible
/// sections. Which sidebar shows is ModeController's business; IsOpen reads it.
/// </summary>
public static class ToolOptionsSidebarPage
{
    /// <summary>True when the sidebar of this mode is the one showing.</summary>
    public static bool IsOpen(ModeController mc, ModeController.UIMode mode)
    {
        return mc != null && mc.currentMode == mode && mc.sidebarVisible && !mc.photoParamsOpen;
    }

    /// <summary>
    /// Builds the frame in the sidebar named sidebarName and returns the scroll view that rows
    /// go into; null when the document has no such sidebar. The column is named columnName.
    /// </summary>
    public static VisualElement Build(VisualElement root, string sidebarName, string columnName)
    {
        if (root == null) return null;
        VisualElement sidebar = root.Q(sidebarName);
        if (sidebar == null) return null;

        VisualElement header = new VisualElement();
        header.AddToClassList("panel-header");
        sidebar.Add(header);

        VisualElement column = new VisualElement();
        column.name = columnName;
        column.style.flexGrow = 1;
        // A minHeight of 0 lets the column shrink, so the scroll view takes the overflow.
        column.style.minHeight = 0;
        column.style.flexDirection = FlexDirection.Column;
        column.style.paddingLeft = 16;
        column.style.paddingRight = 12;
        column.style.overflow = Overflow.Hidden;

        ScrollView scroll = new ScrollView();
        scroll.AddToClassList("sidebar-body");
        scroll.style.flexGrow = 1;
        scroll.mode = ScrollViewMode.Vertical;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.contentContainer.style.paddingTop = 12;
        scroll.contentContainer.style.paddingBottom = 24;

        column.Add(scroll);
        sidebar.Add(column);
        return scroll;
    }

    /// <summary>As Build, for a page of collapsible sections (AddSection); the page is named bodyName.</summary>
    public static VisualElement BuildCollapsible(VisualElement root, string sidebarName, string bodyName)
    {
        VisualElement scroll = Build(root, sidebarName, bodyName + "-column");
        if (scroll == null) return null;
        VisualElement page = new VisualElement();
        page.name = bodyName;
        page.style.flexDirection = FlexDirection.Column;
        scroll.Add(page);
        return page;
    }

    /// <summary>Adds an open collapsible section titled title at the end of the page.</summary>
    public static CollapsibleSection AddSection(VisualElement page, string title)
    {
        CollapsibleSection sec = new CollapsibleSection(title);
        sec.style.marginBottom = 6;
        page.Add(sec);
        return sec;
    }

    /// <summary>A plain titled group: a heading, then the rows added to it.</summary>
    public static VisualElement Section(string title)
    {
        VisualElement sec = new VisualElement();
        sec.AddToClassList("tool-options-section");
        sec.style.flexDirection = FlexDirection.Column;
        sec.style.marginBottom = 10;
        sec.Add(SidebarSliderRow.Heading(title));
        return sec;
    }

    /// <summary>Even vertical spacing between the children of a section.</summary>
    public static void SpaceChildren(VisualElement section)
    {
        if (section == null) return;
        for (int i = 0; i < section.childCount; i++)
            section[i].style.marginTop = i == 0 ? 0 : 6;
    }
}
