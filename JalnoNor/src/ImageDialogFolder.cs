using UnityEngine;

/// <summary>
/// Where an image file dialog opens: the folder router's texture folder, with the loaded
/// model's folder preferred over the last used one.
/// </summary>
public static class ImageDialogFolder
{
    public static string Start()
    {
        ModelImporter importer = CurrentModelImporter();
        string preferred = importer != null ? importer.currentFilePath : null;
        return FolderRouter.StartOr(FolderPurpose.ImportTexture, preferred);
    }

    /// <summary>The scene's model importer, or null when there is none.</summary>
    public static ModelImporter CurrentModelImporter()
    {
        return Object.FindObjectOfType<ModelImporter>(true);
    }
}
