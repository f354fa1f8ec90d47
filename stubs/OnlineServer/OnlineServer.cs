// Stand-in for the servers the app's online jobs call (the JalnoNor Materials, ambientCG and Poly Haven
// catalogues, the Sketchfab and fab.com searches, the update site, the crash upload endpoint, and the Google
// and ComfyUI image services), which can't be reached here: one local HTTP server on 127.0.0.1 (also named
// localhost) that serves them from a folder.
//
// Usage: mono OnlineServer.exe <folder> <port>
//   <folder>/materials/<Material>/*_Color.png ...   the material catalogues (see MaterialCatalogues)
//   <folder>/models/*.obj ...                       the model searches (see ModelSearches)
//   <folder>/update/latest.txt                      the update manifest, served as it is
//   <folder>/crash/                                 where crash uploads land (see CrashUploads)
//   <folder>/comfyui/                               the ComfyUI stand-in's input, output and models (see ImageServices)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class OnlineServer
{
    static string root;
    static string site;
    static MaterialCatalogues materials;
    static ModelSearches models;
    static CrashUploads crash;
    static ImageServices images;

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: mono OnlineServer.exe <folder> <port>");
            return 2;
        }
        root = Path.GetFullPath(args[0]);
        // Every service answers over plain HTTP on this one local address, each under its own path
        // prefix, where the real services each answer on their own HTTPS host.
        site = "http://127.0.0.1:" + int.Parse(args[1]);
        materials = new MaterialCatalogues(Path.Combine(root, "materials"), site);
        models = new ModelSearches(Path.Combine(root, "models"), site);
        crash = new CrashUploads(Path.Combine(root, "crash"));
        images = new ImageServices(Path.Combine(root, "comfyui"));

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(site + "/");
        listener.Prefixes.Add("http://localhost:" + int.Parse(args[1]) + "/");
        listener.Start();
        Console.WriteLine("OnlineServer: serving " + root + " at " + site);
        while (listener.IsListening)
        {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(context));
        }
        return 0;
    }

    static void Serve(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
        try
        {
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            if (path == "/jalnonor-materials/catalog.json") Json(context, materials.JalnoNorCatalog());
            else if (path == "/ambientcg/api/v3/assets") Json(context, materials.AmbientCgPage(request.QueryString, request.Url.AbsoluteUri));
            else if (path == "/polyhaven/assets") Json(context, materials.PolyHavenAssets());
            else if (path.StartsWith("/polyhaven/files/")) Json(context, materials.PolyHavenFiles(path.Substring(17)));
            else if (path.StartsWith("/materials/")) Bytes(context, materials.File(path.Substring(11)), "application/octet-stream");
            else if (path == "/sketchfab/v3/search") Json(context, models.Sketchfab(request.QueryString));
            else if (path == "/fab/search") Json(context, models.Fab(request.QueryString));
            else if (path.StartsWith("/models/")) Bytes(context, models.File(path.Substring(8)), "application/octet-stream");
            else if (path.StartsWith("/update/")) Bytes(context, FileIn(Path.Combine(root, "update"), path.Substring(8)), "text/plain");
            else if (path == "/crash/upload" && request.HttpMethod == "POST") crash.Receive(context);
            else if (path == "/google/v1beta/interactions" && request.HttpMethod == "POST") images.Google(context);
            else if (path.StartsWith("/comfyui/")) images.Comfy(context, path.Substring(8));
            else Status(context, 404, "{\"error\":{\"message\":\"nothing here\"}}");
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("OnlineServer: " + request.Url.PathAndQuery + ": " + e);
            Status(context, 500, "{\"error\":{\"message\":" + new JavaScriptSerializer().Serialize(e.Message) + "}}");
        }
    }

    /// <summary>The bytes of a file directly inside folder, or null when there is none (no path climbs out).</summary>
    internal static byte[] FileIn(string folder, string name)
    {
        if (string.IsNullOrEmpty(name) || name.Contains("..") || name.Contains("/") || name.Contains("\\")) return null;
        string path = Path.Combine(folder, name);
        return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
    }

    internal static string Encode(object value)
    {
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
    }

    internal static object Decode(string json)
    {
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json);
    }

    internal static string ReadBody(HttpListenerRequest request)
    {
        using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) return reader.ReadToEnd();
    }

    internal static void Json(HttpListenerContext context, object value)
    {
        if (value == null) Status(context, 404, "{\"error\":{\"message\":\"not found\"}}");
        else Send(context, 200, Encoding.UTF8.GetBytes(Encode(value)), "application/json");
    }

    internal static void Bytes(HttpListenerContext context, byte[] data, string type)
    {
        if (data == null) Status(context, 404, "{\"error\":{\"message\":\"not found\"}}");
        else Send(context, 200, data, type);
    }

    internal static void Status(HttpListenerContext context, int code, string json)
    {
        Send(context, code, Encoding.UTF8.GetBytes(json), "application/json");
    }

    static void Send(HttpListenerContext context, int code, byte[] data, string type)
    {
        try
        {
            context.Response.StatusCode = code;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("OnlineServer: could not answer: " + e.Message);
        }
    }
}
