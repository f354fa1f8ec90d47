/*
 * Turns a dropped folder, zip or .mpbr pack into one material set and applies it, loading and
 * waiting for a bundled mesh first when there is one. ImportPath validates the request and starts
 * the RunImport coroutine. RunImport unpacks archives into a temp folder, picks one file per
 * channel, decodes the maps and optionally saves them to the library. It then hands off to
 * LoadMeshThenApply or ApplyAndFinish. Every finishing path goes through Fail or Succeed and then
 * Finish, which clears busy, deletes the temp folder and raises OnImportFinished. The set being
 * built is held in inFlightSet until it is either freed or moved into lastSet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using JalnoNor.PBR;
using JalnoNor.PBR.Mpbr;
using UnityEngine;

// The folder route, and the other half of the Import button.
//
// This turns a whole Fab download - a folder, a zip, or one .mpbr dragged in
// without unzipping - into a single material set, without the artist naming or
// picking anything.
//
// When the download carries a mesh, this waits for the model first, and says so
// if the model does not load or never becomes paintable, instead of hanging the
// material on a skin nothing will show.
public class MaterialFolderImporter : MonoBehaviour
{
    public MegascansSuffixMap suffixMap;
    public OnlineMaterialApplier applier;
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;

    /// <summary>
    /// Raised from Finish with the finished report, whether the import succeeded or failed.
    /// </summary>
    public event Action<MaterialFolderReport> OnImportFinished;

    // Everything it has read, as of when it finished.
    public MaterialFolderReport lastReport;

    // The set it applied, kept alive until the next import.
    public OnlineMaterialSet lastSet;

    /// <summary>
    /// Set in ImportPath and cleared only in Finish; while true, ImportPath and
    /// ImportMapsBesideModel refuse new work.
    /// </summary>
    public bool busy;

    /// <summary>
    /// Found with FindObjectOfType on the first library save if it was left unassigned.
    /// </summary>
    public PersonalLibrary personalLibrary;

    /// <summary>
    /// The order matters: FirstMesh walks this array first, so an earlier extension wins when a
    /// download holds several meshes.
    /// </summary>
    public string[] meshExtensions = new string[] { ".gltf", ".glb", ".fbx", ".obj" };
    /// <summary>
    /// Each wait is floored at one second by Mathf.Max, so zero or a negative value still waits one
    /// second.
    /// </summary>
    public float meshWaitSeconds = 30f;
    /// <summary>
    /// Floored at half a second; within it the apply is retried every quarter second until the
    /// paint managers exist and the applier accepts.
    /// </summary>
    public float applyGraceSeconds = 5f;
    /// <summary>
    /// Measured in real time after the mesh has loaded, so a paused or scaled game clock does not
    /// stretch it.
    /// </summary>
    public float paintReadyTimeoutSeconds = 180f;
    // Frames to let the new model settle after it reports paintable, before the
    // maps are applied.
    public int framesAfterPaintReady = 3;

    // A dropped folder or zip without a mesh is also saved as a pack in My Library.
    public bool saveDroppedSetsToLibrary = true;
    /// <summary>
    /// Holds the library-save outcome line, and is appended to a failure headline in ApplyAndFinish
    /// so the artist still learns the set was saved.
    /// </summary>
    public string lastLibraryLine = "";
    /// <summary>
    /// Written only by the mesh route and never reset, so after an import without a mesh it still
    /// shows the previous mesh decision.
    /// </summary>
    public string lastMeshRouteDecision = "";

    // The import that is running, from the drop until Succeed or Fail.
    OnlineMaterialSet inFlightSet;

    // Set by ImportMapsBesideModel and cleared at the top of ImportPath.
    List<string> pendingExplicitFiles;
    /// <summary>
    /// Only ImportMapsBesideModel sets these; ImportPath copies them into locals and resets them
    /// before its busy check, so a rejected call cannot leak them into the next drop.
    /// </summary>
    bool pendingSkipMesh;
    string pendingNameOverride = "";

    // Where a zip or a pack was unpacked for the running import.
    string tempExtraction = "";

    /// <summary>
    /// Frees both the set that is half built and the last applied set, plus any temp extraction, so
    /// textures and temp files do not outlive the component.
    /// </summary>
    void OnDestroy()
    {
        if (inFlightSet != null)
        {
            inFlightSet.DestroyAll();
            inFlightSet = null;
        }
        FreeLastSet();
        CleanTemp();
    }

    /// <summary>
    /// Validation failures still go through Fail, which is why busy is set to true first: Finish
    /// resets it, and listeners still get a report for an empty pick.
    /// </summary>
    public void ImportPath(string path)
    {
        List<string> nextExplicitFiles = pendingExplicitFiles;
        bool nextSkipMesh = pendingSkipMesh;
        string nextNameOverride = pendingNameOverride;
        pendingExplicitFiles = null;
        pendingSkipMesh = false;
        pendingNameOverride = "";
        if (busy)
        {
            Debug.LogWarning("[MaterialFolderImporter] An import is already running.");
            return;
        }

        MaterialFolderReport report = new MaterialFolderReport();
        report.sourcePath = path == null ? "" : path;
        busy = true;

        if (string.IsNullOrEmpty(path))
        {
            Fail(report, "Nothing was picked, so nothing was imported.");
            return;
        }
        if (suffixMap == null)
        {
            Fail(report, "JalnoNor cannot classify material maps - the suffix table is not wired. This is a fault in JalnoNor, not in the folder.");
            return;
        }
        // StartCoroutine cannot run on an inactive or disabled behaviour, so this is reported
        // instead of throwing.
        if (!isActiveAndEnabled)
        {
            Fail(report, "JalnoNor cannot import right now - the importer is switched off. This is a fault in JalnoNor, not in the folder.");
            return;
        }

        StartCoroutine(RunImport(path, report, nextExplicitFiles, nextSkipMesh, nextNameOverride));
    }

    // Texture maps already on disk beside a model that is open: only the listed
    // files are read, and no mesh is loaded.
    public void ImportMapsBesideModel(string folder, List<string> mapFiles, string materialName)
    {
        if (busy)
        {
            Debug.LogWarning("[MaterialFolderImporter] An import is already running; the maps beside the model were not applied.");
            return;
        }

        // The list is copied so the caller can change its own list afterwards without affecting
        // the import.
        pendingExplicitFiles = mapFiles == null ? new List<string>() : new List<string>(mapFiles);
        pendingSkipMesh = true;
        pendingNameOverride = materialName == null ? "" : materialName;
        // ImportPath reads the pending values before its own busy check, so all three reach
        // RunImport together.
        ImportPath(folder);
    }

    /// <summary>
    /// Walks one import from path to apply. Example: a dropped Rock.zip is unpacked into a fresh
    /// temp folder and named "Rock". Its files are sorted and classified, one map is kept per
    /// channel, and the maps are decoded. With no mesh among the files, the set is then saved as a
    /// library pack and applied directly.
    /// </summary>
    IEnumerator RunImport(string path, MaterialFolderReport report, List<string> explicitFiles, bool skipMesh, string nameOverride)
    {
        string folder = path;
        if (File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // Lets a frame pass first, so the UI can show busy before the synchronous unzip blocks
            // the main thread.
            yield return null;
            folder = ExtractZip(path, report);
            // ExtractZip has already called Fail on error, so this coroutine only stops here.
            if (string.IsNullOrEmpty(folder)) yield break;
        }
        else if (File.Exists(path) && path.EndsWith(".mpbr", StringComparison.OrdinalIgnoreCase))
        {
            yield return null;
            folder = ExtractMpbr(path, report);
            if (string.IsNullOrEmpty(folder)) yield break;
        }

        // A path that is neither a readable archive nor a directory ends here, including a plain
        // image file dropped on its own.
        if (!Directory.Exists(folder))
        {
            Fail(report, "That is not a folder JalnoNor can read: " + path);
            yield break;
        }

        // MaterialNameFor relies on tempExtraction, which ExtractZip or ExtractMpbr has just set,
        // to name an unpacked archive after its file.
        report.materialName = string.IsNullOrEmpty(nameOverride) ? MaterialNameFor(folder, report.sourcePath) : nameOverride;
        List<string> files;
        if (explicitFiles != null)
        {
            // Explicit files are taken as given, without the image or mesh extension filter that
            // FilesUnder applies; sorting makes tie-breaking in Better depend only on the names.
            files = new List<string>(explicitFiles);
            files.Sort(StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            files = FilesUnder(folder);
        }
        if (files.Count == 0)
        {
            Fail(report, "There are no files in " + report.materialName + " that JalnoNor can read.");
            yield break;
        }

        Dictionary<PaintChannel, string> chosen = new Dictionary<PaintChannel, string>();
        Dictionary<PaintChannel, MegascansMapMatch> chosenMatch = new Dictionary<PaintChannel, MegascansMapMatch>();
        string packedFile = "";
        // Starts below zero so that even a packed mask with no resolution token (0) is kept as the
        // first candidate.
        int packedResolution = -1;

        // A file name with no resolution token takes the one in its folder's name.
        for (int i = 0; i < files.Count; i++)
        {
            string file = files[i];
            string name = MegascansSuffixMap.FileNameOf(file);
            MegascansMapMatch match = suffixMap.Match(file);
            // Only a zero resolution is filled in from the parent folder, so a token in the file
            // name always wins over one in the folder name.
            if (match.resolution == 0) match.resolution = ParentResolutionOf(file);

            // An unmatched file with a note is reported as skipped, while an unmatched image is
            // listed as unrecognized. Other unmatched files, such as meshes, pass silently.
            if (!match.matched)
            {
                if (!string.IsNullOrEmpty(match.note))
                    report.Add("Skipped " + name + " - it is " + match.note + ".");
                else if (ImageFileExtensions.Matches(name))
                    report.unrecognized.Add(name);
                continue;
            }

            if (match.packed)
            {
                // The strict comparison keeps the first file in sorted order when two packed masks
                // share a resolution; 2048 then replaces 1024.
                if (match.resolution > packedResolution) { packedFile = file; packedResolution = match.resolution; }
                continue;
            }

            // Better decides whether this file replaces the one already chosen for its channel;
            // the first match for a channel always wins.
            if (Better(match, chosenMatch, match.channel))
            {
                chosen[match.channel] = file;
                chosenMatch[match.channel] = match;
            }
        }

        if (chosen.Count == 0 && string.IsNullOrEmpty(packedFile))
        {
            Fail(report, NothingClassifiedText(report));
            yield break;
        }

        OnlineMaterialSet set = new OnlineMaterialSet();
        // From here the set is owned by inFlightSet until Succeed, KeepForRetry or DestroyAll
        // releases it, so OnDestroy can free it mid-import.
        inFlightSet = set;
        set.asset = BuildAsset(report.materialName, folder, chosen, packedFile);
        set.resolution = ResolutionLabel(chosenMatch, packedResolution);

        foreach (KeyValuePair<PaintChannel, string> kv in chosen)
        {
            MegascansMapMatch match = chosenMatch[kv.Key];
            Texture2D tex = Decode(kv.Value, kv.Key, report);
            // Decode has already recorded the failure in the report; the channel simply stays
            // empty in the set.
            if (tex == null) continue;

            // Corrections run on the decoded texture before it joins the set, so every consumer
            // sees roughness and OpenGL-style green.
            if (match.invert) MapPixelCorrections.Invert(tex);
            if (match.flipGreen) MapPixelCorrections.FlipGreen(tex);

            set.Add(kv.Key, tex);
            report.Add(OnlineMapNames.Display(kv.Key) + " <- " + MegascansSuffixMap.FileNameOf(kv.Value)
                + (match.invert ? " (gloss, inverted into roughness)" : "")
                + (match.flipGreen ? " (DirectX normal, green flipped)" : ""));
            // One frame per decoded map spreads the decoding cost across frames.
            yield return null;
        }

        // Runs after the separate maps are added, because UnpackInto only fills channels the set
        // still lacks.
        if (!string.IsNullOrEmpty(packedFile)) UnpackInto(set, packedFile, report);

        // The library save runs for a drop only, never for an ImportMapsBesideModel
        // pass, a pack that is already an .mpbr, or a download with a mesh in it.
        lastLibraryLine = "";
        bool mpbrRoute = report.sourcePath.EndsWith(".mpbr", StringComparison.OrdinalIgnoreCase);
        // The FirstMesh check uses the full file list, so any mesh in the download stops the save
        // even though the set itself holds only maps.
        if (saveDroppedSetsToLibrary && !skipMesh && explicitFiles == null && !mpbrRoute && set.Count > 0
            && string.IsNullOrEmpty(FirstMesh(files)))
        {
            lastLibraryLine = SaveSetToLibrary(set, chosen, chosenMatch, report.materialName);
            if (lastLibraryLine.Length > 0) report.Add(lastLibraryLine);
            yield return null;
        }

        // Reached when every chosen map failed to decode; the wording tells apart maps that would
        // not open from a download with no maps at all.
        if (set.Count == 0)
        {
            set.DestroyAll();
            inFlightSet = null;
            bool sawAMap = chosen.Count > 0 || !string.IsNullOrEmpty(packedFile);
            Fail(report, sawAMap
                ? report.materialName + "'s maps would not open, so there is nothing to apply. The console lists the files and the reasons."
                : report.materialName + " has no maps in it, so there is nothing to apply. Fab's Unreal Engine format has no plain images in it - download the Universal format instead.");
            yield break;
        }

        // Other channels still apply; only the color layer is left blank, and the report says so.
        if (!set.Has(PaintChannel.Albedo) && chosen.ContainsKey(PaintChannel.Albedo))
            report.Add(report.materialName + "'s color map would not open, so the color layer is blank. The console lists the file and the reason.");

        // Maps beside a model that is already open go on that model's UVs; no
        // mesh is loaded for them.
        string mesh = skipMesh ? "" : FirstMesh(files);
        // A mesh with no modelImporter falls through to ApplyAndFinish. Because skipMesh is false
        // there, the set goes through applier.Apply rather than onto model UVs.
        if (!string.IsNullOrEmpty(mesh) && modelImporter != null)
        {
            report.Add("Loading the mesh " + MegascansSuffixMap.FileNameOf(mesh) + " before applying the maps.");
            // Waits for the nested coroutine, which ends in Fail or Succeed itself.
            yield return StartCoroutine(LoadMeshThenApply(mesh, set, report));
        }
        else
        {
            ApplyAndFinish(set, report, skipMesh);
        }
    }

    /// <summary>
    /// Loads the mesh, waits for its load callback, then waits for paint-ready. After a few settle
    /// frames it retries the apply on the model's UVs until the grace period ends. Any timeout or
    /// refusal keeps the set in lastSet through KeepForRetry.
    /// </summary>
    IEnumerator LoadMeshThenApply(string meshPath, OnlineMaterialSet set, MaterialFolderReport report)
    {
        string loadError = null;
        bool loaded = false;
        bool paintReady = false;

        Action<string> onError = (string e) => loadError = e;
        Action<GameObject> onLoaded = (GameObject go) => loaded = true;
        // A paint-ready signal that arrives before the load callback is ignored, so readiness from
        // the model being replaced is not taken for the new one.
        Action onPaintReady = () => { if (loaded) paintReady = true; };

        // Handlers are subscribed before LoadModel so a load that completes synchronously is still
        // seen.
        modelImporter.OnModelError += onError;
        modelImporter.OnModelLoaded += onLoaded;
        if (paintEngine != null) paintEngine.OnPaintReady += onPaintReady;

        modelImporter.LoadModel(meshPath);

        // Real-time deadlines keep the waits independent of Time.timeScale.
        float loadDeadline = Time.realtimeSinceStartup + Mathf.Max(1f, meshWaitSeconds);
        while (!loaded && loadError == null && Time.realtimeSinceStartup < loadDeadline)
            yield return new WaitForSecondsRealtime(0.1f);

        // Unsubscribed on every path, so stale lambdas never fire into a finished import.
        modelImporter.OnModelError -= onError;
        modelImporter.OnModelLoaded -= onLoaded;

        if (loadError != null)
        {
            if (paintEngine != null) paintEngine.OnPaintReady -= onPaintReady;
            lastMeshRouteDecision = "Mesh load failed: " + loadError;
            KeepForRetry(set);
            Fail(report, "The mesh in " + report.materialName + " would not load, so its maps were not applied: " + loadError);
            yield break;
        }

        if (!loaded)
        {
            if (paintEngine != null) paintEngine.OnPaintReady -= onPaintReady;
            lastMeshRouteDecision = "Mesh did not load in time.";
            KeepForRetry(set);
            Fail(report, "The mesh in " + report.materialName + " did not finish loading within " + Mathf.RoundToInt(meshWaitSeconds)
                + " seconds, so its maps were not applied. The maps are still in memory - press Import Folder again once the model is open.");
            yield break;
        }

        float readyDeadline = Time.realtimeSinceStartup + Mathf.Max(1f, paintReadyTimeoutSeconds);
        // With no paintEngine the loop does not run and paintReady stays false, so the import
        // fails below.
        while (!paintReady && paintEngine != null && Time.realtimeSinceStartup < readyDeadline)
            yield return null;
        if (paintEngine != null) paintEngine.OnPaintReady -= onPaintReady;

        if (!paintReady)
        {
            lastMeshRouteDecision = "Mesh loaded, never became paintable.";
            KeepForRetry(set);
            Fail(report, "The mesh in " + report.materialName + " loaded but was not ready to paint within " + Mathf.RoundToInt(paintReadyTimeoutSeconds)
                + " seconds, so its maps were not applied. The maps are still in memory - press Import Folder again once the model is open.");
            yield break;
        }

        // These frames run only after paint-ready, before the first apply attempt.
        for (int i = 0; i < framesAfterPaintReady; i++) yield return null;

        bool applied = false;
        float applyDeadline = Time.realtimeSinceStartup + Mathf.Max(0.5f, applyGraceSeconds);
        while (Time.realtimeSinceStartup < applyDeadline)
        {
            // The apply is attempted only once paint managers exist. Example: with a 5 second
            // grace period and a steady refusal, it is tried about 20 times before failing.
            if (applier != null && paintEngine != null && paintEngine.activePaintManagers != null
                && paintEngine.activePaintManagers.Count > 0 && applier.ApplyOnModelUvs(set))
            {
                applied = true;
                break;
            }
            yield return new WaitForSecondsRealtime(0.25f);
        }

        if (!applied)
        {
            KeepForRetry(set);
            // The applier's own refusal is preferred, since it names the reason more precisely
            // than the generic text.
            string refusal = applier != null && !string.IsNullOrEmpty(applier.lastRefusal)
                ? applier.lastRefusal
                : "the model never became paintable.";
            Fail(report, "The mesh loaded but the maps were not applied: " + refusal);
            yield break;
        }

        lastMeshRouteDecision = "Applied on the new model's UVs after paint-ready.";
        Succeed(set, report);
    }

    /// <summary>
    /// Moves ownership from the in-flight slot to lastSet, freeing the previous lastSet, so the
    /// maps stay in memory for the next attempt instead of being destroyed.
    /// </summary>
    void KeepForRetry(OnlineMaterialSet set)
    {
        inFlightSet = null;
        FreeLastSet();
        lastSet = set;
    }

    /// <summary>
    /// onModelUvs is true only on the ImportMapsBesideModel route; otherwise the applier places the
    /// set its own default way.
    /// </summary>
    void ApplyAndFinish(OnlineMaterialSet set, MaterialFolderReport report, bool onModelUvs)
    {
        if (applier == null)
        {
            // Nothing will ever own this set, so it is destroyed here rather than kept for a
            // retry.
            set.DestroyAll();
            inFlightSet = null;
            Fail(report, "JalnoNor is not ready to apply a material yet.");
            return;
        }

        bool ok = onModelUvs ? applier.ApplyOnModelUvs(set) : applier.Apply(set);
        if (!ok)
        {
            KeepForRetry(set);
            string headline = string.IsNullOrEmpty(applier.lastRefusal)
                ? "The material was read but JalnoNor would not apply it."
                : applier.lastRefusal;
            if (lastLibraryLine.Length > 0) headline = headline + " " + lastLibraryLine;
            Fail(report, headline);
            return;
        }

        Succeed(set, report);
    }

    /// <summary>
    /// Writes the set as an .mpbr into the temp cache, hands it to the personal library, and then
    /// deletes the temp file. It returns the line to show, or an empty string when no library
    /// exists. Exceptions are logged and turned into a line, so a failed save never stops the
    /// import.
    /// </summary>
    public string SaveSetToLibrary(OnlineMaterialSet set, Dictionary<PaintChannel, string> chosen, Dictionary<PaintChannel, MegascansMapMatch> chosenMatch, string folderName)
    {
        try
        {
            if (personalLibrary == null) personalLibrary = FindObjectOfType<PersonalLibrary>(true);
            if (personalLibrary == null) return "";

            string baseName = "";
            string albedoFile;
            // The pack is named from the albedo file when there is one, otherwise from whichever
            // chosen file the dictionary enumerates first.
            if (chosen.TryGetValue(PaintChannel.Albedo, out albedoFile))
            {
                baseName = Path.GetFileNameWithoutExtension(albedoFile);
            }
            else
            {
                foreach (KeyValuePair<PaintChannel, string> kv in chosen)
                {
                    baseName = Path.GetFileNameWithoutExtension(kv.Value);
                    break;
                }
            }

            string friendly = MaterialSetPacker.FriendlyName(baseName, folderName);
            string packPath = Path.Combine(Path.Combine(Application.temporaryCachePath, "DroppedSets"), MaterialSetPacker.SafeName(friendly) + ".mpbr");
            if (!MaterialSetPacker.Pack(set, chosen, chosenMatch, friendly, packPath))
                return "Could not save it to My Library: " + MaterialSetPacker.lastError;

            // The preview is destroyed right after AddMaterialPack, so the library has to take
            // what it needs from it during that call.
            Texture2D preview = MaterialSetPacker.MakePreview(set.Map(PaintChannel.Albedo), 256);
            personalLibrary.EnsureLoaded();
            LibraryItem item = personalLibrary.AddMaterialPack(packPath, friendly, preview);
            if (preview != null) Destroy(preview);
            // Deletion errors are swallowed; the temp cache file is only scratch space once the
            // library has the pack.
            try { File.Delete(packPath); } catch (Exception) { }

            if (item == null) return "Could not save it to My Library: " + personalLibrary.lastError;
            return "Saved as \"" + item.name + "\" in My Library - Library tab, PBR Materials: click it to put it on a model.";
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[MaterialFolderImporter] Library save failed: " + ex);
            return "Could not save it to My Library: " + ex.Message;
        }
    }

    /// <summary>
    /// Reports where the color layer landed, including a hidden layer or low opacity that would
    /// make the material look missing. It then moves the set into lastSet and finishes with the
    /// applier's confirmation as the headline.
    /// </summary>
    void Succeed(OnlineMaterialSet set, MaterialFolderReport report)
    {
        if (applier != null && applier.layerManager != null && applier.lastColorLayerIndex >= 0)
        {
            LayerManager layers = applier.layerManager;
            int index = applier.lastColorLayerIndex;
            report.Add("Color went on layer " + index + " \"" + layers.GetLayerName(index) + "\", "
                + (layers.IsLayerVisible(index) ? "visible" : "HIDDEN")
                + ", opacity " + Mathf.RoundToInt(layers.GetLayerOpacity(index) * 100f) + "%.");
        }

        inFlightSet = null;
        FreeLastSet();
        lastSet = set;
        report.mapCount = set.Count;
        report.ok = true;
        report.headline = applier != null && !string.IsNullOrEmpty(applier.lastConfirmation)
            ? applier.lastConfirmation
            : report.materialName + " applied, " + report.mapCount + " maps.";
        Finish(report);
    }

    // The folder and its direct subfolders, images and meshes only.
    List<string> FilesUnder(string folder)
    {
        List<string> files = new List<string>();
        AddFilesIn(folder, files);
        string[] subfolders;
        try { subfolders = Directory.GetDirectories(folder); }
        catch (Exception) { subfolders = new string[0]; }
        for (int i = 0; i < subfolders.Length; i++) AddFilesIn(subfolders[i], files);
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    void AddFilesIn(string folder, List<string> into)
    {
        string[] files;
        try { files = Directory.GetFiles(folder); }
        catch (Exception) { return; }
        for (int i = 0; i < files.Length; i++)
        {
            if (ImageFileExtensions.Matches(files[i]) || IsMesh(files[i])) into.Add(files[i]);
        }
    }

    /// <summary>
    /// Returns 0 for an empty path, a path with no directory part, or a path that throws, so the
    /// caller keeps its zero resolution.
    /// </summary>
    int ParentResolutionOf(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return 0;
        string parent;
        try { parent = Path.GetDirectoryName(filePath); }
        catch (Exception) { return 0; }
        if (string.IsNullOrEmpty(parent)) return 0;
        return MegascansSuffixMap.ResolutionOfName(parent);
    }

    bool IsMesh(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        for (int i = 0; i < meshExtensions.Length; i++)
        {
            if (path.EndsWith(meshExtensions[i], StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // The first mesh in the order of meshExtensions, so a .gltf wins over an .obj.
    string FirstMesh(List<string> files)
    {
        for (int e = 0; e < meshExtensions.Length; e++)
        {
            for (int i = 0; i < files.Count; i++)
            {
                if (files[i].EndsWith(meshExtensions[e], StringComparison.OrdinalIgnoreCase)) return files[i];
            }
        }
        return "";
    }

    /// <summary>
    /// Opens the pack and extracts it into a timestamped folder under the temp cache. On any
    /// failure it returns an empty string after calling Fail, and on success it records the folder
    /// in tempExtraction for cleanup.
    /// </summary>
    string ExtractMpbr(string packPath, MaterialFolderReport report)
    {
        // Removes the previous import's extraction first, since tempExtraction holds only one
        // folder.
        CleanTemp();
        string error;
        MpbrFile pack = MpbrFile.Open(packPath, out error);
        if (pack == null)
        {
            Fail(report, "That material pack would not open: " + error);
            return "";
        }

        string target = Path.Combine(Path.Combine(Application.temporaryCachePath, "MpbrImport"), DateTime.UtcNow.Ticks.ToString());
        string name = Path.GetFileNameWithoutExtension(MegascansSuffixMap.FileNameOf(packPath));
        StringBuilder safe = new StringBuilder();
        // Example: "Rock Moss-01" becomes "Rock_Moss_01"; an empty name falls back to "Material".
        for (int i = 0; i < name.Length; i++) safe.Append(char.IsLetterOrDigit(name[i]) ? name[i] : '_');
        name = safe.Length > 0 ? safe.ToString() : "Material";

        // A zero count means nothing was extracted, so the fresh folder is deleted before failing.
        if (pack.ExtractToFolder(target, name, false, out error) == 0)
        {
            CleanTempAt(target);
            Fail(report, "That material pack holds nothing to import: " + error);
            return "";
        }

        tempExtraction = target;
        report.Add("Unpacked " + pack.Describe() + ".");
        string skipped = pack.DescribeSkipped();
        if (skipped.Length > 0) report.Add(skipped);
        return target;
    }

    // Images and meshes only, flattened into one folder.
    string ExtractZip(string zipPath, MaterialFolderReport report)
    {
        CleanTemp();
        string target = Path.Combine(Path.Combine(Application.temporaryCachePath, "FabImport"), DateTime.UtcNow.Ticks.ToString());
        try
        {
            Directory.CreateDirectory(target);
            using (FileStream stream = File.OpenRead(zipPath))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                for (int i = 0; i < zip.Entries.Count; i++)
                {
                    ZipArchiveEntry entry = zip.Entries[i];
                    // Directory entries in a ZipArchive have an empty Name, so this skips them.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    if (!ImageFileExtensions.Matches(entry.Name) && !IsMesh(entry.Name)) continue;

                    // Flattening folds the zip's folder path into the file name; UniquePathIn
                    // keeps two flattened names from overwriting each other.
                    string outPath = UniquePathIn(target, FlattenedEntryName(entry.FullName));
                    try
                    {
                        using (Stream input = entry.Open())
                        using (FileStream output = File.Create(outPath))
                        {
                            input.CopyTo(output);
                        }
                    }
                    catch (Exception ex)
                    {
                        report.Add("Skipped " + entry.FullName + " inside the zip - " + ex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            CleanTempAt(target);
            Fail(report, "That zip would not open: " + ex.Message);
            return "";
        }

        tempExtraction = target;
        report.Add("Unzipped " + MegascansSuffixMap.FileNameOf(zipPath) + ".");
        return target;
    }

    /// <summary>
    /// Keeps letters, digits, dots, dashes and underscores, turns everything else into an
    /// underscore, then trims leading dots. Example: "../x.png" becomes ".._x.png" and then
    /// "_x.png", so every entry stays directly inside the target folder.
    /// </summary>
    public static string FlattenedEntryName(string entryFullName)
    {
        if (string.IsNullOrEmpty(entryFullName)) return "entry";
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < entryFullName.Length; i++)
        {
            char ch = entryFullName[i];
            if (char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_') sb.Append(ch);
            else sb.Append('_');
        }
        string flat = sb.ToString().TrimStart('.');
        return string.IsNullOrEmpty(flat) ? "entry" : flat;
    }

    /// <summary>
    /// Example: if "a.png" exists, this tries "a_2.png", then "a_3.png", and so on up to suffix
    /// 999.
    /// </summary>
    static string UniquePathIn(string dir, string name)
    {
        string path = Path.Combine(dir, name);
        if (!File.Exists(path)) return path;
        int dot = name.LastIndexOf('.');
        string stem = dot > 0 ? name.Substring(0, dot) : name;
        string ext = dot > 0 ? name.Substring(dot) : "";
        for (int n = 2; n < 1000; n++)
        {
            path = Path.Combine(dir, stem + "_" + n + ext);
            if (!File.Exists(path)) return path;
        }
        return path;
    }

    void CleanTemp()
    {
        if (string.IsNullOrEmpty(tempExtraction)) return;
        CleanTempAt(tempExtraction);
        tempExtraction = "";
    }

    /// <summary>
    /// Deletion errors are swallowed so cleanup never turns a finished import into a failure.
    /// </summary>
    void CleanTempAt(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return;
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception) { }
    }

    Texture2D Decode(string path, PaintChannel channel, MaterialFolderReport report)
    {
        // The channel decides linear decoding, so data maps and color maps are read in the right
        // color space.
        bool linear = OnlineMapNames.DecodesLinear(channel);
        Texture2D tex = ImageFileLoader.Load(path, linear, false);
        if (tex == null)
        {
            report.Add("Could not read " + MegascansSuffixMap.FileNameOf(path) + " - " + ImageFileLoader.LastError);
            report.unreadable.Add(MegascansSuffixMap.FileNameOf(path) + " - " + ImageFileLoader.LastError);
        }
        return tex;
    }

    // A packed mask fills only the AO, roughness and metalness maps that no
    // separate file supplied: red, green and blue in that order.
    void UnpackInto(OnlineMaterialSet set, string packedFile, MaterialFolderReport report)
    {
        bool needAO = !set.Has(PaintChannel.AO);
        bool needRough = !set.Has(PaintChannel.Rough);
        bool needMetal = !set.Has(PaintChannel.Metallic);
        string name = MegascansSuffixMap.FileNameOf(packedFile);
        if (!needAO && !needRough && !needMetal)
        {
            report.Add("Skipped the packed mask " + name + " - separate AO, roughness and metalness files were there instead.");
            return;
        }

        // Loaded as linear because its channels hold data, not color.
        Texture2D packed = ImageFileLoader.Load(packedFile, true, false);
        if (packed == null)
        {
            report.Add("Could not read the packed mask " + name + " - " + ImageFileLoader.LastError);
            report.unreadable.Add(name + " - " + ImageFileLoader.LastError);
            return;
        }

        if (needAO)
        {
            // Channel index 0, 1 and 2 is red, green and blue, matching AO, roughness and
            // metalness in that order.
            Texture2D ao = MapPixelCorrections.ExtractChannel(packed, 0, name + " (AO)");
            if (ao != null)
            {
                set.Add(PaintChannel.AO, ao);
                report.Add("Ambient Occlusion <- " + name + ", red channel.");
            }
        }
        if (needRough)
        {
            Texture2D rough = MapPixelCorrections.ExtractChannel(packed, 1, name + " (Roughness)");
            if (rough != null)
            {
                set.Add(PaintChannel.Rough, rough);
                report.Add("Roughness <- " + name + ", green channel.");
            }
        }
        if (needMetal)
        {
            Texture2D metal = MapPixelCorrections.ExtractChannel(packed, 2, name + " (Metalness)");
            if (metal != null)
            {
                set.Add(PaintChannel.Metallic, metal);
                report.Add("Metalness <- " + name + ", blue channel.");
            }
        }
        // Only the extracted single-channel textures stay in the set; the packed source is freed
        // here.
        DestroyTexture(packed);
    }

    /// <summary>
    /// Destroy is not allowed outside play mode in Unity, so edit-mode calls use DestroyImmediate.
    /// </summary>
    static void DestroyTexture(Texture2D tex)
    {
        if (tex == null) return;
        if (Application.isPlaying) Destroy(tex);
        else DestroyImmediate(tex);
    }

    // An unpacked zip or pack is named after the file it came from, a folder
    // after itself.
    string MaterialNameFor(string folder, string sourcePath)
    {
        // Example: a folder unpacked from "Rock_Moss.zip" is named "Rock_Moss". A real folder
        // ".../Bark/" has its trailing slash trimmed, which gives "Bark".
        if (!string.IsNullOrEmpty(tempExtraction) && folder == tempExtraction && !string.IsNullOrEmpty(sourcePath))
        {
            string fileName = MegascansSuffixMap.FileNameOf(sourcePath);
            int dot = fileName.LastIndexOf('.');
            if (dot > 0) fileName = fileName.Substring(0, dot);
            if (!string.IsNullOrEmpty(fileName)) return fileName;
        }
        string folderName = MegascansSuffixMap.FileNameOf(folder.Replace('\\', '/').TrimEnd('/'));
        return string.IsNullOrEmpty(folderName) ? "Imported material" : folderName;
    }

    OnlineAsset BuildAsset(string title, string folder, Dictionary<PaintChannel, string> chosen, string packedFile)
    {
        OnlineAsset asset = new OnlineAsset();
        asset.provider = "Fab folder";
        asset.id = title;
        asset.title = title;
        asset.sourceUrl = "";
        asset.thumbnailUrl = "";
        asset.authors.Add("Imported from a folder on this computer");
        asset.license = "As supplied with the download (not CC0)";

        // A packed mask adds AO, roughness and metalness to the listed maps, whatever UnpackInto
        // later manages to extract.
        List<PaintChannel> maps = new List<PaintChannel>();
        foreach (KeyValuePair<PaintChannel, string> kv in chosen) maps.Add(kv.Key);
        if (!string.IsNullOrEmpty(packedFile))
        {
            if (!maps.Contains(PaintChannel.AO)) maps.Add(PaintChannel.AO);
            if (!maps.Contains(PaintChannel.Rough)) maps.Add(PaintChannel.Rough);
            if (!maps.Contains(PaintChannel.Metallic)) maps.Add(PaintChannel.Metallic);
        }
        asset.availableMaps = OnlineMapNames.InCanonicalOrder(maps);
        return asset;
    }

    /// <summary>
    /// Takes the highest resolution among the chosen maps and the packed mask. Example: 4096 gives
    /// "4K", 2000 gives "2000", and no known resolution gives "as supplied".
    /// </summary>
    string ResolutionLabel(Dictionary<PaintChannel, MegascansMapMatch> matches, int packedRes)
    {
        int best = packedRes;
        foreach (KeyValuePair<PaintChannel, MegascansMapMatch> kv in matches)
        {
            if (kv.Value != null && kv.Value.resolution > best) best = kv.Value.resolution;
        }
        if (best <= 0) return "as supplied";
        if (best % 1024 == 0) return (best / 1024) + "K";
        return best.ToString();
    }

    string NothingClassifiedText(MaterialFolderReport report)
    {
        // Images that were present but matched no map name get renaming advice; with none at all,
        // the text points to the download format instead.
        if (report.unrecognized.Count > 0)
            return "None of the " + report.unrecognized.Count + " images in " + report.materialName
                + " have a map name JalnoNor recognizes. Rename them to end in the map, e.g. _Albedo, _Normal, _Roughness - the full list is in the console.";
        return "There are no material maps in " + report.materialName
            + ". If this came from Fab, download the Universal format rather than the Unreal Engine one - the Unreal download is .uasset files, which hold no plain images.";
    }

    // An OpenGL normal beats a DirectX one, a direct map beats a derived one,
    // and then the higher resolution wins.
    bool Better(MegascansMapMatch candidate, Dictionary<PaintChannel, MegascansMapMatch> chosen, PaintChannel channel)
    {
        MegascansMapMatch current;
        if (!chosen.TryGetValue(channel, out current) || current == null) return true;
        if (channel == PaintChannel.Normal && current.flipGreen != candidate.flipGreen) return !candidate.flipGreen;
        int candidateRank = SourceRank(candidate);
        int currentRank = SourceRank(current);
        if (candidateRank != currentRank) return candidateRank < currentRank;
        return candidate.resolution > current.resolution;
    }

    /// <summary>
    /// A lower rank is preferred: inverted and "bump" matches rank 1, other matches rank 0, and a
    /// missing match ranks 9 so it never wins.
    /// </summary>
    static int SourceRank(MegascansMapMatch match)
    {
        if (match == null) return 9;
        if (match.invert) return 1;
        if (match.suffix == "bump") return 1;
        return 0;
    }

    void Fail(MaterialFolderReport report, string headline)
    {
        report.ok = false;
        report.headline = headline;
        Finish(report);
    }

    /// <summary>
    /// The single exit for every import. Busy is cleared before listeners run, so an
    /// OnImportFinished handler can start the next import at once.
    /// </summary>
    void Finish(MaterialFolderReport report)
    {
        busy = false;
        lastReport = report;
        CleanTemp();
        if (report.ok) Debug.Log(report.Text());
        else Debug.LogWarning(report.Text());
        if (OnImportFinished != null) OnImportFinished(report);
    }

    /// <summary>
    /// lastSet owns its textures, so replacing it without this would leave the old set's textures
    /// alive.
    /// </summary>
    void FreeLastSet()
    {
        if (lastSet == null) return;
        lastSet.DestroyAll();
        lastSet = null;
    }
}
