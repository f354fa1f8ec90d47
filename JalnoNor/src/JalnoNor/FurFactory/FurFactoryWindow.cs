using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using JalnoNor.FactoryWindow;
using JalnoNor.PBR;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.FurFactory
{
	// Fur Factory's own window, same shape as the other factories: the shared
	// FactoryWindowShell (title bar, rail, status, Generate dock, persisted
	// page) with the preview on. It builds its pages, owns navigation and the
	// async preview, and hands outputs to FurFactoryController.
	//
	// The preview render runs on a worker thread (RenderPixels never calls
	// Unity), the main thread finishes it, and at most one render is in flight.
	//
	// Generate On Model goes through the controller's FurOnModelBaker, which
	// grows the fur into the Fur layer on the loaded model.
	public class FurFactoryWindow : MonoBehaviour
	{
		// The preview is square.
		public int previewSize = 512;
		// Which map the preview renders and the Color/Normal strip shows:
		// "color" the coat as it will paint, "normal" the matching normal map.
		// Per-session, not persisted.
		public string previewMode = "color";

		Task<Color32[]> job;
		int jobSize;
		readonly System.Diagnostics.Stopwatch jobClock = new System.Diagnostics.Stopwatch();

		// The gallery thumbnails: one small render per preset, done off the main
		// thread alongside the preview and handed to the preset list when they
		// come in.
		public int thumbSize = 96;
		Task<List<Color32[]>> thumbJob;
		public List<Texture2D> thumbTextures = new List<Texture2D>();

		public FurFactoryController controller;
		public FurFactoryManager manager;
		public VisualElement host;
		public UIThemeController theme;

		public FactoryWindowShell shell;
		public FactoryPresetList presetList;
		public FactoryGenerateDock dock;

		public bool hidden;

		public const string PagePresets = "presets";
		public const string PageFur = "fur";
		public const string PageColor = "color";
		public const string PageModel = "model";
		public const string PageExport = "export";

		public bool previewDirty;
		public bool rendering;
		public long lastRenderMs;
		public Texture2D lastTile;

		public void Setup(FurFactoryController owner, FurFactoryManager mgr, VisualElement hostElement)
		{
			controller = owner;
			manager = mgr;
			host = hostElement;
			manager.EnsureReady();

			if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

			shell = GetComponent<FactoryWindowShell>();
			if (shell == null) shell = gameObject.AddComponent<FactoryWindowShell>();
			shell.Build(host, theme, "Fur Factory", "furfactory-window",
				() => { if (controller != null) controller.HideWindow(this); });

			BuildPresetsPage(shell.AddPage(PagePresets, "Presets", "Coats to start from, one click each."));
			BuildFurPage(shell.AddPage(PageFur, "Fur", "Coat, hair length, which way it lies, markings."));
			BuildColorPage(shell.AddPage(PageColor, "Color", "Palette and tone, and how big the hair is on the model."));
			BuildModelPage(shell.AddPage(PageModel, "Model", "How it lands on the model: hair scale, normal strength, Hair Brush lines, channels."));
			BuildExportPage(shell.AddPage(PageExport, "Export", "Send the tile to Textures, a PNG, a layer, a reference or a ModularPBR pack."));

			// Popups are closed before the page changes, and the page is saved at once so it comes
			// back on the next open.
			shell.onPageChanged = v => { CloseAllPopups(); manager.settings.page = v; manager.Save(); };
			shell.FinishPages(manager.settings.page);

			// Only the preview map changes, so the current render is left alone; the next free
			// frame renders the new mode.
			shell.onPreviewModeChanged = v => { previewMode = v; previewDirty = true; };
			shell.SetPreviewModes(new List<SegmentedControl.Option>
			{
				new SegmentedControl.Option { value = PageColor, label = "Color", tooltip = "The coat as it will paint." },
				new SegmentedControl.Option { value = "normal", label = "Normal", tooltip = "The matching normal map, from the same strands." },
			}, previewMode);

			// Generate and Cancel come through here. TickDock keeps the dock's running and idle
			// state in step with the baker.
			dock = shell.AddDock("Generate On Model", Generate, Cancel);
			dock.SetTooltip("Grow this coat on the loaded model, lying the way the Hair Brush lines say, into the Fur layer (made if there is none). One undo step.");

			shell.onPreviewShownChanged = on =>
			{
				manager.settings.previewShown = on;
				manager.Save();
				// Rendering stops while the preview is hidden, so showing it again needs a fresh
				// render.
				if (on) previewDirty = true;
			};
			shell.SetPreviewShown(manager.settings.previewShown);

			shell.Mount();
			// Controls are filled from settings only after every page has been built, since this
			// reads the dropdowns and sliders those builds register.
			SyncControlsFromSettings();
			RefreshReadouts();
			// Thumbnails start before the first preview is requested; Update holds the preview
			// until they are done.
			StartThumbs();
			RequestPreview();
		}

		void OnDestroy()
		{
			CloseAllPopups();
			// The last displayed preview texture and the thumbnails.
			if (lastTile != null) { Destroy(lastTile); lastTile = null; }
			for (int i = 0; i < thumbTextures.Count; i++)
				if (thumbTextures[i] != null) Destroy(thumbTextures[i]);
			thumbTextures.Clear();
		}

		public void Show()
		{
			hidden = false;
			if (shell != null) shell.Show();
			RefreshReadouts();
			RequestPreview();
		}

		public void HideVisual()
		{
			hidden = true;
			CloseAllPopups();
			if (shell != null) shell.Hide();
		}

		// ---- Pages --------------------------------------------------------

		// Presets: the coats as a gallery, one tile per preset, the thumbnails
		// rendered by a job off the main thread. A preset sets every coat choice
		// (and the palette) but leaves the sliders - tone, hair scale, normal
		// strength - where you put them.
		void BuildPresetsPage(VisualElement page)
		{
			presetList = GetComponent<FactoryPresetList>();
			if (presetList == null) presetList = gameObject.AddComponent<FactoryPresetList>();
			page.Add(presetList.Build(theme, ApplyPreset));

			presetList.AddGroup("Coats");
			for (int i = 0; i < manager.presets.Count; i++)
				presetList.AddRow(i, manager.presets[i].label, manager.presets[i].hint);

			page.Add(FactoryRows.Note("A preset sets the coat, length, direction, markings and palette. Tone, hair scale and strength stay yours."));
		}

		public void ApplyPreset(int index)
		{
			// An index out of range is ignored, leaving settings and selection as they were.
			if (index < 0 || index >= manager.presets.Count) return;
			FurPreset p = manager.presets[index];
			manager.ApplyPreset(index);
			SyncControlsFromSettings();
			// Set after SyncControlsFromSettings; those writes go without notify, so Changed does
			// not clear the selection again.
			presetList.SetSelected(index);
			RequestPreview();
			Status(p.label + ": " + p.hint + ".");
		}

		// The params a preset renders at, for the gallery thumbnails: the current
		// settings' coat with the preset's coat, length, direction and markings
		// (the seed and palette come along as they are; the preset's palette is
		// passed separately).
		TfParams PresetParams(int index)
		{
			TfParams p = manager.BuildParams();
			FurPreset pr = manager.presets[index];
			// A copy of the options is made, so writing the preset's choices never changes the
			// dictionary that manager.BuildParams handed back.
			p.options = new Dictionary<string, string>(p.options);
			p.options["coat"] = pr.coat;
			p.options["length"] = pr.length;
			p.options["flow"] = pr.flow;
			p.options["markings"] = pr.markings;
			return p;
		}

		// Fur: the seed, the coat, and the on-model clumping and shadow.
		void BuildFurPage(VisualElement page)
		{
			FurFactorySettings s = manager.settings;

			// Seed
			page.Add(FactoryRows.Section("Seed"));
			VisualElement seedRow = TfWidgets.Row();
			seedRow.style.marginTop = 3;
			seedRow.Add(FactoryRows.RowLabel("Seed"));
			seedField = TfWidgets.NumberField(s.seed, v => { manager.settings.seed = v; Changed(); });
			seedRow.Add(seedField);
			Button roll = MakeButton("Roll", () =>
			{
				manager.RollSeed();
				// RollSeed changes the setting directly, so the field is updated without notify to
				// avoid a second change event.
				seedField.SetValueWithoutNotify(manager.settings.seed.ToString());
				Changed();
			});
			roll.style.flexGrow = 0;
			roll.style.width = 60f;
			roll.tooltip = "Roll a new seed - same coat, different hairs";
			seedRow.Add(roll);
			page.Add(seedRow);

			// Coat
			page.Add(FactoryRows.Section("Coat"));
			List<TfOption> opts = manager.generator.options;
			for (int i = 0; i < opts.Count; i++)
				AddOptionDrop(page, opts[i]);

			// On the model only: neither value shows in the flat tile.
			page.Add(FactoryRows.Section("On the model only"));
			AddSlider(page, "Clumping", 0f, 1f, () => manager.settings.clump, v => manager.settings.clump = v,
				"Lock tips pull together into points. Shows on the model, not in the tile.");
			AddSlider(page, "Shadow", 0f, 1f, () => manager.settings.depthShadow, v => manager.settings.depthShadow = v,
				"Hair lower than the coat round it, and the skin between locks, goes darker. Shows on the model.");
		}

		// One dropdown bound to a generator option.
		void AddOptionDrop(VisualElement parent, TfOption opt)
		{
			List<string> labels = new List<string>();
			List<string> values = new List<string>();
			for (int i = 0; i < opt.choices.Count; i++)
			{
				labels.Add(opt.choices[i].label);
				values.Add(opt.choices[i].value);
			}
			string optId = opt.id;
			// Starts at index 0; SyncControlsFromSettings then picks the saved choice.
			parent.Add(FactoryRows.Dropdown(opt.label, labels, 0, null, k =>
			{
				// The index is checked, since a dropdown can report -1 when nothing is chosen.
				if (k < 0 || k >= values.Count) return;
				manager.settings.options[optId] = values[k];
				Changed();
			}, out DarkDropdown d));
			optionDrops[optId] = d;
			allDrops.Add(d);
		}

		// Color: the palette, how big the hair is on the model, and the tone.
		void BuildColorPage(VisualElement page)
		{
			page.Add(FactoryRows.Section("Palette"));
			List<string> plabels = new List<string>();
			for (int i = 0; i < manager.paletteIds.Count; i++)
				plabels.Add(TfPalettes.Find(manager.paletteIds[i]).label);
			page.Add(FactoryRows.Dropdown("Palette", plabels, 0,
				"The colors the gray coat is mapped through.",
				i =>
				{
					if (i < 0 || i >= manager.paletteIds.Count) return;
					manager.settings.paletteId = manager.paletteIds[i];
					RebuildSwatches();
					Changed();
				}, out paletteDrop));
			allDrops.Add(paletteDrop);
			swatchStrip = FactoryRows.SwatchStrip();
			page.Add(swatchStrip);

			AddSlider(page, "Hair color", 0f, 1f, () => manager.settings.colorVar, v => manager.settings.colorVar = v,
				"Per-hair tint: hue scatter, warm tips, gray roots. Shows on the model.");

			page.Add(FactoryRows.Section("Tone"));
			AddSlider(page, "Contrast", 0.2f, 2f, () => manager.settings.contrast, v => manager.settings.contrast = v, null);
			AddSlider(page, "Midpoint", 0.2f, 0.8f, () => manager.settings.midpoint, v => manager.settings.midpoint = v, null);
			AddSlider(page, "Grain", 0f, 0.2f, () => manager.settings.grain, v => manager.settings.grain = v, null);
			AddSlider(page, "Brightness", -0.5f, 0.5f, () => manager.settings.brightness, v => manager.settings.brightness = v, null);
			invertCheck = FactoryRows.Check("Invert", manager.settings.invert, "Dark becomes light. Runs before Brightness.", theme, on =>
			{
				manager.settings.invert = on;
				Changed();
			});
			page.Add(invertCheck);

			// The model knobs too, so this page is usable without the Model tab:
			// how big the hair is, and how strongly it lies (which is also the
			// exported normal map's).
			page.Add(FactoryRows.Section("On the model"));
			AddHairScale(page);
			AddStrength(page);
		}

		// The hair scale slider, shared by the Color page and the Model page.
		void AddHairScale(VisualElement page)
		{
			AddSlider(page, "Hair scale", 0.05f, 1.5f, () => manager.settings.hairScale, v => manager.settings.hairScale = v,
				"How much of the model one tile's worth of hair covers. Smaller = shorter, finer hair on the model.");
		}

		// The normal-strength slider, shared by the Color and Model pages (the
		// exported normal map uses it too).
		void AddStrength(VisualElement page)
		{
			AddSlider(page, "Strength", 0f, 2f, () => manager.settings.normalStrength, v => manager.settings.normalStrength = v,
				"Steepness of the normal map, on the model and in Save Normal PNG.");
		}

		// Model: how the fur lands - hair scale, how hard the hairs lean - and the
		// aim (the Hair Brush lines) and channel read-outs.
		void BuildModelPage(VisualElement page)
		{
			page.Add(FactoryRows.Section("On the model"));
			AddHairScale(page);
			AddStrength(page);

			page.Add(FactoryRows.Section("Aim"));
			linesLabel = FactoryRows.Note("");
			linesLabel.style.color = TfWidgets.TextMid;
			page.Add(linesLabel);

			page.Add(FactoryRows.Section("Channels"));
			channelsLabel = FactoryRows.Note("");
			channelsLabel.style.color = TfWidgets.TextMid;
			page.Add(channelsLabel);
			page.Add(FactoryRows.Note("Which maps land on the model is set by the channel chips in the viewport corner: Normal, Height and Rough are written only with PBR on and their chip lit. The coat, palette and tone all apply; the whole grow is one undo step."));
		}

		void BuildExportPage(VisualElement page)
		{
			page.Add(FactoryRows.Section("Tile size"));
			List<string> sizes = new List<string> { "256", "512", "1024", "2048" };
			int si = sizes.IndexOf(manager.outputSize.ToString());
			// A size not in the list shows 512.
			page.Add(FactoryRows.Dropdown("Size", sizes, si < 0 ? 1 : si,
				"Hair scales with the tile: 1024 is the same coat as 512 with finer hairs, not more of them.",
				i => { if (i >= 0 && i < sizes.Count && int.TryParse(sizes[i], out int n)) manager.outputSize = n; },
				out DarkDropdown drop));
			allDrops.Add(drop);

			page.Add(FactoryRows.Section("Send the tile"));
			page.Add(FactoryRows.ButtonRow(
				MakeButton("To Texture", () => Status(controller.OutputToTexture())),
				MakeButton("Save PNG", () => Status(controller.OutputToPng()))));
			page.Add(FactoryRows.ButtonRow(
				MakeButton("To Layer", () => Status(controller.OutputToLayer())),
				MakeButton("To Reference", () => Status(controller.OutputToReference()))));

			// The matching normal map, on its own.
			page.Add(FactoryRows.Section("Matching maps"));
			Button normal = MakeButton("Save Normal PNG", () => Status(controller.OutputNormalToPng()));
			normal.tooltip = "The tile's matching normal map - same seed, size and coat as Save PNG.";
			page.Add(FactoryRows.ButtonRow(normal));

			page.Add(FactoryRows.Section("Material pack"));
			Button mpbr = MakeButton("Export Modular PBR...", ExportModularPbr);
			mpbr.tooltip = "Opens the ModularPBR Factory with this tile's maps filled in; name it there and save the .mpbr.";
			page.Add(FactoryRows.ButtonRow(mpbr));
			page.Add(FactoryRows.Note("Sends Color and Normal at the tile size above."));
		}

		// Offer the current tile to the ModularPBR Factory: the color at the
		// tile size chosen above, with the matching normal map when the manager
		// can make one.
		public void ExportModularPbr()
		{
			int size = manager.outputSize;
			List<KeyValuePair<string, Texture2D>> maps = new List<KeyValuePair<string, Texture2D>>();
			Texture2D color = manager.Generate(size);
			if (color == null)
			{
				Status("Could not generate the tile.");
				return;
			}
			maps.Add(new KeyValuePair<string, Texture2D>(FurFactoryWindow.PageColor, color));
			Texture2D normal = manager.GenerateNormal(size);
			// Color is needed; normal is added only when it is made, so the pack still goes out
			// with just Color.
			if (normal != null)
				maps.Add(new KeyValuePair<string, Texture2D>("normal", normal));
			Status(FactoryMpbrHandoff.Send("Fur Factory", manager.OutputName(), maps));
		}

		// ---- Generate On Model and its read-outs ---------------------------

		// The cancellable dock's Generate: grow the fur into the Fur layer
		// through the controller.
		public void Generate()
		{
			if (controller == null || controller.baker == null)
			{
				Status("Generate On Model is not available.");
				return;
			}
			Status(controller.GrowOnModel(null, false));
		}

		// Cancel a running bake. The tile in the window is untouched.
		public void Cancel()
		{
			// Does nothing unless a bake is running, so pressing Cancel twice or while idle is
			// harmless.
			if (controller == null || controller.baker == null || !controller.baker.isBaking) return;
			controller.baker.Cancel();
			if (dock != null) dock.MarkCancelling();
			Status("Cancelling...");
		}

		// The dock's state follows the baker, and the status line takes the
		// outcome when a bake ends. The read-outs refresh every readoutEvery
		// seconds.
		void TickDock()
		{
			if (dock == null) return;
			FurOnModelBaker b = controller != null ? controller.baker : null;
			if (b != null && b.isBaking)
			{
				wasBaking = true;
				dock.ShowRunning(b.progress, b.stage);
				return;
			}

			// The outcome is reported only once, on the first idle tick after a bake.
			if (wasBaking)
			{
				wasBaking = false;
				dock.ShowIdle();
				if (b != null) Status(b.statusText);
				RefreshReadouts();
			}
			// Refresh is time-based, so lines drawn or chips toggled elsewhere still show.
			if (Time.unscaledTime - readoutAt >= readoutEvery) RefreshReadouts();
		}

		// Channel read-outs: which maps will be written (same rule the bake uses)
		// and how many Hair Brush lines the fur will follow. The channel controls
		// are looked up again when missing.
		public float readoutEvery = 0.25f;
		float readoutAt;
		Label linesLabel;
		Label channelsLabel;
		bool wasBaking;

		public void RefreshReadouts()
		{
			readoutAt = Time.unscaledTime;
			FurOnModelBaker b = controller != null ? controller.baker : null;
			if (b == null)
			{
				if (dock != null) dock.SetDescription("Generate On Model is not wired.");
				return;
			}
			// The bake's channel controls can be missing; they are looked up again so the read-out
			// and the bake use the same objects.
			if (b.writeMask == null) b.writeMask = FindObjectOfType<ChannelWriteMask>();
			if (b.plainStroke == null) b.plainStroke = FindObjectOfType<PlainStrokeChannels>(true);

			// Color always; Normal/Height/Rough are written only with PBR on and
			// their channel switched on - the same test the bake makes.
			List<string> skipped = new List<string>();
			// skipped gets a reason for each channel that will not be written; they are listed
			// under the channel read-out.
			string chans = FactoryChannels.Plan(b.paintEngine, b.writeMask, b.plainStroke,
				true, true, true, false, skipped);

			// The lines are read where the bake reads them.
			int lines = controller.HairLineCount();

			bool haveLayer = b.layerManager != null && b.layerManager.HasLayers();

			if (dock != null)
				dock.SetDescription(haveLayer
					? FactoryChannels.Sentence("Grows fur on the loaded model", b.layerName, chans, lines, "hair lying")
					: "Load a model first - Generate On Model grows the fur into a paint layer on it.");
			if (linesLabel != null) linesLabel.text = lines == 0
				? "No Hair Brush lines yet - the fur hangs straight down. Draw some with the Hair Brush in the dock."
				: "The hair follows " + lines + (lines == 1 ? " Hair Brush line." : " Hair Brush lines.");
			if (channelsLabel != null) channelsLabel.text = "Writes " + chans + "."
				+ (skipped.Count > 0 ? "\n" + string.Join("\n", skipped.ToArray()) + "." : "");
		}

		// ---- Controls: settings -> widgets, away from user edits ------------

		TextField seedField;
		DarkDropdown paletteDrop;
		VisualElement swatchStrip;
		Toggle invertCheck;
		readonly Dictionary<string, DarkDropdown> optionDrops = new Dictionary<string, DarkDropdown>();
		readonly List<DarkDropdown> allDrops = new List<DarkDropdown>();
		readonly List<Slider> sliders = new List<Slider>();
		readonly List<Func<float>> sliderReads = new List<Func<float>>();
		readonly List<Label> sliderValueLabels = new List<Label>();

		public void SyncControlsFromSettings()
		{
			FurFactorySettings s = manager.settings;
			if (seedField != null) seedField.SetValueWithoutNotify(s.seed.ToString());

			List<TfOption> opts = manager.generator.options;
			for (int i = 0; i < opts.Count; i++)
			{
				TfOption o = opts[i];
				if (!optionDrops.TryGetValue(o.id, out DarkDropdown d)) continue;
				string cur = s.options.ContainsKey(o.id) ? s.options[o.id] : o.defaultValue;
				int idx = 0;
				for (int j = 0; j < o.choices.Count; j++)
					if (o.choices[j].value == cur) { idx = j; break; }
				d.SetIndex(idx);
			}

			if (paletteDrop != null)
			{
				int pi = manager.paletteIds.IndexOf(s.paletteId);
				paletteDrop.SetIndex(pi < 0 ? 0 : pi);
			}
			RebuildSwatches();

			FactoryRows.SetCheck(invertCheck, s.invert, theme);
			RefreshSliders();
		}

		// The palette strip in the Color page: the palette's stops, light to dark.
		public void RebuildSwatches()
		{
			FactoryRows.FillSwatch(swatchStrip, TfColorMap.StopsLightToDark(TfPalettes.Find(manager.settings.paletteId)));
		}

		// An edit: no preset is selected any more, and the preview renders
		// again at the latest value.
		void Changed()
		{
			if (presetList != null) presetList.SetSelected(-1);
			RefreshSliders();
			RequestPreview();
		}

		public void RequestPreview()
		{
			previewDirty = true;
		}

		// ---- Async tile generation ----------------------------------------

		void Update()
		{
			if (!hidden) TickDock();
			if (thumbJob != null && thumbJob.IsCompleted) FinishThumbs();
			if (job != null && job.IsCompleted) FinishJob();
			// Order matters: a finished thumbnail or preview job is collected before a new render
			// can start, so a new job never overwrites a pending one. While the thumbnails run,
			// the preview waits; previewDirty stays set, so it starts on the first frame after.
			if (hidden || shell == null || !shell.previewShown || !previewDirty || job != null || thumbJob != null) return;
			StartJob();
		}

		void StartJob()
		{
			if (manager == null || !manager.CanGenerate()) return;
			// Cleared before the snapshot is taken: an edit made while this render runs sets it
			// again, and the next frame after FinishJob renders the newer values.
			previewDirty = false;
			rendering = true;
			// Snapshot the plain inputs now: this runs on a worker thread and must
			// not read MonoBehaviour settings while Unity owns them.
			TfParams p = manager.BuildParams();
			bool inv = manager.settings.invert;
			double bright = manager.settings.brightness;
			string pal = manager.settings.paletteId;
			int size = previewSize;
			FurFactoryManager mgr = manager;
			bool asNormal = previewMode == "normal";
			double strength = manager.settings.normalStrength;
			// Kept apart from previewSize so a size change during the render still builds the
			// texture at the size the pixels were made at.
			jobSize = size;
			jobClock.Reset();
			jobClock.Start();
			// The coat rendered straight to pixels on both paths; the normal
			// preview renders into a normal field first.
			job = Task.Run(() =>
			{
				if (!asNormal) return mgr.RenderPixels(size, p, inv, bright, pal);
				FurNormalField field = new FurNormalField(size, size);
				mgr.RenderPixels(size, p, inv, bright, pal, field);
				return mgr.NormalPixels(field, strength);
			});
		}

		void FinishJob()
		{
			// job is cleared first, so a fault or a null texture below still lets the next Update
			// start a new render.
			Task<Color32[]> done = job;
			job = null;
			rendering = false;
			jobClock.Stop();
			lastRenderMs = jobClock.ElapsedMilliseconds;
			if (done.IsFaulted)
			{
				UnityEngine.Debug.LogError("[FurFactory] Preview render failed: " + done.Exception);
				Status("The preview failed to render - see the log.");
				return;
			}
			Texture2D tex = manager.PixelsToTexture(done.Result, jobSize, "FurFactoryPreview");
			if (tex == null) return;
			// The old preview texture is destroyed only once a new one exists; a failed render
			// leaves the last good tile showing.
			if (lastTile != null) Destroy(lastTile);
			lastTile = tex;
			if (shell != null) shell.SetPreviewTexture(lastTile);
			bool busy = controller != null && controller.baker != null && controller.baker.isBaking;
			// The timing line is shown only when no newer edit is waiting and no bake is running,
			// so it does not cover a bake's progress or a stale result.
			if (!previewDirty && !busy)
				Status("Seed " + manager.settings.seed + " - output " + manager.outputSize
					+ "px - preview took " + lastRenderMs + " ms");
			manager.Save();
		}

		// ---- Preset thumbnails ---------------------------------------------

		// Render one small tile per preset on a worker thread, a single job
		// covering all of them. Started once, when the window is set up.
		void StartThumbs()
		{
			if (manager == null || !manager.CanGenerate() || manager.presets.Count == 0) return;
			List<TfParams> prm = new List<TfParams>();
			List<string> pals = new List<string>();
			for (int i = 0; i < manager.presets.Count; i++)
			{
				prm.Add(PresetParams(i));
				pals.Add(manager.presets[i].paletteId);
			}
			int size = thumbSize;
			FurFactoryManager mgr = manager;
			thumbJob = Task.Run(() =>
			{
				List<Color32[]> outp = new List<Color32[]>();
				// Thumbnails use no invert and zero brightness, and each preset's own palette, so
				// the gallery shows the presets and not the current tone.
				for (int i = 0; i < prm.Count; i++) outp.Add(mgr.RenderPixels(size, prm[i], false, 0d, pals[i]));
				return outp;
			});
		}

		void FinishThumbs()
		{
			Task<List<Color32[]>> done = thumbJob;
			thumbJob = null;
			if (done.IsFaulted)
			{
				UnityEngine.Debug.LogError("[FurFactory] Thumbnails failed: " + done.Exception);
				return;
			}
			List<Color32[]> outp = done.Result;
			// Index i stays the preset index even when a render came back null and is skipped;
			// only thumbTextures gets shorter.
			for (int i = 0; i < outp.Count; i++)
			{
				if (outp[i] == null) continue;
				Texture2D tex = manager.PixelsToTexture(outp[i], thumbSize, "FurFactoryThumb" + i);
				// Every texture made here is kept, so OnDestroy can destroy it.
				thumbTextures.Add(tex);
				if (presetList != null) presetList.SetThumb(i, tex);
			}
		}

		// ---- Small helpers --------------------------------------------------

		// The shell's status line; nothing when its build failed before it existed.
		void Status(string msg)
		{
			if (shell != null) shell.Status(msg);
		}

		// theme may have been assigned by the inspector after Setup; keep it fresh.
		Button MakeButton(string text, Action onClick)
		{
			if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
			return TfWidgets.Button(text, onClick, theme);
		}

		// Dropdowns render a floating list; close every one when the window
		// hides, switches page or is destroyed.
		void CloseAllPopups()
		{
			for (int i = 0; i < allDrops.Count; i++)
				if (allDrops[i] != null) allDrops[i].ClosePopup();
		}

		// A slider kept in step with the settings by RefreshSliders.
		void AddSlider(VisualElement parent, string name, float lo, float hi, Func<float> read, Action<float> write, string tip)
		{
			parent.Add(FactoryRows.Slider(name, lo, hi, read(), tip, null, v =>
			{
				write(v);
				Changed();
			}, out Slider s, out Label vl));
			sliders.Add(s);
			sliderReads.Add(read);
			sliderValueLabels.Add(vl);
		}

		void RefreshSliders()
		{
			for (int i = 0; i < sliders.Count; i++)
			{
				float v = sliderReads[i]();
				// Only pushes a value that has really changed, so a slider under the pointer is
				// not moved by its own rounding; the label is always refreshed.
				if (Mathf.Abs(sliders[i].value - v) > 1e-6f) sliders[i].SetValueWithoutNotify(v);
				sliderValueLabels[i].text = FactoryRows.Fixed2(v);
			}
		}
	}
}
