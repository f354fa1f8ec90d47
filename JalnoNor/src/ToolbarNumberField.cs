using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shared styling for the small outlined number TextFields across the toolbar,
/// so every call site gets the same height, text size and layout instead of
/// repeating them inline.
/// <para>
/// <see cref="Apply"/> is idempotent: it tags the field with
/// <see cref="ClassName"/>, pins its height, vertical margins and padding, and
/// styles the inner <c>unity-text-input</c> element inline (white text, shared
/// font size, left-middle alignment). Other layout properties such as width or
/// horizontal margins are left to the caller.
/// </para>
/// </summary>
public static class ToolbarNumberField
{
    public const string ClassName = "toolbar-num-field";

    // Shared box/text shape applied inline by Apply().
    public static float fieldHeight = 26f;
    public static float fontSize = 12f;
    public static float minTextHeight = 16f;

    public static void Apply(TextField field)
    {
        if (field == null) return;

        // Adding a class a second time leaves it unchanged, and the inline writes below just
        // overwrite themselves, so calling again is harmless.
        field.AddToClassList(ClassName);

        IStyle s = field.style;
        // Setting height and minHeight together, with no shrinking, stops a tight toolbar row from
        // squashing the field below its shared height.
        s.height = fieldHeight;
        s.minHeight = fieldHeight;
        s.flexShrink = 0f;
        s.marginTop = 0f;
        s.marginBottom = 0f;
        s.paddingTop = 0f;
        s.paddingBottom = 0f;

        // The inner input element exists only once the field has built its children; when it is
        // missing, only the outer box gets styled.
        VisualElement input = field.Q("unity-text-input");
        if (input != null)
        {
            IStyle t = input.style;
            t.color = Color.white;
            t.fontSize = fontSize;
            t.minHeight = minTextHeight;
            t.flexShrink = 0f;
            t.paddingTop = 0f;
            t.paddingBottom = 0f;
            t.unityTextAlign = TextAnchor.MiddleLeft;
        }
    }
}
