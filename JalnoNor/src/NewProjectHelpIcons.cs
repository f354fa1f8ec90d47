using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Start-New-Project menu - the help button icons.
///
/// Each help button shows an image loaded from Resources in place of its one-word label.
/// If an image is missing the button keeps its label, so the window is still usable.
/// </summary>
public class NewProjectHelpIcons : MonoBehaviour
{
    /// <summary>
    /// These three arrays are parallel by index. buttonNames drives the loop, so the other two must
    /// be at least as long.
    /// </summary>
    public string[] buttonNames = new string[]
    {
        "welcome-youtube-btn", "welcome-docs-btn", "welcome-tutorial-btn",
        "np-discord-btn", "np-forum-btn", "np-facebook-btn",
        "np-ai-btn", "np-feedback-btn", "np-cmdline-btn"
    };

    public string[] iconResources = new string[]
    {
        "Icons/help-youtube", "Icons/help-docs", "Icons/help-tutorial",
        "Icons/help-discord", "Icons/help-forum", "Icons/help-facebook",
        "Icons/help-askai", "Icons/help-feedback", "Icons/help-cmdline"
    };

    public string[] fallbackWords = new string[]
    {
        "YouTube", "Docs", "Tutorial",
        "Discord", "Forum", "Facebook",
        "Ask AI", "Feedback", "Command Line"
    };

    /// <summary>
    /// How many of the icons actually loaded.
    /// </summary>
    public int iconsLoaded;

    public void Initialize(VisualElement root)
    {
        if (root == null) return;
        // The count is reset so a repeated Initialize recounts from zero.
        iconsLoaded = 0;

        for (int i = 0; i < buttonNames.Length; i++)
        {
            var btn = root.Q<Button>(buttonNames[i]);
            // Buttons missing from the tree are skipped and not counted.
            if (btn != null && SetIcon(btn, iconResources[i], fallbackWords[i])) iconsLoaded++;
        }
    }

    /// <summary>
    /// Replaces the button's one-word label with its image. Returns whether the image loaded
    /// (or was already there).
    /// </summary>
    public bool SetIcon(Button btn, string iconResource, string fallbackText)
    {
        if (btn == null) return false;

        // An existing glyph means the icon is already set, so repeated calls add no second glyph.
        if (btn.Q(null, "np-help-glyph") != null) return true;

        var icon = Resources.Load<Texture2D>(iconResource);
        if (icon == null)
        {
            btn.text = fallbackText;
            // The icon class is removed so the button is styled as a text label.
            btn.RemoveFromClassList("np-help-icon");
            Debug.LogWarning("[NewProject] Help icon '" + iconResource + "' not found; the button shows '"
                + fallbackText + "' instead.");
            return false;
        }

        btn.text = string.Empty;
        // A full-size child element, not the button's own background.
        var glyph = new VisualElement();
        glyph.AddToClassList("np-help-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.backgroundImage = new StyleBackground(icon);
        btn.Add(glyph);
        return true;
    }
}
