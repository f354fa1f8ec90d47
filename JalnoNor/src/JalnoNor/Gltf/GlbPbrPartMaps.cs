/*
 * Holds the textures and scalar factors for one part's glTF material, and owns those textures
 * until DestroyAll releases them. Build asks the PBR exporter for a submesh's color and channel
 * maps. It keeps the normal, occlusion, height and emissive maps as they come, packs metallic and
 * roughness into one new texture, and destroys every map it did not keep. With no exporter, a
 * negative positional or a failed map build, the result has no textures and only the neutral
 * factors, so the caller can still write a plain material.
 */
using UnityEngine;
using JalnoNor.PBR;
using JalnoNor.Export;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// The full per-part PBR map bag.
    /// Used by the PBR exporters to build the maps for one submesh, and then packs them for glTF.
    /// </summary>
    public class GlbPbrPartMaps
    {
        public Texture2D baseColor;
        public Texture2D normal;
        public Texture2D metallicRoughness;
        public Texture2D occlusion;
        public Texture2D height;
        public Texture2D emissive;
        /// <summary>
        /// The factors glTF multiplies with the metallicRoughness texture; a bare new instance has
        /// metallic 0 and roughness 0.5.
        /// </summary>
        public float metallicFactor;
        public float roughnessFactor = 0.5f;
        /// <summary>
        /// True when a normal map was kept although the composite did not report a painted normal
        /// channel for this part.
        /// </summary>
        public bool normalGenerated;

        public bool HasAny() =>
            baseColor != null || normal != null || metallicRoughness != null || occlusion != null || height != null || emissive != null;

        /// <summary>
        /// The fields are nulled as well, so a second call does nothing and HasAny returns false
        /// afterwards.
        /// </summary>
        public void DestroyAll()
        {
            DestroyOne(ref baseColor);
            DestroyOne(ref normal);
            DestroyOne(ref metallicRoughness);
            DestroyOne(ref occlusion);
            DestroyOne(ref height);
            DestroyOne(ref emissive);
        }

        private static void DestroyOne(ref Texture2D t)
        {
            // Unity's overloaded != also treats an already destroyed texture as null, so it is
            // never destroyed twice.
            if (t != null) Object.Destroy(t);
            t = null;
        }

        /// <summary>
        /// Both factors start at their channel's neutral value and become 1 only when a packed
        /// texture is made.
        /// </summary>
        public static GlbPbrPartMaps Build(PbrExporter pbr, int positional)
        {
            GlbPbrPartMaps set = new GlbPbrPartMaps
            {
                metallicFactor = PbrChannelComposite.Neutral(PaintChannel.Metallic),
                roughnessFactor = PbrChannelComposite.Neutral(PaintChannel.Rough),
            };

            if (pbr == null || positional < 0) return set;

            Texture2D color;
            System.Collections.Generic.Dictionary<PaintChannel, Texture2D> maps =
                new System.Collections.Generic.Dictionary<PaintChannel, Texture2D>();

            if (!pbr.BuildSubmeshMaps(positional, out color, maps))
            {
                // Nothing from a failed build is kept, so every returned map and the color texture
                // are destroyed.
                DestroyMaps(maps, keepA: null, keepB: null, keepC: null);
                if (color != null) Object.Destroy(color);
                return set;
            }

            set.baseColor = color;

            PbrChannelComposite composite = pbr.channelComposite;
            bool hasNormal = composite != null && composite.HasPainted(positional, PaintChannel.Normal);
            bool hasMetallic = composite != null && composite.HasPainted(positional, PaintChannel.Metallic);
            bool hasRough = composite != null && composite.HasPainted(positional, PaintChannel.Rough);
            bool hasAo = composite != null && composite.HasPainted(positional, PaintChannel.AO);
            bool hasHeight = composite != null && composite.HasPainted(positional, PaintChannel.Height);
            bool hasEmissive = composite != null && composite.HasPainted(positional, PaintChannel.Emissive);

            // The normal map is kept whenever one was returned, painted or not, while metallic,
            // roughness, AO, height and emissive below are used only when the composite reports
            // that channel as painted.
            if (maps.TryGetValue(PaintChannel.Normal, out Texture2D normalTex) && normalTex != null)
            {
                set.normal = normalTex;
                set.normalGenerated = !hasNormal;
            }

            Texture2D metallicTex = null;
            Texture2D roughTex = null;
            Texture2D aoTex = null;

            if (hasMetallic) maps.TryGetValue(PaintChannel.Metallic, out metallicTex);
            if (hasRough) maps.TryGetValue(PaintChannel.Rough, out roughTex);
            if (hasAo) maps.TryGetValue(PaintChannel.AO, out aoTex);
            if (aoTex != null) set.occlusion = aoTex;

            if (hasHeight && maps.TryGetValue(PaintChannel.Height, out Texture2D heightTex) && heightTex != null)
                set.height = heightTex;
            if (hasEmissive && maps.TryGetValue(PaintChannel.Emissive, out Texture2D emissiveTex) && emissiveTex != null)
                set.emissive = emissiveTex;

            // glTF metallicRoughness: roughness and metallic packed into one texture, the factors then pass it through unchanged.
            if (metallicTex != null || roughTex != null)
            {
                // glTF reads roughness from green and metallic from blue. The neutral AO,
                // roughness and metallic values are passed alongside the sources, and the packed
                // texture takes the base color's size.
                PbrMapSpec mr = PbrMapSpec.Packed("_metallicRoughness", "metallicRoughness",
                    PackSource.AO, PackSource.Roughness, PackSource.Metallic, PackSource.One);

                set.metallicRoughness = ChannelPacker.Pack(mr,
                    color.width, color.height,
                    aoTex, roughTex, metallicTex, null,
                    PbrChannelComposite.Neutral(PaintChannel.AO),
                    PbrChannelComposite.Neutral(PaintChannel.Rough),
                    PbrChannelComposite.Neutral(PaintChannel.Metallic),
                    1f);

                // With the values held in the texture, factors of 1 leave them unchanged.
                set.metallicFactor = 1f;
                set.roughnessFactor = 1f;
            }

            // The metallic and roughness sources are destroyed here along with any unpainted map,
            // since their values now live in the packed texture; only the textures stored in the
            // set are spared.
            DestroyMaps(maps, set.normal, set.occlusion, set.height, set.emissive);
            return set;
        }

        private static void DestroyMaps(
            System.Collections.Generic.Dictionary<PaintChannel, Texture2D> maps,
            Texture2D keepA, Texture2D keepB, Texture2D keepC, Texture2D keepD = null)
        {
            foreach (var kvp in maps)
            {
                if (kvp.Value == null) continue;
                if (kvp.Value == keepA || kvp.Value == keepB || kvp.Value == keepC || kvp.Value == keepD) continue;
                Object.Destroy(kvp.Value);
            }

            maps.Clear();
        }
    }
}
