using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// WEAR preset authoring data for Speed Paint.
    /// A preset is NOT a material — it is a named bundle of per-channel
    /// write values for the painted channels, plus which channels the
    /// binary Wear button fans out to. The wear mode PAINTS raw writes.
    /// </summary>
    public class WearToolPreset
    {
        public string name = "Wear";
        public string description = "";

        // Write values per channel (the currently selected tool style).
        // Albedo takes the full colour; Metallic/Rough/AO/Height take the
        // "Value" scalars below.
        public Color albedo = Color.gray;
        public float metallic = 1.0f;
        public float rough = 0.25f;
        public float ao = 1.0f;
        public float height = 0.5f;

        // The Wear button's channel fan-out. Albedo is never fanned out.
        public bool writeAlbedo = false;
        public bool writeMetallic = false;
        public bool writeRough = false;
        public bool writeNormal = false;
        public bool writeAO = false;
        public bool writeHeight = false;

        /// <summary>Reveal Metal starter preset: chip back to bare metal by
        /// writing the palette's metal albedo plainly plus rough 0.25 —
        /// metallic goes through its normal channel fan-out.</summary>
        public static WearToolPreset RevealMetal()
        {
            WearToolPreset p = new WearToolPreset();
            p.name = "Reveal Metal";
            p.description = "Chip through the paint to bare metal.";
            // Albedo stays off the fan-out. FanOutChannels never adds albedo anyway, so this
            // colour is only reached through ColorFor(Albedo).
            p.writeAlbedo = false; // spec list: metal albedo is written plainly
            p.writeMetallic = true;
            p.writeRough = true;
            p.albedo = new Color(0.56f, 0.57f, 0.58f, 1f); // silver metal-style default
            p.metallic = 1.0f;
            p.rough = 0.25f;
            return p;
        }

        public bool Writes(PaintChannel ch)
        {
            switch (ch)
            {
                case PaintChannel.Albedo:    return writeAlbedo;
                case PaintChannel.Metallic:  return writeMetallic;
                case PaintChannel.Rough:     return writeRough;
                case PaintChannel.Normal:    return writeNormal;
                case PaintChannel.AO:        return writeAO;
                case PaintChannel.Height:    return writeHeight;
                default:                     return false;
            }
        }

        /// <summary>The channels the binary Wear button fans one stroke out
        /// into — exactly the toggled-on non-albedo channels.</summary>
        public List<PaintChannel> FanOutChannels(List<PaintChannel> into)
        {
            if (into == null) into = new List<PaintChannel>();
            into.Clear();
            // Normal is listed first. Its write colour is the fixed flat normal from ColorFor, not
            // a preset value.
            if (writeNormal)   into.Add(PaintChannel.Normal);
            if (writeMetallic) into.Add(PaintChannel.Metallic);
            if (writeRough)    into.Add(PaintChannel.Rough);
            if (writeAO)       into.Add(PaintChannel.AO);
            if (writeHeight)   into.Add(PaintChannel.Height);
            return into;
        }

        /// <summary>The preset's scalar for a channel (clamped 01): the
        /// "Value" the four scalar sliders bind.</summary>
        public float ValueFor(PaintChannel ch)
        {
            switch (ch)
            {
                case PaintChannel.Metallic: return Mathf.Clamp01(metallic);
                case PaintChannel.Rough:    return Mathf.Clamp01(rough);
                case PaintChannel.AO:       return Mathf.Clamp01(ao);
                case PaintChannel.Height:   return Mathf.Clamp01(height);
                // Albedo, Normal and any other channel return 0; ColorFor handles Albedo and
                // Normal itself before calling this.
                default:                    return 0f; // Albedo: colour-typed
            }
        }

        /// <summary>The write colour for each channel (alpha forced 1 — the
        /// write is a colour to lerp, not a tint to multiply): the style
        /// colour for albedo, the Value for the four scalars, and the
        /// encoded flat normal (0.5, 0.5, 1) for the normal fan-out channel.
        /// Albedo is written plain, with no space conversion. The other
        /// channels go through ChannelWriteColor; callers pass
        /// compensateColorSpace = PaintEngine.ShouldCompensateColorSpace().</summary>
        public Color ColorFor(PaintChannel ch, bool compensateColorSpace)
        {
            if (ch == PaintChannel.Albedo)
            {
                Color c = albedo;
                // Albedo returns the style colour exactly as stored: no clamping and no gamma
                // conversion, unlike the other channels.
                c.a = 1f;
                return c;
            }
            if (ch == PaintChannel.Normal)
                return ChannelWriteColor(0.5f, 0.5f, 1f, compensateColorSpace);
            float v = ValueFor(ch);
            return ChannelWriteColor(v, v, v, compensateColorSpace);
        }

        /// <summary>A stroke colour for a channel:
        /// - linear scalars (metallic/rough/AO/height) are read as
        ///   PaintColor.r -> floats, so values pass through untouched;
        /// - normals are read back tangent-space-DECODED ((c.r*2-1, ...)),
        ///   so flat-normal strokes must be EXACTLY (0.5, 0.5, 1).
        /// When compensateColorSpace is set, the write colour is
        /// pre-converted to gamma space so the bake lands it as written;
        /// otherwise it is written unchanged.</summary>
        public static Color ChannelWriteColor(float r, float g, float b,
                                              bool compensateColorSpace)
        {
            Color c = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g),
                                Mathf.Clamp01(b), 1f);
            if (!compensateColorSpace) return c;
            // Color.gamma converts linear to sRGB; for example, 0.5 becomes about 0.735. The idea
            // is that a later linearising bake lands it back at 0.5.
            Color encoded = c.gamma;
            // Alpha is set again after the conversion so that it is always exactly 1.
            encoded.a = 1f;
            return encoded;
        }
    }
}
