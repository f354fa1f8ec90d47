using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One Hair Brush flow line: dots in model-local space with their surface normals, the band it
/// combs (radius as a share of the model's size), how strongly and how flat it lays the hair.
/// </summary>
public class HairBrushLineData
{
    /// <summary>Local-space dots, in drawing order: the hair flows from the first toward the last.</summary>
    public List<Vector3> points = new List<Vector3>();
    /// <summary>
    /// Can be shorter than points; readers fall back to up for missing entries.
    /// </summary>
    public List<Vector3> normals = new List<Vector3>();

    public float radius = 0.05f;
    [Range(0f, 1f)] public float strength = 1f;
    /// <summary>0 leaves the hair standing along the normal, 1 lays it flat along the line.</summary>
    [Range(0f, 1f)] public float lay = 0.5f;

    public int Count => points.Count;

    public void AddPoint(Vector3 localPos, Vector3 localNormal)
    {
        while (normals.Count < points.Count) normals.Add(Vector3.up);
        points.Add(localPos);
        normals.Add(localNormal);
    }

    /// <summary>Flips the flow direction.</summary>
    public void Reverse()
    {
        while (normals.Count < points.Count) normals.Add(Vector3.up);
        points.Reverse();
        normals.Reverse();
    }

    public HairBrushLineData Clone()
    {
        return new HairBrushLineData
        {
            points = new List<Vector3>(points),
            normals = new List<Vector3>(normals),
            radius = radius,
            strength = strength,
            lay = lay,
        };
    }
}
