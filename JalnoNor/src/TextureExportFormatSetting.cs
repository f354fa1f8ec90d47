/*
 * Keeps the chosen texture export format and EXR color space on one MonoBehaviour, loading both
 * from UserPreferences in Awake. The static helpers reach it through Instance and fall back to PNG
 * and ACEScg when no object exists. The setters save to preferences even then.
 */
using UnityEngine;

public class TextureExportFormatSetting : MonoBehaviour {
    public static TextureExportFormatSetting instance;
    public TextureFileFormat format;
    public AcesColorSpace exrSpace = AcesColorSpace.ACEScg;

    public void Awake() {
        instance = this;
        format = TextureFileFormats.FromIndex(UserPreferences.GetTextureExportFormat(0));
        exrSpace = AcesColor.FromIndex(UserPreferences.GetExrColorSpace(1));
    }

    public static AcesColorSpace CurrentExrSpace() {
        TextureExportFormatSetting p = Instance();
        return p != null ? p.exrSpace : AcesColorSpace.ACEScg;
    }

    public static void SetExrSpace(AcesColorSpace space) {
        TextureExportFormatSetting p = Instance();
        if (p != null) p.exrSpace = space;
        UserPreferences.SaveExrColorSpace((int)space);
    }

    /// <summary>
    /// After the first scene loads, this creates the object if none exists and keeps it across
    /// scene changes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void Bootstrap() {
        if (Instance() != null) return;
        GameObject go = new GameObject("TextureExportFormatSetting");
        instance = go.AddComponent<TextureExportFormatSetting>();
        DontDestroyOnLoad(go);
    }

    public static TextureExportFormatSetting Instance() {
        // A null cached reference triggers a search, which includes inactive objects.
        if (instance == null) instance = FindObjectOfType<TextureExportFormatSetting>(true);
        return instance;
    }

    public static TextureFileFormat Current() {
        TextureExportFormatSetting p = Instance();
        return p != null ? p.format : TextureFileFormat.Png;
    }

    public static string CurrentExtension() {
        return TextureFileFormats.Extension(Current());
    }

    public static void Set(TextureFileFormat f) {
        TextureExportFormatSetting p = Instance();
        if (p != null) p.format = f;
        UserPreferences.SaveTextureExportFormat((int)f);
    }
}
