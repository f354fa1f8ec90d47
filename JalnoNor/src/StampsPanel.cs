/*
 * Runs the stamp picker panel, which builds a thumbnail grid from the stamp manager's textures and
 * places a "Custom" entry first for index -1, meaning no stamp. A click commits the selection to
 * the manager and highlights it, and a double click also closes the stamps window. pendingIndex
 * records the index shown as selected and feeds the invert and luminance-mask checkboxes. Those
 * checkboxes, the follow-stroke toggle and the import buttons rebuild the grid after a change.
 * Update polls each frame so the hardness slider is enabled only while no brush texture is set.
 * Initialize must run first, because every other path reads the element and manager fields it
 * fills.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class StampsPanel : MonoBehaviour
{
	public UIThemeController theme;
	public StampsWindowController stampsWindow;
	public DecalSettings decalSettings;
	public BrushSettingsPanel brushSettingsPanel;
	public BrushBuilderWindowController brushBuilderWindow;
	public AbrImporter abrImporter;
	public BrushStrokePreview strokePreview;

	StampManager stampManager;

	UIDocument uiDocument;
	SidebarSliderRow.Handle hardnessRow;
	Label hardnessNote;
	/// <summary>
	/// hardnessStateKnown being false forces the first RefreshHardnessState to apply the enabled
	/// state and note visibility.
	/// </summary>
	bool hardnessEnabledShown = true;
	bool hardnessStateKnown = false;

	VisualElement stampGrid;
	Button stampEditorBtn;
	Button stampLoadBtn;
	Button stampAbrBtn;
	Toggle stampInvert;
	Toggle stampFollow;
	Toggle stampLumaAlpha;
	/// <summary>
	/// Holds the stamp indices this panel has inverted, used only to show the invert checkbox
	/// state.
	/// </summary>
	HashSet<int> invertedStamps = new HashSet<int>();

	VisualElement currentPreview;
	Label currentLabel;
	List<VisualElement> stampThumbs = new List<VisualElement>();
	int activeIndex = -1;
	/// <summary>
	/// Holds -1 when Custom is selected or nothing is pending; otherwise it is the index shown as
	/// selected.
	/// </summary>
	int pendingIndex = -1;
	bool pendingNone = false;
	VisualElement noneThumb;

	public void Initialize(UIDocument uiDoc, StampManager manager)
	{
		uiDocument = uiDoc;
		stampManager = manager;

		VisualElement root = uiDoc.rootVisualElement;

		stampGrid = root.Q("stamp-grid");
		stampEditorBtn = root.Q<Button>("stamp-editor-btn");
		stampLoadBtn = root.Q<Button>("stamp-load-btn");
		stampAbrBtn = root.Q<Button>("stamp-abr-btn");
		stampInvert = root.Q<Toggle>("stamp-invert");
		stampFollow = root.Q<Toggle>("stamp-follow");
		stampLumaAlpha = root.Q<Toggle>("stamp-luma-alpha");
		currentPreview = root.Q("stamp-current-preview");
		currentLabel = root.Q<Label>("stamp-current-label");

		BuildPreviewAndHardness(root.Q("stamp-preview-host"), root.Q("stamps-window"));

		// Textures are loaded only when the manager's list is still empty.
		if (stampManager.stampTextures.Count == 0)
		{
			stampManager.LoadStampTextures();
		}

		RebuildGrid();

		if (stampEditorBtn != null)
		{
			if (brushBuilderWindow == null)
			{
				stampEditorBtn.style.display = DisplayStyle.None;
			}
			else
			{
				stampEditorBtn.clicked += () =>
				{
					// The stamps window is closed before the builder window opens.
					CloseWindow();
					brushBuilderWindow.SetOpen(true);
				};
			}
		}

		if (stampLoadBtn != null)
		{
			stampLoadBtn.clicked += () =>
			{
				int loaded = stampManager.LoadImageStampFromDialog();
				// A negative result means nothing was loaded, so the selection stays unchanged.
				if (loaded < 0) return;

				RebuildGrid();
				CommitSelection(loaded);
				if (stampManager.paintEngine != null)
				{
					stampManager.paintEngine.SetBrushColorFromTool(Color.white);
				}
				// A single import closes the window, while a multi-file import leaves it open so a
				// stamp can be picked.
				if (stampManager.lastImportCount <= 1) CloseWindow();
			};
		}

		if (stampInvert != null)
		{
			CheckboxToggle.Attach(stampInvert, Theme());
			stampInvert.RegisterValueChangedCallback(evt =>
			{
				int target = CurrentInvertTarget();
				if (target < 0 || stampManager == null)
				{
					stampInvert.SetValueWithoutNotify(false);
					CheckboxToggle.Refresh(stampInvert, Theme());
					return;
				}

				// If the inversion fails, the checkbox reverts to the recorded state for that
				// index without firing this callback again.
				if (!stampManager.InvertStamp(target))
				{
					stampInvert.SetValueWithoutNotify(invertedStamps.Contains(target));
					CheckboxToggle.Refresh(stampInvert, Theme());
					return;
				}

				// The index is recorded only after a successful inversion, and the grid is rebuilt
				// so the thumbnail shows the changed texture.
				if (evt.newValue) invertedStamps.Add(target);
				else invertedStamps.Remove(target);
				RebuildGrid();
				HighlightGrid(target);
				if (strokePreview != null) strokePreview.MarkDirty();
			});
		}

		if (stampLumaAlpha != null)
		{
			CheckboxToggle.Attach(stampLumaAlpha, Theme());
			stampLumaAlpha.RegisterValueChangedCallback(evt =>
			{
				int target = CurrentInvertTarget();
				if (target < 0 || stampManager == null)
				{
					stampLumaAlpha.SetValueWithoutNotify(false);
					CheckboxToggle.Refresh(stampLumaAlpha, Theme());
					return;
				}
				// Checking converts the stamp to a luminance mask and unchecking restores colour;
				// on failure the checkbox shows the manager's actual mask state.
				bool ok = evt.newValue ? stampManager.ConvertToLuminanceMask(target) : stampManager.RestoreColorStamp(target);
				if (!ok)
				{
					stampLumaAlpha.SetValueWithoutNotify(stampManager.IsLuminanceMask(target));
					CheckboxToggle.Refresh(stampLumaAlpha, Theme());
					return;
				}
				if (evt.newValue && stampManager.paintEngine != null) stampManager.paintEngine.SetBrushColorFromTool(Color.white);
				RebuildGrid();
				HighlightGrid(target);
				if (strokePreview != null) strokePreview.MarkDirty();
			});
		}

		if (stampAbrBtn != null)
		{
			stampAbrBtn.clicked += () =>
			{
				if (abrImporter == null) return;
				// The grid is rebuilt even when the import returns a negative count, and only then
				// does the selection change.
				int added = abrImporter.ImportFromDialog();
				RebuildGrid();
				if (added >= 0)
				{
					if (stampManager.paintEngine != null)
					{
						stampManager.paintEngine.SetBrushColorFromTool(Color.white);
					}
					pendingNone = false;
					CommitSelection(added);
				}
			};
		}

		if (stampFollow != null)
		{
			CheckboxToggle.Attach(stampFollow, Theme());
			SyncFollowToggle();
			stampFollow.RegisterValueChangedCallback(evt =>
			{
				// Updates the decal settings, saves the preference and syncs the brush settings
				// panel so both views match.
				if (decalSettings != null) decalSettings.followStroke = evt.newValue;
				UserPreferences.SaveBrushFollowStroke(evt.newValue);
				if (brushSettingsPanel != null) brushSettingsPanel.SyncFollowStrokeFromBrush();
			});
		}
	}

	void BuildPreviewAndHardness(VisualElement host, VisualElement windowRoot)
	{
		if (host == null) return;

		// An existing preview component is reused, and one is added only if none is present.
		if (strokePreview == null) strokePreview = GetComponent<BrushStrokePreview>();
		if (strokePreview == null) strokePreview = gameObject.AddComponent<BrushStrokePreview>();
		strokePreview.decalSettings = decalSettings;
		if (strokePreview.decalBrush == null) strokePreview.decalBrush = FindObjectOfType<DecalBrushController>(true);
		strokePreview.Build(host, windowRoot);

		// The slider reads 0 when there are no decal settings.
		hardnessRow = SidebarSliderRow.Build(host, "Hardness", 0f, 1f,
			() => decalSettings != null ? decalSettings.edgeHardness : 0f,
			ApplyHardness,
			v => v.ToString("0.00"),
			"Edge of the Custom round brush: a soft feathered edge at 0, a crisp one at 1.");

		hardnessNote = new Label("A brush image sets its own edge. Pick Custom to use Hardness.");
		hardnessNote.AddToClassList("tint-note");
		hardnessNote.style.whiteSpace = WhiteSpace.Normal;
		hardnessNote.style.display = DisplayStyle.None;
		host.Add(hardnessNote);
		RefreshHardnessState();
	}

	/// <summary>
	/// Writes the hardness value to the decal settings, to the paint engine and to saved
	/// preferences.
	/// </summary>
	public void ApplyHardness(float v)
	{
		if (decalSettings != null) decalSettings.edgeHardness = v;
		if (stampManager != null && stampManager.paintEngine != null)
		{
			stampManager.paintEngine.SetBrushHardness(v);
		}
		UserPreferences.SaveBrushHardness(v);
	}

	public bool CustomBrushActive()
	{
		// Custom is active when there are no decal settings or no brush texture.
		return decalSettings == null || decalSettings.texture == null;
	}

	void RefreshHardnessState()
	{
		if (hardnessRow == null) return;

		bool custom = CustomBrushActive();
		// Enabled state and note visibility are touched only on the first run or when the custom
		// state flips, which keeps the per-frame cost low.
		if (!hardnessStateKnown || custom != hardnessEnabledShown)
		{
			hardnessStateKnown = true;
			hardnessEnabledShown = custom;
			hardnessRow.root.SetEnabled(custom);
			if (hardnessNote != null) hardnessNote.style.display = custom ? DisplayStyle.None : DisplayStyle.Flex;
		}

		// The slider is refreshed when its value differs from the settings, for example after
		// hardness was changed elsewhere.
		if (decalSettings != null && hardnessRow.slider != null && !Mathf.Approximately(hardnessRow.slider.value, decalSettings.edgeHardness))
		{
			hardnessRow.Refresh();
		}
	}

	void Update()
	{
		RefreshHardnessState();
	}

	public void SyncFollowStrokeFromBrush()
	{
		SyncFollowToggle();
	}

	void SyncFollowToggle()
	{
		if (stampFollow == null || decalSettings == null) return;
		stampFollow.SetValueWithoutNotify(decalSettings.followStroke);
		CheckboxToggle.Refresh(stampFollow, Theme());
	}

	public void OnWindowOpened()
	{
		// On opening, the pending selection resets to the manager's current stamp, and Custom is
		// highlighted when that is -1.
		pendingIndex = stampManager != null ? stampManager.currentStampIndex : -1;
		pendingNone = pendingIndex < 0;
		HighlightGrid(pendingIndex);
		SyncFollowToggle();
	}

	void CommitSelection(int index)
	{
		// A negative index clears the stamp and a non-negative index selects it; the index is not
		// range-checked here.
		if (index < 0) stampManager.ClearStamp();
		else stampManager.SelectStamp(index);

		pendingIndex = index;
		pendingNone = index < 0;
		HighlightStamp(index);
	}

	void CloseWindow()
	{
		if (stampsWindow != null) stampsWindow.SetOpen(false);
	}

	public void ApplyStampSelection(int index)
	{
		if (stampManager == null) return;

		// An out-of-range index falls back to Custom: with 3 textures, index 5 calls ClearStamp
		// and highlights -1.
		if (index >= 0 && index < stampManager.stampTextures.Count)
		{
			stampManager.SelectStamp(index);
		}
		else
		{
			stampManager.ClearStamp();
			index = -1;
		}

		pendingIndex = index;
		HighlightStamp(index);
	}

	public void RefreshAndSelect(int index)
	{
		RebuildGrid();
		ApplyStampSelection(index);
	}

	void RebuildGrid()
	{
		if (stampGrid == null) return;

		// The Custom thumb is added first, so grid child i+1 is stampThumbs[i].
		stampGrid.Clear();
		stampThumbs.Clear();
		stampGrid.Add(BuildNoneThumb());

		for (int i = 0; i < stampManager.stampTextures.Count; i++)
		{
			// A per-iteration copy, so each click handler keeps its own index.
			int index = i;
			Texture2D tex = stampManager.stampTextures[i];
			VisualElement thumb = new VisualElement();
			thumb.AddToClassList("stamp-thumb");

			if (tex != null)
			{
				thumb.style.backgroundImage = new StyleBackground(tex);
			}

			thumb.RegisterCallback<ClickEvent>(evt =>
			{
				pendingNone = false;
				CommitSelection(index);
				// Every click commits the selection, and a double click also closes the window.
				if (evt.clickCount >= 2) CloseWindow();
			});

			stampGrid.Add(thumb);
			stampThumbs.Add(thumb);
		}

		// The highlight prefers the pending index and falls back to the manager's current stamp.
		int active = pendingIndex >= 0 ? pendingIndex : stampManager.currentStampIndex;
		HighlightGrid(active);
	}

	void HighlightStamp(int index)
	{
		HighlightGrid(index);
		UpdateCurrentPreview(index);
	}

	VisualElement BuildNoneThumb()
	{
		VisualElement thumb = new VisualElement();
		thumb.AddToClassList("stamp-thumb");
		thumb.style.borderTopWidth = 1f;
		thumb.style.borderRightWidth = 1f;
		thumb.style.borderBottomWidth = 1f;
		thumb.style.borderLeftWidth = 1f;
		thumb.style.justifyContent = Justify.Center;
		thumb.style.alignItems = Align.Center;

		Label label = new Label("Custom");
		label.AddToClassList("stamp-none-label");
		thumb.tooltip = "Custom: the plain round brush. Its edge is set by Hardness above.";
		// The label ignores picking so clicks reach the thumb beneath it.
		label.pickingMode = PickingMode.Ignore;
		thumb.Add(label);

		thumb.RegisterCallback<ClickEvent>(evt =>
		{
			pendingNone = true;
			CommitSelection(-1);
			if (evt.clickCount >= 2) CloseWindow();
		});

		noneThumb = thumb;
		ApplyNoneIdleBorder();
		return thumb;
	}

	void ApplyNoneIdleBorder()
	{
		if (noneThumb == null) return;
		Color idleBorder = new Color(0.55f, 0.55f, 0.55f, 0.9f);
		noneThumb.style.borderTopColor = idleBorder;
		noneThumb.style.borderRightColor = idleBorder;
		noneThumb.style.borderBottomColor = idleBorder;
		noneThumb.style.borderLeftColor = idleBorder;
	}

	void HighlightGrid(int index)
	{
		activeIndex = index;
		UIThemeController tc = Theme();

		if (noneThumb != null)
		{
			bool active = index < 0;
			if (active) noneThumb.AddToClassList("stamp-thumb-active");
			else noneThumb.RemoveFromClassList("stamp-thumb-active");
			if (tc != null) tc.SetAccentBorder(noneThumb, active);
			// An inactive Custom thumb gets back its fixed grey idle border.
			if (!active) ApplyNoneIdleBorder();
		}

		for (int i = 0; i < stampThumbs.Count; i++)
		{
			bool active = i == index;
			if (active) stampThumbs[i].AddToClassList("stamp-thumb-active");
			else stampThumbs[i].RemoveFromClassList("stamp-thumb-active");
			if (tc != null) tc.SetAccentBorder(stampThumbs[i], active);
		}

		if (stampInvert != null)
		{
			// Both checkboxes are set without notify, so highlighting never triggers an inversion
			// or a conversion.
			stampInvert.SetValueWithoutNotify(index >= 0 && invertedStamps.Contains(index));
			CheckboxToggle.Refresh(stampInvert, tc);
		}

		if (stampLumaAlpha != null)
		{
			bool preView = index >= 0 && stampManager != null && stampManager.IsLuminanceMask(index);
			stampLumaAlpha.SetValueWithoutNotify(preView);
			CheckboxToggle.Refresh(stampLumaAlpha, tc);
			// The mask checkbox can be used when the stamp is already a mask or its
			// stampPreserveColor entry is true, with a bounds check on that list.
			bool available = preView || (index >= 0 && stampManager != null && index < stampManager.stampPreserveColor.Count && stampManager.stampPreserveColor[index]);
			stampLumaAlpha.SetEnabled(available);
		}
	}

	int CurrentInvertTarget()
	{
		// The pending index comes first, then the manager's current stamp, and -1 when there is no
		// manager.
		if (pendingIndex >= 0) return pendingIndex;
		if (stampManager == null) return -1;
		return stampManager.currentStampIndex;
	}

	void UpdateCurrentPreview(int index)
	{
		bool has = stampManager != null && index >= 0 && index < stampManager.stampTextures.Count && stampManager.stampTextures[index] != null;

		if (currentPreview != null)
		{
			if (has) currentPreview.style.backgroundImage = new StyleBackground(stampManager.stampTextures[index]);
			else currentPreview.style.backgroundImage = StyleKeyword.None;
		}

		if (currentLabel != null)
		{
			// The label reads "Brush selected" only for an in-range stamp with a non-null texture;
			// otherwise it reads "Custom".
			currentLabel.text = has ? "Brush selected" : "Custom";
		}
	}

	UIThemeController Theme()
	{
		// The theme is looked up lazily, including inactive objects, and cached for later calls.
		if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
		return theme;
	}
}
