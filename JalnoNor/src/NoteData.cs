using UnityEngine;

// Data model for one viewport note.
public class NoteData
{
    public int id;
    public string title = "Note";
    public string body = "";
    public float windowX = 40f;
    public float windowY = 40f;
    public float windowW = 260f;
    public float windowH = 200f;
    public float fontSize = 12f;
    /// <summary>
    /// These bounds are not applied to fontSize here; callers clamp against them.
    /// </summary>
    public const float MinFontSize = 9f;    // floor for font zoom
    public const float MaxFontSize = 32f;   // ceiling for font zoom
    public const float DefaultFontSize = 12f;
    public bool hasColor = false;
    public Color color = Color.white;
    public bool collapsed = false;

    // Whether the note's anchor marker is shown.
    public bool showMarker = false;
    // Whether the note has a 3D pointer.
    public bool hasPointer = false;
    // Whether the pointer is aimed at its target.
    public bool pointerAimed = false;

    // Anchor in the asset's local space.
    public Vector3 anchorLocal = Vector3.zero;

    /// <summary>
    /// A field-by-field copy; a new field must be added here too, or clones silently reset it to
    /// its default.
    /// </summary>
    public NoteData Clone()
    {
        return new NoteData
        {
            id = id,
            title = title,
            body = body,
            windowX = windowX,
            windowY = windowY,
            windowW = windowW,
            windowH = windowH,
            fontSize = fontSize,
            hasColor = hasColor,
            color = color,
            collapsed = collapsed,
            showMarker = showMarker,
            hasPointer = hasPointer,
            anchorLocal = anchorLocal,
            pointerAimed = pointerAimed
        };
    }

    public string DisplayTitle()
    {
        // A title of only whitespace counts as missing.
        if (!string.IsNullOrEmpty(title) && title.Trim().Length > 0)
            return title.Trim();

        // Fall back to a snippet of the body
        if (!string.IsNullOrEmpty(body))
        {
            // Carriage returns are removed first so Windows line endings leave no trailing
            // character on the first line.
            string firstLine = body.Replace("\r", "").Split('\n')[0].Trim();
            if (firstLine.Length > 0)
                return firstLine.Length > 40 ? firstLine.Substring(0, 40) : firstLine;
        }

        return "Untitled note";
    }

    // Minimizing to the anchor needs a pointer that is aimed at its target.
    public bool CanMinimizeToAnchor() { return hasPointer && pointerAimed; }
}
