/// <summary>
/// One view guide line as saved in a project: horizontal or vertical, at a fraction (0..1) of the
/// view's height or width.
/// </summary>
public class GuideData
{
    public bool horizontal = true;
    public float position = 0.5f;
}
