using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.PBR.Mpbr
{
    /// <summary>One named rectangle of a texture sheet.</summary>
    public class MpbrRegion
    {
        public int id;
        public string name = "";     // may be empty: not every piece gets a label
        /// <summary>
        /// Coordinates are pixels measured from the top-left, with y pointing down.
        /// </summary>
        public int x, y, w, h;       // top-left, pixels, top-left = OUR y-down convention
        public string tile = "none"; // none | x | y | xy
        public Dictionary<string, int[]> mapOverrides = new Dictionary<string, int[]>(); // tag -> {x,y,w,h}
        public Dictionary<string, JsonValue> extra = new Dictionary<string, JsonValue>(); // unknown keys, kept for re-emit
        public bool TilesX { get { return tile == "x" || tile == "xy"; } }
        public bool TilesY { get { return tile == "y" || tile == "xy"; } }
        public override string ToString()
        {
            return id + " " + name + " (" + x + "," + y + " " + w + "x" + h
                   + (tile != "none" ? ", tiles " + tile : "") + ")";
        }
    }

    /// <summary>
    /// A region cutter: takes ONE named region out of a whole sheet as its own
    /// standalone texture, so the rest of the pipeline sees an ordinary
    /// fully-populated material.
    /// </summary>
    public static class MpbrRegionCutter
    {
        /// <summary>The pack tag a paint channel's map is stored under (null when none).</summary>
        public static string TagFor(PaintChannel ch)
        {
            switch (ch)
            {
                case PaintChannel.Albedo: return "color";
                case PaintChannel.Normal: return "normal";
                case PaintChannel.Metallic: return "metal";
                case PaintChannel.Rough: return "rough";
                case PaintChannel.AO: return "ao";
                case PaintChannel.Height: return "height";
                case PaintChannel.Emissive: return "emissive";
            }
            return null;
        }

        /// <summary>
        /// Copy one rectangle out of a source texture as its own Texture2D.
        /// Pixel-exact, no re-orientation. A region whose tile flags ask for
        /// wrapping is handed back repeating, otherwise clamped.
        /// </summary>
        public static Texture2D Cut(Texture2D source, MpbrRegionSet set,
                                    MpbrRegion region, string mapTag, bool linear)
        {
            if (source == null || set == null || region == null) return null;
            // The pixel copy below trusts RectFor to return a rect inside the source; a rect
            // outside it makes Array.Copy throw.
            RectInt rect = set.RectFor(region, mapTag, source.width, source.height);
            Color32[] whole;
            // GetPixels32 throws when the texture is not CPU-readable; that case gives a warning
            // and a null result.
            try { whole = source.GetPixels32(); }
            catch (UnityException e)
            {
                Debug.LogWarning("[MpbrRegionCutter] " + source.name + " is not readable: " + e.Message);
                return null;
            }
            Color32[] part = new Color32[rect.width * rect.height];
            // Rows are copied one at a time, because each row of the rect is a separate run inside
            // the row-major source array, rect.width pixels long.
            for (int row = 0; row < rect.height; row++)
                Array.Copy(whole, (rect.y + row) * source.width + rect.x,
                           part, row * rect.width, rect.width);
            Texture2D cut = new Texture2D(rect.width, rect.height, TextureFormat.RGBA32,
                                          false, linear);
            cut.name = region.name + (string.IsNullOrEmpty(mapTag) ? "" : "_" + mapTag);
            cut.wrapMode = region.TilesX || region.TilesY ? TextureWrapMode.Repeat
                                                          : TextureWrapMode.Clamp;
            cut.SetPixels32(part);
            cut.Apply(false);
            return cut;
        }

        /// <summary>Cut one region out of a whole MaterialSet as a standalone
        /// set, each channel sliced with its own sub-map. Channels the sheet
        /// lacks stay absent.</summary>
        public static MaterialSet CutSet(MaterialSet sheet, MpbrRegionSet set,
                                         MpbrRegion region)
        {
            if (sheet == null || set == null || region == null) return null;
            MaterialSet result = new MaterialSet();
            result.name = region.name;
            PaintChannel[] order = { PaintChannel.Albedo, PaintChannel.Normal, PaintChannel.Metallic,
                                     PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height,
                                     PaintChannel.Emissive };
            for (int i = 0; i < order.Length; i++)
            {
                Texture2D src = sheet.Get(order[i]);
                if (src == null) continue;
                // Only Albedo is cut as sRGB; every data map is created with linear set. A failed
                // Cut stores null for that channel.
                result.Set(order[i], Cut(src, set, region, TagFor(order[i]),
                                         order[i] != PaintChannel.Albedo));
            }
            return result;
        }
    }
}
