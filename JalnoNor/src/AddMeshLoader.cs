/*
 * Reads one mesh file from disk into a new GameObject root and returns it through a callback,
 * switching on the lower-cased extension. The project's own readers run synchronously inside Load.
 * Any other extension goes to TriLib, where the callback is parked in pending and isLoading stays
 * set until CompleteTriLib runs. Both paths run Prepare on the new root and then Finish, which
 * deactivates the root or records lastError. Reader settings come from the ModelImporter found by
 * Mi, with fixed defaults when there is none.
 */
using System;
using System.IO;
using UnityEngine;
using TriLibCore;
using TriLibCore.General;
using TriLibCore.Mappers;

// Loads ONE mesh file as a new, SEPARATE root beside the model already on the
// stage — it never replaces AppManager.modelImporter.currentModel.
//
// OBJ, LWO, BLEND, LXO, 3DM, DXF and USD/USDZ go through the project's own
// readers; every other format goes through TriLib. Either way the root is
// prepared for painting and handed back inactive.
public class AddMeshLoader : MonoBehaviour
{
    /// <summary>
    /// Optional; Mi falls back to appManager.modelImporter when this is unassigned.
    /// </summary>
    public ModelImporter modelImporter;
    public AppManager appManager;
    public bool isLoading;
    public string loadingPath = "";

    // Last failure, so a failed load can say why.
    public string lastError = "";

    /// <summary>
    /// Built on the first TriLib load and reused afterwards, so anything set on it during one load
    /// carries over to the next.
    /// </summary>
    AssetLoaderOptions options;
    /// <summary>
    /// The caller's callback while TriLib runs; CompleteTriLib takes it and clears it.
    /// </summary>
    Action<GameObject, string> pending;

    // Loads one mesh file. done is called exactly once, with the imported
    // root GameObject, or null and a reason.
    public void Load(string path, Action<GameObject, string> done)
    {
        // With no callback there is nobody to report to, so nothing is loaded and lastError is
        // left as it was.
        if (done == null)
        {
            return;
        }
        // Only the TriLib path sets isLoading, so this only rejects a call made while an
        // asynchronous load is in flight.
        if (isLoading)
        {
            done(null, "Another mesh is still loading.");
            return;
        }
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            done(null, "That file does not exist: " + path);
            return;
        }
        // A format that cannot be read is rejected up front with a message.
        if (ReallusionFormatGuard.IsReallusionFile(path))
        {
            done(null, ReallusionFormatGuard.MessageFor(path));
            return;
        }
        // The early rejections above report through done without writing lastError; only Finish
        // sets it.
        lastError = "";

        // For example, "Chair.OBJ" gives ".obj", so the branches below match whatever the case of
        // the extension.
        string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
        try
        {
            GameObject imported = null;
            string impErr = null;
            if (ext == ".obj")
            {
                // With no ModelImporter, the OBJ reader gets no material, Y-up conversion and
                // texture import on, because the texture test is "Mi() == null ||".
                imported = FastObjImporter.Load(path,
                    Mi() != null ? Mi().fastObjMaterial : null,
                    false,
                    Mi() != null
                        ? Mi().fastObjAxisConversion
                        : FastObjImporter.AxisConversion.YUp,
                    Mi() == null || Mi().importFastObjTextures);
                // This reader has no error output, so a null result gets its own message.
                if (imported == null)
                {
                    impErr = "The OBJ reader returned nothing.";
                }
            }
            else if (ext == ".lwo")
            {
                // LightWave.
                imported = LwoImporter.Load(path,
                    Mi() == null || Mi().importLwoTextures,
                    Mi() != null && Mi().lwoFlipV,
                    Mi() != null && Mi().lwoFlipWinding,
                    out impErr);
            }
            else if (ext == ".blend")
            {
                // Blender files, read without Blender.
                BlendDocument blend;
                // The BlendDocument out value is not used here.
                imported = BlendImporter.Load(path,
                    Mi() == null || Mi().importBlendTextures,
                    null, out blend, out impErr);
                if (imported == null && string.IsNullOrEmpty(impErr))
                {
                    impErr = "The .blend reader returned nothing.";
                }
            }
            else if (ext == ".lxo")
            {
                imported = LxoImporter.Load(path,
                    Mi() == null || Mi().importLxoTextures,
                    out impErr);
            }
            else if (ext == ".3dm")
            {
                // Rhino.
                imported = RhinoImporter.Load(path, out impErr);
            }
            else if (ext == ".dxf")
            {
                imported = DxfImporter.Load(path, out impErr);
            }
            else if (UsdzUnpacker.IsUsdz(path))
            {
                // The archive is unpacked first, then its root is loaded as USD.
                string extracted;
                // The USDZ test comes before the plain .usd/.usda/.usdc test. The unpacker is
                // looked up on the importer's GameObject, or on this one when there is no
                // importer.
                var unpacker = UsdzUnpacker.Get(
                    Mi() != null ? Mi().gameObject : gameObject);
                if (unpacker == null || !unpacker.Unpack(path, out extracted,
                    out impErr))
                {
                    if (string.IsNullOrEmpty(impErr))
                    {
                        impErr = "USDZ unpacker missing.";
                    }
                }
                else if (!CWUSDBridge.TryLoad(extracted,
                    Mi() != null ? Mi().fastObjMaterial : null,
                    out imported, out impErr))
                {
                    // Any out value from a failed bridge load is dropped, so the null check below
                    // treats the load as failed.
                    imported = null;
                }
            }
            else if (ext == ".usd" || ext == ".usda" || ext == ".usdc")
            {
                if (!CWUSDBridge.TryLoad(path,
                    Mi() != null ? Mi().fastObjMaterial : null,
                    out imported, out impErr))
                {
                    // Same as for USDZ: a failed TryLoad never counts as a model.
                    imported = null;
                }
            }
            else
            {
                // Load returns before done is called; TriLib reports later through CompleteTriLib.
                LoadWithTriLib(path, done);
                return;
            }

            if (imported == null)
            {
                Finish(null,
                    string.IsNullOrEmpty(impErr) ? "The file could not be read."
                                                 : impErr,
                    done);
                return;
            }
            // Prepare runs before Finish, so the caller receives a root that has already been
            // cleaned up.
            Prepare(imported, path);
            Finish(imported, null, done);
        }
        catch (Exception e)
        {
            Debug.LogError("[AddMeshLoader] " + path + ": " + e);
            // Exceptions from any reader or from Prepare end up here and reach done as the
            // exception's message.
            Finish(null, e.Message, done);
        }
    }

    void LoadWithTriLib(string path, Action<GameObject, string> done)
    {
        if (options == null)
        {
            options = BuildOptions();
        }
        // Compare the extension regardless of case.
        options.MergeKeepsSourcePoints = path.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase);
        // A mapper is only written when one exists. Since options is reused, a mapper set on an
        // earlier load stays in place otherwise.
        if (Mi() != null && Mi().textureMapper != null)
        {
            options.TextureMappers = new TextureMapper[] { Mi().textureMapper };
        }

        // These are set before LoadModelFromFile so that CompleteTriLib finds the callback
        // whichever completion fires.
        isLoading = true;
        loadingPath = path;
        pending = done;
        Debug.Log("[AddMeshLoader] Loading (TriLib): " + path);

        AssetLoader.LoadModelFromFile(path,
            null,
            delegate (AssetLoaderContext context)
            {
                // A null context is treated the same as a missing root.
                GameObject root = context != null ? context.RootGameObject : null;
                string err = null;
                try
                {
                    if (root == null)
                    {
                        err = "TriLib returned no model.";
                    }
                    else
                    {
                        // The captured slot-name object is destroyed as soon as Capture returns.
                        ImportedMaterialSlotNames slotNames =
                            ImportedMaterialNameCapture.Capture(context, root,
                                path, true, false);
                        if (slotNames != null)
                        {
                            UnityEngine.Object.Destroy(slotNames);
                        }
                        if (path.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only FBX roots get this pass, matching MergeKeepsSourcePoints being
                            // set only for ".fbx".
                            FbxSourcePolygonAttacher.Attach(root);
                        }
                        Prepare(root, path);
                    }
                }
                catch (Exception e)
                {
                    // Never lose the loaded model over a cleanup step.
                    Debug.LogError("[AddMeshLoader] prepare failed (mesh kept): " + e);
                }
                // Outside the try: an exception thrown by Finish must not
                // re-enter this completion and run it twice.
                CompleteTriLib(root, err);
            },
            null,
            delegate (IContextualizedError error)
            {
                Exception inner = error == null ? null : error.GetInnerException();
                // With no inner exception, the generic message is passed on and logged.
                string err = inner == null ? "Unknown import error." : inner.Message;
                Debug.LogError("[AddMeshLoader] Error importing " + path + ": " +
                    (inner == null ? err : inner.ToString()));
                CompleteTriLib(null, err);
            },
            null,
            options);
    }

    void CompleteTriLib(GameObject root, string err)
    {
        // The callback is taken and cleared before it is invoked, so a second completion finds
        // nothing pending.
        Action<GameObject, string> cb = pending;
        pending = null;
        isLoading = false;
        loadingPath = "";

        // When no callback is waiting, the root is destroyed so that it is not left behind in the
        // scene.
        if (cb == null)
        {
            // Nobody is waiting for the model: do not leak it.
            if (root != null)
            {
                Destroy(root);
            }
            return;
        }
        try
        {
            // A throwing callback is logged here instead of propagating back into the TriLib
            // completion.
            Finish(root, err, cb);
        }
        catch (Exception e)
        {
            Debug.LogError("[AddMeshLoader] callback threw: " + e);
        }
    }

    AssetLoaderOptions BuildOptions()
    {
        // Meshes, textures and materials are imported; colliders and recursive texture search are
        // off.
        AssetLoaderOptions o = AssetLoader.CreateDefaultLoaderOptions(true, true);
        o.ImportMeshes = true;
        o.ImportTextures = true;
        o.ImportMaterials = true;
        o.LoadDisplacementTextures = true;
        // Transparent materials are imported as alpha cutout.
        o.AlphaMaterialMode = AlphaMaterialMode.Cutout;
        o.SearchTexturesRecursively = false;
        o.GenerateColliders = false;
        o.ConvexColliders = false;
        // Keeps the imported mesh data readable on the CPU.
        o.ReadEnabled = true;
        // No animations are built for an added mesh.
        o.AnimationType = AnimationType.None;
        return o;
    }

    void Finish(GameObject root, string err, Action<GameObject, string> done)
    {
        // An empty or null reason becomes the generic message, which is then stored in lastError
        // and passed on.
        if (root == null)
        {
            lastError = string.IsNullOrEmpty(err) ? "The file could not be read." : err;
            done(null, lastError);
            return;
        }
        // The root is handed over inactive.
        root.SetActive(false);
        done(root, null);
    }

    // The import clean-up the app applies to a loaded model: animation off,
    // extra LODs collapsed, then each of the app's model helpers in turn.
    public void Prepare(GameObject root, string path)
    {
        if (root == null)
        {
            return;
        }
        // For example, "C:/models/Chair.fbx" gives "Chair"; an empty file name gives "Added Mesh".
        root.name = SafeName(path);
        // Keep the component and only clear 'playAutomatically', so clips
        // shipped with the file do not play on the stage.
        Animation clips = root.GetComponentInChildren<Animation>(true);
        // GetComponentInChildren returns only the first Animation it finds, inactive objects
        // included; any others are left as they are.
        if (clips != null)
        {
            clips.playAutomatically = false;
            clips.Stop();
        }
        // Likewise, only the first Animator found is disabled.
        Animator animator = root.GetComponentInChildren<Animator>(true);
        if (animator != null)
        {
            animator.enabled = false;
        }
        // LODs are collapsed and skinned defaults applied before the AppManager helpers, so the
        // helpers only see the renderers that stay drawn.
        CollapseLods(root);
        SkinnedRendererDefaults.Apply(root);

        AppManager a = appManager;
        // Without an AppManager the root gets only the name, animation, LOD and skinned-renderer
        // steps.
        if (a == null)
        {
            return;
        }
        // The helpers run in the order written; any that is unassigned is skipped.
        if (a.degenerateTriangleStripper != null)
        {
            a.degenerateTriangleStripper.ProcessModel(root);
        }
        if (a.meshNormalFixer != null)
        {
            a.meshNormalFixer.ProcessModel(root);
        }
        if (a.placeholderTextureStripper != null)
        {
            a.placeholderTextureStripper.ProcessModel(root);
        }
        if (a.materialSmoothnessReset != null)
        {
            a.materialSmoothnessReset.ProcessModel(root);
        }
        if (a.meshBaseColorReset != null)
        {
            a.meshBaseColorReset.ProcessModel(root);
        }
        if (a.importedAlphaTemplateReset != null)
        {
            a.importedAlphaTemplateReset.ProcessModel(root);
        }
        if (a.specialMaterialCleanup != null)
        {
            a.specialMaterialCleanup.ProcessModel(root);
        }
    }

    // Keeps each LODGroup's LOD 0 drawn: renderers of the other LODs that LOD 0
    // does not also list are deactivated, and the LODGroup component is
    // destroyed so it can never re-evaluate over the survivors.
    static void CollapseLods(GameObject root)
    {
        // Inactive children are searched as well, so LODGroups on disabled objects are collapsed
        // too.
        LODGroup[] groups = root.GetComponentsInChildren<LODGroup>(true);
        for (int g = 0; g < groups.Length; g++)
        {
            LOD[] lods = groups[g].GetLODs();
            // Starting at 1 leaves every LOD 0 renderer untouched.
            for (int l = 1; l < lods.Length; l++)
            {
                Renderer[] rs = lods[l].renderers;
                if (rs == null)
                {
                    continue;
                }
                for (int r = 0; r < rs.Length; r++)
                {
                    if (rs[r] == null)
                    {
                        continue;
                    }
                    bool owned = false;
                    // Linear scan of LOD 0. For example, with LOD 0 = [A, B] and LOD 1 = [B, C], C
                    // is deactivated and B stays, because B is also in LOD 0.
                    if (lods.Length > 0 && lods[0].renderers != null)
                    {
                        for (int o = 0; o < lods[0].renderers.Length; o++)
                        {
                            if (lods[0].renderers[o] == rs[r])
                            {
                                owned = true;
                                break;
                            }
                        }
                    }
                    if (!owned)
                    {
                        // The whole GameObject of the renderer is deactivated, not just the
                        // renderer component.
                        rs[r].gameObject.SetActive(false);
                    }
                }
            }
            // Unity's Destroy takes effect at the end of the frame, after the renderers have been
            // sorted out.
            UnityEngine.Object.Destroy(groups[g]);
        }
    }

    public static string SafeName(string path)
    {
        string n = string.IsNullOrEmpty(path) ? "" : Path.GetFileNameWithoutExtension(path);
        return string.IsNullOrEmpty(n) ? "Added Mesh" : n;
    }

    ModelImporter Mi()
    {
        // The explicit field takes priority over AppManager's importer; null means no importer
        // settings are available.
        if (modelImporter != null) return modelImporter;
        if (appManager != null) return appManager.modelImporter;
        return null;
    }
}
