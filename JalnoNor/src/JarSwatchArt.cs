using UnityEngine;
using UnityEngine.UIElements;

/// Builds a jar's elements: a lid (the drag handle, with the caret that
/// opens the script menu), the glass with the paint's colour as its fill,
/// and a label naming the paint. Fills in the jar's element references.
public static class JarSwatchArt
{
    public const float Width = 64f;
    public const float Height = 92f;

    public static VisualElement Build(JarSwatch jar)
    {
        if (jar == null) return null;

        var root = new VisualElement();
        root.name = "jar-swatch";
        root.AddToClassList("jar-swatch");
        root.style.position = Position.Absolute;
        root.style.width = Width;
        root.style.height = Height;
        root.tooltip = jar.DisplayName();

        var lid = new VisualElement();
        lid.AddToClassList("jar-swatch-lid");
        lid.style.height = 14f;
        lid.style.flexDirection = FlexDirection.Row;
        lid.style.justifyContent = Justify.FlexEnd;
        lid.style.backgroundColor = new Color(0.22f, 0.22f, 0.24f, 1f);
        root.Add(lid);

        var caret = new Button();
        caret.text = "\u25BE";
        caret.tooltip = "Paint menu";
        caret.AddToClassList("jar-swatch-caret");
        lid.Add(caret);

        var glass = new VisualElement();
        glass.AddToClassList("jar-swatch-glass");
        glass.style.flexGrow = 1f;
        glass.style.backgroundColor = new Color(1f, 1f, 1f, 0.12f);
        glass.style.justifyContent = Justify.FlexEnd;
        root.Add(glass);

        var fill = new VisualElement();
        fill.AddToClassList("jar-swatch-fill");
        fill.style.height = Length.Percent(80f);
        Color c = jar.color;
        c.a = 1f;
        fill.style.backgroundColor = c;
        fill.pickingMode = PickingMode.Ignore;
        glass.Add(fill);

        var label = new Label(string.IsNullOrEmpty(jar.code) ? jar.paintName : jar.code);
        label.AddToClassList("jar-swatch-label");
        label.pickingMode = PickingMode.Ignore;
        root.Add(label);

        jar.element = root;
        jar.lid = lid;
        jar.fill = fill;
        jar.caret = caret;
        return root;
    }
}
