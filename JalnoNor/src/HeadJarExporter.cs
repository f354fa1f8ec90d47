/*
 * Writes a laid-out sheet to JPEG files at a location picked through a native save dialog. A
 * single page goes to the chosen path, and several pages get "_NofM" suffixes beside it. Each page
 * is encoded at the clamped quality and stamped with the sheet's print density before being
 * written. Failures go to the log and to OnExportError. Success records the folder, then reports
 * through OnExportComplete.
 */
using System;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;

public class HeadJarExporter : MonoBehaviour
{
    public int quality = 92;
    public string lastExportPath = "";
    public Action<string> OnExportComplete;
    public Action<string> OnExportError;

    public bool ExportSheet(HeadJarSheetBuilder.Sheet sheet, string defaultName)
    {
        if (sheet == null || sheet.pages == null || sheet.pages.Count == 0)
        {
            Fail("JalnoNor has not laid out a sheet yet. Load a photo and set the jar size first.");
            return false;
        }
        if (string.IsNullOrEmpty(defaultName)) defaultName = "head-in-a-jar";

        ItemWithStream dest = NativeDialogs.SaveFilePanel(
            "Save Head In A Jar sheet",
            FolderRouter.StartOr(FolderPurpose.ExportTexture, ""),
            defaultName,
            "jpg");

        // A cancelled dialog returns false without raising an error.
        if (dest == null || !dest.HasData) return false;

        string path = SaveFileExtension.Ensure(dest.Name, "jpg");

        int written = 0;
        try
        {
            for (int i = 0; i < sheet.pages.Count; i++)
            {
                string outPath = path;
                // Example: the path "out/jar.jpg" with 3 pages writes "out/jar_1of3.jpg",
                // "out/jar_2of3.jpg" and "out/jar_3of3.jpg".
                if (sheet.pages.Count > 1)
                {
                    string dir = Path.GetDirectoryName(path);
                    string stem = Path.GetFileNameWithoutExtension(path);
                    string suffix = "_" + (i + 1) + "of" + sheet.pages.Count + ".jpg";
                    outPath = string.IsNullOrEmpty(dir) ? stem + suffix : Path.Combine(dir, stem + suffix);
                }

                // Stops at the first page that fails. It returns true if earlier pages were
                // written, but then skips the folder record and the completion message.
                if (!WriteOne(sheet.pages[i], outPath, sheet.dpi))
                    return written > 0;
                written++;
                lastExportPath = outPath;
            }
        }
        catch (Exception ex)
        {
            Fail("JalnoNor could not write the sheet. Details: " + ex.Message);
            // Exceptions, including those from File.WriteAllBytes in WriteOne, end the loop here
            // with the same partial-success result.
            return written > 0;
        }

        FolderRouter.RecordUse(FolderPurpose.ExportTexture, lastExportPath);

        string msg = written == 1
            ? "Saved: " + lastExportPath
            : "Saved " + written + " pages beside " + Path.GetFileName(lastExportPath)
              + " - tape them together in order before rolling.";

        if (OnExportComplete != null) OnExportComplete(msg);
        Debug.Log("[HeadJarExporter] " + msg);
        return true;
    }

    bool WriteOne(Texture2D page, string path, int dpi)
    {
        if (page == null)
        {
            Fail("JalnoNor could not read one of the pages it built. Nothing was written.");
            return false;
        }

        // Example: a quality of 150 encodes at 100, and 0 encodes at 1.
        byte[] bytes = page.EncodeToJPG(Mathf.Clamp(quality, 1, 100));
        if (bytes == null || bytes.Length == 0)
        {
            Fail("JalnoNor could not encode the sheet. Nothing was written.");
            return false;
        }

        // A failed or unconfirmed density stamp only warns. The page is still written.
        if (!JfifDensity.Stamp(bytes, dpi))
        {
            Debug.LogWarning("[HeadJarExporter] Could not stamp the print density into "
                + Path.GetFileName(path) + ". The sheet is still correct; check the 100 mm ruler mark after printing and turn off any 'fit to page' option.");
        }
        else
        {
            int check = JfifDensity.Read(bytes);
            if (check != dpi)
                Debug.LogWarning("[HeadJarExporter] Print density did not stick in " + Path.GetFileName(path) + "; rely on the ruler mark.");
        }

        File.WriteAllBytes(path, bytes);
        return true;
    }

    void Fail(string message)
    {
        Debug.LogError("[HeadJarExporter] " + message);
        if (OnExportError != null) OnExportError(message);
    }
}
