using UnityEngine;

namespace JalnoNor.Roller
{
    /// <summary>
    /// The part of the image that goes round the roller, as a rectangle in normalized image
    /// coordinates (RollerSettings.cropCx/cropCy/cropScale).
    ///
    /// Pure functions: the dragging in RollerWindow and the mesh build both use them, so the
    /// preview is exactly what is made.
    /// </summary>
    public static class RollerCrop
    {
        /// <summary>The smallest zoom, as a fraction of the biggest rectangle the image gives.</summary>
        public const float MinScale = 0.05f;

        /// <summary>width / height the rectangle keeps: the roller's length over its
        /// circumference.</summary>
        public static float Aspect(float lengthMm, float diameterMm)
        {
            // Both values are floored at 0.001 so a zero length or diameter cannot give zero or
            // infinity. For example 100 mm long and 30 mm across gives 100 / 94.25 = 1.06.
            return Mathf.Max(0.001f, lengthMm) / Mathf.Max(0.001f, Mathf.PI * diameterMm);
        }

        /// <summary>
        /// The biggest rectangle with this aspect that fits the image, normalized by the
        /// image's width and height.
        /// </summary>
        public static void MaxSize(int imgW, int imgH, float aspect, out float mw, out float mh)
        {
            // Sizes are floored at 1 so an empty image does not divide by zero.
            float w = Mathf.Max(1, imgW);
            float h = Mathf.Max(1, imgH);
            // The width is capped by the image width or by the height times the aspect. For
            // example a 2000x1000 image at aspect 1 gives W = 1000, so mw = 0.5 and mh = 1.
            float W = Mathf.Min(w, h * aspect);
            mw = W / w;
            mh = (W / aspect) / h;
        }

        /// <summary>The rectangle's size for this scale, and its corner for this centre, kept
        /// inside the image.</summary>
        public static void Rect(int imgW, int imgH, float aspect, float cx, float cy, float scale,
                                out float x0, out float y0, out float w, out float h)
        {
            MaxSize(imgW, imgH, aspect, out float mw, out float mh);
            // The scale is held in MinScale..1, so the rectangle is never larger than MaxSize and
            // its corner clamp range 0..1-w is never negative.
            float s = Mathf.Clamp(scale, MinScale, 1f);
            w = mw * s;
            h = mh * s;
            x0 = Mathf.Clamp(cx - w * 0.5f, 0f, 1f - w);
            y0 = Mathf.Clamp(cy - h * 0.5f, 0f, 1f - h);
        }

        /// <summary>Keeps an area inside the image; the centre moves only as far as it must to
        /// put the rectangle back inside.</summary>
        public static void Clamp(int imgW, int imgH, float aspect, ref float cx, ref float cy, ref float scale)
        {
            scale = Mathf.Clamp(scale, MinScale, 1f);
            Rect(imgW, imgH, aspect, cx, cy, scale, out float x0, out float y0, out float w, out float h);
            // The centre is rebuilt from the clamped corner, so it moves only as far as the clamp
            // needed.
            cx = x0 + w * 0.5f;
            cy = y0 + h * 0.5f;
        }

        /// <summary>
        /// Length and diameter at which the whole image goes once round: the length is kept
        /// within its limits and the diameter follows it; if the diameter leaves its limits it
        /// is clamped and the length follows instead.
        /// </summary>
        public static void Fit(int imgW, int imgH,
                               float lengthMinMm, float lengthMaxMm,
                               float diameterMinMm, float diameterMaxMm,
                               ref float lengthMm, ref float diameterMm)
        {
            float aspect = (float)Mathf.Max(1, imgW) / Mathf.Max(1, imgH);
            float length = Mathf.Clamp(lengthMm, lengthMinMm, lengthMaxMm);
            // The circumference must equal length divided by the image aspect, so diameter =
            // length / (pi * aspect). For example 100 mm length with a 2:1 image gives 15.9 mm.
            float diameter = length / (Mathf.PI * aspect);
            if (diameter < diameterMinMm || diameter > diameterMaxMm)
            {
                diameter = Mathf.Clamp(diameter, diameterMinMm, diameterMaxMm);
                // When the diameter hits a limit the length is remade from it, and may itself be
                // clamped, so the fit can end up only approximate.
                length = Mathf.Clamp(Mathf.PI * diameter * aspect, lengthMinMm, lengthMaxMm);
            }
            lengthMm = length;
            diameterMm = diameter;
        }
    }
}
