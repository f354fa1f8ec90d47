using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// Fabric's look, while it is being painted.
    ///
    /// It puts the weave's normal map into the material's detail normal slot, tiled so that one
    /// tile covers eight threads of the preset's thread size, and drives the backlight emission
    /// from the painting when the cloth hangs in a window.
    /// </summary>
    public class FabricLook : MonoBehaviour
    {
        public FabricController controller;
        public Renderer target;

        // Apply runs again when this changes
        public Material lastMaterial;
        public bool dirty = true;

        public Vector2 weaveTiling;
        // how strongly the backlight level shows in the emission colour
        public float backlightGain = 0.9f;
        // the backlight level last written to _EmissionColor
        public float appliedBacklight;

        public void Bind(Renderer r) { target = r; lastMaterial = null; dirty = true; }
        public void Unbind() { target = null; lastMaterial = null; }

        // after Update, so the look goes in once the frame's other work is done
        void LateUpdate()
        {
            if (controller == null || !controller.loaded || target == null) return;
            Material m = target.sharedMaterial;
            if (m == null) return;
            // A different material, such as after a rebuild or swap, triggers Apply again even if
            // dirty was never set.
            if (m != lastMaterial) { lastMaterial = m; dirty = true; }
            if (dirty) { Apply(m); dirty = false; }
            // the backlight is checked every frame, not only when the material is rebuilt
            BindEmission(m);
        }

        // _EmissionColor * _EmissionMap: the map holds the painting, the colour holds the level.
        void BindEmission(Material m)
        {
            if (!m.HasProperty("_EmissionColor")) return;
            float v = controller.settings != null && controller.settings.Scene == FabricScene.Window
                ? Mathf.Clamp01(controller.settings.backlight) : 0f;

            // At zero backlight the emission is blacked out once, then left alone; no colour is
            // written every frame.
            if (v <= 0.001f) { if (appliedBacklight != 0f) { m.SetColor("_EmissionColor", Color.black); appliedBacklight = 0f; } return; }

            RenderTexture rt = controller.paintEngine != null ? controller.paintEngine.GetResultRenderTexture(0) : null;
            // The live paint result goes into the emission map when there is one; otherwise the
            // base map stands in, so the glow shows the painting either way.
            Texture src = rt != null ? (Texture)rt : (Texture)m.GetTexture("_BaseMap");
            if (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != src)
                m.SetTexture("_EmissionMap", src);

            if (appliedBacklight != v)
            {
                float e = v * backlightGain;
                // Green and blue are scaled down a little, so the light through the cloth is
                // slightly warm: level 1 with gain 0.9 gives (0.9, 0.873, 0.81).
                m.SetColor("_EmissionColor", new Color(e, e * 0.97f, e * 0.9f, 1f));
                appliedBacklight = v;
            }
        }

        void Apply(Material m)
        {
            FabricSettings s = controller.settings; if (s == null) return;
            FabricMaterialPreset p = s.Preset;

            // _Cull 0: a cloth has two faces, and with culling on one of them vanishes the
            // moment it turns away.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);

            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", Mathf.Clamp01(s.smoothness));
            if (m.HasProperty("_Metallic"))   m.SetFloat("_Metallic", 0f);
            m.EnableKeyword("_NORMALMAP");
            m.EnableKeyword("_DETAIL_MULX2");
            // without this the _EmissionColor stays black and the backlight has nothing to light, ever
            m.EnableKeyword("_EMISSION");
            if (m.HasProperty("_DetailAlbedoMapScale")) m.SetFloat("_DetailAlbedoMapScale", 0f);

            if (m.HasProperty("_DetailNormalMap"))
            {
                m.SetTexture("_DetailNormalMap", FabricWeave.Get(p.weave));
                m.SetFloat("_DetailNormalMapScale", Mathf.Clamp(s.weaveStrength, 0f, 2f));

                // One tile covers eight threads of the preset's size, in metres.
                float period = Mathf.Max(0.0005f, p.threadMm * 0.001f * 8f);
                // At least one tile on each axis, however small the cloth.
                weaveTiling = new Vector2(Mathf.Max(1f, s.W / period), Mathf.Max(1f, s.H / period));

                // the fleck still wants tiling, but it must be aligned or useless
                if (m.HasProperty("_DetailAlbedoMap")) m.SetTextureScale("_DetailAlbedoMap", weaveTiling);
            }

            // forces BindEmission to write the backlight level again
            appliedBacklight = -1f;
        }
    }
}
