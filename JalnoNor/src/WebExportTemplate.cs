using System;
using System.IO;
using System.Text;

/// <summary>
/// Locates the viewer and README the app copies into an export. The template lives in Unity StreamingAssets.
///
/// Two export kinds share the folder: a downloadable one gets the viewer copied beside it, and a hosted one
/// points its page at the viewer online and copies no viewer files at all. Both ship README.txt.
/// </summary>
public static class WebExportTemplate
{
    public const string FolderName = "WebExport";

    /// <summary>The viewer version a hosted export's page points at.</summary>
    public const string ViewerVersion = "1";

    /// <summary>Where the live site's viewer versions sit.</summary>
    public const string HostedRoot = "https://viewer.example/viewer/";

    /// <summary>The README a hosted export ships as README.txt.</summary>
    public const string HostedReadmeSource = "README_hosted.txt";
    public const string ReadmeName = "README.txt";

    /// <summary>Where a hosted export's viewer lives: the version's folder on the live site.</summary>
    public static string HostedBase()
    {
        // With the values shown this gives HostedRoot + "1/", ending in a slash that PointAtHost
        // relies on when it adds file names.
        return HostedRoot + ViewerVersion + "/";
    }

    /// <summary>Folder holding the template for the editor and for a freshly built player</summary>
    public static string SourceFolder()
    {
        return Path.Combine(UnityEngine.Application.streamingAssetsPath, FolderName);
    }

    /// <summary>Copy the viewer into an export; false with a reason if anything is missing or the copy fails.</summary>
    public static bool CopyTo(string folder, out string error)
    {
        error = "";
        string source = SourceFolder();
        try
        {
            for (int i = 0; i < Files.Length; i++)
            {
                string src = Path.Combine(source, Files[i]);
                // The first missing file stops the copy, so files copied before it stay in the
                // folder.
                if (!File.Exists(src)) { error = "the viewer file " + Files[i] + " is missing from the app (StreamingAssets/WebExport)"; return false; }

                string dest = Path.Combine(folder, Files[i]);
                string parent = Path.GetDirectoryName(dest);
                // Entries under js/ need their folder created before the copy.
                if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) Directory.CreateDirectory(parent);

                // Copy overwrites, so a repeated export replaces the earlier viewer files.
                File.Copy(src, dest, true);
            }
        }
        catch (Exception e) { error = e.Message; return false; }
        return true;
    }

    /// <summary>
    /// Write a hosted export's folder: the page, pointed at the hosted viewer, and the hosted README. Local viewer
    /// files left by an earlier downloadable export are removed.
    /// </summary>
    public static bool CopyHostedTo(string folder, out string error)
    {
        error = "";
        string source = SourceFolder();
        try
        {
            string viewerPage = Path.Combine(source, "index.html");
            string hostedReadme = Path.Combine(source, HostedReadmeSource);
            if (!File.Exists(viewerPage) || !File.Exists(hostedReadme)) { error = "the viewer page or README_hosted.txt is missing from the app (StreamingAssets/WebExport)"; return false; }

            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            string html = File.ReadAllText(viewerPage);

            // The page is written before local files are removed, so a failure mid-way still
            // leaves a page pointing at the host.
            File.WriteAllText(Path.Combine(folder, "index.html"), PointAtHost(html, HostedBase()), new UTF8Encoding(false));
            File.Copy(hostedReadme, Path.Combine(folder, ReadmeName), true);

            // Last, so leftover viewer files from a downloadable export do not sit beside a hosted
            // page.
            RemoveLocalViewer(folder);
        }
        catch (Exception e) { error = e.Message; return false; }
        return true;
    }

    /// <summary>
    /// Points the page's stylesheets and scripts at baseUrl, and adds a script before &lt;/body&gt; that shows a
    /// message when the hosted viewer could not be loaded.
    /// </summary>
    public static string PointAtHost(string html, string baseUrl)
    {
        // Only exact attribute spellings are rewritten; any other spelling keeps pointing at local
        // files.
        html = html.Replace("href=\"viewer.css\"", "href=\"" + baseUrl + "viewer.css\"");
        html = html.Replace("href=\"notes.css\"", "href=\"" + baseUrl + "notes.css\"");
        html = html.Replace("src=\"js/", "src=\"" + baseUrl + "js/");

        // MPThree is checked as the sign the hosted scripts loaded; the message needs an element
        // with id mp-message on the page.
        string safe = "<script>if (!window.MPThree) { var mpm = document.getElementById(\"mp-message\");\n" +
                      "if (mpm) { mpm.style.display = \"block\"; mpm.textContent = \"This page loads its 3D viewer from viewer.example and could not reach it. Check the internet connection, then reload.\"; } }</script>\n";
        int end = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        // Without </body> the script is added at the very end.
        return end >= 0 ? html.Substring(0, end) + safe + html.Substring(end) : html + safe;
    }

    /// <summary>
    /// Removes the local viewer files from an export, and js/ too once it is empty.
    /// </summary>
    private static void RemoveLocalViewer(string folder)
    {
        for (int i = 0; i < ViewerFiles.Length; i++)
        {
            string old = Path.Combine(folder, ViewerFiles[i]);
            // Each removal is best effort; a file that cannot be deleted is left behind without
            // failing the export.
            try { if (File.Exists(old)) File.Delete(old); } catch (Exception) { }
        }
        string jsDir = Path.Combine(folder, "js");
        // js/ is removed only when empty, so files the user put there are kept.
        try { if (Directory.Exists(jsDir) && Directory.GetFileSystemEntries(jsDir).Length == 0) Directory.Delete(jsDir); } catch (Exception) { }
    }

    // The viewer files a downloadable export carries and a hosted one leaves out.
    public static readonly string[] ViewerFiles = new string[] {
        "viewer.css", "notes.css", "js/three.bundle.js", "js/three.LICENSE.txt", "js/mp_loader.js", "js/mp_ui.js",
        "js/mp_glow.js", "js/mp_lights.js", "js/mp_turntable.js", "js/mp_panorama.js", "js/mp_notes.js", "js/mp_main.js"
    };

    // The files a downloadable export copies from the template.
    public static readonly string[] Files = new string[] {
        "index.html", "viewer.css", "notes.css", "README.txt", "js/three.bundle.js", "js/three.LICENSE.txt",
        "js/mp_loader.js", "js/mp_ui.js", "js/mp_glow.js", "js/mp_lights.js", "js/mp_turntable.js",
        "js/mp_panorama.js", "js/mp_notes.js", "js/mp_main.js"
    };
}
