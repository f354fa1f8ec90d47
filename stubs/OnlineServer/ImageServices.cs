// Stand-in for the AI brush's image services, the Google image API (POST .../interactions) and a ComfyUI server
// (/system_stats, /object_info, /upload/image, /prompt, /history/<id>, /view, /interrupt, /queue). Image
// generation can't be had here, so this one is plain: each answers in its own format with the request's own
// input picture (Google's scaled to the image size the request names). ComfyUI's model lists are the files in
// comfyui/models/<kind>/, its uploads go to comfyui/input/ and its results to comfyui/output/.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;

class ImageServices
{
    /// <summary>The model loaders ComfyUI is asked about: node, its file input, and the models folder it lists.</summary>
    static readonly string[,] Loaders =
    {
        { "CheckpointLoaderSimple", "ckpt_name", "checkpoints" },
        { "UNETLoader", "unet_name", "diffusion_models" },
        { "CLIPLoader", "clip_name", "text_encoders" },
        { "VAELoader", "vae_name", "vae" },
        { "LoraLoaderModelOnly", "lora_name", "loras" },
    };

    readonly string comfy;
    readonly object gate = new object();
    /// <summary>Per queued prompt id: the SaveImage node's id and the file it saved.</summary>
    readonly Dictionary<string, string[]> history = new Dictionary<string, string[]>();
    int saved;

    public ImageServices(string comfy)
    {
        this.comfy = comfy;
        Directory.CreateDirectory(Path.Combine(comfy, "input"));
        Directory.CreateDirectory(Path.Combine(comfy, "output"));
    }

    /// <summary>Google: the first image of the request's input comes back as the output image, at the request's image size.</summary>
    public void Google(HttpListenerContext context)
    {
        if (string.IsNullOrEmpty(context.Request.Headers["x-goog-api-key"]))
        {
            OnlineServer.Status(context, 401, "{\"error\":{\"message\":\"API key not valid.\"}}");
            return;
        }
        Dictionary<string, object> body = OnlineServer.Decode(OnlineServer.ReadBody(context.Request)) as Dictionary<string, object>;
        object[] input = body != null && body.ContainsKey("input") ? body["input"] as object[] : null;
        foreach (object part in input ?? new object[0])
        {
            Dictionary<string, object> p = part as Dictionary<string, object>;
            if (p == null || !"image".Equals(Get(p, "type")) || Get(p, "data") == null) continue;
            string data = Scaled((string)Get(p, "data"), Get(body, "response_format") as Dictionary<string, object>);
            OnlineServer.Json(context, new Dictionary<string, object>
            {
                { "outputs", new[] { new Dictionary<string, object> { { "type", "image" }, { "data", data } } } },
            });
            return;
        }
        OnlineServer.Status(context, 400, "{\"error\":{\"message\":\"The request has no input image.\"}}");
    }

    /// <summary>The picture at the response format's image_size ("1K", the default: 1024 pixels on the long side) and
    /// aspect_ratio ("1:1" the default), as its mime_type asks: JPEG for "image/jpeg" (opaque, as the service's
    /// answers are), else PNG.</summary>
    static string Scaled(string base64, Dictionary<string, object> format)
    {
        format = format ?? new Dictionary<string, object>();
        string[] ratio = (Get(format, "aspect_ratio") as string ?? "1:1").Split(':');
        int side = int.Parse((Get(format, "image_size") as string ?? "1K").TrimEnd('K')) * 1024;
        int w = int.Parse(ratio[0]), h = int.Parse(ratio[1]);
        using (Image input = Image.FromStream(new MemoryStream(Convert.FromBase64String(base64))))
        using (Bitmap output = new Bitmap(input, w >= h ? side : side * w / h, h >= w ? side : side * h / w))
        using (MemoryStream file = new MemoryStream())
        {
            output.Save(file, "image/jpeg".Equals(Get(format, "mime_type")) ? ImageFormat.Jpeg : ImageFormat.Png);
            return Convert.ToBase64String(file.ToArray());
        }
    }

    public void Comfy(HttpListenerContext context, string path)
    {
        if (path == "/system_stats")
        {
            OnlineServer.Json(context, new Dictionary<string, object>
            {
                { "system", new Dictionary<string, object> { { "comfyui_version", "stand-in" } } },
                { "devices", new[] { new Dictionary<string, object> { { "name", "none (plain stand-in)" } } } },
            });
        }
        else if (path.StartsWith("/object_info/")) OnlineServer.Json(context, ObjectInfo(path.Substring(13)));
        else if (path == "/upload/image") Upload(context);
        else if (path == "/prompt") Queue(context);
        else if (path.StartsWith("/history/")) OnlineServer.Json(context, History(path.Substring(9)));
        else if (path == "/view") OnlineServer.Bytes(context, View(context.Request.QueryString), "image/png");
        else if (path == "/interrupt" || path == "/queue") OnlineServer.Json(context, new Dictionary<string, object>());
        else OnlineServer.Status(context, 404, "{\"error\":{\"message\":\"nothing here\"}}");
    }

    /// <summary>A loader lists the files of its models folder; any other node is there, with no inputs.</summary>
    object ObjectInfo(string node)
    {
        Dictionary<string, object> required = new Dictionary<string, object>();
        for (int i = 0; i < Loaders.GetLength(0); i++)
        {
            if (Loaders[i, 0] != node) continue;
            string dir = Path.Combine(Path.Combine(comfy, "models"), Loaders[i, 2]);
            List<string> names = new List<string>();
            if (Directory.Exists(dir)) foreach (string f in Directory.GetFiles(dir)) names.Add(Path.GetFileName(f));
            names.Sort(StringComparer.Ordinal);
            required[Loaders[i, 1]] = new object[] { names };
        }
        return new Dictionary<string, object> { { node, new Dictionary<string, object> { { "input", new Dictionary<string, object> { { "required", required } } } } } };
    }

    void Upload(HttpListenerContext context)
    {
        MultipartForm form = MultipartForm.Read(context.Request);
        string name;
        if (!form.fields.ContainsKey("image") || !form.fileNames.TryGetValue("image", out name) || Path.GetFileName(name).Length == 0)
        {
            OnlineServer.Status(context, 400, "{\"error\":{\"message\":\"no image\"}}");
            return;
        }
        name = Path.GetFileName(name);
        File.WriteAllBytes(Path.Combine(Path.Combine(comfy, "input"), name), form.fields["image"]);
        OnlineServer.Json(context, new Dictionary<string, object> { { "name", name }, { "subfolder", "" }, { "type", "input" } });
    }

    /// <summary>/prompt: the graph's LoadImage picture is saved as its SaveImage output, and the job is done at once.</summary>
    void Queue(HttpListenerContext context)
    {
        Dictionary<string, object> body = OnlineServer.Decode(OnlineServer.ReadBody(context.Request)) as Dictionary<string, object>;
        Dictionary<string, object> graph = body != null && body.ContainsKey("prompt") ? body["prompt"] as Dictionary<string, object> : null;
        string image = null, saveNode = "0", prefix = "ComfyUI";
        foreach (KeyValuePair<string, object> node in graph ?? new Dictionary<string, object>())
        {
            Dictionary<string, object> n = node.Value as Dictionary<string, object>;
            Dictionary<string, object> inputs = n != null ? Get(n, "inputs") as Dictionary<string, object> : null;
            if (inputs == null) continue;
            if ("LoadImage".Equals(Get(n, "class_type")) && image == null) image = Get(inputs, "image") as string;
            if ("SaveImage".Equals(Get(n, "class_type")))
            {
                saveNode = node.Key;
                prefix = Get(inputs, "filename_prefix") as string ?? prefix;
            }
        }
        string source = image != null ? Path.Combine(Path.Combine(comfy, "input"), image) : null;
        if (source == null || image.Contains("..") || !File.Exists(source))
        {
            OnlineServer.Status(context, 400, "{\"error\":{\"message\":\"Prompt outputs failed validation\",\"details\":\"LoadImage: no such input image\"},\"node_errors\":{}}");
            return;
        }
        string id = Guid.NewGuid().ToString();
        lock (gate)
        {
            string output = Path.GetFileName(prefix) + "_" + (++saved).ToString("00000") + "_.png";
            File.Copy(source, Path.Combine(Path.Combine(comfy, "output"), output), true);
            history[id] = new[] { saveNode, output };
        }
        OnlineServer.Json(context, new Dictionary<string, object> { { "prompt_id", id } });
    }

    object History(string id)
    {
        string[] entry;
        lock (gate)
        {
            if (!history.TryGetValue(id, out entry)) return new Dictionary<string, object>();
        }
        Dictionary<string, object> image = new Dictionary<string, object> { { "filename", entry[1] }, { "subfolder", "" }, { "type", "output" } };
        return new Dictionary<string, object>
        {
            { id, new Dictionary<string, object>
                {
                    { "outputs", new Dictionary<string, object> { { entry[0], new Dictionary<string, object> { { "images", new[] { image } } } } } },
                    { "status", new Dictionary<string, object> { { "status_str", "success" } } },
                } },
        };
    }

    byte[] View(System.Collections.Specialized.NameValueCollection query)
    {
        string type = query["type"] ?? "output", sub = query["subfolder"] ?? "", name = query["filename"] ?? "";
        if ((type != "output" && type != "input") || sub.Contains("..") || name.Contains("..")) return null;
        string path = Path.Combine(Path.Combine(Path.Combine(comfy, type), sub), name);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    static object Get(Dictionary<string, object> d, string key)
    {
        object v;
        return d.TryGetValue(key, out v) ? v : null;
    }
}
