// The Texture Factory: a window that makes tileable textures with the Tf generators and adds them as a layer.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// OpenWindow shows a floating window: pick a generator (camo, fur, paper), its options, a palette, the seed
    /// and contrast; Generate renders a size x size tile through TfColorMap into the preview, and Add as Layer puts
    /// it on the model as a new paint layer (one undo step). Each generator's settings are kept as a TfStyleSettings.
    /// </summary>
    public class TextureFactoryController : MonoBehaviour
    {
        /// <summary>
        /// uiDocument is found in the scene when it is not assigned, both in Start and in Build.
        /// </summary>
        public UIDocument uiDocument;
        public LayerManager layerManager;
        public StatusBarController statusBar;
        /// <summary>
        /// The edge of the square tile, in pixels, used for both width and height.
        /// </summary>
        public int size = 512;

        /// <summary>
        /// The generators in fixed order: camo, fur, paper. current indexes this list and the
        /// Pattern dropdown.
        /// </summary>
        private readonly List<TfGenerator> generators = new List<TfGenerator>();
        private int current;
        /// <summary>
        /// The settings of the current generator; they are replaced when the pattern changes and
        /// saved after each render.
        /// </summary>
        private TfStyleSettings style;
        /// <summary>
        /// Starts at 1 and changes only through New Seed.
        /// </summary>
        private uint seed = 1;
        private VisualElement window;
        private VisualElement optionsBox;
        private Image preview;
        /// <summary>
        /// The last rendered tile; it is destroyed before a new one replaces it.
        /// </summary>
        private Texture2D result;

        void Start()
        {
            // Without the dock button the window opens only through a direct OpenWindow call.
            if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
            Button dockBtn = uiDocument != null ? uiDocument.rootVisualElement.Q<Button>("texturefactory-dock-btn") : null;
            if (dockBtn != null) dockBtn.clicked += OpenWindow;
        }

        public void OpenWindow()
        {
            // Generators and style must exist before Build, because the dropdowns read them.
            EnsureGenerators();
            if (window == null) Build();
            if (window == null)
            {
                Report("The Texture Factory needs the app's window layout.");
                return;
            }
            window.style.display = DisplayStyle.Flex;
            window.BringToFront();
            // The first opening renders a tile so the preview is not empty.
            if (result == null) Generate();
        }

        public void CloseWindow()
        {
            if (window != null) window.style.display = DisplayStyle.None;
        }

        private void EnsureGenerators()
        {
            // Runs only once; it reuses generator components already on this GameObject and adds
            // any that are missing.
            if (generators.Count > 0) return;
            generators.Add(GetComponent<TfCamoGenerator>() ?? gameObject.AddComponent<TfCamoGenerator>());
            generators.Add(GetComponent<TfFurGenerator>() ?? gameObject.AddComponent<TfFurGenerator>());
            generators.Add(GetComponent<TfPaperGenerator>() ?? gameObject.AddComponent<TfPaperGenerator>());
            // current is 0 at first, so camo's saved settings are loaded.
            style = TfStyleSettings.Load(generators[current]);
        }

        private void Build()
        {
            if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
            // Without a UI root the window stays null and OpenWindow reports it.
            if (uiDocument == null || uiDocument.rootVisualElement == null) return;
            window = new VisualElement();
            window.name = "texture-factory-window";
            window.style.position = Position.Absolute;
            window.style.left = 80f;
            window.style.top = 70f;
            window.style.width = 380f;
            window.style.paddingLeft = 10f;
            window.style.paddingRight = 10f;
            window.style.paddingTop = 8f;
            window.style.paddingBottom = 10f;
            window.style.backgroundColor = TfWidgets.Panel;
            TfWidgets.Round(window, 6f);
            TfWidgets.SetBorder(window, 1f, TfWidgets.LineStrong);

            window.Add(TfWidgets.SectionLabel("TEXTURE FACTORY"));
            var names = new List<string>();
            for (int i = 0; i < generators.Count; i++) names.Add(generators[i].label);
            var pick = new DropdownField("Pattern", names, current);
            pick.RegisterValueChangedCallback(e =>
            {
                // An unknown label gives -1 from IndexOf, which is clamped to the first generator.
                current = Mathf.Max(0, names.IndexOf(e.newValue));
                style = TfStyleSettings.Load(generators[current]);
                BuildOptions();
                Generate();
            });
            window.Add(pick);

            optionsBox = new VisualElement();
            window.Add(optionsBox);
            BuildOptions();

            preview = new Image();
            preview.scaleMode = ScaleMode.ScaleToFit;
            preview.style.height = 240f;
            preview.style.marginTop = 8f;
            window.Add(preview);

            VisualElement row = TfWidgets.Row();
            // Random.Range excludes its integer upper bound, so the seed falls between 1 and
            // int.MaxValue - 1 and is never 0.
            row.Add(MakeButton("New Seed", () => { seed = (uint)Random.Range(1, int.MaxValue); Generate(); }));
            row.Add(MakeButton("Add as Layer", AddAsLayer));
            row.Add(MakeButton("Close", CloseWindow));
            window.Add(row);
            // The window is added only once; later openings only toggle its display.
            uiDocument.rootVisualElement.Add(window);
        }

        // The generator's own options, the palette and the contrast, each regenerating the tile when changed.
        private void BuildOptions()
        {
            optionsBox.Clear();
            TfGenerator g = generators[current];
            for (int i = 0; i < g.options.Count; i++)
            {
                TfOption o = g.options[i];
                var labels = new List<string>();
                int index = 0;
                // Uses the stored value, or the option's default; if no choice matches it, the
                // first choice is shown.
                string value = style.options.TryGetValue(o.id, out string v) ? v : o.defaultValue;
                for (int k = 0; k < o.choices.Count; k++)
                {
                    labels.Add(o.choices[k].label);
                    if (o.choices[k].value == value) index = k;
                }
                // Options without choices get no field.
                if (labels.Count == 0) continue;
                var field = new DropdownField(o.label, labels, index);
                field.RegisterValueChangedCallback(e =>
                {
                    int k = labels.IndexOf(e.newValue);
                    // An unmatched label leaves the setting as it was but still regenerates.
                    if (k >= 0) style.options[o.id] = o.choices[k].value;
                    Generate();
                });
                optionsBox.Add(field);
            }
            var paletteLabels = new List<string>();
            int paletteIndex = 0;
            for (int i = 0; i < TfPalettes.All.Count; i++)
            {
                paletteLabels.Add(TfPalettes.All[i].label);
                if (TfPalettes.All[i].id == style.paletteId) paletteIndex = i;
            }
            var palette = new DropdownField("Palette", paletteLabels, paletteIndex);
            palette.RegisterValueChangedCallback(e =>
            {
                int k = paletteLabels.IndexOf(e.newValue);
                if (k >= 0) style.paletteId = TfPalettes.All[k].id;
                Generate();
            });
            optionsBox.Add(palette);
            var contrast = new Slider("Contrast", 0.2f, 3f);
            // Set without notification, so building the options does not trigger a render.
            contrast.SetValueWithoutNotify((float)style.contrast);
            contrast.RegisterValueChangedCallback(e => { style.contrast = e.newValue; Generate(); });
            optionsBox.Add(contrast);
        }

        private void Generate()
        {
            TfGenerator g = generators[current];
            // Seed and style values are copied into fresh parameters for each render.
            var p = new TfParams { seed = seed, contrast = style.contrast, midpoint = style.midpoint, grain = style.grain };
            foreach (KeyValuePair<string, string> o in style.options) p.options[o.Key] = o.Value;
            float[] field = g.Generate(size, size, p);
            // A null field keeps the previous tile and preview and skips saving.
            if (field == null) return;
            // Order matters: contrast, then optional inversion, then palette mapping, then the
            // rows are reversed before the texture is made.
            TfField.ApplyContrast(field, style.contrast, style.midpoint);
            if (style.invert) TfField.InvertInPlace(field);
            TfPalette palette = TfPalettes.Find(style.paletteId);
            Color32[] px = TfColorMap.FlipRows(TfColorMap.FieldToPixels(field, size, size, palette), size, size);
            // The old tile is destroyed so repeated renders do not pile up textures.
            if (result != null) Destroy(result);
            result = TfField.MakeTexture(px, size, size, "TextureFactory_" + g.id);
            if (preview != null) preview.image = result;
            // Settings are saved under the generator id only after a successful render.
            style.Save(g.id);
        }

        private void AddAsLayer()
        {
            // If no tile exists yet, one is rendered before the layer is added.
            if (result == null) Generate();
            if (layerManager == null || result == null)
            {
                Report("Load a model to add the texture as a layer.");
                return;
            }
            // A negative index from the layer manager means no layer was added.
            int index = layerManager.AddImageLayerUndoable(generators[current].label, result, false);
            Report(index >= 0 ? "Added the " + generators[current].label + " texture as a new layer." : "No room for another layer.");
        }

        private static Button MakeButton(string text, System.Action onClick)
        {
            var b = new Button(onClick);
            b.text = text;
            b.AddToClassList("tbtn");
            b.style.flexGrow = 1f;
            return b;
        }

        private void Report(string message)
        {
            // Falls back to the console when no status bar is set.
            if (statusBar != null) statusBar.SetStatus(message);
            else Debug.Log("[TextureFactory] " + message);
        }
    }
}
