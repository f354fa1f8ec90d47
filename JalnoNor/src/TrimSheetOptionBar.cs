// The Trim Sheet tool's top bar: a chip per piece of the sheet, Stretch / Tile, turn and mirror, and the room buttons.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class TrimSheetOptionBar : ToolTopBar
{
    /// <summary>
    /// Every button and chip checks this for null before calling into it, so the bar can be built
    /// before a tool is assigned.
    /// </summary>
    public TrimSheetTool tool;

    private VisualElement palette;
    private SegmentedControl modeSeg;
    private Button flipUButton;
    private Button flipVButton;
    private Label rotationLabel;
    /// <summary>
    /// Keyed by region id so SyncFromTool can light the chip whose id matches the tool's regionId.
    /// If ids repeat, only the last chip with that id is kept here.
    /// </summary>
    private readonly Dictionary<int, Button> chips = new Dictionary<int, Button>();

    /// <summary>
    /// The drawn icon is made once and shared by every call that finds no icon asset.
    /// </summary>
    private static Texture2D iconFallback;

    public void SetVisible(bool on)
    {
        ShowBar(on);
        if (on)
        {
            // The palette is rebuilt each time the bar is shown, so it reflects the sheet the tool
            // has now.
            RebuildPalette();
            SyncFromTool();
        }
    }

    /// <summary>One chip per piece of the current sheet, tinted from the sheet image where it can be read.</summary>
    public void RebuildPalette()
    {
        // palette only exists after BuildContent, so calls made earlier do nothing.
        if (palette == null) return;
        palette.Clear();
        // Both are cleared together so no id points at a chip that has been removed.
        chips.Clear();
        TrimSheet sheet = tool != null ? tool.sheet : null;
        if (sheet == null || !sheet.HasSheet() || sheet.regions == null)
        {
            var none = new Label("No trim sheet loaded");
            none.style.color = BarText;
            palette.Add(none);
            return;
        }
        for (int i = 0; i < sheet.regions.Count; i++)
        {
            TrimRegion r = sheet.regions[i];
            // Copied into a local made fresh in each pass of the loop, so every chip's click
            // selects its own region.
            int id = r.id;
            var chip = new Button(() => { if (tool != null) tool.SetRegion(id); });
            chip.text = r.name;
            chip.tooltip = "Lay the piece \"" + r.name + "\" on the quads you click or drag over.";
            chip.AddToClassList("tbtn");
            chip.style.marginLeft = 3f;
            palette.Add(chip);
            chips[id] = chip;
        }
        SyncFromTool();
    }

    public void SyncFromTool()
    {
        // barRoot stays null until the bar is built, and without a tool there is nothing to read.
        if (barRoot == null || tool == null) return;
        foreach (KeyValuePair<int, Button> pair in chips) SetLit(pair.Value, pair.Key == tool.regionId);
        // Any mode other than Tile shows as "stretch".
        if (modeSeg != null) modeSeg.SetValue(tool.mode == (int)TrimFill.Tile ? "tile" : "stretch");
        SetLit(flipUButton, tool.flipU);
        SetLit(flipVButton, tool.flipV);
        // rotation counts quarter turns: 3 shows as "270°".
        if (rotationLabel != null) rotationLabel.text = (tool.rotation * 90) + "°";
    }

    protected override string BarName { get { return "trimsheet-options"; } }
    protected override string Caption { get { return "Trim Sheet"; } }
    protected override float CaptionGap { get { return 8f; } }

    protected override void BuildContent(VisualElement panel)
    {
        panel.style.flexWrap = Wrap.Wrap;
        palette = new VisualElement();
        palette.style.flexDirection = FlexDirection.Row;
        palette.style.flexWrap = Wrap.Wrap;
        // Chips wrap onto more rows once they pass 520 px instead of widening the bar.
        palette.style.maxWidth = 520f;
        panel.Add(palette);

        modeSeg = new SegmentedControl(theme);
        modeSeg.onChange = v => { if (tool != null) tool.SetMode(v == "tile" ? (int)TrimFill.Tile : (int)TrimFill.Stretch); };
        panel.Add(modeSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "stretch", label = "Stretch", tooltip = "The whole piece on each quad." },
            new SegmentedControl.Option { value = "tile", label = "Tile", tooltip = "One picture runs on across neighbouring quads." }
        }, "stretch"));

        // The buttons only call into the tool. Their lit state and the angle text change when
        // SyncFromTool next runs.
        AddButton(panel, "Turn", "Turn the piece a quarter (R).", () => { if (tool != null) tool.Rotate(); });
        rotationLabel = new Label("0°");
        rotationLabel.style.color = BarText;
        rotationLabel.style.marginLeft = 4f;
        panel.Add(rotationLabel);
        flipUButton = AddButton(panel, "Mirror X", "Mirror the piece left-right (X).", () => { if (tool != null) tool.SetFlipU(!tool.flipU); });
        flipVButton = AddButton(panel, "Mirror Y", "Mirror the piece top-bottom (Y).", () => { if (tool != null) tool.SetFlipV(!tool.flipV); });
        AddButton(panel, "Fill All", "Lay the piece on every quad of the room.", () => { if (tool != null) tool.FillAll(); });
        AddButton(panel, "Clear All", "Blank every quad.", () => { if (tool != null) tool.ClearAll(); });
        AddButton(panel, "New Room", "Start a new room (replaces the current model; click twice to confirm).", () => { if (tool != null) tool.NewRoom(false); });
    }

    /// <summary>A sheet cut into pieces with one piece lifted out - the Trim Sheet icon in the tool dock.</summary>
    public static Texture2D TrimSheetIcon()
    {
        // An icon asset is looked up on every call and wins over the drawn one.
        Texture2D loaded = Resources.Load<Texture2D>("Icons/trimsheet");
        if (loaded != null) return loaded;
        if (iconFallback != null) return iconFallback;
        var px = new Color32[64 * 64];
        // Each outline repeats its first point to close. The square runs from (8,10) to (44,46)
        // and is cut by lines at y 22 and 34, with a vertical line at x 26 between them. The small
        // rectangle runs from (34,40) to (58,56), with a slanted line from (30,36) to (38,44).
        SculptIconPainter.Poly(px, new float[] { 8f, 44f, 44f, 8f, 8f }, new float[] { 10f, 10f, 46f, 46f, 10f }, 1.4f);
        SculptIconPainter.Line(px, 8f, 22f, 44f, 22f, 1.1f);
        SculptIconPainter.Line(px, 8f, 34f, 44f, 34f, 1.1f);
        SculptIconPainter.Line(px, 26f, 22f, 26f, 34f, 1.1f);
        SculptIconPainter.Poly(px, new float[] { 34f, 58f, 58f, 34f, 34f }, new float[] { 40f, 40f, 56f, 56f, 40f }, 1.4f);
        SculptIconPainter.Line(px, 30f, 36f, 38f, 44f, 1.2f);
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
