/*
 * Keeps the Leaf window's values on a component and persists them through Unity's PlayerPrefs,
 * with every key sharing one prefix. Awake triggers a single Load. In Load, each read falls back
 * to the field's current value when its key is absent, and Clamp then pulls everything into fixed
 * ranges. Save clamps again before writing and flushes, so what is stored always lies within those
 * ranges.
 */
using UnityEngine;

namespace JalnoNor.Leaf
{
    // The Leaf window's values, kept between sessions: how the outline is
    // found in the photo, the leaf's real size and shape, its veins, and the
    // twig.
    public class LeafSettings : MonoBehaviour
    {
        /// <summary>
        /// The detail field indexes this array, and Clamp takes its upper bound from the length, so
        /// a fourth name would widen the allowed range to 0..3.
        /// </summary>
        public static readonly string[] DetailNames = { "Coarse", "Normal", "Fine" };
        /// <summary>
        /// Prefix for every PlayerPrefs key here, giving keys such as smp.leaf.lengthMm; renaming
        /// it leaves values saved under the old keys unread.
        /// </summary>
        const string P = "smp.leaf.";

        public string page = "";
        public bool showPhoto = true;
        public float sensitivity = 1f;
        public int detail = 1;
        public bool removeStem = true;
        public float lengthMm = 80f;
        public bool thick;
        public float thicknessMm = 0.6f;
        public float foldDeg = 10f;
        public float droop = 0.2f;
        public int veinsPerSide = 8;
        public bool twig = true;
        public float twigLengthMm = 30f;
        public float twigWidthMm = 1.5f;
        public float twigBend = 0.2f;

        /// <summary>
        /// Set on the first Load, so later calls return at once and cannot overwrite edits made
        /// since then with stored values.
        /// </summary>
        bool loaded;

        void Awake()
        {
            Load();
        }

        // The distance between the front and back faces: the thickness for a
        // thick leaf, a hair's breadth for a thin one so the two sides never fight.
        public float FaceGapMm()
        {
            // Clamp keeps thicknessMm at 0.1 or more, so the 0.05 floor only matters before Clamp
            // has run; a thick leaf at 0.6 gives 0.6.
            return thick ? Mathf.Max(0.05f, thicknessMm) : 0.02f;
        }

        public void Clamp()
        {
            sensitivity = Mathf.Clamp(sensitivity, 0.5f, 1.6f);
            detail = Mathf.Clamp(detail, 0, DetailNames.Length - 1);
            lengthMm = Mathf.Clamp(lengthMm, 10f, 400f);
            thicknessMm = Mathf.Clamp(thicknessMm, 0.1f, 5f);
            foldDeg = Mathf.Clamp(foldDeg, -45f, 60f);
            droop = Mathf.Clamp01(droop);
            veinsPerSide = Mathf.Clamp(veinsPerSide, 2, 24);
            twigLengthMm = Mathf.Clamp(twigLengthMm, 1f, 200f);
            twigWidthMm = Mathf.Clamp(twigWidthMm, 0.3f, 8f);
            twigBend = Mathf.Clamp(twigBend, -1f, 1f);
        }

        public void Load()
        {
            if (loaded) return;
            loaded = true;
            page = PlayerPrefs.GetString(P + "page", page);
            // Bools are stored as ints, 1 or 0; the default passed in is the field's current
            // value, so a missing key leaves the field unchanged.
            showPhoto = PlayerPrefs.GetInt(P + "showPhoto", showPhoto ? 1 : 0) != 0;
            sensitivity = PlayerPrefs.GetFloat(P + "sensitivity", sensitivity);
            detail = PlayerPrefs.GetInt(P + "detail", detail);
            removeStem = PlayerPrefs.GetInt(P + "removeStem", removeStem ? 1 : 0) != 0;
            lengthMm = PlayerPrefs.GetFloat(P + "lengthMm", lengthMm);
            thick = PlayerPrefs.GetInt(P + "thick", thick ? 1 : 0) != 0;
            thicknessMm = PlayerPrefs.GetFloat(P + "thicknessMm", thicknessMm);
            foldDeg = PlayerPrefs.GetFloat(P + "foldDeg", foldDeg);
            droop = PlayerPrefs.GetFloat(P + "droop", droop);
            veinsPerSide = PlayerPrefs.GetInt(P + "veinsPerSide", veinsPerSide);
            twig = PlayerPrefs.GetInt(P + "twig", twig ? 1 : 0) != 0;
            twigLengthMm = PlayerPrefs.GetFloat(P + "twigLengthMm", twigLengthMm);
            twigWidthMm = PlayerPrefs.GetFloat(P + "twigWidthMm", twigWidthMm);
            twigBend = PlayerPrefs.GetFloat(P + "twigBend", twigBend);
            // Stored values are clamped after reading, so a foldDeg of 90 in prefs comes back as
            // 60.
            Clamp();
        }

        public void Save()
        {
            // Clamping first corrects out-of-range edits in the fields themselves as well as in
            // what is written.
            Clamp();
            PlayerPrefs.SetString(P + "page", page ?? "");
            PlayerPrefs.SetInt(P + "showPhoto", showPhoto ? 1 : 0);
            PlayerPrefs.SetFloat(P + "sensitivity", sensitivity);
            PlayerPrefs.SetInt(P + "detail", detail);
            PlayerPrefs.SetInt(P + "removeStem", removeStem ? 1 : 0);
            PlayerPrefs.SetFloat(P + "lengthMm", lengthMm);
            PlayerPrefs.SetInt(P + "thick", thick ? 1 : 0);
            PlayerPrefs.SetFloat(P + "thicknessMm", thicknessMm);
            PlayerPrefs.SetFloat(P + "foldDeg", foldDeg);
            PlayerPrefs.SetFloat(P + "droop", droop);
            PlayerPrefs.SetInt(P + "veinsPerSide", veinsPerSide);
            PlayerPrefs.SetInt(P + "twig", twig ? 1 : 0);
            PlayerPrefs.SetFloat(P + "twigLengthMm", twigLengthMm);
            PlayerPrefs.SetFloat(P + "twigWidthMm", twigWidthMm);
            PlayerPrefs.SetFloat(P + "twigBend", twigBend);
            // Flushes PlayerPrefs to disk now instead of waiting for the application to quit.
            PlayerPrefs.Save();
        }
    }
}
