// The project's pick of the cage points under the cursor: every point whose displayed position lies within the snap radius on screen.
using System.Collections.Generic;
using UnityEngine;

public static class RetopoWeldGroup
{
    /// <summary>
    /// Indices of the points within <paramref name="radiusPixels"/> of <paramref name="screenPos"/>,
    /// nearest first. Points behind the camera are skipped; points already in the pending chain
    /// come after the others at the same distance, so a fresh point wins a tie.
    /// </summary>
    public static List<int> Pick(Camera cam, Transform modelRoot, RetopoMeshBuilder builder, float offset,
        Vector2 screenPos, float radiusPixels, List<int> pendingIndex)
    {
        List<int> found = new List<int>();
        if (cam == null || builder == null) return found;
        List<float> dist = new List<float>();
        float r2 = radiusPixels * radiusPixels;
        for (int i = 0; i < builder.vertices.Count; i++)
        {
            Vector3 local = builder.vertices[i].Displayed(offset);
            Vector3 world = modelRoot != null ? modelRoot.TransformPoint(local) : local;
            Vector3 sp = cam.WorldToScreenPoint(world);
            if (sp.z <= 0f) continue;
            float d2 = ((Vector2)sp - screenPos).sqrMagnitude;
            if (d2 > r2) continue;
            if (pendingIndex != null && pendingIndex.Contains(i)) d2 += 1e-3f;
            int at = 0;
            while (at < dist.Count && dist[at] <= d2) at++;
            dist.Insert(at, d2);
            found.Insert(at, i);
        }
        return found;
    }
}
