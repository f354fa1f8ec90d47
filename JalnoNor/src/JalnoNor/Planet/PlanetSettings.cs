using UnityEngine;

namespace JalnoNor.Planet
{
    // Everything the New Planet window asks: which look, the layout's seed, how fine the mesh is, and the
    // texture size. Kept in PlayerPrefs so the dialog opens on what was last used.
    public class PlanetSettings : MonoBehaviour
    {
        const string Prefix = "smp.planet.";

        public int look;                    // index into PlanetLooks
        public int seed = 1;               // the seed the current planet was built from
        public bool keepSeed;               // send the planet's own seed back, rebuild this same layout
        public int pointsPerFace = 193;    // the slider's value
        public int pointsMin = 33, pointsMax = 385;   // about 6.5k and 890k points
        public int textureSize = 2048;
        public float radius = 1f;

        // the knobs, each against the look's own value; they shape the planet when it's built
        public float craterAmount = 1f;     // how many craters
        public float craterDepth = 1f;      // how deep they and their rims cut
        public float craterSize = 1f;       // how big the craters run, smallest to biggest
        public float lumpiness = 1f;        // how far the ball is pushed out of round
        public float hills = 1f;            // the rolling noise between the craters
        public float basins = 1f;           // the dark smooth lowlands
        public float rays = 1f;             // how many young craters keep bright rays
        public float terraces = 0.35f;      // steps on the inner walls of the biggest craters; 0 = smooth walls
        public float atmosphere = -1f;      // the air, -1 = whatever the look asks, else how strong

        // the chosen look with these settings applied
        public PlanetLook Resolved()
        {
            var l = PlanetLooks.Get(look).Copy();

            // Negative multipliers count as 0; a crater count never goes below 0.
            l.craters = Mathf.Max(0, Mathf.RoundToInt(l.craters * Mathf.Max(0f, craterAmount)));
            l.relief *= Mathf.Max(0f, craterDepth);
            // Size multiplier floors at 0.1 so craters never shrink to nothing.
            l.minR *= Mathf.Max(0.1f, craterSize);
            // Scaling maxR by 2.5 could pass 0.9; the cap holds it there.
            l.maxR = Mathf.Min(0.9f, l.maxR * Mathf.Max(0.1f, craterSize));   // the biggest is capped at 0.9
            l.lumpy *= Mathf.Max(0f, lumpiness);
            l.hills *= Mathf.Max(0f, hills);
            l.basins = Mathf.Clamp01(l.basins * Mathf.Max(0f, basins));
            l.rayChance = Mathf.Clamp01(l.rayChance * Mathf.Max(0f, rays));
            if (atmosphere >= 0f) l.atmosphere = atmosphere;
            l.terraceAmount = Mathf.Clamp01(terraces);
            return l;
        }

        void Awake() { Load(); }

        public void Load()
        {
            // A stored look index outside the list is clamped back into range.
            look = PlanetLooks.Clamp(PlayerPrefs.GetInt(Prefix + "look", look));
            seed = PlayerPrefs.GetInt(Prefix + "seed", seed);
            pointsPerFace = PlayerPrefs.GetInt(Prefix + "points", pointsPerFace);
            // Read raw; Texture snaps it when used.
            textureSize = PlayerPrefs.GetInt(Prefix + "texture", textureSize);
            craterAmount = PlayerPrefs.GetFloat(Prefix + "craterAmount", craterAmount);
            craterDepth = PlayerPrefs.GetFloat(Prefix + "craterDepth", craterDepth);
            craterSize = PlayerPrefs.GetFloat(Prefix + "craterSize", craterSize);
            lumpiness = PlayerPrefs.GetFloat(Prefix + "lumpiness", lumpiness);
            hills = PlayerPrefs.GetFloat(Prefix + "hills", hills);
            basins = PlayerPrefs.GetFloat(Prefix + "basins", basins);
            rays = PlayerPrefs.GetFloat(Prefix + "rays", rays);
            terraces = PlayerPrefs.GetFloat(Prefix + "terraces", terraces);
            // A stored -1 keeps meaning "the look's own air".
            atmosphere = PlayerPrefs.GetFloat(Prefix + "atmosphere", atmosphere);
        }

        public void Save()
        {
            PlayerPrefs.SetInt(Prefix + "look", look);
            PlayerPrefs.SetInt(Prefix + "seed", seed);
            PlayerPrefs.SetInt(Prefix + "points", pointsPerFace);
            PlayerPrefs.SetInt(Prefix + "texture", textureSize);
            PlayerPrefs.SetFloat(Prefix + "craterAmount", craterAmount);
            PlayerPrefs.SetFloat(Prefix + "craterDepth", craterDepth);
            PlayerPrefs.SetFloat(Prefix + "craterSize", craterSize);
            PlayerPrefs.SetFloat(Prefix + "lumpiness", lumpiness);
            PlayerPrefs.SetFloat(Prefix + "hills", hills);
            PlayerPrefs.SetFloat(Prefix + "basins", basins);
            PlayerPrefs.SetFloat(Prefix + "rays", rays);
            PlayerPrefs.SetFloat(Prefix + "terraces", terraces);
            PlayerPrefs.SetFloat(Prefix + "atmosphere", atmosphere);   // -1 = the look's own
            // Flush to disk now so settings survive a crash.
            PlayerPrefs.Save();
        }

        // the texture size, snapped to a size the planet accepts
        public int Texture()
        {
            // Snaps down: 1025..4095 all become 2048.
            if (textureSize <= 1024) return 1024;
            if (textureSize < 4096)  return 2048;
            return 4096;
        }

        /// <summary>
        /// Clamped to 33..385 however the value was stored.
        /// </summary>
        public int Points() { return Mathf.Clamp(pointsPerFace, pointsMin, pointsMax); }
    }
}
