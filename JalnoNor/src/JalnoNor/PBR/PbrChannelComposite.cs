/*
 * Produces one opaque PBR channel texture for a submesh index. It blends painted layers over that
 * submesh's base material value, or returns a uniform base texture, or returns null when there is
 * nothing to ship. Composite is the entry point. HasStack and HasBaseOverride decide which case
 * applies, using the wired layer manager and base material controller. For painted channels it
 * reads the layer result back, blends it per channel type using alpha as the mask, and resamples
 * the result to the requested size. Each texture returned is new, and the caller owns it.
 */
using System;
using UnityEngine;
using XDPaint;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Resolves one PBR map to an opaque, layout-matched texture: per painted
    /// channel we take the layer manager's result RT, remap alpha against the
    /// slider/field base (alpha=0 = all base), and resample to the submesh
    /// texture size. Unpainted channels return null.
    /// </summary>
    public class PbrChannelComposite : MonoBehaviour
    {
        public ChannelLayerManager channelLayerManager;
        public SubmeshBaseMaterialController baseMaterial;

        /// <summary>
        /// Only the layer manager is checked; a missing baseMaterial is tolerated, and defaults
        /// stand in for its values.
        /// </summary>
        public bool IsWired() => channelLayerManager != null;

        public BaseMaterialValues BaseFor(int positional)
        {
            var b = baseMaterial != null ? baseMaterial.PeekValues(positional) : null; // non-mutating read
            // Falls back to freshly constructed default values, so callers never see null.
            return b != null ? b : new BaseMaterialValues();
        }

        public float BaseScalar(int positional, PaintChannel ch)
        {
            var b = BaseFor(positional);
            switch (ch)
            {
                case PaintChannel.Metallic: return Mathf.Clamp01(b.metallic);
                case PaintChannel.Rough: return Mathf.Clamp01(b.rough);
                case PaintChannel.AO: return Mathf.Clamp01(b.ao);
                case PaintChannel.Height: return Mathf.Clamp01(b.height);
                default: return 0f;
            }
        }

        /// <summary>
        /// Flat value per channel: 0.5 for roughness and height, 1 (unoccluded) for AO, and 0 for
        /// everything else.
        /// </summary>
        public static float Neutral(PaintChannel ch)
        {
            switch (ch)
            {
                case PaintChannel.Rough: return 0.5f;
                case PaintChannel.AO: return 1f;
                case PaintChannel.Height: return 0.5f;
                default: return 0f;
            }
        }

        public bool HasStack(int positional, PaintChannel ch)
            => channelLayerManager != null && channelLayerManager.HasStack(positional, ch);

        /// <summary>Base differs from the default values for this channel.</summary>
        public bool HasBaseOverride(int positional, PaintChannel ch)
        {
            // Normal and albedo have no scalar base, so only painting can make them active.
            if (ch == PaintChannel.Normal || ch == PaintChannel.Albedo) return false;
            var b = baseMaterial != null ? baseMaterial.PeekValues(positional) : null; // non-mutating read
            if (b == null) return false;
            var n = new BaseMaterialValues();
            switch (ch)
            {
                // Defaults come from a new BaseMaterialValues, so a base equal to its default
                // (within Approximately) counts as untouched. Emissive falls through to false.
                case PaintChannel.Metallic: return !Mathf.Approximately(b.metallic, n.metallic);
                case PaintChannel.Rough: return !Mathf.Approximately(b.rough, n.rough);
                case PaintChannel.AO: return !Mathf.Approximately(b.ao, n.ao);
                case PaintChannel.Height: return !Mathf.Approximately(b.height, n.height);
                default: return false;
            }
        }

        public bool HasPainted(int positional, PaintChannel ch)
            => HasStack(positional, ch) || HasBaseOverride(positional, ch);

        /// <summary>Resolved result texture, or null if that channel is unpainted with no base override.</summary>
        public Texture2D Composite(int positional, PaintChannel ch, int width, int height)
        {
            if (ch == PaintChannel.Albedo) return null;
            // Guard against zero or negative sizes.
            width = Mathf.Max(1, width); height = Mathf.Max(1, height);

            // Three outcomes: a layer stack is blended below, a base override alone yields a
            // uniform texture, and neither yields null.
            if (!HasStack(positional, ch))
            {
                // Untouched channel, but a set base (slider/field/preset) must
                // still ship: emit its uniform value. Everything else stays dormant.
                if (!HasBaseOverride(positional, ch)) return null;
                return PBRMapGen.SolidGray(width, height, BaseScalar(positional, ch));
            }

            var manager = channelLayerManager.ManagerFor(positional, ch);
            if (manager == null || !manager.Initialized) return null;
            // This readback is destroyed once resolved, since only outTex leaves the method.
            Texture2D raw = manager.GetResultTexture(true);
            if (raw == null) return null;

            RenderTexture rt = manager.GetResultRenderTexture();
            // Gamma-to-linear decoding happens only when the render texture stores sRGB and the
            // project is in linear colour space; otherwise the bytes are used as they are.
            bool decodeSrgb = rt != null && rt.sRGB && QualitySettings.activeColorSpace == ColorSpace.Linear;

            Texture2D outTex;
            if (ch == PaintChannel.Normal) outTex = ResolveNormal(raw, decodeSrgb);
            else if (ch == PaintChannel.Emissive) outTex = ResolveColor(raw, Color.black, decodeSrgb);
            else outTex = ResolveScalar(raw, BaseScalar(positional, ch), decodeSrgb);
            UnityEngine.Object.Destroy(raw);

            // The resize runs only when the layer result size differs from the submesh texture;
            // the unscaled copy is then destroyed.
            if (outTex.width != width || outTex.height != height)
            {
                Texture2D rs = Resample(outTex, width, height);
                UnityEngine.Object.Destroy(outTex);
                outTex = rs;
            }
            outTex.name = "PBR_" + ch.ToString();
            return outTex;
        }

        public static Texture2D ResolveScalar(Texture2D raw, float baseValue, bool decodeSrgb)
        {
            Color32[] p = raw.GetPixels32();
            float b = Mathf.Clamp01(baseValue);
            for (int i = 0; i < p.Length; i++)
            {
                float mask = p[i].a / 255f;
                float ink = p[i].r / 255f; // grayscale: ink in r
                if (decodeSrgb) ink = Mathf.GammaToLinearSpace(ink);
                // Alpha is the paint coverage. With base 0.5, ink 1 and alpha 51 (0.2), v is 0.6,
                // which gives byte 153. Both ends lie in 0..1, so no clamp is needed.
                float v = Mathf.Lerp(b, ink, mask);
                byte g = (byte)Mathf.RoundToInt(v * 255f);
                p[i] = new Color32(g, g, g, 255);
            }
            var tex = new Texture2D(raw.width, raw.height, TextureFormat.RGBA32, false, true); // linear data
            tex.SetPixels32(p);
            tex.Apply(false);
            return tex;
        }

        public static Texture2D ResolveColor(Texture2D raw, Color baseColor, bool decodeSrgb)
        {
            Color32[] p = raw.GetPixels32();
            for (int i = 0; i < p.Length; i++)
            {
                float mask = p[i].a / 255f;
                Color ink = p[i];
                // Same alpha blend as ResolveScalar, but per RGB channel toward baseColor, which
                // Composite passes as black for emissive.
                if (decodeSrgb) ink = ink.linear;
                float r = Mathf.Lerp(baseColor.r, ink.r, mask);
                float g = Mathf.Lerp(baseColor.g, ink.g, mask);
                float b = Mathf.Lerp(baseColor.b, ink.b, mask);
                p[i] = new Color32(
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(r) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(g) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(b) * 255f), 255);
            }
            var tex = new Texture2D(raw.width, raw.height, TextureFormat.RGBA32, false, true);
            tex.SetPixels32(p);
            tex.Apply(false);
            return tex;
        }

        public static Texture2D ResolveNormal(Texture2D raw, bool decodeSrgb)
        {
            Color32[] p = raw.GetPixels32();
            for (int i = 0; i < p.Length; i++)
            {
                float mask = p[i].a / 255f;
                Color c = p[i];
                if (decodeSrgb) c = c.linear;
                // Unpacks 0..1 bytes into a -1..1 tangent vector.
                Vector3 tn = new Vector3(c.r * 2f - 1f, c.g * 2f - 1f, c.b * 2f - 1f);
                // alpha=0 is all-base = flat up (0,0,1).
                Vector3 mixed = Vector3.Lerp(new Vector3(0f, 0f, 1f), tn, mask);
                // Opposing vectors can cancel: (0, 0, -1) at alpha 0.5 blends to zero length and
                // is replaced by flat up before normalizing.
                if (mixed.sqrMagnitude < 1e-8f) mixed = new Vector3(0f, 0f, 1f);
                mixed.Normalize();
                // Flat up re-encodes as (128, 128, 255).
                p[i] = new Color32(Enc(mixed.x), Enc(mixed.y), Enc(mixed.z), 255);
            }
            var tex = new Texture2D(raw.width, raw.height, TextureFormat.RGBA32, false, true);
            tex.SetPixels32(p);
            tex.Apply(false);
            return tex;
        }

        /// <summary>
        /// Like the generator's encoding, but it clamps before scaling.
        /// </summary>
        static byte Enc(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v * 0.5f + 0.5f) * 255f);

        static Texture2D Resample(Texture2D src, int w, int h)
        {
            Color32[] s = src.GetPixels32();
            Color32[] d = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // Nearest-neighbour lookup with integer division. Scaling 4 pixels up to 8 maps x
                // = 5 to source column 5 * 4 / 8 = 2.
                int sy = Mathf.Clamp(y * src.height / h, 0, src.height - 1);
                for (int x = 0; x < w; x++)
                {
                    int sx = Mathf.Clamp(x * src.width / w, 0, src.width - 1);
                    d[y * w + x] = s[sy * src.width + sx];
                }
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
            tex.SetPixels32(d);
            tex.Apply(false);
            return tex;
        }
    }
}
