// The project's loader of the Multiverse reference mesh: a second model loaded beside the painted one, held under this object.
using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>
/// Opens a model file as the reference: OBJ through FastObjImporter with the app's axis
/// conversion, every other format through TriLib. The loaded root becomes the only child of
/// this object, so anything that walks this object (the correspondence baker) sees just the
/// reference. Loading a new one replaces the old.
/// </summary>
public class ReferenceMeshLoader : MonoBehaviour
{
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    /// <summary>The loaded reference's root, or null.</summary>
    public GameObject reference;
    public string referencePath = "";
    public string lastProblem = "";

    /// <summary>Raised after a reference is loaded or cleared.</summary>
    public event Action OnReferenceChanged;

    public bool HasReference()
    {
        return reference != null;
    }

    public void OpenFileDialog()
    {
        string[] exts = ModelFileExtensions.All;
        ExtensionFilter[] filters = { new ExtensionFilter("3D models", exts), new ExtensionFilter("All Files", "*") };
        string start = string.IsNullOrEmpty(referencePath) ? "" : Path.GetDirectoryName(referencePath);
        FilePicker.Open("Reference mesh", start, filters, false, delegate (List<string> paths)
        {
            if (paths != null && paths.Count > 0) Load(paths[0]);
        });
    }

    public void Load(string path)
    {
        lastProblem = "";
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Fail("file not found: " + path);
            return;
        }
        if (path.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
        {
            FastObjImporter.AxisConversion axis = modelImporter != null ? modelImporter.fastObjAxisConversion : FastObjImporter.AxisConversion.YZ_OPENGL_TO_UNITY;
            GameObject go = null;
            try { go = FastObjImporter.Load(path, null, false, axis, true); }
            catch (Exception e) { Fail(e.Message); return; }
            if (go == null) Fail("the OBJ reader returned nothing");
            else Attach(go, path);
            return;
        }
        AssetLoaderOptions options = AssetLoader.CreateDefaultLoaderOptions(true, true);
        options.GenerateColliders = false;
        try
        {
            AssetLoader.LoadModelFromFile(path, null,
                delegate (AssetLoaderContext context)
                {
                    GameObject root = context != null ? context.RootGameObject : null;
                    if (root == null) Fail("no model came back");
                    else Attach(root, path);
                }, null,
                delegate (IContextualizedError error)
                {
                    Exception inner = error != null ? error.GetInnerException() : null;
                    Fail(inner != null ? inner.Message : "unknown error");
                }, null, options, null, false, null, false);
        }
        catch (Exception e)
        {
            Fail(e.Message);
        }
    }

    void Attach(GameObject root, string path)
    {
        Clear(false);
        root.transform.SetParent(transform, false);
        reference = root;
        referencePath = path;
        Say("Reference mesh loaded: " + Path.GetFileName(path));
        if (OnReferenceChanged != null) OnReferenceChanged();
    }

    public void Clear()
    {
        Clear(true);
    }

    void Clear(bool notify)
    {
        if (reference == null) return;
        Destroy(reference);
        reference = null;
        referencePath = "";
        if (notify && OnReferenceChanged != null) OnReferenceChanged();
    }

    void Fail(string why)
    {
        lastProblem = why;
        Say("Reference mesh could not be loaded: " + why);
    }

    void Say(string message)
    {
        Debug.Log("[ReferenceMesh] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
