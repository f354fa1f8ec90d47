using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace JalnoNor.PBR.Mpbr
{
    /// <summary>
    /// The named-region sub-map of a pack (the 'regions' JSON entry): the sheet size the
    /// rectangles are measured on, and each region with its optional per-map rectangle.
    /// Keys it does not know are kept on the region for writing back.
    /// </summary>
    public class MpbrRegionSet
    {
        public int sheetWidth;
        public int sheetHeight;
        public List<MpbrRegion> regions = new List<MpbrRegion>();

        /// <summary>
        /// Reads { "width": W, "height": H, "regions": [ { "id", "name", "x", "y", "w", "h",
        /// "tile", "maps": { tag: [x, y, w, h] } } ] } (a bare region array is accepted too).
        /// Null with a message when the text is not that shape.
        /// </summary>
        public static MpbrRegionSet Parse(string json, out string error)
        {
            error = "";
            JsonValue root = JsonValue.Parse(json);
            if (root == null) { error = "The regions table is not valid JSON: " + JsonValue.LastError; return null; }
            var set = new MpbrRegionSet();
            JsonValue list = root.IsArray ? root : root.Member("regions");
            if (root.IsObject)
            {
                JsonValue w = root.Member("width"), h = root.Member("height");
                set.sheetWidth = w != null ? w.AsInt(0) : 0;
                set.sheetHeight = h != null ? h.AsInt(0) : 0;
            }
            if (list == null || !list.IsArray) { error = "The regions table has no region list."; return null; }
            for (int i = 0; i < list.Count; i++)
            {
                JsonValue item = list.At(i);
                if (item == null || !item.IsObject) continue;
                var r = new MpbrRegion();
                foreach (string key in item.Keys())
                {
                    JsonValue v = item.Member(key);
                    switch (key)
                    {
                        case "id": r.id = v.AsInt(i); break;
                        case "name": r.name = v.AsString(""); break;
                        case "x": r.x = v.AsInt(0); break;
                        case "y": r.y = v.AsInt(0); break;
                        case "w": r.w = v.AsInt(0); break;
                        case "h": r.h = v.AsInt(0); break;
                        case "tile": r.tile = NormalTile(v.AsString("none")); break;
                        case "maps":
                            if (!v.IsObject) break;
                            foreach (string tag in v.Keys())
                            {
                                JsonValue rect = v.Member(tag);
                                if (rect == null || !rect.IsArray || rect.Count < 4) continue;
                                r.mapOverrides[tag] = new[] { rect.At(0).AsInt(0), rect.At(1).AsInt(0), rect.At(2).AsInt(0), rect.At(3).AsInt(0) };
                            }
                            break;
                        default: r.extra[key] = v; break;
                    }
                }
                if (r.w <= 0 || r.h <= 0) { error = "Region " + (i + 1) + " has no size."; return null; }
                set.regions.Add(r);
            }
            return set;
        }

        static string NormalTile(string t)
        {
            return t == "x" || t == "y" || t == "xy" ? t : "none";
        }

        public MpbrRegion Find(string name)
        {
            for (int i = 0; i < regions.Count; i++) if (regions[i].name == name) return regions[i];
            return null;
        }

        /// <summary>
        /// The region's rectangle on a map of the given size, as a bottom-up pixel rect inside
        /// the texture: the map's own override or the region's rectangle, scaled from the sheet
        /// size when the map differs, flipped from the top-left convention, and clamped.
        /// </summary>
        public RectInt RectFor(MpbrRegion region, string mapTag, int texWidth, int texHeight)
        {
            int x = region.x, y = region.y, w = region.w, h = region.h;
            int[] o;
            if (!string.IsNullOrEmpty(mapTag) && region.mapOverrides.TryGetValue(mapTag, out o) && o != null && o.Length >= 4)
            {
                x = o[0]; y = o[1]; w = o[2]; h = o[3];
            }
            else if (sheetWidth > 0 && sheetHeight > 0 && (sheetWidth != texWidth || sheetHeight != texHeight))
            {
                float sx = (float)texWidth / sheetWidth, sy = (float)texHeight / sheetHeight;
                x = Mathf.RoundToInt(x * sx); w = Mathf.RoundToInt(w * sx);
                y = Mathf.RoundToInt(y * sy); h = Mathf.RoundToInt(h * sy);
            }
            x = Mathf.Clamp(x, 0, Mathf.Max(0, texWidth - 1));
            y = Mathf.Clamp(y, 0, Mathf.Max(0, texHeight - 1));
            w = Mathf.Clamp(w, 1, texWidth - x);
            h = Mathf.Clamp(h, 1, texHeight - y);
            return new RectInt(x, texHeight - y - h, w, h);
        }

        /// <summary>The table as JSON, in the shape Parse reads, unknown keys included.</summary>
        public string ToJson()
        {
            var sb = new StringBuilder("{\"width\":").Append(sheetWidth).Append(",\"height\":").Append(sheetHeight).Append(",\"regions\":[");
            for (int i = 0; i < regions.Count; i++)
            {
                MpbrRegion r = regions[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(r.id).Append(",\"name\":").Append(Quote(r.name))
                  .Append(",\"x\":").Append(r.x).Append(",\"y\":").Append(r.y)
                  .Append(",\"w\":").Append(r.w).Append(",\"h\":").Append(r.h)
                  .Append(",\"tile\":").Append(Quote(r.tile));
                if (r.mapOverrides.Count > 0)
                {
                    sb.Append(",\"maps\":{");
                    bool first = true;
                    foreach (var kv in r.mapOverrides)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(Quote(kv.Key)).Append(":[").Append(string.Join(",", System.Array.ConvertAll(kv.Value, v => v.ToString(CultureInfo.InvariantCulture)))).Append(']');
                    }
                    sb.Append('}');
                }
                foreach (var kv in r.extra) sb.Append(',').Append(Quote(kv.Key)).Append(':').Append(kv.Value.ToJson());
                sb.Append('}');
            }
            return sb.Append("]}").ToString();
        }

        static string Quote(string s)
        {
            return new JsonValue { kind = JsonValue.Kind.Str, stringValue = s ?? "" }.ToJson();
        }
    }
}
