using UnityEngine;

// A self-contained PBR metal/rough sphere from the filled maps. It imports no authored look;
// the sphere shades the PBR maps straight with Cook-Torrance GGX, washed by a diffuse environment.
namespace JalnoNor.ModularPbrFactory
{
    public static class ModularPbrPreview
    {
        /// <summary>Preview size in pixels.</summary>
        public static int size = 320;
        /// <summary>UV tiles across the sphere's equator.</summary>
        public static float tilesAcross = 1f;
        /// <summary>the photo studio the sphere floats in, top of frame</summary>
        public static Color backgroundTop = new Color(0.70f, 0.71f, 0.72f, 1f);
        /// <summary>the studio floor, bottom of frame</summary>
        public static Color backgroundBottom = new Color(0.46f, 0.47f, 0.48f, 1f);
        /// <summary>principal light, relative to the viewer so the metallic glints track the camera</summary>
        public static Vector3 keyDir = new Vector3(-0.55f, 0.55f, 0.65f);
        public static float keyPower = 2.6f;

        /// <summary>fill light</summary>
        public static Vector3 fillDir = new Vector3(0.70f, -0.10f, 0.60f);
        public static float fillPower = 0.45f;

        /// <summary>image-based lighting - sky, horizon and floor brightness, so a mirror has something to reflect</summary>
        public static float envSky = 0.85f;
        public static float envHorizon = 0.45f;
        public static float envFloor = 0.10f;
        public static float envDiffuse = 0.55f;

        /// <summary>final linear gain before the gamma encode</summary>
        public static float exposure = 1.0f;

        /// <summary>The preview texture, or null if nothing is loaded. The caller destroys the
        /// previous one.</summary>
        public static Texture2D Sphere(ModularPbrFactoryController c)
        {
            if (c == null) return null;
            ModularPbrSlot color = c.Slot("color"), nSlot = c.Slot("normal"),
                rough = c.Slot("rough"), metal = c.Slot("metal"), ao = c.Slot("ao");
            Texture2D tColor = color != null ? color.tex : null;
            Texture2D tNormal = nSlot != null ? nSlot.tex : null;
            Texture2D tRough = rough != null ? rough.tex : null;
            Texture2D tMetal = metal != null ? metal.tex : null;
            Texture2D tAO = ao != null ? ao.tex : null;
            int n = Mathf.Clamp(size, 32, 1024);
            Color32[] px = new Color32[n * n];
            // Light directions are normalized here so the static fields may be set with any
            // length.
            Vector3 K = keyDir.normalized, F = fillDir.normalized;
            Vector3 V = new Vector3(0, 0, 1);           // view along the model's +z
            float inv = 1f / n;
            for (int y = 0; y < n; y++)
            {
                // y runs bottom-up in Texture2D, so vy 0 is the floor colour at the bottom row.
                float vy = y / (float)(n - 1);
                Color bg = Color.Lerp(backgroundBottom, backgroundTop, vy);
                for (int x = 0; x < n; x++)
                {
                    // 2x2 super-sample over the outline so it is smooth, not zig-zag.
                    Vector3 acc = Vector3.zero;
                    float cover = 0f;
                    for (int sy = 0; sy < 2; sy++)
                        for (int sx = 0; sx < 2; sx++)
                        {
                            // Sample offsets 0.25 and 0.75 of a pixel, mapped to [-1,1]; e.g. n
                            // 320, x 0, sx 0 gives nx = 0.25/320*2-1 ≈ -0.998.
                            float nx = ((x + 0.25f + sx * 0.5f) * inv) * 2f - 1f;
                            float ny = ((y + 0.25f + sy * 0.5f) * inv) * 2f - 1f;
                            float r2 = nx * nx + ny * ny;
                            if (r2 > 1f) continue;
                            // cover counts inside samples, so an edge pixel with 2 of 4 samples
                            // inside takes half sphere, half background.
                            cover += 0.25f;
                            acc += Shade(nx, ny, r2, tColor, tNormal, tRough, tMetal, tAO, K, F, V) * 0.25f;
                        }
                    // Background is blended in linear space, matching the linear shading, before
                    // the single gamma encode.
                    Vector3 bgLin = new Vector3(Lin(bg.r), Lin(bg.g), Lin(bg.b));
                    Vector3 lin = acc + bgLin * (1f - cover);
                    px[y * n + x] = new Color(Gam(lin.x), Gam(lin.y), Gam(lin.z), 1f);
                }
            }
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.SetPixels32(px);
            t.Apply(false, false);
            t.name = "mpbr_preview";
            return t;
        }

        /// <summary>Shade one point on the sphere. Returns linear RGB: GGX/Smith, Schlick F0 0.04,
        /// roughness clamped at 0.04, a diffuse environment washing every texel.</summary>
        static Vector3 Shade(float nx, float ny, float r2,
            Texture2D color, Texture2D normal, Texture2D rough, Texture2D metal, Texture2D ao,
            Vector3 K, Vector3 F, Vector3 V)
        {
            float nz = Mathf.Sqrt(Mathf.Max(0f, 1f - r2));
            Vector3 N = new Vector3(nx, ny, nz);                        // base normal, sphere-outward
            // spherical projection from the outward direction
            float u = Mathf.Atan2(nx, nz) / Mathf.PI * 0.5f * tilesAcross * 2f + 0.5f;   // atan2 spans [-pi,pi] -> already covers all x sign
            // Asin gives [-pi/2,pi/2], so v spans tilesAcross/2 pole to pole; one tile around
            // covers half a tile vertically, keeping texels square.
            float v = Mathf.Asin(Mathf.Clamp(ny, -1f, 1f)) / Mathf.PI * tilesAcross + 0.5f;
            Color ca = color != null ? color.GetPixelBilinear(u, v) : new Color(0.75f, 0.75f, 0.75f);
            Vector3 albedo = new Vector3(Lin(ca.r), Lin(ca.g), Lin(ca.b));              // albedo is linear
            // Roughness floored at 0.04 stops the GGX lobe collapsing to a spike that the D term
            // would blow up.
            float rough01 = Mathf.Clamp(rough != null ? rough.GetPixelBilinear(u, v).r : 0.6f, 0.04f, 1f);
            float met = metal != null ? metal.GetPixelBilinear(u, v).r : 0f;
            float occ = ao != null ? ao.GetPixelBilinear(u, v).r : 1f;

            // Tangent-space normal into the sphere's basis: Ta along +u, Tn = cross(N, Ta), N outward.
            if (normal != null)
            {
                Color nc = normal.GetPixelBilinear(u, v);
                Vector3 ns = new Vector3(nc.r * 2f - 1f, nc.g * 2f - 1f, nc.b * 2f - 1f);
                Vector3 Ta = new Vector3(nz, 0f, -nx);
                // At the poles the tangent degenerates to zero length; any fixed fallback avoids a
                // NaN normal.
                if (Ta.sqrMagnitude < 1e-6f) Ta = Vector3.right;
                Ta.Normalize();                                         // tangent toward +u
                Vector3 Tn = Vector3.Cross(N, Ta).normalized;
                // The map's z is floored at 0.05 so an extreme or broken normal cannot point into
                // the surface.
                Vector3 wn = Ta * ns.x + Tn * ns.y + N * Mathf.Max(0.05f, ns.z);
                if (wn.sqrMagnitude > 1e-8f) N = wn.normalized;
            }
            // ndv is floored at 1e-3 to keep the Smith term and the specular divide finite at the
            // silhouette.
            float ndv = Mathf.Clamp(Vector3.Dot(N, V), 1e-3f, 1f);
            Vector3 f0 = Vector3.Lerp(new Vector3(0.04f, 0.04f, 0.04f), albedo, met);
            Vector3 diffAlb = albedo * (1f - met);

            Vector3 direct = Light(N, V, K, keyPower, diffAlb, f0, rough01, ndv)
                           + Light(N, V, F, fillPower, diffAlb, f0, rough01, ndv);

            // image-based light: a bright sky, a mid horizon, a dark floor - so a metal has
            // something to be metallic about even from a dead-on viewpoint.
            float envMix = (envSky + envHorizon * 2f + envFloor) * 0.25f;   // vertical mean
            Vector3 diffEnv = diffAlb * (Env(N.y) * 0.6f + envMix * 0.4f) * envDiffuse;
            float refS = Mathf.Lerp(Env(Vector3.Reflect(-V, N).y), envMix, rough01 * rough01);
            float fres = Mathf.Pow(1f - ndv, 5f);
            // F90 falls with roughness, so rough surfaces lose most of the grazing environment
            // sheen.
            Vector3 F90 = new Vector3(Mathf.Max(1f - rough01, f0.x), Mathf.Max(1f - rough01, f0.y), Mathf.Max(1f - rough01, f0.z));
            Vector3 specEnv = (f0 + Vector3.Scale(F90 - f0, new Vector3(fres, fres, fres))) * refS;

            // The map's own occlusion shades both terms (the specular at half strength: a crevice
            // loses both its fill and its shine). ao 1 = lit = unchanged.
            float aoMix = Mathf.Lerp(1f, occ, 0.5f);
            Vector3 total = (direct + diffEnv) * occ + specEnv * aoMix;
            total *= exposure;
            // No Reinhard: only a soft shoulder, so a bright highlight rolls over instead of
            // flat-clipping.
            return new Vector3(Shoulder(total.x), Shoulder(total.y), Shoulder(total.z));
        }

        /// <summary>Cook-Torrance GGX, one directional light.</summary>
        static Vector3 Light(Vector3 N, Vector3 V, Vector3 L, float power, Vector3 diffAlb, Vector3 f0, float rough01, float ndv)
        {
            float ndl = Vector3.Dot(N, L);
            if (ndl <= 0f) return Vector3.zero;
            Vector3 H = (L + V).normalized;
            float ndh = Mathf.Max(0f, Vector3.Dot(N, H));
            float vdh = Mathf.Max(0f, Vector3.Dot(V, H));

            // Roughness is squared to alpha (perceptual to GGX); k = alpha/2 is the Smith-Schlick
            // form.
            float a = rough01 * rough01, a2 = a * a;
            float dden = ndh * ndh * (a2 - 1f) + 1f;
            float D = a2 / (Mathf.PI * dden * dden);
            float kk = a * 0.5f;
            float G = (ndl / (ndl * (1f - kk) + kk)) * (ndv / (ndv * (1f - kk) + kk));
            float fres = Mathf.Pow(1f - vdh, 5f);
            // The 0.0001 keeps the divide finite and the cap of 30 stops a near-mirror highlight
            // from saturating the whole sphere.
            Vector3 specBRDF = (f0 + (Vector3.one - f0) * fres) * Mathf.Min(D * G / (4f * ndl * ndv + 0.0001f), 30f);
            // Diffuse is albedo/pi and specular the full BRDF; multiplying by pi then dividing
            // keeps both scaled by ndl*power.
            return (diffAlb + specBRDF * Mathf.PI) * (ndl * power / Mathf.PI);
        }

        /// <summary>Sky/horizon/floor blend on vertical direction. sqrt shapes it so most of the
        /// sphere sees the horizon and only the poles see each pure tone.</summary>
        static float Env(float dy)
        {
            if (dy >= 0f) return Mathf.Lerp(envHorizon, envSky, Mathf.Sqrt(dy));
            return Mathf.Lerp(envHorizon, envFloor, Mathf.Sqrt(-dy));
        }

        // Soft tonemap: identity below the knee; above it the shoulder rolls over toward 1 instead
        // of clipping dead, so an over-exposed or specular-hot point shows structure rather than
        // flat white.
        static float Shoulder(float c)
        {
            const float knee = 0.8f;
            if (c <= knee) return Mathf.Max(0f, c);
            float e = c - knee, range = 1f - knee;
            // Worked: c 1.0 gives e 0.2, 0.8 + 0.2*(0.2/0.4) = 0.9; the result only approaches 1
            // as c grows.
            return knee + range * (e / (e + range)); // smooth into 1.0
        }
        /// <summary>
        /// A plain 2.2 power stands in for the sRGB curve in both directions, so Lin and Gam invert
        /// each other exactly.
        /// </summary>
        static float Lin(float c) { return Mathf.Pow(Mathf.Clamp01(c), 2.2f); }
        static float Gam(float c) { return Mathf.Pow(Mathf.Clamp01(c), 1f / 2.2f); }
    }
}
