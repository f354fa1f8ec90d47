using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

/// <summary>
/// Turns a projection's per-texel <see cref="HighPolyProjector.HitSample"/>s into a tangent-space normal
/// map the low poly's material can sample.
///
/// Tangent space is built against the LOW poly — its own normal / tangent / bitangent per texel.
/// The high poly contributes only the direction it points, rotated into that local basis.
/// </summary>
public class NormalMapBaker : MonoBehaviour
{
    public static readonly Color32 NeutralNormal = new Color32(128, 128, 255, 255);

    public AOSeamDilator seamDilator;

    [Header("Encoding")]
    [Tooltip("Flag to match the high poly's green channel convention if the bake lights bumps inverted.")]
    public bool flipGreen;
    [Tooltip("Flag to match the high poly's red channel convention (rarely needed).")]
    public bool flipRed;

    public int seamPadPixels = 4;

    [Tooltip("High-poly normal directions can legitimately point behind the low poly's own hemisphere in tangent space. If this is enabled, those directions are clamped to the nearest tangent-space hemisphere instead of being encoded as a broken negative-Z normal.")]
    public bool clampToHemisphere = true;
    public float minTangentZ = 0.05f;

    [Header("Preview")]
    public float bumpScale = 1f;

    public int lastTexelsEncoded;
    public int lastTexelsMissed;
    public int lastTexelsClamped;

    /// <summary>Bake a tangent-space normal map from the rasterized low poly + gathered high-poly hits.</summary>
    public Texture2D Bake(MeshBakeRasterizer rasterizer, HighPolyProjector.HitSample[] hits)
    {
        lastTexelsEncoded = 0;
        lastTexelsMissed = 0;
        lastTexelsClamped = 0;

        if (rasterizer == null || hits == null)
        {
            Debug.LogError("[NormalMapBaker] Null rasterizer or hit array.");
            return null;
        }

        int r = rasterizer.resolution;
        int count = r * r;
        if (rasterizer.texelMapped == null || rasterizer.texelMapped.Length != count || hits.Length != count)
        {
            Debug.LogError("[NormalMapBaker] Texel arrays and hit array disagree on size (expected " + count + ").");
            return null;
        }

        bool[] mapped = rasterizer.texelMapped;
        Vector3[] lowN = rasterizer.texelWorldNormal;
        Vector3[] lowT = rasterizer.texelWorldTangent;
        float[] tangentSign = rasterizer.texelTangentSign;

        Color32 neutral = NeutralNormal;
        Color[] pixels = new Color[count];
        for (int i = 0; i < count; i++) pixels[i] = neutral;
        bool[] dilateMask = new bool[count];

        for (int i = 0; i < count; i++)
        {
            // Texels outside the UV islands keep the neutral value and stay out of the dilation
            // mask, so dilation may fill them from neighbours.
            if (!mapped[i]) continue; // background stays neutral; dilation pads the island edges
            if (!hits[i].mapped)
            {
                lastTexelsMissed++;
                continue;
            }

            // Without per-texel signs, right-handed (+1) tangent frames are assumed.
            float sign = (tangentSign != null && tangentSign.Length == count) ? tangentSign[i] : 1f;
            bool clamped;
            Vector3 enc = EncodeTexel(hits[i].worldNormal, lowN[i], lowT[i], sign, out clamped);
            if (clamped) lastTexelsClamped++;

            // Maps each component from -1..1 to 0..1; a straight-up normal (0,0,1) becomes
            // (0.5,0.5,1), matching NeutralNormal.
            pixels[i] = new Color(enc.x * 0.5f + 0.5f, enc.y * 0.5f + 0.5f, enc.z * 0.5f + 0.5f, 1f);
            dilateMask[i] = true;
            lastTexelsEncoded++;
        }

        // An assigned dilator's padding takes precedence over seamPadPixels.
        int pad = seamDilator != null ? seamDilator.padPixels : seamPadPixels;
        AOSeamDilator.Dilate(pixels, dilateMask, r, r, pad, false);

        // Created linear (last argument true), since normal data must not go through sRGB
        // conversion.
        Texture2D tex = new Texture2D(r, r, TextureFormat.RGBA32, false, true);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels(pixels);
        tex.Apply(false);

        Debug.Log("[NormalMapBaker] Encoded " + lastTexelsEncoded + " texel(s), " + lastTexelsMissed + " missed the cage, "
            + lastTexelsClamped + " clamped to the hemisphere, at " + r + "px.");
        return tex;
    }

    /// <summary>Project one high-poly normal into the low poly's tangent frame; returns the tangent-space direction.</summary>
    public Vector3 EncodeTexel(Vector3 highNormal, Vector3 lowNormal, Vector3 lowTangent, float tangentSign, out bool clamped)
    {
        clamped = false;

        Vector3 n = lowNormal.normalized;

        // Gram-Schmidt the low poly's tangent against its normal so the frame is orthonormal even when the
        // stored tangent is not exactly perpendicular.
        Vector3 t = lowTangent - n * Vector3.Dot(n, lowTangent);
        if (t.sqrMagnitude < 1e-12f)
        {
            // Low poly's tangent ended up (near) parallel to its normal: fall back to any stable perpendicular.
            t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right);
            if (t.sqrMagnitude < 1e-12f)
            {
                clamped = true;
                return new Vector3(0f, 0f, 1f); // neutral, nothing sensible to bake here
            }
        }
        t = t.normalized;
        // The tangent sign flips the bitangent so mirrored UV islands get the right handedness.
        Vector3 b = Vector3.Cross(n, t) * (tangentSign < 0f ? -1f : 1f);

        Vector3 h = highNormal.normalized;
        float rx = Vector3.Dot(h, t);
        float ry = Vector3.Dot(h, b);
        float rz = Vector3.Dot(h, n);

        // Example with minTangentZ 0.05: z is raised to 0.05 and x,y are rescaled to length sqrt(1
        // - 0.0025), about 0.9987, keeping the result unit length and its horizontal direction.
        if (clampToHemisphere && rz < minTangentZ)
        {
            clamped = true;
            rz = minTangentZ;
            float xy = Mathf.Sqrt(Mathf.Max(0f, 1f - rz * rz));
            float horizontal = Mathf.Sqrt(rx * rx + ry * ry);
            if (horizontal > 1e-6f)
            {
                rx = rx / horizontal * xy;
                ry = ry / horizontal * xy;
            }
            else
            {
                rx = 0f;
                ry = 0f;
                rz = 1f;
            }
        }

        // Flips are applied after clamping, so they only mirror the encoded channels and never
        // affect the hemisphere test.
        if (flipRed) rx = -rx;
        if (flipGreen) ry = -ry;

        return new Vector3(rx, ry, rz);
    }

    /// <summary>Assigns the generated map to the submesh material's _BumpMap. Returns false when the target has no such slot.</summary>
    public bool ApplyToMaterial(PaintManager pm, Texture2D normalTex)
    {
        if (pm == null || normalTex == null || pm.ObjectForPainting == null) return false;
        Renderer renderer = pm.ObjectForPainting.GetComponent<Renderer>();
        if (renderer == null) return false;

        Material[] mats = renderer.sharedMaterials;
        if (pm.SubMesh < 0 || pm.SubMesh >= mats.Length || mats[pm.SubMesh] == null) return false;

        Material mat = mats[pm.SubMesh];
        if (!mat.HasProperty("_BumpMap"))
        {
            Debug.LogWarning("[NormalMapBaker] Material '" + mat.name + "' has no _BumpMap; normal map not applied to submesh " + pm.SubMesh + ".");
            return false;
        }

        // This edits the shared material, so every renderer using it picks up the map.
        mat.SetTexture("_BumpMap", normalTex);
        // URP's Lit shader samples _BumpMap only with this keyword enabled.
        mat.EnableKeyword("_NORMALMAP");
        if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", bumpScale);
        // Reassigning the array writes the materials back to the renderer.
        renderer.sharedMaterials = mats;
        return true;
    }
}
