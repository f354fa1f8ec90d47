using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

/// The KIT page of the Track panel: other brushes laid ON the track - a piece at each end, one on every sharp
/// corner, and an accent on the dots in between - so one track stops being one brush repeated. Every slot takes
/// any chooseable brush in the brush menu: bricks at the start and end, a clasp at each corner, rivets down the
/// middle. The accent takes every Nth of the smooth dots. A Clear button takes them all off, and Save Kit stores
/// the track with its pieces as one brush. PBR brushes cannot be kits: they have no path painter to lay them.
public class RibbonKitPanel : MonoBehaviour
{
    public RibbonPathTool tool;
    public RibbonBrushLibrary library;
    public UIThemeController theme;
    public VisualElement root;

    public DarkDropdown startDd;
    public DarkDropdown endDd;
    public DarkDropdown cornerLDd;
    public DarkDropdown cornerRDd;
    public DarkDropdown accentDd;
    public Button gapBtn;
    public TextField nameField;
    public Button saveBtn;
    PopupChipBar chips;

    /// The dropdown entries: "None" first, then the library brushes the track can be kitted with (hidden brushes,
    /// PBR brushes, saved kits and unusable brushes are left out).
    public List<string> names = new List<string>();
    public int namesRevision = -1;

    public VisualElement Build()
    {
        // Build runs once; later calls hand back the same section so the dropdowns and chips are
        // never made twice.
        if (root != null) return root;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        root = ToolOptionsSidebarPage.Section("Kit");
        root.tooltip = "Pieces laid on the track besides its own brush (the middle): one at each end, one on "
                     + "every sharp corner, and an accent on the dots between. Any brush works in any slot.";
        startDd = Slot("Start", "Laid once where the track starts, bent along it. The middle starts after it.",
            (d, n) => d.kitStart = n);
        endDd = Slot("End", "Laid once where the track ends, bent along it. The middle stops before it.",
            (d, n) => d.kitEnd = n);
        cornerLDd = Slot("Corner L", "A stamp on every SHARP dot where the track turns left (Shift+click places "
                       + "sharp dots). With no Corner R it does the right turns too, mirrored.",
            (d, n) => d.kitCornerL = n);
        cornerRDd = Slot("Corner R", "A stamp on every sharp dot where the track turns right. None = Corner L mirrored.",
            (d, n) => d.kitCornerR = n);
        accentDd = Slot("Accent", "A stamp on the SMOOTH dots between the ends (rivets, studs, bosses). Every sets how often.",
            (d, n) => d.kitAccent = n);
        // The chips need the tool's UI document for their popup; without it the size, spacing and
        // turn chips are left out and chips stays null.
        var doc = tool != null ? tool.uiDocument : null;
        if (doc != null)
        {
            chips = new PopupChipBar(doc, theme);
            chips.chipWidth = 104f;
            chips.useValueBar = true;
            chips.compactChip = true;
            // Stored as a fraction of the track Width and shown as a percent: a chip value of 150
            // stores 1.5.
            Chip("Ends:", 10f, 400f, d => d.kitEndSize * 100f, (d, v) => d.kitEndSize = v / 100f, "%",
                "Start and End size, as a percent of the track Width.", 5f);
            Chip("Corners:", 10f, 400f, d => d.kitCornerSize * 100f, (d, v) => d.kitCornerSize = v / 100f, "%",
                "Corner stamp size, as a percent of the track Width.", 5f);
            Chip("Accent:", 10f, 400f, d => d.kitAccentSize * 100f, (d, v) => d.kitAccentSize = v / 100f, "%",
                "Accent stamp size, as a percent of the track Width.", 5f);
            // The count is rounded and held at 1 or more, so a dragged value of 0.4 still gives
            // every dot, and 2.6 gives every 3rd.
            Chip("Every:", 1f, 10f, d => d.kitAccentEvery, (d, v) => d.kitAccentEvery = Mathf.Max(1, Mathf.RoundToInt(v)), "",
                "Accent on every Nth smooth dot (1 = every dot).", 1f);
            Chip("Turn:", -180f, 180f, d => d.kitTurn, (d, v) => d.kitTurn = v, " deg",
                "Turns the corner and accent stamps round their middle. 0 = along the track, 90 = across it.", 15f);
            // The popup is made once here, after all chips exist, so it is ready before the first
            // chip is opened.
            chips.EnsurePopup();
        }
        // Gap is a toggle on the track data; its lit look comes only from Sync, not from this
        // click.
        gapBtn = new Button(() => tool?.Apply(d => d.kitGapAtCorners = !d.kitGapAtCorners));
        gapBtn.text = "Gap";
        gapBtn.tooltip = "Lit: the middle stops short of each corner stamp, so the corner piece sits on a clean "
                       + "junction. Off: the middle runs through under it.";
        gapBtn.AddToClassList("tbtn");
        gapBtn.AddToClassList("tbtn-edged");
        gapBtn.style.height = 28f;
        gapBtn.style.marginRight = 6f;
        root.Add(gapBtn);
        var clear = new Button(() =>
        {
            if (tool == null) return;
            // Only the five slot names are emptied; sizes, Every, Turn and Gap stay as they were,
            // so choosing a piece again brings back the old settings.
            tool.Apply(d => { d.kitStart = ""; d.kitEnd = ""; d.kitCornerL = ""; d.kitCornerR = ""; d.kitAccent = ""; });
            tool.Say("Track: kit cleared - only the track's own brush is drawn.");
        });
        clear.text = "Clear Kit";
        clear.tooltip = "Takes every kit piece off the track (the middle stays).";
        clear.AddToClassList("tbtn");
        clear.AddToClassList("tbtn-edged");
        clear.style.height = 28f;
        root.Add(clear);

        // Save Kit: the track's pieces as ONE brush in the brush menu, named from the field.
        var saveRow = new VisualElement();
        saveRow.style.flexDirection = FlexDirection.Row;
        saveRow.style.alignItems = Align.Center;
        saveRow.style.width = Length.Percent(100f);
        saveRow.style.marginTop = 4f;
        nameField = new TextField();
        nameField.AddToClassList("layer-name-edit");
        nameField.style.flexGrow = 1f;
        nameField.style.marginRight = 6f;
        nameField.tooltip = "Name for the saved kit. Empty = the track's brush name + Kit.";
        RenameFieldStyler.Apply(nameField);
        saveRow.Add(nameField);
        saveBtn = new Button(() =>
        {
            if (tool == null) return;
            // An empty name is passed on as is; the tooltip on the field says the saved kit then
            // takes the track brush name plus Kit.
            tool.SaveKit(nameField != null ? nameField.value : "");
            // The field is emptied after every save, so the next save starts from the default name
            // again.
            if (nameField != null) nameField.value = "";
        });
        saveBtn.text = "Save Kit";
        saveBtn.tooltip = "Saves this track's brush and every kit piece, with their sizes, as ONE brush in the brush "
                        + "menu. All the images are copied into its folder, so the kit works on any machine and can "
                        + "be zipped and shared.";
        saveBtn.AddToClassList("tbtn");
        saveBtn.AddToClassList("tbtn-edged");
        saveBtn.style.height = 28f;
        saveRow.Add(saveBtn);
        root.Add(saveRow);
        RefreshNames();
        return root;
    }

    DarkDropdown Slot(string caption, string tooltip, System.Action<RibbonPathData, string> set)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.width = Length.Percent(100f);
        var lab = new Label(caption);
        lab.pickingMode = PickingMode.Ignore;
        lab.style.fontSize = 11f;
        lab.style.width = 62f;
        lab.style.color = new Color(0.62f, 0.65f, 0.7f, 1f);
        row.Add(lab);
        var dd = new DarkDropdown();
        dd.theme = theme;
        dd.style.flexGrow = 1f;
        dd.style.marginRight = 6f;
        if (dd.field != null) dd.field.tooltip = tooltip;
        dd.onIndexChanged += i =>
        {
            if (tool == null) return;
            // Index 0 is "None", and an index past the list (choices not yet refreshed) also maps
            // to "", so a slot is switched off rather than left pointing at a wrong brush.
            string n = i <= 0 || i > names.Count - 1 ? "" : names[i];
            // The setter is captured per slot, so all five dropdowns share this one handler and
            // only differ in which kit field they write.
            tool.Apply(d => set(d, n));
            tool.Say(n.Length == 0 ? "Track: " + caption + " off." : "Track: " + caption + " = " + n + ".");
        };
        row.Add(dd);
        root.Add(row);
        return dd;
    }

    void Chip(string name, float min, float max, System.Func<RibbonPathData, float> get,
              System.Action<RibbonPathData, float> set, string unit, string tooltip, float snap)
    {
        var chip = chips.BuildChip(name, min, max,
            () => tool != null ? get(tool.Current) : min,
            v => tool?.Apply(d => set(d, v)),
            v => Mathf.RoundToInt(v) + unit, tooltip);
        chips.SetChipSnapStep(chip, snap);
        chip.style.marginRight = 6f;
        root.Add(chip);
    }

    /// The dropdowns list every chooseable library brush: shown in the menu, usable, not PBR and not a saved kit.
    public void RefreshNames()
    {
        if (library == null) return;
        library.EnsureLoaded();
        // The list is rebuilt only when the library revision moved; the Count check forces a first
        // fill, since "None" is always added and a built list is never empty.
        if (namesRevision == library.revision && names.Count > 0) return;
        namesRevision = library.revision;
        names.Clear();
        names.Add("None");
        for (int i = 0; i < library.brushes.Count; i++)
        {
            var b = library.brushes[i];
            if (b == null || b.hiddenFromMenu || b.pbrControls || b.isKit || !b.IsUsable()) continue;
            // No compatibleWithPath filter: a brush that is only good as a stamp must still be pickable as a kit piece.
            names.Add(b.brushName);
        }
        var all = new DarkDropdown[] { startDd, endDd, cornerLDd, cornerRDd, accentDd };
        // Each dropdown gets its own copy, so clearing names on the next rebuild does not empty
        // the choices a dropdown is still showing.
        for (int d = 0; d < all.Length; d++) if (all[d] != null) all[d].SetChoices(new List<string>(names));
    }

    public void Sync(RibbonPathData d)
    {
        if (root == null || d == null) return;
        RefreshNames();
        Pick(startDd, d.kitStart);
        Pick(endDd, d.kitEnd);
        Pick(cornerLDd, d.kitCornerL);
        Pick(cornerRDd, d.kitCornerR);
        Pick(accentDd, d.kitAccent);
        SetLit(gapBtn, d.kitGapAtCorners);
        if (chips != null) chips.RefreshValues();
        // A PBR track carries no kit gear (it has no path painter to lay kit brushes): disable the page.
        var b = tool != null ? tool.CurrentBrush() : null;
        // With no current brush the page stays enabled; only a PBR brush turns it off.
        root.SetEnabled(b == null || !b.pbrControls);
        // Saving needs at least one kit piece and a non-PBR brush; a track with no brush cannot be
        // saved as a kit.
        if (saveBtn != null) saveBtn.SetEnabled(d.HasKit && b != null && !b.pbrControls);
    }

    void Pick(DarkDropdown dd, string name)
    {
        if (dd == null) return;
        // A kit name that is no longer in the list (brush hidden, deleted or turned into a kit)
        // shows as "None" here, but the track data keeps the name until a slot is changed.
        int i = string.IsNullOrEmpty(name) ? 0 : names.IndexOf(name);
        if (i < 0) i = 0;
        // Setting the index only when it differs keeps Sync from firing onIndexChanged with the
        // value it already has, which would re-apply and re-announce the slot.
        if (dd.GetIndex() != i) dd.SetIndex(i);
    }

    void SetLit(Button b, bool on)
    {
        if (b == null) return;
        if (on)
        {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            if (theme != null)
            {
                b.style.backgroundColor = theme.GetAccentFill();
                b.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            b.RemoveFromClassList("accent-fill");
            b.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null drops the inline colours so the theme's stylesheet applies again
            // when the button is unlit.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }
}

/// One resolved kit piece: a brush laid on the track, placed where the slot's rule says.
public class RibbonKitPiece
{
    /// <summary>
    /// Kind values match the five slots on the KIT page.
    /// </summary>
    public const int KindStart = 0;
    public const int KindEnd = 1;
    public const int KindCornerLeft = 2;
    public const int KindCornerRight = 3;
    public const int KindAccent = 4;
    public int kind;
    public RibbonBrush brush;
    public RibbonPathCurve curve;
    public RibbonPathLayout layout;
    /// Where along the finished path the piece is centred.
    public float arcOnTrack;
}
