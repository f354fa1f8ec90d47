using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The small down-caret button beside a toolbar icon that opens its options menu: a narrow
/// toolbar button holding a caret glyph, named and tooltipped by the caller.
/// </summary>
public static class ToolbarCaretButton
{
    public static Button Create(string name, string tooltip)
    {
        var b = new Button { name = name, text = "" };
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("toolbar-caret-btn");
        b.style.width = 16f;
        b.style.paddingLeft = 0f;
        b.style.paddingRight = 0f;
        b.style.justifyContent = Justify.Center;
        b.style.alignItems = Align.Center;
        var glyph = new Label("\u25BE");
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.unityTextAlign = TextAnchor.MiddleCenter;
        glyph.style.fontSize = 11f;
        b.Add(glyph);
        return b;
    }
}
