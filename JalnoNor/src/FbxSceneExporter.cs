using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using JalnoNor.Export;
using TriLibExporter;
using TriLibExporter.Fbx.Writer;
using TriLibExporter.Mappers;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;

// drives the TriLibExporter FBX writer off a live GameObject.
// the call is asynchronous. the result arrives through OnFinished.

public class FbxSceneExporter : MonoBehaviour
{
    public bool embedTextures = true;
    public bool exportMaterials = true;
    public bool exportTextures = true;
    public bool mergeVertices = true;
    public bool compressData = true;
    public bool exportSkinning = true;
    public bool exportAnimationsWhenPresent = true;
    public bool exportAsAscii;

    // optional one-shot override for the root position / rotation / scale written to the file.
    // only used when overrideRootTransform is true. the flag is cleared at the start of each
    // export, otherwise the root keeps the position / rotation / scale a scene put on it.
    public bool overrideRootTransform;
    public Vector3 overrideRootPosition = Vector3.zero;
    public Quaternion overrideRootRotation = Quaternion.identity;
    public Vector3 overrideRootScale = Vector3.one;

    // optional: puts the surfaces back in their original UV order for the export and
    // reapplies the live UV remap afterwards.
    public UVChannelSwapper uvChannelSwapper;

    // drive the TriLibExporter animation export. also switched on for a single export when
    // exportAnimationsWhenPresent finds clips on the exported objects.
    public bool exportAnimations;

    // whether the last export carried animation data.
    public bool lastAnimationsExported;

    // how many animation clips were found on the exported objects (Animation states + Animator
    // runtime controller clips). zero clips means there is nothing to animate.
    public int lastClipCount;

    // export camera and light nodes. exportSceneRig switches both on as well.
    public bool exportCameras;
    public bool exportLights;

    // grafts the scene camera and lights onto the model for the export. cleared after each export.
    public bool exportSceneRig;
    public SceneRigCollector sceneRigCollector;
    public SceneRigGraft sceneRigGraft;
    public FbxExportMaterialSwap materialSwap;
    public FbxExportExtrasSwap extrasSwap;

    // write the original scene unit scale, time mode and frame rate captured for sourceFilePath,
    // or 1 unit = 1 cm for sources that record no unit system.
    public bool writeSourceUnits;

    public bool isRunning;

    // rough timing of the last export, in ms.
    public float lastSwapMs;
    public float lastQuadMs;
    public float lastReadMs;
    public float lastWriteMs;
    public float lastTotalMs;
    public int lastTimedParts;
    public int lastTimedSkinned;
    public int lastTimedVerts;
    public int lastTimedBones;
    public int lastTimedTextures;
    public int lastTimedMaxTexSide;
    Stopwatch exportClock;
    float writeStartMs;

    public string lastError;
    public string lastPath;
    public long lastFileSize;

    public string lastRigReport = "";
    public string textureExtension = "png";
    public string sourceFilePath = "";
    public bool omitIdentityRoot = true;
    public string lastSceneSettingsReport = "";
    public string lastMaterialReport = "";
    public bool logExport = true;
    public int exportTimeoutSeconds = 3600;

    // called with the name of each export stage ("prepare", "read", "write").
    public Action<string> onStage;

    /// how many Animation clips and Animator runtime controller clips sit on the exported
    /// objects. zero means there is nothing to animate and the animation export stays off.
    public static int CountClips(GameObject root)
    {
        if (root == null) return 0;
        int count = 0;
        var anims = root.GetComponentsInChildren<Animation>(true);
        for (int i = 0; i < anims.Length; i++)
        {
            if (anims[i] == null) continue;
            // Enumerating an Animation component yields its AnimationState entries, one per clip.
            foreach (AnimationState s in anims[i])
                if (s != null && s.clip != null) count++;
        }
        var animators = root.GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < animators.Length; i++)
        {
            RuntimeAnimatorController rac = animators[i] != null ? animators[i].runtimeAnimatorController : null;
            // Clips shared by several states are counted once per entry, so the count is an upper
            // bound.
            if (rac != null) count += rac.animationClips.Length;
        }
        return count;
    }

    // part / skinning / texture counts for the FbxExportTiming line. uses a HashSet for unique
    // textures so the same texture shared across materials is not counted twice.
    void CountForTiming(GameObject root)
    {
        lastTimedParts = 0;
        lastTimedSkinned = 0;
        lastTimedVerts = 0;
        lastTimedBones = 0;
        lastTimedTextures = 0;
        lastTimedMaxTexSide = 0;
        if (root == null) return;
        var seen = new HashSet<Texture>();
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];
            Mesh m = null;
            var smr = r as SkinnedMeshRenderer;
            // Skinned renderers count their bones; the same bone shared by two renderers is
            // counted twice.
            if (smr != null) { m = smr.sharedMesh; lastTimedSkinned++; if (smr.bones != null) lastTimedBones += smr.bones.Length; }
            else
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null) m = mf.sharedMesh;
            }
            if (m == null) continue;
            lastTimedParts++;
            lastTimedVerts += m.vertexCount;
            Material[] mats = r.sharedMaterials;
            for (int mi = 0; mi < mats.Length; mi++)
            {
                Material mat = mats[mi];
                if (mat == null) continue;
                int[] propIds = mat.GetTexturePropertyNameIDs();
                for (int pi = 0; pi < propIds.Length; pi++)
                {
                    Texture tex = mat.GetTexture(propIds[pi]);
                    if (tex == null || !seen.Add(tex)) continue;
                    lastTimedTextures++;
                    int side = Mathf.Max(tex.width, tex.height);
                    if (side > lastTimedMaxTexSide) lastTimedMaxTexSide = side;
                }
            }
        }
    }

    // prints the FbxExportTiming summary line. called from the writer's success and
    // failure callbacks.
    void LogTiming(string outcome)
    {
        if (exportClock == null) return;
        lastTotalMs = (float)exportClock.Elapsed.TotalMilliseconds;
        // writeStartMs stays 0 if ExportToFile threw before it was set, and then writeMs equals
        // totalMs.
        lastWriteMs = lastTotalMs - writeStartMs;
        Debug.Log(
            "[FbxExportTiming] " + outcome
            + " totalMs=" + lastTotalMs.ToString("F0")
            + " swapMs=" + lastSwapMs.ToString("F0")
            + " quadMs=" + lastQuadMs.ToString("F0")
            + " readMs=" + lastReadMs.ToString("F0")
            + " writeMs=" + lastWriteMs.ToString("F0")
            + " parts=" + lastTimedParts.ToString()
            + " skinned=" + lastTimedSkinned.ToString()
            + " verts=" + lastTimedVerts.ToString()
            + " bones=" + lastTimedBones.ToString()
            + " textures=" + lastTimedTextures.ToString()
            + " maxTexSide=" + lastTimedMaxTexSide.ToString()
            + " embed=" + embedTextures.ToString()
            + " compress=" + compressData.ToString()
            + " skinning=" + exportSkinning.ToString()
            + " animations=" + lastAnimationsExported.ToString()
            + " clips=" + lastClipCount.ToString()
            + " bytes=" + lastFileSize.ToString());
        // Cleared so a second callback for the same export cannot log the timing twice.
        exportClock = null;
    }

    public event Action<bool, string> OnFinished;

    /// write the export stage id to the listener. nothing here breaks the export.
    void Stage(string id)
    {
        if (onStage == null) return;
        try { onStage(id); }
        catch (Exception e) { Debug.LogException(e); }
    }

    /// builds the TriLibExporter options from the Inspector values.
    public AssetWriterOptions BuildOptions()
    {
        AssetWriterOptions opt = ScriptableObject.CreateInstance<AssetWriterOptions>();
        opt.ExportAsASCII = exportAsAscii;        // false (the default) gives the binary FBX
        opt.EmbedTextures = embedTextures;
        opt.ExportMaterials = exportMaterials;
        opt.ExportTextures = exportTextures;
        opt.MergeVertices = mergeVertices;
        opt.CompressData = compressData;
        opt.ExportSkinning = exportSkinning;
        opt.ExportAnimations = exportAnimations;
        // Turning on the scene rig forces camera and light export even when the individual flags
        // are off.
        opt.ExportCameras = exportCameras || exportSceneRig;
        opt.ExportLights = exportLights || exportSceneRig;
        opt.ExportInactiveGameObjects = true;
        opt.CloseStream = true;
        opt.Timeout = exportTimeoutSeconds;

        // JalnoNor's mapper goes first so it is tried before the stock mappers.
        opt.MaterialMappers = new ExporterMaterialMapper[]
        {
            ScriptableObject.CreateInstance<JalnoNorExporterMaterialMapper>(),
            ScriptableObject.CreateInstance<StandaloneExporterMaterialMapper>(),
            ScriptableObject.CreateInstance<AutodeskInteractiveExporterMaterialMapper>(),
            ScriptableObject.CreateInstance<URPExporterMaterialMapper>(),
            ScriptableObject.CreateInstance<HDRPExporterMaterialMapper>()
        };
        return opt;
    }

    /// export an existing in-scene hierarchy (root plus its children) to path.
    /// the call returns once the write has been handed to TriLibExporter.
    /// the outcome arrives through OnFinished with the path or the error message.
    public void ExportGameObject(GameObject root, string path)
    {
        // The flag is read and cleared before any early return, so a failed or rejected export
        // still consumes the one-shot override.
        bool applyTransform = overrideRootTransform;
        overrideRootTransform = false;

        lastError = null;
        lastPath = path;
        lastFileSize = 0;

        if (root == null)
        {
            Fail("No root GameObject to export.");
            return;
        }
        if (string.IsNullOrEmpty(path))
        {
            Fail("No output path given.");
            return;
        }

        AssetWriterOptions options;
        bool additionalTransform;
        Vector3 plainPosition;
        Quaternion plainRotation;
        Vector3 plainScale;
        float writerSetupMs;
        try
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }
        catch (Exception e)
        {
            Fail("Could not create the output folder: " + e.Message);
            return;
        }

        if (logExport)
        {
            Debug.Log("[FbxSceneExporter] Exporting '" + root.name + "' to " + path
                + " (binary=" + (!exportAsAscii).ToString() + ", embedTextures=" + embedTextures.ToString()
                + ", mergeVertices=" + mergeVertices.ToString() + ")");
        }

        isRunning = true;
        exportClock = Stopwatch.StartNew();
        lastSwapMs = 0f;
        lastQuadMs = 0f;
        lastReadMs = 0f;
        lastWriteMs = 0f;
        writeStartMs = 0f;
        Stage("prepare");

        // built early so the animation flag can be read off the options for diagnostics.
        options = BuildOptions();
        lastClipCount = CountClips(root);
        // An explicit exportAnimations is never turned off here; found clips can only switch
        // animation on for this export.
        if (!options.ExportAnimations && exportAnimationsWhenPresent && lastClipCount > 0)
            options.ExportAnimations = true;
        lastAnimationsExported = options.ExportAnimations;

        // put the surfaces back in their original UV order when the FBX should keep it.
        if (uvChannelSwapper != null && uvChannelSwapper.fbxKeepsOriginalUvOrder)
            uvChannelSwapper.RestoreOriginalOrderForExport(root);

        // swap in the export materials. the time taken is the swap line.
        ExportHelperStripper.Strip(root);
        lastMaterialReport = "Live materials written (painted-material swap not wired).";
        if (materialSwap != null && exportMaterials)
        {
            materialSwap.Apply(root);
            lastMaterialReport = materialSwap.lastReport;
        }
        if (extrasSwap != null && exportMaterials)
        {
            // Embedded textures are always written as PNG, so textureExtension applies only to
            // external texture files.
            extrasSwap.Apply(root, embedTextures, Path.GetDirectoryName(path), embedTextures ? "png" : textureExtension);
            if (extrasSwap.lastMaterials > 0) lastMaterialReport += "; " + extrasSwap.lastReport;
        }
        // The clock starts before the swaps, so swapMs also covers option building, clip counting
        // and the UV restore.
        lastSwapMs = (float)exportClock.Elapsed.TotalMilliseconds;
        // swap in the UDIM and quad meshes for the write. the time taken is the quad line.
        UdimFbxMeshSwap.Apply(root, materialSwap, materialSwap != null ? materialSwap.paintEngine : null);
        FbxQuadMeshSwap.Apply(root);
        lastQuadMs = (float)exportClock.Elapsed.TotalMilliseconds - lastSwapMs;

        CountForTiming(root);
        GraftSceneRig(root);

        // last-chance root transform override. normally the root keeps whatever position /
        // rotation / scale a scene put on it.
        additionalTransform = applyTransform;
        plainPosition = root.transform.localPosition;
        plainRotation = root.transform.localRotation;
        plainScale    = root.transform.localScale;
        if (additionalTransform)
        {
            root.transform.localPosition = overrideRootPosition;
            root.transform.localRotation = overrideRootRotation;
            root.transform.localScale    = overrideRootScale;
        }

        // the writer's scene settings are static, so they are set before the export starts.
        ApplyWriterSceneSettings();
        Stage("read");

        writerSetupMs = (float)exportClock.Elapsed.TotalMilliseconds;
        try
        {
            AssetWriter.ExportToFile(root, path, options,
                delegate (AssetWriterContext context)
                {
                    // Reset first so the static settings are cleared even if a later logging line
                    // throws.
                    FBXWriter.ResetSceneSettings();
                    if (logExport)
                    {
                        Debug.Log("[FbxSceneExporter] " + lastSceneSettingsReport + "; " + FBXWriter.LastRootReport);
                    }
                    isRunning = false;
                    try { lastFileSize = File.Exists(path) ? new FileInfo(path).Length : 0; }
                    catch (Exception) { lastFileSize = 0; }
                    if (logExport)
                    {
                        Debug.Log("[FbxSceneExporter] Wrote " + lastFileSize.ToString() + " bytes to " + path);
                    }
                    LogTiming("done");
                    if (OnFinished != null) OnFinished(true, path);
                },
                delegate (IContextualizedError error)
                {
                    FBXWriter.ResetSceneSettings();
                    isRunning = false;
                    string message = (error != null && error.GetInnerException() != null)
                        ? error.GetInnerException().Message : "Unknown TriLibExporter error.";
                    Fail(message);
                    LogTiming("failed");
                },
                true);
            // the part of the call that ran on this thread is the read line. the rest of the
            // write is on the write line.
            if (exportClock != null)
            {
                writeStartMs = (float)exportClock.Elapsed.TotalMilliseconds;
                lastReadMs = writeStartMs - writerSetupMs;
            }
            // Skipped when a callback already ran, so "write" is never reported after the export
            // ended.
            if (isRunning) Stage("write");
        }
        catch (Exception e)
        {
            FBXWriter.ResetSceneSettings();
            isRunning = false;
            Fail(e.Message);
        }
        finally
        {
            if (additionalTransform)
            {
                root.transform.localPosition = plainPosition;
                root.transform.localRotation = plainRotation;
                root.transform.localScale    = plainScale;
            }
            if (sceneRigGraft != null) sceneRigGraft.Remove();
            // exportSceneRig is one-shot, like the root transform override.
            exportSceneRig = false;
            // Restores run in reverse order of the swaps applied above.
            UdimFbxMeshSwap.RestoreMaterials();
            if (materialSwap != null) materialSwap.Restore();
            if (extrasSwap != null) extrasSwap.Restore();
            ExportHelperStripper.Restore();
            FbxQuadMeshSwap.Restore();
            UdimFbxMeshSwap.RestoreMeshes();

            // reapply the live UV remap.
            if (uvChannelSwapper != null) uvChannelSwapper.ReapplyAfterExport(root);
        }
    }

    void ApplyWriterSceneSettings()
    {
        // clear anything left over from an earlier export first.
        FBXWriter.ResetSceneSettings();

        // leave out an identity root node when asked to.
        FBXWriter.OmitIdentityRoot = omitIdentityRoot;

        // texture image extension used in texture file names. when embedding images they are
        // written as PNG.
        ExporterMaterialMapper.TextureExtensionOut = embedTextures ? "png" : textureExtension;

        // the app version is written as the creator version.
        if (!string.IsNullOrEmpty(Application.version)) FBXWriter.CreatorVersion = Application.version;

        // put the original scene scale, unit, time mode and frame rate into the file, from the
        // FbxSourceSceneSettings captured for the source file. only when the captured settings
        // are for this file.
        if (writeSourceUnits && FbxSourceSceneSettings.IsFor(sourceFilePath))
        {
            FBXWriter.SetSourceUnits(FbxSourceSceneSettings.unitScaleFactor);
            FBXWriter.TimeModeOut = FbxSourceSceneSettings.timeMode;
            FBXWriter.CustomFrameRateOut = FbxSourceSceneSettings.customFrameRate;
            lastSceneSettingsReport = "source scene settings: " + FbxSourceSceneSettings.Describe();
        }
        else if (writeSourceUnits && UnitlessSource(sourceFilePath))
        {
            // An OBJ, STL or PLY has no unit system. Pin the scene to 1 plain unit = 1 cm and
            // leave the numbers alone.
            FBXWriter.UnitScaleFactorOut = 1.0;
            FBXWriter.ScaleFactor = 1.0;
            lastSceneSettingsReport = "unitless source (" + Path.GetExtension(sourceFilePath)
                + "): source numbers kept, 1 unit = 1 cm, 60 fps";
        }
        else
        {
            // no original settings for this file. fall back to the stock defaults.
            lastSceneSettingsReport = "stock scene settings: cm, 60 fps"
                + (writeSourceUnits ? " (no FBX settings captured for this model)" : " (original scale off)");
        }
    }

    // formats that record no unit system at all, the numbers are bare geometry coordinates.
    public static bool UnitlessSource(string file)
    {
        if (string.IsNullOrEmpty(file)) return false;
        string ext = Path.GetExtension(file).ToLowerInvariant();
        return ext == ".obj" || ext == ".stl" || ext == ".ply";
    }

    public void GraftSceneRig(GameObject root)
    {
        lastRigReport = "";
        if (!exportSceneRig) return;
        if (sceneRigCollector == null || sceneRigGraft == null)
        {
            lastRigReport = "The camera and lights could not be written - that part of the exporter is not wired in this build.";
            Debug.LogWarning("[FbxSceneExporter] exportSceneRig is on but sceneRigCollector or sceneRigGraft is null. "
                + "No camera or light was written.");
            return;
        }

        Camera cam = sceneRigCollector.SceneCamera();
        List<Light> lights = sceneRigCollector.Lights();
        sceneRigGraft.Graft(root.transform, cam, lights);
        lastRigReport = sceneRigCollector.Describe(cam, lights);
        if (logExport)
        {
            Debug.Log("[FbxSceneExporter] Scene rig: "
                + sceneRigGraft.lastCameraCount.ToString() + " camera, "
                + sceneRigGraft.lastLightCount.ToString() + " light(s).");
        }
    }

    /// export a list of parts as one model. each part becomes a child GameObject
    /// carrying its own mesh, its own material and its own transform.
    /// a part with no material gets a plain fallback material so it still renders.
    public void ExportParts(string rootName, List<FbxExportPart> parts, string path)
    {
        if (parts == null || parts.Count == 0)
        {
            Fail("No parts to export.");
            return;
        }

        var ownedMeshes = new List<Mesh>();
        var ownedMaterials = new List<Material>();
        GameObject root = BuildTempRoot(rootName, parts, ownedMeshes, ownedMaterials);

        // the temp geometry has to outlive the async writer, so it is only destroyed once
        // the FBX has been written or the export has failed.
        Action<bool, string> cleanup = null;
        // The handler removes itself first so it runs once, even if OnFinished fires again for a
        // later export.
        cleanup = delegate (bool success, string message)
        {
            OnFinished -= cleanup;
            DestroyTempRoot(root, ownedMeshes, ownedMaterials);
        };
        OnFinished += cleanup;

        // If ExportGameObject fails synchronously, Fail raises OnFinished at once and the temp
        // root is destroyed before this call returns.
        ExportGameObject(root, path);
    }

    public GameObject BuildTempRoot(string rootName, List<FbxExportPart> parts, List<Mesh> ownedMeshes, List<Material> ownedMaterials)
    {
        var root = new GameObject(string.IsNullOrEmpty(rootName) ? "ExportRoot" : rootName);
        root.hideFlags = HideFlags.DontSave;
        // Kept inactive so the temp parts never render or run in the live scene; the writer still
        // sees them through ExportInactiveGameObjects.
        root.SetActive(false);

        for (int i = 0; i < parts.Count; i++)
        {
            FbxExportPart part = parts[i];
            if (part == null || part.mesh == null) continue;

            Mesh mesh = part.mesh;
            // Only multi-submesh meshes are split; a single-submesh mesh is used as is and is
            // never added to ownedMeshes, so it is not destroyed on cleanup.
            if (part.submeshIndex >= 0 && mesh.subMeshCount > 1)
            {
                Mesh sub = FbxSubmeshExtractor.Extract(mesh, part.submeshIndex);
                // An out-of-range submeshIndex makes Extract return null, and the part then falls
                // back to the whole source mesh.
                if (sub != null)
                {
                    mesh = sub;
                    if (ownedMeshes != null) ownedMeshes.Add(sub);
                }
            }

            var go = new GameObject(string.IsNullOrEmpty(part.name) ? "Part" + i : part.name);
            go.hideFlags = HideFlags.DontSave;
            go.transform.SetParent(root.transform, false);

            // Column 3 holds the translation; rotation and lossyScale are taken from the same
            // matrix, so shear in the matrix is lost.
            Matrix4x4 m = part.localMatrix;
            go.transform.localPosition = m.GetColumn(3);
            go.transform.localRotation = m.rotation;
            go.transform.localScale = m.lossyScale;

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;

            var mr = go.AddComponent<MeshRenderer>();
            Material mat = part.material;
            if (mat == null)
            {
                mat = FbxSceneExporter.CreateFallbackMaterial(go.name);
                if (ownedMaterials != null) ownedMaterials.Add(mat);
            }
            // Every submesh gets the same material so the renderer's material count matches the
            // mesh.
            int subCount = mesh.subMeshCount;
            var mats = new Material[subCount];
            for (int s = 0; s < subCount; s++) mats[s] = mat;
            mr.sharedMaterials = mats;
        }

        return root;
    }
    public void DestroyTempRoot(GameObject root, List<Mesh> ownedMeshes, List<Material> ownedMaterials)
    {
        if (ownedMeshes != null)
        {
            for (int i = 0; i < ownedMeshes.Count; i++)
                if (ownedMeshes[i] != null) Object.Destroy(ownedMeshes[i]);
            ownedMeshes.Clear();
        }
        if (ownedMaterials != null)
        {
            for (int i = 0; i < ownedMaterials.Count; i++)
                if (ownedMaterials[i] != null) Object.Destroy(ownedMaterials[i]);
            ownedMaterials.Clear();
        }
        if (root != null) Object.Destroy(root);
    }

    public static Material CreateFallbackMaterial(string name)
    {
        // tries URP Lit first, then the built-in shaders.
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) shader = Shader.Find("Standard");
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        // If none of the four shaders is found, shader is null and Material creation fails.
        return new Material(shader) { name = name + "_mat" };
    }

    void Fail(string message)
    {
        lastError = message;
        Debug.LogError("[FbxSceneExporter] " + message);
        if (OnFinished != null) OnFinished(false, message);
    }
}
