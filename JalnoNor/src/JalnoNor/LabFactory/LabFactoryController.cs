using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.LabFactory
{
    // Host for the Lab Factory window.
    // Resolves the viewport-overlay host (from the Reference controller, else the UIDocument), keeps one
    // window, and hides it on request.
    public class LabFactoryController : MonoBehaviour
    {
        // Wired from the scene in the inspector.
        public UIDocument uiDocument;
        public ReferenceImageController referenceController;     // source of the viewport-overlay host
        public TextureLibraryManager textureLibrary;             // "To Textures"
        public TexturesPanel texturesPanel;                      // select the item after "To Textures"
        public LayerManager layerManager;                        // "To Layer"
        public TextureExporter textureExporter;                  // "Save PNG"
        public LabOnModelBaker baker;                            // the on-model baker
        public HairBrushLinesStore hairLines;                    // hair-line count for Grow on Model

        public LabFactoryManager manager;
        public LabFactoryWindow window;

        public VisualElement host;

        void Awake()
        {
            if (manager == null) manager = GetComponent<LabFactoryManager>();
        }

        public bool IsWindowOpen() { return window != null && !window.hidden; }

        public void OpenWindow()
        {
            if (manager == null) { Debug.LogError("[LabFactory] No manager wired."); return; }
            ResolveHost();
            if (host == null) { Debug.LogError("[LabFactory] No viewport-overlay host."); return; }
            if (window == null)
            {
                // The GameObject name is the lab title with spaces removed plus "Window", so "Lab
                // Factory" gives "LabFactoryWindow".
                var go = new GameObject(manager.title.Replace(" ", "") + "Window");
                go.transform.SetParent(transform, false);
                window = go.AddComponent<LabFactoryWindow>();
                window.Setup(this, manager, host);
                // A new window is shown by Setup itself, so Show is only called when reopening an
                // existing one.
                return;
            }
            window.Show();
        }

        public void HideWindow(LabFactoryWindow win)
        {
            if (win != null) win.HideVisual();
        }

        void ResolveHost()
        {
            // The host is resolved once and cached; later changes to the Reference controller's
            // host are not picked up.
            if (host != null) return;
            // The Reference controller's host wins so lab windows share the overlay that reference
            // windows use.
            if (referenceController != null && referenceController.Host != null) { host = referenceController.Host; return; }
            if (uiDocument != null && uiDocument.rootVisualElement != null)
                host = uiDocument.rootVisualElement.Q("viewport-overlay");
        }

        // --- "On Model" tab actions -----------------------------------------------------------------

        // Grow the hair-line strokes on the loaded model.
        public string GrowOnModel(Action onDone, bool reuseLayer)
        {
            if (baker == null) return "Grow on Model is not available.";
            return baker.Grow(onDone, reuseLayer);
        }

        public int HairLineCount() { return hairLines != null ? hairLines.Count : 0; }

        // --- Output actions (every lab) -------------------------------------------------------------

        // "To Textures": the generated colour map becomes a Textures item, which is then selected.
        public string OutputToTexture()
        {
            if (textureLibrary == null) return "The Textures library is not available.";
            Texture2D tex = manager.GenerateMap("color", manager.outputSize);
            if (tex == null) return "Could not generate the tile.";
            int index = textureLibrary.AddTextureFromTexture(tex, manager.OutputName(), false);
            // The library call has already consumed the texture, so the generated copy is
            // destroyed here to avoid leaking it.
            UnityEngine.Object.Destroy(tex);

            // A negative index means the library refused the tile; nothing is selected then.
            if (index < 0) return "The Textures library did not take the tile.";
            // The panel path refreshes the list before selecting; the library fallback selects
            // without a panel refresh.
            if (texturesPanel != null) texturesPanel.RefreshAndSelect(index);
            else textureLibrary.SelectTexture(index);
            return "Added to Textures and selected: " + manager.OutputName() + ".";
        }

        // Save one of the generated maps as a standalone PNG.
        public string OutputMapToPng(string kind)
        {
            if (textureExporter == null) return "PNG export is not available.";
            Texture2D tex = manager.GenerateMap(kind, manager.outputSize);
            if (tex == null) return "Could not generate the " + manager.MapLabel(kind) + " map.";
            // The colour map is named after the lab output alone, other kinds get their label
            // appended, for example "Lab Height".
            string subject = manager.OutputName() + (kind == "color" ? "" : " " + manager.MapLabel(kind));
            textureExporter.ExportSingleTexture(tex, subject);
            UnityEngine.Object.Destroy(tex);
            // An empty string means success; the exporter reports its own outcome.
            return "";
        }

        public string OutputToLayer()
        {
            if (layerManager == null) return "Layers are not available.";
            // Without layers there is no model to paint, so no new layer is added.
            if (!layerManager.HasLayers()) return "Load a model first - To Layer fills a paint layer on it.";
            Texture2D tex = manager.GenerateMap("color", manager.outputSize);
            if (tex == null) return "Could not generate the tile.";
            // The fill targets whichever layer is active after AddLayer, which is taken to be the
            // new one.
            layerManager.AddLayer();
            int layer = layerManager.GetActiveLayerIndex();
            layerManager.FillLayerWithTexture(layer, tex, Color.white, 1f, LayerManager.TextureFillMode.Triplanar, Vector3.up);
            return "Filled a new paint layer with " + manager.OutputName() + ".";
        }

        // "To Reference": the generated colour map opens as a reference window on the same overlay host.
        public string OutputToReference()
        {
            if (referenceController == null) return "Reference windows are not available.";
            Texture2D tex = manager.GenerateMap("color", manager.outputSize);
            if (tex == null) return "Could not generate the tile.";
            referenceController.AddReferenceFromTexture(tex, manager.OutputName());
            return "Opened as a reference.";
        }
    }
}
