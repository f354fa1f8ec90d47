using UnityEngine;
using UnityEngine.Rendering;

namespace JalnoNor.SpherePainter
{
    /// <summary>The toolbox for a panoramic image painted onto a sphere.
    ///
    /// Mirror and Blur build a NEW layer: Mirror copies the pixels from the far side of the seam onto
    /// this side flipped, Blur averages across it. Overlap stretches the selected layer so that its
    /// ends reach past the seam. Rotate turns the panorama by whole pixels.
    ///
    ///  - They work on the SELECTED layer: you paint it first, then press the button. New layers
    ///    respect the PaintMask: the masked texels are put back before the layer is added.
    ///
    ///  - Overlap and Rotate are undoable as one step each.</summary>
    public class PanoramaSeamTools : MonoBehaviour
    {
        public SphericalPainterController spherical;
        public LayerManager        layerManager;
        public PaintEngine         paintEngine;
        public StatusBarController statusBar;

        public const string MirrorLayerName = "Mirrored Seam";
        public const string BlurLayerName   = "Blurred Seam";

        public const int SeamWidthMin = 4, SeamWidthMax = 512;
        public const int BlurRadiusMin = 1, BlurRadiusMax = 64;
        public const int OverlapMin = 2, OverlapMax = 400;

        public int seamWidth = 64;
        public int blurRadius = 12;
        public int overlapPixels = 20;
        public float rotateDegrees = 90f;

        public int lastMaskedTexels;
        public int lastRemainingTexels;
        public string lastReport = "";

        public bool IsReady()
        {
            return spherical != null && spherical.IsSphericalLoaded() &&
                   layerManager != null && paintEngine != null &&
                   layerManager.GetSubmeshLayerCount(0) > 0;
        }

        /// <summary>The canvas every operation works on.</summary>
        public Vector2Int CanvasSize()
        {
            if (paintEngine == null) return Vector2Int.zero;
            return paintEngine.GetSubmeshResolution(0);
        }

        public int RotateShiftPixels()
        {
            var res = CanvasSize();
            if (res.x <= 0) return 0;
            // Degrees become a whole-pixel shift along the width: 90 degrees on a 4096 px canvas
            // is 1024 px.
            return Mathf.RoundToInt(rotateDegrees / 360f * res.x);
        }

        /// <summary>Whether a layer has no opaque texel. This reads back the whole layer, so call it
        /// button by button, never per texel.</summary>
        public bool IsLayerEmpty(int index)
        {
            // A negative index, or a layer with no texture, counts as empty.
            var rt = index >= 0 ? layerManager.GetSubmeshLayerRenderTexture(0, index) : null;
            if (rt == null) return true;
            var pixels = layerManager.ReadLayerTexture(index, 0, rt.width, rt.height);
            if (pixels == null) return true;
            var px = pixels.GetPixels32();
            // The readback texture is destroyed here, right after its pixels are copied out.
            Destroy(pixels);
            return !AnyAlpha(px);
        }

        /// <summary>Whether a layer is empty, asking TileHistory where it can answer and falling back
        /// to the full readback otherwise.</summary>
        public bool LooksEmpty(int index)
        {
            var rt = index >= 0 ? layerManager.GetSubmeshLayerRenderTexture(0, index) : null;
            if (rt == null) return true;
            // The exact test avoids a full readback when the device supports it.
            if (ExactEmptyTestAvailable()) return TileHistory.Instance.IsTextureEmpty(rt);
            return IsLayerEmpty(index);
        }

        /// <summary>Whether TileHistory can test a texture for emptiness on this device.</summary>
        public bool ExactEmptyTestAvailable()
        {
            var hist = TileHistory.Instance;
            if (hist == null) return false;
            hist.EnsureProbed();
            return hist.supported;
        }

        static bool AnyAlpha(Color32[] px)
        {
            for (int i = 0; i < px.Length; i++)
                if (px[i].a != 0) return true;
            return false;
        }

        /// <summary>Reports that there is nothing to work on when the layer is empty.</summary>
        bool RefuseEmpty(int index, string verb)
        {
            // Does a full readback, so it costs the same as IsLayerEmpty.
            if (!IsLayerEmpty(index)) return false;
            Report($"\"{layerManager.GetLayerName(index)}\" is empty, so there is nothing to {verb}. " +
                   "Select the layer with the photo (the bottom one in Layers) and press again.", true);
            return true;
        }

        bool Refuse()
        {
            if (IsReady()) return false;
            Report("Open a panorama first (Starters > Panorama).", true);
            return true;
        }

        // ---------------------------------------------------------------- Mirror / Blur

        public void MirrorSeam()
        {
            if (Refuse()) return;

            if (!ReadActiveLayer(out int w, out int h, out string source, out var px))
            {
                Report("Could not read the selected layer.", true);
                return;
            }

            if (!AnyAlpha(px))
            {
                RefuseEmpty(layerManager.GetActiveLayerIndex(), "mirror");
                return;
            }

            // The band is limited to half the width so the two sides never overlap: seamWidth 64
            // on a 100 px canvas stays 50.
            int n = Mathf.Clamp(seamWidth, 1, w / 2);
            // Texels outside the band stay fully transparent in the new layer.
            var result = new Color32[px.Length];

            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int d = 0; d < n; d++)
                {
                    // With n = 4, t runs 0.125, 0.375, 0.625, 0.875 across the band.
                    float t = (d + 0.5f) / n;                // 0 at the seam, 1 in the body
                    // At most half alpha, so at the seam the copy blends evenly with the original
                    // it sits on.
                    float keep = 0.5f * (1f - Smooth(t));     // half at the seam, fading to nothing

                    int left  = row + d;                      // body pixels at the seam
                    int right = row + (w - 1 - d);            // their counterparts on the far side

                    // Each side receives the other side's pixel at the same distance from its
                    // edge, which mirrors across the seam.
                    Color32 a = px[right]; a.a = (byte)Mathf.RoundToInt(keep * a.a); result[left]  = a;
                    Color32 b = px[left];  b.a = (byte)Mathf.RoundToInt(keep * b.a); result[right] = b;
                }
            }

            AddLayer(MirrorLayerName, result, w, h);
            Report($"Mirror Seam: new layer \"{MirrorLayerName}\" from \"{source}\", " +
                   $"{n} px each side of the seam.", false);
        }

        public void BlurSeam()
        {
            if (Refuse()) return;

            if (!ReadActiveLayer(out int w, out int h, out string source, out var px))
            {
                Report("Could not read the selected layer.", true);
                return;
            }

            if (!AnyAlpha(px))
            {
                RefuseEmpty(layerManager.GetActiveLayerIndex(), "blur");
                return;
            }

            // blurRadius is clamped to 1..64; a larger radius would widen the kernel.
            int n = Mathf.Clamp(seamWidth, 1, w / 2);
            int r = Mathf.Clamp(blurRadius, 1, BlurRadiusMax);

            var kernel = GaussianKernel(r);
            var result = new Color32[px.Length];

            for (int y = 0; y < h; y++)
            {
                int row = y * w;

                // The last n columns, then the first n: both sides of the seam.
                for (int d = 0; d < n * 2; d++)
                {
                    // d below n covers columns w-n..w-1, the rest covers 0..n-1, so each column is
                    // visited once per row.
                    int x = d < n ? w - n + d : d - n;
                    float t = d < n ? n - d - 0.5f : d - n + 0.5f;   // distance from the seam, in pixels
                    float fade = 1f - Smooth(t / n);                 // 1 at the seam, 0 at the body
                    if (fade <= 0f) continue;

                    float sr = 0, sg = 0, sb = 0, sa = 0;
                    for (int i = -r; i <= r; i++)
                    {
                        int sx = x + i;
                        // One wrap is enough because r is at most 64, but a canvas narrower than r
                        // would index out of range.
                        if (sx < 0) sx += w; else if (sx >= w) sx -= w;   // the panorama wraps

                        Color32 s = px[row + sx];
                        // Weights are scaled by alpha so transparent texels add no colour; sa is
                        // then their total weight.
                        float wgt = kernel[i + r] * s.a;

                        sr += s.r * wgt; sg += s.g * wgt; sb += s.b * wgt; sa += wgt;
                    }

                    // A window with no opaque texel leaves this texel transparent rather than
                    // dividing by zero.
                    if (sa <= 0f) continue;

                    result[row + x] = new Color32(
                        (byte)Mathf.Clamp(Mathf.RoundToInt(sr / sa), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(sg / sa), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(sb / sa), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(fade * sa), 0, 255));
                }
            }

            AddLayer(BlurLayerName, result, w, h);
            Report($"Blur Seam: new layer \"{BlurLayerName}\" from \"{source}\", radius {r} px, " +
                   $"fading out {n} px each side of the seam.", false);
        }

        // ---------------------------------------------------------------- Overlap

        public void OverlapSeam()
        {
            if (Refuse()) return;

            var res = CanvasSize();
            // Capped at a quarter of the width as well as OverlapMax: on a 1000 px canvas at most
            // 250.
            int ov = Mathf.Clamp(overlapPixels, OverlapMin, Mathf.Min(OverlapMax, res.x / 4));

            int active = layerManager.GetActiveLayerIndex();
            if (RefuseEmpty(active, "stretch")) return;

            // The UVs sample a window ov pixels narrower, centred, so the image stretches and each
            // end overruns by ov/2 px; Clamp stops texels wrapping in from the far side.
            if (!RemapLayer(active, new Vector2((float)(res.x - ov) / res.x, 1f), new Vector2(0.5f * ov / res.x, 0f),
                            wrap: false, point: false))
            {
                Report("Overlap Seam: no selected layer to stretch.", true);
                return;
            }

            Report($"Overlap Seam: \"{layerManager.GetLayerName(active)}\" stretched {ov} px wide " +
                   $"({ov / 2} px past each end).", false);
        }

        // ---------------------------------------------------------------- Rotate

        public void Rotate()
        {
            if (Refuse()) return;

            var res = CanvasSize();
            // The modulo and the add below put the shift in 0..width-1, so -90 degrees shifts as
            // far as +270.
            int shift = RotateShiftPixels() % res.x;
            if (shift < 0) shift += res.x;

            if (shift == 0)
            {
                Report($"Rotate: {rotateDegrees:0} degrees is a whole turn - nothing to do.", false);
                return;
            }

            int active = layerManager.GetActiveLayerIndex();
            if (RefuseEmpty(active, "turn")) return;

            // Repeat wraps the columns round, and Point sampling with a whole-pixel offset moves
            // texels without blending them.
            if (!RemapLayer(active, Vector2.one, new Vector2((float)shift / res.x, 0f), wrap: true, point: true))
            {
                Report($"Rotate: no selected layer to turn.", true);
                return;
            }

            Report($"Rotate: \"{layerManager.GetLayerName(active)}\" turned " +
                   $"{rotateDegrees:0.#} degrees ({shift} px, exact).", false);
        }

        public void DuplicateActiveLayer()
        {
            if (Refuse()) return;

            int i = layerManager.GetActiveLayerIndex();
            if (i < 0) { Report("No active layer to duplicate.", true); return; }

            string name = layerManager.GetLayerName(i);
            if (RefuseEmpty(i, "duplicate")) return;

            layerManager.DuplicateLayer(i);
            Report($"Duplicated \"{name}\".", false);
        }

        // ---------------------------------------------------------------- plumbing

        /// <summary>Reads the selected layer at its own size, and says which layer it read, so that
        /// every report can name what it acted on. False when there is no selected layer or it cannot
        /// be read.</summary>
        bool ReadActiveLayer(out int w, out int h, out string source, out Color32[] pixels)
        {
            w = h = 0;
            pixels = null;
            source = "";

            int i = layerManager.GetActiveLayerIndex();
            if (i < 0) return false;

            var rt = layerManager.GetSubmeshLayerRenderTexture(0, i);
            if (rt == null) return false;
            source = layerManager.GetLayerName(i);

            // At rt.width x rt.height rather than CanvasSize(): ReadLayerTexture renders the layer
            // into a texture of the arguments' size.
            var read = layerManager.ReadLayerTexture(i, 0, rt.width, rt.height);
            if (read == null) return false;

            w = read.width;
            h = read.height;
            pixels = read.GetPixels32();
            Destroy(read);
            return true;
        }

        void AddLayer(string name, Color32[] pixels, int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.ARGB32, false);
            // Point and Clamp keep the layer's texels unfiltered and unwrapped.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode   = TextureWrapMode.Clamp;
            tex.SetPixels32(pixels);
            tex.Apply(false);

            // Before the layer is added, so the protected texels are never painted onto at all.
            MaskNewLayerImage(tex);

            layerManager.AddImageLayerUndoable(name, tex, false);
            Destroy(tex);
        }

        /// <summary>Puts back what the PaintMask protects on an image that is about to become a new
        /// layer: the protected texels take the (empty) layer's own pixels. Counts how many texels
        /// the mask changed and how many opaque texels remain.</summary>
        public void MaskNewLayerImage(Texture2D tex)
        {
            lastMaskedTexels  = 0;
            // -1 means no mask ran and nothing was counted.
            lastRemainingTexels = -1;
            var mask = layerManager != null ? layerManager.paintMask : null;
            if (mask == null || !mask.HasAnyMask || tex == null) return;

            // The temporaries match the texture's colour space so a blit through them does not
            // shift its colours.
            var readWrite = tex.isDataSRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear;
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, readWrite);
            var before = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, readWrite);
            Graphics.Blit(tex, rt);

            // The layer before the image went in is empty.
            var active = RenderTexture.active;
            // Cleared to transparent black: the mask restores protected texels from this empty
            // layer, which clears them.
            RenderTexture.active = before;
            GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));
            RenderTexture.active = active;

            mask.RestoreMaskedLayerByIndex(0, before, rt);

            // Read before ReadPixels overwrites the texture, so it can be compared with the masked
            // result.
            var proc = tex.GetPixels32();
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            tex.Apply(false);
            RenderTexture.active = active;
            RenderTexture.ReleaseTemporary(rt);
            RenderTexture.ReleaseTemporary(before);

            var final = tex.GetPixels32();
            lastRemainingTexels = 0;
            for (int i = 0; i < proc.Length && i < final.Length; i++)
            {
                // Only alpha changes are counted as masked texels.
                if (proc[i].a != final[i].a) lastMaskedTexels++;
                if (final[i].a != 0) lastRemainingTexels++;
            }
        }

        /// <summary>Replaces a layer's contents by sampling it through a UV transform.</summary>
        public bool RemapLayer(int index, Vector2 scale, Vector2 offset, bool wrap, bool point)
        {
            if (index < 0) return false;

            var rt = layerManager.GetSubmeshLayerRenderTexture(0, index);
            if (rt == null) return false;

            // Temporaries share the layer's size and format but carry no depth or mips.
            var desc = rt.descriptor;
            desc.depthBufferBits = 0;
            desc.useMipMap = false;
            desc.autoGenerateMips = false;

            var src = RenderTexture.GetTemporary(desc);
            var dst = RenderTexture.GetTemporary(desc);

            // One undo step for the whole remap.
            paintEngine.BeginUndoGroup(true);
            try
            {
                // The first blit copies texel for texel; the filter and wrap asked for only apply
                // on the second blit.
                src.filterMode = FilterMode.Point;            // copy exactly; no resampling yet
                src.wrapMode   = TextureWrapMode.Clamp;
                Graphics.Blit(rt, src);

                src.wrapMode   = wrap ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                src.filterMode = point ? FilterMode.Point : FilterMode.Bilinear;

                Graphics.Blit(src, dst, scale, offset);

                dst.filterMode = FilterMode.Point;
                layerManager.OverwriteLayerWithImage(index, dst, 0, false);
            }
            finally
            {
                // The undo group is closed and the temporaries freed even if the overwrite throws.
                paintEngine.EndUndoGroup(true);
                RenderTexture.ReleaseTemporary(src);
                RenderTexture.ReleaseTemporary(dst);
            }
            return true;
        }

        // The seam fade is smoothstep: t*t*(3 - 2t).
        static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        static float[] GaussianKernel(int r)
        {
            // Sigma is half the radius, but never under 0.5 so that r = 1 still spreads.
            float sigma = Mathf.Max(0.5f, r / 2f);
            var k = new float[r * 2 + 1];
            float sum = 0f;
            for (int i = -r; i <= r; i++)
            {
                float v = Mathf.Exp(-(i * i) / (2f * sigma * sigma));
                k[i + r] = v;
                sum += v;
            }
            // Normalized to sum to 1, although BlurSeam divides by sa anyway.
            for (int i = 0; i < k.Length; i++) k[i] /= sum;
            return k;
        }

        void Report(string message, bool warning)
        {
            lastReport = message;
            if (warning) Debug.LogWarning("[PanoramaSeamTools] " + message);
            else         Debug.Log("[PanoramaSeamTools] " + message);

            if (statusBar != null) statusBar.SetStatus(message);
        }
    }
}
