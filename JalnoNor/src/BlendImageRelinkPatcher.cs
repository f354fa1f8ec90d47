using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>
/// Writes image path changes into a COPY of a .blend file.
///
///   path      The new path is written into the Image's own fixed-size path field, padded
///             with zeros, so no block changes size.  The source is set to FILE and the
///             packed file is cleared so the new path is what gets loaded.
///   colorspace  When an entry names one, that Image's own colorspace_settings.name is written.
///   linked    A linked Image (one owned by a library) is never touched.
///   output    The copy is written gzip-compressed when the original was compressed at all,
///             otherwise as is, to a temporary file that then replaces the output.
/// </summary>
public static class BlendImageRelinkPatcher
{
    public static bool Patch(string sourcePath, string outputPath, List<BlendRelinkEntry> entries, out string report)
    {
        StringBuilder log = new StringBuilder();
        BlendFile blend = BlendFile.Open(File.ReadAllBytes(sourcePath));
        // The file is edited as a copy of its bytes, which are then written to outputPath.
        byte[] data = (byte[])blend.data.Clone();   // the original's bytes are never edited in place

        Dictionary<string, BlendRelinkEntry> byName = new Dictionary<string, BlendRelinkEntry>();
        // If two entries name the same image, the later entry wins.
        for (int i = 0; i < entries.Count; i++) { byName[entries[i].imageName] = entries[i]; }

        int applied = 0;
        List<BlendBlock> ims = blend.table.Code("IM");
        for (int bi = 0; bi < ims.Count; bi++)
        {
            BlendStructView view = blend.ViewOfBlock(ims[bi], "Image", 0);
            if (view == null) { continue; }
            string name = view.IdName();
            BlendRelinkEntry entry;
            if (!byName.TryGetValue(name, out entry)) { continue; }

            // A linked Image belongs to another file (library data).
            if (view.IsLinked())
            {
                log.Append("Image '").Append(name).Append("' is linked from another file - not changed.\n");
                continue;
            }

            BlendDnaField pathField = view.Field("filepath") ?? view.Field("name");
            byte[] path = Encoding.UTF8.GetBytes(entry.newPath);
            // One byte of the field is kept for the terminating zero. For example, a 1024-byte
            // field takes at most 1023 path bytes.
            if (pathField == null || path.Length > pathField.size - 1)
            {
                log.Append("Image '").Append(name).Append("': the new path is too long for the file (")
                   .Append(path.Length).Append(" bytes) - not changed.\n");
                continue;
            }

            // 1. Write the new path into the old string's own fixed field (zero-padded).
            WriteString(data, view.offset + pathField.offset, pathField.size, path);

            // 2. source = FILE: load the image from the new path.
            BlendDnaField source = view.Field("source");
            if (source != null && source.elementSize == 2)
            {
                // source is written as the 16-bit value 1, low byte first.
                data[view.offset + source.offset]     = 1;
                data[view.offset + source.offset + 1] = 0;
            }

            // 3. Drop the embedded packed file so it cannot override the new path.
            BlendDnaField packed = view.Field("packedfile");
            // The packed file pointer is cleared only if it really is a pointer, and packedfiles
            // only if it is stored inline, so no other layout is overwritten.
            if (packed != null && packed.isPointer) { Zero(data, view.offset + packed.offset, packed.size); }
            BlendDnaField packedFiles = view.Field("packedfiles");
            if (packedFiles != null && !packedFiles.isPointer) { Zero(data, view.offset + packedFiles.offset, packedFiles.size); }

            // 4. colorspace_settings.name — only this Image's own character array is written.
            if (!string.IsNullOrEmpty(entry.colorspace))
            {
                BlendStructView cs = view.Embedded("colorspace_settings");
                BlendDnaField csField = (cs != null) ? cs.Field("name") : null;
                if (csField != null)
                {
                    WriteString(data, cs.offset + csField.offset, csField.size, Encoding.UTF8.GetBytes(entry.colorspace));
                }
            }

            entry.applied = true;
            applied++;
        }

        // Every entry not applied in this call is reported as not found, including images that
        // were linked or whose path was too long.
        for (int i = 0; i < entries.Count; i++) { if (!entries[i].applied) { log.Append("Image '").Append(entries[i].imageName).Append("' was not found in the file.\n"); } }

        // A compressed original is written back gzip-compressed.
        bool wasGzip = blend.compression != "none";
        // The output is written in full to a side file first, so outputPath is only replaced after
        // a complete write.
        string tempOut = outputPath + ".writing";
        if (wasGzip)
        {
            using (FileStream fs = File.Create(tempOut))
            using (GZipStream gz = new GZipStream(fs, System.IO.Compression.CompressionLevel.Optimal))
            { gz.Write(data, 0, data.Length); }
        }
        else { File.WriteAllBytes(tempOut, data); }
        if (File.Exists(outputPath)) { File.Delete(outputPath); }
        File.Move(tempOut, outputPath);

        log.Insert(0, "Re-pointed " + applied + " image(s); wrote " + Path.GetFileName(outputPath) + (wasGzip ? " (gzip compressed)" : "") + ".\n");
        report = log.ToString();
        // This returns false when no image was changed, but the copy has still been written.
        return applied > 0;
    }

    /// <summary>Write a UTF-8 string into a fixed char[] field at 'at', zero-padded to the field size.</summary>
    static void WriteString(byte[] data, long at, int size, byte[] utf8)
    {
        int o = (int)at;
        // Longer input is cut to size - 1 bytes, so the field always ends in a zero.
        int len = Math.Min(utf8.Length, size - 1);   // keep the terminating zero
        Buffer.BlockCopy(utf8, 0, data, o, len);
        // The rest of the field is zeroed, so no bytes from the old, longer string remain.
        for (int i = len; i < size; i++) { data[o + i] = 0; }
    }

    static void Zero(byte[] data, long at, int size)
    { int o = (int)at; for (int i = 0; i < size; i++) { data[o + i] = 0; } }
}

/// <summary>One image to re-point: its name, the new path and optionally a colorspace name.</summary>
public class BlendRelinkEntry
{
    public bool   applied;
    public string imageName = "";
    public string newPath = "";
    public string colorspace = "";
}
