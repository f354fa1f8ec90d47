/*
 * Opens a .blend file by running Blender headless to export it as a .glb in the temporary cache.
 * The .glb is then loaded through the model importer, and its renderers are tagged with
 * BlendObjectMarker components. EnsureBlender finds an install through a cached Locate or, failing
 * that, a file picker; Run starts the export and Done receives the result. Done stores pendingGlb
 * and pendingBlend before asking the importer to load, and HandleModelLoaded consumes them when
 * the matching model arrives. Initialize must be called to hook the importer and runner events,
 * and busy blocks a second run while one is in flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using TriLibCore.SFB;

public class BlendBridgeLoader : MonoBehaviour
{
    public ModelImporter modelImporter;
    public BlenderHeadlessRunner runner;
    public StatusBarController statusBar;
    public TaskProgressWindow progress;

    /// <summary>
    /// The limit for one Blender run, in seconds, handed to the runner.
    /// </summary>
    public float timeoutSeconds = 900f;
    public bool busy;

    /// <summary>
    /// These fields record the most recent run for inspection; lastNotes is cleared per run and
    /// filled from the runner's notes.
    /// </summary>
    public string lastBlendPath = "";
    public string lastGlbPath = "";
    public string lastError = "";
    public string lastConsoleTail = "";
    public List<string> lastNotes = new List<string>();
    public BlenderInstall lastBlender;

    /// <summary>
    /// cacheValid can be true while cached is null, which means a search already found nothing;
    /// Locate keeps returning null until ForgetLocation.
    /// </summary>
    private bool cacheValid;
    private BlenderInstall cached;

    /// <summary>
    /// Set by a successful Done and read by HandleModelLoaded; an empty value means no Blender load
    /// is waiting.
    /// </summary>
    private string pendingGlb = "";
    private string pendingBlend = "";

    public void Initialize()
    {
        // Removing each handler before adding it keeps repeated Initialize calls from registering
        // it twice.
        if (modelImporter != null)
        {
            modelImporter.OnModelLoaded -= HandleModelLoaded;
            modelImporter.OnModelLoaded += HandleModelLoaded;
        }
        if (runner != null)
        {
            runner.OnStep -= HandleStep;
            runner.OnStep += HandleStep;
        }
    }

    private void OnDestroy()
    {
        if (modelImporter != null) { modelImporter.OnModelLoaded -= HandleModelLoaded; }
        if (runner != null) { runner.OnStep -= HandleStep; }
    }

    public BlenderInstall Locate()
    {
        if (cacheValid)
        {
            return cached;
        }
        // The saved path is handed to FindBest; on platforms where the runner is not supported, no
        // search is made.
        cached = BlenderHeadlessRunner.IsSupported ? BlenderLocator.FindBest(BlendPrefs.BlenderPath) : null;
        cacheValid = true;
        if (cached != null)
        {
            Debug.Log("[BlendBridge] Using " + cached);
        }
        return cached;
    }

    public void ForgetLocation()
    {
        cacheValid = false;
        cached = null;
    }

    /// <summary>
    /// Calls then with an install, or cancelled when the platform is unsupported or the picker
    /// gives nothing usable; with no cached install, the answer arrives later from the picker
    /// callback.
    /// </summary>
    public void EnsureBlender(Action<BlenderInstall> then, Action cancelled)
    {
        if (!BlenderHeadlessRunner.IsSupported)
        {
            if (cancelled != null) { cancelled(); }
            return;
        }
        BlenderInstall found = Locate();
        if (found != null)
        {
            if (then != null) { then(found); }
            return;
        }
        PickBlender(then, cancelled);
    }

    /// <summary>
    /// Always opens the picker, even when an install is already cached.
    /// </summary>
    public void FindBlender()
    {
        PickBlender(delegate(BlenderInstall b) { Say("Using " + b + "."); }, null);
    }

    private void PickBlender(Action<BlenderInstall> then, Action cancelled)
    {
        ExtensionFilter[] filters = BlenderLocator.IsWindows
            ? new ExtensionFilter[] { new ExtensionFilter("Blender", new string[] { "exe" }), new ExtensionFilter("All Files", new string[] { "*" }) }
            : new ExtensionFilter[] { new ExtensionFilter("All Files", new string[] { "*" }) };
        // Sets the starting folder per OS; a missing ProgramFiles variable becomes an empty string
        // below.
        string start = BlenderLocator.IsWindows ? Environment.GetEnvironmentVariable("ProgramFiles")
                     : BlenderLocator.IsMac ? "/Applications" : "/usr/bin";

        FilePicker.Open("Find Blender (blender.exe, Blender.app or blender)", start ?? "", filters, false, delegate(List<string> paths)
        {
            // Only the first chosen path is used, normalized to an executable path. An empty pick
            // cancels silently, while a bad pick also tells the user.
            string exe = paths.Count > 0 ? BlenderLocator.NormalizeExecutable(paths[0]) : null;
            if (exe == null || !File.Exists(exe))
            {
                if (paths.Count > 0) { Say("That is not a Blender program: " + paths[0]); }
                if (cancelled != null) { cancelled(); }
                return;
            }
            // The choice is saved first and the cache dropped, so Locate searches again from the
            // new path; it can still return null, which counts as cancelled.
            BlendPrefs.BlenderPath = exe;
            ForgetLocation();
            BlenderInstall b = Locate();
            if (b == null)
            {
                if (cancelled != null) { cancelled(); }
                return;
            }
            if (then != null) { then(b); }
        });
    }

    public void LoadWithBlender(string blendPath, string nativeError)
    {
        // Refuses while this loader or the runner is busy, and when the path is not an existing
        // .blend.
        if (busy || (runner != null && runner.busy)) { Say("Blender is still working on the last file."); return; }
        if (!BlendSourceFile.IsBlend(blendPath) || !File.Exists(blendPath))
        {
            Say("Load With Blender needs a .blend file - the model on screen did not come from one.");
            return;
        }
        // When no Blender is available and the caller passed the native reader's error, that error
        // is reported through the importer with a hint; otherwise only a status message is shown.
        EnsureBlender(delegate(BlenderInstall b) { Run(b, blendPath); },
                      delegate
        {
            string msg = "Blender was not found on this computer, so JalnoNor read the .blend itself.";
            if (!string.IsNullOrEmpty(nativeError)) { if (modelImporter != null) { modelImporter.ReportError(nativeError + "\n\nInstalling Blender (free, blender.org) lets JalnoNor open this file through it."); } }
            else
            {
                Say(msg + " Install Blender (blender.org), or point JalnoNor at it with Find Blender.");
            }
        });
    }

    private void Run(BlenderInstall b, string blendPath)
    {
        lastBlender = b;
        lastBlendPath = blendPath;
        lastError = "";
        lastNotes.Clear();

        string name = Path.GetFileNameWithoutExtension(blendPath);
        // Each source path gets its own folder under the temporary cache, keyed by Hash, so
        // exports of different files don't overwrite each other, while the same file reuses its
        // folder.
        string outDir = Path.Combine(Application.temporaryCachePath, "BlendBridge", Hash(blendPath));
        try { Directory.CreateDirectory(outDir); } catch { }
        string glb = Path.Combine(outDir, name + ".glb");
        // An old export is deleted first because Done counts the .glb existing as part of success.
        // Failures to create the folder or delete the file are ignored, and the run goes ahead.
        try { if (File.Exists(glb)) { File.Delete(glb); } } catch { }

        string argsJson = "{\"output\": " + BlenderArgsJson.Str(glb) + "}";

        if (progress != null)
        {
            // These stage ids must match the ones passed to Stage: start now, open and export from
            // HandleStep, and load from Done.
            progress.Begin("blend-bridge-load", "Load With Blender",
                           Path.GetFileName(blendPath) + " - " + b,
                           new string[] { "start", "open", "export", "load" },
                           new string[] { "Starting Blender", "Opening the file", "Exporting with modifiers applied", "Loading the result" },
                           new float[] { 3, 2, 4, 2 }, new float[] { 1, 1, 1, 1 });
            progress.Stage("start");
            // Cancelling the window asks the runner to cancel.
            progress.SetCancel(delegate { if (runner != null) { runner.Cancel(); } });
        }

        busy = true;
        Say("Opening " + Path.GetFileName(blendPath) + " in Blender " + b.version + " (modifiers applied)...");
        // Done is the completion callback; if the runner is missing or refuses to start, busy and
        // the progress window are reset here.
        if (runner == null || !runner.Run(b.executable, blendPath, "mp_blend_to_glb.py", BlenderScripts.BlendToGlb, argsJson, timeoutSeconds,
               delegate(BlenderRunResult r) { Done(r, glb, blendPath); }))
        {
            busy = false;
            if (progress != null) { progress.End(false); }
            Say("Blender could not be started.");
        }
    }

    private void HandleStep(string id, string label)
    {
        // Step reports are ignored unless a run from this loader is active, and only open and
        // export map onto progress stages.
        if (!busy || progress == null) { return; }
        if (id == "open" || id == "export") { progress.Stage(id); }
    }

    private void Done(BlenderRunResult r, string glb, string blendPath)
    {
        // busy is cleared first so a new load can start whatever the outcome.
        busy = false;
        lastConsoleTail = r.consoleTail;
        lastNotes.AddRange(r.notes);

        // Success needs both the runner's ok flag and the .glb on disk.
        if (r.ok && File.Exists(glb))
        {
            if (progress != null) { progress.Stage("load"); }
            // WriteSidecar is given the exported .glb together with its source .blend path.
            BlendSourceFile.WriteSidecar(glb, blendPath);
            lastGlbPath = glb;
            // The pending paths are set before LoadModel so that HandleModelLoaded can match the
            // load whenever OnModelLoaded fires.
            pendingGlb = glb;
            pendingBlend = blendPath;
            Debug.Log("[BlendBridge] Blender exported " + Path.GetFileName(blendPath) + " in " + r.seconds.ToString("0.0") + " s"
                      + (r.notes.Count > 0 ? ":\n  " + string.Join("\n  ", r.notes.ToArray()) : "."));
            if (progress != null) { progress.End(true); }
            if (modelImporter != null) { modelImporter.LoadModel(glb); }
            return;
        }

        if (progress != null) { progress.End(false); }

        if (r.canceled) { Say("Load With Blender canceled."); return; }

        // A failed run drops the cached install, so the next attempt locates Blender again.
        ForgetLocation();
        lastError = r.error;
        Debug.LogWarning("[BlendBridge] Blender run failed: " + r.error + "\nCommand: " + (runner != null ? runner.lastCommand : "") + "\nBlender console (last lines):\n" + r.consoleTail);

        string msg = "Blender could not open " + Path.GetFileName(blendPath) + ".";
        // The message is chosen from the result: a timeout first, then a version hint when the
        // console tail mentions 'newer' or 'cannot read'. The error detail is cut to 600
        // characters.
        if (r.timedOut) { msg = "Blender took too long with " + Path.GetFileName(blendPath) + " and was stopped."; }
        else if (r.consoleTail.Contains("newer") || r.consoleTail.Contains("cannot read")) { msg += " The file may be from a newer Blender than " + (lastBlender != null ? lastBlender.version : "this one") + " - install that version."; }
        if (modelImporter != null) { modelImporter.ReportError(msg + "\n\nDetails: " + Short(r.error)); }
    }

    private void HandleModelLoaded(GameObject model)
    {
        // Only a load of the pending .glb is tagged, compared without regard to case; any other
        // model arriving clears the pending path.
        if (string.IsNullOrEmpty(pendingGlb) || modelImporter == null) { return; }
        if (!string.Equals(modelImporter.currentFilePath, pendingGlb, StringComparison.OrdinalIgnoreCase)) { pendingGlb = ""; return; }

        int tagged = 0;
        // The true argument includes inactive children, so hidden parts get markers too; an
        // existing marker is reused and overwritten.
        foreach (Renderer rend in model.GetComponentsInChildren<Renderer>(true))
        {
            BlendObjectMarker m = rend.gameObject.GetComponent<BlendObjectMarker>();
            if (m == null) { m = rend.gameObject.AddComponent<BlendObjectMarker>(); }
            m.viaBlender = true;
            m.objectName = rend.gameObject.name;
            m.sourceBlendPath = pendingBlend;
            Material[] mats = rend.sharedMaterials;
            m.materialNames = new string[mats.Length];
            // Stripping the ' (Instance)' suffix that Unity adds to copied materials keeps the
            // recorded names equal to the material names.
            for (int i = 0; i < mats.Length; i++) { m.materialNames[i] = mats[i] != null ? mats[i].name.Replace(" (Instance)", "") : ""; }
            tagged++;
        }

        Say("Loaded " + Path.GetFileName(pendingBlend) + " through Blender " + (lastBlender != null ? lastBlender.version : "") + " - " + tagged + " part(s), modifiers applied.");
        pendingGlb = "";
    }

    private void Say(string s)
    {
        Debug.Log("[BlendBridge] " + s);
        if (statusBar != null) { statusBar.SetStatus(s); }
    }

    private static string Short(string s)
    {
        if (string.IsNullOrEmpty(s)) { return ""; }
        // Caps the text at 600 characters and adds an ellipsis marker.
        return s.Length > 600 ? s.Substring(0, 600) + " ..." : s;
    }

    private static string Hash(string s)
    {
        // Lower-cases the path, then for each character xors it in and multiplies, wrapping in 32
        // bits, and prints 8 hex digits; paths that differ only in case share a folder.
        uint h = 2166136261;
        string t = (s ?? "").ToLowerInvariant();
        for (int i = 0; i < t.Length; i++) { h = (h ^ t[i]) * 16777619; }
        return h.ToString("x8");
    }
}
