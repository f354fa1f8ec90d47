// The project's colour ramp for the rust factory: named stops from the first (fresh) to the last (old) colour.
using UnityEngine;

namespace JalnoNor.RustFactory
{
    public class RustRamp
    {
        /// <summary>The key stored in the settings ("iron").</summary>
        public string key;
        /// <summary>The name shown ("Iron oxide").</summary>
        public string name;
        /// <summary>RGB stops, 0..1 each, first to last.</summary>
        public float[][] stops;

        public RustRamp(string key, string name, params float[][] stops)
        {
            this.key = key;
            this.name = name;
            this.stops = stops;
        }

        /// <summary>The colour at t (0..1) along the stops, linearly between neighbours.</summary>
        public Color Sample(float t)
        {
            if (stops == null || stops.Length == 0) return Color.gray;
            if (stops.Length == 1) return new Color(stops[0][0], stops[0][1], stops[0][2], 1f);
            float f = Mathf.Clamp01(t) * (stops.Length - 1);
            int a = Mathf.Min(stops.Length - 2, (int)f);
            float k = f - a;
            float[] p = stops[a], q = stops[a + 1];
            return new Color(p[0] + (q[0] - p[0]) * k, p[1] + (q[1] - p[1]) * k, p[2] + (q[2] - p[2]) * k, 1f);
        }
    }
}
