using System;
using System.Globalization;
using System.IO;
using UnityEngine;

public static class ComfyUiWorkflow
{
    public const string TokenInput = "{{INPUT_IMAGE}}";
    public const string TokenPrompt = "{{PROMPT}}";
    public const string TokenNegative = "{{NEGATIVE}}";
    public const string TokenCheckpoint = "{{CHECKPOINT}}";
    public const string TokenStyle = "{{STYLE_IMAGE}}";
    public const string TokenSeed = "{{SEED}}";
    public const string TokenDenoise = "{{DENOISE}}";

    /// <summary>
    /// JalnoNor's own retexture graph, in ComfyUI's API format - the same shape
    /// the built-in img2img example ships with.
    /// </summary>
    public const string DefaultTemplate =
        "{\n"
        + "  \"1\": {\"class_type\": \"CheckpointLoaderSimple\", \"inputs\": {\"ckpt_name\": \"{{CHECKPOINT}}\"}},\n"
        + "  \"2\": {\"class_type\": \"LoadImage\", \"inputs\": {\"image\": \"{{INPUT_IMAGE}}\"}},\n"
        + "  \"3\": {\"class_type\": \"VAEEncode\", \"inputs\": {\"pixels\": [\"2\", 0], \"vae\": [\"1\", 2]}},\n"
        + "  \"4\": {\"class_type\": \"CLIPTextEncode\", \"inputs\": {\"text\": \"{{PROMPT}}\", \"clip\": [\"1\", 1]}},\n"
        + "  \"5\": {\"class_type\": \"CLIPTextEncode\", \"inputs\": {\"text\": \"{{NEGATIVE}}\", \"clip\": [\"1\", 1]}},\n"
        + "  \"6\": {\"class_type\": \"KSampler\", \"inputs\": {\"seed\": \"{{SEED}}\", \"steps\": 25, \"cfg\": 6.0,\n"
        + "        \"sampler_name\": \"dpmpp_2m\", \"scheduler\": \"karras\", \"denoise\": \"{{DENOISE}}\",\n"
        + "        \"model\": [\"1\", 0], \"positive\": [\"4\", 0], \"negative\": [\"5\", 0], \"latent_image\": [\"3\", 0]}},\n"
        + "  \"7\": {\"class_type\": \"VAEDecode\", \"inputs\": {\"samples\": [\"6\", 0], \"vae\": [\"1\", 2]}},\n"
        + "  \"8\": {\"class_type\": \"SaveImage\", \"inputs\": {\"filename_prefix\": \"JalnoNor\", \"images\": [\"7\", 0]}}\n"
        + "}\n";

    /// <summary>
    /// Writes the built-in graph to disk on first use, so artists have something
    /// to copy and rewrite rather than a blank page. Returns the path, which
    /// exists afterwards unless error says why it could not be written.
    /// </summary>
    public static string EnsureDefaultFile(out string error)
    {
        error = "";
        string path = ComfyUiSettings.DefaultWorkflowFilePath();
        try
        {
            Directory.CreateDirectory(ComfyUiSettings.WorkflowFolder());
            if (!File.Exists(path))
            {
                File.WriteAllText(path, DefaultTemplate);
            }
        }
        catch (Exception e)
        {
            error = "JalnoNor could not write its workflow file.\n\nDetails: " + e.Message;
        }
        return path;
    }

    /// <summary>
    /// The template JalnoNor fills in - the artist's file when one is chosen,
    /// otherwise a copy of JalnoNor's own so the editor button always has
    /// something to show.
    /// </summary>
    public static string LoadTemplate(out string path, out string error)
    {
        error = "";
        path = ComfyUiSettings.WorkflowPath();
        if (path.Length == 0)
        {
            path = EnsureDefaultFile(out error);
            // When the default file cannot be written the in-memory template is still returned,
            // with error set, so callers must check error and not just an empty result.
            if (error.Length > 0) { return DefaultTemplate; }
        }

        string text;
        try
        {
            if (!File.Exists(path))
            {
                error = "JalnoNor could not find the ComfyUI workflow file:\n" + path;
                return "";
            }
            text = File.ReadAllText(path);
        }
        catch (Exception e)
        {
            error = "JalnoNor could not read the ComfyUI workflow file.\n\nDetails: " + e.Message;
            return "";
        }

        // The built-in file is validated too, so a broken edit to it is reported rather than sent.
        if (!Validate(text, out error)) { return ""; }
        return text;
    }

    /// <summary>
    /// Refuses a file that cannot serve the square - an empty one, or ComfyUI's
    /// editor format, which is not what /prompt expects.
    /// </summary>
    public static bool Validate(string text, out string error)
    {
        error = "";
        if (string.IsNullOrEmpty(text) || text.Trim().Length == 0)
        {
            error = "The ComfyUI workflow file is empty.";
            return false;
        }
        // Needs both keys, so an API-format graph that merely mentions one of them still passes.
        if (text.Contains("\"nodes\"") && text.Contains("\"links\""))
        {
            error = "That workflow was saved in ComfyUI's editor format. In ComfyUI use"
                + " Workflow > Export (API) and point JalnoNor at that file instead.";
            return false;
        }
        if (!text.Contains(TokenInput))
        {
            error = "The ComfyUI workflow has no " + TokenInput + " in it, so JalnoNor has"
                + " nowhere to put the square you clicked. Set the \"image\" of a LoadImage"
                + " node to " + TokenInput + ".";
            return false;
        }
        return true;
    }

    public static bool UsesCheckpoint(string template)
    {
        return template.Contains(TokenCheckpoint);
    }

    public static bool UsesStyle(string template)
    {
        return template.Contains(TokenStyle);
    }

    /// <summary>
    /// Fills the tokens. Each value replaces the quoted placeholder where there is
    /// one - so numbers, prompts and file names all land as proper JSON - and the
    /// bare token otherwise.
    /// </summary>
    public static string Fill(string template, string inputImage, string styleImage,
                              string prompt, string negative, string checkpoint,
                              long seed, float denoise)
    {
        // Numbers go first: a quoted number token would otherwise be filled as a JSON string.
        string text = template;
        text = ReplaceNumber(text, TokenSeed, seed.ToString(CultureInfo.InvariantCulture));
        // Up to three decimals, so 0.45 becomes 0.45 and 0.12345 becomes 0.123.
        text = ReplaceNumber(text, TokenDenoise, denoise.ToString("0.###", CultureInfo.InvariantCulture));
        // String values are escaped so quotes or newlines in a prompt cannot break the JSON; a
        // token with no surrounding quotes would be inserted without them.
        return text
            .Replace(TokenInput, NanoBananaRequest.Escape(inputImage))
            .Replace(TokenStyle, NanoBananaRequest.Escape(styleImage))
            .Replace(TokenPrompt, NanoBananaRequest.Escape(prompt))
            .Replace(TokenNegative, NanoBananaRequest.Escape(negative))
            .Replace(TokenCheckpoint, NanoBananaRequest.Escape(checkpoint));
    }

    /// <summary>
    /// Numeric inputs are most readable quoted in a hand-edited workflow; strip the
    /// quotes when the value fills them.
    /// </summary>
    private static string ReplaceNumber(string s, string token, string number)
    {
        // Replaces "\"{{SEED}}\"" with 42 and then any bare {{SEED}} with 42 as well.
        string quoted = s.Replace("\"" + token + "\"", number);
        return quoted.Replace(token, number);
    }
}
