using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using JalnoNor.PBR;
using JalnoNor.Export;

// Every slot is filled through here. One read -> one slot, the way a picked file fills a
// dropzone: files decode ordinarily, structured names come in as the set they describe, a
// packed map is unpacked into its own named slots. DirectX normals are flipped to OpenGL,
// gloss inverted into Roughness. New maps arrive pointing at the file; PNG bytes ride verbatim,
// and a transformed or other-codec map is re-encoded as PNG at save - and the arrival says so.

namespace JalnoNor.ModularPbrFactory
{
    public static class ModularPbrSetReader
    {
        public static string lastReport = "";

        // ---- one file into one slot ----

        /// <summary>One slot's file: files decode ordinarily, structured names are classified by
        /// JalnoNor.PBR exactly as a folder read would, and a packed source unpacks into its own
        /// single-channel slot instead of becoming a picture.</summary>
        public static bool IntoSlot(ModularPbrFactoryController c, ModularPbrSlot s, string file)
        {
            lastReport = "";
            // A missing file returns false without clearing the slot; a failing decode after this
            // point leaves it cleared.
            if (c == null || s == null || string.IsNullOrEmpty(file) || !File.Exists(file)) return false;
            PbrSetMatch m = PbrSetNaming.Classify(file);
            s.Clear();
            // A packed file only unpacks into a single-channel slot; dropped on color or normal it
            // loads as an ordinary picture.
            if (m.slot == PbrSetSlot.Packed && (s.tag == "metal" || s.tag == "rough" || s.tag == "ao"))
            {
                Unpack(c, file, m, s.tag);
                return s.Filled;
            }
            Assign(c, s, file, m);
            return s.Filled;
        }

        // ---- a pick: a file that names its set, or a folder that holds one ----

        /// <summary>A picked file: when its name says what it is, that name is the set's stem, and
        /// every recognised slot whose stem matches - this file included - is adopted. A plain or
        /// non-PBR name is a Color arrival.</summary>
        public static bool FromPick(ModularPbrFactoryController c, string picked)
        {
            lastReport = "";
            if (c == null || string.IsNullOrEmpty(picked) || !File.Exists(picked)) return false;
            PbrSetMatch m = PbrSetNaming.Classify(picked);
            string stem = SetStem(m);
            // A pick replaces the whole material, so every slot is cleared before the siblings are
            // read.
            c.ClearAll();
            string dir = Path.GetDirectoryName(picked);
            // An empty stem means the name carries no set key, so searching siblings would match
            // unrelated files.
            if (!m.Recognized || stem.Length == 0)
            {
                Assign(c, c.Slot("color"), picked, m);
                c.setName = Path.GetFileNameWithoutExtension(picked);
                lastReport += Path.GetFileName(picked) + " -> Color (no PBR slot in the name)\n";
            }
            else
            {
                LoadStem(c, dir, stem);
                c.setName = NiceName(Path.GetFileNameWithoutExtension(picked), m);
            }
            ReadFolderExtras(c, dir);
            c.sourceDescription = Path.GetFileName(picked) + (m.Recognized ? " and its set" : "");
            return c.FilledCount() > 0;
        }

        /// <summary>A folder that holds a set: the lead Color file names the set, and its slots
        /// are drawn from the same folder.</summary>
        public static bool FromFolder(ModularPbrFactoryController c, string folder)
        {
            lastReport = "";
            if (c == null || string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return false;
            string lead = LeadFile(folder);
            if (lead.Length == 0)
            {
                lastReport = "No image in that folder names a PBR map (_BaseColor, _Normal, _Roughness ...).\n";
                return false;
            }
            PbrSetMatch m = PbrSetNaming.Classify(lead);
            c.ClearAll();
            LoadStem(c, folder, SetStem(m));
            // Trailing separators are trimmed or GetFileName would return an empty name.
            c.setName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            ReadFolderExtras(c, folder);
            c.sourceDescription = "folder " + c.setName;
            return c.FilledCount() > 0;
        }

        /// <summary>The file that names the folder's set: the Color lead when there is one,
        /// otherwise the first recognised map in the folder's file order.</summary>
        public static string LeadFile(string folder)
        {
            List<string> files = ImageFileExtensions.FilesIn(folder);
            string firstRecognized = "";
            for (int i = 0; i < files.Count; i++)
            {
                PbrSetMatch m = PbrSetNaming.Classify(files[i]);
                if (!m.Recognized || SetStem(m).Length == 0) continue;
                // A Color file wins at once; other recognised maps are only kept as a fallback
                // lead.
                if (m.slot == PbrSetSlot.Color) return files[i];
                if (firstRecognized.Length == 0) firstRecognized = files[i];
            }
            return firstRecognized;
        }

        // ---- the folder's siblings ----

        /// <summary>Loads the recognised set behind `stem` into its slots. Empty slots only: a
        /// pick is a fresh material. Unrecognised names are left alone - the Color slot is the
        /// single-image path's to settle.</summary>
        static void LoadStem(ModularPbrFactoryController c, string folder, string stem)
        {
            List<string> files = ImageFileExtensions.FilesIn(folder);
            List<string> packed = new List<string>();
            for (int i = 0; i < files.Count; i++)
            {
                string f = files[i];
                PbrSetMatch m = PbrSetNaming.Classify(f);
                if (!m.Recognized || SetStem(m) != stem) continue;
                // Packed maps are deferred until all single maps are placed, so a standalone map
                // always beats a channel unpacked from a packed one.
                if (m.slot == PbrSetSlot.Packed) { packed.Add(f); continue; }
                ModularPbrSlot s = c.Slot(TagOf(m.slot));
                if (s == null) { lastReport += Path.GetFileName(f) + " -> " + m + " (no ModularPBR slot, skipped)\n"; continue; }
                // First file in folder order wins a slot; later files for the same slot are
                // reported and skipped.
                if (s.Filled) { lastReport += Path.GetFileName(f) + " -> " + s.label + " (already filled, skipped)\n"; continue; }
                Assign(c, s, f, m);
            }
            for (int i = 0; i < packed.Count; i++) Unpack(c, packed[i], PbrSetNaming.Classify(packed[i]), "");
        }

        /// <summary>One resolved file into its slot with its transforms and rawBytes decision.</summary>
        static void Assign(ModularPbrFactoryController c, ModularPbrSlot s, string file, PbrSetMatch m)
        {
            if (s == null) return;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(file); }
            catch (Exception e) { lastReport += Path.GetFileName(file) + " (could not read: " + e.Message + ")\n"; return; }
            // The slot's linear flag picks the decode colour space, so Color decodes as sRGB and
            // data maps as linear.
            Texture2D tex = ImageFileLoader.LoadFromBytes(bytes, file, s.linear, false);
            if (tex == null)
            {
                lastReport += Path.GetFileName(file) + " (could not decode: " + ImageFileLoader.LastError + ")\n";
                return;
            }
            tex.name = Path.GetFileNameWithoutExtension(file);
            tex.wrapMode = TextureWrapMode.Repeat;
            s.tex = tex;
            s.sourcePath = file;
            s.note = "";
            bool transformed = false;
            // Both transforms are applied after the texture is stored, so re-encoded bytes at save
            // carry the corrected map.
            if (s.tag == "normal" && m != null && m.normalIsDirectX)
            {
                FlipGreen(tex);
                transformed = true;
                s.note = "DirectX green flipped to OpenGL";
            }
            if (s.tag == "rough" && m != null && m.invertToRoughness)
            {
                Invert(tex);
                transformed = true;
                s.note = "gloss inverted to roughness";
            }
            // The arrival rule: bytes verbatim when they are PNG and neither transform ran; a
            // straight JPEG Color or Emissive rides as JPEG; everything else re-encodes as PNG at
            // save - and says so, in the slot and here.
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // Transformed pixels no longer match the file, so original bytes are kept only when
            // nothing was changed.
            if (!transformed && ext == ".png") { s.rawBytes = bytes; s.rawCodec = "png"; }
            else if (!transformed && (ext == ".jpg" || ext == ".jpeg") && (s.tag == "color" || s.tag == "emissive"))
            { s.rawBytes = bytes; s.rawCodec = "jpeg"; }
            else
            {
                s.rawBytes = null;
                s.rawCodec = "";
                if (!transformed) s.note = ext.TrimStart('.').ToUpperInvariant() + " re-encoded as PNG";
            }
            lastReport += Path.GetFileName(file) + " -> " + s.label + (s.note.Length > 0 ? " (" + s.note + ")" : "") + "\n";
        }

        /// <summary>A packed map's channels each become their own single-channel slot, empty slots
        /// only. onlyTag limits the unpack to one slot - the arrival drop's refill.</summary>
        static void Unpack(ModularPbrFactoryController c, string file, PbrSetMatch m, string onlyTag)
        {
            // Loaded linear so channel bytes are copied unchanged into data maps.
            Texture2D src = ImageFileLoader.Load(file, true, false);
            if (src == null) { lastReport += Path.GetFileName(file) + " (could not decode)\n"; return; }
            Color32[] px;
            // A texture without CPU-readable pixels throws here; the source is still destroyed and
            // nothing is unpacked.
            try { px = src.GetPixels32(); }
            catch (Exception) { UnityEngine.Object.Destroy(src); return; }
            int w = src.width, h = src.height;
            UnityEngine.Object.Destroy(src);
            PackSource red, green, blue, alpha;
            PbrSetNaming.PackedSources(m.layout, out red, out green, out blue, out alpha);
            PackSource[] srcs = new PackSource[] { red, green, blue, alpha };
            string[] chName = new string[] { "red", "green", "blue", "alpha" };
            for (int ch = 0; ch < 4; ch++)
            {
                bool inv;
                PbrSetSlot slot = PbrSetNaming.SlotOfSource(srcs[ch], out inv);
                if (slot == PbrSetSlot.None) continue;
                string tag = TagOf(slot);
                // An empty onlyTag means every channel that maps to a slot is taken.
                if (onlyTag.Length > 0 && tag != onlyTag) continue;
                ModularPbrSlot s = c.Slot(tag);
                if (s == null || s.Filled) continue;
                Color32[] pl = new Color32[px.Length];
                for (int i = 0; i < px.Length; i++)
                {
                    byte v = ch == 0 ? px[i].r : ch == 1 ? px[i].g : ch == 2 ? px[i].b : px[i].a;
                    // Inverted channels, e.g. a gloss channel read as roughness: 200 becomes 55.
                    if (inv) v = (byte)(255 - v);
                    pl[i] = new Color32(v, v, v, 255);
                }
                // Created linear, matching the data slots the channels land in.
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
                tex.SetPixels32(pl);
                tex.Apply(false, false);
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.name = Path.GetFileNameWithoutExtension(file) + "_" + tag;
                s.tex = tex;
                s.sourcePath = file;
                s.rawBytes = null;
                s.rawCodec = "";
                s.note = "from " + m.layout + " " + chName[ch] + (inv ? ", inverted" : "");
                lastReport += Path.GetFileName(file) + " -> " + s.label + " (" + s.note + ")\n";
            }
        }

        /// <summary>A folder's extra files: a preview image rides the pack as its preview, and a
        /// material.txt description fills the pack's details (title/name -> name, author, origin,
        /// license).</summary>
        static void ReadFolderExtras(ModularPbrFactoryController c, string folder)
        {
            List<string> files = ImageFileExtensions.FilesIn(folder);
            for (int i = 0; i < files.Count; i++)
            {
                if (Path.GetFileNameWithoutExtension(files[i]).ToLowerInvariant() == "preview")
                {
                    c.SetPreviewImage(files[i]);
                    lastReport += Path.GetFileName(files[i]) + " -> preview\n";
                    // Only the first file named "preview" in folder order is used.
                    break;
                }
            }
            string desc = Path.Combine(folder, "material.txt");
            if (!File.Exists(desc)) return;
            try
            {
                string[] lines = File.ReadAllLines(desc);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    // Lines starting with # are comments; a line with no key before "=" is
                    // skipped, and a later duplicate key overwrites an earlier one.
                    if (line.StartsWith("#")) continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string val = line.Substring(eq + 1).Trim();
                    if (val.Length == 0) continue;
                    if (key == "title" || key == "name") c.setName = val;
                    else if (key == "author") c.author = val;
                    else if (key == "origin") c.origin = val;
                    else if (key == "license") c.license = val;
                }
                lastReport += "material.txt -> pack details\n";
            }
            catch (Exception) { }
        }

        public static string TagOf(PbrSetSlot slot)
        {
            switch (slot)
            {
                case PbrSetSlot.Color: return "color";
                case PbrSetSlot.Normal: return "normal";
                case PbrSetSlot.Metallic: return "metal";
                case PbrSetSlot.Roughness: return "rough";
                case PbrSetSlot.AO: return "ao";
                case PbrSetSlot.Height: return "height";
                case PbrSetSlot.Mask: return "opacity";
                case PbrSetSlot.Emissive: return "emissive";
            }
            // Unmapped slots give "", which no controller slot is looked up by, so their files are
            // reported as having no slot.
            return "";
        }

        /// <summary>The set's grouping key: the file stem with its slot token removed. Empty when
        /// the name names no set (plain name, or an opaque loader stem) - the Color-only path.</summary>
        static string SetStem(PbrSetMatch m)
        {
            if (m == null || string.IsNullOrEmpty(m.stem)) return "";
            string stem = m.stem;
            string tok = string.IsNullOrEmpty(m.token) ? "" : m.token.ToLowerInvariant();
            // The token is lowercased and matched ordinally, so this relies on the stem from
            // PbrSetNaming being lower case; no match gives no set.
            int k = tok.Length > 0 ? stem.LastIndexOf(tok, StringComparison.Ordinal) : -1;
            if (k < 0) return "";
            stem = stem.Substring(0, k) + stem.Substring(k + tok.Length);
            // Worked: stem "oak_floor_r" with token "r" becomes "oak_floor_", trimmed to
            // "oak_floor".
            return stem.Trim(' ', '_', '-', '.');
        }

        /// <summary>The pack name: the picked file's stem, the slot token cut out
        /// ("oak_floor_R" -> "oak_floor"), the stem kept when the cut leaves nothing.</summary>
        static string NiceName(string fileStem, PbrSetMatch m)
        {
            string tok = m != null && !string.IsNullOrEmpty(m.token) ? m.token : "";
            // Unlike SetStem this matches case-insensitively on the original file name, so the
            // pack name keeps its original case.
            int k = tok.Length > 0 ? fileStem.LastIndexOf(tok, StringComparison.OrdinalIgnoreCase) : -1;
            string nice = k >= 0 ? fileStem.Substring(0, k) + fileStem.Substring(k + tok.Length) : fileStem;
            nice = nice.Trim(' ', '_', '-', '.');
            return nice.Length > 0 ? nice : fileStem;
        }

        // ---- the map transforms ----

        static void FlipGreen(Texture2D t)
        {
            Color32[] p = t.GetPixels32();
            // Green only: DirectX and OpenGL normals differ only in the sign of Y.
            for (int i = 0; i < p.Length; i++) p[i].g = (byte)(255 - p[i].g);
            t.SetPixels32(p);
            t.Apply(false, false);
        }

        static void Invert(Texture2D t)
        {
            Color32[] p = t.GetPixels32();
            for (int i = 0; i < p.Length; i++)
            {
                p[i].r = (byte)(255 - p[i].r);
                p[i].g = (byte)(255 - p[i].g);
                p[i].b = (byte)(255 - p[i].b);
            }
            t.SetPixels32(p);
            t.Apply(false, false);
        }
    }
}
