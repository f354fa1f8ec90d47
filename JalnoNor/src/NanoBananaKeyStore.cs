using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Keeps the API key JalnoNor shares with MechaBake - the same
/// `.nanobanana` file in persistentDataPath, so a key pasted into either tool
/// is already there in the other.
///
/// Key layout: a UTF-8 JSON object with apiKey, prompt, model.
///
/// There is no Windows DPAPI here - Unity runs on macOS and Linux too, and
/// DPAPI does not exist there. The key is XOR-padded with a fixed local pad
/// (obscurity only; it stops a shoulder glance or a stray diff, not an
/// attacker) so the plain key never sits on disk as readable text.
/// </summary>
public static class NanoBananaKeyStore
{
    public const string KeyApiKey = "apiKey";
    public const string KeyPrompt = "prompt";
    public const string KeyModel = "model";
    public const string DefaultModel = "gemini-3.1-flash-image";

    /// <summary>
    /// Changing this pad makes every key already on disk decode to garbage.
    /// </summary>
    const string Pad = "JalnoNor-NanoBanana-v1";

    static Dictionary<string, string> ReadMap()
    {
        try
        {
            string path = NanoBananaPaths.SettingsFilePath();
            // A missing or unreadable file reads as an empty map, so every Load* falls back to its
            // default.
            if (!File.Exists(path)) return new Dictionary<string, string>(StringComparer.Ordinal);
            string raw = File.ReadAllText(path, Encoding.UTF8);
            return RegistrationJson.Parse(raw);
        }
        catch (Exception) { return new Dictionary<string, string>(StringComparer.Ordinal); }
    }

    static string Get(Dictionary<string, string> map, string key)
    {
        string v;
        if (map == null || !map.TryGetValue(key, out v) || v == null) return "";
        return v;
    }

    /// <summary>Empty string when no key is stored. Never throws.</summary>
    public static string LoadApiKey()
    {
        string stored = Get(ReadMap(), KeyApiKey);
        if (stored.Length == 0) return "";
        return Deobfuscate(stored);
    }

    /// <summary>Default prompt if none is stored.</summary>
    public static string LoadPrompt()
    {
        string p = Get(ReadMap(), KeyPrompt);
        if (p.Length > 0) return p;
        return NanoBananaPrompt.DefaultUser;
    }

    public static string LoadModel()
    {
        string m = Get(ReadMap(), KeyModel);
        if (m.Length > 0) return m;
        return DefaultModel;
    }

    /// <summary>The raw value stored under <paramref name="key"/>, or empty. No obfuscation.</summary>
    public static string LoadField(string key) => Get(ReadMap(), key);

    /// <summary>Save an arbitrary string field and keep the rest of the settings file.</summary>
    public static bool SaveField(string key, string value, out string error) { return Write(key, value, out error); }

    public static bool HasApiKey() { return LoadApiKey().Length > 0; }

    public static bool SaveApiKey(string plainKey, out string error)
    {
        string trimmed = (plainKey == null) ? "" : plainKey.Trim();
        return Write(KeyApiKey, trimmed.Length == 0 ? "" : Obfuscate(trimmed), out error);
    }

    public static bool SavePrompt(string prompt, out string error)
    {
        string trimmed = (prompt == null) ? "" : prompt.Trim();
        return Write(KeyPrompt, trimmed, out error);
    }

    public static bool SaveModel(string model, out string error)
    {
        string trimmed = (model == null) ? "" : model.Trim();
        return Write(KeyModel, trimmed, out error);
    }

    /// <summary>
    /// Read-modify-write of the whole file: other fields survive, but two tools writing at once can
    /// lose one update.
    /// </summary>
    static bool Write(string key, string value, out string error)
    {
        error = "";
        try
        {
            var map = ReadMap();
            // An empty value means "not set": drop the key rather than writing an empty string.
            if (string.IsNullOrEmpty(value)) map.Remove(key);
            else map[key] = value;
            string path = NanoBananaPaths.SettingsFilePath();
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Written to a temp file first so a failed write leaves the old settings file intact.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, RegistrationJson.Write(map), Encoding.UTF8);
            // File.Move fails if the target exists, hence the delete; a crash between the two
            // leaves only the .tmp file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            return true;
        }
        catch (Exception ex)
        {
            error = "JalnoNor could not save that to disk.\n\nDetails: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// XOR the UTF-8 bytes with the pad and base64 them. Empty string passes
    /// through untouched so a blank key stays blank on disk.
    /// </summary>
    public static string Obfuscate(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        byte[] data = Encoding.UTF8.GetBytes(plain);
        byte[] pad = Encoding.UTF8.GetBytes(Pad);
        // Pad repeats by index, e.g. byte 25 is XORed with pad[1] for a 24-byte pad.
        for (int i = 0; i < data.Length; i++) data[i] = (byte)(data[i] ^ pad[i % pad.Length]);
        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// Inverse of Obfuscate. Returns the input unchanged on any decode failure
    /// - better to surface a weird-looking "key" than to silently pretend it is
    /// empty and break the next run.
    /// </summary>
    public static string Deobfuscate(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        try
        {
            byte[] data = Convert.FromBase64String(stored);
            byte[] pad = Encoding.UTF8.GetBytes(Pad);
            for (int i = 0; i < data.Length; i++) data[i] = (byte)(data[i] ^ pad[i % pad.Length]);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception) { return stored; }
    }

    public static string Mask(string plainKey)
    {
        if (string.IsNullOrEmpty(plainKey)) return "";
        string trimmed = plainKey.Trim();
        // Short keys are fully starred, so a 10-char key shows no characters; longer ones show 4 +
        // 6 stars + 4.
        if (trimmed.Length <= 10) return new string('*', trimmed.Length);
        return trimmed.Substring(0, 4) + new string('*', 6) + trimmed.Substring(trimmed.Length - 4);
    }
}
