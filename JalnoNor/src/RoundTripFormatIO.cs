/*
 * Writes a list of test parts to OBJ, LWO, GLB or FBX, and reads the written file back through the
 * matching importer. Results are left in public fields (lastOk, lastMessage, lastPath,
 * lastWriterPolygonCount, lastRoot), because coroutines cannot return values. The caller must read
 * them right after each yielded Export or Reimport, before starting another. OBJ and LWO are
 * written and read synchronously inside one frame. GLB, FBX and the TriLib reimport are
 * asynchronous: BeginStep clears a shared done flag, the exporter's or loader's callback sets it
 * through EndStep, and WaitForStep polls each frame until it is set or the timeout passes. Because
 * there is one set of step fields, only one async step can be in flight at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JalnoNor;
using JalnoNor.Export;
using JalnoNor.Gltf;
using TriLibCore;
using TriLibCore.General;
using UnityEngine;

/// <summary>
/// Exports test parts to OBJ, FBX, GLB or LWO and imports the written file back.
///
/// Each method returns an IEnumerator so an asynchronous exporter can be awaited
/// through its OnFinished event. The LWO and OBJ writers are synchronous and are run
/// inline.
///
/// Every async wait below runs under WaitForStep with a timeout, and every failure to
/// start is reported through EndStep, so a hung or throwing exporter still produces a
/// finished result.
/// </summary>
public class RoundTripFormatIO : MonoBehaviour
{
    /// <summary>
    /// Format names as passed around the suite. Extension lowercases them, so GLB becomes ".glb".
    /// </summary>
    public const string OBJ = "OBJ";
    public const string FBX = "FBX";
    public const string GLB = "GLB";
    public const string LWO = "LWO";

    public static readonly string[] AllFormats = new string[] { OBJ, FBX, GLB, LWO };

    /// <summary>
    /// Only the FBX and GLB paths use these. CanRun checks them for null and for an export already
    /// running.
    /// </summary>
    public FbxSceneExporter fbxExporter;
    public GlbSceneExporter glbExporter;
    /// <summary>
    /// Only its fastObjAxisConversion is read. When it is null, OBJ reimport uses RzyPlus.
    /// </summary>
    public ModelImporter modelImporter;

    // How long a single export or import is given before it counts as hung, in real
    // seconds.
    public float stepTimeoutSeconds = 60f;

    /// <summary>
    /// Why the LAST Export reported success, or failure. Kept on the helper rather than
    /// given an out parameter because every method on it is an IEnumerator and cannot
    /// have one. Read it straight after the yielded Export returns.
    /// </summary>
    public string lastMessage = "";
    /// <summary>
    /// Set at the start of every Export, even one that fails, to folder + stem + lowercased
    /// extension.
    /// </summary>
    public string lastPath = "";

    // The polygon count and report the writer recorded for the last export, captured
    // as soon as the writer finished. -1 when the writer did not report one.
    public int lastWriterPolygonCount = -1;
    public string lastWriterReport = "";

    /// <summary>
    /// Reset to false at the start of both Export and Reimport, so a failure never shows the
    /// previous result.
    /// </summary>
    public bool lastOk;
    /// <summary>
    /// Owned by this helper. It is destroyed by DestroyLastRoot, which every Reimport calls first,
    /// so keeping a root means taking it out of this field beforehand.
    /// </summary>
    public GameObject lastRoot;

    /// <summary>
    /// Shared by every async step. EndStep sets stepDone last, after stepOk and stepMessage are in
    /// place.
    /// </summary>
    bool stepDone;
    bool stepOk;
    string stepMessage;

    /// <summary>True when this machine can actually run the given format's export path.</summary>
    public bool CanRun(string format, out string reason)
    {
        reason = "";
        if (format == FBX)
        {
            if (fbxExporter == null) { reason = "no FbxSceneExporter is wired into the scene"; return false; }
            if (fbxExporter.isRunning) { reason = "the FBX exporter is busy with another export"; return false; }
        }
        if (format == GLB)
        {
            if (glbExporter == null) { reason = "no GlbSceneExporter is wired into the scene"; return false; }
            if (glbExporter.isRunning) { reason = "the GLB exporter is busy with another export"; return false; }
        }
        return true;
    }

    public static string Extension(string format) { return "." + format.ToLowerInvariant(); }

    /// <summary>
    /// A folder under the suite's output folder for one feature export, emptied of any
    /// earlier run's files BEFORE the export, so a stale texture left in a reused folder
    /// cannot be picked up by the reimport.
    /// </summary>
    public static string FreshFolder(string feature, string format)
    {
        // Each feature and format pair gets its own folder, such as Features/Bevel_GLB.
        string folder = Path.Combine(RoundTripSuite.OutputFolder(), "Features", feature + "_" + format);
        try
        {
            if (Directory.Exists(folder))
            {
                // Only files directly in the folder are deleted. Subfolders are left alone, and a
                // file that cannot be deleted is skipped without a message.
                foreach (string stale in Directory.GetFiles(folder))
                {
                    try { File.Delete(stale); } catch (Exception) { }
                }
            }
            else Directory.CreateDirectory(folder);
        }
        catch (Exception exception)
        {
            // The folder path is returned even when it could not be prepared, so the export that
            // follows reports any write failure itself.
            Debug.LogWarning("[RoundTrip] Could not prepare " + folder + ": " + exception.Message);
        }

        return folder;
    }

    /// <summary>
    /// Writes `parts` as one scene into `folder` as "&lt;stem&gt;&lt;ext&gt;".
    /// lastOk / lastMessage say what happened. A success is only reported if the file
    /// is actually on disk afterwards.
    /// </summary>
    public IEnumerator Export(string format, string folder, string stem, List<RoundTripTestPart> parts)
    {
        // Every result field is cleared first, so values from the previous export cannot leak into
        // this one.
        lastOk = false;
        lastMessage = "";
        lastWriterPolygonCount = -1;
        lastWriterReport = "";
        lastPath = Path.Combine(folder, stem + Extension(format));

        if (format == OBJ || format == LWO)
        {
            ExportObjOrLwo(format, folder, parts);
            // The synchronous writers have already finished here. The yield keeps every format
            // behind a coroutine step.
            yield return null;
        }
        else if (format == GLB)
        {
            yield return ExportGlb(stem, parts);
        }
        else if (format == FBX)
        {
            yield return ExportFbx(stem, parts);
        }
        else
        {
            // An unknown format leaves lastOk false with this message. The on-disk check below is
            // then skipped.
            lastMessage = "unknown format " + format;
        }

        // Applies to every format, so a writer that reports success without creating the file is
        // still caught.
        if (lastOk && !File.Exists(lastPath))
        {
            lastOk = false;
            lastMessage = "the writer reported success but "
                + Path.GetFileName(lastPath) + " is not on disk";
        }
    }

    /// <summary>
    /// Shared by OBJ and LWO, which differ only in the writer class and the extension.
    /// The part textures are written as PNGs next to the file and passed to the writer;
    /// a texture that cannot be written ends the export with a message.
    /// </summary>
    private void ExportObjOrLwo(string format, string folder, List<RoundTripTestPart> parts)
    {
        // Each part becomes a GlbExportPart from submesh 0 with no texture attached. Textures
        // reach the writer only as file names.
        List<GlbExportPart> gltfParts = new List<GlbExportPart>();
        List<string> textureFiles = new List<string>();
        bool wroteTexture = false;

        for (int i = 0; i < parts.Count; i++)
        {
            RoundTripTestPart part = parts[i];
            gltfParts.Add(GlbExportPart.FromSubmesh(part.name, part.mesh, 0, part.matrix, null));

            // textureFiles stays index-aligned with parts, holding null for any part that has no
            // texture.
            string fileName = null;
            if (part.texture != null)
            {
                fileName = part.texture.name + ".png";
                try
                {
                    // The PNG is named after the texture, so two parts sharing a texture name
                    // write the same file.
                    File.WriteAllBytes(Path.Combine(folder, fileName), part.texture.EncodeToPNG());
                    wroteTexture = true;
                }
                catch (Exception exception)
                {
                    lastMessage = "could not write " + fileName + ": " + exception.Message;
                    // Returns before the face records are built, so nothing needs cleanup. lastOk
                    // stays false, and any PNGs already written remain on disk.
                    return;
                }
            }
            textureFiles.Add(fileName);
        }

        // The face sizes of every part that recorded them, so the writers keep the
        // original polygons. The holder of these records is destroyed on the way out.
        GameObject sourceHolder;
        // The holder is created whether or not any part recorded face sizes, so the finally block
        // below must always destroy it.
        List<SourcePolygons> faces = BuildFaceRecords(parts, out sourceHolder);

        try
        {
            if (format == OBJ)
            {
                // The texture list is passed only if at least one PNG was written. Otherwise the
                // writer gets null.
                lastOk = ObjSceneWriter.Write(lastPath, gltfParts, wroteTexture ? textureFiles : null, null, faces);
                lastMessage = lastOk
                    ? "ok (" + ObjSceneWriter.LastWeldedCount + " vertices welded into shared points)"
                    : ObjSceneWriter.LastError;
                lastWriterPolygonCount = ObjSceneWriter.LastPolygonCount;
            }
            else
            {
                lastOk = LwoSceneWriter.Write(lastPath, gltfParts, wroteTexture ? textureFiles : null, faces);
                lastMessage = lastOk
                    ? "ok (" + LwoSceneWriter.LastWeldedCount + " vertices welded into shared points)"
                    : LwoSceneWriter.LastError;
                lastWriterPolygonCount = LwoSceneWriter.LastPolygonCount;
            }
        }
        catch (Exception exception)
        {
            lastOk = false;
            lastMessage = "the writer threw: " + exception.Message;
        }
        finally
        {
            // Runs on success, on failure and after a throw, so the hidden holder never outlives
            // the export.
            if (sourceHolder != null) UnityEngine.Object.Destroy(sourceHolder);
        }
    }

    /// <summary>
    /// One SourcePolygons per part that actually recorded face sizes, each attached to
    /// its own child of a hidden, inactive holder.
    /// </summary>
    private List<SourcePolygons> BuildFaceRecords(List<RoundTripTestPart> parts, out GameObject holder)
    {
        // Each record describes submesh 0 only, matching the submesh 0 that ExportObjOrLwo hands
        // the writer. Parts without polygonSizes, and parts whose Attach returns null, get no
        // entry.
        List<SourcePolygons> faces = new List<SourcePolygons>();
        holder = new GameObject("RT_FaceRecords");
        holder.hideFlags = HideFlags.DontSave;
        // Deactivated before any child is parented, so every record child is inactive from the
        // start. DontSave keeps the holder and its children out of saved scenes.
        holder.SetActive(false);

        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i].polygonSizes == null) continue;

            GameObject child = new GameObject("RT_Faces_" + parts[i].name);
            child.hideFlags = HideFlags.DontSave;
            child.transform.SetParent(holder.transform, false);

            Mesh mesh = parts[i].mesh;
            List<int[]> perSubmesh = new List<int[]>();
            perSubmesh.Add(parts[i].polygonSizes);

            SourcePolygons record = SourcePolygons.Attach(child, mesh, perSubmesh);
            if (record != null) faces.Add(record);
        }

        return faces;
    }

    private IEnumerator ExportGlb(string stem, List<RoundTripTestPart> parts)
    {
        List<GlbExportPart> gltfParts = new List<GlbExportPart>();
        for (int i = 0; i < parts.Count; i++)
        {
            RoundTripTestPart part = parts[i];
            gltfParts.Add(GlbExportPart.FromSubmesh(part.name, part.mesh, 0, part.matrix, part.texture));
        }

        // The step is reset before subscribing and before BeginExport. An exporter that finishes
        // synchronously inside BeginExport therefore still has its result kept.
        BeginStep();
        Action<bool, string> handler = null;
        // The handler is declared null first so the delegate can refer to itself and unsubscribe
        // on its first call.
        handler = delegate (bool success, string message)
        {
            glbExporter.OnFinished -= handler;
            EndStep(success, message);
        };
        glbExporter.OnFinished += handler;

        try
        {
            glbExporter.BeginExport(stem, gltfParts, lastPath);
        }
        catch (Exception exception)
        {
            // If BeginExport throws, OnFinished never fires, so the step is ended here
            // instead of waiting for the timeout.
            EndStep(false, "BeginExport threw: " + exception.Message);
        }

        // If the exporter never calls back, WaitForStep ends the step as failed after
        // stepTimeoutSeconds.
        yield return WaitForStep("GLB export");

        // Unsubscribes again in case the wait timed out and the handler never ran. Removing a
        // delegate that is not subscribed does nothing.
        glbExporter.OnFinished -= handler;
        lastOk = stepOk;
        lastMessage = stepMessage;
    }

    private IEnumerator ExportFbx(string stem, List<RoundTripTestPart> parts)
    {
        // Each textured part gets a fallback material carrying its texture.
        List<FbxExportPart> fbxParts = new List<FbxExportPart>();
        // These are the materials this method creates, destroyed at the end separately from the
        // ones the temp root owns.
        List<Material> myMaterials = new List<Material>();

        for (int i = 0; i < parts.Count; i++)
        {
            Material mat = null;
            if (parts[i].texture != null)
            {
                mat = FbxSceneExporter.CreateFallbackMaterial(parts[i].name);
                // The texture is set under whichever of the two property names the fallback
                // material's shader has.
                if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", parts[i].texture);
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", parts[i].texture);
                myMaterials.Add(mat);
            }

            fbxParts.Add(FbxExportPart.FromSubmesh(parts[i].name, parts[i].mesh, 0, parts[i].matrix, mat));
        }

        List<Mesh> ownedMeshes = new List<Mesh>();
        List<Material> ownedMaterials = new List<Material>();
        // BuildTempRoot fills ownedMeshes and ownedMaterials. The same lists must go back to
        // DestroyTempRoot so it frees exactly what was created.
        GameObject root = fbxExporter.BuildTempRoot(stem, fbxParts, ownedMeshes, ownedMaterials);

        // Each part's face sizes are attached to the temp root's child at the same
        // index, against the mesh that child actually carries.
        for (int i = 0; i < parts.Count && i < root.transform.childCount; i++)
        {
            if (parts[i].polygonSizes == null) continue;

            GameObject child = root.transform.GetChild(i).gameObject;
            MeshFilter filter = child.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) continue;

            List<int[]> perSubmesh = new List<int[]>();
            perSubmesh.Add(parts[i].polygonSizes);
            SourcePolygons.Attach(child, filter.sharedMesh, perSubmesh);
        }

        // The harness exports without a material swap and with merged vertices; both
        // settings are restored afterwards.
        FbxExportMaterialSwap savedSwap = fbxExporter.materialSwap;
        bool savedMerge = fbxExporter.mergeVertices;
        fbxExporter.materialSwap = null;
        fbxExporter.mergeVertices = true;

        BeginStep();
        Action<bool, string> handler = null;
        handler = delegate (bool success, string message)
        {
            fbxExporter.OnFinished -= handler;
            EndStep(success, message);
        };
        fbxExporter.OnFinished += handler;

        try
        {
            fbxExporter.ExportGameObject(root, lastPath);
        }
        catch (Exception exception)
        {
            EndStep(false, "ExportGameObject threw: " + exception.Message);
        }
        finally
        {
            // materialSwap is restored as soon as ExportGameObject returns. mergeVertices is
            // restored only after the wait.
            fbxExporter.materialSwap = savedSwap;

            // Taken the instant the writer returns, before another FBX export can
            // overwrite these fields.
            lastWriterPolygonCount = FbxQuadMeshSwap.lastQuadCount;
            lastWriterReport = FbxQuadMeshSwap.lastReport;
        }

        // The handler or the catch above has already ended the step when the export finished
        // synchronously, so this wait then ends on its first check.
        yield return WaitForStep("FBX export");

        fbxExporter.OnFinished -= handler;
        fbxExporter.mergeVertices = savedMerge;

        // The temp root is only destroyed once the wait above has finished, so the
        // exporter never reads a destroyed mesh.
        fbxExporter.DestroyTempRoot(root, ownedMeshes, ownedMaterials);
        for (int i = 0; i < myMaterials.Count; i++)
        {
            if (myMaterials[i] != null) UnityEngine.Object.Destroy(myMaterials[i]);
        }

        lastOk = stepOk;
        lastMessage = stepMessage;
    }

    /// <summary>
    /// Imports a file through that format's own importer and leaves the result in
    /// lastRoot, deactivated. Destroy it with DestroyLastRoot() before the next import;
    /// Reimport does that itself first.
    /// </summary>
    public IEnumerator Reimport(string format, string path)
    {
        // Destroys any root from an earlier import before anything else, so a failed import leaves
        // lastRoot null.
        DestroyLastRoot();
        lastOk = false;
        lastMessage = "";

        if (format == OBJ)
        {
            // Uses the scene importer's axis setting, so the round trip reads OBJ the way the
            // application does.
            FastObjImporter.AxisConversion conversion = modelImporter != null
                ? modelImporter.fastObjAxisConversion : FastObjImporter.AxisConversion.RzyPlus;

            try
            {
                // The root is kept inactive; the mesh measurements do not need it active.
                lastRoot = FastObjImporter.Load(path, null, false, conversion, true);
                // Deactivated right after loading. The measurements read meshes only and do not
                // need an active object.
                if (lastRoot != null) lastRoot.SetActive(false);

                lastOk = lastRoot != null;
                lastMessage = lastOk ? "ok (axis conversion " + conversion + ")"
                    : "FastObjImporter returned null";
            }
            catch (Exception exception)
            {
                lastMessage = "FastObjImporter threw: " + exception.Message;
            }
            // OBJ completes within this frame. The yield only keeps the coroutine shape.
            yield return null;
            yield break;
        }

        if (format == LWO)
        {
            // LwoTextureFolder is static state the LWO path relies on. Its two values are saved
            // here and put back in the finally block.
            string savedFolder = LwoTextureFolder.folder;
            string savedFallback = LwoTextureFolder.sourceModelPath;
            string error = null;

            try
            {
                lastRoot = LwoImporter.Load(path, true, false, false, out error);
                if (lastRoot != null) lastRoot.SetActive(false);
            }
            catch (Exception exception)
            {
                error = "LwoImporter threw: " + exception.Message;
            }
            finally
            {
                // Restored on every path out, including a throw, so a failing LWO
                // cannot leave the texture folder pointing at a deleted test file.
                LwoTextureFolder.folder = savedFolder;
                LwoTextureFolder.sourceModelPath = savedFallback;
            }

            // Success means only that a root came back. The importer's error text is used when
            // there is one, and a generic message otherwise.
            lastOk = lastRoot != null;
            lastMessage = lastOk ? "ok"
                : (string.IsNullOrEmpty(error) ? "LwoImporter returned null" : error);
            yield return null;
            yield break;
        }

        // Every format other than OBJ and LWO, so GLB and FBX, goes through TriLib. Only FBX turns
        // on the FBX-specific options.
        yield return ReimportTriLib(path, format == FBX);
    }

    /// <summary>
    /// Imports through TriLib: materials instantiated, textures on, no animation,
    /// colliders off, cutout alpha, and the mesh kept readable so it can be measured.
    /// </summary>
    private IEnumerator ReimportTriLib(string path, bool isFbx)
    {
        // The step is reset before the load starts, so a callback fired during LoadModelFromFile
        // is not wiped afterwards.
        BeginStep();
        GameObject loaded = null;

        AssetLoaderOptions options = AssetLoader.CreateDefaultLoaderOptions(true, true);
        options.AnimationType = AnimationType.None;
        options.GenerateColliders = false;
        options.AlphaMaterialMode = AlphaMaterialMode.Cutout;
        // Keeps a CPU copy of each mesh. Without it, RoundTripFingerprint counts the meshes as
        // unreadable and measures nothing.
        options.ReadEnabled = true;
        // Only FBX imports keep seams as separate source points.
        options.MergeKeepsSourcePoints = isFbx;

        try
        {
            // Of the callbacks, only the load callback (third argument) and the error callback are
            // given. Either one ends the step, and a throw from the call itself ends it in the
            // catch below.
            AssetLoader.LoadModelFromFile(path, null, delegate (AssetLoaderContext context)
            {
                loaded = context != null ? context.RootGameObject : null;
                if (loaded != null) loaded.SetActive(false);
                // The root is deactivated inside the callback, before the coroutine resumes. A
                // missing root counts as failure even when the load reported no error.
                EndStep(loaded != null, loaded != null ? "ok" : "no root object came back");
            }, null, delegate (IContextualizedError error)
            {
                // Falls back to "unknown error" when the error or its inner exception is null.
                string message = error != null && error.GetInnerException() != null
                    ? error.GetInnerException().Message : "unknown error";
                EndStep(false, message);
            }, null, options, null, false, null, false);
        }
        catch (Exception exception)
        {
            EndStep(false, exception.Message);
        }

        yield return WaitForStep("reimport of " + Path.GetFileName(path));

        // Assigned even on failure, so a partially loaded root is still destroyed by the next
        // DestroyLastRoot.
        lastRoot = loaded;
        lastOk = stepOk && loaded != null;
        lastMessage = stepMessage;

        // An imported FBX gets its source polygon records attached.
        if (lastOk && isFbx) FbxSourcePolygonAttacher.Attach(lastRoot);
    }

    public void DestroyLastRoot()
    {
        // Destroy is deferred by Unity, but clearing the field right away means no later read sees
        // the old root.
        if (lastRoot != null) UnityEngine.Object.Destroy(lastRoot);
        lastRoot = null;
    }

    /// <summary>
    /// Must be called before an async operation starts. Calling it after the operation could erase
    /// a completion that already happened.
    /// </summary>
    private void BeginStep()
    {
        stepDone = false;
        stepOk = false;
        stepMessage = "";
    }

    /// <summary>
    /// Called from exporter events, loader callbacks, catch blocks and the timeout. The last call
    /// before WaitForStep returns decides the result.
    /// </summary>
    private void EndStep(bool ok, string message)
    {
        stepOk = ok;
        stepMessage = message;
        stepDone = true;
    }

    /// <summary>
    /// Waits for the current async step to call EndStep. Bounded by stepTimeoutSeconds in REAL
    /// (unscaled) time, so a case run with Time.timeScale slowed cannot stretch the bound. On
    /// timeout the step is declared failed and named, so a hung exporter produces a finished
    /// report instead of yet another wait.
    /// </summary>
    private IEnumerator WaitForStep(string what)
    {
        float waited = 0f;
        // Checks the flag before each yield, so a step already done returns without waiting a
        // frame.
        while (!stepDone && waited < stepTimeoutSeconds)
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }

        if (!stepDone)
        {
            // Marks the step failed and names it, so the calling Export or Reimport finishes with
            // a message instead of waiting.
            EndStep(false, what + " did not finish within " + stepTimeoutSeconds
                + " seconds (hung, not slow).");
        }
    }
}
