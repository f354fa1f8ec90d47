// Stand-in for the Sketchfab (GET /v3/search) and fab.com searches: their result pages, built from a folder
// of model files. Every file that is not a picture is a model, named by its file name; a picture of the same
// name beside it is its thumbnail. "q" keeps the models whose name holds it, "count" sets the page size, and
// "cursor" (handed back as cursors.next while more are left) says where the next page starts. Only the fields
// the app reads are written.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

class ModelSearches
{
    readonly string folder;
    readonly string site;

    public ModelSearches(string folder, string site)
    {
        this.folder = folder;
        this.site = site;
    }

    static bool IsPicture(string file)
    {
        string ext = Path.GetExtension(file).ToLowerInvariant();
        return ext == ".png" || ext == ".jpg" || ext == ".jpeg";
    }

    /// <summary>The models whose name holds q, in name order.</summary>
    List<string> Models(string q)
    {
        List<string> found = new List<string>();
        if (!Directory.Exists(folder)) return found;
        foreach (string file in Directory.GetFiles(folder))
        {
            if (IsPicture(file)) continue;
            if (string.IsNullOrEmpty(q) || Path.GetFileNameWithoutExtension(file).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) found.Add(file);
        }
        found.Sort(StringComparer.Ordinal);
        return found;
    }

    string Url(string file)
    {
        return site + "/models/" + Uri.EscapeDataString(Path.GetFileName(file));
    }

    /// <summary>The picture beside the model with the same name, or null.</summary>
    static string Picture(string model)
    {
        foreach (string ext in new[] { ".png", ".jpg", ".jpeg" })
        {
            string picture = Path.ChangeExtension(model, ext);
            if (System.IO.File.Exists(picture)) return picture;
        }
        return null;
    }

    /// <summary>One page: the rows made by row, and cursors.next while more are left.</summary>
    object Page(NameValueCollection query, Func<string, Dictionary<string, object>> row)
    {
        List<string> models = Models(query["q"]);
        int count, start;
        if (!int.TryParse(query["count"], out count) || count < 1) count = 24;
        if (!int.TryParse(query["cursor"], out start) || start < 0) start = 0;
        List<object> results = new List<object>();
        for (int i = start; i < models.Count && i < start + count; i++) results.Add(row(models[i]));
        string next = start + count < models.Count ? (start + count).ToString() : null;
        return new Dictionary<string, object> { { "results", results }, { "cursors", new Dictionary<string, object> { { "next", next } } } };
    }

    public object Sketchfab(NameValueCollection query)
    {
        return Page(query, model =>
        {
            Dictionary<string, object> row = new Dictionary<string, object>
            {
                { "uid", Path.GetFileNameWithoutExtension(model) }, { "name", Path.GetFileNameWithoutExtension(model) }, { "viewerUrl", Url(model) },
            };
            string picture = Picture(model);
            if (picture != null)
            {
                row["thumbnails"] = new Dictionary<string, object>
                {
                    { "images", new[] { new Dictionary<string, object> { { "url", Url(picture) }, { "width", MaterialCatalogues.Width(picture) } } } },
                };
            }
            return row;
        });
    }

    public object Fab(NameValueCollection query)
    {
        return Page(query, model =>
        {
            Dictionary<string, object> row = new Dictionary<string, object>
            {
                { "uid", Path.GetFileNameWithoutExtension(model) }, { "title", Path.GetFileNameWithoutExtension(model) }, { "url", Url(model) },
            };
            string picture = Picture(model);
            if (picture != null) row["thumbnail"] = Url(picture);
            return row;
        });
    }

    public byte[] File(string name)
    {
        return OnlineServer.FileIn(folder, name);
    }
}
