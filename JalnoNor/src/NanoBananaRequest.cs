using System.Text;

/// <summary>
/// Builds the request bodies. Kept as a pure function of its inputs - no Unity
/// types, no I/O - so the exact JSON that goes over the wire can be checked
/// without a network, a key, or a paid call.
/// </summary>
public static class NanoBananaRequest
{
    /// <summary>The interactions endpoint of the image service; the model id goes in the body.</summary>
    public const string Endpoint = "https://generativelanguage.googleapis.com/v1beta/interactions";
    /// <summary>The setting that points the client at another address of the same service.</summary>
    public const string EndpointKey = "smp.ai.google.url";
    public const string KeyHeader = "x-goog-api-key";

    // The model is shown the capture itself, so the aspect ratio is only a hint.
    public const string AspectRatio = "1:1";
    public const string ImageSize = "1K";
    public const string OutputMime = "image/jpeg";

    /// <summary>Where the user gets a key. The window links here. Kept next to the
    /// endpoint so it can never drift apart from the service JalnoNor actually calls.</summary>
    public const string KeyPageUrl = "https://aistudio.google.com/apikey";

    /// <summary>How long a single request may run. These calls return a whole image
    /// and are not fast, so the limit is generous rather than tight.</summary>
    public const int TimeoutSeconds = 120;

    /// <summary>Model id goes to the interaction body, not into the URL path.</summary>
    public static string Url(string model) => Endpoint;

    /// <param name="promptText">Composed prompt, see NanoBananaPrompt.</param>
    /// <param name="base64Png">The capture, base64'd PNG (no data: prefix).</param>
    public static string Body(string model, string promptText, string base64Png)
        => Body(model, promptText, base64Png, null, "");

    /// <summary>
    /// The request with an optional style reference.
    ///
    /// <paramref name="base64StylePng"/> is a SECOND image sent after <paramref name="styleGuard"/>,
    /// which tells the model it is a look to match rather than content in the scene. Passing null
    /// or empty sends the capture alone, same as every older call.
    /// </summary>
    public static string Body(string model, string promptText, string base64Png, string base64StylePng, string styleGuard)
    {
        // An empty model falls back to the default model id.
        string m = string.IsNullOrEmpty(model) ? NanoBananaKeyStore.DefaultModel : model.Trim();
        // Presized to the base64 length plus room for the fixed JSON around it.
        StringBuilder sb = new StringBuilder(base64Png != null ? base64Png.Length + 512 : 512);
        sb.Append('{');
        sb.Append("\"model\":\"").Append(Escape(m)).Append("\",");
        sb.Append("\"input\":[");
        sb.Append("{\"type\":\"text\",\"text\":\"").Append(Escape(promptText)).Append("\"},");
        sb.Append("{\"type\":\"image\",\"mime_type\":\"image/png\",\"data\":\"");
        // Appended raw, not escaped: base64 has no characters that need escaping in JSON.
        sb.Append(base64Png);
        sb.Append("\"}");
        // The guard names the roles by ORDER - the capture first, the swatch second - so it has to be
        // sent after the capture rather than folded into the first text block.
        if (!string.IsNullOrEmpty(base64StylePng))
        {
            sb.Append(",{\"type\":\"text\",\"text\":\"").Append(Escape(styleGuard)).Append("\"}");
            sb.Append(",{\"type\":\"image\",\"mime_type\":\"image/png\",\"data\":\"");
            sb.Append(base64StylePng);
            sb.Append("\"}");
        }
        sb.Append("],");
        sb.Append("\"response_format\":{\"type\":\"image\",");
        sb.Append("\"mime_type\":\"").Append(OutputMime).Append("\",");
        sb.Append("\"aspect_ratio\":\"").Append(AspectRatio).Append("\",");
        // The output is requested as JPEG at a fixed size and ratio; pricing assumes this same
        // ImageSize.
        sb.Append("\"image_size\":\"").Append(ImageSize).Append("\"}");
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>Escape for embedding inside a JSON string value.</summary>
    public static string Escape(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder sb = new StringBuilder(s.Length + 16);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
