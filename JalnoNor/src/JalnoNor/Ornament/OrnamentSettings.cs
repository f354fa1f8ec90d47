/*
 * Holds the ornament options as public fields, restores them from PlayerPrefs when Unity calls
 * Awake, and writes them all back with Save. Shape and ShellParams turn the millimetre fields into
 * metre-based objects for the builders, and clamp each value into a working range on the way. Load
 * clamps only style, baseColor and sizeMm, so the other values are kept as stored and are limited
 * only when Shape, ShellParams or Texture read them. Load and Save must list the same key names
 * for a value to survive a restart.
 */
using UnityEngine;

namespace JalnoNor.Ornament
{
    // The ornament options, loaded from and saved to PlayerPrefs.
    public class OrnamentSettings : MonoBehaviour
    {
        public int style = OrnamentStyles.Ball;
        public int baseColor;

        // Size in millimetres.
        public float sizeMm = 60f;
        /// <summary>
        /// Both Load and Shape hold sizeMm inside sizeMinMm..sizeMaxMm; with these defaults a
        /// stored 80 loads as 60.
        /// </summary>
        public float sizeMinMm = 30f;
        public float sizeMaxMm = 60f;
        public float neckWidthMm = 15f;
        public float neckHeightMm = 7f;
        public bool cap = true;
        public bool loop = true;
        /// <summary>
        /// Shape clamps this into detailMin..detailMax, so 500 becomes 384 and 10 becomes 48.
        /// </summary>
        public int detail = 144;
        public int detailMin = 48;
        public int detailMax = 384;

        /// <summary>
        /// Texture snaps this to 1024, 2048 or 4096.
        /// </summary>
        public int textureSize = 2048;

        // Light Shell wall thickness range in millimetres.
        public float thinMm = 0.6f;
        public float thickMm = 3f;
        public bool reliefInside = true;
        public bool invert = false;
        public float gamma = 1f;
        public int shellDetail = 720;
        public int soften = 1;
        public bool lightPreview = true;

        /// <summary>
        /// ShellDetailIndex maps shellDetail to the nearest entry here.
        /// </summary>
        public static readonly int[] ShellDetails = { 360, 480, 720, 960, 1200 };

        /// <summary>
        /// Every PlayerPrefs key starts with this prefix.
        /// </summary>
        private const string P = "smp.ornament.";

        public OrnamentShape Shape()
        {
            // Each length is divided by 1000 to give metres, so sizeMm 45 becomes 0.045; the neck
            // is held to at least 4 mm wide and 2 mm high.
            return new OrnamentShape
            {
                style = OrnamentStyles.Clamp(style),
                size = Mathf.Clamp(sizeMm, sizeMinMm, sizeMaxMm) / 1000f,
                neckWidth = Mathf.Max(4f, neckWidthMm) / 1000f,
                neckHeight = Mathf.Max(2f, neckHeightMm) / 1000f,
                segments = Mathf.Clamp(detail, detailMin, detailMax),
                cap = cap,
                loop = loop
            };
        }

        /// <summary>
        /// With thinMm 5 and thickMm 3, thin becomes 3 mm and thick 5 mm, so swapped inputs come
        /// out in order. Gamma is held to 0.25..4, shellDetail to 240..1440 and soften to 0..8 blur
        /// passes.
        /// </summary>
        public OrnamentShellParams ShellParams()
        {
            // The thin wall is never under 0.2 mm, and the thick value never falls under the thin one.
            return new OrnamentShellParams
            {
                thin = Mathf.Max(0.2f, Mathf.Min(thinMm, thickMm)) / 1000f,
                thick = Mathf.Max(thinMm, thickMm) / 1000f,
                reliefInside = reliefInside,
                invert = invert,
                gamma = Mathf.Clamp(gamma, 0.25f, 4f),
                segments = Mathf.Clamp(shellDetail, 240, 1440),
                blurPasses = Mathf.Clamp(soften, 0, 8)
            };
        }

        public int Texture()
        {
            // 5000 gives 4096, 3000 and 1025 give 2048, and 1024, zero or a negative value give
            // 1024.
            return textureSize >= 4096 ? 4096 : (textureSize > 1024 ? 2048 : 1024);
        }

        public int ShellDetailIndex()
        {
            int best = 0;
            for (int i = 1; i < ShellDetails.Length; i++)
            {
                // The strict comparison keeps the earlier entry on a tie: shellDetail 420 is 60
                // from both 360 and 480, so index 0 is returned; 800 returns index 2 (720).
                if (Mathf.Abs(ShellDetails[i] - shellDetail) < Mathf.Abs(ShellDetails[best] - shellDetail)) best = i;
            }
            return best;
        }

        private void Awake()
        {
            Load();
        }

        public void Load()
        {
            // Each read falls back to the field's current value, so a missing key keeps the
            // initializer default.
            style = OrnamentStyles.Clamp(PlayerPrefs.GetInt(P + "style", style));
            baseColor = OrnamentColors.Clamp(PlayerPrefs.GetInt(P + "baseColor", baseColor));
            sizeMm = Mathf.Clamp(PlayerPrefs.GetFloat(P + "sizeMm", sizeMm), sizeMinMm, sizeMaxMm);
            neckWidthMm = PlayerPrefs.GetFloat(P + "neckWidthMm", neckWidthMm);
            neckHeightMm = PlayerPrefs.GetFloat(P + "neckHeightMm", neckHeightMm);
            // Booleans are stored as 1 or 0; any nonzero stored number reads back as true.
            cap = PlayerPrefs.GetInt(P + "cap", cap ? 1 : 0) != 0;
            loop = PlayerPrefs.GetInt(P + "loop", loop ? 1 : 0) != 0;
            detail = PlayerPrefs.GetInt(P + "detail", detail);
            // This key is "texture", not the field name.
            textureSize = PlayerPrefs.GetInt(P + "texture", textureSize);
            thinMm = PlayerPrefs.GetFloat(P + "thinMm", thinMm);
            thickMm = PlayerPrefs.GetFloat(P + "thickMm", thickMm);
            reliefInside = PlayerPrefs.GetInt(P + "reliefInside", reliefInside ? 1 : 0) != 0;
            invert = PlayerPrefs.GetInt(P + "invert", invert ? 1 : 0) != 0;
            gamma = PlayerPrefs.GetFloat(P + "gamma", gamma);
            shellDetail = PlayerPrefs.GetInt(P + "shellDetail", shellDetail);
            soften = PlayerPrefs.GetInt(P + "soften", soften);
            lightPreview = PlayerPrefs.GetInt(P + "lightPreview", lightPreview ? 1 : 0) != 0;
        }

        public void Save()
        {
            PlayerPrefs.SetInt(P + "style", style);
            PlayerPrefs.SetInt(P + "baseColor", baseColor);
            PlayerPrefs.SetFloat(P + "sizeMm", sizeMm);
            PlayerPrefs.SetFloat(P + "neckWidthMm", neckWidthMm);
            PlayerPrefs.SetFloat(P + "neckHeightMm", neckHeightMm);
            PlayerPrefs.SetInt(P + "cap", cap ? 1 : 0);
            PlayerPrefs.SetInt(P + "loop", loop ? 1 : 0);
            PlayerPrefs.SetInt(P + "detail", detail);
            PlayerPrefs.SetInt(P + "texture", textureSize);
            PlayerPrefs.SetFloat(P + "thinMm", thinMm);
            PlayerPrefs.SetFloat(P + "thickMm", thickMm);
            PlayerPrefs.SetInt(P + "reliefInside", reliefInside ? 1 : 0);
            PlayerPrefs.SetInt(P + "invert", invert ? 1 : 0);
            PlayerPrefs.SetFloat(P + "gamma", gamma);
            PlayerPrefs.SetInt(P + "shellDetail", shellDetail);
            PlayerPrefs.SetInt(P + "soften", soften);
            PlayerPrefs.SetInt(P + "lightPreview", lightPreview ? 1 : 0);
            // The Set calls above only change PlayerPrefs in memory; this call writes them to
            // disk.
            PlayerPrefs.Save();
        }
    }
}
