/*
 * F7 places and bakes a decal through the installer's store and baker; Shift+F7 clears them. It
 * only runs while DebugHooks is enabled and the installer is wired. Each outcome, failures
 * included, is logged and kept in lastLine.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Smoke test. F7 places the next stock decal at the screen center of the camera and bakes it
/// into every paintable part's PBR layers; F7 with Shift held clears every placed decal and removes the layers.
/// Each press logs the baker's report.
/// </summary>
public class PbrDecalBakeTest : MonoBehaviour {
    public PbrDecalInstaller installer;
    public bool enabledKey = true;
    public int nextStarter;
    public string lastLine = "";

    private void Update() {
        if (!DebugHooks.enabled) return;
        if (!enabledKey || installer == null || !installer.wired) return;
        Keyboard kb = Keyboard.current;
        if (kb == null || !kb.f7Key.wasPressedThisFrame) return;
        if (kb.shiftKey.isPressed) ClearAll();
        else PlaceNext();
    }

    public void ClearAll() {
        // Clearing the store alone would leave baked pixels behind, so the layers are removed as
        // well.
        if (installer.store != null) installer.store.Clear();
        if (installer.baker != null) installer.baker.RemoveLayers();
        lastLine = "[PbrDecal] F7: cleared every placed decal and the Decals layers";
        Debug.Log(lastLine);
    }

    public void PlaceNext() {
        PbrDecalLibrary library = installer.library;
        PbrDecalStore store = installer.store;
        PbrDecalBaker baker = installer.baker;
        Transform root = installer.ModelRoot();
        Camera cam = installer.ResolveCamera();
        // Checks run in this order, so the log names the first missing piece.
        if (library == null || store == null || baker == null) { Say("not wired"); return; }
        if (root == null) { Say("no model loaded"); return; }
        library.EnsureLoaded();
        if (library.decals.Count == 0) { Say("the library is empty"); return; }

        Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        Vector3 worldPoint, worldNormal;
        if (!installer.Raycast(cam, center, out worldPoint, out worldNormal)) { Say("nothing under the screen center"); return; }

        // Library decals are used in turn: with three of them, presses use 0, 1, 2, 0. The modulo
        // also keeps the index in range if the library shrinks.
        PbrDecal starter = library.decals[nextStarter % library.decals.Count];
        nextStarter = (nextStarter + 1) % library.decals.Count;
        PbrDecalData data = new PbrDecalData();
        data.decalName = starter.decalName;
        // Position and normal are stored in model-root space so the decal moves with the model.
        data.localPos = root.InverseTransformPoint(worldPoint);
        data.localNormal = root.InverseTransformDirection(worldNormal).normalized;
        // The camera's right axis sets the decal's rotation; without a camera, world right is
        // used.
        data.SetRightFromHint(root.InverseTransformDirection(cam != null ? cam.transform.right : Vector3.right));
        float aspect = starter.Aspect();
        // The longer side gets defaultSize. With aspect 2, width = size and height = size / 2.
        // With aspect 0.5, width = size * 0.5 and height = size.
        data.width = starter.defaultSize * (aspect >= 1.0f ? 1.0f : aspect);
        data.height = starter.defaultSize * (aspect >= 1.0f ? 1.0f / aspect : 1.0f);
        store.Add(data);
        bool ok = baker.Bake(root, true);
        // storeDirty copies pendingChannels, so a bake that could not allocate a channel leaves
        // the tool dirty for a later bake.
        if (installer.tool != null) { installer.tool.selected = data; installer.tool.storeDirty = baker.pendingChannels; }
        Say((ok ? "" : "FAILED - ") + starter.decalName + " [" + starter.ChannelList() + "] -> " + baker.lastChannels
            + "; decals " + baker.lastDecalsDrawn + ", parts " + baker.lastPartsDrawn + ", layers " + baker.lastLayersWritten
            + ", " + baker.lastMs.ToString("0.0") + " ms" + (baker.lastProblem.Length > 0 ? " (" + baker.lastProblem + ")" : "")
            + (baker.pendingChannels ? " (a channel could not be allocated yet - see any [PaintEngine] warning above; the next bake tries again)" : ""));
    }

    /// <summary>
    /// Every message gets the same prefix and is kept in lastLine for inspection.
    /// </summary>
    private void Say(string s) {
        lastLine = "[PbrDecal] F7: " + s;
        Debug.Log(lastLine);
    }
}
