/*
 * Builds a small calibrated test model, takes a fingerprint of it, then writes it as OBJ, FBX, GLB
 * and LWO files. Each file is read back through an import path and its fingerprint is compared
 * with the source, and every check goes into a shared report. RunAll drives the formats in a fixed
 * order as one coroutine and publishes progress through progress01 and statusLine. The FBX and GLB
 * exports and the TriLib reimport finish through callbacks, which set the shared step fields that
 * WaitForStep polls until a timeout. The meshes built at the start are destroyed once every format
 * and the feature checks are done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JalnoNor.Export;
using JalnoNor.Gltf;
using TriLibCore;
using TriLibCore.General;
using UnityEngine;

/// <summary>
/// Round trip harness: writes ONE known model in every exportable format (OBJ, FBX,
/// GLB, LWO), reimports it through the import path a user's file takes, and compares
/// what comes back against what went out. Every number is printed to the report.
/// </summary>
public class RoundTripSuite : MonoBehaviour
{
    /// <summary>
    /// Used by RunFbx, and handed to the feature suite's io object; when null, the FBX section is
    /// recorded as skipped.
    /// </summary>
    public FbxSceneExporter fbxExporter;
    public JalnoNor.Gltf.GlbSceneExporter glbExporter;
    /// <summary>
    /// Only its fastObjAxisConversion setting is read here, for the OBJ reimport; when null,
    /// YZ_OPENGL_TO_UNITY is used instead.
    /// </summary>
    public ModelImporter modelImporter;
    public StatusBarController statusBar;
    /// <summary>
    /// Optional; when null, the report records the feature checks as skipped rather than failing.
    /// </summary>
    public RoundTripFeatureSuite features;

    /// <summary>
    /// One report instance is reused across runs and cleared at the start of each RunAll.
    /// </summary>
    public RoundTripReport report = new RoundTripReport();
    /// <summary>
    /// Guards Run against overlapping runs; RunAll sets it on entry and clears it before writing
    /// the transcript.
    /// </summary>
    public bool isRunning = false;

    /// <summary>Fraction of the run that is done, 0 to 1, for the status bar.</summary>
    public float progress01 = 0f;
    /// <summary>
    /// Holds the last text passed to SetStatus, so it is readable even with no status bar wired in.
    /// </summary>
    public string statusLine = "Not run yet.";

    /// <summary>
    /// One export or reimport step has to finish inside this many seconds or the run
    /// declares it hung instead of slow, and the report says so.
    /// </summary>
    public float stepTimeoutSeconds = 60f;

    /// <summary>
    /// Fires once the whole suite has finished, pass or fail.
    /// </summary>
    public event Action OnFinished;

    // Completion state of the current export or reimport step, set by the
    // exporter and importer callbacks.
    private bool stepDone = false;
    private bool stepOk = false;
    private string stepMessage = "";
    /// <summary>
    /// Set by the TriLib success callback in ReimportAndCompare, consumed there, then destroyed and
    /// cleared.
    /// </summary>
    private GameObject reimportedRoot = null;

    /// <summary>
    /// StartCoroutine runs RunAll up to its first yield immediately, so isRunning is already true
    /// when Run returns, and a second call in the same frame is rejected.
    /// </summary>
    public void Run()
    {
        if (isRunning) { Debug.LogWarning("[RoundTrip] A run is already in progress."); SetStatus("A run is already in progress."); return; }
        StartCoroutine(RunAll());
    }

    /// <summary>Folder every file of the run is written to, created on demand.</summary>
    public static string OutputFolder()
    {
        // Everything of the run lands in a RoundTripTest folder under persistentDataPath, so OBJ
        // files, scenes and the transcript sit together.
        string folder = Path.Combine(Application.persistentDataPath, "RoundTripTest");
        // A failure to create the folder is only logged; the path is still returned, and the later
        // writes then fail and are reported per format.
        if (!Directory.Exists(folder)) { try { Directory.CreateDirectory(folder); } catch (Exception ex) { Debug.LogError("[RoundTrip] Cannot create " + folder + ": " + ex.Message); } }
        return folder;
    }

    IEnumerator RunAll()
    {
        isRunning = true;
        progress01 = 0f;
        // The report is cleared before anything is checked, so the transcript holds only this run.
        report.Reset();
        SetStatus("Running...");

        // Calibration under test: 37.5 mm per model unit, which makes metre 0.0375, and the scale
        // matrix turns model units into metres.
        float mm = 37.5f;
        float metre = mm / 1000f;

        Matrix4x4 calibration = Matrix4x4.Scale(Vector3.one * metre);

        List<Mesh> meshes = RoundTripShape.BuildAll();
        List<string> names = RoundTripShape.AllNames();
        List<Matrix4x4> matrices = new List<Matrix4x4>();
        List<int> submeshes = new List<int>();
        // calibration * placement applies the placement first and then scales, so translations are
        // scaled too; a part placed 2 units along X ends at 0.075 m. Every part uses submesh 0.
        for (int i = 0; i < meshes.Count; i++) { matrices.Add(calibration * RoundTripShape.PlacementFor(i)); submeshes.Add(0); }
        // This fingerprint is the reference that every reimported file is compared against.
        RoundTripFingerprint source = RoundTripFingerprint.FromParts("source", meshes, matrices, submeshes);

        report.Heading("ROUND TRIP TEST");
        report.Note("Output folder: " + OutputFolder());
        report.Note("Calibration under test: " + mm.ToString("0.###") + " mm per unit, premultiplied into every part matrix exactly as AuspexScaledExporter does. Files are written in METERS.");
        // Size() is in metres, so multiplying by 1000 gives millimetres; a one-unit extent reads
        // as 37.5 mm.
        Vector3 sizeMm = source.Size() * 1000f;
        report.Note("The model should measure " + sizeMm.x.ToString("0.0") + " x " + sizeMm.y.ToString("0.0") + " x " + sizeMm.z.ToString("0.0") + " mm in every file. Anything else is the calibration failing.");
        report.Note(source.Describe());

        // The fingerprint and PBR checks need no files and run before any export.
        CheckUvFingerprint(meshes, matrices, submeshes, source);
        CheckPbrExportColorSpace();

        // Progress values are fixed milestones per format, not measured work.
        progress01 = 0.05f;
        yield return RunObj(meshes, names, matrices, source);

        progress01 = 0.4f;
        yield return RunFbx(meshes, names, matrices, source);

        progress01 = 0.7f;
        yield return RunGlb(meshes, names, matrices, source);

        progress01 = 0.9f;
        yield return RunLwo(meshes, names, matrices, source);

        progress01 = 0.93f;
        if (features != null)
        {
            // The feature suite's io object is given the same exporters and importer, so the
            // feature checks use the instances wired here.
            if (features.io != null) { features.io.fbxExporter = fbxExporter; features.io.glbExporter = glbExporter; features.io.modelImporter = modelImporter; }
            SetStatus("Running feature checks...");
            yield return features.RunAll(report);
        }
        else
        {
            report.BeginFormat("FEATURE CHECKS");
            report.Skip("quads / unmerged points / textures / origin / non-planar", "no RoundTripFeatureSuite is wired into the scene");
            report.EndFormat("FEATURE CHECKS");
        }

        // The suite owns the meshes it built, and every export and reimport is done by now.
        for (int i = 0; i < meshes.Count; i++) { if (meshes[i] != null) Destroy(meshes[i]); }

        // isRunning is cleared before OnFinished fires, so a listener may start another run.
        progress01 = 1f;
        isRunning = false;
        string summary = report.SummaryLine();
        SetStatus(summary);
        Debug.Log("[RoundTrip] ===== RESULT: " + summary + " =====\n" + report.FormatLines() + "\nFiles: " + OutputFolder());
        // The transcript is written after the summary, so the file and the console log carry the
        // same result.
        WriteTranscript();

        if (OnFinished != null) OnFinished();
    }

    /// <summary>
    /// Checks that a flat normal and a half-value scalar map export the same values
    /// at full, half and zero coverage, whether the source is stored as sRGB or linear.
    /// </summary>
    public void CheckPbrExportColorSpace()
    {
        // A 3 by 1 probe without mipmaps, created with the linear flag set; its three pixels carry
        // full, half and zero alpha coverage.
        Texture2D probe = new Texture2D(3, 1, TextureFormat.RGBA32, false, true);
        Texture2D normal = null;
        Texture2D scalar = null;
        try
        {
            // Two passes: the first calls the resolvers with linear true and scalar byte 188, the
            // second with linear false and byte 128. Both passes expect the same exported values.
            for (int direct = 0; direct < 2; direct++)
            {
                bool linear = direct == 0;
                byte scalarValue = linear ? (byte)188 : (byte)128;
                probe.SetPixels32(new Color32[]
                {
                    new Color32(scalarValue, scalarValue, 255, 255),
                    new Color32(scalarValue, scalarValue, 255, 128),
                    new Color32(scalarValue, scalarValue, 255, 0)
                });
                probe.Apply(false);
                // Both resolvers return textures that this method owns; each pass destroys them,
                // and the finally block catches any left when an exception interrupts a pass.
                normal = JalnoNor.PBR.PbrChannelComposite.ResolveNormal(probe, linear);
                scalar = JalnoNor.PBR.PbrChannelComposite.ResolveScalar(probe, 0f, linear);
                Color32[] nsamples = normal.GetPixels32();
                Color32[] gsamples = scalar.GetPixels32();
                bool flat = true;
                for (int i = 0; i < nsamples.Length; i++)
                {
                    // Red and green may be off by one from 128, blue must be at least 254, and
                    // alpha must stay exactly 255 at every coverage level.
                    flat &= Mathf.Abs(nsamples[i].r - 128) <= 1 && Mathf.Abs(nsamples[i].g - 128) <= 1 &&
                            nsamples[i].b >= 254 && nsamples[i].a == 255;
                }
                report.Check("PBR flat normal survives " + (linear ? "sRGB" : "linear") + " storage", flat,
                    "Flat normal stays (128,128,255) at full, half and zero coverage.");
                // The expected red values are 128, 64 and 0 for alpha 255, 128 and 0, which is the
                // scalar scaled by coverage: 128 * 128 / 255 is about 64.
                report.Check("PBR scalar and coverage survive " + (linear ? "sRGB" : "linear") + " storage",
                    Mathf.Abs(gsamples[0].r - 128) <= 1 && Mathf.Abs(gsamples[1].r - 64) <= 1 && gsamples[2].r == 0,
                    "Half-value data exports as 128, half-covered as 64, uncovered as 0.");
                // Each texture is nulled after being destroyed, so the finally block does not
                // destroy it a second time.
                Destroy(normal);
                normal = null;
                Destroy(scalar);
                scalar = null;
            }
        }
        finally
        {
            Destroy(probe);
            if (normal != null) Destroy(normal);
            if (scalar != null) Destroy(scalar);
        }
    }

    /// <summary>
    /// Proves the fingerprint is corner based, not index based. Rebuilds every mesh with each
    /// triangle corner stored as its own vertex, which must leave the fingerprint unchanged,
    /// then flips V on every UV and checks that the through-origin fit reports the sign change.
    /// Uses its own copies and destroys them.
    /// </summary>
    public void CheckUvFingerprint(List<Mesh> meshes, List<Matrix4x4> matrices, List<int> submeshes,
                                   RoundTripFingerprint source)
    {
        RoundTripFingerprint split = null;
        List<Mesh> split_copies = new List<Mesh>();
        try
        {
            for (int i = 0; i < meshes.Count; i++)
            {
                // Only the triangles of the part's own submesh are copied, matching what FromParts
                // fingerprints.
                int[] triangles = meshes[i].GetTriangles(submeshes[i]);
                Vector3[] verts = meshes[i].vertices;
                Vector2[] uvs = meshes[i].uv;
                // Every triangle corner becomes its own vertex, so a quad stored as 4 vertices and
                // 6 indices becomes 6 vertices and indices 0 to 5.
                Vector3[] newVerts = new Vector3[triangles.Length];
                Vector2[] newUvs = new Vector2[triangles.Length];
                int[] newTris = new int[triangles.Length];
                for (int t = 0; t < triangles.Length; t++) { newVerts[t] = verts[triangles[t]]; newUvs[t] = uvs[triangles[t]]; newTris[t] = t; }
                Mesh copy = new Mesh(); split_copies.Add(copy);
                // The copies can hold more than 65535 corners, which 16-bit indices cannot
                // address.
                copy.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                copy.vertices = newVerts; copy.uv = newUvs; copy.triangles = newTris;
            }
            // The same matrices and submesh list are reused; each copy has one submesh at index 0,
            // which matches the all-zero submesh list.
            split = RoundTripFingerprint.FromParts("split", split_copies, matrices, submeshes);
            // Each of the three UV fits must match the source within 0.0001 for the split to count
            // as unchanged.
            report.Check("UV fingerprint survives vertex splitting",
                Mathf.Abs(source.uvVsX - split.uvVsX) < 0.0001f && Mathf.Abs(source.uvVsY - split.uvVsY) < 0.0001f &&
                Mathf.Abs(source.uvVsZ - split.uvVsZ) < 0.0001f,
                "Same triangles and UVs with every corner stored separately.");

            // Flip V on the copies only.
            for (int i = 0; i < split_copies.Count; i++)
            {
                Vector2[] uvs = split_copies[i].uv;
                // V becomes 1 - V, which mirrors the texture vertically and should reverse the
                // sign of any V fit.
                for (int k = 0; k < uvs.Length; k++) uvs[k].y = 1f - uvs[k].y;
                split_copies[i].uv = uvs;
            }
            RoundTripFingerprint flipped = RoundTripFingerprint.FromParts("V flipped", split_copies, matrices, submeshes);
            // Only the Y and Z fits are compared, and the check passes if either one changes sign;
            // X is not consulted.
            bool Y_agrees = RoundTripCompare.SignsAgree(source.uvVsY, flipped.uvVsY, "Y", out string y_report);
            bool Z_agrees = RoundTripCompare.SignsAgree(source.uvVsZ, flipped.uvVsZ, "Z", out string z_report);
            report.Check("UV fingerprint detects an intentional V flip", !Y_agrees || !Z_agrees, y_report + "; " + z_report);
        }
        finally { for (int i = 0; i < split_copies.Count; i++) Destroy(split_copies[i]); }
    }

    // ------------------------------------------------------------------------------------
    // OBJ: the single-mesh writer, one file per part, then reimported through
    // FastObjImporter with the app's own axis conversion.
    // ------------------------------------------------------------------------------------
    IEnumerator RunObj(List<Mesh> meshes, List<string> names, List<Matrix4x4> matrices, RoundTripFingerprint source)
    {
        // Every exit path from this section calls EndFormat, so each format block in the report is
        // closed even when the section stops early.
        report.BeginFormat("OBJ");
        string folder = OutputFolder();
        List<string> written = new List<string>();

        for (int i = 0; i < meshes.Count; i++)
        {
            string file = Path.Combine(folder, "roundtrip_" + names[i] + ".obj");
            // Each part goes to its own file with its calibrated matrix, and the part name
            // supplies both the file name and the RT_ object name.
            bool ok = MeshGroupObjWriter.WriteObjWithMtl(meshes[i], 0, matrices[i], file,
                "RT_" + names[i], null, null);
            bool exists = File.Exists(file);
            if (ok && exists) written.Add(file);
            // The detail separates three outcomes: written with a size, reported success without a
            // file, or reported failure.
            report.Check("wrote " + Path.GetFileName(file), ok && exists, ok ? (exists ? SizeOf(file) : "the writer returned true but there is no file") : "the writer returned false");
        }
        // A frame passes between writing and reading back.
        yield return null;

        // With no files written, nothing can be compared, so the section ends here with a single
        // failed check.
        if (written.Count == 0) { report.Check("OBJ export produced files", false, "nothing was written, nothing to read back"); report.EndFormat("OBJ"); yield break; }
        report.Check("one OBJ per part, as the format requires", written.Count == meshes.Count,
            "expected " + meshes.Count + " files, wrote " + written.Count);

        // The app's own axis setting is used, so the reimport follows the same conversion a user's
        // OBJ file gets.
        FastObjImporter.AxisConversion conversion = modelImporter != null ? modelImporter.fastObjAxisConversion : FastObjImporter.AxisConversion.YZ_OPENGL_TO_UNITY;
        report.Note("Reimporting with FastObjImporter, axis conversion = " + conversion + " (the app's own setting, so this is the path a user's file takes).");

        // All loaded parts go under one holder, so a single FromHierarchy and a single Destroy
        // cover them; SetParent with false keeps each part's local transform.
        GameObject holder = new GameObject("RT_ObjReimport");
        List<GameObject> loaded = new List<GameObject>();
        for (int i = 0; i < written.Count; i++)
        {
            GameObject go = null;
            // An exception for one file is recorded as that file's failure, and the loop moves on
            // to the next file.
            try { go = FastObjImporter.Load(written[i], null, false, conversion, false); }
            catch (Exception ex) { report.Check("reimported " + Path.GetFileName(written[i]), false, ex.Message); continue; }
            report.Check("reimported " + Path.GetFileName(written[i]), go != null, go != null ? "ok" : "importer returned null");
            if (go != null) { go.transform.SetParent(holder.transform, false); loaded.Add(go); }
        }
        yield return null;

        // The counts differ if any file threw or came back null.
        report.Check("every OBJ file read back", loaded.Count == written.Count,
            "wrote " + written.Count + ", read back " + loaded.Count);
        RoundTripFingerprint reimport = RoundTripFingerprint.FromHierarchy("obj reimport", holder);
        // OBJ passes false for the part count argument, while the LWO, FBX and GLB sections pass
        // true.
        RoundTripCompare.Compare(report, source, reimport, false);
        Destroy(holder);
        report.EndFormat("OBJ");
        yield return null;
    }

    // ------------------------------------------------------------------------------------
    // LWO: ONE scene file holding every part, then reimported through LwoImporter.
    // The importer's texture folder settings are restored afterwards.
    // ------------------------------------------------------------------------------------
    IEnumerator RunLwo(List<Mesh> meshes, List<string> names, List<Matrix4x4> matrices, RoundTripFingerprint source)
    {
        report.BeginFormat("LWO");
        // The LWO writer takes the same part type as the GLB exporter, built the same way from
        // submesh 0 and each part's matrix.
        List<GlbExportPart> gltfParts = new List<GlbExportPart>();
        for (int i = 0; i < meshes.Count; i++) gltfParts.Add(GlbExportPart.FromSubmesh(names[i], meshes[i], 0, matrices[i], null));
        string lwoPath = Path.Combine(OutputFolder(), "roundtrip_scene.lwo");
        bool lwoWrote = LwoSceneWriter.Write(lwoPath, gltfParts, null, null);
        bool lwoExists = File.Exists(lwoPath);
        report.Check("LWO export reported success", lwoWrote, lwoWrote ? "ok" : LwoSceneWriter.LastError);
        // A file of 64 bytes or less counts as trivial.
        report.Check("roundtrip_scene.lwo exists and is not trivial", lwoExists && new FileInfo(lwoPath).Length > 64, lwoExists ? SizeOf(lwoPath) : "no file");
        if (!lwoWrote || !lwoExists) { report.EndFormat("LWO"); yield break; }
        // The weld count shows how many Unity vertices were merged into shared points by the
        // writer.
        report.Note("Welded " + LwoSceneWriter.LastWeldedCount + " Unity vertices into shared LightWave points.");
        yield return null;

        // The static texture folder settings are saved before the load and restored in finally,
        // whether or not the load throws.
        string savedFolder = LwoTextureFolder.folder;
        string savedSource = LwoTextureFolder.sourceModelPath;
        GameObject readBack = null;
        string loadError = null;
        try { readBack = LwoImporter.Load(lwoPath, false, false, false, out loadError); }
        catch (Exception ex) { loadError = ex.Message; }
        finally { LwoTextureFolder.folder = savedFolder; LwoTextureFolder.sourceModelPath = savedSource; }
        // The detail prefers the importer's own error, then a caught exception message, then a
        // generic note.
        report.Check("reimport succeeded", readBack != null, readBack != null ? "ok" : (string.IsNullOrEmpty(loadError) ? "importer returned null" : loadError));
        if (readBack == null) { report.EndFormat("LWO"); yield break; }
        yield return null;

        RoundTripFingerprint reimport = RoundTripFingerprint.FromHierarchy("lwo reimport", readBack);
        RoundTripCompare.Compare(report, source, reimport, true);
        Destroy(readBack);
        report.EndFormat("LWO");
        yield return null;
    }

    // ------------------------------------------------------------------------------------
    // FBX: one scene file with vertex merging on, then reimported through TriLib.
    // ------------------------------------------------------------------------------------
    IEnumerator RunFbx(List<Mesh> meshes, List<string> names, List<Matrix4x4> matrices, RoundTripFingerprint source)
    {
        report.BeginFormat("FBX");
        // The FBX section is skipped, not failed, when no exporter is wired in or the exporter is
        // already busy.
        if (fbxExporter == null) { report.Skip("FBX round trip", "no FbxSceneExporter is wired into the scene"); report.EndFormat("FBX"); yield break; }
        if (fbxExporter.isRunning) { report.Skip("FBX round trip", "the FBX exporter is busy with another export"); report.EndFormat("FBX"); yield break; }

        List<FbxExportPart> parts = new List<FbxExportPart>();
        for (int i = 0; i < meshes.Count; i++) parts.Add(FbxExportPart.FromSubmesh(names[i], meshes[i], 0, matrices[i], null));
        string path = Path.Combine(OutputFolder(), "roundtrip_scene.fbx");
        // Vertex merging is switched on for this export and left on afterwards on the shared
        // exporter.
        fbxExporter.mergeVertices = true;
        // The step state is reset before subscribing and starting the export, so a callback that
        // fires during ExportParts is not wiped out.
        BeginStep();
        Action<bool, string> handler = null;
        // The handler is declared first so it can unsubscribe itself, which means it runs once per
        // export.
        handler = delegate(bool success, string message) { fbxExporter.OnFinished -= handler; EndStep(success, message); };
        fbxExporter.OnFinished += handler;
        fbxExporter.ExportParts("RoundTripModel", parts, path);
        yield return WaitForStep("FBX export");

        report.Check("FBX export reported success", stepOk, stepMessage);
        // Unsubscribing again covers a timeout, where the callback never ran; removing a handler
        // that is not subscribed does nothing.
        if (!stepOk) { fbxExporter.OnFinished -= handler; report.EndFormat("FBX"); yield break; }
        // A file of 1024 bytes or less counts as trivial for FBX and GLB.
        report.Check("roundtrip_scene.fbx exists and is not trivial", File.Exists(path) && new FileInfo(path).Length > 1024, File.Exists(path) ? SizeOf(path) : "file missing");
        yield return ReimportAndCompare(path, source, true);
        report.EndFormat("FBX");
    }

    // ------------------------------------------------------------------------------------
    // GLB: one scene file, then reimported through TriLib.
    // ------------------------------------------------------------------------------------
    IEnumerator RunGlb(List<Mesh> meshes, List<string> names, List<Matrix4x4> matrices, RoundTripFingerprint source)
    {
        report.BeginFormat("GLB");
        if (glbExporter == null) { report.Skip("GLB round trip", "no GlbSceneExporter is wired into the scene"); report.EndFormat("GLB"); yield break; }
        if (glbExporter.isRunning) { report.Skip("GLB round trip", "the GLB exporter is busy with another export"); report.EndFormat("GLB"); yield break; }

        List<GlbExportPart> parts = new List<GlbExportPart>();
        for (int i = 0; i < meshes.Count; i++) parts.Add(GlbExportPart.FromSubmesh(names[i], meshes[i], 0, matrices[i], null));
        string path = Path.Combine(OutputFolder(), "roundtrip_scene.glb");
        BeginStep();
        Action<bool, string> handler = null;
        handler = delegate(bool success, string message) { glbExporter.OnFinished -= handler; EndStep(success, message); };
        glbExporter.OnFinished += handler;
        glbExporter.BeginExport("RoundTripModel", parts, path);
        yield return WaitForStep("GLB export");

        report.Check("GLB export reported success", stepOk, stepMessage);
        if (!stepOk) { glbExporter.OnFinished -= handler; report.EndFormat("GLB"); yield break; }
        report.Check("roundtrip_scene.glb exists and is not trivial", File.Exists(path) && new FileInfo(path).Length > 1024, File.Exists(path) ? SizeOf(path) : "file missing");
        yield return ReimportAndCompare(path, source, true);
        report.EndFormat("GLB");
    }

    // Reads a written scene back through TriLib and compares it against the source.
    IEnumerator ReimportAndCompare(string path, RoundTripFingerprint source, bool checkPartCount)
    {
        BeginStep();
        // The root is cleared so that a value from an earlier reimport cannot be compared by
        // mistake.
        reimportedRoot = null;

        AssetLoaderOptions options = AssetLoader.CreateDefaultLoaderOptions(true, true);
        options.AnimationType = AnimationType.None;
        options.GenerateColliders = false;
        options.AlphaMaterialMode = AlphaMaterialMode.Cutout;
        options.ReadEnabled = true;
        // MergeKeepsSourcePoints is set only for .fbx paths, compared without regard to case.
        options.MergeKeepsSourcePoints = path.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase);
        try
        {
            // The success callback records the root and ends the step; the error callback ends it
            // with the inner exception message, or "unknown error" when there is none.
            AssetLoader.LoadModelFromFile(path, null, delegate (AssetLoaderContext context) { reimportedRoot = context != null ? context.RootGameObject : null;
                    EndStep(reimportedRoot != null, reimportedRoot != null ? "root: " + reimportedRoot.name : "no root object came back"); }, null,
                delegate (IContextualizedError error) { string m = error != null && error.GetInnerException() != null ? error.GetInnerException().Message : "unknown error"; EndStep(false, m); }, null, options, null, false, null, false);
        }
        catch (Exception ex) { EndStep(false, ex.Message); }
        // A call that throws synchronously has already ended the step, so the wait returns at
        // once.
        yield return WaitForStep("reimport of " + Path.GetFileName(path));

        report.Check("reimport succeeded", stepOk, stepMessage);
        // On failure or timeout, nothing is compared beyond the failed reimport check.
        if (!stepOk || reimportedRoot == null) yield break;

        RoundTripFingerprint reimport = RoundTripFingerprint.FromHierarchy(Path.GetFileName(path) + " reimport", reimportedRoot);
        RoundTripCompare.Compare(report, source, reimport, checkPartCount);
        // The reimported root is destroyed after the comparison and the field is cleared for the
        // next format.
        Destroy(reimportedRoot);
        reimportedRoot = null;
        yield return null;
    }

    // ------------------------------------------------------------------------------------
    // step plumbing
    // ------------------------------------------------------------------------------------
    void BeginStep() { stepDone = false; stepOk = false; stepMessage = ""; }
    /// <summary>
    /// stepDone is set last, after the result and message it signals.
    /// </summary>
    void EndStep(bool ok, string message) { stepOk = ok; stepMessage = message; stepDone = true; }

    IEnumerator WaitForStep(string what)
    {
        float waited = 0f;
        // Unscaled time keeps the timeout counting even when Time.timeScale is 0; at 60 frames per
        // second, 60 seconds is about 3600 polls.
        while (!stepDone && waited < stepTimeoutSeconds) { waited += Time.unscaledDeltaTime; yield return null; }
        // On a timeout, the step is ended as a failure with a message saying it hung, so the
        // caller reports it like any other failure.
        if (!stepDone)
        {
            EndStep(false, what + " did not finish within " + stepTimeoutSeconds.ToString() +
                " seconds. It is hung, not slow - nothing else in the suite ran after it.");
        }
    }

    // ------------------------------------------------------------------------------------
    // output
    // ------------------------------------------------------------------------------------
    void WriteTranscript()
    {
        // The transcript overwrites any earlier report in the output folder; a write failure is
        // only logged as a warning.
        string file = Path.Combine(OutputFolder(), "roundtrip_report.txt");
        try { File.WriteAllText(file, report.Transcript()); Debug.Log("[RoundTrip] Transcript written to " + file); }
        catch (Exception ex) { Debug.LogWarning("[RoundTrip] Could not write the transcript: " + ex.Message); }
    }

    public static string SizeOf(string path)
    {
        // Any error while reading the length yields a placeholder string instead of throwing into
        // the report.
        try { long bytes = new FileInfo(path).Length; return bytes + " bytes"; } catch (Exception) { return "size unavailable"; }
    }

    void SetStatus(string text)
    {
        statusLine = text;
        // The status bar text carries a prefix, while statusLine keeps the bare text.
        if (statusBar != null) statusBar.SetStatus("Round trip test: " + text);
    }
}

/// <summary>One named part of a test model: mesh, placement, polygon sizes and texture.</summary>
public class RoundTripTestPart
{
    /// <summary>
    /// Plain data holder with public fields; Make fills every field in one call and returns a new
    /// instance.
    /// </summary>
    public string name = "Part";
    public Mesh mesh;
    public Matrix4x4 matrix = Matrix4x4.identity;
    public int[] polygonSizes;
    public Texture2D texture;

    public static RoundTripTestPart Make(string name, Mesh mesh, Matrix4x4 matrix, int[] polygonSizes, Texture2D texture)
    {
        return new RoundTripTestPart { name = name, mesh = mesh, matrix = matrix, polygonSizes = polygonSizes, texture = texture };
    }
}
