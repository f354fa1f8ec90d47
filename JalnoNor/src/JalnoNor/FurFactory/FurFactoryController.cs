/*
 * Hooks a dock button to a Fur Factory window that is created only when first needed, and sends
 * generated fur tiles to several destinations: the Textures library, PNG files, a new paint layer,
 * a reference window and growth on the model. Each Output method first checks that its destination
 * is wired. GenerateFull then asks the manager for a tile at its output size. A null tile becomes
 * an error message, and success returns a confirmation or an empty string. The window's UI host
 * comes from ResolveHost, which tries an assigned host, then the reference controller's host, then
 * the document's "viewport-overlay" element.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.FurFactory
{
    /// <summary>
    /// Connects the fur generator to the app's outputs (Textures, PNG, a paint layer, a reference,
    /// the model itself). Each Output* method returns a status message for the UI, where an empty
    /// string means cancelled or nothing to report.
    /// </summary>
    public class FurFactoryController : MonoBehaviour
    {
        public UIDocument uiDocument;
        public ReferenceImageController referenceController;
        public TextureLibraryManager textureLibrary;
        public TexturesPanel texturesPanel;
        public LayerManager layerManager;
        public TextureExporter textureExporter;
        public FurOnModelBaker baker;
        public HairBrushLinesStore hairLines;

        public FurFactoryManager manager;
        public FurFactoryWindow window;

        public VisualElement host;

        void Awake()
        {
            // Falls back to a manager on the same GameObject when none is assigned.
            if (manager == null) manager = GetComponent<FurFactoryManager>();
        }

        public bool IsWindowOpen()
        {
            // True only while a window exists and its hidden flag is off.
            return window != null && !window.hidden;
        }

        void Start()
        {
            // The dock button is looked up by name. With no document or no such button, nothing is
            // wired, and the window opens only through direct OpenWindow calls.
            Button dockBtn = uiDocument != null ? uiDocument.rootVisualElement.Q<Button>("furfactory-dock-btn") : null;
            if (dockBtn != null) dockBtn.clicked += OpenWindow;
        }

        public void OpenWindow()
        {
            if (manager == null) { Debug.LogError("[FurFactory] No manager wired."); return; }
            ResolveHost();
            if (host == null) { Debug.LogError("[FurFactory] No viewport-overlay host."); return; }
            // The window is created once, as a child of this object, and set up with the manager
            // and host; later calls only show it again.
            if (window == null)
            {
                GameObject go = new GameObject("FurFactoryWindow");
                go.transform.SetParent(transform, false);
                window = go.AddComponent<FurFactoryWindow>();
                window.Setup(this, manager, host);
            }
            else
            {
                window.Show();
            }
        }

        public void HideWindow(FurFactoryWindow win)
        {
            // Hides the window passed in, which need not be the window field.
            if (win != null) win.HideVisual();
        }

        void ResolveHost()
        {
            // A host that is already set, from the inspector or an earlier call, is kept.
            if (host != null) return;
            if (referenceController != null && referenceController.Host != null)
            {
                host = referenceController.Host;
                return;
            }
            if (uiDocument != null && uiDocument.rootVisualElement != null)
                host = uiDocument.rootVisualElement.Q("viewport-overlay");
        }

        public string GrowOnModel(Action onDone, bool reuseLayer)
        {
            if (baker == null) return "Grow on Model is not available.";
            // Returns the baker's own status text unchanged.
            return baker.Grow(onDone, reuseLayer);
        }

        public int HairLineCount()
        {
            // Zero when no hair line store is wired.
            return hairLines != null ? hairLines.Count : 0;
        }

        public string OutputToTexture()
        {
            if (textureLibrary == null) return "The Textures library is not available.";
            // A null tile also covers a missing manager, so manager is non-null wherever
            // OutputName is called below.
            Texture2D t = GenerateFull();
            if (t == null) return "Could not generate the tile.";
            int idx = textureLibrary.AddTextureFromTexture(t, manager.OutputName(), false);
            // The temporary tile is destroyed once the library call has returned; a negative index
            // means the library refused the tile.
            Destroy(t);
            if (idx < 0) return "The Textures library did not take the tile.";
            // The panel refresh is preferred so its list shows the new entry; without a panel,
            // only the library's selection changes.
            if (texturesPanel != null) texturesPanel.RefreshAndSelect(idx);
            else textureLibrary.SelectTexture(idx);
            return "Added to Textures and selected: " + manager.OutputName() + ".";
        }

        public string OutputToPng()
        {
            if (textureExporter == null) return "PNG export is not available.";
            Texture2D t = GenerateFull();
            if (t == null) return "Could not generate the tile.";
            textureExporter.ExportSingleTexture(t, manager.OutputName());
            Destroy(t);
            // An empty string means nothing to report, following the controller's status
            // convention.
            return "";
        }

        public string OutputNormalToPng()
        {
            if (textureExporter == null) return "PNG export is not available.";
            if (manager == null || !manager.CanGenerate()) return "Could not generate the tile.";
            // The normal map is rendered at the same outputSize as the colour tile and named after
            // it with " Normal" appended.
            Texture2D nrm = manager.GenerateNormal(manager.outputSize);
            if (nrm == null) return "Could not generate the normal map.";
            textureExporter.ExportSingleTexture(nrm, manager.OutputName() + " Normal");
            Destroy(nrm);
            return "";
        }

        public string OutputToLayer()
        {
            if (layerManager == null) return "Layers are not available.";
            if (!layerManager.HasLayers()) return "Load a model first - To Layer fills a paint layer on it.";
            Texture2D t = GenerateFull();
            if (t == null) return "Could not generate the tile.";
            layerManager.AddLayer();
            // The fill targets whichever layer is active right after AddLayer, using a white tint,
            // full opacity and triplanar projection with world up.
            int index = layerManager.GetActiveLayerIndex();
            layerManager.FillLayerWithTexture(index, t, Color.white, 1.0f, LayerManager.TextureFillMode.Triplanar, Vector3.up);
            return "Filled a new paint layer with " + manager.OutputName() + ".";
        }

        public string OutputToReference()
        {
            if (referenceController == null) return "Reference windows are not available.";
            Texture2D t = GenerateFull();
            if (t == null) return "Could not generate the tile.";
            referenceController.AddReferenceFromTexture(t, manager.OutputName());
            return "Opened as a reference.";
        }

        /// <summary>
        /// Shared by the tile outputs: logs a warning and returns null when the manager cannot
        /// generate, and otherwise renders at the manager's outputSize.
        /// </summary>
        Texture2D GenerateFull()
        {
            if (manager == null || !manager.CanGenerate())
            {
                Debug.LogWarning("[FurFactory] Cannot generate: no generator.");
                return null;
            }
            return manager.Generate(manager.outputSize);
        }
    }
}
