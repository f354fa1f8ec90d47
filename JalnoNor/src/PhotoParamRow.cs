// One row of the photo parameter schema: a field of a PhotoParams section with its label and help.

/// <summary>
/// Names one parameter as section + field (e.g. "height" + "maxHeight"), the label shown beside it and a
/// help line. Path() is the key the sidebar uses for it.
/// </summary>
public class PhotoParamRow
{
    public string section;
    public string field;
    public string label;
    public string help;

    public string Path()
    {
        return section + "." + field;
    }
}
