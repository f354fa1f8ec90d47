using UnityEngine;

/// <summary>A point on a thread: where it sits, which way the thread runs there and how thick it is.</summary>
public class WebBead
{
    public Vector3 pos;
    public Vector3 along;
    public float radius;

    public WebBead() { }

    /// <summary>
    /// Stores the vectors as given; along is not normalized and radius is not checked here.
    /// </summary>
    public WebBead(Vector3 pos, Vector3 along, float radius)
    {
        this.pos = pos;
        this.along = along;
        this.radius = radius;
    }
}
