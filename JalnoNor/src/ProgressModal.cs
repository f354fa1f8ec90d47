using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Builds the parts of a progress modal: the overlay with its box, the labels and the bar.</summary>
public static class ProgressModal
{
    /// <summary>A named modal overlay holding one box of the given width.</summary>
    public static VisualElement Overlay(string name, float width, out VisualElement box)
    {
        VisualElement overlay = new VisualElement();
        overlay.name = name;
        overlay.AddToClassList("modal-overlay");
        box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.width = width;
        overlay.Add(box);
        return overlay;
    }

    public static Label AddLabel(VisualElement box, string text, string className)
    {
        Label label = new Label(text);
        label.AddToClassList(className);
        box.Add(label);
        return label;
    }

    /// <summary>A thin track with an empty accent fill; returns the fill, whose width is the progress.</summary>
    public static VisualElement AddBar(VisualElement box, bool clip)
    {
        VisualElement track = new VisualElement();
        track.style.height = 6f;
        track.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
        if (clip) track.style.overflow = Overflow.Hidden;
        box.Add(track);
        VisualElement fill = new VisualElement();
        fill.AddToClassList("accent-bg");
        fill.style.height = Length.Percent(100f);
        fill.style.width = Length.Percent(0f);
        track.Add(fill);
        return fill;
    }
}
