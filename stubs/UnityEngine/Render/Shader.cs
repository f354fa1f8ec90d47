// Stand-in for UnityEngine.Shader (Unity engine, not available here): names, property ids and global values; no GPU program.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // Properties of Unity's built-in shaders as their documentation lists them: type letter
        // (c color, v vector, f float, r range 0..1, t texture, i int; upper case = hidden in the inspector), name, default.
        static readonly Dictionary<string, string> builtIn = new Dictionary<string, string>
        {
            { "Universal Render Pipeline/Lit", "F_WorkflowMode=1 F_Surface=0 F_Blend=0 F_AlphaClip=0 F_SrcBlend=1 F_DstBlend=0 F_ZWrite=1 F_Cull=2 r_Cutoff=0.5 t_BaseMap c_BaseColor=1 r_Smoothness=0.5 f_SmoothnessTextureChannel=0 r_Metallic=0 t_MetallicGlossMap c_SpecColor=0.2 t_SpecGlossMap f_SpecularHighlights=1 f_EnvironmentReflections=1 f_BumpScale=1 t_BumpMap r_Parallax=0.005 t_ParallaxMap r_OcclusionStrength=1 t_OcclusionMap c_EmissionColor=0 t_EmissionMap t_DetailMask r_DetailAlbedoMapScale=1 t_DetailAlbedoMap r_DetailNormalMapScale=1 t_DetailNormalMap F_ClearCoatMask=0 F_ClearCoatSmoothness=0 f_ReceiveShadows=1 F_QueueOffset=0 T_MainTex C_Color=1 F_GlossMapScale=0 F_Glossiness=0 F_GlossyReflections=0" },
            { "Universal Render Pipeline/Simple Lit", "t_BaseMap c_BaseColor=1 r_Cutoff=0.5 r_Smoothness=0.5 c_SpecColor=0.5 t_SpecGlossMap t_BumpMap c_EmissionColor=0 t_EmissionMap F_Surface=0 F_Blend=0 F_AlphaClip=0 F_SrcBlend=1 F_DstBlend=0 F_ZWrite=1 F_Cull=2 f_ReceiveShadows=1 F_QueueOffset=0 T_MainTex C_Color=1" },
            { "Universal Render Pipeline/Unlit", "t_BaseMap c_BaseColor=1 r_Cutoff=0.5 F_Surface=0 F_Blend=0 F_AlphaClip=0 F_SrcBlend=1 F_DstBlend=0 F_ZWrite=1 F_Cull=2 F_QueueOffset=0 T_MainTex C_Color=1 F_SampleGI=0" },
            { "Standard", "c_Color=1 t_MainTex r_Cutoff=0.5 r_Glossiness=0.5 r_GlossMapScale=1 f_SmoothnessTextureChannel=0 r_Metallic=0 t_MetallicGlossMap f_SpecularHighlights=1 f_GlossyReflections=1 f_BumpScale=1 t_BumpMap r_Parallax=0.02 t_ParallaxMap r_OcclusionStrength=1 t_OcclusionMap c_EmissionColor=0 t_EmissionMap t_DetailMask t_DetailAlbedoMap f_DetailNormalMapScale=1 t_DetailNormalMap f_UVSec=0 F_Mode=0 F_SrcBlend=1 F_DstBlend=0 F_ZWrite=1" },
            { "Diffuse", "c_Color=1 t_MainTex" },
            { "Unlit/Color", "c_Color=1" },
            { "Unlit/Texture", "t_MainTex" },
            { "Unlit/Transparent", "t_MainTex" },
            { "Sprites/Default", "T_MainTex c_Color=1 fPixelSnap=0 C_RendererColor=1 V_Flip=1 t_AlphaTex f_EnableExternalAlpha=0" },
            { "Hidden/Internal-Colored", "c_Color=1 i_SrcBlend=5 i_DstBlend=10 i_SrcAlphaBlend=1 i_DstAlphaBlend=10 i_ZWrite=1 i_ZTest=4 i_Cull=2 f_ZBias=0" },
            { "Skybox/Panoramic", "c_Tint=0.5 r_Exposure=1 r_Rotation=0 t_MainTex f_Mapping=1 f_ImageType=0 f_MirrorOnBack=0 f_Layout=0" },
            { "Skybox/Cubemap", "c_Tint=0.5 r_Exposure=1 r_Rotation=0 t_Tex" },
        };

        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly MaterialPropertyBlock globals = new MaterialPropertyBlock();

        readonly List<string> propNames = new List<string>();
        readonly List<char> propTypes = new List<char>();
        readonly List<float> propDefaults = new List<float>();

        Shader(string name)
        {
            this.name = name;
            string list;
            if (builtIn.TryGetValue(name, out list))
            {
                foreach (string entry in list.Split(' '))
                {
                    int eq = entry.IndexOf('=');
                    propTypes.Add(entry[0]);
                    propNames.Add(eq < 0 ? entry.Substring(1) : entry.Substring(1, eq - 1));
                    propDefaults.Add(eq < 0 ? 0f : float.Parse(entry.Substring(eq + 1), CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// These are fixed values. Every shader counts as supported and has one pass. Only
        /// Sprites/Default and Unlit/Transparent get queue 3000, and every other shader gets 2000,
        /// whatever its source declares.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => name == "Sprites/Default" || name == "Unlit/Transparent" ? 3000 : 2000;
        public int passCount => 1;

        /// <summary>
        /// Unity returns null for a name it has no shader for. This stub creates and caches a
        /// shader for any non-null name, and that shader has no properties unless builtIn lists the
        /// name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            Shader s;
            if (!found.TryGetValue(name, out s))
            {
                s = new Shader(name);
                found[name] = s;
            }
            return s;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id))
            {
                idNames.Add(name);
                id = idNames.Count;
                ids[name] = id;
            }
            return id;
        }

        internal static string NameOf(int nameID) => nameID > 0 && nameID <= idNames.Count ? idNames[nameID - 1] : null;

        internal int IndexOf(int nameID)
        {
            for (int i = 0; i < propNames.Count; i++)
            {
                if (PropertyToID(propNames[i]) == nameID)
                {
                    return i;
                }
            }
            return -1;
        }

        internal bool DefaultOf(int nameID, out float value)
        {
            int i = IndexOf(nameID);
            value = i < 0 ? 0f : propDefaults[i];
            return i >= 0;
        }

        internal IEnumerable<string> TextureNames()
        {
            for (int i = 0; i < propNames.Count; i++)
            {
                if (char.ToLowerInvariant(propTypes[i]) == 't')
                {
                    yield return propNames[i];
                }
            }
        }

        public int GetPropertyCount() => propNames.Count;
        public string GetPropertyName(int propertyIndex) => propNames[propertyIndex];
        /// <summary>
        /// Unity returns the description written in the shader source; this stub repeats the
        /// property name.
        /// </summary>
        public string GetPropertyDescription(int propertyIndex) => propNames[propertyIndex];
        /// <summary>
        /// Always 0 to 1 here for every property; Unity returns the limits the shader declares.
        /// </summary>
        public Vector2 GetPropertyRangeLimits(int propertyIndex) => new Vector2(0f, 1f);

        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            switch (char.ToLowerInvariant(propTypes[propertyIndex]))
            {
                case 'c': return ShaderPropertyType.Color;
                case 'v': return ShaderPropertyType.Vector;
                case 'r': return ShaderPropertyType.Range;
                case 't': return ShaderPropertyType.Texture;
                case 'i': return ShaderPropertyType.Int;
                default: return ShaderPropertyType.Float;
            }
        }

        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex)
        {
            // Only HideInInspector is reported, taken from an upper-case type letter; Unity also
            // reports the other flags a property declares.
            return char.IsUpper(propTypes[propertyIndex]) ? ShaderPropertyFlags.HideInInspector : ShaderPropertyFlags.None;
        }

        public static void SetGlobalFloat(string name, float value) => globals.SetFloat(name, value);
        public static void SetGlobalFloat(int nameID, float value) => globals.SetFloat(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => globals.SetVector(name, value);
        public static void SetGlobalVector(int nameID, Vector4 value) => globals.SetVector(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => globals.SetMatrix(name, value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => globals.SetMatrix(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => globals.SetTexture(name, value);
        public static void SetGlobalTexture(int nameID, Texture value) => globals.SetTexture(nameID, value);
        public static float GetGlobalFloat(string name) => globals.GetFloat(name);
        public static float GetGlobalFloat(int nameID) => globals.GetFloat(nameID);
        public static Vector4 GetGlobalVector(string name) => globals.GetVector(name);
        public static Vector4 GetGlobalVector(int nameID) => globals.GetVector(nameID);
    }
}
