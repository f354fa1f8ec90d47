/*
 * Runs a floating UI Toolkit window for saving the current selection under a name, listing saved
 * selections, and restoring or deleting them through a SelectionLibrary. Initialize supplies the
 * document and library and subscribes to library changes. Open builds the whole element tree each
 * time, and Close tears it down and nulls the element fields, so the handlers that check those
 * fields do nothing while the window is closed. The window position persists in PlayerPrefs: Close
 * records it, and Open either reapplies and clamps it once layout is known or computes a first
 * placement. Library changes rebuild the list only while the window is open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class SelectionSaveController : MonoBehaviour
{
	public UIDocument uiDocument;
	/// <summary>
	/// Holds the saved selections and the current one; Initialize subscribes OnStoreChanged to its
	/// OnChanged event and OnDestroy removes it.
	/// </summary>
	public SelectionLibrary store;

	/// <summary>
	/// The element with class "app" under the document root, or the root itself; both the window
	/// and the confirm dialogs are added here.
	/// </summary>
	private VisualElement appRoot;
	/// <summary>
	/// Non-null exactly while the window is open, which is what IsOpen and Toggle test.
	/// </summary>
	private VisualElement overlay;
	public float windowWidth = 360f;

	/// <summary>
	/// Only the presence of PrefX decides whether a saved position exists; RememberPlace always
	/// writes both keys together.
	/// </summary>
	public const string PrefX = "smp.selections.win.x";
	public const string PrefY = "smp.selections.win.y";

	private TextField nameField;
	private VisualElement listContainer;
	private Label statusLabel;
	private Label infoLabel;
	private Button deleteBtn;
	private Button restoreBtn;

	/// <summary>
	/// Name of the chosen list row, or null when none; it drives row highlighting, the Delete
	/// button's visibility and whether Restore is enabled.
	/// </summary>
	private string selected;

	/// <summary>
	/// A saved position is applied at once, but clamping needs resolved sizes that exist only after
	/// a layout pass, so the clamp runs in a GeometryChangedEvent handler; with no saved position,
	/// placement itself must wait for layout.
	/// </summary>
	private void PlaceWindow()
	{
		if (overlay == null || appRoot == null) return;
		if (PlayerPrefs.HasKey(PrefX))
		{
			overlay.style.left = PlayerPrefs.GetFloat(PrefX);
			overlay.style.top = PlayerPrefs.GetFloat(PrefY);
			overlay.RegisterCallback<GeometryChangedEvent>(ClampOnce);
		}
		else overlay.RegisterCallback<GeometryChangedEvent>(PlaceFirstTime);
	}

	/// <summary>
	/// Stays registered until the parent has a real width, because NaN or a width of 1 or less
	/// means layout has not run yet. For example, a parent 1280 wide and a window 360 wide give
	/// left = 1280 - 360 - 340 = 580 and top 110; any parent narrower than 700 gives left 0.
	/// </summary>
	private void PlaceFirstTime(GeometryChangedEvent e)
	{
		if (overlay == null || appRoot == null) return;
		float parentWidth = appRoot.contentRect.width;
		if (float.IsNaN(parentWidth) || parentWidth <= 1f) return;
		overlay.UnregisterCallback<GeometryChangedEvent>(PlaceFirstTime);
		overlay.style.left = Mathf.Max(0f, parentWidth - windowWidth - 340f);
		overlay.style.top = 110f;
	}

	/// <summary>
	/// Unregisters before its checks, so it runs once; if sizes are not ready then, the saved
	/// position stays unclamped. For example, parent 1000 wide, popup 360, saved x 900 gives x 640.
	/// Vertically it keeps only the top 60 px in view: parent 700 tall and popup 400 gives a
	/// maximum top of 640.
	/// </summary>
	private void ClampOnce(GeometryChangedEvent e)
	{
		if (overlay == null || appRoot == null) return;
		overlay.UnregisterCallback<GeometryChangedEvent>(ClampOnce);
		float parentWidth = appRoot.contentRect.width;
		float parentHeight = appRoot.contentRect.height;
		float popupWidth = overlay.layout.width;
		float popupHeight = overlay.layout.height;
		if (float.IsNaN(parentWidth) || float.IsNaN(popupWidth) || parentWidth <= 1f) return;
		float left = Mathf.Clamp(overlay.layout.x, 0f, Mathf.Max(0f, parentWidth - popupWidth));
		float top = Mathf.Clamp(overlay.layout.y, 0f, Mathf.Max(0f, parentHeight - Mathf.Min(popupHeight, 60f)));
		overlay.style.left = left;
		overlay.style.top = top;
	}

	/// <summary>
	/// Reads the resolved layout rather than the style values, and writes nothing if the window was
	/// never laid out, which leaves the coordinates as NaN.
	/// </summary>
	private void RememberPlace()
	{
		if (overlay == null) return;
		float x = overlay.layout.x;
		float y = overlay.layout.y;
		if (float.IsNaN(x) || float.IsNaN(y)) return;
		PlayerPrefs.SetFloat(PrefX, x);
		PlayerPrefs.SetFloat(PrefY, y);
	}

	// The ten default names of the slots, in slot order.
	public static readonly string[] DefaultNames = new string[]
	{
		"Selection 1", "Selection 2", "Selection 3", "Selection 4", "Selection 5",
		"Selection 6", "Selection 7", "Selection 8", "Selection 9", "Selection 10"
	};

	private static readonly Color EditableText = new Color(0.960f, 0.970f, 0.990f, 1f);
	private static readonly Color ListText = new Color(0.902f, 0.914f, 0.937f, 1f);
	/// <summary>
	/// RowClear is fully transparent, so unselected rows show the list box background.
	/// </summary>
	private static readonly Color RowSelected = new Color(0.450f, 0.950f, 0.500f, 0.16f);
	private static readonly Color RowClear = new Color(0f, 0f, 0f, 0f);
	private static readonly Color GreenBorder = new Color(0.360f, 0.800f, 0.450f, 1f);
	private static readonly Color InfoText = new Color(0.541f, 0.569f, 0.627f, 1f);

	/// <summary>
	/// The document root may not exist yet; in that case Open repeats the "app" lookup later.
	/// </summary>
	public void Initialize(UIDocument doc, SelectionLibrary library)
	{
		uiDocument = doc;
		store = library;
		var root = doc != null ? doc.rootVisualElement : null;
		if (root != null) appRoot = root.Q(null, "app") ?? root;
		if (store != null) store.OnChanged += OnStoreChanged;
	}

	private void OnDestroy()
	{
		if (store != null) store.OnChanged -= OnStoreChanged;
	}

	public bool IsOpen { get { return overlay != null; } }

	public void Toggle()
	{
		if (overlay != null) Close();
		else Open();
	}

	/// <summary>
	/// Element fields are assigned here and read by the other methods, so the tree must be rebuilt
	/// on every open.
	/// </summary>
	public void Open()
	{
		if (appRoot == null && uiDocument != null)
		{
			VisualElement rootVe = uiDocument.rootVisualElement;
			if (rootVe != null) appRoot = rootVe.Q(null, "app") ?? rootVe;
		}
		if (appRoot == null) return;

		// Closing first records the old position before PlaceWindow reads it, and reopening
		// replaces the window rather than stacking a second one.
		Close();

		overlay = new VisualElement();
		overlay.name = "selections-window";
		overlay.AddToClassList("photomesh-window");
		overlay.style.position = Position.Absolute;
		overlay.style.width = windowWidth;
		// Key events reach the overlay only while focus is inside it; stopping propagation keeps
		// Escape from reaching handlers further up.
		overlay.RegisterCallback<KeyDownEvent>(evt =>
		{
			if (evt.keyCode == KeyCode.Escape)
			{
				Close();
				evt.StopPropagation();
			}
		});

		// Header with Selections in the title.
		var header = new VisualElement();
		header.AddToClassList("mesh-panel-header");
		WindowTitleBar.StyleHeaderFullBleed(header, 14f, 6f, 4f);
		header.style.borderTopLeftRadius = 8f;
		header.style.borderTopRightRadius = 8f;
		header.Add(WindowChromeButtons.CreateCloseButton(new Action(Close), "Close this window"));
		header.Add(WindowTitleBar.CreateTitle("Selections"));
		overlay.Add(header);

		// Body laid out ready for the name, list, info and button rows.
		var body = new VisualElement();
		body.style.paddingLeft = 12f;
		body.style.paddingRight = 12f;
		body.style.paddingTop = 2f;
		body.style.paddingBottom = 12f;
		overlay.Add(body);

		// SAVE CURRENT SELECTION: a name field beside a Save button.
		body.Add(SectionHeader("SAVE CURRENT SELECTION", true));
		var saveRow = new VisualElement();
		saveRow.style.flexDirection = FlexDirection.Row;
		saveRow.style.alignItems = Align.Center;
		body.Add(saveRow);

		nameField = new TextField();
		nameField.value = DefaultName();
		nameField.style.flexGrow = 1f;
		nameField.style.marginRight = 8f;
		StyleNameField(nameField);
		saveRow.Add(nameField);

		var saveBtn = new Button();
		saveBtn.text = "Save";
		saveBtn.AddToClassList("modal-btn");
		saveBtn.AddToClassList("save-opt-confirm");
		saveBtn.style.marginLeft = 0f;
		saveBtn.clicked += OnSaveClicked;
		saveRow.Add(saveBtn);

		// RESTORE A SELECTION: the list of saved selections.
		body.Add(Divider());
		body.Add(SectionHeader("RESTORE A SELECTION", false));

		var listBox = new ScrollView(ScrollViewMode.Vertical);
		listBox.style.maxHeight = 124f;
		listBox.style.backgroundColor = new Color(0.086f, 0.102f, 0.129f, 1f);
		listBox.style.paddingTop = 4f;
		listBox.style.paddingBottom = 4f;
		listBox.style.paddingLeft = 4f;
		listBox.style.paddingRight = 4f;
		listBox.style.borderTopWidth = listBox.style.borderLeftWidth =
			listBox.style.borderRightWidth = listBox.style.borderBottomWidth = 1f;
		listBox.style.borderTopColor = listBox.style.borderLeftColor =
			listBox.style.borderRightColor = listBox.style.borderBottomColor =
				new Color(0.149f, 0.169f, 0.204f, 1f);
		listBox.style.borderTopLeftRadius = listBox.style.borderTopRightRadius =
			listBox.style.borderBottomLeftRadius = listBox.style.borderBottomRightRadius = 6f;
		body.Add(listBox);
		// Rows go into the scroll view's content container, so once the list grows past 124 px
		// high it scrolls.
		listContainer = listBox.contentContainer;

		// Info line: outline count, painted parts, whether the mask is inverted.
		infoLabel = new Label("");
		infoLabel.AddToClassList("modal-message");
		infoLabel.style.color = InfoText;
		infoLabel.style.marginTop = 8f;
		infoLabel.style.minHeight = 16f;
		infoLabel.style.whiteSpace = WhiteSpace.Normal;
		body.Add(infoLabel);

		// Delete on the left, an empty gap, then Restore on the right in green.
		var buttonRow = new VisualElement();
		buttonRow.style.flexDirection = FlexDirection.Row;
		buttonRow.style.alignItems = Align.Center;
		buttonRow.style.marginTop = 10f;
		body.Add(buttonRow);

		deleteBtn = new Button();
		deleteBtn.text = "Delete";
		deleteBtn.AddToClassList("modal-btn");
		deleteBtn.AddToClassList("modal-btn-danger");
		deleteBtn.style.marginLeft = 0f;
		// The guard matters only for an empty selection; ApplySelectionState already hides this
		// button when nothing is chosen.
		deleteBtn.clicked += () =>
		{
			if (!string.IsNullOrEmpty(selected)) ShowDeleteConfirm(selected);
		};
		buttonRow.Add(deleteBtn);

		var grow = new VisualElement();
		grow.style.flexGrow = 1f;
		buttonRow.Add(grow);

		restoreBtn = new Button();
		restoreBtn.text = "Restore";
		restoreBtn.AddToClassList("modal-btn");
		restoreBtn.style.color = GreenBorder;
		restoreBtn.style.borderTopColor = restoreBtn.style.borderLeftColor =
			restoreBtn.style.borderBottomColor = restoreBtn.style.borderRightColor = GreenBorder;
		restoreBtn.clicked += () =>
		{
			if (!string.IsNullOrEmpty(selected)) RestoreSelection(selected);
		};
		buttonRow.Add(restoreBtn);

		statusLabel = new Label("");
		statusLabel.AddToClassList("modal-message");
		statusLabel.style.marginTop = 8f;
		statusLabel.style.marginBottom = 0f;
		body.Add(statusLabel);

		// The window must be in the hierarchy before PlaceWindow so that geometry events fire.
		// RebuildList runs after all fields are set, and its ApplySelectionState call sets the
		// initial button and info states.
		appRoot.Add(overlay);
		FloatingWindowDrag.Attach(overlay, header);
		PlaceWindow();
		RebuildList();
		nameField.Focus();
	}

	/// <summary>
	/// Can be called when already closed, which then only clears fields. The position is recorded
	/// before removal while the layout is still valid.
	/// </summary>
	public void Close()
	{
		if (overlay != null)
		{
			RememberPlace();
			overlay.RemoveFromHierarchy();
			overlay = null;
		}
		nameField = null;
		listContainer = null;
		statusLabel = null;
		infoLabel = null;
		deleteBtn = null;
		restoreBtn = null;
		selected = null;
	}

	/// <summary>
	/// Returns the first of the ten default names not yet saved; with "Selection 1" and "Selection
	/// 2" saved, it returns "Selection 3". With all ten taken and 12 names saved, it returns
	/// "Selection 13".
	/// </summary>
	private string DefaultName()
	{
		List<string> names = store != null ? store.ListNames() : new List<string>();
		for (int i = 0; i < DefaultNames.Length; i++)
		{
			if (!names.Contains(DefaultNames[i])) return DefaultNames[i];
		}
		return "Selection " + (names.Count + 1);
	}

	private Label SectionHeader(string text, bool first)
	{
		var label = new Label(text);
		label.style.color = InfoText;
		label.style.fontSize = 10f;
		label.style.unityFontStyleAndWeight = FontStyle.Bold;
		label.style.letterSpacing = 1f;
		label.style.marginTop = first ? 12f : 0f;
		label.style.marginBottom = 6f;
		return label;
	}

	private VisualElement Divider()
	{
		var divider = new VisualElement();
		divider.style.height = 1f;
		divider.style.backgroundColor = new Color(0.110f, 0.125f, 0.153f, 1f);
		divider.style.marginTop = 14f;
		divider.style.marginBottom = 6f;
		return divider;
	}

	private void StyleNameField(TextField field)
	{
		field.style.color = EditableText;
		// Finds the inner input by element name, then by class; if neither is found, only the
		// outer text colour is set.
		var input = field.Q("unity-text-input", (string)null)
			?? field.Q(null, "unity-base-text-field__input");
		if (input != null)
		{
			input.style.backgroundColor = new Color(0.086f, 0.102f, 0.129f, 1f);
			input.style.color = EditableText;
			input.style.borderTopColor = input.style.borderLeftColor =
				input.style.borderRightColor = input.style.borderBottomColor =
					new Color(0.149f, 0.169f, 0.204f, 1f);
		}
	}

	// Save: writes the current selection into a named slot, asking before replacing one.
	private void OnSaveClicked()
	{
		if (store == null || nameField == null) return;
		if (!store.HasCurrent())
		{
			SetStatus("Make a selection on the model first.");
			return;
		}
		string name = nameField.value;
		// A name made only of spaces is rejected, but an accepted name is stored exactly as typed,
		// spaces included.
		if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(name.Trim()))
		{
			SetStatus("Type a name for the selection first.");
			return;
		}
		if (store.Exists(name))
		{
			ShowOverwriteConfirm(name);
			return;
		}
		if (store.SaveCurrent(name)) SetStatus("Saved selection '" + name + "'.");
	}

	private void ShowOverwriteConfirm(string name)
	{
		// The confirm dialog is added to appRoot, not to the window, so it can outlive Close;
		// SetStatus then has no label and writes nothing.
		VisualElement confirm = MakeConfirm(
			"Overwrite selection?",
			"A selection named '" + name + "' already exists. Saving will replace it.",
			"Overwrite",
			() =>
			{
				if (store.SaveCurrent(name)) SetStatus("Saved selection '" + name + "'.");
			});
		if (appRoot != null) appRoot.Add(confirm);
	}

	private void ShowDeleteConfirm(string name)
	{
		VisualElement confirm = MakeConfirm(
			"Delete selection?",
			"Permanently delete the selection '" + name + "'?",
			"Delete",
			() =>
			{
				// The list is rebuilt only if the library raises OnChanged after this call.
				store.Delete(name);
				SetStatus("Deleted selection '" + name + "'.");
			});
		if (appRoot != null) appRoot.Add(confirm);
	}

	// A confirm overlay: Cancel then the confirm button in red.
	private VisualElement MakeConfirm(string titleText, string msgText, string confirmText, Action onConfirm)
	{
		var confirm = new VisualElement();
		confirm.AddToClassList("modal-overlay");
		// Only a press on the backdrop itself, not on the box inside it, dismisses the dialog, and
		// onConfirm does not run.
		confirm.RegisterCallback<PointerDownEvent>(evt =>
		{
			if (evt.target == confirm) confirm.RemoveFromHierarchy();
		});
		confirm.RegisterCallback<KeyDownEvent>(evt =>
		{
			if (evt.keyCode == KeyCode.Escape)
			{
				confirm.RemoveFromHierarchy();
				evt.StopPropagation();
			}
		});

		var modalBox = new VisualElement();
		modalBox.AddToClassList("modal-box");
		confirm.Add(modalBox);

		var title = new Label(titleText);
		title.AddToClassList("modal-title");
		modalBox.Add(title);

		var msg = new Label(msgText);
		msg.AddToClassList("modal-message");
		modalBox.Add(msg);

		var buttons = new VisualElement();
		buttons.AddToClassList("modal-buttons");
		modalBox.Add(buttons);

		var cancelBtn = new Button();
		cancelBtn.text = "Cancel";
		cancelBtn.AddToClassList("modal-btn");
		cancelBtn.clicked += () => confirm.RemoveFromHierarchy();
		buttons.Add(cancelBtn);

		var confirmBtn = new Button();
		confirmBtn.text = confirmText;
		confirmBtn.AddToClassList("modal-btn");
		confirmBtn.AddToClassList("modal-btn-danger");
		confirmBtn.clicked += () =>
		{
			// The dialog is removed before the callback runs, so it is gone even if the callback
			// throws.
			confirm.RemoveFromHierarchy();
			if (onConfirm != null) onConfirm();
		};
		buttons.Add(confirmBtn);

		return confirm;
	}

	// Rebuild the restore list from the saved names, keeping the chosen row.
	private void RebuildList()
	{
		// All rows are rebuilt each time, while the current choice is kept if that name still
		// exists.
		if (listContainer == null || store == null) return;
		listContainer.Clear();

		List<string> names = store.ListNames();
		if (names.Count == 0)
		{
			var empty = new Label("No saved selections yet.");
			empty.AddToClassList("modal-message");
			listContainer.Add(empty);
			selected = null;
			ApplySelectionState();
			return;
		}

		// Drop a choice that has been deleted.
		if (!string.IsNullOrEmpty(selected) && !names.Contains(selected)) selected = null;

		foreach (string name in names)
		{
			string selName = name;
			var row = new VisualElement();
			// ApplySelectionState matches rows to the selection by this value; the empty-list
			// label has no userData, so it is never highlighted.
			row.userData = selName;
			row.style.flexDirection = FlexDirection.Row;
			row.style.alignItems = Align.Center;
			row.style.marginBottom = 2f;
			row.style.paddingTop = 4f;
			row.style.paddingBottom = 4f;
			row.style.paddingLeft = 8f;
			row.style.paddingRight = 8f;
			row.style.borderTopLeftRadius = 6f;
			row.style.borderTopRightRadius = 6f;
			row.style.borderBottomLeftRadius = 6f;
			row.style.borderBottomRightRadius = 6f;

			var nameLabel = new Label(selName);
			nameLabel.style.flexGrow = 1f;
			nameLabel.style.color = ListText;
			// Makes the pointer target the row, not the label, so the row's handler gets the
			// clicks.
			nameLabel.pickingMode = PickingMode.Ignore;
			row.Add(nameLabel);

			row.RegisterCallback<ClickEvent>(evt =>
			{
				// A double-click first selects the row on the first click, then restores it and
				// closes the window on the second.
				if (evt.clickCount >= 2) RestoreSelection(selName);
				else SelectRow(selName);
			});

			listContainer.Add(row);
		}

		ApplySelectionState();
	}

	// Pick a row from the restore list and show its details in the info line.
	private void SelectRow(string name)
	{
		selected = name;
		ApplySelectionState();
		UpdateInfo(name);
	}

	/// <summary>
	/// Delete is hidden rather than disabled, while Restore is only disabled. The info text is
	/// replaced only when nothing is chosen; otherwise UpdateInfo owns it, so a choice kept through
	/// a rebuild keeps its earlier text.
	/// </summary>
	private void ApplySelectionState()
	{
		if (listContainer != null)
		{
			foreach (var child in listContainer.Children())
			{
				string childName = child.userData as string;
				bool isSelected = childName != null && childName == selected;
				child.style.backgroundColor = isSelected ? RowSelected : RowClear;
			}
		}
		bool has = !string.IsNullOrEmpty(selected);
		if (deleteBtn != null) deleteBtn.style.display = has ? DisplayStyle.Flex : DisplayStyle.None;
		if (restoreBtn != null) restoreBtn.SetEnabled(has);
		if (!has && infoLabel != null) infoLabel.text = "Pick a saved selection to see its details.";
	}

	// Outline count, painted parts and mask inversion of the saved selection.
	private void UpdateInfo(string name)
	{
		if (store == null || infoLabel == null) return;
		// For example, 3 outlines, 5 painted parts and an inverted mask give "3 outline(s), 5
		// part(s) painted, Mask Inverted."
		SelectionLibraryEntry entry = store.Find(name);
		if (entry == null)
		{
			infoLabel.text = "";
			return;
		}
		string info = entry.outlines.Count + " outline(s), " + entry.PickedParts + " part(s) painted";
		if (entry.maskInverted) info += ", Mask Inverted";
		infoLabel.text = info + ".";
	}

	// Restore the chosen selection, report it and close the window.
	private void RestoreSelection(string name)
	{
		if (store == null) return;
		if (store.Restore(name)) SetStatus("Restored selection '" + name + "'.");
		// The window closes whether or not the restore succeeded.
		Close();
	}

	private void OnStoreChanged()
	{
		// Changes are ignored while the window is closed, because Open rebuilds the list anyway.
		if (overlay == null) return;
		RebuildList();
	}

	private void SetStatus(string text)
	{
		// Does nothing while the window is closed.
		if (statusLabel != null) statusLabel.text = text;
	}
}
