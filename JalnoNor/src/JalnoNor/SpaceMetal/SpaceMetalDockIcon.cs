using UnityEngine;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// The Space Metal toolbar glyph - a globe with a highlight line and a bright core,
    /// white so the row's own tints can colour it. Drawn on first use when no designed
    /// glyph ships.
    /// </summary>
    public static class SpaceMetalDockIcon
    {
        public const int Size = 64;

        static Texture2D cached;

        /// <summary>The designed glyph at Resources/Icons/spacemetal wins when a project
        /// ships one; the drawn fallback keeps the toolbar working without it.</summary>
        public static Texture2D Get()
        {
            // Resources.Load is called on every request, so a designed glyph added to Resources
            // always wins over the cached drawn one.
            var designed = Resources.Load<Texture2D>("Icons/spacemetal");
            if (designed != null) return designed;
            if (cached != null) return cached;
            return cached = Draw();
        }

        static Texture2D Draw()
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.name = "SpaceMetalDockIcon";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            var px = new Color[Size * Size];
            var centre = new Vector2(32f, 32f);
            float globeR = 24f;
            // The flare disc cuts a crescent out of the globe.
            var flareC = new Vector2(38f, 29f);
            float flareR = 22f;

            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    float dGlobe = Vector2.Distance(p, centre);
                    // Each distance is turned into roughly one pixel of coverage ramp, which gives
                    // anti-aliased edges. Pixel centres sit at +0.5.
                    float coverage = Mathf.Clamp01(globeR + 0.5f - dGlobe);
                    float dFlare = Vector2.Distance(p, flareC);
                    // Coverage is 0 inside the flare disc and ramps to 1 just outside it, so
                    // multiplying by it removes the overlap and leaves a crescent.
                    float flareCov = Mathf.Clamp01(dFlare - (flareR - 0.5f));
                    float a = coverage * flareCov;
                    // A faint rim all round the globe, so the cut-away part still
                    // reads as a surface.
                    float rim = Mathf.Min(Mathf.Clamp01(globeR + 0.5f - dGlobe),
                                          Mathf.Clamp01(dGlobe - (globeR - 2.5f)));
                    a = Mathf.Max(a, rim * 0.55f);
                    // A horizontal highlight line, clipped to the globe's own silhouette.
                    float streak = Mathf.Clamp01(1.6f - Mathf.Abs(p.y - 30f)) * coverage;
                    a = Mathf.Max(a, streak * 0.85f);
                    // The specular core.
                    float core = Mathf.Clamp01(5f - Vector2.Distance(p, new Vector2(42f, 44f)));
                    a = Mathf.Max(a, core);

                    px[y * Size + x] = new Color(1f, 1f, 1f, a);
                }
            }

            tex.SetPixels(px);
            // No mipmaps are created (the texture was made without them), and the texture stays
            // readable.
            tex.Apply(false);
            return tex;
        }
    }
}
