/*
 * Builds and runs a texture-generator window in Unity UI Toolkit. Setup turns the manager's pages
 * and knobs into controls, each bound to a settings key, and any edit or preset writes the
 * settings and marks the preview dirty. Update then starts at most one background preview render
 * with Task.Run on a cloned settings snapshot. It polls that task and turns the finished pixels
 * into the preview texture, reusing the previous render when only the map kind changed. Preset
 * thumbnails render once in a separate background task. The export buttons and the Generate On
 * Model dock pass work to the controller and its baker and show their result text in the status
 * line.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalnoNor.FactoryWindow;
using JalnoNor.PBR;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.LabFactory
{
	/// <summary>
	/// Fetches or adds its FactoryWindowShell and FactoryPresetList on the same GameObject, so one
	/// window owns one shell and one preset list.
	/// </summary>
	public class LabFactoryWindow : MonoBehaviour
	{
		/// <summary>
		/// Shell page ids. PageColor also serves as the default preview mode and as the map kind
		/// used for Save PNG and the thumbnails.
		/// </summary>
		public const string PagePresets = "presets";
		public const string PageColor   = "color";
		public const string PageModel   = "model";
		public const string PageExport  = "export";

		/// <summary>
		/// Knob page names from manager.pages that get no page of their own and are folded into the
		/// Color page.
		/// </summary>
		public const string KnobPageColor  = "Color";
		public const string KnobPageFinish = "Finish";

		public LabFactoryController controller;
		public LabFactoryManager    manager;
		public VisualElement        host;
		public UIThemeController    theme;

		public FactoryWindowShell   shell;
		public FactoryPresetList    presetList;
		public FactoryGenerateDock  dock;

		/// <summary>
		/// Pixel size of preview renders; a previous render is reused only when its N equals this.
		/// </summary>
		public int    previewSize = 512;
		/// <summary>
		/// Map kind handed to manager.Map; changing it only marks the preview dirty, so an
		/// unchanged render key leads to a re-map rather than a full render.
		/// </summary>
		public string previewMode = PageColor;
		/// <summary>
		/// While hidden, Update neither ticks the dock nor starts jobs, but a job already running
		/// is still collected.
		/// </summary>
		public bool   hidden;
		/// <summary>
		/// The request flag that Update consumes; setting it is the only way a preview render
		/// starts.
		/// </summary>
		public bool   previewDirty;

		// The last finished render and the key of the settings it was made from.
		public LabJob   lastJob;
		public string   lastJobKey = "";
		/// <summary>
		/// Key of the job in flight; it is copied to lastJobKey only once that job finishes with a
		/// result.
		/// </summary>
		private string  jobKey     = "";

		public bool  rendering;
		public long  lastRenderMs;
		public bool  lastWasRemap;
		/// <summary>
		/// Runs from StartJob until FinishJob on the main thread, so it includes the wait for the
		/// next Update poll.
		/// </summary>
		private readonly System.Diagnostics.Stopwatch jobClock = new System.Diagnostics.Stopwatch();
		/// <summary>
		/// Owned by this window: destroyed when a newer preview replaces it and in OnDestroy.
		/// </summary>
		public Texture2D lastTile;

		private Task<Color32[]> job;
		/// <summary>
		/// Written by the worker thread and read in FinishJob only after the task reports
		/// IsCompleted.
		/// </summary>
		private LabJob jobResult;
		private bool   jobReused;
		private int    jobSize;

		public int thumbSize = 96;
		private Task<List<Color32[]>> thumbJob;
		public List<Texture2D>        thumbTextures = new List<Texture2D>();

		// Control handles the rows keep in sync with the settings.
		private readonly List<DarkDropdown>   allDrops    = new List<DarkDropdown>();
		/// <summary>
		/// Parallel lists: entry i of each key list belongs to entry i of its control list. A key
		/// can appear more than once when a knob is shown on two pages.
		/// </summary>
		private readonly List<string>         dropKeys    = new List<string>();
		private readonly List<DarkDropdown>   dropCtrls   = new List<DarkDropdown>();
		private readonly List<string>         swatchKeys  = new List<string>();
		private readonly List<VisualElement>  swatchCtrls = new List<VisualElement>();
		private readonly List<string>         checkKeys   = new List<string>();
		private readonly List<Toggle>         checkCtrls  = new List<Toggle>();
		private readonly List<string>         sliderKeys  = new List<string>();
		private readonly List<Slider>         sliderCtrls = new List<Slider>();
		/// <summary>
		/// Value labels for the sliders, parallel to sliderKeys and sliderCtrls.
		/// </summary>
		private readonly List<Label>          sliderVals  = new List<Label>();
		private TextField seedField;
		private float     readoutAt;
		/// <summary>
		/// Seconds of unscaled time between idle readout refreshes in TickDock.
		/// </summary>
		public  float     readoutEvery = 0.25f;

		private Label linesLabel;
		private Label channelsLabel;
		/// <summary>
		/// Remembers that the last tick saw a bake running, so the bake's end is handled exactly
		/// once.
		/// </summary>
		private bool  wasBaking;

		/// <summary>
		/// Builds this factory's window in the host element: the pages, the
		/// preview modes and the Generate On Model dock.
		/// </summary>
		public void Setup(LabFactoryController owner, LabFactoryManager mgr, VisualElement hostElement)
		{
			// Builds everything in order: shell, pages, preview modes, dock, then loads values
			// into the controls and requests the first preview and the thumbnails.
			controller = owner;
			manager    = mgr;
			host       = hostElement;
			// Prepared before anything reads manager.pages, knobs, presets or settings.
			manager.EnsureReady();
			if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
			shell = GetComponent<FactoryWindowShell>();
			if (shell == null) shell = gameObject.AddComponent<FactoryWindowShell>();
			// The element name comes from the title, so "Moss Lab" becomes "mosslab-window";
			// closing asks the controller to hide this window.
			shell.Build(host, theme, manager.title,
				manager.title.Replace(" ", "").ToLowerInvariant() + "-window",
				() => { if (controller != null) controller.HideWindow(this); });

			BuildPresetsPage(shell.AddPage(PagePresets, "Presets", "Starting points, one click each."));
			for (int i = 0; i < manager.pages.Count; i++)
			{
				string page = manager.pages[i];
				// Finish and Color knobs go onto the Color page and model-page knobs onto the
				// Model page, so none of these gets its own page.
				if (page == KnobPageFinish || page == manager.modelPage || page == KnobPageColor) continue;
				BuildKnobPage(shell.AddPage(PageId(page), page, null), page);
			}
			BuildColorPage(shell.AddPage(PageColor, KnobPageColor, "Colors, tone and finish, and how big it is on the model."));
			BuildModelPage(shell.AddPage(PageModel, "Model",
				"How it lands on the model: size, normal strength, Hair Brush lines, channels."));
			BuildExportPage(shell.AddPage(PageExport, "Export",
				"Send the tile to Textures, a PNG, a layer, a reference or a ModularPBR pack."));

			// Switching pages closes any open dropdown and saves the page so the window reopens on
			// it.
			shell.onPageChanged = v => { CloseAllPopups(); manager.settings.page = v; manager.Save(); };
			// Restores the saved page once every page exists.
			shell.FinishPages(manager.settings.page);

			var modes = new List<SegmentedControl.Option>();
			// One preview-mode option per map kind, using the kind's value as the mode id.
			for (int i = 0; i < manager.mapKinds.Count; i++)
			{
				var lift = manager.mapKinds[i];
				modes.Add(new SegmentedControl.Option { value = lift.value, label = lift.label });
			}
			shell.onPreviewModeChanged = v => { previewMode = v; previewDirty = true; };
			shell.SetPreviewModes(modes, previewMode);

			dock = shell.AddDock("Generate On Model", Generate, Cancel);
			dock.SetTooltip("Grow this look on the loaded model, aimed by the Hair Brush "
				+ "lines, into the " + LayerName() + " layer (made if there is none). "
				+ "One undo step.");

			// The shown flag is kept in PlayerPrefs under the manager's prefix and defaults to
			// shown (1); showing the preview again marks it dirty so it catches up.
			shell.onPreviewShownChanged = on =>
			{
				PlayerPrefs.SetInt(manager.prefsPrefix + "previewShown", on ? 1 : 0);
				PlayerPrefs.Save();
				if (on) previewDirty = true;
			};
			shell.SetPreviewShown(PlayerPrefs.GetInt(manager.prefsPrefix + "previewShown", 1) != 0);

			shell.Mount();
			// Runs after every control is built. The preview itself waits for Update, because
			// RequestPreview only sets the flag.
			SyncControlsFromSettings();
			SelectAppliedPreset();
			RefreshReadouts();
			RequestPreview();
			StartThumbs();
		}

		/// <summary>
		/// Releases the textures this window created: the preview tile and every thumbnail.
		/// </summary>
		void OnDestroy()
		{
			CloseAllPopups();
			if (lastTile != null) { Destroy(lastTile); lastTile = null; }
			for (int i = 0; i < thumbTextures.Count; i++)
				if (thumbTextures[i] != null) Destroy(thumbTextures[i]);
			thumbTextures.Clear();
		}

		/// <summary>
		/// Marks the preview dirty so Update renders again now that it is visible.
		/// </summary>
		public void Show()
		{
			hidden = false;
			if (shell != null) shell.Show();
			RefreshReadouts();
			RequestPreview();
		}

		/// <summary>
		/// Only hides: any running preview or thumbnail task is still collected by Update.
		/// </summary>
		public void HideVisual()
		{
			hidden = true;
			CloseAllPopups();
			if (shell != null) shell.Hide();
		}

		/// <summary>
		/// Lower-cases a page name for use as its shell id, so "Weave" becomes "weave".
		/// </summary>
		public static string PageId(string pageName) { return pageName.ToLowerInvariant(); }

		// ----- The whole-model grow: Setup's Generate On Model row -----

		// The layer the grow lands on - Generate writes starting there.
		private string LayerName()
		{
			// Uses the generator's layer name when a generator is wired, otherwise the manager's
			// shortName.
			if (controller != null && controller.baker != null && controller.baker.generator != null)
				return controller.baker.generator.LayerName();
			return manager.shortName;
		}

		// True when the knob with that key is placed on that page.
		private bool HasKnobOn(string key, string page)
		{
			LabKnob knob = manager.Knob(key);
			return knob != null && knob.page == page;
		}

		private void BuildPresetsPage(VisualElement page)
		{
			presetList = GetComponent<FactoryPresetList>();
			if (presetList == null) presetList = gameObject.AddComponent<FactoryPresetList>();
			page.Add(presetList.Build(theme, ApplyPreset));
			// Presets appear under the group whose value matches theirs, in group order; a preset
			// whose group matches none is never listed. Rows keep their index in manager.presets,
			// which ApplyPreset receives.
			for (int g = 0; g < manager.presetGroups.Count; g++)
			{
				LabChoice group = manager.presetGroups[g];
				presetList.AddGroup(group.label);
				for (int i = 0; i < manager.presets.Count; i++)
				{
					if (manager.presets[i].group == group.value)
						presetList.AddRow(i, manager.presets[i].label, manager.presets[i].hint);
				}
			}
			page.Add(FactoryRows.Note(manager.presetsNote));
		}

		/// <summary>
		/// Indices outside the preset list are ignored. The status reads "Label: hint." or "Label."
		/// when the hint is empty.
		/// </summary>
		public void ApplyPreset(int index)
		{
			if (index < 0 || index >= manager.presets.Count) return;
			LabPreset preset = manager.presets[index];
			manager.ApplyPreset(index);
			// Sync runs before SelectAppliedPreset; loading the controls never notifies, so it
			// cannot clear the label the preset just set.
			SyncControlsFromSettings();
			SelectAppliedPreset();
			RequestPreview();
			Status(preset.label + (string.IsNullOrEmpty(preset.hint) ? "." : ": " + preset.hint + "."));
		}

		private void SelectAppliedPreset()
		{
			if (presetList == null) return;
			// The first preset whose label matches is selected; -1 clears the selection, as after
			// Changed empties presetLabel.
			int applied = -1;
			for (int i = 0; i < manager.presets.Count; i++)
				if (manager.presets[i].label == manager.presetLabel) { applied = i; break; }
			presetList.SetSelected(applied);
		}

		// ----- Knob pages -----

		private void BuildKnobPage(VisualElement page, string pageName)
		{
			// Knobs appear in manager.knobs order, filtered to the page.
			for (int i = 0; i < manager.knobs.Count; i++)
				if (manager.knobs[i].page == pageName) AddKnob(page, manager.knobs[i]);
		}

		/// <summary>
		/// Color gets the Color knobs first, then Finish when any knob lives
		/// there, then the fixed rows: Tile size, then the normal strength when
		/// neither of those pages already holds that knob.
		/// </summary>
		private void BuildColorPage(VisualElement page)
		{
			BuildKnobPage(page, KnobPageColor);
			bool hasFinish = false;
			for (int i = 0; i < manager.knobs.Count; i++)
				if (manager.knobs[i].page == KnobPageFinish) { hasFinish = true; break; }
			if (hasFinish)
			{
				page.Add(FactoryRows.Section(KnobPageFinish));
				BuildKnobPage(page, KnobPageFinish);
			}
			page.Add(FactoryRows.Section("On the model"));
			LabKnob tileScale = manager.Knob("tileScale");
			// tileScale and normalStrength can also show on the Model page; both controls share
			// their key, and SyncKey keeps them in step.
			if (tileScale != null) AddKnob(page, tileScale);
			// The shared sculpt strength, when no knob page already put it in reach.
			LabKnob normalStrength = manager.Knob("normalStrength");
			if (normalStrength != null && !HasKnobOn("normalStrength", KnobPageColor)
				&& !HasKnobOn("normalStrength", KnobPageFinish))
				AddKnob(page, normalStrength);
		}

		/// <summary>
		/// Tile size, normal strength and the model page's own knobs, then the Aim
		/// note (what the generator follows, computed from the loaded model) and
		/// the channel sentence.
		/// </summary>
		private void BuildModelPage(VisualElement page)
		{
			page.Add(FactoryRows.Section("On the model"));
			// The tile size always shows first, then the shared normal strength.
			LabKnob tileScale = manager.Knob("tileScale");
			if (tileScale != null) AddKnob(page, tileScale);
			LabKnob normalStrength = manager.Knob("normalStrength");
			if (normalStrength != null) AddKnob(page, normalStrength);
			for (int i = 0; i < manager.knobs.Count; i++)
			{
				LabKnob knob = manager.knobs[i];
				// Skips the two knobs already placed above, so neither appears twice on this page.
				if (knob.page == manager.modelPage && knob.key != "tileScale"
					&& knob.key != "normalStrength") AddKnob(page, knob);
			}
			page.Add(FactoryRows.Section("Aim"));
			// Empty until RefreshReadouts fills it with the aim sentence.
			linesLabel = FactoryRows.Note("");
			linesLabel.style.color = TfWidgets.TextMid;
			page.Add(linesLabel);
			page.Add(FactoryRows.Section("Channels"));
			channelsLabel = FactoryRows.Note("");
			channelsLabel.style.color = TfWidgets.TextMid;
			page.Add(channelsLabel);
			page.Add(FactoryRows.Note(
				"Which maps land on the model is set by the channel chips in the "
				+ "viewport corner: Normal, Height, Rough and Metal are written only "
				+ "with PBR on and their chip lit. It matches across every UV seam, "
				+ "and the whole grow is one undo step."));
		}

		private void AddKnob(VisualElement parent, LabKnob k)
		{
			// Knob kinds not listed here produce no row.
			switch (k.kind)
			{
				case "range":   AddSlider(parent, k); break;
				case "pick":    AddPick(parent, k, false); break;
				case "palette": AddPick(parent, k, true); break;
				case "toggle":  AddCheck(parent, k); break;
				// The seed row always binds the "seed" key, whatever key the knob has.
				case "seed":    AddSeed(parent); break;
			}
		}

		private void AddSeed(VisualElement parent)
		{
			VisualElement row = TfWidgets.Row();
			row.style.marginTop = 3;
			row.Add(FactoryRows.RowLabel("Seed"));
			// A typed seed is saved and counts as a manual change.
			seedField = TfWidgets.NumberField(manager.settings.Int("seed"), v =>
			{ manager.settings.Set("seed", v); Changed(); });
			seedField.style.flexGrow = 1;
			row.Add(seedField);
			Button roll = MakeButton("Roll", () =>
			{
				manager.RollSeed();
				// Written without notify so the field's own callback does not run; Changed is
				// called once instead.
				seedField.SetValueWithoutNotify(manager.settings.Int("seed").ToString());
				Changed();
			});
			roll.style.flexGrow = 0;
			roll.style.width = 60;
			roll.tooltip = "Roll a new seed - same look, different layout";
			row.Add(roll);
			parent.Add(row);
		}

		/// <summary>
		/// The dropdown stores the choice's value, not its label. An index outside the choices is
		/// ignored.
		/// </summary>
		private void AddPick(VisualElement parent, LabKnob k, bool palette)
		{
			var labels = new List<string>();
			for (int i = 0; i < k.choices.Count; i++) labels.Add(k.choices[i].label);
			string key = k.key;
			DarkDropdown drop;
			parent.Add(FactoryRows.Dropdown(k.label, labels, k.ChoiceIndex(manager.settings.Text(key)),
				k.hint, j =>
				{
					if (j < 0 || j >= k.choices.Count) return;
					manager.settings.SetText(key, k.choices[j].value);
					// Refreshes every other control bound to this key, including the swatch strip.
					SyncKey(key);
					Changed();
				}, out drop));
			allDrops.Add(drop);
			dropKeys.Add(key);
			dropCtrls.Add(drop);
			// Palette picks get a swatch strip that SyncControlsFromSettings and SyncKey fill.
			if (palette)
			{
				VisualElement strip = FactoryRows.SwatchStrip();
				swatchKeys.Add(key);
				swatchCtrls.Add(strip);
				parent.Add(strip);
			}
		}

		private void AddCheck(VisualElement parent, LabKnob k)
		{
			string key = k.key;
			Toggle toggle = FactoryRows.Check(k.label, manager.settings.Bool(key), k.hint, theme,
				on => { manager.settings.Set(key, on ? 1d : 0d); SyncKey(key); Changed(); });
			checkKeys.Add(key);
			checkCtrls.Add(toggle);
			parent.Add(toggle);
		}

		private void AddSlider(VisualElement parent, LabKnob k)
		{
			string key = k.key;
			Slider slider;
			Label readout;
			// Sliders are formatted text inputs: type a value and Enter to set it;
			// the ends of each range are the limits.
			parent.Add(FactoryRows.Slider(k.label, (float)k.min, (float)k.max,
				(float)manager.settings.Get(key), k.hint, v => Format(k, v),
				v =>
				{
					double value = v;
					// Knobs with step 1 or more snap to the nearest multiple of the step: with
					// step 2 and 4.9, Floor(2.45 + 0.5) = 2 gives 4. Finer steps are stored as
					// dragged.
					if (k.step >= 1) value = Math.Floor(value / k.step + 0.5) * k.step;
					manager.settings.Set(key, value);
					// Puts the snapped value back into the slider and its readout.
					SyncKey(key);
					Changed();
				}, out slider, out readout));
			sliderKeys.Add(key);
			sliderCtrls.Add(slider);
			sliderVals.Add(readout);
		}

		private static string Format(LabKnob k, float v)
		{
			// Whole-step knobs show integers. Others show two decimals and a plus sign on
			// non-negative values when the range goes below zero: with min -1, 0.25 shows "+0.25"
			// and -0.5 shows "-0.50".
			if (k.step >= 1) return Mathf.RoundToInt(v).ToString();
			string s = v.ToString("0.00");
			return k.min < 0 && v >= 0 ? "+" + s : s;
		}

		// ----- Export page -----

		private void BuildExportPage(VisualElement page)
		{
			page.Add(FactoryRows.Section("Tile size"));
			var sizes = new List<string> { "512", "1024", "2048", "4096" };
			int select = sizes.IndexOf(manager.outputSize.ToString());
			DarkDropdown sizeDrop;
			// If outputSize is not one of the four sizes, the dropdown shows 1024, but outputSize
			// itself changes only when a size is picked.
			page.Add(FactoryRows.Dropdown("Size", sizes, select < 0 ? 1 : select,
				"The same tile drawn finer: 1024 is the 512 tile with more detail, not more of it.",
				i =>
				{
					int s;
					if (i >= 0 && i < sizes.Count && int.TryParse(sizes[i], out s)) manager.outputSize = s;
				}, out sizeDrop));
			allDrops.Add(sizeDrop);

			page.Add(FactoryRows.Section("Send the tile"));
			// Each button shows the controller's returned message in the status line.
			page.Add(FactoryRows.ButtonRow(
				MakeButton("To Texture", () => Status(controller.OutputToTexture())),
				MakeButton("Save PNG", () => Status(controller.OutputMapToPng(PageColor)))));
			page.Add(FactoryRows.ButtonRow(
				MakeButton("To Layer", () => Status(controller.OutputToLayer())),
				MakeButton("To Reference", () => Status(controller.OutputToReference()))));
			page.Add(FactoryRows.Section("Matching maps"));
			VisualElement mrow = null;
			int mshown = 0;
			for (int i = 0; i < manager.mapKinds.Count; i++)
			{
				LabChoice group = manager.mapKinds[i];
				if (group.value == PageColor) continue;
				// Two Save buttons per row, with Color skipped: kinds color, normal, height and
				// rough give rows [normal, height] and [rough].
				if (mrow == null || mshown % 2 == 0)
				{
					mrow = TfWidgets.Row();
					page.Add(mrow);
				}
				// A per-iteration local, so each button's closure saves its own kind.
				string kind = group.value;
				Button save = MakeButton("Save " + group.label + " PNG",
					() => Status(controller.OutputMapToPng(kind)));
				save.tooltip = "The tile's matching " + group.label.ToLowerInvariant()
					+ " map - same seed and size as Save PNG.";
				mrow.Add(save);
				mshown++;
			}

			page.Add(FactoryRows.Section("Material pack"));
			Button modular = MakeButton("Export Modular PBR...", ExportModularPbr);
			modular.tooltip = "Opens the ModularPBR Factory with this tile's maps filled "
				+ "in; name it there and save the .mpbr.";
			page.Add(FactoryRows.ButtonRow(modular));
			string mpbrMaps = "";
			// Lists the labels of the map kinds that have a pack tag, joined with commas; the note
			// is built once, when the page is built.
			for (int i = 0; i < manager.mapKinds.Count; i++)
			{
				if (FactoryMpbrHandoff.TagOf(manager.mapKinds[i].value).Length == 0) continue;
				mpbrMaps += (mpbrMaps.Length > 0 ? ", " : "") + manager.mapKinds[i].label;
			}
			page.Add(FactoryRows.Note("Sends " + mpbrMaps + " at the tile size above."));
		}

		/// <summary>
		/// Renders synchronously on the calling thread at the export size from a cloned snapshot,
		/// not from the preview. Only kinds with a pack tag are sent, and a null texture is left
		/// out.
		/// </summary>
		public void ExportModularPbr()
		{
			int size = manager.outputSize;
			LabJob job = manager.Render(manager.settings.Clone(), size);
			if (job == null) { Status("Could not generate the tile."); return; }
			var maps = new List<KeyValuePair<string, Texture2D>>();
			for (int i = 0; i < manager.mapKinds.Count; i++)
			{
				string kind = manager.mapKinds[i].value;
				if (FactoryMpbrHandoff.TagOf(kind).Length == 0) continue;
				Texture2D tex = manager.PixelsToTexture(manager.Map(job, kind), size, manager.title + " " + kind);
				if (tex != null) maps.Add(new KeyValuePair<string, Texture2D>(kind, tex));
			}
			Status(FactoryMpbrHandoff.Send(manager.title, manager.OutputName(), maps));
		}

		// ----- The whole-model grow -----

		/// <summary>
		/// Grows this factory's current look on the loaded model into its own
		/// layer (made if missing), aimed by the Hair Brush lines. One undo step.
		/// Hands to the paired LabOnModelBaker, refusing when there is none.
		/// </summary>
		public void Generate()
		{
			if (controller == null || controller.baker == null)
			{
				Status("Generate On Model is not available for this factory.");
				return;
			}
			Status(controller.GrowOnModel(null, false));
		}

		/// <summary>
		/// Cancels a grow in progress.
		/// </summary>
		public void Cancel()
		{
			// Does nothing unless a bake is running; the dock shows cancelling until TickDock sees
			// the bake stop.
			if (controller == null || controller.baker == null || !controller.baker.isBaking) return;
			controller.baker.Cancel();
			if (dock != null) dock.MarkCancelling();
			Status("Cancelling...");
		}

		/// <summary>
		/// Drives the dock every frame: the running face while the baker bakes, and
		/// the idle face with the baker's status relayed back once when it ends.
		/// </summary>
		private void TickDock()
		{
			if (dock == null) return;
			LabOnModelBaker baker = controller != null ? controller.baker : null;
			// Update calls this only while the window is not hidden.
			if (baker != null && baker.isBaking)
			{
				wasBaking = true;
				dock.ShowRunning(baker.progress, baker.stage);
				return;
			}
			if (wasBaking)
			{
				wasBaking = false;
				dock.ShowIdle();
				// Relays the baker's final status once, on the first idle tick after a bake.
				if (baker != null) Status(baker.statusText);
				RefreshReadouts();
			}
			// While idle, the readouts are refreshed at most once every readoutEvery seconds.
			if (Time.unscaledTime - readoutAt >= readoutEvery) RefreshReadouts();
		}

		/// <summary>
		/// The dock's one line and the Model page's two notes - computed from the
		/// loaded model and the viewport's write chips so the panel always says what
		/// a grow would do. A missing piece says so instead of guessing.
		/// </summary>
		public void RefreshReadouts()
		{
			// Resets the throttle so TickDock counts from the latest refresh.
			readoutAt = Time.unscaledTime;
			LabOnModelBaker baker = controller != null ? controller.baker : null;
			if (baker == null || baker.generator == null)
			{
				if (dock != null) dock.SetDescription("Generate On Model is not wired for this factory.");
				return;
			}
			// Both are looked up lazily and cached on the baker, so later refreshes skip the scene
			// search.
			if (baker.writeMask == null) baker.writeMask = FindObjectOfType<ChannelWriteMask>();
			if (baker.plainStroke == null) baker.plainStroke = FindObjectOfType<PlainStrokeChannels>(true);
			List<string> owns    = baker.generator.ExtraMaps();
			List<string> missing = new List<string>();
			// Plan builds the channel text and adds a sentence to missing for each channel it
			// cannot write; rough and metal count only when the generator owns those maps.
			string plan = FactoryChannels.Plan(baker.paintEngine, baker.writeMask, baker.plainStroke,
				true, true, owns.Contains("rough"), owns.Contains("metal"), missing);
			int    lines = controller.HairLineCount();
			string layer = LayerName();
			bool   haveLayers = baker.layerManager != null && baker.layerManager.HasLayers();
			if (dock != null)
				dock.SetDescription(haveLayers
					? FactoryChannels.Sentence("Grows " + layer.ToLowerInvariant() + " on the loaded model",
						layer, plan, lines, baker.generator.FollowsWhat())
					: "Load a model first - Generate On Model grows " + layer.ToLowerInvariant()
						+ " into a paint layer on it.");
			if (linesLabel != null)
				linesLabel.text = lines == 0
					? "No Hair Brush lines yet - " + baker.generator.FollowsWhat()
						+ " straight down. Draw lines with the Hair Brush to aim it."
					: FactoryChannels.Capital(baker.generator.FollowsWhat()) + " down " + lines
						+ (lines == 1 ? " Hair Brush line." : " Hair Brush lines.");
			if (channelsLabel != null)
				channelsLabel.text = "Writes " + plan + "." + (missing.Count > 0
					? "\n" + string.Join("\n", missing.ToArray()) + "." : "");
		}

		// ----- Sync -----

		/// <summary>
		/// Loads every control from the settings - used when the window opens and
		/// after a preset changes everything at once.
		/// </summary>
		public void SyncControlsFromSettings()
		{
			LabSettings s = manager.settings;
			// Every control is set without notify, so loading values fires no callback that would
			// run Changed and clear the preset label.
			if (seedField != null) seedField.SetValueWithoutNotify(s.Int("seed").ToString());
			for (int i = 0; i < dropKeys.Count; i++)
			{
				LabKnob k = manager.Knob(dropKeys[i]);
				// A dropdown whose knob is no longer found keeps its current index.
				if (k != null) dropCtrls[i].SetIndex(k.ChoiceIndex(s.Text(dropKeys[i])));
			}
			for (int i = 0; i < swatchKeys.Count; i++)
				FactoryRows.FillSwatch(swatchCtrls[i], manager.Swatch(swatchKeys[i], s.Text(swatchKeys[i])));
			for (int i = 0; i < checkKeys.Count; i++)
				FactoryRows.SetCheck(checkCtrls[i], s.Bool(checkKeys[i]), theme);
			for (int i = 0; i < sliderKeys.Count; i++)
			{
				LabKnob k = manager.Knob(sliderKeys[i]);
				float value = (float)s.Get(sliderKeys[i]);
				sliderCtrls[i].SetValueWithoutNotify(value);
				if (k != null) sliderVals[i].text = Format(k, value);
			}
		}

		/// <summary>
		/// Updates every control bound to the key, because the same key can have controls on more
		/// than one page.
		/// </summary>
		private void SyncKey(string key)
		{
			LabSettings s = manager.settings;
			LabKnob k = manager.Knob(key);
			for (int i = 0; i < sliderKeys.Count; i++)
				if (sliderKeys[i] == key)
				{
					float value = (float)s.Get(key);
					// The tolerance leaves a slider alone when it already holds the value, such as
					// the one being dragged.
					if (Mathf.Abs(sliderCtrls[i].value - value) > 0.000001f) sliderCtrls[i].SetValueWithoutNotify(value);
					if (k != null) sliderVals[i].text = Format(k, value);
				}
			for (int i = 0; i < checkKeys.Count; i++)
				if (checkKeys[i] == key) FactoryRows.SetCheck(checkCtrls[i], s.Bool(key), theme);
			for (int i = 0; i < dropKeys.Count; i++)
				if (dropKeys[i] == key && k != null) dropCtrls[i].SetIndex(k.ChoiceIndex(s.Text(key)));
			for (int i = 0; i < swatchKeys.Count; i++)
				if (swatchKeys[i] == key) FactoryRows.FillSwatch(swatchCtrls[i], manager.Swatch(key, s.Text(key)));
		}

		/// <summary>
		/// Any manual edit means the settings no longer match a preset, so the label and the list
		/// selection are cleared.
		/// </summary>
		private void Changed()
		{
			manager.presetLabel = "";
			if (presetList != null) presetList.SetSelected(-1);
			RequestPreview();
		}

		public void RequestPreview() { previewDirty = true; }

		// ----- Render job -----

		void Update()
		{
			// A finished job is collected before the start check, so a pending change can start
			// the next render in the same frame. Changes made during a render leave previewDirty
			// set until then.
			if (!hidden) TickDock();
			if (thumbJob != null && thumbJob.IsCompleted) FinishThumbs();
			if (job != null && job.IsCompleted) FinishJob();
			// Only one preview job runs at a time, and none starts while hidden, with the preview
			// pane off, or with nothing requested.
			if (hidden || shell == null || !shell.previewShown || !previewDirty || job != null) return;
			StartJob();
		}

		private void StartJob()
		{
			if (manager == null) return;
			previewDirty = false;
			rendering = true;
			// The worker reads a clone, so edits made in the UI during the render cannot reach it.
			LabSettings snap = manager.settings.Clone();
			string key = manager.RenderKey(snap);
			int size = previewSize;
			string mode = previewMode;
			// Locals are captured so the task does not read fields that the main thread may change
			// meanwhile.
			LabFactoryManager mgr = manager;
			// The last render is reused at the same size when the render key
			// matches; only the mapping runs again. Anything else is a full render.
			LabJob reuse = lastJob != null && lastJob.N == size && key == lastJobKey ? lastJob : null;
			jobSize = size;
			jobKey = key;
			jobReused = reuse != null;
			jobResult = null;
			jobClock.Reset();
			jobClock.Start();
			job = Task.Run(() =>
			{
				LabJob r = reuse;
				if (r == null) r = mgr.Render(snap, size);
				else           r.s = snap;
				jobResult = r;
				return mgr.Map(r, mode);
			});
		}

		private void FinishJob()
		{
			// The task is cleared first so that Update can start a new job even if this one
			// failed.
			Task<Color32[]> t = job;
			job = null;
			rendering = false;
			jobClock.Stop();
			lastRenderMs = jobClock.ElapsedMilliseconds;
			lastWasRemap = jobReused;
			// A failed render keeps the previous lastJob and lastTile.
			if (t.IsFaulted)
			{
				Debug.LogError("[LabFactory] " + manager.title + " preview render failed: " + t.Exception);
				Status("The preview failed to render - see the log.");
				return;
			}
			if (jobResult != null)
			{
				lastJob = jobResult;
				lastJobKey = jobKey;
			}
			Texture2D tex = manager.PixelsToTexture(t.Result, jobSize, manager.title + " Preview");
			// A null texture leaves the previous preview and skips the save.
			if (tex == null) return;
			// Repeat lets the preview show the tile wrapping.
			tex.wrapMode = TextureWrapMode.Repeat;
			if (lastTile != null) Destroy(lastTile);
			lastTile = tex;
			if (shell != null) shell.SetPreviewTexture(lastTile);
			bool grow = controller != null && controller.baker != null && controller.baker.isBaking;
			// Stats are shown only when no newer change is waiting and no grow is running, so the
			// grow's own status is not overwritten.
			if (!previewDirty && lastJob != null && !grow)
				Status(manager.Describe(lastJob) + " - output " + manager.outputSize + "px - "
					+ (lastWasRemap ? "re-mapped in " : "preview took ") + lastRenderMs + " ms");
			manager.Save();
		}

		// ----- Thumbnails -----

		private void StartThumbs()
		{
			// Called from Setup only. Each preset's settings are built on the main thread before
			// the task starts.
			if (manager.presets.Count == 0) return;
			var sets = new List<LabSettings>();
			for (int i = 0; i < manager.presets.Count; i++)
				sets.Add(manager.PresetSettings(i, manager.settings));
			int size = thumbSize;
			LabFactoryManager mgr = manager;
			thumbJob = Task.Run(() =>
			{
				var pixels = new List<Color32[]>();
				for (int i = 0; i < sets.Count; i++)
				{
					// All presets render one after another in a single background task at
					// thumbSize; a failed render leaves a null entry.
					LabJob r = mgr.Render(sets[i], size);
					pixels.Add(r != null ? mgr.Map(r, PageColor) : null);
				}
				return pixels;
			});
		}

		private void FinishThumbs()
		{
			Task<List<Color32[]>> t = thumbJob;
			thumbJob = null;
			if (t.IsFaulted)
			{
				Debug.LogError("[LabFactory] Thumbnails failed: " + t.Exception);
				return;
			}
			List<Color32[]> pixels = t.Result;
			// The index i matches the preset index, so each thumbnail reaches its own row; null
			// entries get no texture.
			for (int i = 0; i < pixels.Count; i++)
			{
				if (pixels[i] == null) continue;
				Texture2D tex = manager.PixelsToTexture(pixels[i], thumbSize, manager.title + " Thumb " + i);
				// Kept so OnDestroy can destroy them.
				thumbTextures.Add(tex);
				if (presetList != null) presetList.SetThumb(i, tex);
			}
		}

		/// <summary>
		/// Messages are dropped when there is no shell.
		/// </summary>
		private void Status(string msg) { if (shell != null) shell.Status(msg); }

		private Button MakeButton(string text, Action onClick)
		{
			// Finds the theme if it is still null.
			if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
			return TfWidgets.Button(text, onClick, theme);
		}

		private void CloseAllPopups()
		{
			// Covers the output-size dropdown as well as the knob dropdowns.
			for (int i = 0; i < allDrops.Count; i++)
				if (allDrops[i] != null) allDrops[i].ClosePopup();
		}
	}
}
