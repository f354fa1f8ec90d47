using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The dark rounded strip the sculpt and mesh tools' option bars sit in: a centred row with a
/// faint edge, 48 px tall. It takes clicks (it is a control), unlike the bar's full-width host.
/// </summary>
public static class SculptBarPanel
{
    public static VisualElement Build()
    {
        var p = new VisualElement();
        p.AddToClassList("sculpt-bar-panel");
        var s = p.style;
        s.flexDirection = FlexDirection.Row;
        s.alignItems = Align.Center;
        s.height = 48f;
        s.paddingLeft = 8f; s.paddingRight = 8f;
        s.paddingTop = 5f; s.paddingBottom = 5f;
        s.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        s.borderTopLeftRadius = 10f; s.borderTopRightRadius = 10f;
        s.borderBottomLeftRadius = 10f; s.borderBottomRightRadius = 10f;
        var edge = new Color(1f, 1f, 1f, 0.14f);
        s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1f;
        s.borderTopColor = edge; s.borderBottomColor = edge;
        s.borderLeftColor = edge; s.borderRightColor = edge;
        return p;
    }
}
