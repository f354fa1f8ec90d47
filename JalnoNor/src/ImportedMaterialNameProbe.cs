using UnityEngine;

/// <summary>
/// Diagnostic: reports the material slot names captured for the loaded model (the file's names
/// beside Unity's), for the PBR trace.
/// </summary>
public class ImportedMaterialNameProbe : MonoBehaviour
{
    public ModelImporter modelImporter;
    public string lastReport = "";

    public string Probe()
    {
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        ImportedMaterialSlotNames names = modelImporter != null ? modelImporter.lastMaterialSlotNames : null;
        lastReport = names != null ? names.Dump() : "[ImportedMaterialNameProbe] no material names captured for the loaded model";
        return lastReport;
    }
}
