using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// Materials for the cloth and for the solid parts around it.
    ///
    /// The cloth is a LIT material: the colour stays the painting, and the weave is a detail
    /// normal map that puts light and shadow on it.
    /// </summary>
    public static class FabricMaterials
    {
        // The material kept under Resources; loading it checks that it ships with the build.
        public const string KeeperName = "FabricLit";

        // Loaded once and kept
        static Material keeper;

        public static Shader LitShader()
        {
            Shader s = Shader.Find("Universal Render Pipeline/Lit");
            // Falls back to Standard outside URP, so a material can be made even without the
            // pipeline shader, and the code after it checks each property before setting it.
            if (s == null) s = Shader.Find("Standard");
            return s;
        }

        /// <summary>The cloth material, as the picture sits on it.</summary>
        public static Material CreateCloth(string name)
        {
            // The load only checks the material ships with the build; the material returned below
            // is built from QuadMeshFactory, not from this asset.
            if (keeper == null) keeper = Resources.Load<Material>(KeeperName);
            if (keeper == null)
                Debug.LogWarning("[Fabric] Resources/" + KeeperName + ".mat is missing - built players may strip the weave / backlight shader variant.");
            Material m = new Material(QuadMeshFactory.BuildMaterial());
            m.name = name;
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            // _NORMALMAP and _DETAIL_MULX2 on for the weave's detail normal map.
            m.EnableKeyword("_NORMALMAP");
            m.EnableKeyword("_DETAIL_MULX2");
            // _EMISSION stays ON even when no colour has been written into _EmissionColor yet, so the
            // backlight can raise it later.
            m.EnableKeyword("_EMISSION");
            // The emission begins black, so a cloth that has just been made shows no glow until
            // the backlight raises it.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_DetailAlbedoMapScale")) m.SetFloat("_DetailAlbedoMapScale", 0f);
            // No baked global illumination from the cloth.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            return m;
        }

        /// <summary>A solid colour - the rod, the armature, the pin cabled to it.</summary>
        public static Material CreateSolid(string name, Color color, float smoothness, float metallic)
        {
            Material m = new Material(LitShader());
            m.name = name;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            // Both URP and Standard property names are set, so the colour and shine take whichever
            // shader LitShader found.
            if (m.HasProperty("_Color"))     m.SetColor("_Color", color);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (m.HasProperty("_Metallic"))  m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Cull"))      m.SetFloat("_Cull", 0f);
            return m;
        }

        /// <summary>
        /// A picture-mapped material that is NOT the cloth.
        /// </summary>
        public static Material CreateTextured(string name, Texture2D tex, Vector2 tiling, float smoothness)
        {
            // A white base colour lets the texture show without a tint.
            Material m = CreateSolid(name, Color.white, smoothness, 0f);
            if (m.HasProperty("_BaseMap"))
            {
                m.SetTexture("_BaseMap", tex);
                m.SetTextureScale("_BaseMap", tiling);
            }
            else
            {
                m.SetTexture("_MainTex", tex);
                m.SetTextureScale("_MainTex", tiling);
            }
            return m;
        }

        /// <summary>
        /// A material that EMITS - for a light bulb, a screen, a window's glass. Built on the cloth
        /// material, with a white base and emission map so the colour given is the one it glows.
        /// </summary>
        public static Material CreateGlow(string name, Color color, float intensity)
        {
            // Built on the cloth material because it already has _EMISSION switched on; the solid
            // material never turns that keyword on.
            Material m = CreateCloth(name);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", Texture2D.whiteTexture);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", color * intensity);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.9f);
            return m;
        }
    }
}
