using UnityEngine;

/// Which AI backend the AI brush tools call: Google NanoBanana (the default)
/// or a ComfyUI server.
///
/// The choice is stored as one field through NanoBananaKeyStore.
public static class AiBrushBackend
{
    public const string FieldKey = "aiBackend";
    public const string Google = "google";
    public const string Comfy = "comfy";

    /// Missing field = Google.
    public static string Load()
        => NanoBananaKeyStore.LoadField(FieldKey) == Comfy ? Comfy : Google;

    public static bool UseComfy() => Load() == Comfy;

    public static void Save(string backend)
        => NanoBananaKeyStore.SaveField(FieldKey, backend == Comfy ? Comfy : "", out _);

    /// True when the ACTIVE backend has what it needs to be tried at all.
    public static bool IsReady()
        => UseComfy() ? ComfyUiSettings.Url().Length > 0 : NanoBananaKeyStore.HasApiKey();

    /// Why the active backend will not run, in the words the user must act on.
    public static string NotReadyReason()
        => UseComfy()
            ? "No ComfyUI address yet. Set it in Settings > AI TOOLS."
            : "No API key yet. Paste one in Settings > AI TOOLS.";

    /// Same decision as <see cref="NotReadyReason"/> without the sentence.
    public static string NotReadyShort()
        => UseComfy() ? "No ComfyUI address - see Settings." : "No API key - see Settings.";

    /// <summary>One line for logs and toasts: which backend a run will use.</summary>
    public static string Describe()
        => UseComfy() ? "ComfyUI at " + ComfyUiSettings.Url() : "Google NanoBanana";
}
