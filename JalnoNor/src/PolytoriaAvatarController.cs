using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XDPaint;
using XDPaint.Core.Layers;

/// <summary>
/// Orchestrator for loading a Polytoria avatar body. The body model is loaded through the
/// AppManager, SubmeshVisibilityController.SetLocked hides the head from painting, and
/// LayerManager.AddLayerWithTexture stacks the template image on top as a guide layer.
/// </summary>
public class PolytoriaAvatarController : MonoBehaviour
{
    /// <summary>
    /// Scene references are wired in the inspector. Only catalog and exporter are looked up at run
    /// time, by ResolveCatalog.
    /// </summary>
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;
    public PolytoriaBodyCatalog catalog;
    public PolytoriaClothingExporter exporter;
    public PolytoriaTool tool;

    // The body variant the loaded avatar is using; -1 when the avatar was restored from a project
    // (the project records the file path, not which template the model was made from).
    public int bodyIndex;

    public bool selectToolOnReady = true;
    public bool carryPaintOnSwitch = true;
    public string carriedLayerName = "Carried Over";

    // Remembers the chosen body between sessions.
    public const string BodyPrefKey = "smp.polytoria.body";

    // Paint grabbed off the current body just before a switch, waiting for the next avatar to
    // finish loading. Null when there is nothing to carry (fresh start, switching before the
    // first body exists, or carrying turned off).
    Texture2D pendingCarryClothing;
    Texture2D pendingCarryFace;

    public string assetSubFolder = "Polytoria";
    public string avatarFileName = "Pauly-DS-yCzTt.glb";
    public string templateFileName = "template.png";

    public bool lockHead = true;
    public bool addGuideLayer = true;
    public string guideLayerName = "Template Guide";
    public string paintLayerName = "Paint";

    // The Polytoria uploads are 1024x1024. Forcing the paint resolution keeps exports 1:1 with the
    // template.
    public int forcedResolution = 1024;

    /// <summary>True once the avatar is loaded and the template layers are in place.</summary>
    public bool avatarLoaded;

    // Set only by our own OpenBody() call so the engine's PaintReady event (which also fires
    // for manual models and project restores) cannot trigger the template setup on them.
    bool pendingSetup;

    /// <summary>
    /// Subscribes in Start and unsubscribes in OnDestroy with the same handlers, so a destroyed
    /// controller never receives engine events.
    /// </summary>
    void Start()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
    }

    /// <summary>Starter dialog entry point: opens the last-picked body, or the first one.</summary>
    public void OpenAvatar()
    {
        ResolveCatalog();
        // The saved pick can be out of range if the catalog shrank, so it falls back to the first
        // body.
        int pick = PlayerPrefs.GetInt(BodyPrefKey, 0);
        if (catalog == null || pick < 0 || pick >= catalog.Count)
            pick = 0;
        // A fresh open never carries paint, so anything still pending from an earlier switch is
        // released here.
        DropCarry();
        OpenBody(pick);
    }

    /// <summary>
    /// Which template the current avatar was built from, or "restored project" when the model
    /// came back from a project file (the project records the file path, not the body choice).
    /// </summary>
    public string CurrentBodyName()
    {
        if (bodyIndex < 0)
            return "restored project";
        ResolveCatalog();
        return catalog != null ? catalog.NameOf(bodyIndex) : "Pauly";
    }

    /// <summary>
    /// Loads a different body template. The paint the user has produced so far is captured as
    /// a layer texture first and rides over to the new mesh when it is ready, so a body change
    /// is not destructive.
    /// </summary>
    public void SwitchBody(int index)
    {
        ResolveCatalog();
        // Out-of-range indices are ignored here rather than clamped, unlike OpenBody.
        if (catalog == null || index < 0 || index >= catalog.Count)
            return;
        // Reselecting the loaded body would reload it and lose nothing new, so it is skipped.
        if (avatarLoaded && index == bodyIndex)
            return;
        // Releases any older pending capture before grabbing a new one, so only one pair of carry
        // textures is ever held.
        DropCarry();
        if (avatarLoaded && carryPaintOnSwitch && exporter != null)
        {
            // Captured before OpenBody because loading replaces the model these canvases are read
            // from. The face is taken without the base layer.
            pendingCarryClothing = exporter.BuildClothingCanvas();
            pendingCarryFace = exporter.BuildFaceTexture(false);
        }
        OpenBody(index);
    }

    /// <summary>
    /// Resolves a template part to the positional submesh index the rest of the app works with.
    /// The painted object's node name is tried first; the submesh display name is the fallback.
    /// </summary>
    public int GetPartSubmeshIndex(PolytoriaTemplateMap.Part part)
    {
        if (paintEngine == null)
            return -1;
        int count = paintEngine.GetSubmeshCount();
        // First pass: the painted object's node name, which counts only when no other node maps to
        // the same part.
        for (int i = 0; i < count; i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            GameObject target = pm == null ? null : (pm.ObjectForPainting != null ? pm.ObjectForPainting : pm.gameObject);
            // A node name counts only when it is the single node that maps to this part.
            if (target != null && PolytoriaTemplateMap.PartForSubmeshName(target.name)
                    == part && UniqueNodePart(count, target.name))
                return i;
        }

        // Second pass: the submesh display name. The first match wins, even if several names map
        // to the part.
        for (int i = 0; i < count; i++)
        {
            if (PolytoriaTemplateMap.PartForSubmeshName(paintEngine.GetSubmeshDisplayName(i))
                == part)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Counts how many painted objects' node names map to the same part as nodeName; true only for
    /// exactly one.
    /// </summary>
    bool UniqueNodePart(int count, string nodeName)
    {
        PolytoriaTemplateMap.Part p = PolytoriaTemplateMap.PartForSubmeshName(nodeName);
        int hits = 0;
        for (int i = 0; i < count; i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            GameObject target = pm == null ? null : (pm.ObjectForPainting != null ? pm.ObjectForPainting : pm.gameObject);
            if (target != null && PolytoriaTemplateMap.PartForSubmeshName(target.name) == p)
                hits++;
        }
        return hits == 1;
    }

    public bool IsPolytoriaAvatarLoaded()
    {
        return avatarLoaded;
    }

    /// <summary>True while a freshly requested body has not finished loading yet.</summary>
    public bool IsSetupPending()
    {
        return pendingSetup;
    }

    /// <summary>
    /// A project dump stores file paths, not which body template the model was built from.
    /// Re-establish the avatar state so the export buttons work again. Returns false when the
    /// model is not one of the Polytoria layouts this tool knows.
    /// </summary>
    public bool RestoreFromProject()
    {
        // Cleared first so every early return leaves the exporter disabled.
        avatarLoaded = false;
        if (paintEngine == null)
            return false;
        // A body has to resolve every clothed part.
        if (GetPartSubmeshIndex(PolytoriaTemplateMap.Part.Torso) < 0
            || GetPartSubmeshIndex(PolytoriaTemplateMap.Part.LeftArm) < 0
            || GetPartSubmeshIndex(PolytoriaTemplateMap.Part.RightArm) < 0
            || GetPartSubmeshIndex(PolytoriaTemplateMap.Part.LeftLeg) < 0
            || GetPartSubmeshIndex(PolytoriaTemplateMap.Part.RightLeg) < 0)
            return false;
        avatarLoaded = true;
        // -1 marks the body as unknown, so CurrentBodyName reports a restored project and
        // AvatarPath falls back to avatarFileName.
        bodyIndex = -1;
        return true;
    }

    void HandlePaintReady()
    {
        // A ready event we did not request (manual model or project load) means the current model
        // is not a set-up Polytoria avatar.
        if (!pendingSetup)
        {
            avatarLoaded = false;
            return;
        }
        // Cleared before the coroutine starts so a second ready event cannot start setup twice.
        pendingSetup = false;
        StartCoroutine(RunSetupNextFrame());
    }

    IEnumerator RunSetupNextFrame()
    {
        // One frame lets the importer finish building meshes and materials before we query it.
        yield return null;

        int head = GetPartSubmeshIndex(PolytoriaTemplateMap.Part.Head);
        int torso = GetPartSubmeshIndex(PolytoriaTemplateMap.Part.Torso);
        // Without a torso there is nothing to export, so avatarLoaded stays false and the carried
        // paint is dropped.
        if (torso < 0)
        {
            Report("Polytoria avatar loaded but no Torso submesh was recognized - clothing export disabled.", true);
            DropCarry();
            yield break;
        }

        avatarLoaded = true;

        // The head lock is skipped quietly when no head resolves; the layers below still go on.
        if (lockHead && head >= 0 && submeshVisibility != null)
            submeshVisibility.SetLocked(head, true);

        bool carrying = pendingCarryClothing != null || pendingCarryFace != null;
        if ((addGuideLayer || carrying) && layerManager != null)
        {
            // Undo is off while the layers are built and the history is cleared after, so the user
            // cannot undo into a half-set-up avatar.
            paintEngine.SetUndoRecordingEnabled(false);
            AddGuideAndPaintLayers(head);
            paintEngine.SetUndoRecordingEnabled(true);
            paintEngine.ClearUndoHistory();
        }
        // The carry textures are released here on every path past the torso check, whether or not
        // layers were added.
        DropCarry();

        Report("Polytoria " + CurrentBodyName() + " ready" + (carrying ? ", your paint carried over" : "") + ". Pick the Brush to paint (the head is locked); the top bar has Body, Guide, Head and Clothing PNG.", false);

        if (selectToolOnReady)
        {
            if (tool == null)
                tool = FindObjectOfType<PolytoriaTool>(true);
            if (tool != null)
                tool.StartFromStarter();
        }
    }

    // ---- guide layer and head lock helpers ----------------------------------

    /// <summary>Positional submesh index of the head, or -1 when none was found.</summary>
    public int HeadSubmeshIndex()
    {
        return GetPartSubmeshIndex(PolytoriaTemplateMap.Part.Head);
    }

    /// <summary>True while the head lock is on. Only meaningful with a Polytoria avatar loaded.</summary>
    public bool IsHeadLocked()
    {
        int head = HeadSubmeshIndex();
        return head >= 0 && submeshVisibility != null && submeshVisibility.IsSubmeshLocked(head);
    }

    /// <summary>Locks/unlocks the head submesh and narrates it on the status bar.</summary>
    public void SetHeadLocked(bool locked)
    {
        int head = HeadSubmeshIndex();
        if (head < 0 || submeshVisibility == null)
        {
            Report("No head part was found on this model.", false);
            return;
        }
        if (submeshVisibility.IsSubmeshLocked(head) == locked)
            return;
        submeshVisibility.SetLocked(head, locked);
        if (statusBar != null)
            statusBar.SetStatus(locked ? "Head locked: paint will not land on it." : "Head unlocked: it takes paint now.");
    }

    public void ToggleHeadLock()
    {
        SetHeadLocked(!IsHeadLocked());
    }

    /// <summary>True while the template guide layer is still present.</summary>
    public bool HasGuideLayer()
    {
        return layerManager != null && layerManager.FindLayerByName(guideLayerName) >= 0;
    }

    /// <summary>True while the template guide layer exists and is visible.</summary>
    public bool IsGuideVisible()
    {
        if (layerManager == null)
            return false;
        int idx = layerManager.FindLayerByName(guideLayerName);
        return idx >= 0 && layerManager.IsLayerVisible(idx);
    }

    /// <summary>
    /// Shows or hides the template guide layer. Reports and does nothing when it was deleted
    /// or renamed.
    /// </summary>
    public void SetGuideVisible(bool on)
    {
        if (layerManager == null)
            return;
        int idx = layerManager.FindLayerByName(guideLayerName);
        if (idx < 0)
        {
            Report("There is no \"" + guideLayerName + "\" layer (it was deleted or renamed).", false);
            return;
        }
        if (layerManager.IsLayerVisible(idx) != on)
            layerManager.SetLayerVisible(idx, on);
    }

    public void ToggleGuide()
    {
        SetGuideVisible(!IsGuideVisible());
    }
    void AddGuideAndPaintLayers(int headIndex)
    {
        // Layer order is guide, then carried paint, then an empty paint layer, so new strokes land
        // above both.
        Texture2D template = addGuideLayer ? LoadTemplateTexture() : null;
        if (addGuideLayer)
        {
            if (template != null)
            {
                int guideIdx = layerManager.AddLayerWithTexture(guideLayerName, template, false);
                // The template also covers the head area; it is wiped on the head submesh so the
                // guide never tints the face.
                if (guideIdx >= 0 && headIndex >= 0)
                    ClearLayerOnSubmesh(headIndex, guideLayerName);
            }
            else
            {
                Report("Polytoria template image not found: " + TemplatePath(), true);
            }
        }

        // Paint that came off the old body rides over on top, so the next model is not blank.
        // It sits above the template guide and clears the head the same way, then gets the
        // carried face written onto the head.
        if (pendingCarryClothing != null || pendingCarryFace != null)
        {
            Texture2D carry = pendingCarryClothing;
            bool ownCarry = false;
            if (carry == null)
            {
                carry = ClearTexture();
                ownCarry = true;
            }
            int carryIdx = layerManager.AddLayerWithTexture(carriedLayerName, carry, false);
            // Temporary texture created here, so it is released right after the layer is added.
            if (ownCarry)
                Destroy(carry);
            // The clothing capture covers the head too. It is cleared on the head first, then the
            // captured face replaces it there.
            if (carryIdx >= 0 && headIndex >= 0)
            {
                ClearLayerOnSubmesh(headIndex, carriedLayerName);
                if (pendingCarryFace != null)
                    BlitLayerOnSubmesh(headIndex, carriedLayerName, pendingCarryFace);
            }
        }

        // A 4x4 fully transparent texture (Color32 defaults to 0,0,0,0) seeds the empty paint
        // layer.
        Texture2D clear = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[16];
        clear.SetPixels32(pixels);
        clear.Apply();
        layerManager.AddLayerWithTexture(paintLayerName, clear, false);
        Destroy(clear);
    }

    /// <summary>
    /// Caller owns the returned texture and must Destroy it.
    /// </summary>
    static Texture2D ClearTexture()
    {
        Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        t.SetPixels32(new Color32[16]);
        t.Apply();
        return t;
    }

    /// <summary>
    /// Destroys both pending textures and nulls the fields, so it is safe to call repeatedly.
    /// </summary>
    void DropCarry()
    {
        if (pendingCarryClothing != null)
            Destroy(pendingCarryClothing);
        if (pendingCarryFace != null)
            Destroy(pendingCarryFace);
        pendingCarryClothing = null;
        pendingCarryFace = null;
    }

    void ResolveCatalog()
    {
        if (catalog == null)
            catalog = GetComponent<PolytoriaBodyCatalog>();
        if (catalog == null)
            catalog = FindObjectOfType<PolytoriaBodyCatalog>(true);
        if (exporter == null)
            exporter = FindObjectOfType<PolytoriaClothingExporter>(true);
    }

    void BlitLayerOnSubmesh(int positionalIndex, string layerName, Texture tex)
    {
        // Writes tex over the named layer on one submesh only, then re-renders so the change
        // shows.
        PaintManager pm = paintEngine.GetPaintManagerByIndex(positionalIndex);
        if (pm == null || pm.LayersController == null || tex == null)
            return;
        IList<ILayer> layers = pm.LayersController.Layers;
        for (int i = 0; i < layers.Count; i++)
        {
            // Stops at the first layer with the name; a later duplicate name is left untouched.
            if (layers[i] == null || layers[i].Name != layerName)
                continue;
            RenderTexture rt = layers[i].RenderTexture;
            if (rt != null)
                Graphics.Blit(tex, rt);
            break;
        }
        pm.Render();
    }

    void ClearLayerOnSubmesh(int positionalIndex, string layerName)
    {
        PaintManager pm = paintEngine.GetPaintManagerByIndex(positionalIndex);
        if (pm == null || pm.LayersController == null)
            return;
        IList<ILayer> layers = pm.LayersController.Layers;
        for (int i = 0; i < layers.Count; i++)
        {
            if (layers[i] == null || layers[i].Name != layerName)
                continue;
            RenderTexture rt = layers[i].RenderTexture;
            if (rt == null)
                break;
            // The active render target is saved and restored so the clear does not redirect
            // whatever rendering follows.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
            break;
        }
        pm.Render();
    }

    Texture2D LoadTemplateTexture()
    {
        string path = TemplatePath();
        if (!File.Exists(path))
            return null;
        return ImageFileLoader.Load(path);
    }

    string AvatarPath()
    {
        string file = avatarFileName;
        // Falls back to avatarFileName when there is no catalog or the body is unknown (-1 after a
        // restore).
        if (catalog != null && bodyIndex >= 0 && bodyIndex < catalog.Count)
            file = catalog.FileOf(bodyIndex);
        // Catalog paths use '/', which is converted to the platform separator. Example:
        // "Bodies/Slim.glb" becomes "Bodies\Slim.glb" on Windows.
        return Path.Combine(Path.Combine(Application.streamingAssetsPath, assetSubFolder), file.Replace('/', Path.DirectorySeparatorChar));
    }

    string TemplatePath()
    {
        return Path.Combine(Path.Combine(Application.streamingAssetsPath, assetSubFolder), templateFileName);
    }

    void HandlePaintCleared()
    {
        avatarLoaded = false;
    }

    void Report(string message, bool isError)
    {
        if (isError)
            Debug.LogWarning("[PolytoriaAvatar] " + message);
        else
            Debug.Log("[PolytoriaAvatar] " + message);
        if (statusBar != null)
            statusBar.SetStatus(message);
    }

    public void OpenBody(int index)
    {
        if (appManager == null || paintEngine == null)
            return;
        ResolveCatalog();
        // Only clamped when a catalog exists; without one the index is kept and AvatarPath uses
        // avatarFileName.
        if (catalog != null && (index < 0 || index >= catalog.Count))
            index = 0;
        bodyIndex = index;
        // The pick is saved even if the file then turns out to be missing.
        PlayerPrefs.SetInt(BodyPrefKey, index);
        PlayerPrefs.Save();

        string path = AvatarPath();
        if (!File.Exists(path))
        {
            Report("Polytoria avatar not found: " + path, true);
            return;
        }

        // Set only after the file check, so a missing file never leaves a setup waiting for a
        // ready event.
        pendingSetup = true;
        avatarLoaded = false;
        // Must be set before the load call so the new canvases are created at the template's 1024
        // size.
        paintEngine.paintResolutionOverride = forcedResolution;
        appManager.LoadModelFromPath(path);
    }
}
