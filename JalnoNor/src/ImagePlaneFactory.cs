using UnityEngine;

/// <summary>
/// Turns an image into a model to paint on: a single quad one unit tall with the image's
/// aspect, facing the default camera (-Z), UVs covering the whole image, and the image (shrunk
/// to maxSide on its longer side) as the base map of a lit or unlit material.
/// </summary>
public static class ImagePlaneFactory
{
    public static GameObject Build(Texture2D image, string objectName, int maxSide, bool unlit)
    {
        if (image == null || image.width <= 0 || image.height <= 0) return null;
        float aspect = (float)image.width / image.height;
        float w = aspect, h = 1f;

        var mesh = new Mesh();
        mesh.name = string.IsNullOrEmpty(objectName) ? "Image Plane" : objectName;
        mesh.vertices = new[]
        {
            new Vector3(-w * 0.5f, 0f, 0f), new Vector3(w * 0.5f, 0f, 0f),
            new Vector3(w * 0.5f, h, 0f), new Vector3(-w * 0.5f, h, 0f)
        };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
        mesh.triangles = new[] { 0, 3, 2, 0, 2, 1 };
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        Texture2D tex = Fit(image, maxSide);
        Shader shader = Shader.Find(unlit ? "Universal Render Pipeline/Unlit" : "Universal Render Pipeline/Lit");
        if (shader == null) shader = Shader.Find(unlit ? "Unlit/Texture" : "Standard");
        var mat = new Material(shader);
        mat.name = mesh.name;
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
        mat.mainTexture = tex;
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);

        var go = new GameObject(mesh.name);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return go;
    }

    /// <summary>The image itself when it fits, else a bilinear copy whose longer side is maxSide.</summary>
    static Texture2D Fit(Texture2D image, int maxSide)
    {
        int longer = Mathf.Max(image.width, image.height);
        if (maxSide <= 0 || longer <= maxSide || !image.isReadable) return image;
        float s = (float)maxSide / longer;
        int w = Mathf.Max(1, Mathf.RoundToInt(image.width * s)), h = Mathf.Max(1, Mathf.RoundToInt(image.height * s));
        var px = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                px[y * w + x] = image.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h);
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        tex.name = image.name;
        tex.SetPixels(px);
        tex.Apply(true);
        return tex;
    }
}
