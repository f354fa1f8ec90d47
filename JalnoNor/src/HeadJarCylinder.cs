/*
 * Builds an in-scene preview of the jar under one root object. The preview has an open arc of
 * cylinder carrying the wrap just inside the inner radius, an optional transparent full glass
 * cylinder at the outer radius, and an optional point lamp. Build always calls Clear first, so
 * each call tears down the root object, meshes and materials the previous call made. Spec sizes in
 * millimetres become metres through MmToM. Materials take the first shader found in a fallback
 * chain and set whichever texture and colour property names that shader exposes. BuildArcCylinder
 * is static and is also used by HeadJarModelFactory.
 */
using UnityEngine;

public class HeadJarCylinder : MonoBehaviour
{
    public const float MmToM = 0.001f;

    /// <summary>
    /// BuildArcCylinder clamps this to 3..1024 and the height count to 1..256.
    /// </summary>
    public int radialSegments = 128;
    public int heightSegments = 2;

    public bool showGlass = true;
    public bool showLamp = true;
    public float lampIntensity = 3.0f;
    public Color lampColor = new Color(1f, 0.85f, 0.65f, 1f);

    /// <summary>
    /// Flips the wrap horizontally on the paper. The controller sets it from its wrap settings
    /// before calling Build.
    /// </summary>
    public bool mirrorU = true;
    public float glassAlpha = 0.04f;

    public GameObject root;
    public GameObject paperObject;
    public GameObject glassObject;
    public Light lamp;

    Mesh paperMesh;
    Mesh glassMesh;
    Material paperMaterial;
    Material glassMaterial;

    public void Build(HeadJarSpec jar, Texture2D wrap)
    {
        Clear();
        if (jar == null) return;
        jar.Sanitize();

        root = new GameObject("HeadInAJar Preview");
        root.transform.SetParent(transform, false);

        float innerR = jar.InnerRadiusMm * MmToM;
        float outerR = jar.OuterRadiusMm * MmToM;
        float heightM = jar.usableHeightMm * MmToM;
        // Example: a label arc of 400° is clamped to 360°, and 0° becomes 1°.
        float arcRadians = Mathf.Clamp(jar.labelArcDegrees, 1f, 360f) * Mathf.Deg2Rad;

        // The 0.999 factor keeps the paper just inside the inner wall. Example: an inner radius of
        // 40 mm gives 0.04 m, and the paper sits at 0.03996 m.
        paperMesh = BuildArcCylinder(innerR * 0.999f, heightM, arcRadians,
            radialSegments, heightSegments, true);
        paperObject = new GameObject("Paper");
        paperObject.transform.SetParent(root.transform, false);
        paperObject.AddComponent<MeshFilter>().sharedMesh = paperMesh;
        var renderer = paperObject.AddComponent<MeshRenderer>();
        paperMaterial = BuildPaperMaterial(wrap);
        renderer.sharedMaterial = paperMaterial;
        ApplyMirror();

        if (showGlass)
        {
            // The glass is a full circle 1.25 times the usable height, with one height segment
            // since it carries no texture.
            glassMesh = BuildArcCylinder(outerR, heightM * 1.25f, Mathf.PI * 2f,
                radialSegments, 1, true);
            glassObject = new GameObject("Glass");
            glassObject.transform.SetParent(root.transform, false);
            glassObject.AddComponent<MeshFilter>().sharedMesh = glassMesh;
            var gr = glassObject.AddComponent<MeshRenderer>();
            glassMaterial = BuildGlassMaterial();
            gr.sharedMaterial = glassMaterial;
        }

        if (showLamp)
        {
            var lampGo = new GameObject("Lamp");
            lampGo.transform.SetParent(root.transform, false);
            // The band spans -h/2 to +h/2 around the root, so the lamp sits 30% of the usable
            // height below its centre.
            lampGo.transform.localPosition = new Vector3(0f, -heightM * 0.3f, 0f);
            lamp = lampGo.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = lampColor;
            lamp.intensity = lampIntensity;
            // The range is at least 0.25 m. Example: an outer radius of 45 mm gives 0.045 × 8 =
            // 0.36 m.
            lamp.range = Mathf.Max(0.25f, outerR * 8f);
        }
    }

    /// <summary>
    /// Swaps the wrap without rebuilding the meshes, and does nothing before Build has made a
    /// material. It reapplies the mirror so the current mirrorU takes effect.
    /// </summary>
    public void SetWrapTexture(Texture2D wrap)
    {
        if (paperMaterial == null) return;
        if (paperMaterial.HasProperty("_BaseMap"))
            paperMaterial.SetTexture("_BaseMap", wrap);
        else
            paperMaterial.SetTexture("_MainTex", wrap);
        ApplyMirror();
    }

    public void ApplyMirror()
    {
        if (paperMaterial == null) return;
        // A scale of -1 with an offset of 1 maps u to 1 - u. For example, 0.25 samples 0.75.
        Vector2 scale = mirrorU ? new Vector2(-1f, 1f) : Vector2.one;
        Vector2 offset = mirrorU ? new Vector2(1f, 0f) : Vector2.zero;
        string prop = paperMaterial.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
        paperMaterial.SetTextureScale(prop, scale);
        paperMaterial.SetTextureOffset(prop, offset);
    }

    public void Clear()
    {
        // Destroying the root also removes the child objects and the light. Meshes and materials
        // are separate assets, so they are destroyed below.
        if (root != null) DestroyImmediate(root);
        root = null;
        paperObject = null;
        glassObject = null;
        lamp = null;

        DestroyThing(paperMesh); paperMesh = null;
        DestroyThing(glassMesh); glassMesh = null;
        DestroyThing(paperMaterial); paperMaterial = null;
        DestroyThing(glassMaterial); glassMaterial = null;
    }

    void OnDestroy()
    {
        Clear();
    }

    void DestroyThing(Object o)
    {
        if (o == null) return;
        if (Application.isPlaying) Destroy(o);
        else DestroyImmediate(o);
    }

    /// <summary>
    /// Lays out a grid of (radial+1) × (vertical+1) vertices, with the end column repeated so u
    /// runs 0..1 across the arc. The angle runs from -arc/2 to +arc/2, with x = r·sin a and z =
    /// -r·cos a, so the middle of the arc faces -Z. The height is centred on the origin. Example:
    /// 128 × 2 segments give 129 × 3 = 387 vertices and 512 triangles.
    /// </summary>
    public static Mesh BuildArcCylinder(float radius, float height, float arcRadians,
        int radial, int vertical, bool outwardFacing)
    {
        radial = Mathf.Clamp(radial, 3, 1024);
        vertical = Mathf.Clamp(vertical, 1, 256);

        int cols = radial + 1;
        int rows = vertical + 1;

        Vector3[] verts = new Vector3[cols * rows];
        Vector3[] normals = new Vector3[cols * rows];
        Vector2[] uvs = new Vector2[cols * rows];

        float half = arcRadians * 0.5f;

        for (int r = 0; r < rows; r++)
        {
            // Row 0 has vFrac 0 and sits at y = -height/2. The top row has vFrac 1 and sits at
            // +height/2.
            float vFrac = (float)r / vertical;
            float y = (vFrac - 0.5f) * height;

            for (int c = 0; c < cols; c++)
            {
                float uFrac = (float)c / radial;
                float a = Mathf.Lerp(-half, half, uFrac);

                float x = radius * Mathf.Sin(a);
                float z = -radius * Mathf.Cos(a);

                int idx = r * cols + c;
                verts[idx] = new Vector3(x, y, z);

                Vector3 outward = new Vector3(Mathf.Sin(a), 0f, -Mathf.Cos(a));
                normals[idx] = outwardFacing ? outward : -outward;

                uvs[idx] = new Vector2(uFrac, vFrac);
            }
        }

        // Each quad takes six indices for two triangles. The inward-facing case reverses the
        // winding so the front faces match the flipped normals.
        int[] tris = new int[radial * vertical * 6];
        int t = 0;
        for (int r = 0; r < vertical; r++)
        {
            for (int c = 0; c < radial; c++)
            {
                int a0 = r * cols + c;
                int a1 = a0 + 1;
                int b0 = a0 + cols;
                int b1 = b0 + 1;

                if (outwardFacing)
                {
                    tris[t++] = a0; tris[t++] = b0; tris[t++] = a1;
                    tris[t++] = a1; tris[t++] = b0; tris[t++] = b1;
                }
                else
                {
                    tris[t++] = a0; tris[t++] = a1; tris[t++] = b0;
                    tris[t++] = a1; tris[t++] = b1; tris[t++] = b0;
                }
            }
        }

        Mesh m = new Mesh();
        m.name = "HeadJarCylinder";
        // 16-bit indices reach only 65535. The clamped maximum grid of 1025 × 257 vertices needs
        // 32-bit indices.
        m.indexFormat = verts.Length > 65000
            ? UnityEngine.Rendering.IndexFormat.UInt32
            : UnityEngine.Rendering.IndexFormat.UInt16;
        m.vertices = verts;
        m.normals = normals;
        m.uv = uvs;
        m.triangles = tris;
        m.RecalculateBounds();
        return m;
    }

    Material BuildPaperMaterial(Texture2D wrap)
    {
        Shader sh = Resources.Load<Shader>("Shaders/HeadJarPaper");
        if (sh == null) sh = Shader.Find("SMP/HeadJarPaper");
        if (sh == null) sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Unlit/Texture");
        if (sh == null) sh = Shader.Find("Universal Render Pipeline/Lit");
        if (sh == null) sh = Shader.Find("Standard");

        Material mat = new Material(sh);
        mat.name = "HeadJarPaper";

        if (mat.HasProperty("_BaseMap"))
        {
            mat.SetTexture("_BaseMap", wrap);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
        }
        else
        {
            mat.SetTexture("_MainTex", wrap);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
        }
        // A _Cull value of 0 is CullMode.Off, so the paper renders from both inside and outside.
        if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.05f);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
        return mat;
    }

    Material BuildGlassMaterial()
    {
        // A found custom glass shader only gets a tint and the transparent queue (3000). The
        // fallback path configures transparency for both URP Lit and Standard, because it does not
        // check which of the two it loaded.
        Shader sh = Resources.Load<Shader>("Shaders/HeadJarGlass");
        if (sh == null) sh = Shader.Find("SMP/HeadJarGlass");
        if (sh != null)
        {
            Material m = new Material(sh) { name = "HeadJarGlass" };
            // The tint's alpha is glassAlpha, 0.04 by default, which leaves the glass almost
            // invisible.
            m.SetColor("_BaseColor", new Color(0.82f, 0.9f, 0.88f, glassAlpha));
            m.renderQueue = 3000;
            return m;
        }

        sh = Shader.Find("Universal Render Pipeline/Lit");
        if (sh == null) sh = Shader.Find("Standard");

        Material mat = new Material(sh);
        mat.name = "HeadJarGlass";

        if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
        if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);
        if (mat.HasProperty("_BaseColor"))
            mat.SetColor("_BaseColor", new Color(0.82f, 0.9f, 0.88f, glassAlpha));
        if (mat.HasProperty("_Color"))
            mat.SetColor("_Color", new Color(0.82f, 0.9f, 0.88f, glassAlpha));
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.6f);
        if (mat.HasProperty("_EnvironmentReflections"))
            mat.SetFloat("_EnvironmentReflections", 0f);
        mat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
        if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
        mat.renderQueue = 3000;

        mat.SetOverrideTag("RenderType", "Transparent");
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // For Standard, _Mode 2 is the fade (alpha-blended) mode, driven by _ALPHABLEND_ON.
        if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 2f);
        mat.EnableKeyword("_ALPHABLEND_ON");
        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        // With depth writes off, the glass does not hide the paper and lamp inside it.
        mat.SetInt("_ZWrite", 0);
        return mat;
    }
}
