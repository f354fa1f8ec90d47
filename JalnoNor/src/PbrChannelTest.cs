/*
 * Two test helpers for the SMP/PBR shader. PbrChannelTestSurface builds its own material and a
 * unit plane, then Bind resets the material to neutral values, applies the optional constants and
 * loads one image from disk into the slot named by `channel`. PbrChannelTestThreeEnv reads raw
 * half-float slices into a Texture2DArray once and then publishes it as a global shader texture
 * with an on flag. Uninstall, which OnDestroy also calls, clears only that flag. Bind does nothing
 * until Build has created the material.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Test surface for PBR channel round trips: builds a unit plane carrying an SMP/PBR
/// material, sets neutral base values on it and binds one input image (color,
/// roughness or metalness) unscaled into that channel's texture slot.
/// </summary>
public class PbrChannelTestSurface : MonoBehaviour
{
    public Material material;
    /// <summary>
    /// Only "color", "roughness" and "metalness" are accepted; any other value is logged and
    /// nothing is bound.
    /// </summary>
    public string channel = "roughness";
    public string inputPath = "";
    public int layer = 2;
    public Texture2D inputTexture;
    public string boundChannel = "";
    public GameObject plane;

    // Image-based lighting weights handed to the material.
    public float diffuseIBL = 1f;
    public float threeIBL = 0f;

    // Optional constants. "" = keep material value.
    public string baseColor = "";   // albedo gamma hex
    public float metalBase = -1f;   // SMP/PBR _MetallicBase; negative = keep material value

    // Neutral values the surface starts from when no map is bound.
    public const float ThreeInactiveColorLinear = 0.866666675f;
    public const float ThreeInactiveRoughness   = 0.5f;
    public const float ThreeInactiveMetalness   = 0f;

    public string lastNote = "not built";

    /// <summary>
    /// Each call creates a new material and adds another child plane under this transform.
    /// </summary>
    public void Build()
    {
        var shader = Shader.Find("SMP/PBR");
        if (shader == null) { lastNote = "SMP/PBR shader NOT FOUND"; Debug.LogError("[PbrChannelTest] " + lastNote); return; }
        material = new Material(shader);
        material.name = "PbrChannelTest SMP_PBR";

        // The plane is built in code so its tangents and UVs are exactly known.
        plane = new GameObject("PbrChannelTest Plane");
        plane.transform.SetParent(transform, false);
        plane.layer = layer;
        var mf = plane.AddComponent<MeshFilter>();
        var mr = plane.AddComponent<MeshRenderer>();
        mf.sharedMesh = BuildPlaneMesh();
        mr.sharedMaterial = material;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        Bind();
    }

    public void Bind()
    {
        // Bind can be called again after changing fields; it rebuilds all material state from the
        // neutral values each time.
        if (material == null) { return; }

        // Neutral base values: gray albedo, roughness 0.5, metalness 0, AO 1, height 0.5, no maps.
        float gray = ThreeInactiveColorLinear;
        material.SetColor("_BaseColor", Color.white);
        // The neutral gray is linear and `.gamma` converts it, so 0.8667 becomes about 0.94.
        material.SetColor("_AlbedoBase", new Color(gray, gray, gray, 1f).gamma);
        material.SetFloat("_RoughBase", ThreeInactiveRoughness);
        material.SetFloat("_MetallicBase", ThreeInactiveMetalness);
        material.SetFloat("_AOBase", 1f);
        material.SetFloat("_HeightBase", 0.5f);
        material.SetFloat("_NormalScale", 1f);
        material.SetFloat("_BumpStrength", 0f);
        material.SetFloat("_ParallaxScale", 0f);
        material.SetFloat("_DisplaceScale", 0f);
        material.SetFloat("_EnvReflections", 1f);
        material.SetFloat("_DiffuseIBL", diffuseIBL);
        material.SetFloat("_ThreeIBL", threeIBL);
        material.SetFloat("_HasAlbedo", 0f);
        material.SetFloat("_HasNormal", 0f);
        material.SetFloat("_HasMetallic", 0f);
        material.SetFloat("_HasRough", 0f);
        material.SetFloat("_HasAO", 0f);
        material.SetFloat("_HasHeight", 0f);

        // Six hex digits such as "ff8000" give r=1, g=128/255≈0.502, b=0, which then pass through
        // `.gamma` like the neutral gray; six characters that are not hex make Convert.ToUInt32
        // throw.
        if (!string.IsNullOrEmpty(baseColor) && baseColor.Length == 6)
        {
            uint rgb = System.Convert.ToUInt32(baseColor, 16);
            Color c = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
            material.SetColor("_AlbedoBase", c.gamma);
        }
        if (metalBase >= 0f) { material.SetFloat("_MetallicBase", metalBase); }

        // Color images load as sRGB textures, while roughness and metalness load as linear data so
        // their values are not converted.
        bool colorIsSRGB = channel == "color";
        // The file is loaded before the channel name is checked, so an unknown channel still reads
        // the image.
        inputTexture = LoadInput(inputPath, !colorIsSRGB);
        if (inputTexture == null)
        {
            lastNote = "input image missing: " + inputPath;
            Debug.LogError("[PbrChannelTest] " + lastNote);
            boundChannel = "";
            return;
        }
        if (channel == "roughness")
        {
            material.SetTexture("_RoughTex", inputTexture);
            material.SetFloat("_HasRough", 1f);
            // Each bound map sets its matching base to 1, or to white for color, replacing the
            // neutral value.
            material.SetFloat("_RoughBase", 1f);
        }
        else if (channel == "metalness")
        {
            material.SetTexture("_MetallicTex", inputTexture);
            material.SetFloat("_HasMetallic", 1f);
            material.SetFloat("_MetallicBase", 1f);
        }
        else if (channel == "color")
        {
            material.SetTexture("_BaseMap", inputTexture);
            material.SetFloat("_HasAlbedo", 1f);
            material.SetColor("_AlbedoBase", Color.white);
        }
        else
        {
            lastNote = "unknown channel '" + channel + "' (use color, roughness, metalness)";
            Debug.LogError("[PbrChannelTest] " + lastNote);
            boundChannel = "";
            return;
        }

        boundChannel = channel;
        lastNote = "bound " + channel + " <- " + Path.GetFileName(inputPath) + " " + inputTexture.width + "x" + inputTexture.height
                 + (colorIsSRGB ? " sRGB" : " linear") + " mips=" + inputTexture.mipmapCount
                 + " diffuseIBL=" + diffuseIBL + " threeIBL=" + threeIBL;
    }

    public Texture2D LoadInput(string path, bool linear)
    {
        // An empty path, a missing file and undecodable bytes all return null, and Bind reports
        // each one as a missing input.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { return null; }
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the decoded
        // image.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
        tex.name = "PbrChannelTest input";
        // markNonReadable false keeps a CPU-side copy of the pixels.
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path), markNonReadable: false)) { return null; }
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 1;
        return tex;
    }

    public Mesh BuildPlaneMesh()
    {
        var mesh = new Mesh();
        mesh.name = "PbrChannelTest 1x1";
        // Unit plane spanning -0.5..0.5 in X and Z, facing up.
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
            new Vector3(-0.5f, 0f,  0.5f), new Vector3(0.5f, 0f,  0.5f),
        };
        mesh.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(0f, 1f), new Vector2(1f, 1f),
        };
        mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
        // In Unity the bitangent is cross(normal, tangent.xyz) * w, so cross(up, +X) = (0,0,-1)
        // and w = -1 gives +Z. That matches V increasing along Z in the UVs.
        var t = new Vector4(1f, 0f, 0f, -1f);
        mesh.tangents = new[] { t, t, t, t };
        // Seen from +Y the vertex order is clockwise, which is Unity's front face, so the plane
        // faces up like its normals.
        mesh.triangles = new[] { 0, 2, 3, 0, 3, 1 };
        mesh.RecalculateBounds();
        return mesh;
    }
}

/// <summary>
/// Loads the baked PMREM environment slices (raw RGBA16F .f16 files, no resample)
/// into a Texture2DArray and binds it globally as _SMPThreeEnv, switching
/// _SMPThreeEnvOn on while installed.
/// </summary>
public class PbrChannelTestThreeEnv : MonoBehaviour
{
    public string folder = "PbrChannelTest/Inputs/pmrem_studio_three";
    public int slices = 11;
    public int width = 1024;
    public int height = 512;
    public Texture2DArray array;
    public bool installed;
    public string lastNote = "not built";

    public bool Install(string repoRoot)
    {
        if (array == null)
        {
            // Each .f16 file is written byte for byte into its slice, so it must hold
            // width*height*4 half floats, which is 1024*512*8 = 4,194,304 bytes at the defaults.
            array = new Texture2DArray(width, height, slices, TextureFormat.RGBAHalf, mipChain: false, linear: true);
            array.name = "PbrChannelTest three PMREM slices";
            array.wrapModeU = TextureWrapMode.Clamp;
            array.wrapModeV = TextureWrapMode.Repeat;
            array.filterMode = FilterMode.Bilinear;
            for (int i = 0; i < slices; i++)
            {
                // Slice indices are zero-padded to two digits, so the 11 default slices are
                // slice00.f16 to slice10.f16.
                string p = Path.Combine(repoRoot, folder, "slice" + i.ToString("00") + ".f16");
                // On a missing file the partly filled array is dropped, so the next Install starts
                // over from the first slice.
                if (!File.Exists(p)) { lastNote = "missing " + p; Debug.LogError("[PbrChannelTest] " + lastNote); array = null; return false; }
                array.SetPixelData(File.ReadAllBytes(p), 0, i);
            }
            array.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }
        // Once the array is built, later calls only rebind it, so changes to folder, size or slice
        // count take effect only while array is null.
        Shader.SetGlobalTexture("_SMPThreeEnv", array);
        Shader.SetGlobalFloat("_SMPThreeEnvOn", 1f);
        installed = true;
        lastNote = "three PMREM slices " + width + "x" + height + "x" + slices + " bound as _SMPThreeEnv";
        return true;
    }

    public void Uninstall()
    {
        // Only the flag is cleared, so the global texture stays bound and the array is kept for
        // the next Install.
        Shader.SetGlobalFloat("_SMPThreeEnvOn", 0f);
        installed = false;
    }

    void OnDestroy() { Uninstall(); }
}
