using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Writes the retopo cage out as OBJ (positions + faces) or FBX (quads preserved).
/// </summary>
public class RetopoExporter : MonoBehaviour
{
    public RetopoToolController retopoTool;
    public RetopoMeshBuilder builder;
    public StatusBarController statusBar;

    /// <summary>
    /// Scene exporter used for FBX output. Looked up in the scene when not assigned.
    /// </summary>
    public FbxSceneExporter fbxExporter;
    /// <summary>
    /// Set after the first scene search so a build without an FBX exporter does not search again on
    /// every CanExportFbx or ExportFbx call.
    /// </summary>
    private bool fbxSearched;

    /// <summary>A cage with no faces is not something worth exporting.</summary>
    public bool HasMesh
    {
        get
        {
            // Falls back to the tool's builder when none is assigned, so the property works with
            // only retopoTool wired up.
            RetopoMeshBuilder b = ResolveBuilder();
            return b != null && b.FaceCount > 0;
        }
    }

    /// <summary>
    /// Writes the cage out as OBJ through RetopoObjWriter.
    /// </summary>
    public void ExportObj()
    {
        RetopoMeshBuilder b = ResolveBuilder();
        if (b == null || b.FaceCount == 0)
        {
            Report("Nothing to export yet - build at least one retopo face first.", true);
            return;
        }

        var item = NativeDialogs.SaveFilePanel("Export Retopo Mesh", "", defaultFileName, "obj");
        if (item == null || !item.HasData)
        {
            return; // user cancelled
        }

        // The dialog may hand back a name without the extension, so "obj" is appended when it is
        // missing.
        string path = SaveFileExtension.Ensure(item.Name, "obj");
        // The lift is baked in at export, from the same panel value the author
        // saw.
        float lift = retopoTool != null ? retopoTool.normalOffset : 0f;
        if (!RetopoObjWriter.Write(b, lift, path))
        {
            Report("Retopo export failed - " + RetopoObjWriter.LastError, true);
            return;
        }

        Report("Retopo exported: " + b.VertexCount + " points, " +
               RetopoObjWriter.LastTriangleCount + " tris, " +
               RetopoObjWriter.LastQuadCount + " quads. The lift (" +
               lift.ToString("0.000") + ") is baked into the file.", false);
    }

    /// <summary>Whether the FBX exporter is available in this build.</summary>
    public bool CanExportFbx
    {
        get { return ResolveFbxExporter() != null; }
    }

    /// <summary>
    /// Writes the cage out as FBX via the scene exporter, quads preserved as quad
    /// polygons. Saves through the export dialog and reports through the status bar,
    /// same pattern as ExportObj.
    /// </summary>
    public void ExportFbx()
    {
        RetopoMeshBuilder b = ResolveBuilder();
        if (b == null || b.FaceCount == 0)
        {
            Report("Nothing to export yet - build at least one retopo face first.", true);
            return;
        }
        FbxSceneExporter fbx = ResolveFbxExporter();
        if (fbx == null)
        {
            Report("FBX export is not available in this build - use Export Retopo as OBJ.", true);
            return;
        }
        // A second export would attach another OnFinished handler to an exporter that is still
        // busy, so it is refused instead of queued.
        if (fbx.isRunning)
        {
            Report("Another FBX export is still writing - try again when it finishes.", true);
            return;
        }

        var item = NativeDialogs.SaveFilePanel("Export Retopo Mesh", "", defaultFileName, "fbx");
        if (item == null || !item.HasData)
        {
            return; // user cancelled
        }

        string path = SaveFileExtension.Ensure(item.Name, "fbx");
        // Bake the lift here, at export, from the same panel value the author
        // saw in the viewport.
        float lift = retopoTool != null ? retopoTool.normalOffset : 0f;
        // The factory skips invalid faces itself and returns null only when none are left, which
        // is a different failure from an empty cage.
        Mesh mesh = RetopoFbxMeshFactory.Build(b, lift, fbxObjectName);
        if (mesh == null)
        {
            Report("Retopo export failed - the cage has no valid faces.", true);
            return;
        }
        // The factory counters are static and overwritten by the next Build, so they are copied
        // now for the asynchronous completion message.
        int quads = RetopoFbxMeshFactory.LastQuadCount;
        int tris = RetopoFbxMeshFactory.LastTriangleCount;
        int skipped = RetopoFbxMeshFactory.LastSkippedCount;
        int points = b.VertexCount;

        var parts = new List<FbxExportPart>();
        parts.Add(FbxExportPart.FromMesh(fbxObjectName, mesh, null));

        // Declared null first so the delegate can refer to itself and unsubscribe, leaving exactly
        // one handler per export.
        System.Action<bool, string> done = null;
        done = delegate (bool success, string message)
        {
            fbx.OnFinished -= done;
            // This method owns the mesh, and it must live until the exporter reports back, so it
            // is destroyed here and not after ExportParts returns.
            if (mesh != null) Object.Destroy(mesh);
            if (!success)
            {
                Report("Retopo FBX export failed - " + message, true);
                return;
            }
            string line = "Retopo exported as FBX: " + points + " points, " +
                          tris + " tris, " + quads +
                          " quads. The lift (" + lift.ToString("0.000") +
                          ") is baked into the file.";
            if (skipped > 0) line += " " + skipped + " invalid face(s) skipped.";
            Report(line, false);
        };
        // Subscribed before ExportParts in case the exporter finishes synchronously and raises
        // OnFinished during the call.
        fbx.OnFinished += done;

        // Save the exporter's settings and force a clean topology export: no
        // scene rig, no texture work, vertices merged.
        bool prevRig = fbx.exportSceneRig;
        bool prevTex = fbx.exportTextures;
        bool prevMerge = fbx.mergeVertices;
        fbx.exportSceneRig = false;
        fbx.exportTextures = false;
        fbx.mergeVertices = true;
        try
        {
            fbx.ExportParts(fbxObjectName, parts, path);
        }
        finally
        {
            // Restored as soon as ExportParts returns or throws, so a retopo export never leaves
            // the exporter set up for topology output in later scene exports.
            fbx.exportSceneRig = prevRig;
            fbx.exportTextures = prevTex;
            fbx.mergeVertices = prevMerge;
        }
    }

    // Object name inside the FBX.
    public string fbxObjectName = "RetopoMesh";

    /// <summary>
    /// Default filename shown in the save dialog, without extension.
    /// </summary>
    public string defaultFileName = "retopo";

    private FbxSceneExporter ResolveFbxExporter()
    {
        if (fbxExporter == null && !fbxSearched)
        {
            fbxSearched = true;
            // The true argument also finds an exporter on an inactive object.
            fbxExporter = FindObjectOfType<FbxSceneExporter>(true);
        }
        return fbxExporter;
    }

    private RetopoMeshBuilder ResolveBuilder()
    {
        if (builder != null) return builder;
        // The looked-up builder is cached, so later calls skip the tool.
        if (retopoTool != null) builder = retopoTool.builder;
        return builder;
    }

    private void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[RetopoExporter] " + message);
        else Debug.Log("[RetopoExporter] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
