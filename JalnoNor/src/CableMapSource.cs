using UnityEngine;

/// <summary>
/// The CPU copy of one channel of a set — decoded pixels that can be sampled
/// without the GPU.
/// </summary>
public class CableMapSource
{
    public string key = "";
    public int size;
    /// <summary>sRGB color.</summary>
    public Color32[] color;
    /// <summary>Decoded tangent normals.</summary>
    public Vector3[] normal;
    /// <summary>Roughness values.</summary>
    public float[] rough;
    /// <summary>Metallic values.</summary>
    public float[] metal;
    public float roughMean = 0.5f;
    public float metalMean;
    public int lastUse;

    /// <summary>Compute and store the means of the roughness and metal
    /// values once.</summary>
    public void Measure()
    {
        // Empty or absent arrays keep the current mean, initially 0.5 roughness and 0 metal.
        if (rough != null && rough.Length > 0)
        {
            // Summed in double so a large map does not lose float precision; e.g. 1,048,576 values
            // of 0.25 give exactly 0.25.
            double sum = 0.0;
            for (int i = 0; i < rough.Length; i++) sum += rough[i];
            roughMean = (float)(sum / rough.Length);
        }
        if (metal != null && metal.Length > 0)
        {
            double sum = 0.0;
            for (int i = 0; i < metal.Length; i++) sum += metal[i];
            metalMean = (float)(sum / metal.Length);
        }
    }
}
