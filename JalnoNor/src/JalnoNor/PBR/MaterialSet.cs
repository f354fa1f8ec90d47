using System.Collections.Generic;
using System.IO;
using JalnoNor.AssetForge;
using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// One PBR map per <see cref="PaintChannel"/>; a null slot simply isn't present.
    /// Slot order is the PaintChannel order (Albedo, Normal, Metallic, Rough,
    /// AO, Height, Emissive). Textures are owned by the set - call
    /// <see cref="MaterialSetLoader.Dispose"/> rather than Destroy() one by one.
    /// </summary>
    public class MaterialSet
    {
        public string name;                        // folder / preset name
        public Texture2D albedo, normal, metallic, rough, ao, height, emissive;

        /// <summary>The loaded map for a channel, or null.</summary>
        public Texture2D Get(PaintChannel ch)
        {
            switch (ch)
            {
                case PaintChannel.Albedo:   return albedo;
                case PaintChannel.Normal:   return normal;
                case PaintChannel.Metallic: return metallic;
                case PaintChannel.Rough:    return rough;
                case PaintChannel.AO:       return ao;
                case PaintChannel.Height:   return height;
                case PaintChannel.Emissive: return emissive;
            }
            // Any channel outside the seven slots, such as Mask, has no map and returns null.
            return null;   // Mask has no PBR source map
        }

        /// <summary>
        /// A channel without a slot is ignored; the previous texture is not destroyed, so the
        /// caller keeps ownership of it.
        /// </summary>
        public void Set(PaintChannel ch, Texture2D tex)
        {
            switch (ch)
            {
                case PaintChannel.Albedo:   albedo = tex;   break;
                case PaintChannel.Normal:   normal = tex;   break;
                case PaintChannel.Metallic: metallic = tex; break;
                case PaintChannel.Rough:    rough = tex;    break;
                case PaintChannel.AO:       ao = tex;       break;
                case PaintChannel.Height:   height = tex;   break;
                case PaintChannel.Emissive: emissive = tex; break;
            }
        }

        public bool Has(PaintChannel ch) { return Get(ch) != null; }

        /// <summary>Every channel that has a map, in slot order (Albedo..Emissive).</summary>
        public bool[] Present()
        {
            // Index order must match ID_ALBEDO..ID_EMISSIVE minus gloss, i.e. the PaintChannel
            // slot order.
            return new[] { albedo != null, normal != null, metallic != null, rough != null,
                           ao != null, height != null, emissive != null };
        }

        public int PresentCount()
        {
            int n = 0;
            if (albedo != null)   n++;
            if (normal != null)   n++;
            if (metallic != null) n++;
            if (rough != null)    n++;
            if (ao != null)       n++;
            if (height != null)   n++;
            if (emissive != null) n++;
            return n;
        }

        /// <summary>Has the loader found at least one map at all.</summary>
        public bool AnyPresent() { return PresentCount() > 0; }
    }

    /// <summary>
    /// Loads a folder of PBR map images into a <see cref="MaterialSet"/> by reading
    /// each filename for its map type. There is no committed naming standard across
    /// asset packs / AI tools / generators, so this reads BOTH tail tokens
    /// ("rock_01_albedo") and prefix tokens ("albedo_rock_01"). A gloss/smoothness
    /// map stands in, inverted, for a missing roughness map.
    /// </summary>
    public class MaterialSetLoader : MonoBehaviour
    {
        // Image extensions the project can see - the single shared list, so every
        // type we invite a user to open is one the decoder can really read back.
        public string[] imageExtensions = ImageFileExtensions.AllDotted;

        // Filename tokens per channel. The first token of a group that matches wins.
        // Tokens shorter than four characters only ever match as a whole
        // separator-split word (see ChannelOfPart), so a plain "h" token can't claim
        // every word that merely contains an "h".
        public string[] albedoTokens    = { "basecolor", "albedo", "diffuse", "color", "color", "albedodiffuse", "diff", "alb", "col", "bc", "d" };
        /// <summary>
        /// Tokens under four characters match only a whole word; single letters like "n" need a
        /// separator around them.
        /// </summary>
        public string[] normalTokens    = { "normal", "nrml", "norm", "nrm", "nor", "n" };
        public string[] roughTokens     = { "roughness", "rough", "rgh", "r" };
        public string[] glossTokens     = { "glossiness", "gloss", "smoothness", "smooth", "gls" };
        public string[] metallicTokens  = { "metalness", "metallic", "metalic", "metal", "mtl", "met", "m" };
        public string[] aoTokens        = { "ambientocclusion", "occlusion", "ao", "occ" };
        public string[] heightTokens    = { "height", "displacement", "displace", "disp", "bump", "hght", "h" };
        public string[] emissiveTokens  = { "emissive", "emission", "emit", "glow", "selfillum", "illumination", "e", "em" };

        /// <summary>
        /// Gloss has its own id even though it has no slot, so it can compete and later stand in
        /// for roughness.
        /// </summary>
        const int ID_ALBEDO = 0, ID_NORMAL = 1, ID_METALLIC = 2, ID_ROUGH = 3,
                  ID_AO = 4, ID_HEIGHT = 5, ID_GLOSS = 6, ID_EMISSIVE = 7, ID_COUNT = 8;

        // Characters that split a filename stem into words.
        static readonly char[] Separators = { '_', '-', '.', ' ', '(', ')' };

        /// <summary>Open a folder picker and load it. Returns null if cancelled.</summary>
        public MaterialSet LoadFromDialog()
        {
            string start = ImageDialogFolder.Start();
            string folder = ModernFolderPicker.PickFolder("Load PBR Material Folder", start);
            if (string.IsNullOrEmpty(folder)) return null;
            return LoadFromFolder(folder);
        }

        /// <summary>Load every image in a folder and sort the maps into a set.</summary>
        public MaterialSet LoadFromFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                Debug.LogWarning("[MaterialSetLoader] Folder not found: " + folder);
                return null;
            }

            List<string> files = new List<string>();
            // Only the folder's top level is searched; subfolders are not scanned.
            foreach (string file in Directory.GetFiles(folder))
                if (HasImageExtension(file)) files.Add(file);

            if (files.Count == 0)
            {
                Debug.LogWarning("[MaterialSetLoader] No image files in: " + folder);
                return null;
            }

            // Pick one file per channel - the highest score wins, ties going to the
            // file found first.
            int[] winner = new int[ID_COUNT];
            // Scores start at 0 and a classified file always scores at least 1000, so any match
            // beats an empty slot.
            long[] winScore = new long[ID_COUNT];
            for (int c = 0; c < ID_COUNT; c++) winner[c] = -1;

            for (int f = 0; f < files.Count; f++)
            {
                string stem = Path.GetFileNameWithoutExtension(files[f]).ToLowerInvariant();
                int ch; long score;
                if (!ClassifyFile(stem, out ch, out score)) continue;
                // Strictly greater keeps the first file on a tie, so directory listing order
                // decides ties.
                if (score > winScore[ch]) { winScore[ch] = score; winner[ch] = f; }
            }

            MaterialSet set = new MaterialSet();
            set.name     = LeafName(folder);

            // Albedo is the only map decoded as sRGB; every other channel is loaded linear.
            if (winner[ID_ALBEDO]   >= 0) set.albedo   = LoadTexture(files[winner[ID_ALBEDO]],   false);
            if (winner[ID_NORMAL]   >= 0)
            {
                set.normal = LoadTexture(files[winner[ID_NORMAL]], true);
                // Unity expects OpenGL (+Y) normals; warn when the chosen normal map is
                // the DirectX (-Y) form.
                string normalStem = Path.GetFileNameWithoutExtension(files[winner[ID_NORMAL]]).ToLowerInvariant();
                // Only the stem ending in "dx" warns; the ClassifyFile bias already prefers a "gl"
                // file when both exist.
                if (normalStem.EndsWith("dx"))
                    Debug.LogWarning("[MaterialSetLoader] Only a DirectX-convention normal map was found ("
                        + Path.GetFileName(files[winner[ID_NORMAL]]) + "); Unity expects OpenGL (+Y). Bumps may light from the wrong side - prefer the *_NormalGL file when the set has one.");
            }
            if (winner[ID_METALLIC] >= 0) set.metallic = LoadTexture(files[winner[ID_METALLIC]], true);
            if (winner[ID_AO]       >= 0) set.ao       = LoadTexture(files[winner[ID_AO]],       true);
            if (winner[ID_HEIGHT]   >= 0) set.height   = LoadTexture(files[winner[ID_HEIGHT]],   true);
            if (winner[ID_EMISSIVE] >= 0) set.emissive = LoadTexture(files[winner[ID_EMISSIVE]], true);

            // A roughness map is used directly; a gloss/smoothness map is the exact
            // inverse of one, so invert it. Only if a set has gloss AND no roughness.
            bool glossUsed = false;
            // Roughness takes priority: a gloss file is loaded only when no roughness file won.
            if (winner[ID_ROUGH] >= 0) set.rough = LoadTexture(files[winner[ID_ROUGH]], true);
            else if (winner[ID_GLOSS] >= 0) { set.rough = LoadInvertedTexture(files[winner[ID_GLOSS]]); glossUsed = true; }

            Debug.Log("[MaterialSetLoader] '" + set.name + "': " + set.PresentCount() + " channel(s) - " +
                      (set.albedo   != null ? "albedo " : "") +
                      (set.normal   != null ? "normal " : "") +
                      (set.metallic != null ? "metallic " : "") +
                      (set.rough    != null ? (glossUsed ? "rough(from gloss) " : "rough ") : "") +
                      (set.ao       != null ? "ao " : "") +
                      (set.height   != null ? "height " : "") +
                      (set.emissive != null ? "emissive " : ""));

            return set;
        }

        /// <summary>
        /// Swap ONE map in an EXISTING set, prompting with the file dialog - the
        /// per-channel counterpart to <see cref="LoadFromDialog"/>. Lets the user
        /// replace a single map without re-picking the whole folder. Nothing changes
        /// if the dialog is cancelled; the previous map for that channel is left
        /// untouched on failure.
        /// </summary>
        public void SetMapFromDialog(MaterialSet set, PaintChannel ch)
        {
            if (set == null) return;
            var open = ImageFileExtensions.Filters();
            string start = ImageDialogFolder.Start();
            FilePicker.Open("Load " + ch + " Map", start, open, false, paths =>
            {
                // Only the first picked path is used; an empty selection means the dialog was
                // cancelled.
                if (paths.Count > 0) SetMap(set, ch, paths[0]);
            });
        }

        /// <summary>Load one image file into a set's single channel. Returns false on failure.</summary>
        public bool SetMap(MaterialSet set, PaintChannel ch, string filePath)
        {
            if (set == null || string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
            // Every channel except Albedo is read as linear data.
            Texture2D tex = LoadTexture(filePath, ch != PaintChannel.Albedo);
            if (tex == null) return false;
            // The previous texture in that slot is overwritten, not destroyed.
            set.Set(ch, tex);
            return true;
        }

        /// <summary>Destroy every texture a set owns, and empty it.</summary>
        public void Dispose(MaterialSet set)
        {
            if (set == null) return;
            DestroyMap(set.albedo);   DestroyMap(set.normal);  DestroyMap(set.metallic);
            DestroyMap(set.rough);    DestroyMap(set.ao);      DestroyMap(set.height);
            DestroyMap(set.emissive);
            // Slots are cleared so a second Dispose can't destroy the same textures again.
            set.albedo = set.normal = set.metallic = set.rough = set.ao = set.height = set.emissive = null;
        }

        // ----- Filename classification -----

        /// <summary>
        /// Classify one lower-cased filename stem by its LAST word that names a channel.
        /// The score ranks a whole-word match above a contained token, then a later
        /// word above an earlier one, then a longer token above a shorter one. Among
        /// normal maps a word ending in "gl" scores one higher and one ending in "dx"
        /// one lower, so the OpenGL map wins when a set ships both.
        /// </summary>
        bool ClassifyFile(string stem, out int channel, out long score)
        {
            channel = -1; score = 0;
            string[] parts = stem.Split(Separators, System.StringSplitOptions.RemoveEmptyEntries);
            // Scanning backwards returns the last word that names a channel, so
            // "albedo_rock_normal" is a normal map.
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                int strength, tokLen;
                int ch = ChannelOfPart(parts[i], out strength, out tokLen);
                if (ch < 0) continue;
                channel = ch;
                // Strength dominates, then word position, then token length: a whole-word "normal"
                // as third word scores 2,003,006.
                score = strength * 1000000L + (i + 1) * 1000L + tokLen;
                if (ch == ID_NORMAL)
                {
                    // These adjust by 1 only, so they break ties between otherwise equal normal
                    // maps without outranking position or length.
                    if (parts[i].EndsWith("gl")) score += 1;
                    else if (parts[i].EndsWith("dx")) score -= 1;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Channel of one filename word, matching the whole word first (strength 2) -
        /// a lone "h" / "n" / "d" word belongs to height / normal / albedo - and
        /// failing that by containment of a token of four or more characters
        /// (strength 1), which catches a join such as "heightmap". -1 if none.
        /// </summary>
        int ChannelOfPart(string part, out int strength, out int tokLen)
        {
            strength = 0;
            int channel = ExactChannel(part, out tokLen);
            // A whole-word match wins over containment, so "ao" beats a longer word that merely
            // holds a token.
            if (channel >= 0) { strength = 2; return channel; }

            channel = SubstringChannel(part, out tokLen);
            if (channel >= 0) { strength = 1; return channel; }
            return -1;
        }

        /// <summary>Channel owning a token the WHOLE word equals; -1 if none.</summary>
        int ExactChannel(string part, out int tokLen)
        {
            // Groups are tried in this fixed order, so a token listed in two groups always goes to
            // the earlier one.
            if (EqualsAny(part, albedoTokens, out tokLen))   return ID_ALBEDO;
            if (EqualsAny(part, normalTokens, out tokLen))   return ID_NORMAL;
            if (EqualsAny(part, metallicTokens, out tokLen)) return ID_METALLIC;
            if (EqualsAny(part, roughTokens, out tokLen))    return ID_ROUGH;
            if (EqualsAny(part, glossTokens, out tokLen))    return ID_GLOSS;
            if (EqualsAny(part, aoTokens, out tokLen))       return ID_AO;
            if (EqualsAny(part, heightTokens, out tokLen))   return ID_HEIGHT;
            if (EqualsAny(part, emissiveTokens, out tokLen)) return ID_EMISSIVE;
            return -1;
        }

        /// <summary>Channel owning a real (4+ char) token the word contains; -1 if none.</summary>
        int SubstringChannel(string part, out int tokLen)
        {
            // Containment also follows group order: "roughnessmetal" is metallic because metallic
            // is checked before rough.
            if (ContainsAny(part, albedoTokens, out tokLen))   return ID_ALBEDO;
            if (ContainsAny(part, normalTokens, out tokLen))   return ID_NORMAL;
            if (ContainsAny(part, metallicTokens, out tokLen)) return ID_METALLIC;
            if (ContainsAny(part, roughTokens, out tokLen))    return ID_ROUGH;
            if (ContainsAny(part, glossTokens, out tokLen))    return ID_GLOSS;
            if (ContainsAny(part, aoTokens, out tokLen))       return ID_AO;
            if (ContainsAny(part, heightTokens, out tokLen))   return ID_HEIGHT;
            if (ContainsAny(part, emissiveTokens, out tokLen)) return ID_EMISSIVE;
            return -1;
        }

        static bool EqualsAny(string part, string[] tokens, out int tokLen)
        {
            tokLen = 0;
            for (int t = 0; t < tokens.Length; t++)
            {
                string tok = tokens[t];
                // Empty entries are skipped since an empty string would equal nothing useful and
                // would match everything under containment.
                if (string.IsNullOrEmpty(tok) || part != tok) continue;
                tokLen = tok.Length;
                return true;
            }
            return false;
        }

        static bool ContainsAny(string part, string[] tokens, out int tokLen)
        {
            tokLen = 0;
            for (int t = 0; t < tokens.Length; t++)
            {
                string tok = tokens[t];
                // The four-character floor keeps short tokens like "h" or "ao" from matching
                // inside unrelated words.
                if (string.IsNullOrEmpty(tok) || tok.Length < 4 || !part.Contains(tok)) continue;
                tokLen = tok.Length;
                return true;
            }
            return false;
        }

        bool HasImageExtension(string path)
        {
            return ImageFileExtensions.Matches(path);
        }

        /// <summary>
        /// Decode one map image. Data maps - normal, roughness, metallic, AO,
        /// height - are sampled as NUMBERS, so they go Linear; albedo is colour
        /// and stays sRGB.
        /// </summary>
        Texture2D LoadTexture(string path, bool linear)
        {
            try
            {
                Texture2D tex = ImageFileLoader.Load(path, linear, false);
                if (tex == null) { ImageLoadAlert.Failure(path); return null; }
                // Material maps tile, so they repeat rather than clamp at the edges.
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;
                return tex;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[MaterialSetLoader] Could not read " + path + " - " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Load a gloss/smoothness map and invert it (1-v) to give roughness, since
        /// roughness = 1 - glossiness. Returned as its own texture (the set owns it).
        /// </summary>
        Texture2D LoadInvertedTexture(string path)
        {
            Texture2D tex = LoadTexture(path, true);
            if (tex == null) return null;
            // Inversion works on 8-bit channels, e.g. gloss 200 becomes roughness 55; alpha is
            // left as it was.
            Color32[] px = tex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                c.r = (byte)(255 - c.r);
                c.g = (byte)(255 - c.g);
                c.b = (byte)(255 - c.b);
                px[i] = c;
            }
            tex.SetPixels32(px);
            // Apply without mipmap regeneration uploads the inverted pixels to the GPU.
            tex.Apply(false);
            tex.name += "_rough";
            return tex;
        }

        void DestroyMap(Texture2D tex)
        {
            if (tex != null) Destroy(tex);
        }

        string LeafName(string folder)
        {
            // Trailing separators are removed first, otherwise "C:/maps/" would give an empty leaf
            // name.
            string leaf = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // A root or otherwise empty leaf falls back to "Material".
            return string.IsNullOrEmpty(leaf) ? "Material" : leaf;
        }
    }
}
