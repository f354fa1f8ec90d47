/*
 * Two components that react to the model importer's OnModelLoaded event. BlendMeshToolsRow finds
 * the Load With Blender and Write Back buttons one frame after Initialize, routes their clicks to
 * the bridge and write-back components, and refreshes a label naming the located Blender install
 * after each load. BlendModifierNotice, after a .blend load whose parsed document matches the
 * current file path, composes a status line about parts, unapplied modifiers, procedural materials
 * and hidden mesh objects. It shows its Load With Blender button when modifiers were reported.
 * Both remove their handler in OnDestroy.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Blender row in the Mesh Tools window: wires its Load With Blender and
/// Write Back buttons at runtime and shows which Blender install is used.
/// </summary>
public class BlendMeshToolsRow : MonoBehaviour
{
    public ModelImporter modelImporter;
    public BlendBridgeLoader bridge;
    public BlendWriteBack writeBack;
    /// <summary>
    /// True only when both buttons were found in the UI.
    /// </summary>
    public bool wired;

    private UIDocument document;
    private Button loadBtn;
    private Button writeBtn;
    private Label foundLabel;

    public void Initialize(UIDocument doc)
    {
        document = doc;
        if (modelImporter != null)
        {
            // Removing before adding keeps a single subscription when Initialize runs more than
            // once.
            modelImporter.OnModelLoaded -= HandleModelLoaded;
            modelImporter.OnModelLoaded += HandleModelLoaded;
        }
        // The buttons are looked up a frame later, once the UI is built.
        StartCoroutine(WireNextFrame());
    }

    void OnDestroy()
    {
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= HandleModelLoaded;
    }

    private IEnumerator WireNextFrame()
    {
        // Waits one frame before querying the UI for the buttons.
        yield return null;
        if (document == null || document.rootVisualElement == null)
            yield break;

        VisualElement root = document.rootVisualElement;
        loadBtn = root.Q<Button>("mesh-tools-blend-load-btn");
        writeBtn = root.Q<Button>("mesh-tools-blend-write-btn");
        foundLabel = root.Q<Label>("mesh-tools-blend-found");

        if (loadBtn != null) loadBtn.clicked += OnLoad;
        if (writeBtn != null) writeBtn.clicked += OnWrite;
        wired = loadBtn != null && writeBtn != null;
        if (!wired)
            Debug.LogWarning("[BlendMeshToolsRow] Blender buttons not found in the Mesh Tools window.");

        RefreshFound();
    }

    private void OnLoad()
    {
        if (bridge == null || modelImporter == null)
            return;
        // The file comes from BlendSourceFile.Current rather than the importer's current path.
        string file = BlendSourceFile.Current(modelImporter);
        bridge.LoadWithBlender(file, null);
    }

    private void OnWrite()
    {
        if (writeBack != null)
            writeBack.WriteBack();
    }

    private void HandleModelLoaded(GameObject model)
    {
        RefreshFound();
    }

    public void RefreshFound()
    {
        if (foundLabel == null)
            return;

        if (!BlenderHeadlessRunner.IsSupported)
        {
            foundLabel.text = "Blender cannot be run on this device; Write Back re-points existing image nodes only.";
            return;
        }

        // Locate runs on every refresh, so the label follows whatever install the bridge finds
        // now.
        BlenderInstall inst = bridge != null ? bridge.Locate() : null;
        foundLabel.text = inst != null
            ? "Using Blender " + (inst.version.Length > 0 ? inst.version : "(version unknown)") + ": " + inst.executable
            : "Blender not found - the first Load With Blender asks where it is. Without it, Write Back re-points existing image nodes only.";
    }
}

/// <summary>
/// Message shown when a .blend loaded: how many parts were imported, plus
/// notes on modifiers, procedural materials and hidden parts. When modifiers
/// were not applied, the Load With Blender button is offered.
/// </summary>
public class BlendModifierNotice : MonoBehaviour
{
    public ModelImporter modelImporter;
    public StatusBarController statusBar;
    public BlendBridgeLoader bridge;

    /// <summary>
    /// Frames to wait before posting the notice. With 0 the loop never yields, so the message is
    /// posted synchronously inside StartCoroutine.
    /// </summary>
    public int statusDelayFrames = 1;

    /// <summary>
    /// Mirrors the last value passed to ShowOffer.
    /// </summary>
    public bool offerShowing;
    public string lastNotice = "";

    private Button loadWithButton;

    public void Initialize(UIDocument doc)
    {
        if (doc != null && doc.rootVisualElement != null)
        {
            loadWithButton = doc.rootVisualElement.Q<Button>("blend-loadwith-btn");
            if (loadWithButton != null)
            {
                loadWithButton.clicked -= OnLoadWithPressed;
                loadWithButton.clicked += OnLoadWithPressed;
                // Kept hidden until a load reports modifiers.
                loadWithButton.style.display = DisplayStyle.None;
            }
        }

        if (modelImporter != null)
        {
            modelImporter.OnModelLoaded -= HandleModelLoaded;
            modelImporter.OnModelLoaded += HandleModelLoaded;
        }
    }

    void OnDestroy()
    {
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= HandleModelLoaded;
    }

    private void OnLoadWithPressed()
    {
        ShowOffer(false);
        if (bridge != null && modelImporter != null)
            bridge.LoadWithBlender(modelImporter.currentFilePath, null);
    }

    private void HandleModelLoaded(GameObject model)
    {
        // Cleared first, so a later non-.blend load or a mismatched document leaves no stale
        // notice or offer.
        BlendSourceFile.Clear();
        ShowOffer(false);
        lastNotice = "";

        if (modelImporter == null || !BlendSourceFile.IsBlend(modelImporter.currentFilePath))
            return;

        BlendDocument doc = modelImporter.lastBlendDocument;
        // A document left over from an earlier load is ignored; paths are compared ordinally,
        // ignoring case.
        if (doc == null || !string.Equals(doc.path, modelImporter.currentFilePath,
                System.StringComparison.OrdinalIgnoreCase))
            return;

        Debug.Log(doc.Describe());

        int parts = 0;
        if (model != null)
            parts = model.GetComponentsInChildren<BlendObjectMarker>(true).Length;

        // The plural is chosen from the count, e.g. 1 gives "1 part." and 3 gives "3 parts."
        string text = "Blender " + doc.blenderVersion + ": " + parts + " part" + (parts == 1 ? "" : "s") + ".";

        bool offerApply = false;
        if (doc.report.objectsWithModifiers > 0)
        {
            text += " Modifiers not applied ("
                    + string.Join(", ", doc.report.modifierNames.ToArray()) + ") - Load With Blender applies them.";
            offerApply = true;
        }

        int procMaterials = 0;
        for (int i = 0; i < doc.materials.Count; i++)
        {
            BlendMaterialData m = doc.materials[i];
            // A material counts once even when several of these inputs are procedural.
            if (m.baseColor.kind == BlendInputKind.Procedural || m.roughness.kind == BlendInputKind.Procedural
                || m.metallic.kind == BlendInputKind.Procedural)
                procMaterials++;
        }
        if (procMaterials > 0)
            text += " " + procMaterials + " material(s) are procedural - only their images and values were read.";

        int hiddenParts = 0;
        for (int i = 0; i < doc.objects.Count; i++)
            if (doc.objects[i].hidden && doc.objects[i].meshIndex >= 0)
                hiddenParts++;
        if (hiddenParts > 0)
            text += " " + hiddenParts + " hidden in Blender (eye off in Meshes).";

        lastNotice = text;

        // Posted a few frames later so an earlier-scheduled status message
        // doesn't overwrite it.
        if (isActiveAndEnabled)
            StartCoroutine(ShowLater(text, offerApply));
        else
        {
            if (statusBar != null) statusBar.SetStatus(text);
            ShowOffer(offerApply);
        }
    }

    private IEnumerator ShowLater(string s, bool offer)
    {
        for (int i = 0; i < statusDelayFrames; i++)
            yield return null;
        if (statusBar != null) statusBar.SetStatus(s);
        // In the delayed path, the offer is shown only where Blender can be run headless.
        ShowOffer(offer && BlenderHeadlessRunner.IsSupported);
    }

    public void ShowOffer(bool show)
    {
        offerShowing = show;
        if (loadWithButton != null)
            loadWithButton.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
