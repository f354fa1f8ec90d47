using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Reads Image datablocks from a .blend and finds their files on disk.
/// </summary>
public static class BlendImageReader
{
    public static BlendImageData Read(BlendStructView im)
    {
        BlendImageData img = new BlendImageData();
        if (im == null) return img;
        img.name = im.IdName();
        img.filePath = im.Has("filepath") ? im.String("filepath") : im.String("name");
        img.source = im.Int("source", BlendImageData.SourceFile);
        BlendStructView cs = im.Embedded("colorspace_settings");
        if (cs != null) img.colorspace = cs.String("name");
        List<int> tiles = new List<int>();
        foreach (BlendStructView t in im.List("tiles", "ImageTile"))
        {
            int n = t.Int("tile_number");
            if (n > 0) tiles.Add(n);
        }
        img.tiles = tiles.ToArray();
        img.packed = ReadPacked(im);
        return img;
    }

    /// <summary>Bytes of the first packed file (the older single packedfile pointer, or the packedfiles list).</summary>
    static byte[] ReadPacked(BlendStructView im)
    {
        BlendStructView pf = im.Has("packedfile") ? im.DerefAs("packedfile", "PackedFile") : null;
        if (pf == null && im.Has("packedfiles"))
        {
            foreach (BlendStructView ipf in im.List("packedfiles", "ImagePackedFile"))
            {
                pf = ipf.DerefAs("packedfile", "PackedFile");
                if (pf != null) break;
            }
        }
        if (pf == null) return null;
        int size = pf.Int("size");
        BlendBlock data = pf.DerefBlock("data");
        if (data == null || size <= 0) return null;
        long at = data.bodyOffset + (long)(pf.Pointer("data") - data.oldPtr);
        if (at < data.bodyOffset || at + size > data.bodyOffset + data.length) return null;
        byte[] bytes = new byte[size];
        Array.Copy(pf.file.data, at, bytes, 0, size);
        return bytes;
    }

    /// <summary>
    /// The image's file on disk, or null. "//" paths are relative to the .blend's folder; a UDIM
    /// path takes udimTile in place of its &lt;UDIM&gt; token (or its 1001 tile number). When
    /// the stored path is missing, the file name is looked for beside the .blend and in its
    /// textures folder.
    /// </summary>
    public static string Resolve(BlendImageData img, string blendPath, int udimTile)
    {
        if (img == null || string.IsNullOrEmpty(img.filePath)) return null;
        string blendDir = "";
        try
        {
            blendDir = string.IsNullOrEmpty(blendPath) ? "" : Path.GetDirectoryName(Path.GetFullPath(blendPath));
        }
        catch (Exception)
        {
            blendDir = "";
        }
        string raw = img.filePath.Replace('\\', '/');
        if (udimTile > 0)
        {
            if (raw.Contains("<UDIM>")) raw = raw.Replace("<UDIM>", udimTile.ToString());
            else if (raw.Contains("1001")) raw = raw.Replace("1001", udimTile.ToString());
        }
        List<string> candidates = new List<string>();
        if (raw.StartsWith("//"))
        {
            if (blendDir.Length > 0) candidates.Add(Path.Combine(blendDir, raw.Substring(2)));
        }
        else
        {
            candidates.Add(raw);
        }
        string fileName = Path.GetFileName(raw);
        if (blendDir.Length > 0 && fileName.Length > 0)
        {
            candidates.Add(Path.Combine(blendDir, fileName));
            candidates.Add(Path.Combine(Path.Combine(blendDir, "textures"), fileName));
        }
        foreach (string c in candidates)
        {
            try
            {
                string full = Path.GetFullPath(c);
                if (File.Exists(full)) return full;
            }
            catch (Exception)
            {
            }
        }
        return null;
    }
}
