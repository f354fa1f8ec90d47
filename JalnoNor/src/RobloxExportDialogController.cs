// The project's Roblox export dialog: a modal offering the Shirt, Pants and T-Shirt exports of the avatar.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Built inside the UI document like the app's other modals. Each button runs one
/// <see cref="RobloxClothingExporter"/> export and closes the dialog.
/// </summary>
public class RobloxExportDialogController : OptionModalController
{
    public RobloxClothingExporter exporter;
    public RobloxAvatarController avatar;
    public StatusBarController statusBar;

    public void Show()
    {
        if (!Ready("[RobloxExportDialog]")) return;
        if (avatar == null || !avatar.IsRobloxAvatarLoaded())
        {
            if (statusBar != null) statusBar.SetStatus("Load the Roblox avatar first (New Project > Roblox).");
            return;
        }
        VisualElement buttons = OpenModal("Export for Roblox", "Shirt and Pants use Roblox's 585x559 clothing template (Shirt: torso and arms, Pants: torso and legs). A T-Shirt is the torso front as a square image.");
        AddButton(buttons, "Shirt", RobloxClothingExporter.Kind.Shirt);
        AddButton(buttons, "Pants", RobloxClothingExporter.Kind.Pants);
        AddButton(buttons, "T-Shirt", RobloxClothingExporter.Kind.TShirt);
        ShowModal(buttons);
    }

    void AddButton(VisualElement row, string text, RobloxClothingExporter.Kind kind)
    {
        AddOption(row, text, () => { if (exporter != null) exporter.Export(kind); });
    }
}
