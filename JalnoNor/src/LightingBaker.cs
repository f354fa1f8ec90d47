using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint.Core;

/// <summary>
/// Bakes the scene's lighting into a Multiply layer: every mapped texel gets the ambient colour
/// plus, for each enabled directional, point and spot light, the light's colour times its
/// intensity times the cosine between the surface normal and the light, with the light blocked
/// (castShadows) where the model itself lies between the texel and the light. Painting under the
/// layer then looks lit the same way from any view and in any exporter.
/// </summary>
public class LightingBaker : MeshMapBaker
{
    public bool castShadows = true;
    public bool includeAmbient = true;
    /// <summary>Scales the summed light before it is clamped to 1.</summary>
    public float exposure = 1f;

    readonly List<Light> lights = new List<Light>();

    public override string MapName { get { return "Lighting"; } }
    public override bool NeedsModelColliders { get { return castShadows; } }
    public override BlendingMode LayerBlend { get { return BlendingMode.Multiply; } }

    protected override void OnBeforeBake(GameObject model)
    {
        lights.Clear();
        foreach (Light l in FindObjectsOfType<Light>())
        {
            if (l == null || !l.enabled || !l.gameObject.activeInHierarchy || l.intensity <= 0f) continue;
            if (l.type == LightType.Directional || l.type == LightType.Point || l.type == LightType.Spot) lights.Add(l);
        }
    }

    protected override void OnAfterBake()
    {
        lights.Clear();
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written, System.Action<float, string> onProgress, System.Action<bool> result)
    {
        bool[] mapped = rasterizer.texelMapped;
        Vector3[] pos = rasterizer.texelWorldPos;
        Vector3[] nrm = rasterizer.texelWorldNormal;
        Color ambient = includeAmbient ? RenderSettings.ambientLight : Color.black;
        Bounds b = target.mesh != null && target.transform != null
            ? new Bounds(target.transform.TransformPoint(target.mesh.bounds.center), target.transform.lossyScale.magnitude * target.mesh.bounds.size)
            : new Bounds(Vector3.zero, Vector3.one);
        float bias = Mathf.Max(1e-4f, b.size.magnitude * 1e-3f);
        int count = res * res;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < count; i++)
        {
            if (!mapped[i])
            {
                pixels[i] = new Color(0f, 0f, 0f, 0f);
                continue;
            }
            Vector3 p = pos[i];
            Vector3 n = nrm[i].sqrMagnitude > 1e-12f ? nrm[i].normalized : Vector3.up;
            Color sum = ambient;
            foreach (Light l in lights) sum += Contribution(l, p, n, bias);
            sum *= exposure;
            pixels[i] = new Color(Mathf.Clamp01(sum.r), Mathf.Clamp01(sum.g), Mathf.Clamp01(sum.b), 1f);
            written[i] = true;
            if ((i & 1023) == 0 && sw.ElapsedMilliseconds >= frameBudgetMs)
            {
                onProgress((float)i / count, "lighting");
                yield return null;
                if (Canceled()) { result(false); yield break; }
                sw.Restart();
            }
        }
        result(true);
    }

    Color Contribution(Light l, Vector3 p, Vector3 n, float bias)
    {
        Vector3 toLight;
        float dist, atten = 1f;
        if (l.type == LightType.Directional)
        {
            toLight = -l.transform.forward;
            dist = float.PositiveInfinity;
        }
        else
        {
            Vector3 d = l.transform.position - p;
            dist = d.magnitude;
            if (dist > l.range || dist < 1e-6f) return Color.black;
            toLight = d / dist;
            // Smooth falloff reaching zero at the light's range.
            float r = dist / Mathf.Max(1e-6f, l.range);
            atten = Mathf.Clamp01(1f - r * r);
            atten *= atten;
            if (l.type == LightType.Spot)
            {
                float cosAngle = Vector3.Dot(-toLight, l.transform.forward);
                float cosOuter = Mathf.Cos(l.spotAngle * 0.5f * Mathf.Deg2Rad);
                float cosInner = Mathf.Cos(l.spotAngle * 0.4f * Mathf.Deg2Rad);
                atten *= Mathf.Clamp01((cosAngle - cosOuter) / Mathf.Max(1e-4f, cosInner - cosOuter));
            }
        }
        float lambert = Vector3.Dot(n, toLight);
        if (lambert <= 0f || atten <= 0f) return Color.black;
        if (castShadows && l.shadows != LightShadows.None)
        {
            float reach = float.IsPositiveInfinity(dist) ? 1e4f : dist - bias;
            if (reach > 0f && Physics.Raycast(p + n * bias, toLight, reach)) return Color.black;
        }
        return l.color * (l.intensity * lambert * atten);
    }
}
