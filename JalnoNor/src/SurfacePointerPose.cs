using System.Collections.Generic;
using UnityEngine;

/// One object's shape along its own path for the Pointer's replay and per-object size tools
public class SurfacePointerPose
{
    public List<Vector3> points = new List<Vector3>();
    public List<Vector3> normals = new List<Vector3>();
    public Vector3 right = Vector3.right;
    public Vector3 up = Vector3.up;
    public float width;
    public float height;
    /// Per-point sizes; empty by default
    public float[] sizes = new float[0];
    /// Extra points beside the path
    public List<Vector3> extra = new List<Vector3>();
}
