/*
 * Unity component that opens the Scale Factory window inside a UI host and routes generated tiles
 * to the rest of the app. Each Output method asks ScaleFactoryManager for a tile at outputSize and
 * sends it to the texture library, PNG export, a 16-bit height PNG, a new paint layer or a
 * reference window. Every Output method returns a status string for the window; an empty string
 * means there is nothing to show. The library and PNG paths destroy the texture after handing it
 * on, while the layer and reference paths leave it alive.
 */
using System.IO;
using System;
using UnityEngine;
using UnityEngine.UIElements;
using TriLibCore.SFB;

namespace JalnoNor.ScaleFactory
{
    public class ScaleFactoryController : MonoBehaviour
    {

        public UIDocument uiDocument;
        public ReferenceImageController referenceController;
        public TextureLibraryManager textureLibrary;
        public TexturesPanel texturesPanel;
        public LayerManager layerManager;
        public TextureExporter textureExporter;
        public ScaleOnModelBaker baker;
        public HairBrushLinesStore hairLines;

        public ScaleFactoryManager manager;
        public ScaleFactoryWindow window;

        /// <summary>
        /// The UI element the window is built inside. ResolveHost fills it on first use if it is
        /// still unset.
        /// </summary>
        public VisualElement host;

        void Awake()
        {
            // Falls back to a ScaleFactoryManager on the same GameObject.
            if (manager == null) manager = GetComponent<ScaleFactoryManager>();
        }

        public bool IsWindowOpen()
        {
            return window != null && !window.hidden;
        }

        public void OpenWindow()
        {
            if (manager == null) { UnityEngine.Debug.LogError("[ScaleFactory] No manager wired."); return; }
            ResolveHost();
            if (host == null) { UnityEngine.Debug.LogError("[ScaleFactory] No viewport-overlay host."); return; }

            // The first call creates the window as a child object and runs Setup once; later calls
            // only show the existing window again.
            if (window == null)
            {
                GameObject go = new GameObject("ScaleFactoryWindow");
                go.transform.SetParent(transform, false);
                window = go.AddComponent<ScaleFactoryWindow>();
                window.Setup(this, manager, host);
            }
            else
            {
                window.Show();
            }
        }

        public void HideWindow(ScaleFactoryWindow win)
        {
            // A null window is ignored.
            if (win != null) win.HideVisual();
        }

        /// <summary>
        /// Lookup order is an already set host, then the reference controller's host, then an
        /// element named "viewport-overlay" under the UI document root. host can stay null, which
        /// OpenWindow reports.
        /// </summary>
        void ResolveHost()
        {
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
            // The baker decides the message; this only covers a missing baker.
            return baker.Grow(onDone, reuseLayer);
        }

        public int HairLineCount()
        {
            return hairLines != null ? hairLines.Count : 0;
        }

        public string OutputToTexture()
        {
            if (textureLibrary == null) return "The Textures library is not available.";
            Texture2D t = GenerateFull();
            if (t == null) return "Could not generate the tile.";
            // A negative index means the library did not take the texture.
            int idx = textureLibrary.AddTextureFromTexture(t, manager.OutputName(), false);
            // Destroyed before the index check, so the generated texture is released on both
            // outcomes.
            UnityEngine.Object.Destroy(t);
            if (idx < 0) return "The Textures library did not take the tile.";
            // When the Textures panel exists, it refreshes and selects; otherwise the library
            // selects the entry directly.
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
            UnityEngine.Object.Destroy(t);
            // An empty result lets the exporter's own save flow stand without a status message.
            return "";
        }

        public string OutputNormalToPng()
        {
            if (textureExporter == null) return "PNG export is not available.";
            // Checked here because the normal map does not go through GenerateFull.
            if (manager == null || !manager.CanGenerate()) return "Could not generate the tile.";
            Texture2D nrm = manager.GenerateNormal(manager.outputSize);
            if (nrm == null) return "Could not generate the normal map.";
            textureExporter.ExportSingleTexture(nrm, manager.OutputName() + " Normal");
            UnityEngine.Object.Destroy(nrm);
            return "";
        }

        public string OutputHeightToPng()
        {
            if (manager == null || !manager.CanGenerate()) return "Could not generate the tile.";
            // The save dialog opens before any generation, so a cancel returns "" without
            // computing a height map.
            ItemWithStream file = NativeDialogs.SaveFilePanel(
                "Save Height PNG (16-bit)", FolderRouter.Start(FolderPurpose.ExportTexture),
                manager.OutputName() + " Height", "png");
            if (file == null || !file.HasData || string.IsNullOrEmpty(file.Name)) return "";
            string path = SaveFileExtension.Ensure(file.Name, "png");
            // The folder is recorded before the write, so it is remembered even if writing fails.
            FolderRouter.RecordUse(FolderPurpose.ExportTexture, path);

            int r = manager.outputSize;
            float lo, hi;
            // lo and hi receive the height range that the 16-bit values cover, which is logged
            // below in pixels.
            ushort[] h = manager.GenerateHeight16(r, out lo, out hi);
            if (h == null) return "Could not generate the height map.";
            try
            {
                // Writes an r by r 16-bit PNG; any write exception is logged and reported with
                // only the file name.
                File.WriteAllBytes(path, TerrainBuilderPng16.Encode(h, r, r));
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ScaleFactory] height PNG write failed: " + ex.Message);
                return "Could not write " + Path.GetFileName(path) + ": " + ex.Message;
            }
            UnityEngine.Debug.Log("[ScaleFactory] 16-bit height " + r + " px -> " + path
                                  + " (range " + lo.ToString("0.00") + " .. " + hi.ToString("0.00") + " px)");
            return "Saved 16-bit height: " + Path.GetFileName(path);
        }

        public string OutputToLayer()
        {
            if (layerManager == null) return "Layers are not available.";
            // Layers exist only once a model is loaded, so this check runs before any generation.
            if (!layerManager.HasLayers())
                return "Load a model first - To Layer fills a paint layer on it.";
            Texture2D t = GenerateFull();
            if (t == null) return "Could not generate the tile.";
            // The fill targets whichever layer is active after AddLayer.
            layerManager.AddLayer();
            int index = layerManager.GetActiveLayerIndex();

            // Triplanar fill with a white tint, full strength and world up as the direction.
            layerManager.FillLayerWithTexture(index, t, Color.white, 1.0f,
                                              LayerManager.TextureFillMode.Triplanar, Vector3.up);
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
        /// Returns null, with a warning, when there is no manager or it cannot generate; otherwise
        /// returns a tile at the manager's output size.
        /// </summary>
        Texture2D GenerateFull()
        {
            if (manager == null || !manager.CanGenerate())
            {
                UnityEngine.Debug.LogWarning("[ScaleFactory] Cannot generate: no generator.");
                return null;
            }
            return manager.Generate(manager.outputSize);
        }
    }
}
