using UnityEngine;

/// <summary>
/// The line colours that tell the two tool groups apart in the viewport: paint-side selection
/// (marching ants, outlines, the selection ring) and object-side picking of parts. One shared
/// set, read on every repaint, so a change reaches every overlay.
/// </summary>
public class ToolGroupTints
{
    /// <summary>Lines of the paint-side selection tools.</summary>
    public Color paintLine = new Color(0.2f, 0.9f, 0.8f, 1f);
    /// <summary>Lines of the object (part) tools.</summary>
    public Color objectLine = new Color(1f, 0.55f, 0.15f, 1f);

    static ToolGroupTints shared;

    public static ToolGroupTints Get()
    {
        if (shared == null) shared = new ToolGroupTints();
        return shared;
    }
}
