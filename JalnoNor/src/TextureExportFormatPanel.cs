// The export settings' texture file format choice (PNG, TGA or EXR).

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Built into the layout's "texture-export-format" element; the choice goes to TextureExportFormatSetting,
/// which keeps it for the session and in the preferences.
/// </summary>
public class TextureExportFormatPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;

    private SegmentedControl formatSeg;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (formatSeg != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement.Q("texture-export-format");
        if (host == null) return;
        host.Add(SidebarSliderRow.Heading("TEXTURE FORMAT"));
        formatSeg = new SegmentedControl(theme);
        formatSeg.onChange = v => TextureExportFormatSetting.Set(TextureFileFormats.FromIndex(int.Parse(v)));
        string[] labels = TextureFileFormats.Labels();
        var options = new List<SegmentedControl.Option>();
        for (int i = 0; i < labels.Length; i++)
        {
            options.Add(new SegmentedControl.Option { value = i.ToString(), label = labels[i] });
        }
        host.Add(formatSeg.Build(options, ((int)TextureExportFormatSetting.Current()).ToString()));
    }
}
