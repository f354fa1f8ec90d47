using System.IO;
using UnityEngine;

/// <summary>
/// Shared with MechaBake: same file, same persistentDataPath folder, no path
/// argument - so a key entered in either tool is found by both.
/// </summary>
public static class NanoBananaPaths
{
    public const string SettingsFileName = ".nanobanana";

    /// <summary>
    /// The same fixed file name is used for the key, prompt, model and spend fields.
    /// </summary>
    public static string SettingsFilePath() =>
        Path.Combine(Application.persistentDataPath, SettingsFileName);

    public static bool SettingsExist() => File.Exists(SettingsFilePath());
}
