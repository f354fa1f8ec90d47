// Scans the painted model for areas the lighting leaves unlit.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Paint Unlit: marks black, in the Diagnosis layer, every triangle no light in the scene
/// reaches. A point on a triangle is lit by a light it faces, inside the light's range and cone,
/// and - where the light casts shadows - with no opaque part between them. A triangle is unlit
/// when none of its sample points is lit by any light.
/// </summary>
public class PaintUnlitScanner : MeshMapBaker
{
    public static readonly Color UnlitColor = Color.black;

    public StatusBarController statusBar;
    public PaintDiagnosisController diagnosis;
    public string lastReport = "";
    public int triangles, unlitTriangles, markedTexels, lightCount;

    readonly List<Light> lights = new List<Light>();
    float reach;

    public override string MapName { get { return "Paint Unlit"; } }
    public override bool NeedsModelColliders { get { return true; } }

    protected override void OnBeforeBake(GameObject model)
    {
        triangles = unlitTriangles = markedTexels = 0;
        reach = Mathf.Max(1e-3f, ModelBounds(model).size.magnitude * 2f);
        lights.Clear();
        foreach (Light l in FindObjectsOfType<Light>())
            if (l != null && l.enabled && l.gameObject.activeInHierarchy && l.intensity > 0f) lights.Add(l);
        lightCount = lights.Count;
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written,
        Action<float, string> onProgress, Action<bool> result)
    {
        int[] tris = target.mesh.GetTriangles(target.submesh);
        Vector3[] v = target.mesh.vertices;
        Matrix4x4 m = target.transform.localToWorldMatrix;
        var colors = new Color[tris.Length / 3];
        for (int t = 0; t < colors.Length; t++)
        {
            Vector3 a = m.MultiplyPoint3x4(v[tris[t * 3]]), b = m.MultiplyPoint3x4(v[tris[t * 3 + 1]]), c = m.MultiplyPoint3x4(v[tris[t * 3 + 2]]);
            Vector3 normal = Vector3.Cross(b - a, c - a);
            if (normal.sqrMagnitude < 1e-20f) continue;
            normal.Normalize();
            triangles++;
            bool savedBackfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            bool lit = AnyLit(new[] { (a + b + c) / 3f, a * 0.8f + b * 0.1f + c * 0.1f, a * 0.1f + b * 0.8f + c * 0.1f, a * 0.1f + b * 0.1f + c * 0.8f }, normal);
            Physics.queriesHitBackfaces = savedBackfaces;
            if (!lit) { colors[t] = UnlitColor; unlitTriangles++; }
            if ((t & 63) == 63 && !Synchronous()) yield return null;
        }
        markedTexels += PaintDiagnosisController.PaintPolygons(rasterizer, colors, pixels, written);
        result(true);
    }

    protected override void OnAfterBake()
    {
        lastReport = "Paint Unlit: " + unlitTriangles + " of " + triangles + " triangles get no light from the scene's "
            + lightCount + " light(s) (black, " + markedTexels + " texels).";
        if (statusBar != null && diagnosis == null) statusBar.SetStatus(lastReport);
    }

    bool AnyLit(Vector3[] points, Vector3 normal)
    {
        float bias = reach * 1e-5f;
        foreach (Vector3 p in points)
        {
            foreach (Light l in lights)
            {
                Vector3 toLight;
                float distance;
                if (l.type == LightType.Directional)
                {
                    toLight = -l.transform.forward;
                    distance = reach;
                }
                else
                {
                    toLight = l.transform.position - p;
                    distance = toLight.magnitude;
                    if (distance > l.range || distance < 1e-6f) continue;
                    toLight /= distance;
                    if (l.type == LightType.Spot && Vector3.Angle(l.transform.forward, -toLight) > l.spotAngle * 0.5f) continue;
                }
                if (Vector3.Dot(normal, toLight) <= 0f) continue;
                if (l.shadows != LightShadows.None && Blocked(p + normal * bias, toLight, distance)) continue;
                return true;
            }
        }
        return false;
    }

    bool Blocked(Vector3 origin, Vector3 dir, float distance)
    {
        if (diagnosis != null) return diagnosis.Blocked(origin, dir, distance);
        return Physics.Raycast(origin, dir, distance);
    }
}
