using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The hair brush's lines flattened into plain world-space segments, with the model's scale
/// attached, so the flow can be evaluated per point without touching the lines again.
/// </summary>
public class HairFlowSnapshot
{
    // Parallel per-segment arrays, flattened for the per-point loop. Lines with fewer than two
    // points and zero-length segments are left out.
    public Vector3[] segA;      // segment start, world space
    /// <summary>
    /// Parallel arrays share one index k; an entry exists for every kept segment.
    /// </summary>
    public Vector3[] segDir;    // unit direction a -> b, world space
    public float[] segLen;      // segment length, world space
    /// <summary>
    /// Stored squared so Evaluate can compare with squared distances without a square root.
    /// </summary>
    public float[] segR2;       // (radius * modelSize)^2
    public float[] segStrength; // the line's brush strength
    public float[] segLay;      // how directed the line's influence is along itself

    public int segCount;
    public int lineCount;
    public float modelSize = 1f;

    /// <summary>
    /// The mesh's largest world dimension. Radii are fractions of it so a line keeps its reach
    /// when the model's scale changes.
    /// </summary>
    public static float ModelSize(Transform modelRoot)
    {
        if (modelRoot == null) return 1f;
        Renderer[] renderers = modelRoot.GetComponentsInChildren<Renderer>();
        bool any = false;
        // Starts from the first renderer's bounds, not an empty Bounds, which would wrongly
        // include the origin.
        Bounds bounds = new Bounds();
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null) continue;
            if (!any) { bounds = renderers[i].bounds; any = true; }
            else bounds.Encapsulate(renderers[i].bounds);
        }
        if (!any) return 1f;
        float m = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        // A flat or empty model falls back to 1 so radii never become zero.
        return m > 1e-5f ? m : 1f;
    }

    public static HairFlowSnapshot Build(HairBrushLinesStore store, Transform modelRoot)
    {
        return Build(store != null ? store.items : null, modelRoot, ModelSize(modelRoot));
    }

    public static HairFlowSnapshot Build(List<HairBrushLineData> lines, Transform modelRoot, float modelSize)
    {
        HairFlowSnapshot s = new HairFlowSnapshot();
        s.modelSize = modelSize;
        int total = 0;
        if (lines != null)
            for (int li = 0; li < lines.Count; li++)
                if (lines[li] != null && lines[li].Count >= 2) total += lines[li].Count - 1;
        s.segA = new Vector3[total];
        s.segDir = new Vector3[total];
        s.segLen = new float[total];
        s.segR2 = new float[total];
        s.segStrength = new float[total];
        s.segLay = new float[total];

        int k = 0;
        if (lines != null)
            for (int li = 0; li < lines.Count; li++)
            {
                HairBrushLineData l = lines[li];
                if (l == null || l.Count < 2) continue;
                s.lineCount++;
                // Example: radius 0.08 on a 2-unit model reaches 0.16 world units.
                float r = Mathf.Max(1e-5f, l.radius * modelSize);
                for (int j = 0; j + 1 < l.Count; j++)
                {
                    Vector3 a = NotesProjection.ModelLocalToWorld(modelRoot, l.points[j]);
                    Vector3 d = NotesProjection.ModelLocalToWorld(modelRoot, l.points[j + 1]) - a;
                    float len = d.magnitude;
                    // Skipped before k advances, so the arrays stay packed.
                    if (len < 1e-7f) continue; // the same place twice: no segment, no influence
                    s.segA[k] = a;
                    s.segDir[k] = d / len;
                    s.segLen[k] = len;
                    s.segR2[k] = r * r;
                    s.segStrength[k] = Mathf.Clamp01(l.strength);
                    s.segLay[k] = Mathf.Clamp01(l.lay);
                    k++;
                }
            }
        s.segCount = k;
        return s;
    }

    /// <summary>
    /// This small weight with a downward direction gives fur no line reaches its straight-down
    /// default, and it keeps w above zero.
    /// </summary>
    public float defaultWeight = 0.002f;
    public Vector3 defaultDir = Vector3.down;
    public float defaultLay = 1f;

    /// <summary>
    /// The flow direction at a surface point. Points reachable by no line get a faint
    /// downward pull; confidence says how much of the result comes from the lines.
    /// </summary>
    public void Evaluate(Vector3 pos, Vector3 normal, out Vector3 dir, out float lay, out float confidence)
    {
        float w = defaultWeight;
        Vector3 flow = defaultDir * defaultWeight;
        float layAcc = defaultLay * defaultWeight;

        for (int i = 0; i < segCount; i++)
        {
            Vector3 a = segA[i];
            Vector3 d = segDir[i];
            Vector3 rel = pos - a;
            float t = Vector3.Dot(rel, d);
            // The projection is clamped to the segment, so beyond the ends distance is measured to
            // the endpoint.
            if (t < 0f) t = 0f;
            else if (t > segLen[i]) t = segLen[i];
            Vector3 closest = a + d * t;
            Vector3 off = pos - closest;
            float d2 = off.sqrMagnitude;
            float r2 = segR2[i];
            // Falloff r^2 / (d^2 + r^2), squared.
            float u = r2 / (d2 + r2);
            float influence = segStrength[i] * (u * u);
            if (influence < 1e-7f) continue;
            w += influence;
            flow += d * influence;
            layAcc += segLay[i] * influence;
        }

        // Keep only the part of the flow that lies in the surface's tangent plane.
        Vector3 n = normal;
        float nm = n.magnitude;
        if (nm > 1e-6f)
        {
            n /= nm;
            // Removing the normal component keeps the fur lying on the surface rather than
            // pointing into or out of it.
            flow -= n * Vector3.Dot(flow, n);
        }
        float fm = flow.magnitude;
        if (fm < 1e-6f)
        {
            // Directed entirely along the normal: no tangent to borrow, so any in-plane
            // direction will do.
            flow = Vector3.Cross(n, Vector3.right);
            // Falls back when the normal is parallel to right, where the first cross product
            // vanishes.
            if (flow.sqrMagnitude < 1e-6f) flow = Vector3.Cross(n, Vector3.forward);
            fm = flow.magnitude;
        }
        dir = flow / fm;
        lay = layAcc / w;
        // 0 where only the default acts, approaching 1 as line influence dominates; for influence
        // 0.998 it is 0.998.
        confidence = 1f - defaultWeight / w;
    }
}
