using UnityEngine;

namespace JalsaVo
{
    /// <summary>
    /// A film-transfer look for the realtime final pass: per-channel contrast curves (contrast and
    /// midpoint), saturation, scattering and halation of bright areas, and grain. The defaults are a
    /// neutral transfer: no curve change, full saturation, light grain.
    /// </summary>
    [CreateAssetMenu(menuName = "JalsaVo/Film Transfer Style")]
    public class FilmTransferStyle : ScriptableObject
    {
        public float saturation = 1f;

        public float RContrast = 1f;
        public float GContrast = 1f;
        public float BContrast = 1f;
        public float RMidpoint = 0.5f;
        public float GMidpoint = 0.5f;
        public float BMidpoint = 0.5f;

        /// <summary>Blur radius of the light scattered in the emulsion.</summary>
        public float filmScattering = 1f;
        /// <summary>Sample directions of the scatter blur.</summary>
        public int directions = 16;
        public float halationSize = 2f;

        public float grainScale = 1f;
        public float NoiseAmount = 0.05f;
        /// <summary>How strongly grain shows in shadows, midtones, highlights, and overall.</summary>
        public Vector4 noiseResponse = new Vector4(1f, 0.6f, 0.3f, 1f);
    }
}
