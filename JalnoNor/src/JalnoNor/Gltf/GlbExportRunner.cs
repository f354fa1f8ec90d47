/*
 * Exports the currently loaded model to a .glb file. Run checks that the exporter exists and is
 * idle and that a model and paint engine are present. It then asks for a save path, records the
 * folder, and has BuildParts make one part per visible paint-manager submesh: its mesh, submesh
 * index, a matrix into the model root's local space and a composite texture that this runner owns.
 * Before starting the exporter, Run subscribes a one-shot handler to OnFinished, which
 * unsubscribes itself, destroys the owned textures and reports the message through Say.
 */
using System.Collections.Generic;
using TriLibCore.SFB;
using UnityEngine;
using XDPaint;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// File > Export Mesh (glTF): asks where to save, gathers every shown submesh of the current
    /// model (relative to the model root, with its painted composite as colour) and hands them to
    /// the GlbSceneExporter. The outcome goes to the status bar and lastMessage.
    /// </summary>
    public class GlbExportRunner : MonoBehaviour
    {
        public AppManager appManager;
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public LayeredTextureExporter layeredExporter;
        public GlbSceneExporter glbExporter;
        public StatusBarController statusBar;

        public string lastMessage = "";

        public void Run()
        {
            // Falls back to a scene search that includes inactive objects, and keeps the result in
            // the field for later runs.
            if (glbExporter == null) glbExporter = FindObjectOfType<GlbSceneExporter>(true);
            if (glbExporter == null) { Say("glTF export is not available."); return; }
            if (glbExporter.isRunning) { Say("A GLB export is already running."); return; }
            GameObject root = appManager != null && appManager.modelImporter != null ? appManager.modelImporter.currentModel : null;
            if (root == null || paintEngine == null) { Say("Load a model first."); return; }

            ItemWithStream file = NativeDialogs.SaveFilePanel("Export Mesh (glTF)",
                FolderRouter.Start(FolderPurpose.ExportTexture), root.name, "glb");
            // A cancelled dialog or an empty name returns quietly, with no status message.
            if (file == null || !file.HasData || string.IsNullOrEmpty(file.Name)) return;
            string path = SaveFileExtension.Ensure(file.Name, "glb");
            FolderRouter.RecordUse(FolderPurpose.ExportTexture, path);

            // Every composite added to this list belongs to a part that was added too, so when
            // parts comes back empty this list is empty as well.
            List<Texture2D> owned = new List<Texture2D>();
            List<GlbExportPart> parts = BuildParts(root, owned);
            if (parts.Count == 0) { Say("Nothing to export: every mesh is hidden or empty."); return; }

            // Declared before it is assigned so the delegate can refer to itself to unsubscribe.
            // It is attached before BeginExport because BeginExport can raise OnFinished at once
            // when it rejects the request.
            System.Action<bool, string> handler = null;
            handler = delegate (bool ok, string message)
            {
                glbExporter.OnFinished -= handler;
                for (int i = 0; i < owned.Count; i++) if (owned[i] != null) Destroy(owned[i]);
                Say(message);
            };
            glbExporter.OnFinished += handler;
            glbExporter.BeginExport(root.name, parts, path);
        }

        private List<GlbExportPart> BuildParts(GameObject root, List<Texture2D> owned)
        {
            List<GlbExportPart> parts = new List<GlbExportPart>();
            int count = paintEngine.GetSubmeshCount();
            for (int i = 0; i < count; i++)
            {
                if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
                PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
                if (pm == null || pm.ObjectForPainting == null) continue;
                Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
                if (mesh == null) continue;
                // Object space to world, then world to the root's local space, so the exported
                // geometry does not depend on where the root sits in the scene.
                Matrix4x4 toRoot = root.transform.worldToLocalMatrix * pm.ObjectForPainting.transform.localToWorldMatrix;
                Texture2D composite = layeredExporter != null ? layeredExporter.GetSubmeshComposite(i, false) : null;
                if (composite != null) owned.Add(composite);
                string name = MeshGroupExporter.SanitizeFileName(paintEngine.GetSubmeshDisplayName(i), "Submesh" + i);
                GlbExportPart part = GlbExportPart.FromSubmesh(name, mesh, pm.SubMesh, toRoot, composite);
                // Keeps the positional index i, which differs from the part's place in the list
                // once hidden or empty submeshes are skipped.
                part.positional = i;
                parts.Add(part);
            }
            return parts;
        }

        private void Say(string message)
        {
            lastMessage = message ?? "";
            // A null or empty message is stored as empty and is not pushed to the status bar.
            if (statusBar != null && lastMessage.Length > 0) statusBar.SetStatus(lastMessage);
        }
    }
}
