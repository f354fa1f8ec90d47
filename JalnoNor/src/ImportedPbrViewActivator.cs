using System;
using UnityEngine;

// Runs the PBR view cascade by itself when a new model brings usable PBR
// maps of its own, and tells the user about it in the status bar.
//
// ImportedPbrChannelSeeder raises OnSeeded once the model's maps have been
// seeded. When PBR paint mode is off, the user is only told where to look.
public class ImportedPbrViewActivator : MonoBehaviour
{
    // Designer switch: true = the view switches itself over on import.
    // False: the seeded maps are still there to paint with, behind the P/B/R
    // toggle.
    public bool activateOnImport = true;

    public ImportedPbrChannelSeeder seeder;
    // Required for activation: without it nothing is switched on.
    public PbrViewCascade cascade;
    // Optional: shows what happened on import.
    public StatusBarController statusBar;
    public JalnoNor.PBR.SubmeshBaseMaterialController baseMaterial;
    // Found in the scene on first use when left unassigned.
    public PbrPaintMode pbrPaintMode;
    public string lastNote = "";

    // Hooked up in code, the same way ImportedPbrChannelSeeder is.
    public void Initialize(ImportedPbrChannelSeeder channelSeeder, PbrViewCascade viewCascade)
    {
        seeder = channelSeeder;
        cascade = viewCascade;
        if (seeder != null) seeder.OnSeeded += HandleSeeded;
    }

    void OnDestroy()
    {
        if (seeder != null) seeder.OnSeeded -= HandleSeeded;
    }

    private void HandleSeeded()
    {
        lastNote = "";
        // lastNote is reset first, so a skipped activation never leaves the previous model's note
        // behind.
        if (!activateOnImport || cascade == null) return;

        // With PBR paint mode off, the view is left as it is and the user is
        // pointed at the P/B/R tab instead.
        if (pbrPaintMode == null) pbrPaintMode = UnityEngine.Object.FindAnyObjectByType<PbrPaintMode>();
        // A scene with no PbrPaintMode at all counts as on, and the cascade runs.
        if (pbrPaintMode != null && !pbrPaintMode.on)
        {
            if (statusBar != null) statusBar.SetStatus(
                "This model brought its own PBR maps. PBR is off - tap the P/B/R tab to see them.");
            return;
        }
        // Run's return is kept as the note and added to the status message.
        lastNote = cascade.Run();
        // Listeners are told only after the cascade has run, so they see the new view.
        if (baseMaterial != null) baseMaterial.RaiseChanged();
        if (statusBar == null) return;
        // Singular or plural: 1 gives "1 channel", 3 gives "3 channels".
        string head = seeder != null && seeder.lastSeededChannels > 0
            ? "This model brought its own PBR maps (" + seeder.lastSeededChannels + " channel" + (seeder.lastSeededChannels == 1 ? "" : "s") + ")."
            : "This model brought its own PBR maps.";
        statusBar.SetStatus(string.IsNullOrEmpty(lastNote) ? head : head + " " + lastNote);
    }
}
