// Steps the Screenshot window through the other model files in the current model's folder.

using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Lists the model files (ImportCatalog.ModelExtensions) beside the loaded one, in name order, and loads the
/// previous or next one, wrapping around. The camera view is kept across the load so a batch of shots
/// matches. BlockedReason says why stepping is not possible when it is not.
/// </summary>
public class ScreenshotModelStepper : MonoBehaviour
{
    public AppManager appManager;
    public ModelImporter modelImporter;
    public OrbitCamera orbitCamera;
    public StatusBarController statusBar;

    /// <summary>
    /// Camera view taken by Step just before a load and put back by OnModelLoaded; keepView says
    /// whether it was captured and is still waiting to be applied.
    /// </summary>
    private bool keepView;
    private Vector3 keptOffset;
    private float keptDistance;
    private float keptYaw;
    private float keptPitch;

    public void Initialize(AppManager app, ModelImporter importer, OrbitCamera orbit, StatusBarController status)
    {
        // Unhooks the previous importer first, so calling Initialize again neither doubles the
        // handler nor leaves it attached to an old importer.
        if (modelImporter != null) modelImporter.OnModelLoaded -= OnModelLoaded;
        appManager = app;
        modelImporter = importer;
        orbitCamera = orbit;
        statusBar = status;
        if (modelImporter != null) modelImporter.OnModelLoaded += OnModelLoaded;
    }

    public string CurrentPath()
    {
        // Returns empty rather than null, so the path helpers and IsNullOrEmpty checks always get
        // a string.
        return modelImporter != null && modelImporter.currentFilePath != null ? modelImporter.currentFilePath : "";
    }

    public bool CanStep()
    {
        return string.IsNullOrEmpty(BlockedReason()) && ListModels(Path.GetDirectoryName(CurrentPath())).Count > 1;
    }

    /// <summary>Empty when stepping is possible; otherwise why not.</summary>
    public string BlockedReason()
    {
        if (modelImporter == null) return "No model importer in this session.";
        if (modelImporter.isLoading) return "A model is still loading.";
        string current = CurrentPath();
        // Covers a model with no file path and a file deleted since it was loaded.
        if (string.IsNullOrEmpty(current) || !File.Exists(current)) return "The model did not come from a file, so there is no folder to step through.";
        if (ListModels(Path.GetDirectoryName(current)).Count < 2) return "This is the only model in its folder.";
        return "";
    }

    /// <summary>"3 / 12  name.fbx", or empty when the current model is not a file in a folder of models.</summary>
    public string PositionText()
    {
        string current = CurrentPath();
        if (string.IsNullOrEmpty(current) || !File.Exists(current)) return "";
        List<string> files = ListModels(Path.GetDirectoryName(current));
        int index = IndexOf(files, current);
        // index is -1 when the current file is not in the list, for instance when its extension is
        // not one of ImportCatalog.ModelExtensions.
        if (index < 0 || files.Count < 2) return "";
        return (index + 1) + " / " + files.Count + "  " + Path.GetFileName(current);
    }

    public void StepNext()
    {
        Step(1);
    }

    public void StepPrevious()
    {
        Step(-1);
    }

    private void Step(int direction)
    {
        string reason = BlockedReason();
        if (!string.IsNullOrEmpty(reason))
        {
            Report(reason);
            return;
        }
        string current = CurrentPath();
        List<string> files = ListModels(Path.GetDirectoryName(current));
        int index = IndexOf(files, current);
        // A current file that is missing from the list steps from the first entry.
        if (index < 0) index = 0;
        // Wraps both ways. C# % keeps the dividend's sign, so adding Count makes the result
        // positive. With 5 files, index 0 and direction -1 give (-1 % 5 + 5) % 5 = 4, the last
        // file; index 4 and direction 1 give 0.
        int next = ((index + direction) % files.Count + files.Count) % files.Count;
        // Captured before LoadModel so the next model opens in the same view; if GetViewState
        // reports failure, no view is restored.
        keepView = orbitCamera != null && orbitCamera.GetViewState(out keptOffset, out keptDistance, out keptYaw, out keptPitch);
        Report("Loading " + Path.GetFileName(files[next]) + " (" + (next + 1) + " / " + files.Count + ")...");
        modelImporter.LoadModel(files[next]);
    }

    private void OnModelLoaded(GameObject model)
    {
        // Loads not started by Step find keepView false and keep whatever view the load sets.
        if (!keepView) return;
        // Cleared even when the model is null, so a failed load does not restore the view on a
        // later, unrelated load.
        keepView = false;
        if (orbitCamera != null && model != null) orbitCamera.SetViewState(keptOffset, keptDistance, keptYaw, keptPitch);
    }

    private static List<string> ListModels(string folder)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return list;
        // ModelExtensions is split on spaces and each file's extension is matched without its
        // leading dot, ignoring case.
        var extensions = new HashSet<string>(ImportCatalog.ModelExtensions.Split(' '), StringComparer.OrdinalIgnoreCase);
        // Only files directly in the folder are listed; subfolders are not searched.
        foreach (string file in Directory.GetFiles(folder))
        {
            string ext = Path.GetExtension(file);
            // The Length > 1 test skips files with no extension or only a trailing dot.
            if (ext.Length > 1 && extensions.Contains(ext.Substring(1))) list.Add(file);
        }
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    private static int IndexOf(List<string> files, string path)
    {
        // Full paths are compared ignoring case, so a relative or differently cased current path
        // still finds its entry.
        string full = Path.GetFullPath(path);
        for (int i = 0; i < files.Count; i++)
        {
            if (string.Equals(Path.GetFullPath(files[i]), full, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    private void Report(string message)
    {
        if (statusBar != null && !string.IsNullOrEmpty(message)) statusBar.SetStatus(message);
    }

    private void OnDestroy()
    {
        if (modelImporter != null) modelImporter.OnModelLoaded -= OnModelLoaded;
    }
}
