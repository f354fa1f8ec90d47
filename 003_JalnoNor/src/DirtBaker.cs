using UnityEngine;

/// <summary>
/// Dirt settings shared by the Dirt tool's bake and its live projection, and the grunge noise the
/// mask generators use: four octaves of smooth 3D value noise, in 0..1.
/// </summary>
public class DirtBaker : MonoBehaviour
{
    [Range(0f, 1f)] public float amount = 0.6f;
    [Range(0f, 1f)] public float tightness = 0.5f;
    [Tooltip("How far into a crevice the dirt reaches, as a share of the model's size.")]
    [Range(0f, 1f)] public float reachFraction = 0.05f;
    [Tooltip("Bends sharper than this (degrees) on convex edges take no dirt.")]
    public float convexAngleLimit = 30f;
    public Color dirtColor = new Color(0.23f, 0.18f, 0.12f, 1f);
    [Tooltip("Patchiness: 0 is even dirt, 1 is all patches.")]
    [Range(0f, 1f)] public float grunge = 0.5f;
    [Tooltip("Blob size: 0 is fine grain, 1 is large blobs.")]
    [Range(0f, 1f)] public float grainScale = 0.5f;
    public bool normalCrevices = true;
    public float triplanarBlendSharpness = 4f;

    public bool stampFillOn;
    public Texture stampFillTexture;
    public Color stampFillTint = Color.white;
    public float stampFillTileSize = 1f;
    public Vector2 stampFillOffset;
    public float stampFillAngle;

    /// <summary>Noise lattice periods per unit for the current grain scale: 48 at the finest, 3 at the largest.</summary>
    public float GrainFrequency()
    {
        return Mathf.Lerp(48f, 3f, Mathf.Clamp01(grainScale));
    }

    public static float GrungeNoise(Vector3 p)
    {
        float sum = 0f, norm = 0f, amp = 1f;
        for (int o = 0; o < 4; o++)
        {
            sum += ValueNoise(p) * amp;
            norm += amp;
            amp *= 0.5f;
            p = p * 2.03f + new Vector3(17.1f, 9.7f, 3.3f);
        }
        return sum / norm;
    }

    private static float ValueNoise(Vector3 p)
    {
        int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y), z = Mathf.FloorToInt(p.z);
        float fx = Smooth(p.x - x), fy = Smooth(p.y - y), fz = Smooth(p.z - z);
        float c00 = Mathf.Lerp(Lattice(x, y, z), Lattice(x + 1, y, z), fx);
        float c10 = Mathf.Lerp(Lattice(x, y + 1, z), Lattice(x + 1, y + 1, z), fx);
        float c01 = Mathf.Lerp(Lattice(x, y, z + 1), Lattice(x + 1, y, z + 1), fx);
        float c11 = Mathf.Lerp(Lattice(x, y + 1, z + 1), Lattice(x + 1, y + 1, z + 1), fx);
        return Mathf.Lerp(Mathf.Lerp(c00, c10, fy), Mathf.Lerp(c01, c11, fy), fz);
    }

    private static float Smooth(float t)
    {
        return t * t * (3f - 2f * t);
    }

    private static float Lattice(int x, int y, int z)
    {
        unchecked
        {
            uint h = (uint)x * 73856093u ^ (uint)y * 19349663u ^ (uint)z * 83492791u;
            h ^= h >> 13;
            h *= 0x5bd1e995u;
            h ^= h >> 15;
            return (h & 0xFFFFFF) / 16777215f;
        }
    }
}
