using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using TriLibCore.SFB;

/// <summary>
/// Writes painted textures to disk as image files and raises OnExportComplete or OnExportError.
/// Every export path destroys the textures it is handed and clears the list, so callers must not
/// use those textures afterwards.
/// </summary>
public class TextureExporter : MonoBehaviour
{
    public event Action<string> OnExportComplete;  // passes message (e.g., folder name or filename)
    public event Action<string> OnExportError;      // passes error message
    public TrialWatermark trialWatermark;
    public OnlineMaterialCredits onlineCredits;
    
    /// <summary>
    /// Holds a folder after folder and named exports, but a full file path after single-file saves.
    /// </summary>
    public string lastExportPath = "";
    
    // Export a list of textures to a chosen folder
    public void ExportTextures(List<Texture2D> textures, string modelName)
    {
        // Checked before the folder picker opens, so an empty list reports an error without
        // showing a dialog.
        if (textures == null || textures.Count == 0)
        {
            string errMsg = "No textures to export.";
            Debug.LogWarning($"[TextureExporter] {errMsg}");
            OnExportError?.Invoke(errMsg);
            return;
        }
        
        // Open folder picker
        string folder = ModernFolderPicker.PickFolder("Choose Export Folder", "");
        // A null or empty result means the picker was cancelled; nothing is reported and the
        // textures are destroyed.
        if (string.IsNullOrEmpty(folder))
        {
            CleanupTextures(textures);
            return; // user cancelled
        }
        
        // Export to the chosen folder
        ExportTexturesToFolder(textures, modelName, folder);
    }
    
    // Export textures to a specific folder path (no dialog)
    public void ExportTexturesToFolder(List<Texture2D> textures, string modelName, string folder)
    {
        if (textures == null || textures.Count == 0)
        {
            string errMsg = "No textures to export.";
            Debug.LogWarning($"[TextureExporter] {errMsg}");
            OnExportError?.Invoke(errMsg);
            return;
        }
        
        // Create folder if it doesn't exist
        if (!Directory.Exists(folder))
        {
            // The folder is created here with no try/catch, so a failure throws to the caller and
            // the textures are not cleaned up.
            Directory.CreateDirectory(folder);
        }
        
        string baseName = SanitizeFilename(modelName);
        int exportedCount = 0;
        TextureFileFormat format = TextureExportFormatSetting.Current();
        string ext = "." + TextureFileFormats.Extension(format);
        
        for (int i = 0; i < textures.Count; i++)
        {
            Texture2D tex = textures[i];
            // Null entries are skipped, but the index still counts, so file numbers can have gaps
            // (for example _Paint_0 and _Paint_2).
            if (tex == null) continue;
            
            string fileName = $"{baseName}_Paint_{i}{ext}";
            string filePath = Path.Combine(folder, fileName);
            
            // Avoid overwriting - add unique identifier if file exists
            int counter = 1;
            // Appends a counter until the name is free. For example, if Rock_Paint_0.png exists,
            // the file becomes Rock_Paint_0_1.png, then _2, and so on.
            while (File.Exists(filePath))
            {
                fileName = $"{baseName}_Paint_{i}_{counter}{ext}";
                filePath = Path.Combine(folder, fileName);
                counter++;
            }
            
            try
            {
                // The watermark is drawn into the texture in place. That is acceptable here only
                // because the texture is destroyed right after.
                ApplyTrialWatermark(tex);
                byte[] pngData = TextureEncoder.Encode(tex, format);
                File.WriteAllBytes(filePath, pngData);
                exportedCount++;
                Debug.Log($"[TextureExporter] Saved: {filePath}");
            }
            catch (Exception e)
            {
                Debug.LogError($"[TextureExporter] Failed to save {filePath}: {e.Message}");
                // A failed file is reported and the loop moves on, so one bad texture does not
                // stop the rest.
                OnExportError?.Invoke(e.Message);
            }
            
            // Unity doesn't auto-free these; do not leak the GPU texture.
            UnityEngine.Object.Destroy(tex);
        }
        // We own these textures; clear the list.
        textures.Clear();
        
        lastExportPath = folder;
        
        // A temporary folder's path is kept out of the message shown to the user.
        string msg = FileSaver.IsTemporary(folder)
            ? $"Exported {exportedCount} texture(s)."
            : $"Exported {exportedCount} texture(s) to: {folder}";
        Debug.Log($"[TextureExporter] {msg}");
        OnExportComplete?.Invoke(msg);
    }
    
    // Export textures with descriptive names based on their purpose
public void ExportNamedTextures(List<Texture2D> textures, List<string> suffixes, string baseName)
{
    ExportNamedTextures(textures, suffixes, baseName, true);
}

public void ExportNamedTextures(List<Texture2D> textures, List<string> suffixes, string baseName, bool watermark)
{
    ExportNamedTexturesAsk(textures, suffixes, baseName, watermark, out string folder, out string stem);
}

// Write a set of textures in a known format. The format is fixed by the caller, and the
// dialog only asks where to save.
    public void ExportNamedTexturesForcedFormat(List<Texture2D> textures, List<string> suffixes, string baseName, bool watermark, TextureFileFormat format)
    {
        // suffixes runs parallel to textures, one name part per texture. A count mismatch rejects
        // the whole set instead of pairing the wrong names.
        if (textures == null || textures.Count == 0 || suffixes == null || suffixes.Count != textures.Count)
        {
            string err = "Nothing to export.";
            Debug.LogWarning($"[TextureExporter] {err}");
            OnExportError?.Invoke(err);
            // The textures are destroyed even on rejection, because ownership passed to this call.
            CleanupTextures(textures);
            return;
        }

        string stemBase = SanitizeFilename(string.IsNullOrEmpty(baseName) ? "Texture" : baseName);

        // Only the requested format's extension is offered, so a PNG set cannot be saved as .tga.
        string ext = TextureFileFormats.Extension(format);
        string chosen = FileSaver.Ask("Save Textures", FolderRouter.Start(FolderPurpose.ExportTexture), stemBase, ext);
        // Null means the dialog was cancelled.
        if (chosen == null)
        {
            CleanupTextures(textures);
            return;
        }

        string folder = Path.GetDirectoryName(chosen);
        // A bare file name with no directory is written into the process's current directory.
        if (string.IsNullOrEmpty(folder)) folder = Directory.GetCurrentDirectory();
        string stem = Path.GetFileNameWithoutExtension(chosen);
        // A name made only of an extension, such as ".png", leaves an empty stem, so the sanitized
        // base name is used instead.
        if (string.IsNullOrEmpty(stem)) stem = stemBase;

        if (WriteNamedTextures(textures, suffixes, stem, folder, watermark, baseName, format))
        {
            // The folder is delivered and remembered only when at least one file was written.
            FileSaver.DeliverFolder(chosen);
            // Remember the export folder, as the other dialog path does.
            if (!FileSaver.IsTemporary(folder)) FolderRouter.RecordUse(FolderPurpose.ExportTexture, folder);
        }
    }

public bool ExportNamedTexturesAsk(List<Texture2D> textures, List<string> suffixes, string baseName, bool watermark, out string chosenFolder, out string chosenStem)
{
    return ExportNamedTexturesAsk(textures, suffixes, baseName, baseName, watermark, out chosenFolder, out chosenStem);
}

public bool ExportNamedTexturesAsk(List<Texture2D> textures, List<string> suffixes, string baseName, string meshNameFallback, bool watermark, out string chosenFolder, out string chosenStem)
{
    return ExportNamedTexturesAsk(textures, suffixes, baseName, meshNameFallback, watermark, out chosenFolder, out chosenStem, out _);
}

// The version that also reports the format that was actually written.
public bool ExportNamedTexturesAsk(List<Texture2D> textures, List<string> suffixes, string baseName,
                                   string meshNameFallback, bool watermark, out string chosenFolder,
                                   out string chosenStem, out TextureFileFormat chosenFormat)
{
    // The out values are set first so every early return leaves them defined. chosenFolder and
    // chosenStem stay empty unless the export succeeds.
    chosenFolder = "";
    chosenStem = "";
    chosenFormat = TextureExportFormatSetting.Current();

    if (textures == null || textures.Count == 0 || suffixes == null || suffixes.Count != textures.Count)
    {
        string err = "Nothing to export.";
        Debug.LogWarning($"[TextureExporter] {err}");
        OnExportError?.Invoke(err);
        CleanupTextures(textures);
        return false;
    }

    // An empty base name becomes "Texture" before sanitizing, so the dialog always suggests a
    // non-empty name.
    string stemBase = SanitizeFilename(string.IsNullOrEmpty(baseName) ? "Texture" : baseName);

    // Start the dialog in the remembered export folder, with the configured texture format
    // listed first so the dialog defaults to it.
    TextureFileFormat first = TextureExportFormatSetting.Current();
    string chosen = FileSaver.Ask("Save Textures", FolderRouter.Start(FolderPurpose.ExportTexture),
        stemBase, SaveFiltersFirst(first));
    if (chosen == null)
    {
        // Cleanup still runs on cancel, because the caller has already handed the textures over.
        CleanupTextures(textures);
        return false; // the user cancelled - nothing saved, nothing to remember
    }

    string folder = Path.GetDirectoryName(chosen);
    if (string.IsNullOrEmpty(folder)) folder = Directory.GetCurrentDirectory();
    // Strip the extension chosen in the dialog; ExportFileNamer composes each texture's
    // name onto this stem and the format's extension is added after it.
    string stem = Path.GetFileNameWithoutExtension(chosen);
    if (string.IsNullOrEmpty(stem)) stem = stemBase;

    // Reflect what actually gets written (the filename's extension wins over the dropdown).
    chosenFormat = TextureFileFormats.FromPath(chosen, first);

    // meshNameFallback, not baseName, goes to the namer, so untagged textures can be named after
    // the mesh even when the user renamed the stem.
    if (!WriteNamedTextures(textures, suffixes, stem, folder, watermark, meshNameFallback, chosenFormat))
        return false;

    FileSaver.DeliverFolder(chosen);

    chosenFolder = folder;
    // Never remember a temporary folder as the last export folder.
    if (!FileSaver.IsTemporary(folder)) FolderRouter.RecordUse(FolderPurpose.ExportTexture, folder);
    chosenStem = stem;
    return true;
}

// One filter per format with the chosen format FIRST, so the dialog highlights the right
// extension and names it in the "Save as type" list.
private static ExtensionFilter[] SaveFiltersFirst(TextureFileFormat first)
{
    // Assumes index i of Labels() matches FromIndex(i); the loop walks every format by that index.
    var list = new List<ExtensionFilter>();
    string firstExt = TextureFileFormats.Extension(first);
    list.Add(new ExtensionFilter($"{TextureFileFormats.Label(first)} (*.{firstExt})", firstExt));
    string[] labels = TextureFileFormats.Labels();
    for (int i = 0; i < labels.Length; i++)
    {
        TextureFileFormat f = TextureFileFormats.FromIndex(i);
        // first was already added at the front; skipping it here keeps it from appearing twice.
        if (f == first) continue;
        string e = TextureFileFormats.Extension(f);
        list.Add(new ExtensionFilter($"{TextureFileFormats.Label(f)} (*.{e})", e));
    }
    return list.ToArray();
}

    // Writes a set of textures straight to the given folder and stem - no dialog, so this
    // version cannot be cancelled.
    public bool ExportNamedTexturesToFolder(List<Texture2D> textures, List<string> suffixes, string stem, string folder, bool watermark)
    {
        // With no separate fallback, untagged textures are named from the stem itself.
        return ExportNamedTexturesToFolder(textures, suffixes, stem, folder, watermark, stem);
    }

    public bool ExportNamedTexturesToFolder(List<Texture2D> textures, List<string> suffixes,
                                            string stem, string folder, bool watermark,
                                            string meshNameFallback)
    {
        return ExportNamedTexturesToFolder(textures, suffixes, stem, folder, watermark,
            meshNameFallback, TextureExportFormatSetting.Current());
    }

    public bool ExportNamedTexturesToFolder(List<Texture2D> textures, List<string> suffixes,
                                            string stem, string folder, bool watermark,
                                            string meshNameFallback, TextureFileFormat format)
    {
        // Same rejection rule as the dialog paths. The textures are destroyed and false is
        // returned.
        if (textures == null || textures.Count == 0 || suffixes == null || suffixes.Count != textures.Count)
        {
            string err = "Nothing to export.";
            Debug.LogWarning($"[TextureExporter] {err}");
            OnExportError?.Invoke(err);
            CleanupTextures(textures);
            return false;
        }

        // With no dialog there is nothing to fall back on, so an empty folder or stem stops the
        // export instead of writing relative to the current directory.
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(stem))
        {
            string err = "No export file is linked.";
            Debug.LogWarning($"[TextureExporter] {err}");
            OnExportError?.Invoke(err);
            CleanupTextures(textures);
            return false;
        }

        return WriteNamedTextures(textures, suffixes, stem, folder, watermark, meshNameFallback, format);
    }
    
    // The one place that names textures and writes them out; every named export lands here.
    private bool WriteNamedTextures(List<Texture2D> textures, List<string> suffixes,
                                    string stem, string folder, bool watermark,
                                    string meshNameFallback, TextureFileFormat format)
    {
        // Unlike ExportTexturesToFolder, a folder that cannot be created is reported and cleaned
        // up rather than thrown.
        try
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
        catch (Exception e)
        {
            string err = "Could not open the export folder: " + e.Message;
            Debug.LogError($"[TextureExporter] {err}");
            OnExportError?.Invoke(err);
            CleanupTextures(textures);
            return false;
        }
        int exportedCount = 0;
        string ext = "." + TextureFileFormats.Extension(format);

        for (int i = 0; i < textures.Count; i++)
        {
            Texture2D tex = textures[i];
            // A null entry is skipped, but its suffix slot is still consumed, so names stay paired
            // with their textures.
            if (tex == null) continue;

            // An untagged texture falls back to the mesh's name.
            string fileName = ExportFileNamer.Compose(stem, suffixes[i], meshNameFallback) + ext;
            // There is no overwrite guard here. An existing file with the composed name is
            // replaced.
            string filePath = Path.Combine(folder, fileName);

            try
            {
                // The watermark is drawn into the texture in place. This is acceptable because
                // every texture is destroyed at the end of this method.
                if (watermark) ApplyTrialWatermark(tex);
                // Colour textures are encoded as sRGB; data textures stay linear.
                byte[] bytes = TextureEncoder.Encode(tex, format,
                    AcesTextureRole.IsColorSuffix(suffixes[i]));

                // An empty result means the texture could not be encoded; write no empty file.
                if (bytes == null || bytes.Length == 0)
                {
                    // The file name is included so the user can tell which map in the set failed.
                    // The loop goes on to the next one.
                    string err = "Could not encode " + fileName + " - the texture could not be read. Nothing was written.";
                    Debug.LogError($"[TextureExporter] {err} ({TextureEncoder.EncoderName(format)} returned nothing.)");
                    OnExportError?.Invoke(err);
                    continue;
                }

                File.WriteAllBytes(filePath, bytes);
                exportedCount++;

                // Re-stat the written file and log its size on disk.
                long wroteBytes = bytes.Length;
                string onDiskInfo;
                try
                {
                    // The file is re-read after the write; a missing file or a failing read is
                    // recorded in the log text instead of being thrown.
                    var fi = new System.IO.FileInfo(filePath);
                    fi.Refresh();
                    onDiskInfo = fi.Exists
                        ? fi.Length + " bytes on disk, written " + fi.LastWriteTime
                        : "NOT ON DISK after a write that did not throw";
                }
                catch (System.Exception rexc)
                {
                    onDiskInfo = "could not be re-read: " + rexc.Message;
                }
                Debug.Log($"[TextureExporter] Saved: {filePath}\n" +
                          $"  format: {TextureFileFormats.Label(format)}   |   encoded: {wroteBytes} bytes   |   {onDiskInfo}");
            }
            catch (Exception e)
            {
                Debug.LogError($"[TextureExporter] Failed to save {filePath}: {e.Message}");
                OnExportError?.Invoke(e.Message);
            }
        }

        // Runs after the loop whether or not any file was written, so the textures are always
        // freed.
        CleanupTextures(textures);
        // The credits file is written even if no texture was saved in this run.
        if (onlineCredits != null) onlineCredits.WriteCreditsFile(folder, stem);
        lastExportPath = folder;
        string msg = $"Exported {exportedCount} texture(s) to: {folder}";
        Debug.Log($"[TextureExporter] {msg}");
        // OnExportComplete fires even with zero files written. Callers should check the return
        // value, which is true only when at least one file landed.
        OnExportComplete?.Invoke(msg);
        return exportedCount > 0;
    }
    
    // Unity never frees explicitly created textures on its own - every export path
    // must destroy what it hands over, or each export leaks GPU memory.
    private void CleanupTextures(List<Texture2D> textures)
    {
        if (textures == null) return;
        for (int i = 0; i < textures.Count; i++)
        {
            // Destroy defers the actual release until the end of the frame; clearing the list
            // drops the caller's references right away.
            if (textures[i] != null) UnityEngine.Object.Destroy(textures[i]);
        }
        textures.Clear();
    }
    
    // Export a single named texture (convenience method)
    public void ExportSingleTexture(Texture2D texture, string defaultName)
    {
        // An empty start folder leaves the choice to FolderRouter.StartOr; the folder is not
        // remembered.
        ExportSingleTexture(texture, defaultName, "", "Save Texture", false);
    }

    /// <summary>
    /// Single-texture save dialog with caller supplied default folder / title / whether the folder is remembered.
    /// Returns true only when an image file was actually written.
    /// </summary>
    public bool ExportSingleTexture(Texture2D texture, string defaultName, string startFolder, string dialogTitle, bool rememberFolder)
    {
        if (texture == null) { OnExportError?.Invoke("Texture is null."); return false; }
        // This path always writes PNG; the dialog offers only that extension.
        TextureFileFormat selectedFormat = TextureFileFormat.Png;
        string fullPath = FileSaver.Ask(
            string.IsNullOrEmpty(dialogTitle) ? "Save Texture" : dialogTitle,
            FolderRouter.StartOr(FolderPurpose.ExportTexture, startFolder),
            defaultName,
            TextureFileFormats.Extension(selectedFormat));
        if (fullPath == null) return false;

        // Ensures the path ends in .png even if the user typed another extension.
        fullPath = SaveFileExtension.Ensure(fullPath, TextureFileFormats.Extension(selectedFormat));

        Texture2D sourceForEncode = null;
        bool wrote = false;
        try
        {
            Texture2D toEncode = texture;
            if (trialWatermark != null && trialWatermark.ShouldWatermark())
            {
                // The watermark goes onto a copy, so the caller's texture is left unchanged. The
                // caller keeps ownership of it, and only the copy is destroyed in finally.
                // GetPixels32 requires a readable source texture; otherwise it throws into the
                // catch below.
                sourceForEncode = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                sourceForEncode.SetPixels32(texture.GetPixels32());
                trialWatermark.ApplyWatermark(sourceForEncode);
                toEncode = sourceForEncode;
            }

            byte[] bytes = TextureEncoder.Encode(toEncode, selectedFormat);
            if (bytes == null || bytes.Length == 0)
            {
                string err = "Could not encode this texture - it could not be read. Nothing was written.";
                Debug.LogError($"[TextureExporter] {err} ({TextureEncoder.EncoderName(selectedFormat)} returned nothing.)");
                OnExportError?.Invoke(err);
                return false;
            }
            File.WriteAllBytes(fullPath, bytes);
            lastExportPath = fullPath;
            wrote = true;

            // Unlike the set exports, the full file path is passed to RecordUse here, not its
            // folder.
            if (rememberFolder && !FileSaver.IsTemporary(fullPath)) FolderRouter.RecordUse(FolderPurpose.ExportTexture, fullPath);

            Debug.Log($"[TextureExporter] Saved: {fullPath}");
            OnExportComplete?.Invoke("Saved: " + FileSaver.DisplayName(fullPath));
            FileSaver.Deliver(fullPath);
        }
        catch (Exception e) { Debug.LogError($"[TextureExporter] {e.Message}"); OnExportError?.Invoke(e.Message); }
        finally { if (sourceForEncode != null) Destroy(sourceForEncode); }
        // Stays false on cancel, encode failure or exception, so true always means a file exists.
        return wrote;
    }

    public bool WriteTextureToPath(Texture2D texture, string path)
    {
        if (texture == null)
        {
            OnExportError?.Invoke("Texture is null.");
            return false;
        }
        if (string.IsNullOrEmpty(path))
        {
            OnExportError?.Invoke("No path to write to.");
            return false;
        }

        // The path's extension picks the format, with PNG as the fallback. For example, "out.tga"
        // writes TGA.
        TextureFileFormat selectedFormat = TextureFileFormats.FromPath(path, TextureFileFormat.Png);
        path = SaveFileExtension.Ensure(path, TextureFileFormats.Extension(selectedFormat));

        Texture2D sourceForEncode = null;
        bool wrote = false;
        try
        {
            Texture2D toEncode = texture;
            if (trialWatermark != null && trialWatermark.ShouldWatermark())
            {
                sourceForEncode = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                sourceForEncode.SetPixels32(texture.GetPixels32());
                trialWatermark.ApplyWatermark(sourceForEncode);
                toEncode = sourceForEncode;
            }

            byte[] bytes = TextureEncoder.Encode(toEncode, selectedFormat);
            // An empty result means the image could not be encoded; write no empty file.
            if (bytes == null || bytes.Length == 0)
            {
                string err = "Could not encode this image - it could not be read. Nothing was written.";
                Debug.LogError($"[TextureExporter] {err}");
                OnExportError?.Invoke(err);
                return false;
            }
            string parent = Path.GetDirectoryName(path);
            // An empty parent means a bare file name, which is written into the current directory
            // without creating anything.
            if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                Directory.CreateDirectory(parent);
            File.WriteAllBytes(path, bytes);

            lastExportPath = path;
            wrote = true;
            Debug.Log($"[TextureExporter] Saved (no dialog): {path}");
            OnExportComplete?.Invoke("Saved: " + path);
        }
        catch (Exception e)
        {
            Debug.LogError($"[TextureExporter] {e.Message}");
            OnExportError?.Invoke(e.Message);
        }
        finally
        {
            if (sourceForEncode != null) Destroy(sourceForEncode);
        }
        return wrote;
    }

    /// <summary>
    /// Apply the trial watermark to the texture in place.
    /// No-op when there's no TrialWatermark wired up.
    /// </summary>
    void ApplyTrialWatermark(Texture2D tex)
    {
        // Unlike the single-file paths, this marks the texture itself and does not make a copy.
        if (trialWatermark != null) trialWatermark.ApplyIfTrial(tex);
    }

    // Helper methods
    
    public static string SanitizeFilename(string name)
    {
        // Every character that is invalid in a file name on this platform becomes '_'. For
        // example, with '/' invalid, "a/b" gives "a_b". A null name throws.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }
        return name;
    }
}
