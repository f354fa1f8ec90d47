using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// A chart of spheres placed in front of the camera so the SMP/PBR shader
    /// can be compared against URP Lit under the lights already in the scene.
    ///
    /// Columns march roughness 0 to 1 left to right, followed by a column with
    /// a banded normal map. Rows come in trios - Lit, SMP base values, SMP
    /// channel textures - one trio dielectric, one trio metal. All three rows
    /// of a trio agreeing at every column is the clean bill.
    ///
    /// Shaders are found by name, never wired in the Inspector.
    public class PbrVerifyChart : MonoBehaviour
    {
        // roughness runs from 0 to 1 across each row; the column after the
        // last step carries the banded normal map.
        static readonly float[] RoughSteps = { 0f, .2f, .4f, .6f, .8f, 1f };

        /// <summary>
        /// Optional. When set, it is held while the chart is up and named in the log line.
        /// </summary>
        public PbrStudioEnvironment studioEnvironment;
        /// Environment reflection strength of the SMP spheres. 1.0 = full
        /// strength; lower it only to stop the chart competing for attention.
        public float chartEnvReflections = 1f;
        public float sphereDiameter = 0.5f;
        public float spacing = 0.62f;
        public float spawnDistance = 5f;
        public Color albedo = new Color(0.5f, 0.5f, 0.5f, 1f);

        bool holdingEnvironment;
        GameObject root;
        readonly List<Material> ownedMaterials = new List<Material>();
        readonly List<Texture2D> ownedTextures = new List<Texture2D>();

        public bool IsShown { get { return root != null; } }

        /// Shows the chart if hidden, hides it if shown. Returns whether the
        /// chart is up afterwards.
        public bool Toggle()
        {
            if (IsShown) Hide(); else Show();
            return IsShown;
        }

        public void Show()
        {
            // Clears any earlier chart first, so a repeated Show neither duplicates spheres nor
            // leaks the materials and textures already made.
            Hide();

            Shader lit = Shader.Find("Universal Render Pipeline/Lit");
            Shader smp = Shader.Find("SMP/PBR");
            if (lit == null || smp == null)
            {
                Debug.LogWarning("[PbrVerifyChart] shader missing (URP Lit: " + (lit != null) + ", SMP/PBR: " + (smp != null) + ") - the chart cannot be built.");
                return;
            }

            // The flag makes sure only one hold is taken per chart, matched by the single
            // ReleaseHold in Hide.
            if (studioEnvironment != null && !holdingEnvironment)
            {
                holdingEnvironment = true;
                studioEnvironment.AddHold();
            }

            root = new GameObject("PbrVerifyChart");
            root.transform.SetParent(transform, false);
            PlaceInFrontOfCamera();

            // Solid-colour textures shared by the channel rows.
            Texture2D albedoTex = MakeAlbedoTexture(albedo);
            Texture2D scalarTex = MakeScalarTexture(1f);
            Texture2D bandedNormal = MakeBandedNormalTexture();

            // First pass: dielectric trio on top; second pass: metal trio below.
            for (int pass = 0; pass < 2; pass++)
            {
                // albedoLevel is used as the metallic value: 0 for the dielectric trio, 1 for the
                // metal trio.
                float albedoLevel = pass == 0 ? 0f : 1f;
                // Pass 0 fills rows 5, 4 and 3; pass 1 fills rows 2, 1 and 0, giving six rows with
                // row 0 at the bottom.
                int baseRow = pass == 0 ? 5 : 2;

                for (int i = 0; i < RoughSteps.Length; i++)
                {
                    float r = RoughSteps[i];
                    Spawn(i, baseRow, MakeLitMaterial(lit, albedoLevel, r, null));
                    Spawn(i, baseRow - 1, MakeSmpBaseMaterial(smp, albedoLevel, r));
                    Spawn(i, baseRow - 2, MakeSmpChannelMaterial(smp, albedoLevel, r, albedoTex, scalarTex, null));
                }

                // bumpCol is 6, one past the last roughness step. The base-value row is left empty
                // here because that material takes no normal map.
                int bumpCol = RoughSteps.Length;
                Spawn(bumpCol, baseRow, MakeLitMaterial(lit, albedoLevel, 0.5f, bandedNormal));
                Spawn(bumpCol, baseRow - 2, MakeSmpChannelMaterial(smp, albedoLevel, 0.5f, albedoTex, scalarTex, bandedNormal));
            }

            // The log names the environment the chart is lit by, since the
            // metal rows only show something when there is a room to reflect.
            string note;
            if (studioEnvironment != null) note = studioEnvironment.DescribeRoom();
            else note = "an unknown environment (no studio rig wired)";
            Debug.Log("[PbrVerifyChart] chart up. Columns: roughness 0 to 1 left to right, then the normal check. " +
                      "Rows top to bottom: Lit/Base/Chan dielectric, Lit/Base/Chan metal. " +
                      "Within each trio all three rows must match per column; the chart reflects the environment " +
                      "at FULL strength, so it may be shinier than the model - that difference is the Reflections slider, not a fault.\n" +
                      "LIT BY: " + note + ".\n" +
                      "WHAT A PASS LOOKS LIKE: the leftmost METAL spheres are MIRRORS, so they should show a picture " +
                      "of the room - two or three bright rectangles with straight edges, a horizon, and a dark floor. " +
                      "Walking right along a metal row, those rectangles blur into soft pools and fade into flat sky. " +
                      "If the leftmost metal sphere is a smooth dark lump with a single band across it, there are no " +
                      "lights in the room and nothing about the shader is being tested.");
        }

        public void Hide()
        {
            // Releases the hold only if this chart took it, and clears the flag, so Hide is
            // harmless when called twice.
            if (holdingEnvironment && studioEnvironment != null) studioEnvironment.ReleaseHold();
            holdingEnvironment = false;

            if (root != null) Destroy(root);
            root = null;
            for (int i = 0; i < ownedMaterials.Count; i++) if (ownedMaterials[i] != null) Destroy(ownedMaterials[i]);
            ownedMaterials.Clear();
            for (int i = 0; i < ownedTextures.Count; i++) if (ownedTextures[i] != null) Destroy(ownedTextures[i]);
            ownedTextures.Clear();
        }

        void PlaceInFrontOfCamera()
        {
            Camera cam = Camera.main;
            // With no main camera the chart sits at the world origin, keeping whatever rotation it
            // had.
            if (cam == null) { root.transform.position = Vector3.zero; return; }
            root.transform.position = cam.transform.position + cam.transform.forward * spawnDistance;
            root.transform.rotation = Quaternion.LookRotation(cam.transform.forward, cam.transform.up);
        }

        void Spawn(int col, int row, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "PbrVerify_c" + col + "_r" + row;
            Collider c = go.GetComponent<Collider>();
            // Colliders are removed so the spheres never block raycasts or picking in the scene.
            if (c != null) Destroy(c);
            go.transform.SetParent(root.transform, false);
            // Seven columns span 6 gaps. With spacing 0.62 the width is 3.72, so column 0 sits at
            // x = -1.86 and column 6 at +1.86.
            float width = (RoughSteps.Length + 1 - 1) * spacing;
            // Six rows span 5 gaps (3.1), centring rows 0 to 5 between y = -1.55 and +1.55.
            float height = 5f * spacing;
            go.transform.localPosition = new Vector3(col * spacing - width * 0.5f, row * spacing - height * 0.5f, 0f);
            go.transform.localScale = Vector3.one * sphereDiameter;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }

        Material MakeLitMaterial(Shader lit, float metal, float rough, Texture2D normalMap)
        {
            Material m = new Material(lit);
            m.name = "PbrVerify_Lit_m" + metal + "_r" + rough;
            m.SetColor("_BaseColor", albedo);
            m.SetFloat("_Metallic", metal);
            // URP Lit takes smoothness, so roughness is inverted: roughness 0.2 becomes smoothness
            // 0.8.
            m.SetFloat("_Smoothness", 1f - rough);
            if (normalMap != null)
            {
                m.SetTexture("_BumpMap", normalMap);
                m.EnableKeyword("_NORMALMAP");
            }
            ownedMaterials.Add(m);
            return m;
        }

        Material MakeSmpBaseMaterial(Shader smp, float metal, float rough)
        {
            Material m = new Material(smp);
            m.name = "PbrVerify_Base_m" + metal + "_r" + rough;
            m.SetColor("_AlbedoBase", albedo);
            m.SetFloat("_MetallicBase", metal);
            m.SetFloat("_RoughBase", rough);
            m.SetFloat("_AOBase", 1f);
            m.SetFloat("_EnvReflections", Mathf.Clamp01(chartEnvReflections));
            ownedMaterials.Add(m);
            return m;
        }

        // The channel rows go through the _HasAlbedo / _HasNormal / scalar
        // texture branches a downloaded set uses. The base values are set to
        // the opposite of the textures, so a branch that is not taken shows.
        Material MakeSmpChannelMaterial(Shader smp, float metal, float rough, Texture2D albedoTex, Texture2D aoWhite, Texture2D normalTex)
        {
            Material m = new Material(smp);
            m.name = "PbrVerify_Chan_m" + metal + "_r" + rough;
            // Magenta, and base values opposite to the textures. If the shader ignores a texture,
            // its sphere visibly departs from the two rows above it.
            m.SetColor("_AlbedoBase", new Color(1f, 0f, 1f, 1f));
            m.SetFloat("_MetallicBase", 1f - metal);
            m.SetFloat("_RoughBase", 1f - rough);
            m.SetFloat("_AOBase", 0f);
            m.SetFloat("_EnvReflections", Mathf.Clamp01(chartEnvReflections));

            m.SetTexture("_BaseMap", albedoTex);
            m.SetFloat("_HasAlbedo", 1f);
            // Each channel material makes its own metal and rough textures. They go into
            // ownedTextures and are destroyed by Hide.
            m.SetTexture("_MetallicTex", MakeScalarTexture(metal));
            m.SetFloat("_HasMetallic", 1f);
            m.SetTexture("_RoughTex", MakeScalarTexture(rough));
            m.SetFloat("_HasRough", 1f);
            m.SetTexture("_AOTex", aoWhite);
            m.SetFloat("_HasAO", 1f);
            if (normalTex != null)
            {
                m.SetTexture("_BumpMapTex", normalTex);
                m.SetFloat("_HasNormal", 1f);
            }
            ownedMaterials.Add(m);
            return m;
        }

        Texture2D MakeScalarTexture(float v)
        {
            // Scalar data is linear, while albedo is sRGB, so both match how the Lit rows read
            // plain values.
            return MakeFilledTexture(new Color(v, v, v, 1f), true);
        }

        Texture2D MakeAlbedoTexture(Color c)
        {
            return MakeFilledTexture(new Color(c.r, c.g, c.b, 1f), false);
        }

        Texture2D MakeFilledTexture(Color fill, bool linear)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear);
            // HideAndDontSave textures are never cleaned up by a scene unload; the ownedTextures
            // list is the only thing that frees them.
            t.hideFlags = HideFlags.HideAndDontSave;
            Color[] px = new Color[16];
            for (int i = 0; i < px.Length; i++) px[i] = fill;
            t.SetPixels(px);
            t.Apply(false);
            ownedTextures.Add(t);
            return t;
        }

        // Bands two normals lean between every 16 texels of a 128px map, so the
        // bands are wider than one pixel and the sampler cannot blend across
        // them.
        Texture2D MakeBandedNormalTexture()
        {
            const int S = 128;
            const int BAND = 16;
            Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false, true);
            t.hideFlags = HideFlags.HideAndDontSave;
            Color[] px = new Color[S * S];

            // Two opposite tilts of equal size around the surface normal.
            Vector3 tiltA = new Vector3(-0.45f, 0f, 0.893f);
            Vector3 tiltB = new Vector3( 0.45f, 0f, 0.893f);

            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // Columns 0 to 15 take tiltA and 16 to 31 take tiltB, alternating into 8 bands
                // across the 128 texels.
                Vector3 n = ((x / BAND) % 2 == 0) ? tiltA : tiltB;
                px[y * S + x] = new Color(n.x * .5f + .5f, n.y * .5f + .5f, n.z * .5f + .5f, 1f);
            }
            t.SetPixels(px);
            t.Apply(false);
            ownedTextures.Add(t);
            return t;
        }
    }
}
