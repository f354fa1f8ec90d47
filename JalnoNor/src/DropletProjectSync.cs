/*
 * Persists the droplet store alongside a project and clears it when the loaded model changes.
 * Update subscribes to the project manager's result and extras events the first time a manager is
 * assigned, and OnDestroy removes those handlers. Saving a project routes through OnWriteExtras to
 * Save, which writes a binary droplets file into the folder it is given. A successful open message
 * routes through OnProjectResult to Load, which reads the file into a snapshot and restores the
 * store from it, resyncing undo afterwards.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Keeps the droplets in step with the project file.
///
/// When a project is saved, <see cref="ProjectManager.OnWriteExtras"/> hands over a folder and
/// Save writes <c>droplets.bin</c> into it. When a project is opened the file is read back; a
/// project without <c>droplets.bin</c> simply loads with none.</summary>
public class DropletProjectSync : MonoBehaviour
{
    public ProjectManager projectManager;
    public ModelImporter modelImporter;
    public DropletStore store;
    public DropletTool tool;
    public DropletUndo undo;

    /// <summary>
    /// Counts reported by the last Save and Load, and the number of times a model change cleared
    /// the store.
    /// </summary>
    public int lastSaved;
    public int lastLoaded;
    public int wipes;

    /// <summary>Did the last save succeed.</summary>
    public bool extrasWritten;

    /// <summary>
    /// Header values: Load rejects a file whose first int differs from Magic, or whose version is
    /// above Version.
    /// </summary>
    private const int Magic = 0x5244504D;
    private const int Version = 1;

    /// <summary>
    /// The model present at the last check, compared by reference each frame to detect a model
    /// change.
    /// </summary>
    GameObject seenModel;
    bool hooked;

    void Update()
    {
        // Subscribes only once; hooked stops repeated += on later frames and also gates the
        // unsubscribe in OnDestroy.
        if (!hooked && projectManager != null)
        {
            projectManager.OnResult += OnProjectResult;
            projectManager.OnWriteExtras += OnWriteExtras;
            hooked = true;
        }

        // A new model is a new mesh; geometry that was projected onto the old one does not belong
        // on it.
        if (modelImporter == null || store == null) return;
        GameObject now = modelImporter.currentModel;
        if (now == seenModel) return;
        bool hadOne = seenModel != null;
        seenModel = now;
        // The first model to appear over an empty store is not a wipe. Any later switch, or a
        // first model arriving while drops exist, clears the store and counts a wipe.
        if (!hadOne && store.Count == 0) return;
        store.Clear();
        if (undo != null) undo.Resync();
        wipes++;
    }

    void OnDestroy()
    {
        if (hooked && projectManager != null)
        {
            projectManager.OnResult -= OnProjectResult;
            projectManager.OnWriteExtras -= OnWriteExtras;
        }
    }

    void OnProjectResult(bool ok, string message)
    {
        if (!ok || string.IsNullOrEmpty(message) || projectManager == null || store == null) return;

        // Only the success messages of opening a project reload the droplets.
        if (string.IsNullOrEmpty(projectManager.currentProjectFilePath)) return;
        // An ok result reloads only when its text starts with one of these prefixes and a project
        // path is set; any other message leaves the store as it is.
        if (message.StartsWith("Opened") || message.StartsWith("Project opened"))
            Load(ProjectExtraFiles.ReadPath(projectManager, "droplets.bin", null));
    }

    void OnWriteExtras(string dir)
    {
        if (store == null) return;
        extrasWritten = Save(Path.Combine(dir, "droplets.bin"));
    }

    public string lastPath = "";
    public string lastProblem = "";

    public bool Save(string file)
    {
        lastProblem = "";
        try
        {
            // An empty store writes no file and still counts as success.
            if (store.Count == 0) { lastSaved = 0; return true; }
            // Layout: four ints (magic, version, drop count, palette size), a float glow, three
            // bytes per palette colour with alpha dropped, then per drop three Vector3s, two
            // floats, a ushort colour index and a shape byte. That is 20 header bytes plus 3 per
            // colour plus 47 per drop, so 2 colours and 10 drops make 496 bytes. FileMode.Create
            // truncates an existing file.
            using (var w = new BinaryWriter(File.Open(file, FileMode.Create)))
            {
                int n = store.Count;
                w.Write(Magic);
                w.Write(Version);
                w.Write(n);
                w.Write(store.palette.Count);
                w.Write(store.glow);
                for (int i = 0; i < store.palette.Count; i++)
                {
                    Color32 c = store.palette[i];
                    w.Write(c.r); w.Write(c.g); w.Write(c.b);
                }
                for (int i = 0; i < n; i++)
                {
                    V(w, store.centers[i]);
                    V(w, store.axes[i]);
                    V(w, store.sides[i]);
                    w.Write(store.widths[i]);
                    w.Write(store.lengths[i]);
                    // Indexes from PaletteIndex stay below MaxPalette, well inside the ushort
                    // range this clamp enforces.
                    w.Write((ushort)Mathf.Clamp(store.colors[i], 0, 65535));
                    w.Write(store.shapes[i]);
                }
            }
            lastPath = file;
            lastSaved = store.Count;
            return true;
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[Droplets] Could not save " + file + ": " + e.Message);
            return false;
        }
    }

    public bool Load(string file)
    {
        lastProblem = "";
        // The snapshot starts empty, so a null, empty or missing path restores an empty store
        // rather than keeping the previous drops.
        DropletSnapshot s = new DropletSnapshot();
        try
        {
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                using (var r = new BinaryReader(File.OpenRead(file)))
                {
                    if (r.ReadInt32() != Magic) throw new IOException("not a droplets file");
                    int version = r.ReadInt32();
                    // Older versions are accepted and read with the current layout; only newer
                    // ones fail.
                    if (version > Version) throw new IOException("droplets file version " + version + " is newer than this build");
                    int n = r.ReadInt32();
                    int pal = r.ReadInt32();
                    s.glow = r.ReadSingle();
                    for (int i = 0; i < pal; i++)
                        s.palette.Add(new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 255));
                    for (int i = 0; i < n; i++)
                    {
                        s.centers.Add(RV(r)); s.axes.Add(RV(r)); s.sides.Add(RV(r));
                        s.widths.Add(r.ReadSingle()); s.lengths.Add(r.ReadSingle());
                        s.colors.Add(r.ReadUInt16()); s.shapes.Add(r.ReadByte());
                    }
                }
            }
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[Droplets] Could not read " + file + ": " + e.Message);
            s = new DropletSnapshot(); // a damaged file must not leave the previous project's on screen
        }
        // Restore runs on every path, failure included, and Load returns true even then;
        // lastProblem carries the error text.
        store.Restore(s);
        if (tool != null && tool.settings != null) tool.settings.glow = s.glow;
        // Marking the current model as seen stops the model-change check in the next Update from
        // wiping the drops just restored.
        if (modelImporter != null) seenModel = modelImporter.currentModel;
        if (undo != null) undo.Resync();
        lastPath = file;
        lastLoaded = s.Count;
        return true;
    }

    static void V(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    static Vector3 RV(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
}
