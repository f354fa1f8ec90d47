// The project's look for inline rename fields: white text on a dark input, whatever the theme pass set.
using UnityEngine;
using UnityEngine.UIElements;

public static class RenameFieldStyler
{
    private static readonly Color Text = Color.white;
    private static readonly Color Back = new Color(0.1f, 0.1f, 0.12f, 1f);

    /// <summary>Forces the field and its inner input (and text element) to white text on a dark background.</summary>
    public static void Apply(TextField field)
    {
        if (field == null) return;
        field.style.color = Text;
        VisualElement input = field.Q<VisualElement>(className: TextField.inputUssClassName);
        if (input != null)
        {
            input.style.color = Text;
            input.style.backgroundColor = Back;
            foreach (VisualElement child in input.Children()) child.style.color = Text;
        }
    }
}
