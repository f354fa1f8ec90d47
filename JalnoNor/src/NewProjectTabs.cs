using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Keeps the start menu on its one scrolling picker.
/// 
/// The row of tabs that used to sit above this page is hidden. The start menu
/// is just the starters page now.
/// </summary>
public class NewProjectTabs : MonoBehaviour
{
    /// <summary>
    /// Only PageStarters is ever shown; the other ids still exist, but ShowPage treats every id as
    /// the starters page.
    /// </summary>
    public const string PageStarters = "starters";
    public const string PageRecents = "recents";
    public const string PageSettings = "settings";
    public const string PageHelp = "help";

    /// <summary>
    /// When left unassigned, Initialize looks it up, including inactive objects, so a disabled
    /// theme object is still found.
    /// </summary>
    public UIThemeController theme;

    VisualElement startersPage;

    public void Initialize(VisualElement root)
    {
        if (theme == null) { theme = FindObjectOfType<UIThemeController>(true); }

        startersPage = root.Q("np-page-starters");

        // The tab host is hidden, so the start menu is nothing but the one
        // scrolling picker.
        var host = root.Q("np-tab-host");
        if (host != null) { host.style.display = DisplayStyle.None; }

        // Runs after the tab host is hidden, so the starters page is shown even if the host lookup
        // found nothing.
        ShowPage(PageStarters);
    }

    // There is only one destination now.
    public string RememberedPage() { return PageStarters; }

    public string activePage = PageStarters;

    public void ShowPage(string id)
    {
        // The id is ignored, so every page id lands on the starters page and activePage never
        // holds any other value.
        activePage = PageStarters;
        if (startersPage != null) { startersPage.style.display = DisplayStyle.Flex; }
    }
}
