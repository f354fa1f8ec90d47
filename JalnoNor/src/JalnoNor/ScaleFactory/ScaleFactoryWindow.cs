/*
 * Builds and drives a Unity UI Toolkit editor window for a procedural scale-skin generator, where
 * every control writes straight into the manager's shared settings. Setup creates the shell and
 * five pages, wires the page, preview-mode and preview-visibility callbacks, adds the Generate On
 * Model dock, then syncs the controls and starts the preset thumbnail job and the first preview.
 * Each edit goes through Changed, which clears the preset highlight, resyncs the sliders and marks
 * the preview dirty. Update polls two background Tasks (preview and thumbnails) and starts a new
 * preview only when none is running. TickDock mirrors the on-model baker's progress into the dock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using JalnoNor.FactoryWindow;
using JalnoNor.PBR;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace JalnoNor.ScaleFactory
{
    /// <summary>
    /// The Scale Factory window: little real-looking scales, aimed by the Hair Brush's lines.
    /// Presets, scale, color, model and export pages, a tiling preview, and a "Generate On Model"
    /// dock that grows the skin onto the loaded model.
    /// </summary>
    public class ScaleFactoryWindow : MonoBehaviour
    {
        /// <summary>
        /// Owner that runs the exports, the Hair Brush line count and the on-model baker; the close
        /// button and every export button call through it.
        /// </summary>
        public ScaleFactoryController controller;
        /// <summary>
        /// Holds the live settings, presets, generator and palette ids that every control reads and
        /// writes, and it saves them.
        /// </summary>
        public ScaleFactoryManager manager;
        public VisualElement host;
        public UIThemeController theme;

        /// <summary>
        /// Found on this GameObject or added to it in Setup; it owns the pages, the preview area,
        /// the status line and the dock.
        /// </summary>
        public FactoryWindowShell shell;
        public FactoryPresetList presetList;
        public FactoryGenerateDock dock;

        /// <summary>
        /// Set by HideVisual and cleared by Show; while true, Update neither ticks the dock nor
        /// starts preview jobs, though finished jobs are still collected.
        /// </summary>
        public bool hidden;

        /// <summary>
        /// Page ids passed to the shell and saved in settings.page; PageColor also serves as the
        /// "color" preview-mode value, so StartJob compares the mode against it.
        /// </summary>
        public const string PagePresets = "presets";
        public const string PageScales = "scales";
        public const string PageColor = "color";
        public const string PageModel = "model";
        public const string PageExport = "export";

        // Preview rendering
        public bool previewDirty;
        /// <summary>
        /// True from StartJob until FinishJob collects the task, whether it succeeded or faulted.
        /// </summary>
        public bool rendering;
        /// <summary>
        /// Wall time of the last preview job, from start to collection in Update, so it includes up
        /// to a frame of polling delay.
        /// </summary>
        public long lastRenderMs;
        /// <summary>
        /// The preview texture this window made; it is destroyed when replaced or when the window
        /// is destroyed.
        /// </summary>
        public Texture2D lastTile;
        /// <summary>
        /// Pending preview render; null when idle, and Update starts no new preview while it is
        /// set.
        /// </summary>
        private Task<Color32[]> job;
        /// <summary>
        /// Tile size captured at job start, so FinishJob builds the texture at the size the pixels
        /// were made at even if previewSize changes meanwhile.
        /// </summary>
        private int jobSize;
        /// <summary>
        /// One background task rendering every preset thumbnail, in preset order; while it runs it
        /// also holds back preview jobs.
        /// </summary>
        private Task<List<Color32[]>> thumbJob;
        public int previewSize = 512;
        /// <summary>
        /// One of "color", "normal" or "height", set by the shell's segmented control.
        /// </summary>
        public string previewMode = "color";
        private readonly Stopwatch jobClock = new Stopwatch();
        public int thumbSize = 96;
        /// <summary>
        /// Thumbnail textures made by FinishThumbs; this window destroys them in OnDestroy.
        /// </summary>
        public List<Texture2D> thumbTextures = new List<Texture2D>();
        /// <summary>
        /// Maps palette dropdown rows to palette keys, so a pick resolves by key rather than by
        /// list position.
        /// </summary>
        public ScalePaletteRows paletteRows = new ScalePaletteRows();
        /// <summary>
        /// Option dropdowns keyed by generator option id, used by SyncControlsFromSettings to set
        /// each to the stored choice.
        /// </summary>
        private readonly Dictionary<string, DarkDropdown> optionDrops = new Dictionary<string, DarkDropdown>();
        /// <summary>
        /// Every dropdown the window made, kept so CloseAllPopups can close any open popup.
        /// </summary>
        private readonly List<DarkDropdown> allDrops = new List<DarkDropdown>();

        private TextField seedField;
        private DarkDropdown paletteDrop;
        private VisualElement swatchStrip;
        private Toggle invertCheck;
        private Label linesLabel;
        private Label channelsLabel;

        /// <summary>
        /// These three lists are parallel: index i in each belongs to the same slider, appended
        /// together by AddSlider.
        /// </summary>
        private readonly List<Slider> sliders = new List<Slider>();
        private readonly List<Func<float>> sliderReads = new List<Func<float>>();
        private readonly List<Label> sliderValueLabels = new List<Label>();

        /// <summary>
        /// Seconds between idle readout refreshes in TickDock.
        /// </summary>
        public float readoutEvery = 0.25f;

        /// <summary>
        /// Expects the manager to be usable once EnsureReady returns; the page builders read its
        /// settings, generator options and presets.
        /// </summary>
        public void Setup(ScaleFactoryController owner, ScaleFactoryManager mgr, VisualElement hostElement)
        {
            controller = owner;
            manager = mgr;
            host = hostElement;
            manager.EnsureReady();

            // The theme is looked up in the scene, including inactive objects, only if none was
            // assigned.
            if (theme == null)
                theme = FindObjectOfType<UIThemeController>(true);

            shell = GetComponent<FactoryWindowShell>();
            if (shell == null)
                shell = gameObject.AddComponent<FactoryWindowShell>();
            // The close button asks the controller to hide this window and does nothing if there
            // is no controller.
            shell.Build(host, theme, "Scale Factory", "scalefactory-window",
                () => { if (controller != null) controller.HideWindow(this); });

            // Pages are built in this order, so the Color page adds its option dropdown and
            // sliders after the Scales page's into the same shared lists.
            BuildPresetsPage(shell.AddPage(PagePresets, "Presets",
                "Real reptiles, dinosaurs and fictional dragons, one click each."));
            BuildScalesPage(shell.AddPage(PageScales, "Scales",
                "Scale type, size, which way they point, and their shape."));
            BuildColorPage(shell.AddPage(PageColor, "Color",
                "Markings, palette and tone, and how big the scales are on the model."));
            BuildModelPage(shell.AddPage(PageModel, "Model",
                "How it lands on the model: tile scale, normal strength, Hair Brush lines, channels."));
            BuildExportPage(shell.AddPage(PageExport, "Export",
                "Send the tile to Textures, a PNG, a layer, a reference or a ModularPBR pack."));

            // Saves the current page on every page switch, so the next Setup reopens on it through
            // FinishPages.
            shell.onPageChanged = v =>
            {
                CloseAllPopups();                   // don't let a dropdown hang open on another page
                manager.settings.page = v;
                manager.Save();
                // A dye amount can change what's in the library (or switch the tinted swatches on)
                // while you're here - rebuild so the palette list is current when you look at it.
                if (v == PageColor) RebuildPaletteChoices();
            };
            // Opens the page stored in settings.
            shell.FinishPages(manager.settings.page);

            // A mode change only marks the preview dirty; the next Update starts the render.
            shell.onPreviewModeChanged = v =>
            {
                previewMode = v;
                previewDirty = true;
            };
            // The color option's value is PageColor, which is the same "color" string StartJob
            // checks for.
            shell.SetPreviewModes(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = PageColor, label = "Color", tooltip = "The skin as it will paint." },
                new SegmentedControl.Option { value = "normal", label = "Normal", tooltip = "The matching normal map." },
                new SegmentedControl.Option { value = "height", label = "Height", tooltip = "The height map: black = skin, white = tallest." }
            }, previewMode);

            // The dock's run and cancel buttons call Generate and Cancel.
            dock = shell.AddDock("Generate On Model", Generate, Cancel);
            dock.SetTooltip("Grow this skin on the loaded model, the scales' free edges pointing the way the Hair Brush lines say, into the Scales layer (made if there is none). One undo step.");

            // Turning the preview back on marks it dirty, because Update renders nothing while the
            // preview is hidden.
            shell.onPreviewShownChanged = on =>
            {
                manager.settings.previewShown = on;
                manager.Save();
                if (on) previewDirty = true;
            };
            shell.SetPreviewShown(manager.settings.previewShown);

            shell.Mount();

            // The controls are built at default positions and only take the stored values here;
            // RefreshReadouts then fills the dock and Model page text.
            SyncControlsFromSettings();
            RefreshReadouts();
            // Thumbnails start before the preview request, and Update will not start the preview
            // until the thumbnail task has been collected.
            StartThumbs();
            RequestPreview();
        }

        /// <summary>
        /// Unsubscribes the static gradient-library event, which would otherwise keep calling into
        /// this destroyed window, and frees every texture this window made.
        /// </summary>
        private void OnDestroy()
        {
            GradientPresetLibrary.UserGradientsChanged -= RebuildPaletteChoices;
            CloseAllPopups();
            if (lastTile != null)
            {
                Destroy(lastTile);
                lastTile = null;
            }
            for (int i = 0; i < thumbTextures.Count; i++)
                if (thumbTextures[i] != null) Destroy(thumbTextures[i]);
            thumbTextures.Clear();
        }

        // ---------------------------------------------------------------- visibility

        public void Show()
        {
            hidden = false;
            if (shell != null) shell.Show();
            RebuildPaletteChoices();
            RefreshReadouts();
            RequestPreview();
        }

        /// <summary>
        /// The dropdown popups are closed before the shell hides.
        /// </summary>
        public void HideVisual()
        {
            hidden = true;
            CloseAllPopups();   // a dropdown left open would hang in the viewport after you close this
            if (shell != null) shell.Hide();
        }

        // ---------------------------------------------------------------- page 1: presets

        private void BuildPresetsPage(VisualElement page)
        {
            // The preset list component is reused if present, and ApplyPreset is its click
            // handler.
            presetList = GetComponent<FactoryPresetList>();
            if (presetList == null)
                presetList = gameObject.AddComponent<FactoryPresetList>();
            page.Add(presetList.Build(theme, ApplyPreset));
            AddPresetGroup("Real reptiles", "real");
            AddPresetGroup("Dinosaurs", "dino");
            AddPresetGroup("Fictional", "fictional");
            page.Add(FactoryRows.Note("A preset only sets the controls on the other pages. Change anything after and you are on your own settings."));
        }

        /// <summary>
        /// Adds a heading, then each preset whose group string matches exactly, in manager order; a
        /// preset in none of the three groups gets no row.
        /// </summary>
        private void AddPresetGroup(string title, string group)
        {
            presetList.AddGroup(title);
            for (int i = 0; i < manager.presets.Count; i++)
                if (manager.presets[i].group == group)
                    presetList.AddRow(i, manager.presets[i].label, manager.presets[i].hint);
        }

        /// <summary>
        /// An index out of range is ignored. The manager writes the preset into the live settings,
        /// then every control is resynced from them.
        /// </summary>
        public void ApplyPreset(int index)
        {
            if (index < 0 || index >= manager.presets.Count) return;
            ScalePreset preset = manager.presets[index];
            manager.ApplyPreset(index);
            SyncControlsFromSettings();
            presetList.SetSelected(index);
            RequestPreview();
            // Example: a preset labelled "A" with hint "B" shows "A: B." in the status line.
            Status(preset.label + ": " + preset.hint + ".");
        }

        // ---------------------------------------------------------------- page 2: scales

        private void BuildScalesPage(VisualElement page)
        {
            ScaleFactorySettings s = manager.settings;
            page.Add(FactoryRows.Section("Seed"));
            VisualElement seed = TfWidgets.Row();
            seed.style.marginTop = 3;
            seed.Add(FactoryRows.RowLabel("Seed"));
            // Typing a seed writes it straight into settings and counts as an edit.
            seedField = TfWidgets.NumberField(s.seed, v =>
            {
                manager.settings.seed = v;
                Changed();
            });
            seed.Add(seedField);
            // Roll asks the manager for a new seed and puts it into the field without notifying,
            // so the field's own callback does not run a second time.
            Button roll = MakeButton("Roll", () =>
            {
                manager.RollSeed();
                seedField.SetValueWithoutNotify(manager.settings.seed.ToString());
                Changed();
            });
            roll.style.flexGrow = 0;
            roll.style.width = 60;
            roll.tooltip = "Roll a new seed - same skin, different scales";
            seed.Add(roll);
            page.Add(seed);

            page.Add(FactoryRows.Section("Scales"));
            AddOptionDrop(page, "type");
            AddOptionDrop(page, "size");
            AddOptionDrop(page, "lie");

            page.Add(FactoryRows.Section("Shape"));
            // Each slider reads its value back through the lambda, cast to float, so
            // RefreshSliders can re-read settings after a preset or any edit.
            AddSlider(page, "Irregular", 0f, 1f, () => (float)manager.settings.irregularity,
                v => { manager.settings.irregularity = v; },
                "0 = a perfect lattice. 1 = scales wander, vary in size and twist.");
            AddSlider(page, "Gap", 0f, 1f, () => (float)manager.settings.gap,
                v => { manager.settings.gap = v; }, "How much skin shows between the scales.");
            AddSlider(page, "Relief", 0f, 2f, () => (float)manager.settings.relief,
                v => { manager.settings.relief = v; }, "How tall the scales are, in the normal and height maps.");
            AddSlider(page, "Edge shadow", 0f, 1f, () => (float)manager.settings.edge,
                v => { manager.settings.edge = v; }, "Dark rims, and the shadow a free edge throws on the scale under it.");

            page.Add(FactoryRows.Section("Hide"));
            AddSlider(page, "Pebbling", 0f, 1f, () => (float)manager.settings.pebble,
                v => { manager.settings.pebble = v; },
                "Tiny bumps on every scale and the skin between. 0.5 = the type's own, 0 = smooth, 1 = rough on any type.");
            AddSlider(page, "Folds", 0f, 1f, () => (float)manager.settings.folds,
                v => { manager.settings.folds = v; },
                "Skin creases that cut across the scales, like a bending neck. 0 = none.");
            AddSlider(page, "Big lumps", 0f, 1f, () => (float)manager.settings.macro,
                v => { manager.settings.macro = v; },
                "A second level: big rounded pads or folds with deep creases, the scales riding on top (hadrosaur). 0.5 = the type's own, 0 = none, 1 = lumps on any type.");
        }

        /// <summary>
        /// Looks up the generator option by id; if none exists, no dropdown is added and
        /// SyncControlsFromSettings skips that id.
        /// </summary>
        private void AddOptionDrop(VisualElement parent, string optId)
        {
            List<TfOption> options = manager.generator.options;
            TfOption option = null;
            for (int i = 0; i < options.Count; i++)
                if (options[i].id == optId) { option = options[i]; break; }
            if (option == null) return;

            // Labels and values share indexes, so row k in the dropdown stores values[k] in the
            // settings.
            List<string> labels = new List<string>();
            List<string> values = new List<string>();
            for (int i = 0; i < option.choices.Count; i++)
            {
                labels.Add(option.choices[i].label);
                values.Add(option.choices[i].value);
            }
            // Starts on row 0; SyncControlsFromSettings sets the stored choice afterwards.
            parent.Add(FactoryRows.Dropdown(option.label, labels, 0, null, k =>
            {
                // An out-of-range row index is ignored.
                if (k < 0 || k >= values.Count) return;
                manager.settings.options[optId] = values[k];
                Changed();
            }, out DarkDropdown drop));
            optionDrops[optId] = drop;
            allDrops.Add(drop);
        }

        // ---------------------------------------------------------------- page 3: color

        private void BuildColorPage(VisualElement page)
        {
            page.Add(FactoryRows.Section("Markings"));
            AddOptionDrop(page, "markings");
            // The only slider here that goes negative: -1 to 1, with 0 in the middle.
            AddSlider(page, "Marking", -1f, 1f, () => (float)manager.settings.marking,
                v => { manager.settings.marking = v; },
                "How strong the markings are. Left of center they are darker than the scales, right of center lighter.");
            AddSlider(page, "Variation", 0f, 1f, () => (float)manager.settings.variation,
                v => { manager.settings.variation = v; }, "Scale-to-scale tone scatter.");
            AddSlider(page, "Dry brush", 0f, 1f, () => (float)manager.settings.dryBrush,
                v => { manager.settings.dryBrush = v; },
                "Light caught on the tops of the scales and pebbles, like a dry-brushed model. 0 = none.");

            // The palette list is rebuilt whenever a gradient is added or changed (see
            // RebuildPaletteChoices) - the rows are data, not typed: builtins, your saved
            // gradients, your dye swatches, the preview brush color. What's picked is a row
            // key, not a list position, so nothing resolves against a stale list.
            page.Add(FactoryRows.Section("Palette"));
            // Created with no rows and index -1; RebuildPaletteChoices fills it.
            page.Add(FactoryRows.Dropdown("Palette", new List<string>(), -1,
                "The colors the gray tile is mapped through: a reptile ramp, the brush color as a gray-style ramp, or any gradient (read dark to light). A gradient or brush color is taken as it is when picked; pick it again to take later changes.",
                row =>
                {
                    // A row with no palette key, where Resolve returns null or empty, changes
                    // nothing.
                    string pick = paletteRows.Resolve(row);
                    if (string.IsNullOrEmpty(pick)) return;
                    manager.settings.paletteId = pick;
                    // Rebuilding the choices after the pick moves the placeholder and the selected
                    // row to the new key.
                    RebuildPaletteChoices();   // the placeholder follows the pick
                    RebuildSwatches();
                    Changed();
                }, out paletteDrop));
            allDrops.Add(paletteDrop);
            RebuildPaletteChoices();
            // Removing before adding keeps one subscription even if this page is built again on
            // the same window.
            GradientPresetLibrary.UserGradientsChanged -= RebuildPaletteChoices;
            GradientPresetLibrary.UserGradientsChanged += RebuildPaletteChoices;
            swatchStrip = FactoryRows.SwatchStrip();
            page.Add(swatchStrip);

            page.Add(FactoryRows.Section("Tone"));
            AddSlider(page, "Contrast", 0.2f, 2f, () => (float)manager.settings.contrast,
                v => { manager.settings.contrast = v; }, null);
            AddSlider(page, "Midpoint", 0.2f, 0.8f, () => (float)manager.settings.midpoint,
                v => { manager.settings.midpoint = v; }, null);
            AddSlider(page, "Grain", 0f, 0.2f, () => (float)manager.settings.grain,
                v => { manager.settings.grain = v; }, null);
            AddSlider(page, "Brightness", -0.5f, 0.5f, () => (float)manager.settings.brightness,
                v => { manager.settings.brightness = v; }, null);
            invertCheck = FactoryRows.Check("Invert", manager.settings.invert,
                "Dark becomes light. Runs before Brightness.", theme,
                on => { manager.settings.invert = on; Changed(); });
            page.Add(invertCheck);

            page.Add(FactoryRows.Section("On the model"));
            // Tile scale and Strength are also added on the Model page, so each setting has two
            // sliders; RefreshSliders after every edit keeps the pair showing the same value.
            AddTileScale(page);
            AddStrength(page);
        }

        /// <summary>
        /// Shared by the Color and Model pages; each call adds a separate slider bound to the same
        /// setting.
        /// </summary>
        private void AddTileScale(VisualElement page)
        {
            AddSlider(page, "Tile scale", 0.02f, 1f, () => (float)manager.settings.tileScale,
                v => { manager.settings.tileScale = v; },
                "How much of the model one tile's worth of scales covers. Smaller = smaller scales on the model.");
        }

        private void AddStrength(VisualElement page)
        {
            AddSlider(page, "Strength", 0f, 2f, () => (float)manager.settings.normalStrength,
                v => { manager.settings.normalStrength = v; },
                "Steepness of the normal map, on the model and in Save Normal PNG.");
        }

        // ---------------------------------------------------------------- page 4: model

        private void BuildModelPage(VisualElement page)
        {
            page.Add(FactoryRows.Section("On the model"));
            AddTileScale(page);
            AddStrength(page);

            page.Add(FactoryRows.Section("Aim"));
            // Text filled by RefreshReadouts.
            linesLabel = FactoryRows.Note("");
            linesLabel.style.color = TfWidgets.TextMid;
            page.Add(linesLabel);

            page.Add(FactoryRows.Section("Channels"));
            channelsLabel = FactoryRows.Note("");
            channelsLabel.style.color = TfWidgets.TextMid;
            page.Add(channelsLabel);
            // This note is fixed text; the live channel list is in channelsLabel.
            page.Add(FactoryRows.Note("Which maps land on the model is set by the channel chips in the viewport corner: Normal and Height are written only with PBR on and their chip lit; the Height chip's value is how tall the scales stand. On the model the scales are scattered in 3D so they match across every UV seam; they keep their type, size and markings but not the tile's exact rows."));
        }

        // ---------------------------------------------------------------- page 5: export

        private void BuildExportPage(VisualElement page)
        {
            page.Add(FactoryRows.Section("Tile size"));
            // An output size that is not one of these strings gets index -1, so the dropdown shows
            // row 1 ("512") without changing manager.outputSize.
            List<string> sizes = new List<string> { "256", "512", "1024", "2048", "4096" };
            int sizeIndex = sizes.IndexOf(manager.outputSize.ToString());
            page.Add(FactoryRows.Dropdown("Size", sizes, sizeIndex < 0 ? 1 : sizeIndex,
                "Scales grow with the tile: 1024 is the same skin as 512 drawn finer, not more scales.",
                i =>
                {
                    // The choice is written into manager.outputSize only; Changed is not called,
                    // so the preview, which renders at previewSize, is not redrawn.
                    if (i >= 0 && i < sizes.Count && int.TryParse(sizes[i], out int size))
                        manager.outputSize = size;
                }, out DarkDropdown sizeDrop));
            allDrops.Add(sizeDrop);

            page.Add(FactoryRows.Section("Send the tile"));
            page.Add(FactoryRows.ButtonRow(
                MakeButton("To Texture", () => Status(controller.OutputToTexture())),
                MakeButton("Save PNG", () => Status(controller.OutputToPng()))));
            page.Add(FactoryRows.ButtonRow(
                MakeButton("To Layer", () => Status(controller.OutputToLayer())),
                MakeButton("To Reference", () => Status(controller.OutputToReference()))));

            page.Add(FactoryRows.Section("Matching maps"));
            Button normal = MakeButton("Save Normal PNG", () => Status(controller.OutputNormalToPng()));
            normal.tooltip = "The tile's matching normal map - same seed, size and scales as Save PNG.";
            Button height = MakeButton("Save Height PNG (16-bit)", () => Status(controller.OutputHeightToPng()));
            height.tooltip = "The tile's height map: black = skin between the scales, white = the tallest point.";
            page.Add(FactoryRows.ButtonRow(normal, height));

            page.Add(FactoryRows.Section("Material pack"));
            Button export = MakeButton("Export Modular PBR...", ExportModularPbr);
            export.tooltip = "Opens the ModularPBR Factory with this tile's maps filled in; name it there and save the .mpbr.";
            page.Add(FactoryRows.ButtonRow(export));
            page.Add(FactoryRows.Note("Sends Color, Normal and Height at the tile size above."));
        }

        /// <summary>
        /// Renders color, normal and height at the export size on the calling thread. Without a
        /// color map nothing is sent; a missing normal or height map is left out of the list.
        /// </summary>
        public void ExportModularPbr()
        {
            int size = manager.outputSize;
            var maps = new List<KeyValuePair<string, Texture2D>>();
            Texture2D color = manager.Generate(size);
            if (color == null) { Status("Could not generate the tile."); return; }
            maps.Add(new KeyValuePair<string, Texture2D>(PageColor, color));
            Texture2D normal = manager.GenerateNormal(size);
            if (normal != null) maps.Add(new KeyValuePair<string, Texture2D>("normal", normal));
            Texture2D height = manager.GenerateHeight(size);
            if (height != null) maps.Add(new KeyValuePair<string, Texture2D>("height", height));
            Status(FactoryMpbrHandoff.Send("Scale Factory", manager.OutputName(), maps));
        }

        // ---------------------------------------------------------------- on the model

        public void Generate()
        {
            if (controller == null || controller.baker == null)
            {
                Status("Generate On Model is not available.");
                return;
            }
            Status(controller.GrowOnModel(null, false));
        }

        /// <summary>
        /// Does nothing unless a bake is running, so a stray cancel press is harmless.
        /// </summary>
        public void Cancel()
        {
            if (controller == null || controller.baker == null || !controller.baker.isBaking)
                return;
            controller.baker.Cancel();
            if (dock != null) dock.MarkCancelling();
            Status("Cancelling...");
        }

        /// <summary>
        /// Whether the previous TickDock saw a bake running; used to run the finish steps once when
        /// a bake ends.
        /// </summary>
        private bool wasBaking;
        /// <summary>
        /// Time of the last RefreshReadouts, in unscaled seconds.
        /// </summary>
        private float readoutAt;

        /// <summary>
        /// Each visible frame, the dock shows progress while the baker runs. On the first idle
        /// frame after a bake it goes back to idle, shows the bake's status and refreshes.
        /// Otherwise the readouts are refreshed every readoutEvery seconds.
        /// </summary>
        private void TickDock()
        {
            if (dock == null) return;
            ScaleOnModelBaker baker = controller != null ? controller.baker : null;
            bool baking = baker != null && baker.isBaking;
            if (baking)
            {
                wasBaking = true;
                dock.ShowRunning(baker.progress, baker.stage);
            }
            else
            {
                if (wasBaking)
                {
                    wasBaking = false;
                    dock.ShowIdle();
                    if (baker != null) Status(baker.statusText);
                    RefreshReadouts();   // a new layer, or a new selection to wait for
                }
                // A late-arriving mask shows up here without a bake ever running.
                if (Time.unscaledTime - readoutAt >= readoutEvery)
                    RefreshReadouts();
            }
        }

        // ---------------------------------------------------------------- readouts

        public void RefreshReadouts()
        {
            // Stamped first, so the early return without a baker still resets TickDock's idle
            // timer.
            readoutAt = Time.unscaledTime;
            ScaleOnModelBaker baker = controller != null ? controller.baker : null;
            if (baker == null)
            {
                if (dock != null) dock.SetDescription("Generate On Model is not wired.");
                return;
            }
            // The baker's channel mask and plain-stroke components are found in the scene once,
            // then reused.
            if (baker.writeMask == null)
                baker.writeMask = FindObjectOfType<ChannelWriteMask>();
            if (baker.plainStroke == null)
                baker.plainStroke = FindObjectOfType<PlainStrokeChannels>(true);

            List<string> notes = new List<string>();
            // Plan returns the channel text and appends any caveats to notes, which are shown
            // under the channel list.
            string channels = FactoryChannels.Plan(baker.paintEngine, baker.writeMask, baker.plainStroke,
                true, true, false, false, notes);
            int lines = controller.HairLineCount();
            // A layer manager with at least one layer counts as a loaded model here.
            bool hasModel = baker.layerManager != null && baker.layerManager.HasLayers();

            if (dock != null)
                dock.SetDescription(hasModel
                    ? FactoryChannels.Sentence("Grows scales on the loaded model", baker.layerName, channels, lines, "free edges pointing")
                    : "Load a model first - Generate On Model grows the scales into a paint layer on it.");

            // Example: 0 lines gives the straight-down hint, 1 gives "Scales point along 1 Hair
            // Brush line.", and 3 gives "...3 Hair Brush lines."
            if (linesLabel != null)
                linesLabel.text = lines == 0
                    ? "No Hair Brush lines yet - the scales' free edges point straight down. Draw lines with the Hair Brush to aim them (head to tail)."
                    : "Scales point along " + lines + (lines == 1 ? " Hair Brush line." : " Hair Brush lines.");

            if (channelsLabel != null)
                channelsLabel.text = "Writes " + channels + "." +
                    (notes.Count > 0 ? "\n" + string.Join("\n", notes.ToArray()) + "." : "");
        }

        /// <summary>
        /// Writes settings into every control without firing their callbacks, so presets and
        /// restores don't count as user edits.
        /// </summary>
        public void SyncControlsFromSettings()
        {
            ScaleFactorySettings s = manager.settings;
            if (seedField != null)
                seedField.SetValueWithoutNotify(s.seed.ToString());

            List<TfOption> options = manager.generator.options;
            for (int i = 0; i < options.Count; i++)
            {
                TfOption option = options[i];
                if (!optionDrops.TryGetValue(option.id, out DarkDropdown drop)) continue;
                // A missing setting falls back to the option's default, and a value that matches
                // no choice shows row 0.
                string value = s.options.ContainsKey(option.id) ? s.options[option.id] : option.defaultValue;
                int index = 0;
                for (int j = 0; j < option.choices.Count; j++)
                    if (option.choices[j].value == value) { index = j; break; }
                drop.SetIndex(index);
            }

            RebuildPaletteChoices();
            RebuildSwatches();
            FactoryRows.SetCheck(invertCheck, s.invert, theme);
            RefreshSliders();
        }

        /// <summary>
        /// Safe to call before the Color page exists or from the gradient event: without the
        /// dropdown or settings it returns. The rows are rebuilt from the manager's palette ids,
        /// and the selection is found by key.
        /// </summary>
        public void RebuildPaletteChoices()
        {
            if (paletteDrop == null || manager == null || manager.settings == null) return;
            paletteRows.Build(manager.paletteIds);
            paletteDrop.SetChoices(paletteRows.labels);
            paletteDrop.SetRowKinds(paletteRows.kinds);
            paletteDrop.placeholder = ScalePalettes.Find(manager.settings.paletteId).label;
            paletteDrop.SetIndex(paletteRows.RowOf(manager.settings.paletteId));
        }

        public void RebuildSwatches()
        {
            // The strip shows the current palette's stops, light to dark.
            FactoryRows.FillSwatch(swatchStrip,
                TfColorMap.StopsLightToDark(ScalePalettes.Find(manager.settings.paletteId)));
        }

        /// <summary>
        /// The common step after every user edit: the preset highlight is cleared because the
        /// settings no longer match one, the sliders are resynced, and the preview is marked dirty.
        /// </summary>
        private void Changed()
        {
            if (presetList != null) presetList.SetSelected(-1);
            RefreshSliders();
            RequestPreview();
        }

        // ---------------------------------------------------------------- preview job

        public void RequestPreview()
        {
            previewDirty = true;
        }

        /// <summary>
        /// Finished tasks are collected even while hidden, so their results are not lost. A new
        /// preview starts only when the window is visible, the preview is shown and dirty, and
        /// neither task is running.
        /// </summary>
        private void Update()
        {
            if (!hidden) TickDock();

            if (thumbJob != null && thumbJob.IsCompleted) FinishThumbs();
            if (job != null && job.IsCompleted) FinishJob();

            if (hidden || shell == null || !shell.previewShown || !previewDirty || job != null || thumbJob != null)
                return;
            StartJob();
        }

        /// <summary>
        /// If the manager cannot generate, previewDirty stays true and the next frame tries again.
        /// Every input is copied into locals before Task.Run, so the worker never reads settings
        /// the UI thread may change.
        /// </summary>
        private void StartJob()
        {
            if (manager == null || !manager.CanGenerate()) return;

            // Cleared before the job starts, so an edit during the render sets it again and causes
            // one more render after this one.
            previewDirty = false;
            rendering = true;
            TfParams p = manager.BuildParams();
            ScaleKnobs k = manager.BuildKnobs();
            bool inv = manager.settings.invert;
            double bright = manager.settings.brightness;
            string pal = manager.settings.paletteId;
            int size = previewSize;
            ScaleFactoryManager mgr = manager;
            string mode = previewMode;
            double strength = manager.settings.normalStrength;
            jobSize = size;
            jobClock.Reset();
            jobClock.Start();

            job = Task.Run(() =>
            {
                // Color mode renders through the palette; the other modes make a raw height field
                // and turn it into a normal map or height pixels.
                if (mode == PageColor)
                    return mgr.RenderPixels(size, p, k, inv, bright, pal, null);
                float[] heights = new float[size * size];
                mgr.generator.Generate(size, size, p, k, heights);
                if (mode == "normal")
                    return ScaleNormalMap.FromHeights(heights, size, size, strength);
                return ScaleNormalMap.HeightPixels(heights, size, size);
            });
        }

        /// <summary>
        /// The task reference is cleared first, so Update can start the next job on the following
        /// frame whatever the outcome.
        /// </summary>
        private void FinishJob()
        {
            Task<Color32[]> done = job;
            job = null;
            rendering = false;
            jobClock.Stop();
            lastRenderMs = jobClock.ElapsedMilliseconds;

            // A faulted render is logged and reported; the previous preview texture stays on
            // screen.
            if (done.IsFaulted)
            {
                Debug.LogError("[ScaleFactory] Preview render failed: " + done.Exception);
                Status("The preview failed to render - see the log.");
                return;
            }

            Texture2D tex = manager.PixelsToTexture(done.Result, jobSize, "ScaleFactoryPreview");
            if (tex == null) return;
            // The old texture is destroyed only after a new one exists, so a failed conversion
            // leaves the previous preview.
            if (lastTile != null) Destroy(lastTile);
            lastTile = tex;
            if (shell != null) shell.SetPreviewTexture(lastTile);

            bool baking = controller != null && controller.baker != null && controller.baker.isBaking;
            // The timing line is shown only if no newer edit is waiting and no bake is running, so
            // it does not overwrite the baker's messages.
            if (!previewDirty && !baking)
                Status("Seed " + manager.settings.seed + " - output " + manager.outputSize + "px - preview took " + lastRenderMs + " ms");
            // Settings are saved after each successful preview, so edits persist at most one
            // render behind.
            manager.Save();
        }

        // ---------------------------------------------------------------- thumbnails

        private void StartThumbs()
        {
            if (manager == null || !manager.CanGenerate() || manager.presets.Count == 0) return;

            List<TfParams> prm = new List<TfParams>();
            List<ScaleKnobs> knobs = new List<ScaleKnobs>();
            List<string> pals = new List<string>();
            for (int i = 0; i < manager.presets.Count; i++)
            {
                ScaleFactorySettings s = manager.settings.Clone();
                manager.ApplyPreset(i, s);
                prm.Add(manager.BuildParams(s));
                knobs.Add(s.ToKnobs());
                pals.Add(s.paletteId);
            }
            int size = thumbSize;
            ScaleFactoryManager mgr = manager;

            thumbJob = Task.Run(() =>
            {
                List<Color32[]> result = new List<Color32[]>();
                for (int i = 0; i < prm.Count; i++)
                    result.Add(mgr.RenderPixels(size, prm[i], knobs[i], false, 0d, pals[i], null));
                return result;
            });
        }

        /// <summary>
        /// Result index i is preset index i, since both lists were built in preset order; a null
        /// entry leaves that preset without a thumbnail.
        /// </summary>
        private void FinishThumbs()
        {
            Task<List<Color32[]>> done = thumbJob;
            thumbJob = null;
            if (done.IsFaulted)
            {
                Debug.LogError("[ScaleFactory] Thumbnails failed: " + done.Exception);
                return;
            }
            List<Color32[]> pixels = done.Result;
            for (int i = 0; i < pixels.Count; i++)
            {
                if (pixels[i] == null) continue;
                Texture2D tex = manager.PixelsToTexture(pixels[i], thumbSize, "ScaleFactoryThumb" + i);
                thumbTextures.Add(tex);
                if (presetList != null) presetList.SetThumb(i, tex);
            }
        }

        // ---------------------------------------------------------------- helpers

        private void Status(string msg)
        {
            if (shell != null) shell.Status(msg);
        }

        /// <summary>
        /// Looks up the theme if it is still null.
        /// </summary>
        private Button MakeButton(string text, Action onClick)
        {
            if (theme == null)
                theme = FindObjectOfType<UIThemeController>(true);
            return TfWidgets.Button(text, onClick, theme);
        }

        private void CloseAllPopups()
        {
            for (int i = 0; i < allDrops.Count; i++)
                if (allDrops[i] != null) allDrops[i].ClosePopup();
        }

        /// <summary>
        /// The slider starts at read(); a move writes through write, then runs Changed. The slider,
        /// the reader and the value label are stored at the same index.
        /// </summary>
        private void AddSlider(VisualElement parent, string name, float lo, float hi, Func<float> read, Action<float> write, string tip)
        {
            parent.Add(FactoryRows.Slider(name, lo, hi, read(), tip, null, v =>
            {
                write(v);
                Changed();
            }, out Slider slider, out Label valueLabel));
            sliders.Add(slider);
            sliderReads.Add(read);
            sliderValueLabels.Add(valueLabel);
        }

        /// <summary>
        /// Values are set without notifying, so resyncing never runs Changed again. The 1e-6 check
        /// skips sliders already at the value, while every value label is rewritten.
        /// </summary>
        private void RefreshSliders()
        {
            for (int i = 0; i < sliders.Count; i++)
            {
                float v = sliderReads[i]();
                if (Mathf.Abs(sliders[i].value - v) > 1e-6f)
                    sliders[i].SetValueWithoutNotify(v);
                sliderValueLabels[i].text = FactoryRows.Fixed2(v);
            }
        }
    }
}
