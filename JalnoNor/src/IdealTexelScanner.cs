using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Reads the model's texel density: for every triangle of every part, how many texture pixels
/// cover one real metre (px/m), from the triangle's share of its part's UV square, the part's
/// texture size and the triangle's size in metres. Model units become metres through
/// unitsPerMeter, which the Ideal Texels ruler measures; until then one unit is one metre.
/// </summary>
public class IdealTexelScanner : MonoBehaviour
{
    public PaintEngine paintEngine;

    /// <summary>Model units spanning one real metre; 0 or less means one unit is one metre.</summary>
    public float unitsPerMeter;
    /// <summary>The density aimed for, in px/m.</summary>
    public float target = 1024f;
    /// <summary>Within this share of the target a triangle counts as on target.</summary>
    public float tolerance = 0.15f;

    public class PartReading
    {
        public int part;
        public PaintManager paintManager;
        public Mesh mesh;
        public Transform transform;
        public int[] triangles;
        /// <summary>px/m per triangle (three indices each); 0 where the triangle has no area.</summary>
        public float[] density;
        public float median;
        public float worldArea;
    }

    public readonly List<PartReading> parts = new List<PartReading>();
    /// <summary>Area-weighted median over the whole model, in px/m.</summary>
    public float modelMedian;
    public float onTargetShare, tooStretchedShare, tooDenseShare;
    public bool HasScan { get { return parts.Count > 0; } }

    public event System.Action OnScanned;

    public float MetersPerUnit { get { return unitsPerMeter > 1e-9f ? 1f / unitsPerMeter : 1f; } }

    /// <summary>-1 too stretched (too few px/m), 0 on target, +1 too dense.</summary>
    public int Classify(float density)
    {
        if (density <= 0f || target <= 0f) return 0;
        float ratio = density / target;
        if (ratio < 1f - tolerance) return -1;
        if (ratio > 1f + tolerance) return 1;
        return 0;
    }

    public bool Scan()
    {
        parts.Clear();
        modelMedian = 0f;
        onTargetShare = tooStretchedShare = tooDenseShare = 0f;
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (paintEngine == null) return false;
        var allDensity = new List<float>();
        var allArea = new List<float>();
        float mpu = MetersPerUnit;
        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            Mesh mesh = pm != null ? PaintEngine.GetPaintManagerPosedMesh(pm) : null;
            if (mesh == null || !mesh.isReadable || pm.ObjectForPainting == null) continue;
            int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
            Vector3[] v = mesh.vertices;
            Vector2[] uv = mesh.uv;
            if (uv == null || uv.Length != v.Length) continue;
            int[] tris = mesh.GetTriangles(sub);
            Vector2Int res = paintEngine.GetSubmeshResolution(i);
            float texW = res.x > 0 ? res.x : 1024f, texH = res.y > 0 ? res.y : texW;
            Matrix4x4 m = pm.ObjectForPainting.transform.localToWorldMatrix;
            var reading = new PartReading
            {
                part = i, paintManager = pm, mesh = mesh, transform = pm.ObjectForPainting.transform,
                triangles = tris, density = new float[tris.Length / 3],
            };
            var partDensity = new List<float>();
            var partArea = new List<float>();
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(v[tris[t]]), b = m.MultiplyPoint3x4(v[tris[t + 1]]), c = m.MultiplyPoint3x4(v[tris[t + 2]]);
                float worldM2 = Vector3.Cross(b - a, c - a).magnitude * 0.5f * mpu * mpu;
                Vector2 ua = uv[tris[t]], ub = uv[tris[t + 1]], uc = uv[tris[t + 2]];
                float px2 = Mathf.Abs((ub.x - ua.x) * (uc.y - ua.y) - (uc.x - ua.x) * (ub.y - ua.y)) * 0.5f * texW * texH;
                if (worldM2 <= 1e-14f || px2 <= 1e-10f) continue;
                float d = Mathf.Sqrt(px2 / worldM2);
                reading.density[t / 3] = d;
                reading.worldArea += worldM2;
                partDensity.Add(d);
                partArea.Add(worldM2);
            }
            reading.median = WeightedMedian(partDensity, partArea);
            allDensity.AddRange(partDensity);
            allArea.AddRange(partArea);
            parts.Add(reading);
        }
        modelMedian = WeightedMedian(allDensity, allArea);
        float total = 0f, on = 0f, low = 0f, high = 0f;
        for (int k = 0; k < allDensity.Count; k++)
        {
            total += allArea[k];
            int c = Classify(allDensity[k]);
            if (c < 0) low += allArea[k]; else if (c > 0) high += allArea[k]; else on += allArea[k];
        }
        if (total > 0f) { onTargetShare = on / total; tooStretchedShare = low / total; tooDenseShare = high / total; }
        if (OnScanned != null) OnScanned();
        return parts.Count > 0;
    }

    /// <summary>One line for the bar and the help panel.</summary>
    public string Summary()
    {
        if (!HasScan) return "No scan yet";
        return Mathf.RoundToInt(modelMedian) + " px/m (target " + Mathf.RoundToInt(target) + "): "
            + Mathf.RoundToInt(onTargetShare * 100f) + "% on target, "
            + Mathf.RoundToInt(tooStretchedShare * 100f) + "% stretched, "
            + Mathf.RoundToInt(tooDenseShare * 100f) + "% dense";
    }

    /// <summary>The value below which half of the area lies.</summary>
    public static float WeightedMedian(List<float> values, List<float> weights)
    {
        if (values.Count == 0) return 0f;
        var order = new List<int>(values.Count);
        for (int i = 0; i < values.Count; i++) order.Add(i);
        order.Sort((x, y) => values[x].CompareTo(values[y]));
        float total = 0f;
        foreach (float w in weights) total += w;
        float run = 0f;
        foreach (int i in order)
        {
            run += weights[i];
            if (run >= total * 0.5f) return values[i];
        }
        return values[order[order.Count - 1]];
    }
}
