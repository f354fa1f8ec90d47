using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// After a model finishes loading, turns ModelTextureMissLog into something
/// a user can act on: which textures could NOT be found.
///
/// This only reports; it does not change any material.
///
/// Two kinds of miss are reported differently, because they call for
/// different advice:
///
///   NOT FOUND   - the search failed. The user needs to act.
///   ONE UP      - a file with the right name was found one folder above the
///                 model. It is reported rather than passed off as a normal
///                 success, because a sibling folder could hold the wrong
///                 texture.
/// </summary>
public class ModelTextureMissWatcher : MonoBehaviour
{
    /// <summary>
    /// Hooked in Start; if this is still null then, call Hook once it is wired, or no report is
    /// ever made.
    /// </summary>
    public ModelImporter modelImporter;

    /// <summary>
    /// Optional. When wired, the summary is also shown in the status bar,
    /// rather than living only in the console.
    /// </summary>
    public StatusBarController statusBar;

    /// <summary>
    /// How long to wait after the model has loaded before the summary is
    /// shown in the status bar.
    /// </summary>
    public float sayDelaySeconds = 1.0f;

    public int lastMissing;
    public int lastRecovered;

    /// <summary>
    /// The readable list of exactly which textures were not found, and what
    /// was used for those found one folder up. Kept in a field as well as
    /// in the console.
    /// </summary>
    public string lastReport = "";

    bool hooked;

    void Start()
    {
        Hook();
    }

    /// <summary>
    /// Calling this again is harmless: the hooked flag stops a second subscription, so each load is
    /// reported once.
    /// </summary>
    public void Hook()
    {
        if (hooked || modelImporter == null) return;
        modelImporter.OnModelLoaded += OnModelLoaded;
        hooked = true;
    }

    void OnDestroy()
    {
        // Unsubscribes only what Hook subscribed, so the importer does not keep calling into a
        // destroyed component.
        if (hooked && modelImporter != null) modelImporter.OnModelLoaded -= OnModelLoaded;
    }

    void OnModelLoaded(GameObject model)
    {
        string path = modelImporter != null ? modelImporter.currentFilePath : "";
        var entries = ModelTextureMissLog.Drain();
        Report(path, entries);
    }

    /// <summary>
    /// Reports only the misses that belong to the folder of the model that
    /// just finished; entries stamped with another folder are dropped. The
    /// same reference is reported once even when it was logged many times.
    /// </summary>
    public void Report(string modelPath, List<ModelTextureMissLog.Entry> all)
    {
        string modelDir = "";
        // Normalised to a full path so that SameDir compares like with like. If the path is
        // malformed, modelDir stays empty, SameDir then rejects every entry, and nothing is
        // reported.
        try { modelDir = string.IsNullOrEmpty(modelPath) ? "" : Path.GetFullPath(Path.GetDirectoryName(modelPath)); }
        catch (Exception) { modelDir = ""; }

        var missing = new List<ModelTextureMissLog.Entry>();
        var recovered = new List<ModelTextureMissLog.Entry>();
        var seen = new HashSet<string>();

        for (int i = 0; i < all.Count; i++)
        {
            var e = all[i];
            if (!SameDir(e.modelDirectory, modelDir)) continue;
            // The kind is part of the key, so one reference can appear once as NOT FOUND and once
            // as ONE UP. Example: "tex/a.png" logged missing three times gives one NOT FOUND line.
            string key = (e.recoveredOneUp ? "r|" : "m|") + e.reference;
            if (!seen.Add(key)) continue;
            if (e.recoveredOneUp) recovered.Add(e); else missing.Add(e);
        }

        // Set before the early return, so after a clean load both counts read zero rather than the
        // previous model's counts.
        lastMissing = missing.Count;
        lastRecovered = recovered.Count;

        // A clean load clears lastReport and says nothing, so any earlier status-bar message is
        // left as it was.
        if (missing.Count == 0 && recovered.Count == 0)
        {
            lastReport = "";
            return;
        }

        string file = Path.GetFileName(modelPath);

        var sb = new System.Text.StringBuilder();
        sb.Append("[TextureMiss] ").Append(file).Append(": ")
          .Append(missing.Count).Append(" texture").Append(missing.Count == 1 ? "" : "s")
          .Append(" not found, ").Append(recovered.Count).Append(" found one folder up. Model folder: ")
          .Append(modelDir);
        for (int i = 0; i < missing.Count; i++)
            sb.Append("\n  NOT FOUND  '").Append(missing[i].textureName)
              .Append("' asked for ").Append(missing[i].reference)
              .Append(" (").Append(missing[i].reason).Append(")");
        for (int i = 0; i < recovered.Count; i++)
            sb.Append("\n  ONE UP     '").Append(recovered[i].textureName)
              .Append("' asked for ").Append(recovered[i].reference)
              .Append(" -> ").Append(recovered[i].foundPath);

        lastReport = sb.ToString();
        // Logged as a warning only when something is actually missing; a report with only ONE UP
        // entries logs as info.
        if (missing.Count > 0) Debug.LogWarning(lastReport);
        else Debug.Log(lastReport);

        string say;
        if (missing.Count > 0)
        {
            say = missing.Count + " texture" + (missing.Count == 1 ? "" : "s")
                  + " in " + file + " could not be found, so "
                  + (missing.Count == 1 ? "its material is" : "those materials are")
                  + " untextured: " + Names(missing) + ". Put the image beside the model or in a folder next to it.";
            // Example: 2 missing and 1 recovered in x.fbx reads "2 textures in x.fbx could not be
            // found, so those materials are untextured: ... (1 more found one folder up.)".
            if (recovered.Count > 0) say += " (" + recovered.Count + " more found one folder up.)";
        }
        else
        {
            say = recovered.Count + " texture" + (recovered.Count == 1 ? "" : "s")
                  + " in " + file + " did not match the paths in the file and "
                  + (recovered.Count == 1 ? "was" : "were")
                  + " found by name one folder up: " + Names(recovered) + ".";
        }

        // Said after a short delay, so this line is what the user is left
        // reading once loading has finished.
        if (statusBar != null) StartCoroutine(SayLater(say));
    }

    IEnumerator SayLater(string message)
    {
        // Uses real time, so a paused or scaled timeScale does not hold the message back; a
        // negative delay counts as zero.
        yield return new WaitForSecondsRealtime(Mathf.Max(0f, sayDelaySeconds));
        // Checked again because the status bar can be unwired or destroyed during the wait.
        if (statusBar != null) statusBar.SetStatus(message);
    }

    /// <summary>
    /// Up to four file names, the rest counted. The file name is taken from
    /// the end of the reference; the texture name is used when the
    /// reference is empty.
    /// </summary>
    static string Names(List<ModelTextureMissLog.Entry> list)
    {
        var sb = new System.Text.StringBuilder();
        // Example: six entries show four names and then " and 2 more".
        int shown = Mathf.Min(4, list.Count);
        for (int i = 0; i < shown; i++)
        {
            if (i > 0) sb.Append(", ");
            // Backslashes are normalised first so that Windows-style references are cut at the
            // same place.
            string r = (list[i].reference ?? "").Replace('\\', '/');
            int slash = r.LastIndexOf('/');
            sb.Append(slash >= 0 ? r.Substring(slash + 1) : (r.Length > 0 ? r : list[i].textureName));
        }
        if (list.Count > shown) sb.Append(" and ").Append(list.Count - shown).Append(" more");
        return sb.ToString();
    }

    static bool SameDir(string a, string b)
    {
        // An empty side never matches, so entries with no stamped folder are dropped, and so is
        // every entry when the model folder is unknown.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        try
        {
            // Trailing separators are trimmed and case is ignored, so "C:/M/" and "c:\m" count as
            // the same folder.
            string fa = Path.GetFullPath(a).TrimEnd('/', '\\');
            string fb = Path.GetFullPath(b).TrimEnd('/', '\\');
            return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }
}
