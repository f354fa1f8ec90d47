using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A few small UI widgets for the JalnoNor UI Toolkit windows, all built from code, so
/// there is no asset pipeline step.
///
/// Every text input goes through ToolbarNumberField.Apply, like the rest of the plugin's
/// windows, so the fields share its look.
/// </summary>
public static class NanoBananaWidgets
{
    /// <summary>
    /// Shared palette for the widgets below; labels here use TextDim.
    /// </summary>
    public static readonly Color Text    = new Color(0.902f, 0.914f, 0.937f);
    public static readonly Color TextDim = new Color(0.541f, 0.569f, 0.627f);
    public static readonly Color Warn    = new Color(1.0f, 0.72f, 0.2f, 1f);
    public static readonly Color Ok      = new Color(0.45f, 0.85f, 0.45f, 1f);

    /// <summary>Single line text field, optionally masked as a password.</summary>
    public static TextField Line(bool password)
    {
        var f = new TextField();
        f.isPasswordField = password;
        // The mask character is set only for password fields, so plain lines keep no mask.
        if (password) f.maskChar = '*';
        ToolbarNumberField.Apply(f);
        return f;
    }

    /// <summary>
    /// Multiline text field with left aligned, top wrapping text.
    ///
    /// The min height is applied AFTER height :auto so a tall prompt is never clamped below
    /// its own content.
    /// </summary>
    public static TextField Multiline(float minHeight)
    {
        var f = new TextField { multiline = true };
        // Apply runs before the style changes below, so these overrides win over the shared look
        // wherever they overlap.
        ToolbarNumberField.Apply(f);
        var fs = f.style;
        // Auto height with a min height lets the field grow with its text but never shrink below
        // minHeight.
        fs.height      = StyleKeyword.Auto;
        fs.minHeight   = minHeight;
        // A flexShrink of 0 stops a flex parent from squeezing the field below its min height.
        fs.flexShrink  = 0f;
        fs.whiteSpace  = UnityEngine.UIElements.WhiteSpace.Normal;

        // The inner input is found by Unity's element name. If it is not there, the field is still
        // returned, only without the inner styling.
        var input = f.Q("unity-text-input");
        if (input != null)
        {
            var inputStyle = input.style;
            inputStyle.unityTextAlign       = TextAnchor.UpperLeft;
            inputStyle.whiteSpace           = UnityEngine.UIElements.WhiteSpace.Normal;
            inputStyle.flexGrow             = 1f;
            inputStyle.paddingTop           = 4;
            inputStyle.paddingBottom        = 4;
            inputStyle.color                = Color.white;

            // The colour and alignment are set on the inner TextElement as well as on the input,
            // so the text itself follows them.
            var text = input.Q<TextElement>();
            if (text != null)
            {
                text.style.color          = Color.white;
                text.style.unityTextAlign = TextAnchor.UpperLeft;
                text.style.whiteSpace     = WhiteSpace.Normal;
            }
        }
        return f;
    }

    /// <summary>
    /// Labels ignore picking, so clicks pass through to whatever lies under them.
    /// </summary>
    public static Label SectionLabel(string text)
    {
        return new Label(text)
        {
            style =
            {
                fontSize = 10, color = TextDim,
                marginLeft = 10, marginTop = 10, marginBottom = 2
            },
            pickingMode = PickingMode.Ignore
        };
    }

    public static Label Body(string text)
    {
        return new Label(text)
        {
            style =
            {
                fontSize = 11, color = TextDim, whiteSpace = WhiteSpace.Normal,
                marginLeft = 10, marginRight = 10, marginTop = 6, marginBottom = 4
            },
            pickingMode = PickingMode.Ignore
        };
    }

    /// <summary>
    /// Unlike the other labels, this block takes pointer events.
    /// </summary>
    public static Label ReadOnlyBlock(string text)
    {
        return new Label(text)
        {
            style =
            {
                fontSize = 11, color = TextDim, whiteSpace = WhiteSpace.Normal,
                marginLeft = 10, marginRight = 10, marginTop = 4, marginBottom = 10,
                paddingLeft = 8, paddingRight = 8, paddingTop = 6, paddingBottom = 6,
                backgroundColor = new Color(0f, 0f, 0f, 0.25f)
            },
            pickingMode = PickingMode.Position
        };
    }
}
