/*
 * Validates a list of tagged payloads plus metadata pairs, then serialises them into one pack
 * file. Write checks every entry before opening any file and returns false with a readable error
 * on the first problem. ColorSpaceOf supplies the colour-space code a caller stores on each entry.
 * Ascii and Fixed keep tag and codec text within the fixed-width entry fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JalnoNor.PBR.Mpbr
{
    /// <summary>
    /// Writes an .mpbr pack in the layout <see cref="MpbrFile"/> reads: a 64-byte header
    /// ("MPBR", version, sizes and offsets, little-endian), the UTF-8 'key = value' manifest,
    /// the 80-byte index entries, then the payloads as given. Writes to a temporary file and
    /// moves it into place, so a failed write leaves no half pack.
    /// </summary>
    public static class MpbrWriter
    {
        /// <summary>The colour space a tag's payload is in: colour-like maps sRGB, the regions
        /// table none, data maps linear.</summary>
        public static int ColorSpaceOf(string tag)
        {
            // Only these exact lower-case tags match; any other tag, such as "normal", is treated
            // as linear data.
            switch (tag)
            {
                case "color":
                case "emissive":
                case MpbrFile.TagPreview:
                    return MpbrFile.ColorSrgb;
                case MpbrFile.TagRegions:
                    return MpbrFile.ColorNone;
                default:
                    return MpbrFile.ColorLinear;
            }
        }

        public static bool Write(string path, List<KeyValuePair<string, string>> meta, List<MpbrWriteEntry> entries, out string error)
        {
            error = "";
            if (string.IsNullOrEmpty(path)) { error = "No file name to write to."; return false; }
            if (entries == null || entries.Count == 0) { error = "Nothing to pack."; return false; }
            // Tags must be unique; a second entry with the same tag fails the whole write.
            var seen = new HashSet<string>();
            for (int i = 0; i < entries.Count; i++)
            {
                MpbrWriteEntry e = entries[i];
                if (e == null || string.IsNullOrEmpty(e.tag)) { error = "Entry " + (i + 1) + " has no tag."; return false; }
                // Tag and codec must be printable ASCII (0x20 to 0x7E) no longer than their fixed
                // fields, since Fixed copies them byte for byte and pads with zeros.
                if (!Ascii(e.tag, MpbrFile.MinHeaderSize) || !Ascii(e.codec ?? "", 8))
                { error = "Entry '" + e.tag + "' has a tag or codec that is not short ASCII."; return false; }
                if (e.data == null || e.data.Length == 0) { error = "The " + e.tag + " entry is empty."; return false; }
                if (!seen.Add(e.tag)) { error = "The tag '" + e.tag + "' appears twice."; return false; }
            }

            var manifest = new StringBuilder();
            if (meta != null)
            {
                for (int i = 0; i < meta.Count; i++)
                {
                    // Newlines and '=' are replaced so each pair stays one 'key = value' line: the
                    // key "a=b" becomes "a-b", and pairs whose key ends up empty are dropped.
                    string key = (meta[i].Key ?? "").Replace("\n", " ").Replace("=", "-").Trim();
                    string value = (meta[i].Value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                    if (key.Length == 0) continue;
                    manifest.Append(key).Append(" = ").Append(value).Append('\n');
                }
            }
            byte[] manifestBytes = Encoding.UTF8.GetBytes(manifest.ToString());

            // Sections follow each other with no gaps: the index starts right after the manifest
            // bytes, and the payloads start after Count index entries.
            long manifestOffset = MpbrFile.HeaderSize;
            long indexOffset = manifestOffset + manifestBytes.Length;
            long payloadOffset = indexOffset + (long)entries.Count * MpbrFile.EntrySize;
            string temp = path + ".tmp";
            try
            {
                using (FileStream fs = File.Create(temp))
                using (BinaryWriter w = new BinaryWriter(fs))
                {
                    // The magic, two ushort versions and six uints make 32 bytes; the rest of the
                    // header is zero-filled up to HeaderSize.
                    w.Write(new[] { (byte)'M', (byte)'P', (byte)'B', (byte)'R' });
                    w.Write((ushort)MpbrFile.Major);
                    w.Write((ushort)MpbrFile.Minor);
                    w.Write((uint)MpbrFile.HeaderSize);
                    w.Write((uint)MpbrFile.EntrySize);
                    w.Write((uint)entries.Count);
                    w.Write((uint)manifestOffset);
                    w.Write((uint)manifestBytes.Length);
                    w.Write((uint)indexOffset);
                    w.Write(new byte[MpbrFile.HeaderSize - 32]);
                    w.Write(manifestBytes);

                    // Running payload offset: with payloads of 100 and 250 bytes, the first sits
                    // at payloadOffset and the second at payloadOffset + 100, matching the order
                    // they are written below.
                    long offset = payloadOffset;
                    for (int i = 0; i < entries.Count; i++)
                    {
                        MpbrWriteEntry e = entries[i];
                        w.Write(Fixed(e.tag, MpbrFile.MinHeaderSize));
                        w.Write(Fixed(e.codec ?? "", 8));
                        w.Write((byte)e.colorSpace);
                        w.Write((byte)(e.required ? MpbrFile.FlagRequired : 0));
                        w.Write((ushort)0);
                        // Negative sizes are stored as 0 instead of wrapping to a huge unsigned
                        // number.
                        w.Write((uint)Math.Max(0, e.width));
                        w.Write((uint)Math.Max(0, e.height));
                        w.Write((uint)0);
                        w.Write((ulong)offset);
                        w.Write((ulong)e.data.Length);
                        // Zero padding brings each entry up to EntrySize.
                        w.Write(new byte[MpbrFile.EntrySize - 72]);
                        offset += e.data.Length;
                    }
                    for (int i = 0; i < entries.Count; i++) w.Write(entries[i].data);
                }
                // File.Move throws when the destination exists, so an existing pack is deleted
                // first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not write the pack: " + ex.Message;
                // Cleanup failures are swallowed so the returned error stays the one from the
                // write.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
                return false;
            }
        }

        static bool Ascii(string s, int max)
        {
            // Any character outside printable ASCII, including a tab or a non-Latin letter,
            // rejects the string.
            if (s.Length > max) return false;
            for (int i = 0; i < s.Length; i++) if (s[i] < 0x20 || s[i] > 0x7E) return false;
            return true;
        }

        static byte[] Fixed(string s, int size)
        {
            var b = new byte[size];
            // Copies at most size characters; shorter strings leave the remaining bytes zero.
            Encoding.ASCII.GetBytes(s, 0, Math.Min(s.Length, size), b, 0);
            return b;
        }
    }
}
