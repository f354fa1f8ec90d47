/*
 * Describes one flat face of the room as a grid of square cells spanned by two axes from an
 * origin.
 */
using System;
using UnityEngine;

[Serializable]
public class TrimSurface
{
    public int id;
    public string name = "";
    public Vector3 origin;
    public Vector3 axisU = Vector3.right;
    public Vector3 axisV = Vector3.up;
    public Vector3 normal = Vector3.forward;   // the face's outward normal
    public int cellsU;
    public int cellsV;
    public float cellSize = 1f;

    public Vector3 At(float u, float v)
    {
        // Maps cell coordinates to a world point, scaling both axes by cellSize.
        return origin + axisU * (u * cellSize) + axisV * (v * cellSize);
    }
}
