using UnityEngine;

/// <summary>
/// Ray directions for hemisphere bakes (ambient occlusion, thickness, bent normals).
/// </summary>
public class HemisphereTracer : MonoBehaviour
{
    public PaintEngine paintEngine;

    /// <summary>
    /// count cosine-weighted unit directions over the +Y hemisphere (Hammersley points mapped onto
    /// the disc and lifted), so equally weighted samples integrate cosine-weighted occlusion.
    /// Callers rotate +Y onto the surface normal. Deterministic: the same count gives the same set.
    /// </summary>
    public static Vector3[] GenerateHemisphereSamples(int count)
    {
        count = Mathf.Max(1, count);
        Vector3[] dirs = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            float u = (i + 0.5f) / count;
            float v = RadicalInverse((uint)i);
            float r = Mathf.Sqrt(u);
            float phi = 2f * Mathf.PI * v;
            float x = r * Mathf.Cos(phi), z = r * Mathf.Sin(phi);
            float y = Mathf.Sqrt(Mathf.Max(0f, 1f - u));
            dirs[i] = new Vector3(x, y, z).normalized;
        }
        return dirs;
    }

    private static float RadicalInverse(uint bits)
    {
        bits = (bits << 16) | (bits >> 16);
        bits = ((bits & 0x55555555u) << 1) | ((bits & 0xAAAAAAAAu) >> 1);
        bits = ((bits & 0x33333333u) << 2) | ((bits & 0xCCCCCCCCu) >> 2);
        bits = ((bits & 0x0F0F0F0Fu) << 4) | ((bits & 0xF0F0F0F0u) >> 4);
        bits = ((bits & 0x00FF00FFu) << 8) | ((bits & 0xFF00FF00u) >> 8);
        return bits * 2.3283064365386963e-10f;
    }
}
