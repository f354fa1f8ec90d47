using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Decides what goes back into a .blend by material NAME, not by position.
/// The file's own material order no longer matters: a material is found by its
/// name, and any channel that is not wired to an Image Texture is reported as missing.
///
/// A material's image is only rewritten when it is wired to a plain Image
/// Texture node, and only that channel of it changes. If the image is shared
/// with another material, both follow, and that is reported.
/// </summary>
public static class BlendNativeRelinkPlanner
{
    /// <summary>
    /// Each part's material is looked up by exact name; a name absent from the file is reported in
    /// missing and skipped, never matched by position. Writes are grouped by image index so that
    /// several channels painted into one image are merged into a single rebuilt file.
    /// </summary>
    public static List<BlendRelinkEntry> Plan(BlendDocument doc, List<BlendWriteBackPart> parts, string blendPath,
                                              List<string> notes, List<string> missing)
    {
        var relinks = new List<BlendRelinkEntry>();
        // Dictionary order decides the order of the returned relinks, so callers must not rely on
        // it.
        var perImage = new Dictionary<int, List<Write>>();                 // image index -> writes
        // Materials painted in this run; the shared-image note skips them because their change is
        // intended.
        var handled = new HashSet<string>();

        string blendDir = Path.GetDirectoryName(Path.GetFullPath(blendPath));

        for (int p = 0; p < parts.Count; p++)
        {
            var part = parts[p];

            BlendMaterialData mat = null;
            for (int i = 0; i < doc.materials.Count; i++)
            {
                if (doc.materials[i].name == part.material) { mat = doc.materials[i]; break; }
            }
            // If two materials in the file share a name, the first one wins.
            if (mat == null) { missing.Add("material '" + part.material + "' is not used by the scene in the file"); continue; }
            handled.Add(mat.name);

            foreach (var kv in part.files)
            {
                BlendChannelInput input = InputFor(mat, kv.Key);
                if (input == null || input.kind != BlendInputKind.Image || input.imageIndex < 0)
                {
                    missing.Add("'" + mat.name + "' has no Image Texture on " + Label(kv.Key));
                    continue;
                }
                // A source of 6 is treated as UDIM; such tiled images are reported and left
                // untouched.
                if (doc.images[input.imageIndex].source == 6)
                {
                    missing.Add("'" + mat.name + "' " + Label(kv.Key) + " is a UDIM image");
                    continue;
                }

                var w = new Write();
                w.key = kv.Key;
                w.file = kv.Value;
                // An Alpha socket always writes component 3, whatever channel the input names; a
                // channel of -1 means the whole RGB.
                w.component = input.imageOutput == "Alpha" ? 3 : input.channel;
                w.invert = input.invert;

                if (!perImage.TryGetValue(input.imageIndex, out var list))
                {
                    list = new List<Write>();
                    perImage[input.imageIndex] = list;
                }
                list.Add(w);
            }
        }

        foreach (var kv in perImage)
        {
            var img = doc.images[kv.Key];
            var writes = kv.Value;

            string newPath;
            string colorspace;

            // A single full-RGB write that is not inverted can link the painted file directly.
            // Anything else (a packed channel, an inversion, or several writes to one image) needs
            // a rebuilt image.
            if (writes.Count == 1 && writes[0].component < 0 && !writes[0].invert)
            {
                newPath = writes[0].file;
                // A direct link picks the colour space from the key, so only base color and emission
                // are sRGB. A rebuilt image keeps the colour space of the original image.
                colorspace = writes[0].key == "base_color" || writes[0].key == "emission" ? "sRGB" : "Non-Color";
            }
            else
            {
                newPath = Compose(img, writes, blendPath, blendDir);
                if (newPath == null)
                {
                    missing.Add("image '" + img.name + "' could not be rebuilt with the painted channels");
                    continue;
                }
                colorspace = img.colorspace;
            }

            var r = new BlendRelinkEntry();
            r.imageName = img.name;
            r.newPath = RelativeTo(blendDir, newPath);
            r.colorspace = colorspace;
            relinks.Add(r);

            // Shared images are rewritten for every user, so materials outside this run are named
            // in notes rather than skipped.
            for (int i = 0; i < doc.materials.Count; i++)
            {
                var other = doc.materials[i];
                if (handled.Contains(other.name)) continue;
                if (Uses(other, kv.Key))
                    notes.Add("image '" + img.name + "' is also used by material '" + other.name +
                              "', which now shows the painted map too.");
            }
        }

        // The names are the join, and the file is free to order them itself.

        return relinks;
    }

    /// <summary>
    /// One painted texture carries several .blend channels (Base Color alpha
    /// goes to Transmission, for instance). Rebuild the image: start from the
    /// original, write the painted red into each channel it is wired to.
    /// </summary>
    static string Compose(BlendImageData img, List<Write> writes, string blendPath, string blendDir)
    {
        // The first painted file sets the output size, and the original is resampled to fit it.
        // For example, a 2048 original read at 1024 wide takes every second pixel, since ox = x *
        // 2048 / 1024.
        Texture2D original;
        if (img.packed != null)
        {
            original = ImageFileLoader.LoadFromBytes(img.packed, img.filePath, true, false);
        }
        else
        {
            string disk = BlendImageReader.Resolve(img, blendPath, 0);
            original = disk != null ? ImageFileLoader.Load(disk, true, false) : null;
        }

        var first = ImageFileLoader.Load(writes[0].file, true, false);
        if (first == null)
        {
            if (original != null) Object.Destroy(original);
            return null;
        }

        int w = first.width;
        int h = first.height;
        var pixels = new Color32[w * h];

        // Channels that are not painted keep the original's values. Without a readable original
        // they start as black with alpha 255.
        if (original != null && original.isReadable)
        {
            var src = original.GetPixels32();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int ox = x * original.width / w;
                    int oy = y * original.height / h;
                    pixels[y * w + x] = src[oy * original.width + ox];
                }
        }
        else
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(0, 0, 0, 255);
        }

        for (int k = 0; k < writes.Count; k++)
        {
            var tex = k == 0 ? first : ImageFileLoader.Load(writes[k].file, true, false);
            // A painted file that fails to load is skipped, so its channel keeps the original's
            // value instead of failing the whole image.
            if (tex == null || !tex.isReadable) continue;

            var src = tex.GetPixels32();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = x * tex.width / w;
                    int sy = y * tex.height / h;
                    var s = src[sy * tex.width + sx];
                    var d = pixels[y * w + x];

                    // Packed channels take the painted red only, because the painted maps are
                    // grayscale.
                    byte v = writes[k].invert ? (byte)(255 - s.r) : s.r;
                    switch (writes[k].component)
                    {
                        case 0: d.r = v; break;
                        case 1: d.g = v; break;
                        case 2: d.b = v; break;
                        case 3: d.a = v; break;
                        default: d.r = writes[k].invert ? (byte)(255 - s.r) : s.r;
                                 d.g = writes[k].invert ? (byte)(255 - s.g) : s.g;
                                 d.b = writes[k].invert ? (byte)(255 - s.b) : s.b;
                                 break;
                    }
                    pixels[y * w + x] = d;
                }

            // The first texture is kept until after the loop because it is also used for the size;
            // it is destroyed below.
            if (k > 0) Object.Destroy(tex);
        }

        Object.Destroy(first);
        if (original != null) Object.Destroy(original);

        // The output is created as a linear texture so that stored bytes are written to the PNG
        // unchanged.
        var outTex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
        outTex.SetPixels32(pixels);
        outTex.Apply(false, false);

        string name = BlendMapWriter.Safe(Path.GetFileNameWithoutExtension(img.filePath.Length > 0 ? img.filePath : img.name));
        string dir = Path.Combine(blendDir, "textures");
        // The output name depends only on the image, so a later run overwrites the same file. The
        // textures folder beside the .blend is created when it does not exist yet.
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, name + "_jalnonor.png");
        File.WriteAllBytes(path, outTex.EncodeToPNG());
        Object.Destroy(outTex);
        return path;
    }

    static BlendChannelInput InputFor(BlendMaterialData m, string key)
    {
        switch (key)
        {
            case "base_color": return m.baseColor;
            case "metallic":   return m.metallic;
            case "roughness":  return m.roughness;
            case "normal":     return m.normal;
            case "height":     return m.height;
            case "emission":   return m.emission;
        }
        return null;
    }

    static bool Uses(BlendMaterialData m, int imageIndex)
    {
        // Alpha is checked here even though it cannot be painted, so sharing through an alpha
        // input is also reported.
        var inputs = new[] { m.baseColor, m.metallic, m.roughness, m.normal, m.height, m.alpha, m.emission };
        for (int i = 0; i < inputs.Length; i++)
            if (inputs[i].kind == BlendInputKind.Image && inputs[i].imageIndex == imageIndex) return true;
        return false;
    }

    static string Label(string key)
    {
        switch (key)
        {
            case "base_color": return "Base Color";
            case "metallic":   return "Metallic";
            case "roughness":  return "Roughness";
            case "normal":     return "Normal";
            case "height":     return "Height";
            case "emission":   return "Emission";
        }
        return key;
    }

    public static string RelativeTo(string blendDir, string file)
    {
        // The trailing separator stops a sibling folder such as "dir2" from matching "dir". A file
        // inside the folder gets Blender's "//" relative prefix; any other file keeps an absolute
        // path with forward slashes.
        string dir = Path.GetFullPath(blendDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(file);
        if (full.StartsWith(dir, System.StringComparison.OrdinalIgnoreCase))
            return "//" + full.Substring(dir.Length).Replace('\\', '/');
        return full.Replace('\\', '/');
    }

    class Write
    {
        public string key;
        public string file;
        /// <summary>
        /// -1 means RGB; 0 to 3 mean R, G, B, A.
        /// </summary>
        public int component;     // -1 RGB, else 0..3
        public bool invert;
    }
}
