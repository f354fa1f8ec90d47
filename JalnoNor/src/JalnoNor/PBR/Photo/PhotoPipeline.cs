// The photo-to-PBR pipeline: prepare the photo, then make every map from it.
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Prepare straightens, denoises and (when asked) makes the photo tile; it returns the image
    /// every map is made from plus the settings for the run (a copy, so the caller's are never
    /// changed). RunPrepared makes the matte, height, normal, AO, roughness, metallic and albedo.
    /// A depth model's map, when wanted, goes into runParams.depthMap between the two.
    /// </summary>
    public static class PhotoPipeline
    {
        public static PhotoImageRGBA Prepare(PhotoImageRGBA src, PhotoParams parameters, out PhotoParams runParams)
        {
            // The caller's settings are cloned so the run may change its copy freely. A null
            // argument starts from the app defaults instead.
            runParams = parameters != null ? parameters.Clone() : PhotoParams.AppDefault();
            // Must run before any section is read below, because a preset may have left whole
            // sections null.
            Fill(runParams);
            // runParams is already set when src is null, so a caller still gets filled-in settings
            // back.
            if (src == null) return null;
            PhotoGlobalParams g = runParams.global;
            // Straightening comes first, so that denoising and seam work act on the corrected
            // image.
            PhotoImageRGBA img = PhotoPerspective.Warp(src, runParams.perspective.corners);
            // True for both "wrap" and "make", so the blur treats the photo as tiling in either
            // case.
            bool wrap = IsTiling(runParams);
            // A zero radius or a zero amount skips denoising entirely.
            if (g.preBlur > 0f && g.preBlurAmount > 0f)
            {
                // Half the setting is passed to the blur, so a Denoise Radius of 8 gives 4.
                PhotoImageRGBA soft = PhotoBlur.Gaussian(img, g.preBlur * 0.5f, wrap);
                // Amounts above 1 act as 1. For example, k = 0.25 with pixel 0.8 and blurred value
                // 0.4 gives 0.8 + (0.4 - 0.8) * 0.25 = 0.7.
                float k = Math.Min(1f, g.preBlurAmount);
                PhotoImageRGBA mixed = new PhotoImageRGBA(img.w, img.h);
                // Mixes all four channels of each pixel, alpha included.
                for (int i = 0; i < mixed.data.Length; i++) mixed.data[i] = img.data[i] + (soft.data[i] - img.data[i]) * k;
                img = mixed;
            }
            // An exact string compare: "wrap" only marks the photo as tiling and never changes
            // pixels here.
            if (g.seamless == "make")
            {
                // The pre-blend image is kept so that MatchMean can bring the seamless result back
                // to its overall exposure.
                PhotoImageRGBA before = img;
                // Flatten is handed to MakeSeamless in this branch, so the separate Flatten below
                // runs only when no seams are made.
                img = PhotoSeamless.MakeSeamless(img, g.feather, g.flatten);
                img = PhotoExposureMatch.MatchMean(img, before);
            }
            else if (g.flatten)
            {
                img = PhotoSeamless.Flatten(img);
            }
            return img;
        }

        public static PhotoMapSet RunPrepared(PhotoImageRGBA img, PhotoParams p)
        {
            if (img == null) return null;
            // Unlike Prepare, this fills the caller's own object in place, so sections that were
            // missing are added to p itself.
            if (p == null) p = PhotoParams.AppDefault();
            Fill(p);
            bool wrap = IsTiling(p);
            PhotoMapSet set = new PhotoMapSet();
            // No cut-out is made for a tiling photo. A null matte also leaves the albedo's alpha
            // untouched below.
            set.subjectMatte = wrap ? null : PhotoMatte.SubjectMatte(img, p.matte);
            // A stored depth map is used only in "model" mode; in any other mode height comes from
            // the photo alone.
            PhotoImageGray depth = p.depth.mode == "model" ? p.depthMap : null;
            if (depth != null && p.depth.amount < 1f)
            {
                // Cloned before scaling so the map kept in the settings stays unchanged. An amount
                // of 0.5 turns 0.8 into 0.4, and a negative amount scales to 0.
                depth = depth.Clone();
                for (int i = 0; i < depth.data.Length; i++) depth.data[i] *= Math.Max(0f, p.depth.amount);
            }
            // Height must be made first, because the normal and AO maps are both made from it.
            set.height = PhotoHeight.GenerateHeight(img, p.height, depth, set.subjectMatte, wrap);
            set.height.wrap = wrap;
            set.normal = PhotoNormal.GenerateNormal(set.height, p.normal);
            set.ao = PhotoAO.GenerateAO(set.height, p.ao);
            set.roughness = PhotoRoughness.GenerateRoughness(img, p.roughness);
            set.metallic = new PhotoImageGray(img.w, img.h) { wrap = wrap };
            // The single Metallic value is clamped to 0..1 and written to every pixel; for
            // example, 1.3 is stored as 1.
            for (int i = 0; i < set.metallic.data.Length; i++) set.metallic.data[i] = Math.Max(0f, Math.Min(1f, p.output.metallic));
            // Only "delit" delights. Every other mode copies the image, so the alpha multiply
            // below never writes into img.
            set.albedo = p.output.mode == "delit" ? Delight(img, p.output.delightRadius, wrap) : Copy(img);
            if (set.subjectMatte != null)
            {
                // Matte pixel i belongs to RGBA pixel i, whose alpha sits at i * 4 + 3. The matte
                // therefore has to match the image's size.
                for (int i = 0; i < set.subjectMatte.data.Length; i++) set.albedo.data[i * 4 + 3] *= set.subjectMatte.data[i];
            }
            return set;
        }

        public static bool IsTiling(PhotoParams p)
        {
            // Null settings, or a null global section, count as not tiling.
            return p != null && p.global != null && (p.global.seamless == "wrap" || p.global.seamless == "make");
        }

        /// <summary>Divides out broad shading: each pixel over its blurred luminance, times the mean luminance.</summary>
        public static PhotoImageRGBA Delight(PhotoImageRGBA img, float radius, bool wrap)
        {
            PhotoImageGray lum = PhotoImageOps.Luminance(img);
            lum.wrap = wrap;
            double mean = 0;
            for (int i = 0; i < lum.data.Length; i++) mean += lum.data[i];
            // Max(1, ...) stops an empty image from dividing by zero.
            mean /= Math.Max(1, lum.data.Length);
            // Radii below 1 are raised to 1.
            PhotoImageGray low = PhotoBlur.Gaussian(lum, Math.Max(1f, radius));
            PhotoImageRGBA o = new PhotoImageRGBA(img.w, img.h);
            for (int i = 0; i < lum.data.Length; i++)
            {
                // The gain is mean luminance over local blurred luminance, and local values below
                // 0.02 are raised to 0.02 to keep the gain bounded. With mean 0.5 and local 0.25,
                // k = 2, so a channel of 0.3 becomes 0.6 and a channel of 0.6 is capped at 1.
                float k = (float)mean / Math.Max(0.02f, low.data[i]);
                for (int c = 0; c < 3; c++) o.data[i * 4 + c] = Math.Min(1f, img.data[i * 4 + c] * k);
                // Alpha is passed through unchanged.
                o.data[i * 4 + 3] = img.data[i * 4 + 3];
            }
            return o;
        }

        private static PhotoImageRGBA Copy(PhotoImageRGBA img)
        {
            PhotoImageRGBA o = new PhotoImageRGBA(img.w, img.h);
            // A separate buffer, so later edits to the albedo leave the prepared image intact.
            Array.Copy(img.data, o.data, img.data.Length);
            return o;
        }

        /// <summary>Sections a preset file or caller left null get their defaults.</summary>
        private static void Fill(PhotoParams p)
        {
            // Only sections that are null are replaced; sections that already exist keep all their
            // values.
            if (p.global == null) p.global = new PhotoGlobalParams();
            if (p.output == null) p.output = new PhotoOutputParams();
            if (p.matte == null) p.matte = new PhotoMatteParams();
            if (p.depth == null) p.depth = new PhotoDepthParams();
            if (p.perspective == null) p.perspective = new PhotoPerspectiveParams();
            if (p.height == null) p.height = new PhotoHeightParams();
            if (p.normal == null) p.normal = new PhotoNormalParams();
            if (p.ao == null) p.ao = new PhotoAOParams();
            if (p.roughness == null) p.roughness = new PhotoRoughnessParams();
        }
    }
}
