using System.Globalization;
using System.IO;
using UnityEngine;

public static class ComfyUiSettings
{
    public const string KeyUrl = "comfyUrl";
    public const string KeyWorkflow = "comfyWorkflow";
    public const string KeyCheckpoint = "comfyCheckpoint";
    public const string KeyDenoise = "comfyDenoise";
    public const string KeyMode = "comfyMode";
    public const string ModeRetexture = "retexture";
    public const string ModeEdit = "edit";
    /// <summary>
    /// Used whenever the stored URL is blank, so Url never returns "".
    /// </summary>
    public const string DefaultUrl = "http://127.0.0.1:8188";
    public const float DefaultDenoise = 0.45f;
    public const string DefaultNegative =
        "blurry, lowres, jpeg artifacts, text, watermark, signature, border, frame,"
        + " vignette, drop shadow, cropped";
    public const string FolderName = "ComfyUI";
    public const string DefaultWorkflowFileName = "JalnoNor_Img2Img.json";

    /// <summary>Where ComfyUI is listening, with a scheme and no trailing slash.</summary>
    public static string Url()
    {
        // Stored values are trimmed on save too, but a blank or untrimmed legacy value is handled
        // here.
        string raw = NanoBananaKeyStore.LoadField(KeyUrl).Trim();
        if (raw.Length == 0) { raw = DefaultUrl; }
        return Normalize(raw);
    }

    /// <summary>Trims, defaults the scheme to http, and drops trailing slashes.</summary>
    public static string Normalize(string raw)
    {
        string url = raw == null ? "" : raw.Trim();
        if (url.Length == 0) { return ""; }
        if (!(url.StartsWith("http://") || url.StartsWith("https://"))) { url = "http://" + url; }
        while (url.EndsWith("/")) { url = url.Substring(0, url.Length - 1); }
        return url;
    }

    /// <summary>The URL exactly as typed, for the settings box.</summary>
    public static string RawUrl()
    {
        return NanoBananaKeyStore.LoadField(KeyUrl);
    }

    public static void SaveUrl(string value)
    {
        string error;
        // The save error is discarded; a failed save leaves the old value in place silently.
        NanoBananaKeyStore.SaveField(KeyUrl, value == null ? "" : value.Trim(), out error);
    }

    /// <summary>
    /// The artist's own workflow file, or "" when they have not picked one and
    /// JalnoNor's built-in retexture graph should be used.
    /// </summary>
    public static string WorkflowPath()
    {
        return NanoBananaKeyStore.LoadField(KeyWorkflow).Trim();
    }

    public static void SaveWorkflowPath(string value)
    {
        string error;
        // Also strips surrounding quotes, as left by pasting a quoted path.
        string path = value == null ? "" : value.Trim().Trim('"');
        NanoBananaKeyStore.SaveField(KeyWorkflow, path, out error);
    }

    /// <summary>The checkpoint to fill into the workflow; "" to leave it as saved.</summary>
    public static string Checkpoint()
    {
        return NanoBananaKeyStore.LoadField(KeyCheckpoint).Trim();
    }

    public static void SaveCheckpoint(string value)
    {
        string error;
        NanoBananaKeyStore.SaveField(KeyCheckpoint, value == null ? "" : value.Trim(), out error);
    }

    /// <summary>How faithful the result stays to the square, 0.05 to 1.</summary>
    public static float Denoise()
    {
        string raw = NanoBananaKeyStore.LoadField(KeyDenoise).Trim();
        float value;
        if (raw.Length == 0
            || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return DefaultDenoise;
        }
        // Out-of-range values are clamped, not rejected: 0 becomes 0.05 and 3 becomes 1.
        return Mathf.Clamp(value, 0.05f, 1f);
    }

    public static void SaveDenoise(string value)
    {
        string error;
        NanoBananaKeyStore.SaveField(KeyDenoise, value == null ? "" : value.Trim(), out error);
    }

    /// <summary>"retexture" or "edit".</summary>
    public static string Mode()
    {
        // Anything other than exactly "edit", including blank, means retexture.
        return NanoBananaKeyStore.LoadField(KeyMode) == ModeEdit ? ModeEdit : ModeRetexture;
    }

    public static bool UsesEditGraph()
    {
        // An artist's own workflow file overrides edit mode.
        return Mode() == ModeEdit && WorkflowPath().Length == 0;
    }

    public static void SaveMode(string mode)
    {
        string error;
        // Retexture is stored as "", the same as never set.
        NanoBananaKeyStore.SaveField(KeyMode, mode == ModeEdit ? ModeEdit : "", out error);
    }

    public static string WorkflowFolder()
    {
        // Under persistentDataPath so the file survives across sessions and needs no write access
        // to the project.
        return Path.Combine(Application.persistentDataPath, FolderName);
    }

    public static string DefaultWorkflowFilePath()
    {
        return Path.Combine(WorkflowFolder(), DefaultWorkflowFileName);
    }
}
