/*
 * Collects the paint of each painted submesh that belongs to a Blender material, writes it as map
 * files, and passes a JSON argument string to headless Blender running the write-back script.
 * WriteBack chooses the output and texture paths and asks the bridge for a Blender install. It
 * then hands off to WriteBackForExport, which reports its outcome through a callback. The busy
 * flag allows only one Blender run at a time. lastOutputPath, lastError and lastNotes keep the
 * latest outcome for callers to read. Resolve fills any unset scene references at the start of
 * both entry points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using XDPaint;

/// <summary>
/// Puts the painted maps back into the .blend the model came from. Each painted submesh's maps
/// are written as PNGs named after its Blender material, then Blender itself (headless, running
/// the write-back script) opens the original, wires the maps into each material's Principled
/// BSDF and saves a new file, so nothing else in the file is touched.
/// </summary>
public class BlendWriteBack : MonoBehaviour
{
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    public PbrExporter pbrExporter;
    public BlendBridgeLoader bridge;
    public BlenderHeadlessRunner runner;
    public StatusBarController statusBar;
    /// <summary>
    /// Passed to the runner as the limit for one Blender run; 900 seconds is fifteen minutes.
    /// </summary>
    public float timeoutSeconds = 900f;

    /// <summary>
    /// Set just before runner.Run and cleared in its callback, or right away when the process fails
    /// to start; a call made while it is set fails at once.
    /// </summary>
    public bool busy;
    public string lastOutputPath = "";
    public string lastError = "";
    /// <summary>
    /// Cleared at the start of each WriteBackForExport, then filled first by map writing and
    /// afterwards by the notes the script returns.
    /// </summary>
    public List<string> lastNotes = new List<string>();

    /// <summary>Writes name_jalnonor.blend beside the original, its maps in a folder beside it.</summary>
    public void WriteBack()
    {
        Resolve();
        string source = BlendSourceFile.Current(modelImporter);
        if (source.Length == 0 || !File.Exists(source))
        {
            Say("Write Back to Blender: the model was not loaded from a .blend file that still exists.");
            return;
        }
        string original = BlendSourceFile.OriginalPath(modelImporter);
        bool stored = BlendSourceFile.UsingStoredCopy(modelImporter);
        // When the model was opened from a stored copy and the original's folder still exists, the
        // output goes beside the original. For "art/ship.blend" that gives
        // "art/ship_jalnonor.blend" and the folder "art/ship_jalnonor_textures"; otherwise the
        // loaded file's folder is used.
        string beside = stored && original.Length > 0 && Directory.Exists(Path.GetDirectoryName(original)) ? original : source;
        string dir = Path.GetDirectoryName(beside);
        string stem = Path.GetFileNameWithoutExtension(beside) + "_jalnonor";
        string output = Path.Combine(dir, stem + ".blend");
        string textures = Path.Combine(dir, stem + "_textures");
        // Only a stored copy gets a library folder, so the script can re-anchor the copy's "//"
        // paths at the original's folder; a direct load passes an empty string.
        string library = stored && original.Length > 0 ? Path.GetDirectoryName(original) : "";
        if (bridge == null)
        {
            Say("Write Back to Blender: Blender is not set up (no Blender bridge).");
            return;
        }
        // EnsureBlender takes one callback for when an install is available and one for when none
        // is; only the first leads to a write-back.
        bridge.EnsureBlender(
            b => WriteBackForExport(b, source, output, textures, false, library,
                (ok, sentence) => Say(ok ? "Write Back to Blender: " + sentence : "Write Back to Blender failed: " + sentence)),
            () => Say("Write Back to Blender needs Blender - use Find Blender... to point JalnoNor at it."));
    }

    /// <summary>
    /// Writes the maps into texturesFolder and has Blender b save sourcePath, re-pointed at
    /// them, as outputPath (maps packed into it when embed). libraryFolder re-anchors the
    /// source's relative paths when it is a stored copy. done gets the outcome as a sentence.
    /// </summary>
    public void WriteBackForExport(BlenderInstall b, string sourcePath, string outputPath, string texturesFolder,
        bool embed, string libraryFolder, Action<bool, string> done)
    {
        Resolve();
        lastNotes.Clear();
        lastError = "";
        if (b == null || string.IsNullOrEmpty(b.executable))
        {
            Finish(done, false, "Blender was not found.");
            return;
        }
        if (busy || runner == null)
        {
            Finish(done, false, runner == null ? "no Blender runner is set up." : "a write-back is already running.");
            return;
        }
        List<BlendWriteBackPart> parts;
        try
        {
            // The maps are written before Blender is started; any I/O exception becomes a failure
            // sentence and no process is launched.
            Directory.CreateDirectory(texturesFolder);
            parts = WriteMaps(texturesFolder, lastNotes);
        }
        catch (Exception e)
        {
            Finish(done, false, "the painted maps could not be written (" + e.Message + ").");
            return;
        }
        if (parts.Count == 0)
        {
            Finish(done, false, "no painted submesh belongs to a Blender material.");
            return;
        }
        string args = ArgsJson(outputPath, embed, libraryFolder, parts);
        busy = true;
        bool started = runner.Run(b.executable, sourcePath, BlenderScripts.WriteBackName, BlenderScripts.WriteBack, args, timeoutSeconds,
            result =>
            {
                busy = false;
                if (result.ok)
                {
                    lastNotes.AddRange(result.notes);
                    // The script's result is read as "path|count"; a result with no bar still
                    // gives a path and shows the count as "?".
                    string[] r = result.result.Split('|');
                    lastOutputPath = r[0].Trim();
                    string count = r.Length > 1 ? r[1].Trim() : "?";
                    Finish(done, true, count + " map(s) written into " + Path.GetFileName(lastOutputPath)
                        + (lastNotes.Count > 0 ? " (" + string.Join("; ", lastNotes.ToArray()) + ")" : ""));
                }
                else
                {
                    // The reason is chosen in this order: timeout, cancellation, the runner's
                    // error text, and finally the bare exit code.
                    string why = result.timedOut ? "Blender took too long and was stopped."
                        : result.canceled ? "it was cancelled."
                        : result.error.Length > 0 ? result.error : "Blender stopped with exit code " + result.exitCode + ".";
                    Finish(done, false, why);
                }
            });
        // Run returned false, so its callback will not clear busy; it is cleared here instead so
        // later write-backs are not blocked.
        if (!started)
        {
            busy = false;
            Finish(done, false, "Blender could not be started.");
        }
    }

    /// <summary>One part per Blender material; the first painted submesh wearing it gives its maps.</summary>
    List<BlendWriteBackPart> WriteMaps(string folder, List<string> notes)
    {
        List<BlendWriteBackPart> parts = new List<BlendWriteBackPart>();
        if (paintEngine == null || pbrExporter == null) return parts;
        HashSet<string> seen = new HashSet<string>();
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.ObjectForPainting == null) continue;
            BlendObjectMarker marker = pm.ObjectForPainting.GetComponent<BlendObjectMarker>();
            string material = marker != null ? marker.MaterialFor(pm.SubMesh) : "";
            if (material.Length == 0) continue;
            // Only the first painted manager wearing a material supplies its maps; later ones only
            // add a note.
            if (!seen.Add(material))
            {
                notes.Add("material '" + material + "' is on several painted parts - the first one's paint is used");
                continue;
            }
            // positional is the manager's index in activePaintManagers, and the same index is
            // handed to BlendMapWriter for the exporter.
            BlendWriteBackPart part = new BlendWriteBackPart { material = material, positional = i };
            // A part is kept only when at least its write call reports success; otherwise it is
            // dropped from the run.
            if (BlendMapWriter.Write(pbrExporter, i, folder, part, notes)) parts.Add(part);
        }
        return parts;
    }

    /// <summary>
    /// Builds JSON by hand, with every string passed through BlenderArgsJson.Str. One part gives
    /// {"output": "...", "compress": true, "pack": false, "source_dir": "", "materials": [{"name":
    /// "Hull", "maps": {"base_color": "..."}}]}.
    /// </summary>
    static string ArgsJson(string output, bool pack, string sourceDir, List<BlendWriteBackPart> parts)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"output\": ").Append(BlenderArgsJson.Str(output))
          .Append(", \"compress\": true, \"pack\": ").Append(pack ? "true" : "false")
          .Append(", \"source_dir\": ").Append(BlenderArgsJson.Str(sourceDir ?? ""))
          .Append(", \"materials\": [");
        for (int i = 0; i < parts.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append("{\"name\": ").Append(BlenderArgsJson.Str(parts[i].material)).Append(", \"maps\": {");
            int k = 0;
            foreach (KeyValuePair<string, string> kv in parts[i].files)
            {
                if (k++ > 0) sb.Append(", ");
                sb.Append(BlenderArgsJson.Str(kv.Key)).Append(": ").Append(BlenderArgsJson.Str(kv.Value));
            }
            sb.Append("}}");
        }
        sb.Append("]}");
        return sb.ToString();
    }

    void Resolve()
    {
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (pbrExporter == null) pbrExporter = FindObjectOfType<PbrExporter>(true);
        if (bridge == null) bridge = FindObjectOfType<BlendBridgeLoader>(true);
        // The bridge's own runner is preferred, so the bridge and write-back share one runner
        // object.
        if (runner == null) runner = bridge != null && bridge.runner != null ? bridge.runner : FindObjectOfType<BlenderHeadlessRunner>(true);
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
    }

    void Finish(Action<bool, string> done, bool ok, string sentence)
    {
        // lastError changes only on failure; it was already emptied at the start of the run.
        if (!ok) lastError = sentence;
        if (done != null) done(ok, sentence);
    }

    void Say(string message)
    {
        Debug.Log("[BlendWriteBack] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
