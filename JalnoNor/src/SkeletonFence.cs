// The fence of dots the Biomech (skeleton) tool encloses an area with, kept in the model root's space.

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Dots (with surface normals) in the order they were clicked, local to the model root so the fence follows
/// the model. While placing, the loop is open; Close ends it once it has three dots or more.
/// </summary>
public class SkeletonFence : MonoBehaviour
{
    public readonly List<Vector3> points = new List<Vector3>();
    public readonly List<Vector3> normals = new List<Vector3>();
    public bool closed;

    public int Count
    {
        get { return points.Count; }
    }

    /// <summary>Dots are down but the loop is not closed yet.</summary>
    public bool placing
    {
        get { return points.Count > 0 && !closed; }
    }

    public void Clear()
    {
        points.Clear();
        normals.Clear();
        closed = false;
    }

    public void Add(Vector3 localPoint, Vector3 localNormal)
    {
        points.Add(localPoint);
        normals.Add(localNormal);
    }

    public void Insert(int index, Vector3 localPoint, Vector3 localNormal)
    {
        index = Mathf.Clamp(index, 0, points.Count);
        points.Insert(index, localPoint);
        normals.Insert(index, localNormal);
    }

    public void Move(int index, Vector3 localPoint, Vector3 localNormal)
    {
        if (index < 0 || index >= points.Count) return;
        points[index] = localPoint;
        normals[index] = localNormal;
    }

    public void RemoveAt(int index)
    {
        if (index < 0 || index >= points.Count) return;
        points.RemoveAt(index);
        normals.RemoveAt(index);
        if (points.Count < 3) closed = false;
    }

    public bool Close()
    {
        if (points.Count < 3) return false;
        closed = true;
        return true;
    }

    /// <summary>The dots and normals in world space (the lists are cleared first).</summary>
    public void WorldPoints(Transform root, List<Vector3> worldPoints, List<Vector3> worldNormals)
    {
        worldPoints.Clear();
        worldNormals.Clear();
        for (int i = 0; i < points.Count; i++)
        {
            worldPoints.Add(root != null ? root.TransformPoint(points[i]) : points[i]);
            Vector3 n = root != null ? root.TransformDirection(normals[i]) : normals[i];
            worldNormals.Add(n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up);
        }
    }

    public void CopyTo(List<Vector3> toPoints, List<Vector3> toNormals)
    {
        toPoints.Clear();
        toPoints.AddRange(points);
        toNormals.Clear();
        toNormals.AddRange(normals);
    }

    /// <summary>Replaces the fence with stored dots; three or more make a closed loop.</summary>
    public void LoadFrom(List<Vector3> fromPoints, List<Vector3> fromNormals)
    {
        Clear();
        if (fromPoints == null) return;
        for (int i = 0; i < fromPoints.Count; i++)
        {
            Add(fromPoints[i], fromNormals != null && i < fromNormals.Count ? fromNormals[i] : Vector3.up);
        }
        closed = points.Count >= 3;
    }
}
