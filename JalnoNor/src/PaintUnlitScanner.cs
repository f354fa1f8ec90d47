// Scans the painted model for areas the lighting leaves unlit.

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Paint Unlit: marks black, in the Diagnosis layer, every triangle no light in the scene
/// reaches. A point on a triangle is lit by a light it faces, inside the light's range and cone,
/// and - where the light casts shadows - with no opaque part between them. A triangle is unlit
/// when none of its sample points is lit by any light.
/// </summary>
public class PaintUnlitScanner : PaintRayScanner
{
    public int lightCount;

    readonly List<Light> lights = new List<Light>();

    public override string MapName { get { return "Paint Unlit"; } }

    protected override void OnBeforeBake(GameObject model)
    {
        base.OnBeforeBake(model);
        lights.Clear();
        foreach (Light l in FindObjectsOfType<Light>())
            if (l != null && l.enabled && l.gameObject.activeInHierarchy && l.intensity > 0f) lights.Add(l);
        lightCount = lights.Count;
    }

    protected override string Report()
    {
        return "Paint Unlit: " + markedTriangles + " of " + triangles + " triangles get no light from the scene's "
            + lightCount + " light(s) (black, " + markedTexels + " texels).";
    }

    /// <summary>Marks the triangle when none of its sample points is lit.</summary>
    protected override bool Marks(Vector3 a, Vector3 b, Vector3 c, Vector3 normal)
    {
        float bias = reach * 1e-5f;
        Vector3[] points = { (a + b + c) / 3f, a * 0.8f + b * 0.1f + c * 0.1f, a * 0.1f + b * 0.8f + c * 0.1f, a * 0.1f + b * 0.1f + c * 0.8f };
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
                return false;
            }
        }
        return true;
    }
}
