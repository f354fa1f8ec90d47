using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shows the user where a feature lives: the tab sidebar holding the named element is switched to
/// (ModeController), the collapsible sections around it unfold, and it is scrolled into view and
/// outlined in the accent colour for a moment. An element that isn't in the document, or is still
/// hidden (a closed window), is only reported (lastReport).
/// </summary>
public class FeatureRevealHighlighter : MonoBehaviour
{
    public UIThemeController theme;
    public ModeController modeController;
    public long pulseMs = 1600;
    public float borderWidth = 2f;

    public string lastReport = "";

    VisualElement root;
    VisualElement lit;
    IVisualElementScheduledItem pending;

    public void Initialize(UIDocument doc)
    {
        root = doc != null ? doc.rootVisualElement : null;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
    }

    public void RevealElement(string elementName)
    {
        if (root == null || string.IsNullOrEmpty(elementName)) return;
        VisualElement target = root.Q(elementName);
        if (target == null)
        {
            lastReport = "'" + elementName + "' is not in the interface.";
            return;
        }
        Open(target);
        for (VisualElement e = target; e != null; e = e.parent)
        {
            if (e.resolvedStyle.display == DisplayStyle.None)
            {
                lastReport = "'" + elementName + "' is in a panel that is closed.";
                return;
            }
        }
        End();
        for (VisualElement e = target.parent; e != null; e = e.parent)
        {
            ScrollView sv = e as ScrollView;
            if (sv == null) continue;
            sv.ScrollTo(target);
            break;
        }
        Color glow = theme != null ? theme.GetAccentVivid() : Color.white;
        lit = target;
        target.style.borderTopWidth = borderWidth;
        target.style.borderBottomWidth = borderWidth;
        target.style.borderLeftWidth = borderWidth;
        target.style.borderRightWidth = borderWidth;
        target.style.borderTopColor = glow;
        target.style.borderBottomColor = glow;
        target.style.borderLeftColor = glow;
        target.style.borderRightColor = glow;
        pending = target.schedule.Execute(End);
        pending.ExecuteLater(pulseMs);
        lastReport = "Revealed '" + elementName + "'.";
    }

    /// <summary>
    /// Makes the target reachable: unfolds the target (a section) and every section around it, and
    /// switches to the tab whose sidebar holds it.
    /// </summary>
    void Open(VisualElement target)
    {
        for (VisualElement e = target; e != null; e = e.parent)
        {
            CollapsibleSection section = e as CollapsibleSection;
            if (section != null && section.IsCollapsed) section.SetCollapsed(false);
            ModeController.UIMode mode;
            if (modeController != null && TabOf(e.name, out mode)) modeController.SetMode(mode);
        }
    }

    /// <summary>The tab whose sidebar is the element of this name (ModeController's lookups).</summary>
    static bool TabOf(string name, out ModeController.UIMode mode)
    {
        switch (name)
        {
            case "sidebar": mode = ModeController.UIMode.Paint; return true;
            case "meshes-sidebar": mode = ModeController.UIMode.Meshes; return true;
            case "lighting-sidebar": mode = ModeController.UIMode.Lighting; return true;
            case "settings-sidebar": mode = ModeController.UIMode.Settings; return true;
            case "library-sidebar": mode = ModeController.UIMode.Library; return true;
        }
        mode = ModeController.UIMode.Paint;
        return false;
    }

    void End()
    {
        if (pending != null) { pending.Pause(); pending = null; }
        if (lit == null) return;
        lit.style.borderTopWidth = StyleKeyword.Null;
        lit.style.borderBottomWidth = StyleKeyword.Null;
        lit.style.borderLeftWidth = StyleKeyword.Null;
        lit.style.borderRightWidth = StyleKeyword.Null;
        lit.style.borderTopColor = StyleKeyword.Null;
        lit.style.borderBottomColor = StyleKeyword.Null;
        lit.style.borderLeftColor = StyleKeyword.Null;
        lit.style.borderRightColor = StyleKeyword.Null;
        lit = null;
    }
}
