/*
 * Turns an .lwo path into a Report. When LightwaveContentFolder finds a LightWave content folder
 * above the object, the report is marked detected and lists which standard folder names exist
 * directly under that folder, matched without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Detects the LightWave3D content folder an object belongs to and which of LightWave's
/// standard folders it holds.
/// </summary>
public static class LightwaveContentTree
{
    /// <summary>
    /// This order sets the order of Report.foundFolders and of the text from FoundFolderNames.
    /// </summary>
    public static readonly string[] StandardFolders = { "Objects", "Images", "Scenes", "Surfaces", "Motions", "Envelopes", "Renders", "Animations" };

    public class Report
    {
        public bool detected;
        public string lwoPath = "";
        public string contentFolder = "";
        public List<string> foundFolders = new List<string>();

        public string FoundFolderNames()
        {
            return foundFolders.Count > 0 ? string.Join(", ", foundFolders.ToArray()) : "none";
        }
    }

    public static Report Detect(string lwoPath)
    {
        var report = new Report { lwoPath = lwoPath ?? "" };
        if (!LightwaveContentFolder.IsLwo(lwoPath)) return report;
        string root = LightwaveContentFolder.ContentFolderFor(lwoPath);
        if (string.IsNullOrEmpty(root)) return report;
        report.detected = true;
        report.contentFolder = root;
        // A listing failure, such as a folder removed or unreadable, is swallowed. The report then
        // stays detected with an empty folder list.
        try
        {
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string d in Directory.GetDirectories(root)) present.Add(Path.GetFileName(d));
            foreach (string name in StandardFolders) if (present.Contains(name)) report.foundFolders.Add(name);
        }
        catch (Exception)
        {
        }
        return report;
    }
}
