using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A TextField skinned to match the panels, with its height and font sizes under script control.
/// </summary>
public static class NotesTextField
{
    static readonly Color TextWhite = new Color(0.902f, 0.914f, 0.937f, 1f);
    static readonly Color Plate     = new Color(0.086f, 0.102f, 0.129f, 1f);
    static readonly Color Edge      = new Color(0.149f, 0.169f, 0.204f, 1f);

    // A UI Toolkit TextField is dressed in two layers - the OUTER field, and its INNER "unity-text-input"
    // element. The colour, backing, border and font size go on the INNER one.
    
    /// <summary>
    /// A single Title-field.
    /// 
    /// Args:
    ///     value (string): 
    ///         The value.
    /// 
    /// Returns:
    ///     UnityEngine.UIElements.TextField: 
    ///         A UnityEngine.UIElements.TextField.
    /// </summary>
    public static TextField Title(string value)
    {
        // Each call builds a new field; the name is set here so stylesheets and queries can find
        // the title field.
        TextField f = new TextField { name = "note-title-field" };
        f.value     = value ?? "";
        f.isDelayed = false;                // commit on change, so switching notes cannot strand a half-typed edit

        // The toolbar skin goes on first, so Dress overrides its colours, border and font on the
        // inner element.
        ToolbarNumberField.Apply(f);
        Dress(f, 13f, bold: true);

        f.style.marginLeft  = 0f;
        f.style.marginRight = 0f;

        return f;
    }
    
    /// <summary>
    /// A single Body-field.
    /// 
    /// Args:
    ///     value (string): 
    ///         The value.
    /// 
    /// Returns:
    ///     UnityEngine.UIElements.TextField: 
    ///         A UnityEngine.UIElements.TextField.
    /// </summary>
    public static TextField Body(string value)
    {
        // A multiline field is content-sized, so only the font size is set for it and no fixed
        // height.
        TextField f = new TextField { name = "note-body-field", multiline = true };
        f.value     = value ?? "";
        f.isDelayed = false;

        f.style.flexGrow   = 0f;            // content-sized
        f.style.flexShrink = 0f;
        f.style.marginLeft = 0f;
        f.style.marginRight = 0f;
        f.style.marginTop  = 0f;
        f.style.marginBottom = 0f;
        f.style.whiteSpace = WhiteSpace.Normal;
        
        Dress(f, 12f, bold: false);

        // This query is by class name, unlike Dress and SetFontSize, which look the inner element
        // up by name.
        VisualElement input = f.Q(null, "unity-text-field__input");
        if (input != null)
        {
            // Wrapping has to be set on the inner input as well as the outer field, or long lines
            // run off the side.
            input.style.whiteSpace = WhiteSpace.Normal;
            input.style.flexGrow    = 1f;   // the input fills the field and wraps its text
        }
        
        return f;
    }

    /// <summary>
    /// A single Set-Font-Size.
    /// 
    /// Args:
    ///     f (TextField): 
    ///         Field.
    ///     size (float): 
    ///         The size.
    ///     singleLine (bool): 
    ///         Whether the field's height follows the font size.
    /// </summary>
    public static void SetFontSize(TextField f, float size, bool singleLine)
    {
        // A null field is ignored, so callers may pass a field that was never built.
        if (f == null) { return; }

        VisualElement input = f.Q("unity-text-input");
        if (input != null) { input.style.fontSize = size; }

        // Single-line fields must have their height changed along with their font or the text clips.
        // A multiline field is content-sized, so it grows on its own.
        if (!singleLine) { return; }

        // Height is the font size plus 12, never below the toolbar field height. With a 13 font
        // that gives 25 unless fieldHeight is larger.
        float h = Mathf.Max(ToolbarNumberField.fieldHeight, size + 12f);
        f.style.height    = h;
        f.style.minHeight = h;
        if (input != null)
        {
            // The inner text area gets the font size plus 4, never below minTextHeight. With a 13
            // font that gives 17.
            input.style.minHeight = Mathf.Max(ToolbarNumberField.minTextHeight, size + 4f);
        }
    }

    /// <summary>
    /// If the inner "unity-text-input" element is missing, the field keeps its default look.
    /// </summary>
    static void Dress(TextField f, float fontSize, bool bold)
    {
        VisualElement input = f.Q("unity-text-input");
        if (input == null) { return; }

        IStyle s = input.style;

        s.color           = TextWhite;
        s.fontSize        = fontSize;
        s.backgroundColor = Plate;
        // Chained assignment gives all four sides the same width, and the next line does the same
        // for colour.
        s.borderTopWidth    = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1f;
        s.borderTopColor    = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = Edge;
        s.borderTopLeftRadius    = s.borderTopRightRadius = 5f;
        s.borderBottomLeftRadius = s.borderBottomRightRadius = 5f;
        s.paddingLeft  = 6f;
        s.paddingRight = 6f;

        // Heights are left to SetFontSize().
        if (bold) { s.unityFontStyleAndWeight = FontStyle.Bold; }
    }
}
