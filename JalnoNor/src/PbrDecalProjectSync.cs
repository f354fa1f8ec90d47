using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/*
 * Writes the decals into the open project and reads them back.
 *
 * The decals hang off the same two events the model does: save them with the project,
 * and put them back when the project is opened. Generated decals also keep their images.
 *
 * A legacy .pbrdecals sidecar is still read on open, so projects saved by an older build
 * keep their decals; once a save has written them into the project that file is removed.
 */
public class PbrDecalProjectSync : MonoBehaviour
{
    public ProjectManager projectManager;
    public ModelImporter modelImporter;
    public PbrDecalInstaller installer;
    public PbrDecalStore store;
    public PbrDecalLibrary library;
    public PbrDecalBaker baker;
    public PbrDecalTool tool;
    public PbrDecalUndo undo;

    // its counter of generated decal names is moved past the ones a project brings back
    public SkeletonTool skeletonTool;

    public const string SidecarExtension = ".pbrdecals";
    // the generated decals' images, in their own folder with one PNG each
    public const string ImageFolderSuffix = ".pbrdecals_images";
    public int lastSaved;
    public int lastSavedImages;
    public int lastLoaded;
    public int lastLoadedImages;
    public bool extrasWritten;

    // Hooked once, as soon as the project manager is there.
    bool hooked;

    void Update()
    {
        // Subscribed from Update rather than Awake, so a project manager assigned later still gets
        // hooked, and only once.
        if (!hooked && projectManager != null)
        {
            projectManager.OnResult += OnProjectResult;
            projectManager.OnWriteExtras += OnWriteExtras;
            hooked = true;
        }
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
        // Only successful results with a message and a known project path are acted on. The
        // message prefix decides whether this was a save or an open.
        if (!ok || string.IsNullOrEmpty(message) || projectManager == null || store == null) return;
        string path = projectManager.currentProjectFilePath;
        if (string.IsNullOrEmpty(path)) return;

        if (message.StartsWith("Saved"))
        {
            // the legacy sidecar and folder go only once the project itself holds the decals
            if (!extrasWritten || !projectManager.lastExtrasInstalled) return; // retried next save

            ProjectExtraFiles.RemoveLegacy(path, SidecarExtension);
            ProjectExtraFiles.RemoveLegacy(path, ImageFolderSuffix);
        }
        else if (message.StartsWith("Opened") || message.StartsWith("Project opened"))
        {
            string list = ProjectExtraFiles.ReadPath(projectManager, "pbrdecals.txt");
            // A project holding the in-project list wins. Otherwise the legacy sidecar beside the
            // project file is read.
            if (File.Exists(list))
            {
                // the images lie flat in the project's data folder and are unpacked into
                // a scratch folder to be read
                string scratch = ProjectExtraFiles.ScratchFolder("pbrdecals_open");
                bool imgs = ProjectExtraFiles.UnflattenFrom(
                    projectManager.currentProjectDataDir, "pbrdecals_img_", scratch);
                // An empty folder name tells LoadFrom to skip images, so placements still restore.
                LoadFrom(list, imgs ? scratch : "");
            }
            else Load(path);
        }
    }

    // On every save: the decal list and their images go into the project's data folder.
    void OnWriteExtras(string dir)
    {
        if (store == null) return;
        // Reset first so a failed or thrown save never counts as written. The save handler checks
        // this flag.
        extrasWritten = false;
        string scratch = ProjectExtraFiles.ScratchFolder("pbrdecals_save");
        try
        {
            // The scratch folder is wiped so images from an earlier save cannot be flattened into
            // this project.
            if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
            extrasWritten = SaveTo(Path.Combine(dir, "pbrdecals.txt"), scratch);
            ProjectExtraFiles.FlattenInto(scratch, dir, "pbrdecals_img_");
        }
        catch (Exception e)
        {
            extrasWritten = false;
            lastProblem = e.Message;
            Debug.LogWarning("[PbrDecal] Could not write the decals into the project: " + e.Message);
        }
    }

    public bool Save(string projectPath) { return SaveTo(projectPath + SidecarExtension, projectPath + ImageFolderSuffix); }

    public bool SaveTo(string sidecar, string folder)
    {
        lastProblem = "";
        try
        {
            // only placements that name a decal go
            var list = new List<PbrDecalData>();
            for (int i = 0; i < store.items.Count; i++)
            {
                PbrDecalData d = store.items[i];
                if (d == null || string.IsNullOrEmpty(d.decalName)) continue;
                list.Add(d);
            }
            // With nothing to save and no existing file, nothing is written. An existing file is
            // overwritten with the empty list so removed decals stay removed.
            if (list.Count == 0 && !File.Exists(sidecar)) return true;

            // images for the generated decals, once per name
            var images = new List<PbrDecal>();
            var wanted = new HashSet<string>();
            for (int i = 0; i < list.Count; i++)
            {
                PbrDecalData d = list[i];
                // Generated images are collected once per name, ignoring case. Names the library
                // cannot find are noted in lastProblem but do not fail the save.
                if (string.IsNullOrEmpty(d.generator) || !wanted.Add(d.decalName.ToLowerInvariant())) continue;
                PbrDecal gen = library != null ? library.Find(d.decalName) : null;
                if (gen != null) images.Add(gen); else lastProblem = "no images for " + d.decalName;
            }

            File.WriteAllText(sidecar, PbrDecalSidecarText.ToText(list));
            // An existing folder is rewritten even with no images, so stale images are not left
            // behind.
            lastSavedImages = images.Count > 0 || Directory.Exists(folder)
                ? PbrDecalImageFolder.Write(folder, images) : 0;
            lastSidecarPath = sidecar;
            lastSaved = list.Count;
            return true;
        }
        catch (Exception e) { lastProblem = e.Message; Debug.LogWarning("[PbrDecal] Could not save " + sidecar + ": " + e.Message); return false; }
    }

    public bool Load(string projectPath) { return LoadFrom(projectPath + SidecarExtension, projectPath + ImageFolderSuffix); }

    public bool LoadFrom(string sidecar, string folder)
    {
        lastProblem = "";
        List<PbrDecalData> list = new List<PbrDecalData>();
        List<PbrDecal> images = new List<PbrDecal>();
        try
        {
            // a project with decals but no images still restores its placements
            if (File.Exists(sidecar)) list = PbrDecalSidecarText.Parse(File.ReadAllText(sidecar));
            string note;
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                images = PbrDecalImageFolder.Read(folder, library != null ? library.transform : transform, out note);
            else
                note = "";
            if (note.Length > 0) lastProblem = note;
        }
        catch (Exception e) { lastProblem = e.Message; Debug.LogWarning("[PbrDecal] Could not read " + sidecar + ": " + e.Message); }

        // The previous restore is always dropped, even if reading failed, and the store is then
        // replaced by whatever was read (possibly empty).
        DropRestored();

        // the images are registered in the library first, replacing any of the same name,
        // so the placements that name them resolve to these
        if (library != null)
        {
            for (int i = 0; i < images.Count; i++)
            {
                PbrDecal old = library.Find(images[i].decalName);
                // Every library entry of that name is removed, so Find resolves only to the
                // restored image.
                while (old != null)
                {
                    library.decals.Remove(old);
                    Destroy(old.gameObject);
                    old = library.Find(images[i].decalName);
                }
                library.Register(images[i]);
                restoredDecals.Add(images[i]);
            }
            // The revision is bumped even when no images were read.
            library.revision++;
        }

        BumpSkeletonCounter(list);
        // Selection and baked results are cleared before the store swap, so nothing refers to
        // decals from the previous project.
        if (tool != null) tool.selected = null;
        if (baker != null) baker.ForgetAll();
        store.ReplaceAll(list);
        // the restore is not an edit of the user's
        if (tool != null) tool.storeDirty = false;
        if (undo != null) undo.Resync();
        // the loaded decals belong to the current model
        if (installer != null && modelImporter != null) installer.lastModel = modelImporter.currentModel;

        lastSidecarPath = sidecar;
        lastLoaded = list.Count;
        lastLoadedImages = images.Count;
        return true;
    }

    // Decals restored from a project, dropped again on the next load.
    public List<PbrDecal> restoredDecals = new List<PbrDecal>();

    public string lastSidecarPath = "";
    public string lastProblem = "";

    void DropRestored()
    {
        for (int i = 0; i < restoredDecals.Count; i++)
        {
            PbrDecal old = restoredDecals[i];
            if (old == null) continue;

            // Entries already destroyed show as null and are skipped. Remaining ones leave the
            // library before their object is destroyed.
            if (library != null) library.decals.Remove(old);
            Destroy(old.gameObject);
        }
        restoredDecals.Clear();
    }


    void BumpSkeletonCounter(List<PbrDecalData> list)
    {
        if (skeletonTool == null) skeletonTool = FindObjectOfType<SkeletonTool>(true);
        if (skeletonTool == null) return;

        string[] prefix = { "Biomech ", "Skeleton " };
        for (int i = 0; i < list.Count; i++)
        {
            string n = list[i].decalName;
            if (n == null) continue;
            for (int p = 0; p < prefix.Length; p++)
            {
                int k;
                // Only names that are a prefix followed by an integer count. For example,
                // "Skeleton 12" raises generated to 12 if it is lower, and the counter is never
                // lowered.
                if (n.StartsWith(prefix[p]) && int.TryParse(n.Substring(prefix[p].Length), out k)
                    && k > skeletonTool.generated)
                    skeletonTool.generated = k;
            }
        }
    }
}
