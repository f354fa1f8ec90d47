using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace JalnoNor.PBR.Mpbr
{
    /// <summary>One index entry of a pack — describes a payload, never holds it.</summary>
    public class MpbrEntry
    {
        public string tag = "";      // 32-byte NUL-padded ASCII on disk; vendor tags are dotted, e.g. 'x-wear.mask'
        public string codec = "";    // lowercase ASCII, NUL-padded in the index (png, jpeg, json, ...)
        public int colorSpace;       // 0 linear, 1 srgb, 2 none
        public bool required;        // flags bit0: a reader that does not use this entry must refuse the pack
        public int flags;
        public int width;            // u32 0 = not a bitmap
        public int height;
        public long offset;          // absolute byte offset of the payload in the file
        public long length;
        public bool usable;          // this version reads the tag and codec; false = preserved, not read

        /// <summary>
        /// A tag with no dot is a core tag; dotted tags belong to vendors.
        /// </summary>
        public bool IsCore { get { return tag.IndexOf('.') < 0; } }
        public bool IsJpeg { get { return codec == "jpeg"; } }
        public override string ToString()
        {
            return tag + " (" + codec + (width > 0 ? ", " + width + "x" + height : "")
                       + ", " + length + " bytes" + (required ? ", required" : "")
                       + (usable ? "" : ", not used") + ")";
        }
    }

    /// <summary>
    /// One open .mpbr file. Reads the container and the index; payload bytes are
    /// fetched on demand (PayloadBytes) so opening a pack does not decode it.
    /// </summary>
    public class MpbrFile
    {
        public const int Major = 1;
        public const int Minor = 0;
        public const int HeaderSize = 64;
        public const int EntrySize = 80;
        public const int MinHeaderSize = 32;
        public const int MinEntrySize = 72;

        public const int FlagRequired = 1 << 0;
        public const int ColorLinear = 0, ColorSrgb = 1, ColorNone = 2;

        // Tags this version reads. 'preview' and 'regions' are fixed; the rest
        // map to the folder's slot suffixes.
        public const string TagPreview = "preview";
        public const string TagRegions = "regions";

        public int major, minor;
        public Dictionary<string, string> meta = new Dictionary<string, string>();
        public List<MpbrEntry> entries = new List<MpbrEntry>();
        public string path = "";

        public static bool KnownCodec(string codec) { return codec == "png" || codec == "jpeg"; }

        /// <summary>The import slot a tag feeds, or null when it is not a map tag
        /// (preview, regions, or a dotted-out vendor tag this version does not read).</summary>
        public static string ImportSuffix(string tag)
        {
            switch (tag)
            {
                case "color": return "Color";
                case "normal": return "NormalGL";
                case "metal": return "Metalness";
                case "rough": return "Roughness";
                case "ao": return "AmbientOcclusion";
                case "height": return "Displacement";
                case "opacity": return "Opacity";
                case "emissive": return "Emission";
            }
            return null;
        }

        public static bool KnownTag(string tag)
        {
            return tag == TagPreview || tag == TagRegions || ImportSuffix(tag) != null;
        }

        /// <summary>A tag this reader can make use of: regions needs json, the other known tags need a known image codec.</summary>
        public static bool Usable(string tag, string codec)
        {
            if (tag == TagRegions) return codec == "json";
            return KnownTag(tag) && KnownCodec(codec);
        }

        /// <summary>The named-region sub-map, parsed — null when the pack carries
        /// none, or its entry is unusable to this reader.</summary>
        public MpbrRegionSet LoadRegions(out string error)
        {
            error = "";
            MpbrEntry entry = Find(TagRegions);
            if (entry == null || !entry.usable) return null;
            byte[] raw = PayloadBytes(entry);
            if (raw == null) { error = "The regions entry could not be read."; return null; }
            return MpbrRegionSet.Parse(Encoding.UTF8.GetString(raw), out error);
        }

        /// <summary>The value of a meta key, or "" when absent.</summary>
        public string Meta(string key)
        {
            string value;
            return meta.TryGetValue(key, out value) ? value : "";
        }

        public MpbrEntry Find(string tag)
        {
            for (int i = 0; i < entries.Count; i++) if (entries[i].tag == tag) return entries[i];
            return null;
        }

        /// <summary>Entries stepped over because this version does not use their tag or codec —
        /// allowed by the format, surfaced so an import never drops them silently.</summary>
        public List<MpbrEntry> Skipped()
        {
            List<MpbrEntry> out_ = new List<MpbrEntry>();
            for (int i = 0; i < entries.Count; i++) if (!entries[i].usable) out_.Add(entries[i]);
            return out_;
        }

        /// <summary>
        /// Open a pack. Refuses cleanly — never throws on a damaged or alien file:
        /// a bad magic, a newer major version, or any entry running past the end
        /// all come back as a message.
        /// </summary>
        public static MpbrFile Open(string path, out string error)
        {
            error = "";
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { error = "File not found."; return null; }
            try
            {
                using (FileStream fs = File.OpenRead(path))
                using (BinaryReader r = new BinaryReader(fs))
                {
                    long size = fs.Length;
                    if (size < 32) { error = "Too short to be an .mpbr."; return null; }
                    byte[] magic = r.ReadBytes(4);
                    if (magic[0] != 'M' || magic[1] != 'P' || magic[2] != 'B' || magic[3] != 'R')
                    { error = "Not an .mpbr file (wrong magic)."; return null; }

                    MpbrFile f = new MpbrFile();
                    f.path = path;
                    f.major = r.ReadUInt16();
                    f.minor = r.ReadUInt16();
                    // Header sizes and offsets are read as unsigned 32-bit values into longs, so a
                    // value at or above 2^31 stays positive when the bounds are checked below.
                    long hsize = r.ReadUInt32();
                    long esize = r.ReadUInt32();
                    long entryCount = r.ReadUInt32();
                    long manifestOffset = r.ReadUInt32();
                    long manifestSize = r.ReadUInt32();
                    long indexOffset = r.ReadUInt32();

                    // Only a newer major version is refused; a newer minor version of the same
                    // major is read, and anything it adds that is unknown is stepped over.
                    if (f.major > Major) { error = "This pack is .mpbr " + f.major + "." + f.minor
                                          + ", made by a newer program. Update JalnoNor to open it."; return null; }
                    // Any sizes at or above these minimums are accepted. Entries are stepped by
                    // esize, so bytes past the fields read here are skipped, which lets larger
                    // future entries still be read.
                    if (hsize < MinHeaderSize || esize < MinEntrySize)
                    { error = "The pack's header is damaged (sizes too small)."; return null; }
                    // For example, with esize 80 and 3 entries at indexOffset 100, the index needs
                    // bytes up to 340; a file shorter than that is refused before anything is
                    // read.
                    if (manifestOffset + manifestSize > size || indexOffset + entryCount * esize > size)
                    { error = "The file is cut short (header points past its end)."; return null; }

                    // Manifest: UTF-8 'key = value' lines, \n-terminated.
                    fs.Position = manifestOffset;
                    // The (int) cast assumes the manifest fits in an int. Lines without '=' or
                    // starting with '=' are ignored, and a repeated key keeps its last value.
                    string[] lines = Encoding.UTF8.GetString(r.ReadBytes((int)manifestSize)).Split('\n');
                    for (int n = 0; n < lines.Length; n++)
                    {
                        int eq = lines[n].IndexOf('=');
                        if (eq > 0) f.meta[lines[n].Substring(0, eq).Trim()] = lines[n].Substring(eq + 1).Trim();
                    }

                    // Index: fixed-width entries, each seeked to by its position.
                    for (long n = 0; n < entryCount; n++)
                    {
                        // Each entry is seeked to by absolute position, so any padding up to esize
                        // is skipped.
                        fs.Position = indexOffset + n * esize;
                        MpbrEntry e = new MpbrEntry();
                        // The tag field is 32 bytes, which happens to equal MinHeaderSize; the
                        // codec field is 8 bytes.
                        e.tag = FixedAscii(r.ReadBytes(MinHeaderSize));
                        e.codec = FixedAscii(r.ReadBytes(8));
                        e.colorSpace = r.ReadByte();
                        e.flags = r.ReadByte();
                        e.required = (e.flags & FlagRequired) != 0;
                        // This reads the two reserved bytes after colorSpace and flags, keeping
                        // the width at its fixed offset.
                        r.ReadUInt16();
                        e.width = (int)r.ReadUInt32();
                        e.height = (int)r.ReadUInt32();
                        // These are four reserved bytes, which place offset at byte 56 of the
                        // entry.
                        r.ReadUInt32();
                        // A u64 above long.MaxValue turns negative after the cast; the check below
                        // refuses it.
                        e.offset = (long)r.ReadUInt64();
                        e.length = (long)r.ReadUInt64();
                        if (e.offset < 0 || e.length < 0 || e.offset + e.length > size)
                        { error = "Entry " + (n + 1) + " (" + e.tag + ") runs past the end of the file."; return null; }
                        // An empty payload is never usable, even when its tag and codec are known.
                        e.usable = Usable(e.tag, e.codec) && e.length > 0;
                        // An entry flagged required that this reader cannot use fails the whole
                        // open; an unflagged one is kept and reported through Skipped.
                        if (e.required && !e.usable)
                        { error = "This pack needs '" + e.tag + "' (" + e.codec + "), which this "
                                  + "version of JalnoNor does not read. Its author marked it as "
                                  + "required, so the material would be wrong without it."; return null; }
                        f.entries.Add(e);
                    }
                    return f;
                }
            }
            catch (Exception e) { error = "Could not read the pack: " + e.Message; return null; }
        }

        private static string FixedAscii(byte[] b)
        {
            int len = 0;
            while (len < b.Length && b[len] != 0) len++;
            return Encoding.ASCII.GetString(b, 0, len);
        }

        /// <summary>
        /// The payload bytes of an entry, straight from disk. The reader slices
        /// exactly length bytes at the offset — it never scans for an end marker,
        /// which is the whole reason blobs may contain anything.
        /// </summary>
        public byte[] PayloadBytes(MpbrEntry e)
        {
            // Payloads over int.MaxValue bytes cannot fit in a byte array and come back as null.
            if (e == null || e.length <= 0 || e.length > int.MaxValue) return null;
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    fs.Position = e.offset;
                    byte[] bytes = new byte[e.length];
                    int got = 0;
                    // A single Read call may return fewer bytes than asked for, so the loop
                    // repeats until the buffer is full; an early end of file returns null.
                    while (got < bytes.Length)
                    {
                        int n = fs.Read(bytes, got, bytes.Length - got);
                        if (n <= 0) return null;
                        got += n;
                    }
                    return bytes;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Unpack every usable map entry into folder, named on the existing slot
        /// convention: {stem}_Color.png, {stem}_NormalGL.jpg, ... The payloads
        /// pass through unchanged — the container does not decode pixels, and
        /// unpacking must not either.
        /// regions entries are skipped; 'preview' lands only under its own name
        /// when includePreview is set.
        /// Returns the number of maps written; count 0 with an error means
        /// nothing was extractable.
        /// </summary>
        public int ExtractToFolder(string folder, string stem, bool includePreview, out string error)
        {
            error = "";
            int written = 0;
            try
            {
                Directory.CreateDirectory(folder);
                for (int i = 0; i < entries.Count; i++)
                {
                    MpbrEntry e = entries[i];
                    // Any usable codec other than jpeg is png, so the extension is .png.
                    if (!e.usable || e.tag == TagRegions) continue;
                    string ext = e.IsJpeg ? ".jpg" : ".png";
                    string name;
                    if (e.tag == TagPreview)
                    {
                        if (!includePreview) continue;
                        name = TagPreview + ext;
                    }
                    else
                    {
                        // Only known map tags are usable at this point apart from preview and
                        // regions, so ImportSuffix never returns null here.
                        name = stem + "_" + ImportSuffix(e.tag) + ext;
                    }
                    byte[] bytes = PayloadBytes(e);
                    if (bytes == null) continue;
                    File.WriteAllBytes(Path.Combine(folder, name), bytes);
                    // The preview is written, but it is not counted as a map.
                    if (e.tag != TagPreview) written++;
                }
            }
            catch (Exception e) { error = "Could not unpack the pack: " + e.Message; return written; }
            // An exception leaves through the catch with its own message; this message is only for
            // a pack that had nothing to write.
            if (written == 0 && error.Length == 0)
                error = "The pack holds no material maps this version reads.";
            return written;
        }

        /// <summary>One-line description for the import prompt / status line.</summary>
        public string Describe()
        {
            StringBuilder sb = new StringBuilder();
            string name = Meta("name");
            sb.Append(name.Length > 0 ? name : Path.GetFileNameWithoutExtension(path)).Append(" - ");
            bool first = true;
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].usable && entries[i].tag != TagPreview && entries[i].tag != TagRegions)
                { if (!first) sb.Append(", "); sb.Append(entries[i].tag); first = false; }
            string origin = Meta("origin");
            if (origin.Length > 0) sb.Append(" (from ").Append(origin).Append(")");
            string regionError;
            // Any region parse error is ignored here; the line simply omits the piece count.
            MpbrRegionSet named = LoadRegions(out regionError);
            if (named != null) sb.Append(", ").Append(named.regions.Count)
                                 .Append(" named piece").Append(named.regions.Count == 1 ? "" : "s");
            return sb.ToString();
        }

        /// <summary>The tags this version stepped over, for a status line ("" when none).</summary>
        public string DescribeSkipped()
        {
            List<MpbrEntry> skipped = Skipped();
            if (skipped.Count == 0) return "";
            StringBuilder sb = new StringBuilder("Stepped over " + skipped.Count
                                                 + " extra entr" + (skipped.Count == 1 ? "y" : "ies") + " this version does not use: ");
            for (int i = 0; i < skipped.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(skipped[i].tag);
                // The codec is shown only for known tags, since the codec is why those were
                // stepped over.
                if (KnownTag(skipped[i].tag)) sb.Append(" (").Append(skipped[i].codec).Append(")");
            }
            return sb.Append(".").ToString();
        }
    }
}
