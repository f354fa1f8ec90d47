/*
 * Runs a fixed table of texture file names through PbrSetNaming.Classify and checks each result
 * against the expected slot, packed layout, DirectX-normal flag and gloss-inversion flag. It then
 * checks that the decal library's built-in starters each carry height, mask and generated normal
 * textures. Bootstrap adds one persistent instance after the first scene load when
 * DebugHooks.enabled is set, and Start calls Run. Check and CheckPacked count cases and append a
 * WRONG line per mismatch to a shared StringBuilder. Finish stamps PASS or FAIL, stores the text
 * in lastReport and writes and logs it.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Check of the texture-set naming rules and of the decal library's
    /// built-in starter set. The report is written to
    ///
    ///   SelfTestOut/Reports/PbrSetNamingSelfTest.txt
    ///
    /// and logged; a failing run logs it as a warning.
    /// </summary>
    public class PbrSetNamingSelfTest : MonoBehaviour
    {
        /// <summary>
        /// When cleared, Start does nothing and Run must be called by hand.
        /// </summary>
        public bool runOnStart = true;
        /// <summary>
        /// Both are set only by Finish and keep the previous run's values until the next run ends.
        /// </summary>
        public bool lastPassed;
        public string lastReport = "";

        /// <summary>
        /// These count only the file-name checks; library problems fail the run without touching
        /// them.
        /// </summary>
        public int cases;
        public int failures;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Bootstrap()
        {
            if (!DebugHooks.enabled) return;
            // An instance already in the scene, whether placed by hand or made earlier, stops a
            // second one from being created.
            if (FindObjectOfType<PbrSetNamingSelfTest>() != null) return;
            var go = new GameObject("PbrSetNamingSelfTest");
            go.AddComponent<PbrSetNamingSelfTest>();
            // The object persists across scene loads, so one self-test object serves the whole
            // session.
            DontDestroyOnLoad(go);
        }

        void Start()
        {
            // The flag is checked again here so that an instance placed in a scene by hand also
            // stays idle when debug hooks are off.
            if (!DebugHooks.enabled) return;
            if (!runOnStart) return;
            Run();
        }

        public void Run()
        {
            // The counters are reset so that calling Run again reports that run alone instead of
            // adding to totals from earlier runs.
            cases = 0; failures = 0;
            StringBuilder sb = new StringBuilder();
            sb.Append("[PbrSetNamingSelfTest]\n");

            // ---- singles ----
            Check(sb, "Bolt_BaseColor.png",    PbrSetSlot.Color);
            // Each plain Check also asserts both flags are false, because normalDx and invert
            // default to false and Check compares them too.
            Check(sb, "Bolt_Normal.png",       PbrSetSlot.Normal);
            Check(sb, "Bolt_Metallic.png",     PbrSetSlot.Metallic);
            Check(sb, "Bolt_Roughness.png",    PbrSetSlot.Roughness);
            Check(sb, "Bolt_AmbientOcclusion.png", PbrSetSlot.AO);
            Check(sb, "Bolt_Height.png",       PbrSetSlot.Height);
            Check(sb, "Bolt_Emissive.png",     PbrSetSlot.Emissive);
            // Opacity is read as the mask.
            Check(sb, "Bolt_Opacity.png",      PbrSetSlot.Mask);
            // The DirectX normal convention has to survive the read.
            Check(sb, "Bolt_Normal_DirectX.png", PbrSetSlot.Normal, normalDx: true);
            Check(sb, "Bolt_Normal_OpenGL.png", PbrSetSlot.Normal, normalDx: false);
            Check(sb, "Metal012_1K-JPG_Color.jpg",   PbrSetSlot.Color);
            Check(sb, "Metal012_1K-JPG_NormalGL.jpg", PbrSetSlot.Normal);
            Check(sb, "Metal012_1K-JPG_NormalDX.jpg", PbrSetSlot.Normal, normalDx: true);
            Check(sb, "Metal012_1K-JPG_Roughness.jpg", PbrSetSlot.Roughness);
            Check(sb, "Metal012_1K-JPG_Metalness.jpg", PbrSetSlot.Metallic);
            Check(sb, "Metal012_1K-JPG_AmbientOcclusion.jpg", PbrSetSlot.AO);
            Check(sb, "Metal012_1K-JPG_Displacement.jpg", PbrSetSlot.Height);
            Check(sb, "Metal012_1K-JPG_Opacity.jpg", PbrSetSlot.Mask);

            // Poly Haven style names.
            Check(sb, "metal_plate_diff_1k.jpg",   PbrSetSlot.Color);
            Check(sb, "metal_plate_nor_gl_1k.png", PbrSetSlot.Normal);
            Check(sb, "metal_plate_nor_dx_1k.png", PbrSetSlot.Normal, normalDx: true);
            Check(sb, "metal_plate_rough_1k.png",  PbrSetSlot.Roughness);
            Check(sb, "metal_plate_metal_1k.png",  PbrSetSlot.Metallic);
            Check(sb, "metal_plate_ao_1k.png",     PbrSetSlot.AO);
            Check(sb, "metal_plate_disp_1k.png",   PbrSetSlot.Height);
            // ARM = AO(R) Roughness(G) Metallic(B).
            CheckPacked(sb, "metal_plate_arm_1k.png", PbrPackedLayout.ORM);

            // 2K sets that ship gloss instead of roughness.
            Check(sb, "Rocks_tdpvcij_2K_Albedo.jpg", PbrSetSlot.Color);
            Check(sb, "Rocks_tdpvcij_2K_Normal.jpg", PbrSetSlot.Normal);
            // A gloss map must land in the roughness slot with invertToRoughness set, since Check
            // requires the flag to equal invert.
            Check(sb, "Rocks_tdpvcij_2K_Gloss.jpg", PbrSetSlot.Roughness, invert: true);
            Check(sb, "Rocks_tdpvcij_2K_AO.jpg", PbrSetSlot.AO);
            Check(sb, "Rocks_tdpvcij_2K_Displacement.exr", PbrSetSlot.Height);

            // Game-engine suffixes and packed tokens.
            Check(sb, "T_Bolt_D.png", PbrSetSlot.Color);
            Check(sb, "T_Bolt_N.png", PbrSetSlot.Normal);
            Check(sb, "T_Bolt_BC.png", PbrSetSlot.Color);
            CheckPacked(sb, "T_Bolt_ORM.png", PbrPackedLayout.ORM);
            CheckPacked(sb, "T_Bolt_RMA.png", PbrPackedLayout.RMA);
            CheckPacked(sb, "T_Bolt_MRA.png", PbrPackedLayout.MRA);
            CheckPacked(sb, "Bolt_OcclusionRoughnessMetallic.png", PbrPackedLayout.ORM);
            CheckPacked(sb, "Bolt_MetallicSmoothness.png", PbrPackedLayout.MetallicSmoothness);
            CheckPacked(sb, "Bolt_MaskMap.png", PbrPackedLayout.HdrpMask);
            Check(sb, "Bolt_OcclusionMap.png", PbrSetSlot.AO);
            Check(sb, "Bolt_Smoothness.png", PbrSetSlot.Roughness, invert: true);

            // glTF-style camelCase spellings.
            CheckPacked(sb, "Bolt_metallicRoughness.png", PbrPackedLayout.MetallicRoughness);
            Check(sb, "Bolt_occlusion.png", PbrSetSlot.AO);
            Check(sb, "Bolt_baseColor.png", PbrSetSlot.Color);

            // single-letter abbreviations
            Check(sb, "bolt_c.png", PbrSetSlot.Color);
            Check(sb, "bolt_n.png", PbrSetSlot.Normal);
            Check(sb, "bolt_m.png", PbrSetSlot.Metallic);
            Check(sb, "bolt_r.png", PbrSetSlot.Roughness);
            Check(sb, "bolt_ao.png", PbrSetSlot.AO);
            Check(sb, "bolt_h.png", PbrSetSlot.Height);
            Check(sb, "bolt_a.png", PbrSetSlot.Mask);
            Check(sb, "bolt_e.png", PbrSetSlot.Emissive);

            // ---- hyphen and space joins ----
            Check(sb, "bolt-n.png", PbrSetSlot.Normal);
            Check(sb, "bolt n.png", PbrSetSlot.Normal);
            Check(sb, "bolt.n.png", PbrSetSlot.Normal);

            // ---- one set sharing a prefix ----
            Check(sb, "tank_basecolor.png", PbrSetSlot.Color);
            Check(sb, "tank_normal.png", PbrSetSlot.Normal);
            Check(sb, "tank_metallic.png", PbrSetSlot.Metallic);
            Check(sb, "tank_roughness.png", PbrSetSlot.Roughness);
            Check(sb, "tank_ao.png", PbrSetSlot.AO);
            Check(sb, "tank_height.png", PbrSetSlot.Height);
            CheckPacked(sb, "tank_orm.png", PbrPackedLayout.ORM);
            Check(sb, "tank_Metalness.png", PbrSetSlot.Metallic);

            // No prefix, and trailing version / size / colour-space tokens.
            Check(sb, "normal.png", PbrSetSlot.Normal);
            Check(sb, "Bolt_Normal_v2.png", PbrSetSlot.Normal);
            Check(sb, "Bolt_Height_2048x2048.png", PbrSetSlot.Height);
            Check(sb, "Bolt_Height_4k_srgb.png", PbrSetSlot.Height);
            Check(sb, "Bolt_normal_map.png", PbrSetSlot.Normal);

            // Names without a slot word.
            Check(sb, "bolt_brown.png", PbrSetSlot.None);
            Check(sb, "bolt.png", PbrSetSlot.None);
            // "metal" in the set's own prefix is expected to be read as the Metallic slot word,
            // not ignored as part of the name.
            Check(sb, "metal_plate_1k.png", PbrSetSlot.Metallic);

            // ---- masks in any of their spellings ----
            Check(sb, "Bolt_Mask.png", PbrSetSlot.Mask);
            Check(sb, "Bolt_Alpha.png", PbrSetSlot.Mask);

            // ---- decal set: the recommended suffix reads back as its slot ----
            PbrSetSlot[] decalSlots = new PbrSetSlot[] {
                PbrSetSlot.Color, PbrSetSlot.Normal, PbrSetSlot.Metallic, PbrSetSlot.Roughness,
                PbrSetSlot.AO, PbrSetSlot.Height, PbrSetSlot.Mask, PbrSetSlot.Emissive
            };
            // This is a round trip: each suffix RecommendedSuffix produces, such as the one for
            // Normal placed after "Decal", must classify back to the slot it came from.
            for (int i = 0; i < decalSlots.Length; i++)
                Check(sb, "Decal" + PbrSetNaming.RecommendedSuffix(decalSlots[i]) + ".png", decalSlots[i]);

            // This line is written before the library section, so its count reflects naming checks
            // only.
            sb.Append("  naming: " + (cases - failures) + "/" + cases + " names read right\n");
            // From here on, ok can only be turned false by library findings, never back to true.
            bool ok = failures == 0;

            // ---- decal library: the built-in starter set must be complete ----
            // Every starter needs a height map, a mask and a generated normal.
            PbrDecalLibrary library = EnsureLibrary();
            // EnsureLoaded is called before library.decals is walked.
            library.EnsureLoaded();
            int starters = 0, complete = 0;
            for (int i = 0; i < library.decals.Count; i++)
            {
                PbrDecal d = library.decals[i];
                // User decals and null entries are skipped, so only built-in starters are counted.
                if (d == null || !d.builtIn) continue;
                starters++;
                // A normal texture without normalGenerated set still counts as incomplete.
                if (d.heightTex != null && d.maskTex != null && d.normalTex != null && d.normalGenerated) complete++;
                else sb.Append("  starter " + d.decalName + ": MISSING height / mask / built normal\n");
            }
            // The run fails when fewer than nine built-in starters exist or any starter is
            // incomplete.
            if (starters < 9 || complete != starters) ok = false;
            sb.Append("  starters: " + complete + "/" + starters + " complete\n");
            sb.Append("  decals: " + library.userDecalsLoaded + " from " + PbrDecalLibrary.UserFolder() + "\n");
            if (library.lastProblem.Length > 0) sb.Append("  " + library.lastProblem + "\n");
            if (library.lastLoadReport.Length > 0)
            {
                // one line per load report entry
                string[] lines = library.lastLoadReport.Split('\n');
                // Empty lines are dropped, so a report ending in a newline adds no blank entry.
                for (int i = 0; i < lines.Length; i++)
                    if (lines[i].Length > 0) sb.Append("    " + lines[i] + "\n");
            }
            // Every non-null decal is listed, user ones included, with its aspect given to two
            // decimals, e.g. "1.50:1".
            for (int i = 0; i < library.decals.Count; i++)
            {
                PbrDecal d = library.decals[i];
                if (d == null) continue;
                sb.Append("    " + d.decalName + ": " + d.ChannelList() + " (" + d.Aspect().ToString("0.00") + ":1)\n");
            }
            Finish(sb, ok);
        }

        /// <summary>
        /// The library already in the scene (inactive ones included), so the
        /// test reads the same one the application uses; a new one is made only
        /// when none exists.
        /// </summary>
        public static PbrDecalLibrary EnsureLibrary()
        {
            PbrDecalLibrary library = FindObjectOfType<PbrDecalLibrary>(true);
            if (library != null) return library;
            GameObject go = new GameObject("PbrDecalLibrary");
            return go.AddComponent<PbrDecalLibrary>();
        }

        void Check(StringBuilder r, string file, PbrSetSlot want, bool normalDx = false, bool invert = false)
        {
            cases++;
            PbrSetMatch m = PbrSetNaming.Classify(file);
            // Any one of the three fields differing counts the case as a failure.
            if (m.slot != want || m.normalIsDirectX != normalDx || m.invertToRoughness != invert)
            {
                failures++;
                // The line shows what Classify returned beside the wanted slot, with " dx" and "
                // inv" appended only when those flags were expected.
                r.Append("  WRONG " + file + " -> " + m + "  (wanted " + want + (normalDx ? " dx" : "") + (invert ? " inv" : "") + ")\n");
            }
        }

        void CheckPacked(StringBuilder r, string file, PbrPackedLayout want)
        {
            cases++;
            PbrSetMatch m = PbrSetNaming.Classify(file);
            // Only slot and layout are compared; the DirectX and inversion flags are not checked
            // for packed names.
            if (m.slot != PbrSetSlot.Packed || m.layout != want)
            {
                failures++;
                r.Append("  WRONG " + file + " -> " + m + "  (wanted Packed/" + want + ")\n");
            }
        }

        void Finish(StringBuilder r, bool ok)
        {
            r.Append(ok ? "  PASS\n" : "  FAIL\n");
            lastReport = r.ToString();
            lastPassed = ok;
            try
            {
                // The report folder sits one level above Application.dataPath.
                string dir = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "SelfTestOut", "Reports"));
                Directory.CreateDirectory(dir);
                // Any exception from creating the folder or writing the file is swallowed, so the
                // report is still stored and logged even when the disk write fails.
                File.WriteAllText(Path.Combine(dir, "PbrSetNamingSelfTest.txt"), lastReport);
            }
            catch (Exception) { }
            // A failing report goes out as a warning, so it stands out in the console.
            if (ok) Debug.Log(lastReport);
            else Debug.LogWarning(lastReport);
        }
    }
}
