// Stand-in for the material catalogue servers (JalnoNor Materials, ambientCG, Poly Haven): their catalogues,
// built from a folder of texture files, one subfolder a material, its maps named by suffix (Brick_Color.png,
// Brick_Roughness.png, ...). Each material's thumbnail is its color map scaled down, and its zip holds its
// maps; both are made from the files when asked for. Only the fields the app reads are written.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;

class MaterialCatalogues
{
    /// <summary>The map suffixes, as the catalogues name the maps.</summary>
    static readonly string[] Suffixes = { "Color", "Roughness", "Metalness", "NormalGL", "AmbientOcclusion", "Displacement" };
    /// <summary>Poly Haven's key for each suffix above, in the same order.</summary>
    static readonly string[] PolyHavenKeys = { "Diffuse", "Rough", "metal", "nor_gl", "AO", "Displacement" };

    readonly string folder;
    readonly string site;

    public MaterialCatalogues(string folder, string site)
    {
        this.folder = folder;
        this.site = site;
    }

    /// <summary>One material: its id (the subfolder's name) and the file of each suffix it has, else null.</summary>
    class Material
    {
        public string id;
        public string[] maps = new string[Suffixes.Length];
        public string ZipUrl(string site) { return site + "/materials/" + Uri.EscapeDataString(id) + ".zip"; }
        public string ThumbUrl(string site) { return site + "/materials/" + Uri.EscapeDataString(id) + "/thumbnail.png"; }
        public string Lead { get { return maps[0] ?? Array.Find(maps, m => m != null); } }
        /// <summary>"1K" for a map up to 1024 pixels wide, "2K" up to 2048, and so on.</summary>
        public string Resolution { get { int w = Width(Lead); return Math.Max(1, (w + 1023) / 1024) + "K"; } }
        public string Format { get { return Path.GetExtension(Lead).ToLowerInvariant() == ".png" ? "PNG" : "JPG"; } }
    }

    List<Material> Read()
    {
        List<Material> list = new List<Material>();
        if (!Directory.Exists(folder)) return list;
        string[] dirs = Directory.GetDirectories(folder);
        Array.Sort(dirs, StringComparer.Ordinal);
        foreach (string dir in dirs)
        {
            Material m = new Material { id = Path.GetFileName(dir) };
            foreach (string file in Directory.GetFiles(dir))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") continue;
                string stem = Path.GetFileNameWithoutExtension(file);
                for (int i = 0; i < Suffixes.Length; i++)
                    if (stem.EndsWith(Suffixes[i], StringComparison.OrdinalIgnoreCase) && m.maps[i] == null) m.maps[i] = file;
            }
            if (m.Lead != null) list.Add(m);
        }
        return list;
    }

    Material Find(string id)
    {
        return Read().Find(m => m.id == id);
    }

    List<string> MapNames(Material m)
    {
        List<string> names = new List<string>();
        for (int i = 0; i < Suffixes.Length; i++) if (m.maps[i] != null) names.Add(Suffixes[i]);
        return names;
    }

    /// <summary>JalnoNor Materials: catalog.json.</summary>
    public object JalnoNorCatalog()
    {
        List<object> assets = new List<object>();
        foreach (Material m in Read())
        {
            assets.Add(new Dictionary<string, object>
            {
                { "id", m.id }, { "title", m.id }, { "thumbnail", m.ThumbUrl(site) }, { "maps", MapNames(m) },
                { "downloads", new[] { new Dictionary<string, object> { { "resolution", m.Resolution }, { "url", m.ZipUrl(site) }, { "size", Zip(m).Length } } } },
            });
        }
        return new Dictionary<string, object> { { "assets", assets } };
    }

    /// <summary>ambientCG: one page of /api/v3/assets, limit and offset as asked, the next page's address first.</summary>
    public object AmbientCgPage(NameValueCollection query, string url)
    {
        List<Material> all = Read();
        int limit = Math.Max(1, Int(query["limit"], 100));
        int offset = Math.Max(0, Int(query["offset"], 0));
        List<object> assets = new List<object>();
        for (int i = offset; i < all.Count && i < offset + limit; i++)
        {
            Material m = all[i];
            assets.Add(new Dictionary<string, object>
            {
                { "assetId", m.id }, { "title", m.id }, { "thumbnails", new Dictionary<string, object> { { "256-PNG", m.ThumbUrl(site) } } },
                { "maps", MapNames(m) },
                { "downloads", new[] { new Dictionary<string, object> { { "attributes", m.Resolution + "-" + m.Format }, { "extension", "zip" }, { "url", m.ZipUrl(site) }, { "size", Zip(m).Length } } } },
            });
        }
        string next = null;
        if (offset + limit < all.Count)
        {
            UriBuilder b = new UriBuilder(url);
            NameValueCollection q = System.Web.HttpUtility.ParseQueryString(b.Query);
            q["offset"] = (offset + limit).ToString();
            b.Query = q.ToString();
            next = b.Uri.AbsoluteUri;
        }
        return new Dictionary<string, object> { { "nextPageHttp", next }, { "assets", assets } };
    }

    /// <summary>Poly Haven: /assets?t=textures, one object keyed by id.</summary>
    public object PolyHavenAssets()
    {
        Dictionary<string, object> list = new Dictionary<string, object>();
        foreach (Material m in Read()) list[m.id] = new Dictionary<string, object> { { "name", m.id }, { "thumbnail_url", m.ThumbUrl(site) } };
        return list;
    }

    /// <summary>Poly Haven: /files/&lt;id&gt;, keyed by map, then resolution, then format.</summary>
    public object PolyHavenFiles(string id)
    {
        Material m = Find(id);
        if (m == null) return null;
        Dictionary<string, object> files = new Dictionary<string, object>();
        string res = m.Resolution.ToLowerInvariant();
        for (int i = 0; i < Suffixes.Length; i++)
        {
            if (m.maps[i] == null) continue;
            string format = Path.GetExtension(m.maps[i]).ToLowerInvariant() == ".png" ? "png" : "jpg";
            Dictionary<string, object> file = new Dictionary<string, object>
            {
                { "url", site + "/materials/" + Uri.EscapeDataString(m.id) + "/" + Uri.EscapeDataString(Path.GetFileName(m.maps[i])) },
                { "size", new FileInfo(m.maps[i]).Length },
            };
            files[PolyHavenKeys[i]] = new Dictionary<string, object> { { res, new Dictionary<string, object> { { format, file } } } };
        }
        return files;
    }

    /// <summary>"&lt;id&gt;.zip", "&lt;id&gt;/thumbnail.png" or "&lt;id&gt;/&lt;map file&gt;"; null when there is no such file.</summary>
    public byte[] File(string path)
    {
        if (path.EndsWith(".zip") && path.IndexOf('/') < 0)
        {
            Material zipped = Find(path.Substring(0, path.Length - 4));
            return zipped != null ? Zip(zipped) : null;
        }
        int slash = path.IndexOf('/');
        Material m = slash > 0 ? Find(path.Substring(0, slash)) : null;
        if (m == null) return null;
        string name = path.Substring(slash + 1);
        if (name == "thumbnail.png") return Thumbnail(m.Lead);
        string map = Array.Find(m.maps, f => f != null && Path.GetFileName(f) == name);
        return map != null ? System.IO.File.ReadAllBytes(map) : null;
    }

    /// <summary>The material's maps in one zip, under their own names.</summary>
    static byte[] Zip(Material m)
    {
        using (MemoryStream buffer = new MemoryStream())
        {
            using (ZipArchive zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            {
                foreach (string map in m.maps)
                    if (map != null) zip.CreateEntryFromFile(map, Path.GetFileName(map), CompressionLevel.NoCompression);
            }
            return buffer.ToArray();
        }
    }

    /// <summary>The image scaled to at most 256 pixels a side, as PNG; null when it does not read.</summary>
    static byte[] Thumbnail(string file)
    {
        try
        {
            using (Image image = Image.FromFile(file))
            {
                float scale = Math.Min(1f, 256f / Math.Max(image.Width, image.Height));
                using (Bitmap small = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                using (MemoryStream png = new MemoryStream())
                {
                    small.Save(png, ImageFormat.Png);
                    return png.ToArray();
                }
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The image's width in pixels, 0 when it does not read.</summary>
    internal static int Width(string file)
    {
        try
        {
            using (Image image = Image.FromFile(file)) return image.Width;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    static int Int(string text, int fallback)
    {
        int value;
        return int.TryParse(text, out value) ? value : fallback;
    }
}
