/*
 * Builds, once, a block of rows inside the settings section "section-default-folders", one row for
 * each remembered start folder. Each row is wired to a getter and a saver from UserPreferences,
 * and it re-reads the getter every time it redraws, so the label always shows what was last saved.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings rows for the default folders the file dialogs start in: models, textures,
/// animations, projects and the two export folders. Each row shows the saved path, a Choose
/// button (folder picker) and a Clear button (back to "last used").
/// </summary>
public class DefaultFoldersPanel : MonoBehaviour
{
    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement host = SettingsToggle.SectionContent(doc.rootVisualElement, "section-default-folders");
        // A second call finds the block already present and returns, so rows are never duplicated.
        if (host == null || host.Q("default-folders") != null) return;
        var box = new VisualElement { name = "default-folders" };
        box.Add(new Label("Default folders"));
        Row(box, "Models", UserPreferences.GetModelsFolder, UserPreferences.SaveModelsFolder);
        Row(box, "Textures", UserPreferences.GetTexturesFolder, UserPreferences.SaveTexturesFolder);
        Row(box, "Animations", UserPreferences.GetAnimationsFolder, UserPreferences.SaveAnimationsFolder);
        Row(box, "Projects", UserPreferences.GetProjectFolder, UserPreferences.SaveProjectFolder);
        Row(box, "Export models", UserPreferences.GetExportModelsFolder, UserPreferences.SaveExportModelsFolder);
        Row(box, "Export textures", UserPreferences.GetExportTexturesFolder, UserPreferences.SaveExportTexturesFolder);
        host.Add(box);
    }

    static void Row(VisualElement box, string title, Func<string> get, Action<string> save)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        var name = new Label(title);
        name.style.width = 100;
        row.Add(name);
        // Long paths are clipped by the hidden overflow, and the tooltip set in show carries the
        // full text.
        var path = new Label();
        path.style.flexGrow = 1;
        path.style.flexShrink = 1;
        path.style.overflow = Overflow.Hidden;
        row.Add(path);
        Action show = () =>
        {
            string p = get();
            // An empty saved value means there is no default and shows as "(last used)"; its
            // tooltip is then empty.
            path.text = string.IsNullOrEmpty(p) ? "(last used)" : p;
            path.tooltip = p;
        };
        var choose = new Button(() =>
        {
            // The picker opens at the current default; a canceled pick comes back empty and leaves
            // the saved value untouched.
            string picked = ModernFolderPicker.PickFolder("Default folder for " + title.ToLowerInvariant(), get());
            if (string.IsNullOrEmpty(picked)) return;
            save(picked);
            show();
        }) { text = "Choose" };
        choose.AddToClassList("tbtn");
        row.Add(choose);
        // Clearing saves an empty string, which the row then shows as "(last used)".
        var clear = new Button(() => { save(""); show(); }) { text = "Clear" };
        clear.AddToClassList("tbtn");
        row.Add(clear);
        // Fills the label once at build time, before any button is pressed.
        show();
        box.Add(row);
    }
}
