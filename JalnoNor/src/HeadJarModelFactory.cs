/*
 * Builds a standalone GameObject of the label band with a mesh, material and collider. Sizes are
 * scaled so the band is one unit tall. Example: an inner radius of 40 mm on a usable height of 100
 * mm gives a radius of 0.4 units. The wrap can be mirrored back through the UVs and is flattened
 * onto white paper before being set on the material.
 */
using UnityEngine;

public static class HeadJarModelFactory
{
    public const int RadialSegments = 128;
    public const int HeightSegments = 16;

    public static GameObject Build(HeadJarSpec jar, Texture2D wrap, bool unmirror)
    {
        if (jar == null || wrap == null) return null;
        jar.Sanitize();

        // Max(1, …) keeps the divisor at 1 mm or more when the usable height is smaller.
        float metresPerUnit = 1f / Mathf.Max(1f, jar.usableHeightMm);
        float radius = jar.InnerRadiusMm * metresPerUnit;
        float arc = Mathf.Clamp(jar.labelArcDegrees, 1f, 360f) * Mathf.Deg2Rad;

        bool outwardFacing = true;

        Mesh mesh = HeadJarCylinder.BuildArcCylinder(radius, 1f, arc,
            RadialSegments, HeightSegments, outwardFacing);
        mesh.name = "HeadJarBand";

        if (unmirror)
        {
            // Each u becomes 1 - u, the same flip the preview makes through the texture scale and
            // offset.
            Vector2[] uvs = mesh.uv;
            for (int i = 0; i < uvs.Length; i++)
                uvs[i] = new Vector2(1f - uvs[i].x, uvs[i].y);
            mesh.uv = uvs;
        }

        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        GameObject go = new GameObject("HeadJar");
        var mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;

        var mr = go.AddComponent<MeshRenderer>();
        Material mat = QuadMeshFactory.BuildMaterial();
        mat.name = "HeadJarMaterial";
        Texture2D paper = BakeOnPaper(wrap);
        // The material's existing main texture is read first, so it can be destroyed once the
        // baked one replaces it.
        Texture original = mat.HasProperty("_BaseMap") ? mat.GetTexture("_BaseMap") : mat.GetTexture("_MainTex");
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", paper);
        else mat.SetTexture("_MainTex", paper);
        if (original != null && original != paper) Object.Destroy(original);
        // Culling off lets the band be seen from inside as well as outside.
        if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0);
        mr.sharedMaterial = mat;

        var mc = go.AddComponent<MeshCollider>();
        mc.sharedMesh = mesh;

        return go;
    }

    /// <summary>
    /// Composites each pixel over white and forces alpha to 255, returning a new texture and
    /// leaving the wrap unchanged. Example: a channel value of 0 at alpha 0.25 gives 0 × 0.25 + 255
    /// × 0.75 = 191.25, stored as 191.
    /// </summary>
    public static Texture2D BakeOnPaper(Texture2D wrap)
    {
        Color32[] px = wrap.GetPixels32();
        for (int i = 0; i < px.Length; i++)
        {
            Color32 c = px[i];
            float a = c.a / 255f;
            px[i] = new Color32(
                (byte)Mathf.RoundToInt(c.r * a + 255f * (1f - a)),
                (byte)Mathf.RoundToInt(c.g * a + 255f * (1f - a)),
                (byte)Mathf.RoundToInt(c.b * a + 255f * (1f - a)),
                255);
        }
        Texture2D baked = new Texture2D(wrap.width, wrap.height, TextureFormat.RGBA32, false) { name = "HeadJarBase" };
        baked.wrapMode = TextureWrapMode.Clamp;
        baked.filterMode = FilterMode.Bilinear;
        baked.SetPixels32(px);
        baked.Apply(false, false);
        return baked;
    }
}
