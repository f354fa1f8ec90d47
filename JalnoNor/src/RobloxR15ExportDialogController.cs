// The project's Roblox R15 export dialog: a modal that saves each painted R15 part's texture as a PNG.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Exports each R15 part's composite (guide layers hidden) through the exporter's
/// TextureExporter, one PNG per part named after the part, or the head alone for a face.
/// </summary>
public class RobloxR15ExportDialogController : OptionModalController
{
    /// <summary>
    /// ExportParts reads the layer manager, layered exporter and texture exporter from here; if any
    /// of them is unset it returns 0 without setting a status.
    /// </summary>
    public RobloxR15Exporter exporter;
    public RobloxR15AvatarController avatar;
    public StatusBarController statusBar;

    public void Show()
    {
        if (!Ready("[RobloxR15ExportDialog]")) return;
        if (avatar == null || !avatar.IsR15AvatarLoaded())
        {
            SetStatus("Load the Roblox R15 avatar first (New Project > Roblox R15).");
            return;
        }
        // Both buttons call ExportParts with the matching flag, so All Parts and Face Only differ
        // only in which parts the loop skips.
        VisualElement buttons = OpenModal("Export Roblox R15", "Saves the painted texture of every R15 part as a PNG named after the part, or only the head's face.");
        AddOption(buttons, "All Parts", () => ExportParts(false));
        AddOption(buttons, "Face Only", () => ExportParts(true));
        ShowModal(buttons);
    }

    /// <summary>Returns the number of parts exported.</summary>
    public int ExportParts(bool faceOnly)
    {
        if (exporter == null || exporter.layerManager == null || exporter.layeredExporter == null || exporter.textureExporter == null || avatar == null)
            return 0;
        LayerManager layers = exporter.layerManager;
        // A guide layer that isn't found gives a negative index, and the loop below neither reads
        // nor hides it.
        int[] hidden = { layers.FindLayerByName(avatar.guideLayerName), layers.FindLayerByName(avatar.faceGuideLayerName) };
        bool[] wasVisible = new bool[hidden.Length];
        for (int i = 0; i < hidden.Length; i++)
        {
            // Only layers that exist and are visible now are recorded and hidden, so the finally
            // block restores exactly those and leaves layers the user had already hidden as they
            // were.
            wasVisible[i] = hidden[i] >= 0 && layers.IsLayerVisible(hidden[i]);
            if (wasVisible[i]) layers.SetLayerVisible(hidden[i], false);
        }
        int exported = 0;
        try
        {
            foreach (RobloxR15Map.Part part in RobloxR15Map.AllParts)
            {
                // With faceOnly every part but Head is skipped, so the result is 0 or 1.
                if (faceOnly && part != RobloxR15Map.Part.Head) continue;
                int submesh = avatar.GetPartSubmeshIndex(part);
                // Parts with no submesh on the loaded avatar, or with no composite, are skipped
                // and not counted.
                if (submesh < 0) continue;
                Texture2D tex = exporter.layeredExporter.GetSubmeshComposite(submesh, false);
                if (tex == null) continue;
                exporter.textureExporter.ExportSingleTexture(tex, "roblox_r15_" + RobloxR15Map.PartName(part));
                // Each composite is destroyed right after its export, so only one exists at a
                // time.
                Destroy(tex);
                exported++;
            }
        }
        finally
        {
            // Runs even if an export throws, so the guide layers are always shown again
            // afterwards.
            for (int i = 0; i < hidden.Length; i++)
                if (wasVisible[i]) layers.SetLayerVisible(hidden[i], true);
        }
        SetStatus(exported > 0 ? "Roblox R15: exported " + exported + " part texture(s)." : "Roblox R15: no part textures to export.");
        return exported;
    }

    void SetStatus(string message)
    {
        // Every message goes to the Unity log with the dialog's prefix, and to the status bar only
        // when one is wired.
        Debug.Log("[RobloxR15ExportDialog] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
