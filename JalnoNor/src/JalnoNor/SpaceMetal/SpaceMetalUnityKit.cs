using System.Collections.Generic;
using System.Text;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// The Unity bridge: a small URP shader plus a setup script, written next
    /// to the maps on Export so a fresh import can be dressed with Space Metal.
    ///
    /// The script and the shader here are templates: every name, colour,
    /// channel and strength is baked from the live settings at export time,
    /// values keep a public field so the Inspector can retune them afterwards,
    /// and the texture files are found by name anywhere under Assets, so the
    /// whole export folder can be dropped into a project before the script
    /// applies.
    /// </summary>
    public static class SpaceMetalUnityKit
    {
        public const string Folder = "Unity";
        public const string ShaderFile = "SpaceMetalLit.shader";
        public const string ScriptFile = "SpaceMetalMaterialSetup.cs";
        public const string ShaderName = "JalnoNor/SpaceMetalLit";

        private const string ShaderText =
@"Shader ""JalnoNor/SpaceMetalLit""
{
    // Exported by JalnoNor (@VERSION@). URP PBR + the Space Metal lobes:
    // broad sun sheen, tight highlight boost, artist Fresnel x a baked studio,
    // a little diffuse and an ambient floor - added on top, masked by metal.
    Properties
    {
        [MainTexture] _BaseMap (""Base Color"", 2D) = ""white"" {}
        [MainColor] _BaseColor (""Base Tint"", Color) = (1, 1, 1, 1)
        _MetalMap (""Metal Map"", 2D) = ""white"" {}
        _MetalChannel (""Metal Channel Mask"", Vector) = (1, 0, 0, 0)
        _Metallic (""Metallic (no map)"", Range(0, 1)) = 0
        _HasMetalMap (""Has Metal Map"", Float) = 0
        _RoughMap (""Rough Map"", 2D) = ""white"" {}
        _RoughChannel (""Rough Channel Mask"", Vector) = (1, 0, 0, 0)
        _RoughIsSmooth (""Rough Map Stores Smoothness"", Float) = 0
        _Roughness (""Roughness (no map)"", Range(0, 1)) = 0.5
        _HasRoughMap (""Has Rough Map"", Float) = 0
        [Normal] _BumpMap (""Normal Map"", 2D) = ""bump"" {}
        _HasNormalMap (""Has Normal Map"", Float) = 0
        _NormalFlipGreen (""Normal Is DirectX"", Float) = 0
        _EnvMap (""Space Metal Studio (equirect)"", 2D) = ""black"" {}

        _SMMetalOnly (""Metal Only"", Float) = 1
        _SMHighlightBoost (""Highlight Boost"", Range(0, 4)) = 1
        _SMHighlightSharp (""Highlight Sharpness"", Range(0, 1)) = 0.75
        _SMSheenStrength (""Sheen Strength"", Range(0, 4)) = 1.2
        _SMSheenWidth (""Sheen Width"", Range(0, 1)) = 0.6
        _SMSheenTint (""Sheen Tint"", Range(0, 1)) = 0.7
        _SMReflectStrength (""Reflect Strength"", Range(0, 2)) = 1
        _SMReflectTint (""Reflect Tint"", Range(0, 1)) = 1
        _SMFresnelFace (""Fresnel Face"", Range(0, 1)) = 0.25
        _SMFresnelEdge (""Fresnel Edge"", Range(0, 1)) = 1
        _SMFresnelPower (""Fresnel Power"", Range(0.5, 8)) = 3
        _SMDiffuse (""Diffuse"", Range(0, 1)) = 0.15
        _SMAmbientFloor (""Ambient Floor"", Range(0, 0.3)) = 0.03
    }

    SubShader
    {
        Tags { ""RenderType"" = ""Opaque"" ""RenderPipeline"" = ""UniversalPipeline"" ""Queue"" = ""Geometry"" }

        Pass
        {
            Name ""ForwardLit""
            Tags { ""LightMode"" = ""UniversalForward"" }

            HLSLPROGRAM
            #pragma target 3.0
            #pragma vertex vert
            #pragma fragment frag
            #pragma multi_compile _ _MAIN_LIGHT_SHADOWS _MAIN_LIGHT_SHADOWS_CASCADE _MAIN_LIGHT_SHADOWS_SCREEN
            #pragma multi_compile _ _ADDITIONAL_LIGHTS_VERTEX _ADDITIONAL_LIGHTS
            #pragma multi_compile_fragment _ _ADDITIONAL_LIGHT_SHADOWS
            #pragma multi_compile_fragment _ _SHADOWS_SOFT
            #pragma multi_compile_fragment _ _SCREEN_SPACE_OCCLUSION
            #pragma multi_compile_fog

            #include ""Packages/com.unity.render-pipelines.universal/ShaderLibrary/Core.hlsl""
            #include ""Packages/com.unity.render-pipelines.universal/ShaderLibrary/Lighting.hlsl""

            TEXTURE2D(_BaseMap);  SAMPLER(sampler_BaseMap);
            TEXTURE2D(_MetalMap); SAMPLER(sampler_MetalMap);
            TEXTURE2D(_RoughMap); SAMPLER(sampler_RoughMap);
            TEXTURE2D(_BumpMap);  SAMPLER(sampler_BumpMap);
            TEXTURE2D(_EnvMap);   SAMPLER(sampler_EnvMap);

            CBUFFER_START(UnityPerMaterial)
                float4 _BaseMap_ST;
                half4 _BaseColor;
                float4 _MetalChannel;
                half _Metallic;
                half _HasMetalMap;
                float4 _RoughChannel;
                half _RoughIsSmooth;
                half _Roughness;
                half _HasRoughMap;
                half _HasNormalMap;
                half _NormalFlipGreen;
                float _SMMetalOnly;
                float _SMHighlightBoost;
                float _SMHighlightSharp;
                float _SMSheenStrength;
                float _SMSheenWidth;
                float _SMSheenTint;
                float _SMReflectStrength;
                float _SMReflectTint;
                float _SMFresnelFace;
                float _SMFresnelEdge;
                float _SMFresnelPower;
                float _SMDiffuse;
                float _SMAmbientFloor;
            CBUFFER_END

            struct Attributes
            {
                float4 positionOS : POSITION;
                float3 normalOS : NORMAL;
                float4 tangentOS : TANGENT;
                float2 uv : TEXCOORD0;
            };

            struct Varyings
            {
                float4 positionCS : SV_POSITION;
                float2 uv : TEXCOORD0;
                float3 positionWS : TEXCOORD1;
                float3 normalWS : TEXCOORD2;
                float4 tangentWS : TEXCOORD3;
                float fogFactor : TEXCOORD4;
            };

            Varyings vert(Attributes IN)
            {
                Varyings OUT = (Varyings)0;
                VertexPositionInputs p = GetVertexPositionInputs(IN.positionOS.xyz);
                VertexNormalInputs n = GetVertexNormalInputs(IN.normalOS, IN.tangentOS);
                OUT.positionCS = p.positionCS;
                OUT.positionWS = p.positionWS;
                OUT.normalWS = n.normalWS;
                OUT.tangentWS = float4(n.tangentWS, IN.tangentOS.w * GetOddNegativeScale());
                OUT.uv = TRANSFORM_TEX(IN.uv, _BaseMap);
                OUT.fogFactor = ComputeFogFactor(p.positionCS.z);
                return OUT;
            }

            float3 SM_LightTerm(float3 albedo, float3 N, float3 V, float3 L, float3 lightRgb)
            {
                float NdotL = saturate(dot(N, L));
                float3 H = normalize(L + V);
                float NdotH = saturate(dot(N, H));
                float3 tint = lerp(float3(1, 1, 1), albedo, _SMSheenTint);
                float sheen = _SMSheenStrength * pow(NdotH, exp2(lerp(6.0, 1.0, _SMSheenWidth)));
                float hl = _SMHighlightBoost * pow(NdotH, exp2(lerp(5.0, 11.0, _SMHighlightSharp)));
                return ((sheen + hl) * tint + _SMDiffuse * albedo) * NdotL * lightRgb;
            }

            float3 SM_Env(float3 d, float rough)
            {
                float2 uv = float2(0.5 + atan2(d.x, d.z) / 6.2831853, 0.5 + asin(clamp(d.y, -1.0, 1.0)) / 3.1415927);
                return SAMPLE_TEXTURE2D_LOD(_EnvMap, sampler_EnvMap, uv, rough * 6.0).rgb;
            }

            half4 frag(Varyings IN) : SV_Target
            {
                float3 nWS = normalize(IN.normalWS);
                float3 tWS = normalize(IN.tangentWS.xyz);
                float3 bWS = cross(nWS, tWS) * (IN.tangentWS.w < 0 ? -1.0 : 1.0);
                float3x3 tbn = float3x3(tWS, bWS, nWS);

                float3 albedo = SAMPLE_TEXTURE2D(_BaseMap, sampler_BaseMap, IN.uv).rgb * _BaseColor.rgb;
                float metal = _HasMetalMap > 0.5
                    ? dot(SAMPLE_TEXTURE2D(_MetalMap, sampler_MetalMap, IN.uv), _MetalChannel) : _Metallic;
                float rough = _Roughness;
                if (_HasRoughMap > 0.5)
                {
                    rough = dot(SAMPLE_TEXTURE2D(_RoughMap, sampler_RoughMap, IN.uv), _RoughChannel);
                    if (_RoughIsSmooth > 0.5) rough = 1.0 - rough;
                }
                float3 normalTS = float3(0, 0, 1);
                if (_HasNormalMap > 0.5)
                {
                    normalTS = UnpackNormal(SAMPLE_TEXTURE2D(_BumpMap, sampler_BumpMap, IN.uv));
                    if (_NormalFlipGreen > 0.5) normalTS.y = -normalTS.y;
                }
                float3 N = normalize(mul(normalTS, tbn));
                float3 V = GetWorldSpaceNormalizeViewDir(IN.positionWS);

                SurfaceData s = (SurfaceData)0;
                s.albedo = albedo;
                s.metallic = saturate(metal);
                s.smoothness = saturate(1.0 - rough);
                s.occlusion = 1;
                s.normalTS = normalTS;
                s.alpha = 1;

                InputData d = (InputData)0;
                d.positionWS = IN.positionWS;
                d.positionCS = IN.positionCS;
                d.normalWS = N;
                d.viewDirectionWS = V;
                d.shadowCoord = TransformWorldToShadowCoord(IN.positionWS);
                d.fogCoord = IN.fogFactor;
                d.bakedGI = SampleSH(N);
                d.normalizedScreenSpaceUV = GetNormalizedScreenSpaceUV(IN.positionCS);
                d.shadowMask = half4(1, 1, 1, 1);

                half4 color = UniversalFragmentPBR(d, s);

                float mask = (_SMMetalOnly > 0.5) ? saturate(metal) : 1.0;
                if (mask > 0.0)
                {
                    Light mainLight = GetMainLight(d.shadowCoord, d.positionWS, d.shadowMask);
                    float3 add = SM_LightTerm(albedo, N, V, mainLight.direction,
                        mainLight.color * (mainLight.shadowAttenuation * mainLight.distanceAttenuation));
                #if defined(_ADDITIONAL_LIGHTS)
                    uint count = GetAdditionalLightsCount();
                    for (uint i = 0u; i < count; ++i)
                    {
                        Light l = GetAdditionalLight(i, d.positionWS, d.shadowMask);
                        add += SM_LightTerm(albedo, N, V, l.direction,
                            l.color * (l.shadowAttenuation * l.distanceAttenuation));
                    }
                #endif
                    float NoV = saturate(dot(N, V));
                    float F = lerp(_SMFresnelFace, _SMFresnelEdge, pow(1.0 - NoV, _SMFresnelPower));
                    float3 R = reflect(-V, N);
                    float3 rtint = lerp(float3(1, 1, 1), albedo, _SMReflectTint);
                    add += _SMReflectStrength * F * SM_Env(R, rough) * rtint + _SMAmbientFloor * albedo;
                    color.rgb += (half3)(add * mask);
                }
                color.rgb = MixFog(color.rgb, IN.fogFactor);
                return color;
            }
            ENDHLSL
        }

        UsePass ""Universal Render Pipeline/Lit/SHADOWCASTER""
        UsePass ""Universal Render Pipeline/Lit/DEPTHONLY""
        UsePass ""Universal Render Pipeline/Lit/DEPTHNORMALS""
    }
    FallBack ""Universal Render Pipeline/Lit""
}
";

        private const string ScriptText =
@"using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif

/// <summary>
/// Space Metal for Unity URP, exported by JalnoNor (@VERSION@).
/// Add this to the imported model (the root is fine) and press Play, or
/// right-click the component title > Apply Space Metal. One material per
/// surface below, on every renderer slot whose material name matches the
/// surface name. In the Editor the textures are found by file name anywhere
/// under Assets, so drop the whole export folder in first.
/// Light it with one Directional Light and a black background; the reflections
/// come from the baked studio (SpaceMetal_Env.exr), not from the scene.
/// Every value is a public field so it can be changed live in the Inspector.
/// </summary>
public class SpaceMetalMaterialSetup : MonoBehaviour
{
    public bool applyOnStart = true;
    /// <summary>Slots whose names match nothing get the first surface.</summary>
    public bool fillUnmatchedSlots = false;

    public string[] surfaceNames = new string[] { @NAMES@ };
    public string[] baseColorFiles = new string[] { @BASEFILES@ };
    public string[] normalFiles = new string[] { @NORMALFILES@ };
    public string[] metallicFiles = new string[] { @METALFILES@ };
    public string[] roughnessFiles = new string[] { @ROUGHFILES@ };
    public int[] metallicChannels = new int[] { @METALCH@ };
    public int[] roughnessChannels = new int[] { @ROUGHCH@ };
    public bool[] roughnessIsSmoothness = new bool[] { @SMOOTH@ };
    public bool[] normalIsDirectX = new bool[] { @FLIP@ };
    public Color[] baseColors = new Color[] { @COLORS@ };
    public float[] metallicValues = new float[] { @METALS@ };
    public float[] roughnessValues = new float[] { @ROUGHS@ };

    public Texture2D[] baseColorMaps;
    public Texture2D[] normalMaps;
    public Texture2D[] metallicMaps;
    public Texture2D[] roughnessMaps;
    public Texture2D environment;
    public string environmentFile = @ENVFILE@;

    public bool metalOnly = @METALONLY@;
    public float highlightBoost = @HLBOOST@;
    public float highlightSharpness = @HLSHARP@;
    public float sheenStrength = @SHEEN@;
    public float sheenWidth = @SHEENW@;
    public float sheenTint = @SHEENT@;
    public float reflectStrength = @REFL@;
    public float reflectTint = @REFLT@;
    public float fresnelFace = @FFACE@;
    public float fresnelEdge = @FEDGE@;
    public float fresnelPower = @FPOW@;
    public float diffuseAmount = @DIFF@;
    public float ambientFloor = @AMB@;

    public Material[] builtMaterials;
    public string lastReport = """";

    private void Start()
    {
        if (applyOnStart) Apply();
    }

    [ContextMenu(""Apply Space Metal"")]
    public void Apply()
    {
        Shader shader = Shader.Find(@SHADERNAME@);
        if (shader == null)
        {
            lastReport = ""SpaceMetalLit.shader is not in the project (or failed to compile)."";
            Debug.LogWarning(""[SpaceMetal] "" + lastReport);
            return;
        }
        int n = surfaceNames.Length;
        FindTextures();
        builtMaterials = new Material[n];
        for (int i = 0; i < n; i++) builtMaterials[i] = Build(shader, i);

        int assigned = 0;
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            Material[] mats = renderers[r].sharedMaterials;
            bool changed = false;
            for (int m = 0; m < mats.Length; m++)
            {
                int idx = Match(mats[m]);
                if (idx < 0 && fillUnmatchedSlots && n > 0) idx = 0;
                if (idx < 0) continue;
                mats[m] = builtMaterials[idx];
                changed = true;
                assigned++;
            }
            if (changed) renderers[r].sharedMaterials = mats;
        }
        lastReport = ""Built "" + n + "" material(s), assigned "" + assigned + "" slot(s)."";
        Debug.Log(""[SpaceMetal] "" + lastReport);
    }

    public int Match(Material m)
    {
        if (m == null) return -1;
        string key = Clean(m.name);
        for (int i = 0; i < surfaceNames.Length; i++)
        {
            string s = Clean(surfaceNames[i]);
            if (key == s || key == Clean(""SpaceMetal_"" + surfaceNames[i])) return i;
        }
        return -1;
    }

    private static string Clean(string s)
    {
        if (s == null) return """";
        s = s.Replace("" (Instance)"", """").Trim().ToLowerInvariant();
        return s;
    }

    public Material Build(Shader shader, int i)
    {
        Material mat = new Material(shader);
        mat.name = ""SpaceMetal_"" + surfaceNames[i];
        Texture2D baseMap = Pick(baseColorMaps, i);
        if (baseMap != null) mat.SetTexture(""_BaseMap"", baseMap);
        mat.SetColor(""_BaseColor"", baseMap != null ? Color.white : baseColors[i]);

        Texture2D metal = Pick(metallicMaps, i);
        mat.SetFloat(""_HasMetalMap"", metal != null ? 1f : 0f);
        if (metal != null) mat.SetTexture(""_MetalMap"", metal);
        mat.SetVector(""_MetalChannel"", ChannelMask(metallicChannels[i]));
        mat.SetFloat(""_Metallic"", metallicValues[i]);

        Texture2D rough = Pick(roughnessMaps, i);
        mat.SetFloat(""_HasRoughMap"", rough != null ? 1f : 0f);
        if (rough != null) mat.SetTexture(""_RoughMap"", rough);
        mat.SetVector(""_RoughChannel"", ChannelMask(roughnessChannels[i]));
        mat.SetFloat(""_RoughIsSmooth"", roughnessIsSmoothness[i] ? 1f : 0f);
        mat.SetFloat(""_Roughness"", roughnessValues[i]);

        Texture2D normal = Pick(normalMaps, i);
        mat.SetFloat(""_HasNormalMap"", normal != null ? 1f : 0f);
        if (normal != null) mat.SetTexture(""_BumpMap"", normal);
        mat.SetFloat(""_NormalFlipGreen"", normalIsDirectX[i] ? 1f : 0f);

        if (environment != null) mat.SetTexture(""_EnvMap"", environment);
        mat.SetFloat(""_SMMetalOnly"", metalOnly ? 1f : 0f);
        mat.SetFloat(""_SMHighlightBoost"", highlightBoost);
        mat.SetFloat(""_SMHighlightSharp"", highlightSharpness);
        mat.SetFloat(""_SMSheenStrength"", sheenStrength);
        mat.SetFloat(""_SMSheenWidth"", sheenWidth);
        mat.SetFloat(""_SMSheenTint"", sheenTint);
        mat.SetFloat(""_SMReflectStrength"", reflectStrength);
        mat.SetFloat(""_SMReflectTint"", reflectTint);
        mat.SetFloat(""_SMFresnelFace"", fresnelFace);
        mat.SetFloat(""_SMFresnelEdge"", fresnelEdge);
        mat.SetFloat(""_SMFresnelPower"", fresnelPower);
        mat.SetFloat(""_SMDiffuse"", diffuseAmount);
        mat.SetFloat(""_SMAmbientFloor"", ambientFloor);
        return mat;
    }

    private static Vector4 ChannelMask(int c)
    {
        Vector4 v = Vector4.zero;
        v[Mathf.Clamp(c, 0, 3)] = 1f;
        return v;
    }

    private static Texture2D Pick(Texture2D[] a, int i)
    {
        return (a != null && i < a.Length) ? a[i] : null;
    }

    /// <summary>Editor only: fills empty texture slots by file name.</summary>
    public void FindTextures()
    {
        int n = surfaceNames.Length;
        baseColorMaps = Grow(baseColorMaps, n);
        normalMaps = Grow(normalMaps, n);
        metallicMaps = Grow(metallicMaps, n);
        roughnessMaps = Grow(roughnessMaps, n);
#if UNITY_EDITOR
        for (int i = 0; i < n; i++)
        {
            if (baseColorMaps[i] == null) baseColorMaps[i] = Find(baseColorFiles[i]);
            if (normalMaps[i] == null) normalMaps[i] = Find(normalFiles[i]);
            if (metallicMaps[i] == null) metallicMaps[i] = Find(metallicFiles[i]);
            if (roughnessMaps[i] == null) roughnessMaps[i] = Find(roughnessFiles[i]);
            FixImport(normalMaps[i], true, true);
            FixImport(metallicMaps[i], false, true);
            FixImport(roughnessMaps[i], false, true);
        }
        if (environment == null) environment = Find(environmentFile);
#endif
    }

#if UNITY_EDITOR
    /// <summary>Normal maps must be imported as Normal Map, and data maps as
    /// linear, or the shader reads the wrong numbers. Reimports only on change.</summary>
    private static void FixImport(Texture2D t, bool normal, bool linear)
    {
        if (t == null) return;
        TextureImporter ti = AssetImporter.GetAtPath(AssetDatabase.GetAssetPath(t)) as TextureImporter;
        if (ti == null) return;
        bool dirty = false;
        if (normal && ti.textureType != TextureImporterType.NormalMap)
        {
            ti.textureType = TextureImporterType.NormalMap;
            dirty = true;
        }
        if (!normal && linear && ti.sRGBTexture)
        {
            ti.sRGBTexture = false;
            dirty = true;
        }
        if (dirty) ti.SaveAndReimport();
    }
#endif

    private static Texture2D[] Grow(Texture2D[] a, int n)
    {
        if (a != null && a.Length == n) return a;
        Texture2D[] b = new Texture2D[n];
        if (a != null) for (int i = 0; i < a.Length && i < n; i++) b[i] = a[i];
        return b;
    }

#if UNITY_EDITOR
    private static Texture2D Find(string file)
    {
        if (string.IsNullOrEmpty(file)) return null;
        string stem = System.IO.Path.GetFileNameWithoutExtension(file);
        string[] guids = AssetDatabase.FindAssets(stem + "" t:Texture2D"");
        for (int g = 0; g < guids.Length; g++)
        {
            string p = AssetDatabase.GUIDToAssetPath(guids[g]);
            if (System.IO.Path.GetFileName(p) == file) return AssetDatabase.LoadAssetAtPath<Texture2D>(p);
        }
        return null;
    }
#endif
}
";
        /// <summary>
        /// The shader as written out: the version tag filled in, the rest
        /// verbatim. The name inside must stay ShaderName, which is what the
        /// script Find()s.
        /// </summary>
        public static string BuildShader() {
            return ShaderText.Replace("@VERSION@", "SpaceMetal 1.0");
        }

        /// <summary>Renders the script template for a built export. Surfaces are
        /// emitted as parallel arrays; every value is editable later.</summary>
        public static string BuildScript(SpaceMetalController c, List<SpaceMetalKitSurface> surfaces) {
            StringBuilder names = new StringBuilder();
            StringBuilder baseCol = new StringBuilder(), normCol = new StringBuilder();
            StringBuilder mCol = new StringBuilder(), rCol = new StringBuilder();
            StringBuilder mCh = new StringBuilder(), rCh = new StringBuilder();
            StringBuilder smooth = new StringBuilder(), flip = new StringBuilder();
            StringBuilder colors = new StringBuilder(), metals = new StringBuilder(),
                rough = new StringBuilder();
            for (int i = 0; i < surfaces.Count; i++) {
                SpaceMetalKitSurface s = surfaces[i];
                string sep = i > 0 ? ", " : "";
                names.Append(sep).Append(SpaceMetalKitText.Qc(s.name));
                baseCol.Append(sep).Append(SpaceMetalKitText.Qc(s.baseColorFile));
                normCol.Append(sep).Append(SpaceMetalKitText.Qc(s.normalFile));
                mCol.Append(sep).Append(SpaceMetalKitText.Qc(s.metallicFile));
                rCol.Append(sep).Append(SpaceMetalKitText.Qc(s.roughnessFile));
                mCh.Append(sep).Append(s.metallicChannel);
                rCh.Append(sep).Append(s.roughnessChannel);
                smooth.Append(sep).Append(s.roughnessIsSmoothness ? "true" : "false");
                flip.Append(sep).Append(s.normalFlipGreen ? "true" : "false");
                colors.Append(sep)
                    .Append("new Color(").Append(SpaceMetalKitText.Ff(s.baseColor.r))
                    .Append(", ").Append(SpaceMetalKitText.Ff(s.baseColor.g))
                    .Append(", ").Append(SpaceMetalKitText.Ff(s.baseColor.b)).Append(", 1f)");
                metals.Append(sep).Append(SpaceMetalKitText.Ff(s.metallic));
                rough.Append(sep).Append(SpaceMetalKitText.Ff(s.roughness));
            }
            return ScriptText
                .Replace("@VERSION@", "SpaceMetal 1.0")
                .Replace("@NAMES@", names.ToString())
                .Replace("@BASEFILES@", baseCol.ToString())
                .Replace("@NORMALFILES@", normCol.ToString())
                .Replace("@METALFILES@", mCol.ToString())
                .Replace("@ROUGHFILES@", rCol.ToString())
                .Replace("@METALCH@", mCh.ToString())
                .Replace("@ROUGHCH@", rCh.ToString())
                .Replace("@SMOOTH@", smooth.ToString())
                .Replace("@FLIP@", flip.ToString())
                .Replace("@COLORS@", colors.ToString())
                .Replace("@METALS@", metals.ToString())
                .Replace("@ROUGHS@", rough.ToString())
                .Replace("@METALONLY@", c.metalOnly ? "true" : "false")
                .Replace("@HLBOOST@", SpaceMetalKitText.Ff(c.highlightBoost))
                .Replace("@HLSHARP@", SpaceMetalKitText.Ff(c.highlightSharpness))
                .Replace("@SHEEN@", SpaceMetalKitText.Ff(c.sheenStrength))
                .Replace("@SHEENW@", SpaceMetalKitText.Ff(c.sheenWidth))
                .Replace("@SHEENT@", SpaceMetalKitText.Ff(c.sheenTint))
                .Replace("@REFL@", SpaceMetalKitText.Ff(c.reflectStrength))
                .Replace("@REFLT@", SpaceMetalKitText.Ff(c.reflectTint))
                .Replace("@FFACE@", SpaceMetalKitText.Ff(c.fresnelFace))
                .Replace("@FEDGE@", SpaceMetalKitText.Ff(c.fresnelEdge))
                .Replace("@FPOW@", SpaceMetalKitText.Ff(c.fresnelPower))
                .Replace("@DIFF@", SpaceMetalKitText.Ff(c.diffuseAmount))
                .Replace("@AMB@", SpaceMetalKitText.Ff(c.ambientFloor))
                .Replace("@ENVFILE@", SpaceMetalKitText.Qc("SpaceMetal_Env.exr"))
                .Replace("@SHADERNAME@", SpaceMetalKitText.Qc(ShaderName));
        }
    }
}
