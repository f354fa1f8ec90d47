// The project's retopo erase step: removes a set of cage points, and the faces they leave without enough corners, in one go.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared by the erase brush, the grid brush and the lasso. Points are removed from the highest
/// index down, so the indices still to remove stay valid; points the erase leaves stranded go too.
/// </summary>
public class RetopoEraser : MonoBehaviour
{
    public RetopoMeshBuilder builder;
    /// <summary>Points removed by the last Erase (stranded ones included).</summary>
    public int lastPoints;
    /// <summary>Faces removed by the last Erase.</summary>
    public int lastFaces;

    public bool Erase(List<int> indices)
    {
        lastPoints = 0;
        lastFaces = 0;
        if (builder == null || indices == null || indices.Count == 0) return false;
        List<int> sorted = new List<int>(new HashSet<int>(indices));
        sorted.Sort();
        int facesBefore = builder.faces.Count;
        for (int i = sorted.Count - 1; i >= 0; i--)
        {
            if (builder.RemoveVertex(sorted[i]) >= 0) lastPoints++;
        }
        if (lastPoints == 0) return false;
        lastPoints += builder.RemoveStranded();
        lastFaces = facesBefore - builder.faces.Count;
        return true;
    }
}
