/// <summary>
/// Names for the gradient tool's fill modes as the paint bucket compares them; the values are
/// GradientManager.FillMode's.
/// </summary>
public static class GradientFillMode
{
    public const GradientManager.FillMode DRAG = GradientManager.FillMode.Drag;
}
