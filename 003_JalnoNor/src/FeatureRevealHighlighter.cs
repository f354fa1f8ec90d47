using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shows the user where a feature lives: the named element is scrolled into view and outlined in
/// the accent colour for a moment. An element that isn't in the document, or is hidden, is only
/// reported (lastReport).
/// </summary>
public class FeatureRevealHighlighter : MonoBehaviour
{
    public UIThemeController theme;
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
