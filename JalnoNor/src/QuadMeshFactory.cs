/*
 * Creates a painting surface GameObject whose mesh comes from the SpecialQuad prefab in Resources
 * when that prefab has a readable mesh, or from a procedural 1-unit quad otherwise. The MeshFilter
 * and MeshCollider share that one mesh. The material uses URP Lit if found, else Standard, and
 * gets a uniform gray texture. Each Build call makes a new material and texture.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Builds the "Square" object: a plane mesh taken from Resources/SpecialQuad, or a
/// procedural quad when that is not available, with a material and a MeshCollider.
/// </summary>
public static class QuadMeshFactory
{
    public const float QuadSize = 1f;
    /// <summary>
    /// At 2048 a side the base texture holds 4,194,304 RGBA32 pixels, about 16 MiB, with no
    /// mipmaps.
    /// </summary>
    public const int BaseTextureSize = 2048;

    /// <summary>
    /// Mid-gray, fully opaque, so a white tint shows it unchanged.
    /// </summary>
    public static readonly Color32 BaseFillColor = new Color32(128, 128, 128, 255);

    public const string SpecialQuadResource = "SpecialQuad";

    /// <summary>Plane in local space, 1 unit wide, UVs 0..1, with a MeshCollider.</summary>
    public static GameObject Build()
    {
        GameObject go = new GameObject("Square");

        Mesh mesh = BuildQuadMesh();
        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;

        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = BuildMaterial();

        MeshCollider mc = go.AddComponent<MeshCollider>();
        // The collider reuses the filter's mesh, which is why LoadSpecialQuadMesh refuses meshes
        // that are not readable.
        mc.sharedMesh = mesh;

        return go;
    }

    private static Mesh BuildQuadMesh()
    {
        Mesh mesh = LoadSpecialQuadMesh();
        if (mesh != null)
        {
            return mesh;
        }
        // Reached on any null from LoadSpecialQuadMesh: missing prefab, no MeshFilter or mesh, or
        // an unreadable mesh.
        Debug.LogWarning("[QuadMeshFactory] Resources/SpecialQuad not found or unreadable; using procedural fallback quad.");
        return BuildFallbackQuadMesh();
    }

    private static Mesh LoadSpecialQuadMesh()
    {
        GameObject prefab = Resources.Load<GameObject>(SpecialQuadResource);
        if (prefab == null)
        {
            return null;
        }
        MeshFilter mf = prefab.GetComponentInChildren<MeshFilter>();
        if (mf == null || mf.sharedMesh == null)
        {
            return null;
        }
        if (!mf.sharedMesh.isReadable)
        {
            Debug.LogWarning("[QuadMeshFactory] Resources/SpecialQuad mesh is not Read/Write enabled; cannot use it for a MeshCollider.");
            return null;
        }
        return mf.sharedMesh;
    }

    private static Mesh BuildFallbackQuadMesh()
    {
        // A half-extent of 0.5 puts the corners at ±0.5, a 1-unit square centred on the origin in
        // the XY plane.
        float h = 0.5f;
        Mesh mesh = new Mesh();
        mesh.name = "SquareQuad";
        mesh.vertices = new[]
        {
            new Vector3(-h, -h, 0f),
            new Vector3(h, -h, 0f),
            new Vector3(h, h, 0f),
            new Vector3(-h, h, 0f)
        };
        // U runs opposite to x: 1 at x = -0.5 and 0 at x = +0.5, while V follows y.
        mesh.uv = new[]
        {
            new Vector2(1f, 0f),
            new Vector2(0f, 0f),
            new Vector2(0f, 1f),
            new Vector2(1f, 1f)
        };
        mesh.normals = new[]
        {
            Vector3.forward,
            Vector3.forward,
            Vector3.forward,
            Vector3.forward
        };
        // Both triangles wind clockwise when seen from +Z, so with back-face culling the front
        // faces +Z, the way the normals point.
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        // Tangents derive from the normals, UVs and triangles, so they are computed only after all
        // three are set.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    public static Material BuildMaterial()
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }

        Material mat = new Material(shader);
        mat.name = "SquareMaterial";

        Texture2D baseTex = BuildBaseTexture(BaseTextureSize);

        // URP Lit names its albedo _BaseMap and tint _BaseColor; without _BaseMap the Standard
        // names _MainTex and _Color are used.
        if (mat.HasProperty("_BaseMap"))
        {
            mat.SetTexture("_BaseMap", baseTex);
            if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", Color.white);
            }
        }
        else
        {
            mat.SetTexture("_MainTex", baseTex);
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Color.white);
            }
        }

        // URP Lit uses _Cull (2 = Back).
        if (mat.HasProperty("_Cull"))
        {
            mat.SetFloat("_Cull", 2f);
        }

        // Plane never casts shadows.
        mat.SetShaderPassEnabled("ShadowCaster", false);
        return mat;
    }

    public static Texture2D BuildBaseTexture(int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.name = "SquareBase";

        Color32[] pixels = new Color32[size * size];
        Color32 fill = BaseFillColor;

        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = fill;
        }

        tex.SetPixels32(pixels);
        // Apply uploads the pixels to the GPU; without it the SetPixels32 data would not be
        // rendered.
        tex.Apply();
        return tex;
    }
}
