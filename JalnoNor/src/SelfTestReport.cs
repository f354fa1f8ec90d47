/*
 * Writes named self-test reports to a SelfTestOut/Reports folder beside the parent of
 * Application.dataPath. Each report overwrites its own name.txt with a timestamp header and is
 * also appended to a running _all.txt. Any failure is logged as a warning instead of thrown.
 */
using System;
using System.IO;
using UnityEngine;

public static class SelfTestReport
{
    public static string Folder()
    {
        return Path.GetFullPath(Path.Combine(Application.dataPath, "..", "SelfTestOut", "Reports"));
    }

    public static void Write(string name, string report)
    {
        try
        {
            string dir = Folder();
            Directory.CreateDirectory(dir);
            // One local-time stamp is shared by both files so their entries line up.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            File.WriteAllText(Path.Combine(dir, name + ".txt"), "# " + stamp + "\n" + report);
            File.AppendAllText(Path.Combine(dir, "_all.txt"),
                               "\n==================== " + name + "  " + stamp + " ====================\n" + report);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[SelfTestReport] could not write " + name + ": " + ex.Message);
        }
    }
}
