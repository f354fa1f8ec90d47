using System.Globalization;
using System.Text;

/// <summary>
/// The one fixed workflow Edit mode graph, in ComfyUI's API format: the picture being sent is the
/// INPUT (its {{INPUT_IMAGE}} token), the prompt fills {{PROMPT}} and a fresh seed fills {{SEED}}.
/// The models come from ComfyUiEditModelPicker; the LoRA and CFGNorm nodes are only added when the
/// server has them.
/// </summary>
public static class ComfyUiEditGraph
{
    /// <summary>Every edit mode prompt ends with this, after whatever the typed fields say.</summary>
    public const string Guard =
        " Keep the exact same framing, camera angle, pose, silhouette and proportions. Do not move, " +
        "add or remove anything, do not crop or zoom, and keep the background as it is.";

    // The Qwen Image Edit shape: model loaders -> (optional LoRA) -> model shift -> (optional CFGNorm) ->
    // KSampler, with the input scaled to 1024x1024 and encoded as both the conditioning image and the
    // starting latent.
    public static string Build(ComfyUiEditModels m)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder(2048);
        sb.Append("{\n");
        Node(sb, "1", "UNETLoader", "\"unet_name\": \"" + Esc(m.unet) + "\", \"weight_dtype\": \"default\"");
        Node(sb, "2", "CLIPLoader", "\"clip_name\": \"" + Esc(m.clip) + "\", \"type\": \"qwen_image\"");
        Node(sb, "3", "VAELoader", "\"vae_name\": \"" + Esc(m.vae) + "\"");
        Node(sb, "4", "LoadImage", "\"image\": \"{{INPUT_IMAGE}}\"");
        Node(sb, "5", "ImageScale", "\"image\": [\"4\", 0], \"upscale_method\": \"lanczos\", " +
                                    "\"width\": 1024, \"height\": 1024, \"crop\": \"center\"");

        // The node the sampler's model comes from, moved along as optional nodes are added.
        string model = "1";
        // An empty lora name from the picker means no LoRA node, and the model chain skips node 6.
        if (m.lora.Length > 0)
        {
            Node(sb, "6", "LoraLoaderModelOnly", "\"model\": [\"1\", 0], \"lora_name\": \"" + Esc(m.lora) +
                                                 "\", \"strength_model\": 1.0");
            model = "6";
        }
        // Node 7 always exists, so the sampler's model input is never the bare loader.
        Node(sb, "7", "ModelSamplingAuraFlow", "\"model\": [\"" + model + "\", 0], \"shift\": 3.0");
        model = "7";
        if (m.cfgNorm)
        {
            Node(sb, "8", "CFGNorm", "\"model\": [\"7\", 0], \"strength\": 1.0");
            model = "8";
        }

        string encoder = m.plusEncoder ? "TextEncodeQwenImageEditPlus" : "TextEncodeQwenImageEdit";
        // The Plus encoder names its first image input image1; the older encoder calls it image.
        string imageInput = m.plusEncoder ? "image1" : "image";
        Node(sb, "9", encoder, "\"clip\": [\"2\", 0], \"prompt\": \"{{PROMPT}}\", \"vae\": [\"3\", 0], \"" +
                               imageInput + "\": [\"5\", 0]");
        // Node 10 is the empty-prompt negative, encoded from the same image as the positive.
        Node(sb, "10", encoder, "\"clip\": [\"2\", 0], \"prompt\": \"\", \"vae\": [\"3\", 0], \"" +
                                imageInput + "\": [\"5\", 0]");
        Node(sb, "11", "VAEEncode", "\"pixels\": [\"5\", 0], \"vae\": [\"3\", 0]");
        // The seed token is quoted here, so Fill must be relied on to replace it with a bare
        // number.
        Node(sb, "12", "KSampler", "\"seed\": \"{{SEED}}\", \"steps\": " + m.steps.ToString(inv) +
                                   ", \"cfg\": " + m.cfg.ToString("0.0##", inv) +
                                   ", \"sampler_name\": \"euler\", \"scheduler\": \"simple\", \"denoise\": 1.0, " +
                                   "\"model\": [\"" + model + "\", 0], \"positive\": [\"9\", 0], " +
                                   "\"negative\": [\"10\", 0], \"latent_image\": [\"11\", 0]");
        Node(sb, "13", "VAEDecode", "\"samples\": [\"12\", 0], \"vae\": [\"3\", 0]");
        // The last node is written without Node so it carries no trailing comma and the JSON stays
        // valid.
        sb.Append("  \"14\": {\"class_type\": \"SaveImage\", \"inputs\": {\"filename_prefix\": \"JalnoNor_Edit\", " +
                  "\"images\": [\"13\", 0]}}\n");
        sb.Append("}\n");
        return sb.ToString();
    }

    static void Node(StringBuilder sb, string id, string type, string inputs)
    {
        sb.Append("  \"").Append(id).Append("\": {\"class_type\": \"").Append(type)
          .Append("\", \"inputs\": {").Append(inputs).Append("}},\n");
    }

    static string Esc(string s)
    {
        return NanoBananaRequest.Escape(s);
    }
}
