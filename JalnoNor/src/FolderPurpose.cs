/// <summary>
/// Names what a chosen folder is for: importing, exporting, or the project.
/// </summary>
public enum FolderPurpose {
    ImportModel,
    ImportTexture,
    ExportModel,
    ExportTexture,
    Project,
}
