using UnityEngine;

/// <summary>A triangle of sheet silk between three web points (world space).</summary>
public class WebSheet
{
    public Vector3 a;
    public Vector3 b;
    public Vector3 c;

    public WebSheet(Vector3 a, Vector3 b, Vector3 c)
    {
        this.a = a;
        this.b = b;
        this.c = c;
    }
}
