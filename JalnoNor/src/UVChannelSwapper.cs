using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Moves painting from UV0 to another UV set on a mesh. The chosen set is swapped into
/// slot 0 through <see cref="MeshUVChannelSwap"/>, so everything that reads slot 0 paints
/// through it. Each swap is recorded as the renderer's path and the channel. It is replayed
/// when the same file is loaded again. It is undone around an export
/// (RestoreOriginalOrderForExport / ReapplyAfterExport).
/// </summary>
public class UVChannelSwapper : MonoBehaviour
{
    public AppManager appManager;

    public List<string> swapRecord = new List<string>(); // rel-path of a swapped renderer|channel

    /// <summary>
    /// A pending record from a saved project lands here before the model is loaded. The
    /// path is remembered too, so a different model can never inherit it.
    /// </summary>
    public string pendingSwaps = "";
    public string pendingForPath = "";

    /// <summary>
    /// Swaps applied during this run, keyed by the model's file path. They come back when
    /// the same model is loaded again.
    /// </summary>
    public Dictionary<string, string> sessionSwapsByFile = new Dictionary<string, string>();
    public string lastMessage = "";
    public bool fbxKeepsOriginalUvOrder = true;
    public bool exportOrderRestored;

    public void HandleModelLoaded(GameObject model, string filePath)
    {
        swapRecord.Clear();
        // Clearing first means a null model or a model with nothing to replay ends with an empty
        // record, never one left from the previous model.
        if (!model) return;

        string records = "";
        // A pending project record is used only when its path matches the loaded file; otherwise
        // the swaps from this run for that file are used.
        if (!string.IsNullOrEmpty(pendingSwaps) && SamePath(pendingForPath, filePath))
            records = pendingSwaps; // the project file's own record
        else if (!string.IsNullOrEmpty(filePath))
            sessionSwapsByFile.TryGetValue(filePath, out records);

        // The pending record is consumed on every load, matched or not, so it cannot carry over to
        // a later model.
        pendingSwaps = ""; pendingForPath = "";
        if (string.IsNullOrEmpty(records)) return;

        int done = 0;
        string[] lines = records.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (!ParseEntry(lines[i], out string rel, out int channel)) continue;
            // An empty path stands for the model root itself, as RelativePath gives for the root.
            Mesh mesh = MeshOn(string.IsNullOrEmpty(rel) ? model.transform : model.transform.Find(rel));
            string error;
            if (mesh != null && MeshUVChannelSwap.Swap(mesh, 0, channel, out error))
            {
                // Only entries that replayed are kept, so a later export undoes only the swaps
                // that really happened.
                swapRecord.Add(lines[i]);
                done++;
            }
            else Debug.LogWarning("[UVChannelSwapper] Could not replay UV swap '" + lines[i] + "' on this model.");
        }
        lastMessage = "Replayed " + done + " UV channel swap(s).";
        Debug.Log("[UVChannelSwapper] " + lastMessage);
    }

    /// <summary>
    /// The user's decision: paint through the chosen UV set on the mesh of the given
    /// renderer. The record keeps only the renderer's path and the channel. That is enough
    /// to redo it on a fresh read of the file.
    /// </summary>
    public bool SwapAndReattach(Renderer renderer, int channel)
    {
        GameObject modelHere = CurrentModel();
        if (modelHere == null || renderer == null)
        {
            lastMessage = "No model is loaded.";
            return false;
        }

        Mesh mesh = MeshOn(renderer.transform);
        string error;
        // Swapping on a null mesh is left to MeshUVChannelSwap, which reports the error text shown
        // here.
        if (!MeshUVChannelSwap.Swap(mesh, 0, channel, out error))
        {
            lastMessage = "Cannot use UV" + channel + ": " + error + ".";
            Debug.LogWarning("[UVChannelSwapper] " + lastMessage);
            return false;
        }

        // Record format is "relative/path|channel"; ParseEntry splits on the last bar, so a bar
        // inside a name still parses.
        string rel = RelativePath(modelHere.transform, renderer.transform) + "|" + channel;
        swapRecord.Add(rel);

        string path = CurrentFilePath();
        // The whole record for this file is stored again after each swap, so reloading the same
        // file replays all of them in order.
        if (!string.IsNullOrEmpty(path)) sessionSwapsByFile[path] = RecordString();

        lastMessage = "Mesh '" + (mesh != null ? mesh.name : "?") +
            "' now paints through what was UV" + channel + " (the old UV0 is in UV" + channel + ").";
        Debug.Log("[UVChannelSwapper] " + lastMessage);

        // Paint setup reads UV0 when it runs, so it has to run again after the channel order
        // changed.
        if (appManager != null) appManager.RerunPaintSetupOnCurrentModel();
        return true;
    }

    /// <summary>
    /// Export: put every swapped mesh back to its original UV order, so the exported file
    /// has the file's own UVs in UV0. Returns how many were put back. Call
    /// ReapplyAfterExport to swap the meshes again, so painting is undisturbed.
    /// </summary>
    public int RestoreOriginalOrderForExport(GameObject root)
    {
        // The flag blocks a second restore before ReapplyAfterExport, which would swap the meshes
        // back into painting order.
        if (exportOrderRestored || root == null || swapRecord.Count == 0) return 0;
        int done = 0;
        // Swapping slot 0 with a channel is its own inverse, so replaying the same entries in
        // reverse order undoes them, even when several touch one mesh.
        for (int i = swapRecord.Count - 1; i >= 0; i--) // mirror the swaps in reverse
            if (ReplayEntry(root, swapRecord[i]))
                done++;
        exportOrderRestored = true;
        Debug.Log("[UVChannelSwapper] Export: put the file's original UV order back on " + done + " mesh swap(s).");
        return done;
    }

    /// <summary>Put the swapped meshes back after the export wrote its file.</summary>
    public void ReapplyAfterExport(GameObject root)
    {
        // The flag is cleared even for a null root, so a later export can restore again.
        if (!exportOrderRestored) return;
        exportOrderRestored = false;
        if (root == null) return;
        // Forward order matches the order in which the swaps were first applied.
        for (int i = 0; i < swapRecord.Count; i++) ReplayEntry(root, swapRecord[i]);
    }

    static bool ReplayEntry(GameObject root, string entry)
    {
        string rel; int ch;
        if (!ParseEntry(entry, out rel, out ch)) return false;
        Mesh mesh = MeshOn(string.IsNullOrEmpty(rel) ? root.transform : root.transform.Find(rel));
        string error;
        return mesh != null && MeshUVChannelSwap.Swap(mesh, 0, ch, out error);
    }

    public string RecordString() { return string.Join("\n", swapRecord.ToArray()); }

    public int SwapCountFor(Renderer renderer)
    {
        GameObject m = CurrentModel();
        if (m == null || renderer == null) return 0;
        // The bar ends the prefix, so "Body" does not also count entries for "Body2".
        string prefix = RelativePath(m.transform, renderer.transform) + "|";
        int n = 0;
        for (int i = 0; i < swapRecord.Count; i++) if (swapRecord[i].StartsWith(prefix)) n++;
        return n;
    }

    public GameObject CurrentModel()
    {
        if (appManager == null || appManager.modelImporter == null) return null;
        return appManager.modelImporter.currentModel;
    }

    public string CurrentFilePath()
    {
        if (appManager == null || appManager.modelImporter == null) return "";
        return appManager.modelImporter.currentFilePath;
    }

    public static Mesh MeshOn(Transform t)
    {
        if (t == null) return null;
        MeshFilter mf = t.GetComponent<MeshFilter>();
        // A MeshFilter's mesh wins when an object has both components.
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        SkinnedMeshRenderer sr = t.GetComponent<SkinnedMeshRenderer>();
        if (sr != null && sr.sharedMesh != null) return sr.sharedMesh;
        return null;
    }

    public static string RelativePath(Transform root, Transform t)
    {
        // The root and unrelated inputs map to the empty path, which the replay reads as the root.
        if (root == null || t == null || t == root) return "";
        List<string> parts = new List<string>();
        // If t is not under root, the walk runs to the scene top and the path cannot be found from
        // root.
        for (Transform p = t; p != null && p != root; p = p.parent) parts.Insert(0, p.name);
        return string.Join("/", parts.ToArray());
    }

    public static bool ParseEntry(string entry, out string path, out int channel)
    {
        path = "";
        channel = 0;
        if (string.IsNullOrEmpty(entry)) return false;
        int bar = entry.LastIndexOf('|');
        if (bar < 0) return false;
        path = entry.Substring(0, bar);
        if (!int.TryParse(entry.Substring(bar + 1), out channel)) return false;
        // Channel 0 is refused because swapping slot 0 with itself would do nothing; 7 is the
        // highest UV set Unity meshes have.
        return channel >= 1 && channel <= 7;
    }

    static bool SamePath(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        // Separators and case are ignored, so "C:\A\m.fbx" and "c:/a/M.fbx" match.
        return string.Equals(a.Replace('\\', '/'), b.Replace('\\', '/'), System.StringComparison.OrdinalIgnoreCase);
    }
}
