/*
 * Keeps three Blender-import settings in Unity PlayerPrefs, and saves to disk on every set so a
 * change persists at once.
 */
using UnityEngine;

public static class BlendPrefs
{
    public const string BlenderPathKey = "cw.blender.path";
    public const string LoadWithKey = "cw.blend.loadWith";
    public const string OverwriteKey = "cw.blend.overwrite";

    public static string BlenderPath
    {
        get { return PlayerPrefs.GetString(BlenderPathKey, ""); }
        set
        {
            // A null path is stored as empty, and an unset key also reads as empty.
            PlayerPrefs.SetString(BlenderPathKey, value ?? "");
            PlayerPrefs.Save();
        }
    }

    public static bool LoadWithBlender
    {
        // Stored as the text "blender" or "native"; any other stored value reads as false.
        get { return PlayerPrefs.GetString(LoadWithKey, "native") == "blender"; }
        set
        {
            PlayerPrefs.SetString(LoadWithKey, value ? "blender" : "native");
            PlayerPrefs.Save();
        }
    }

    public static bool OverwriteOriginal
    {
        get { return PlayerPrefs.GetInt(OverwriteKey, 0) == 1; }
        set
        {
            PlayerPrefs.SetInt(OverwriteKey, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
}
