/*
 * Builds an unlit, opaque, back-face-culled material for one skybox face, preferring the URP Unlit
 * shader and falling back to the built-in Unlit/Texture shader when URP's cannot be found.
 */
using UnityEngine;

namespace JalnoNor.Skybox
{
    public static class SkySurfaceMaterial
    {
        public static Material Build(string faceName, Texture2D baseTexture)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Texture");
            }

            Material material = new Material(shader);
            material.name = string.IsNullOrEmpty(faceName) ? "SkyFace" : faceName;
            // The texture goes into _BaseMap and _MainTex, whichever the chosen shader has, so
            // either shader shows it; a null texture leaves both unset.
            if (baseTexture != null)
            {
                if (material.HasProperty("_BaseMap"))
                {
                    material.SetTexture("_BaseMap", baseTexture);
                }
                if (material.HasProperty("_MainTex"))
                {
                    material.SetTexture("_MainTex", baseTexture);
                }
            }
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", Color.white);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            if (material.HasProperty("_Surface"))
            {
                // _Surface 0 is URP's opaque surface type.
                material.SetFloat("_Surface", 0f);
            }
            if (material.HasProperty("_Cull"))
            {
                material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            }
            // Sky faces cast no shadows.
            material.SetShaderPassEnabled("ShadowCaster", false);
            return material;
        }
    }
}
