// TickMarksPanel.cs
// Tick Marks options page for the ribbon path tool.
//
// The whole feature is a toggle: this page shows one button - "Tick Marks" - and that
// button switches the feature on and off for the selected track (or the next one you
// draw). While it is on, the track paints graduation marks along its own guiding line,
// like the scale on a graduated cylinder:
//
//   - Count: how many tick marks (1-10).
//   - Short: the length of a short tick, in % of the track Width (Long ticks always
//     cross the whole Width).
//   - Thickness: how thick each tick line is, in % of the track Width.
//
// Below the buttons, one row per tick (dimmed while the feature is off). Click a row to
// cycle that tick: Off -> Short -> Long, and right-click goes the other way.
//
// The ticks are spread over the track's guiding line from one end to the other - tick 1
// at the line's start, tick N at its end.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class TickMarksPanel : MonoBehaviour
{
    public RibbonPathTool      tool;
    public TickMarksBrushMaker maker;
    public UIThemeController   theme;

    public VisualElement root;
    public Button        onBtn;      // the whole feature: Tick Marks on/off for this element
    public DarkDropdown  alignDd;

    // The click-for-each-tick rows: one per tick, filled in BuildSlot.
    public List<Button>        slotButtons = new List<Button>();
    public List<VisualElement> slotBars    = new List<VisualElement>();
    public List<VisualElement> slotRows    = new List<VisualElement>();
    public float slotHeight = 18f;

    private PopupChipBar chips;
    public VisualElement ladder;

    static readonly string[] StateNames = { "Off", "Short", "Long" };

    // ------------------------------------------------------------------ build

    public VisualElement Build()
    {
        // Build is idempotent: a second call returns the same root, so the rows and chips are
        // never built twice.
        if (root != null) return root;
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        root = ToolOptionsSidebarPage.Section("Tick Marks");
        root.tooltip = "Graduation marks along the track, like the scale on a graduated cylinder: up to 10 marks spread evenly from the track's start to its end, each Off, Short or Long.";

        // The toggle for the whole feature - it lights up for the selected track (or the
        // next one you draw).
        onBtn = new Button { text = "Tick Marks" };
        onBtn.tooltip = "Lit: the selected track (or the next one you draw) paints tick marks instead of its brush - draw it up the side of the model, from the bottom mark to the top one. Off: its old brush comes back. Color fills the ticks with the track's color; Height / Norm raise them.";
        onBtn.AddToClassList("tbtn"); onBtn.AddToClassList("tbtn-edged");
        onBtn.style.height = 28;
        onBtn.style.marginRight = 6;
        // The new state is read from the current track before Apply, so one click flips every
        // track Apply touches to the same value.
        onBtn.clicked += () => { if (tool == null || maker == null) return; bool on = !tool.Current.tickMarks; tool.Apply(d => maker.SetOn(d, on)); SayState(); };
        root.Add(onBtn);

        // Align - which end of each tick sits on the line.
        alignDd = new DarkDropdown { theme = theme };
        alignDd.style.width = 84;
        alignDd.style.marginRight = 6;
        alignDd.SetChoices(new List<string> { "Edge", "Center" });
        alignDd.SetIndex(0);
        if (alignDd.field != null) alignDd.field.tooltip = "Edge: every tick starts at one edge of the track, Short ones stop part way across (Flip picks the edge). Center: ticks are centered on the track's middle line.";
        // The dropdown index is stored as the align value: 0 is Edge, 1 is Center, matching the
        // checks in Sync and the pattern builder.
        alignDd.onIndexChanged += i => Change(d => d.tickAlign = i);
        root.Add(alignDd);

        // The value chips, with live readouts.
        UIDocument doc = tool != null ? tool.uiDocument : null;
        // Without a UI document the chips are never created and chips stays null; Sync checks for
        // that before refreshing.
        if (doc != null)
        {
            chips = new PopupChipBar(doc, theme);
            chips.chipWidth = 104f;
            chips.useValueBar = true;
            chips.compactChip = true;
            Chip("Count:", 1f, 10f, d => d.tickCount, (d, v) => d.tickCount = Mathf.Clamp(Mathf.RoundToInt(v), 1, 10),
                "", "How many tick marks, spread evenly from the track's start (tick 1) to its end. Up to 10.", 1f);
            // The chip works in percent while the track stores a fraction: 40 on the chip stores
            // 0.4, and the setter clamps to 0.05..1.
            Chip("Short:", 5f, 100f, d => d.tickShort * 100f, (d, v) => d.tickShort = Mathf.Clamp(v / 100f, 0.05f, 1f),
                "%", "Length of a Short tick, as a percent of the track Width. Long ticks cross the whole width.", 5f);
            // Thickness is clamped to 0.01..1, so the chip's 2..60 range is narrower than what the
            // track itself accepts.
            Chip("Thickness:", 2f, 60f, d => d.tickThickness * 100f, (d, v) => d.tickThickness = Mathf.Clamp(v / 100f, 0.01f, 1f),
                "%", "How thick each tick line is, as a percent of the track Width.", 1f);
            chips.EnsurePopup();
        }

        // The click rows - one per tick, the last tick on top.
        ladder = new VisualElement();
        ladder.style.flexDirection   = FlexDirection.Column;
        ladder.style.width           = Length.Percent(100f);
        ladder.style.marginTop       = 2;
        // Built from 9 down to 0 so tick 10 sits on top and tick 1 at the bottom, like marks read
        // up a cylinder.
        for (int k = 9; k >= 0; k--) ladder.Add(BuildSlot(k));
        root.Add(ladder);

        Label hint = new Label("Click a tick: Off, Short, Long. Right-click goes back.");
        hint.pickingMode = PickingMode.Ignore;
        hint.style.fontSize = 10;
        hint.style.whiteSpace = WhiteSpace.Normal;
        hint.style.marginLeft = 4;
        hint.style.color = new Color(0.55f, 0.58f, 0.63f, 1f);
        root.Add(hint);
        return root;
    }

    VisualElement BuildSlot(int k)
    {
        // Grow the parallel lists so Sync can index them 0..9.
        while (slotButtons.Count < 10) { slotButtons.Add(null); slotBars.Add(null); slotRows.Add(null); }

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems    = Align.Center;
        row.style.width         = Length.Percent(100f);
        row.style.height        = slotHeight + 2f;

        Label lb = new Label((k + 1).ToString());
        lb.pickingMode = PickingMode.Ignore;
        lb.style.width = 22;
        lb.style.fontSize = 10;
        lb.style.unityTextAlign = TextAnchor.MiddleRight;
        lb.style.marginRight = 6;
        lb.style.color = new Color(0.62f, 0.65f, 0.7f, 1f);
        row.Add(lb);

        // The state itself: a tray holds the tick - a small nub for Off, a partial bar
        // for Short, a full-width line for Long. Click steps it.
        Button b = new Button();
        b.text = "";   // state shows as the inner bar
        b.AddToClassList("tbtn"); b.AddToClassList("tbtn-edged");
        b.style.flexGrow = 1f;
        b.style.height = slotHeight;
        // Pin all box metrics against the theme's button skin.
        b.style.marginLeft = 0; b.style.marginRight = 6; b.style.marginTop = 0; b.style.marginBottom = 0;
        b.style.paddingLeft = 4; b.style.paddingRight = 4; b.style.paddingTop = 0; b.style.paddingBottom = 0;
        b.style.flexDirection = FlexDirection.Row;
        b.style.alignItems    = Align.Center;
        // Copies k into its own local so each click handler keeps its own tick index.
        int tick = k;
        b.clicked += () => Step(tick, +1);
        // Right-click is caught on pointer down, since clicked fires only for the left button;
        // stopping propagation keeps the press from reaching outer handlers.
        b.RegisterCallback<PointerDownEvent>(e => { if (e.button == 1) { Step(tick, -1); e.StopPropagation(); } }, TrickleDown.NoTrickleDown);

        VisualElement bar = new VisualElement();
        bar.pickingMode = PickingMode.Ignore;
        bar.style.height = 3;
        b.Add(bar);
        row.Add(b);

        slotButtons[k] = b;
        slotBars[k] = bar;
        slotRows[k] = row;
        return row;
    }

    // ------------------------------------------------------------------ actions

    public void Step(int k, int dir)
    {
        if (tool == null) return;
        RibbonPathData d = tool.Current;
        d.PadTicks();
        // Adding 2 mod 3 steps back one state without going negative: from Off (0), (0 + 2) % 3 =
        // 2, which is Long.
        int s = (d.tickStates[k] + (dir >= 0 ? 1 : 2)) % 3;
        // Goes through Change so a track that is still off turns the feature on, and all tracks
        // Apply touches get the same state.
        Change(delegate (RibbonPathData x) { x.tickStates[k] = s; });
        tool.Say("Track: tick " + (k + 1) + " " + StateNames[s] + ".");
    }

    public void Change(System.Action<RibbonPathData> f)
    {
        if (tool == null || maker == null) return;
        // Read before Apply so SayState runs only on the change that switched the feature on, not
        // on every edit.
        bool was = tool.Current.tickMarks;
        tool.Apply(delegate (RibbonPathData d)
        {
            // Changing a setting on a track that has not opted in yet turns the feature
            // on for it; otherwise the track is rebuilt with the new settings.
            d.PadTicks();
            f(d);
            d.PadTicks();
            if (!d.tickMarks) maker.SetOn(d, true);
            else maker.Rebuild(d);
        });
        // Only report when the change switched the feature on.
        if (!was) SayState();
    }

    void SayState()
    {
        if (tool == null) return;
        RibbonPathData d = tool.Current;
        if (!d.tickMarks) { tool.Say("Track: Tick Marks off - the track paints its brush again."); return; }
        int sh = 0, lg = 0; d.PadTicks();
        // Only ticks below tickCount are counted; hidden slots keep their states but are not
        // reported.
        for (int k = 0; k < d.tickCount; k++) { if (d.tickStates[k] == 1) sh++; else if (d.tickStates[k] == 2) lg++; }
        tool.Say(tool.selected != null
            ? "Track: Tick Marks on \"" + d.Label() + "\" - " + lg + " long, " + sh + " short, tick 1 at the track's start (Reverse turns it round)."
            : "Track: Tick Marks on - draw a track from the bottom mark to the top one (" + lg + " long, " + sh + " short).");
    }

    void Chip(string name, float min, float max, System.Func<RibbonPathData, float> get, System.Action<RibbonPathData, float> set, string unit, string tooltip, float snap)
    {
        VisualElement c = chips.BuildChip(name, min, max,
            () => tool != null ? get(tool.Current) : min,
            v => Change(d => set(d, v)),
            v => Mathf.RoundToInt(v) + unit, tooltip);
        chips.SetChipSnapStep(c, snap);
        c.style.marginRight = 6;
        root.Add(c);
    }

    // ------------------------------------------------------------------ sync

    public void Sync(RibbonPathData d)
    {
        if (root == null || d == null) return;
        // Padded first because the loop below reads tickStates[k] for every one of the ten rows,
        // including hidden ones.
        d.PadTicks();
        SetLit(onBtn, d.tickMarks);

        if (alignDd != null && alignDd.GetIndex() != d.tickAlign) alignDd.SetIndex(d.tickAlign);

        if (chips != null) chips.RefreshValues();

        Color accent = theme != null ? theme.GetAccentVivid() : new Color(0.55f, 0.8f, 1f, 1f);
        // Only alpha is lowered, to 0.45, so the rows stay readable while the feature is off.
        if (!d.tickMarks) accent = new Color(accent.r, accent.g, accent.b, 0.45f);   // the rows show, dimmed
        for (int k = 0; k < 10 && k < slotRows.Count; k++)
        {
            if (slotRows[k] != null)
            {
                // Rows at or past tickCount are hidden, not removed, so their states remain if the
                // count goes back up.
                slotRows[k].style.display = k < d.tickCount ? DisplayStyle.Flex : DisplayStyle.None;
                int st = d.tickStates[k];
                VisualElement bar = slotBars[k];
                Button b = slotButtons[k];
                b.tooltip = "Tick " + (k + 1) + ": " + StateNames[st] + ". Click = " + StateNames[(st + 1) % 3] + ", right-click = " + StateNames[(st + 2) % 3] + ".";
                b.style.justifyContent = d.tickAlign == 1 ? Justify.Center : Justify.FlexStart;
                if (st == 0)
                {
                    // Off: a little nub.
                    bar.style.width  = 3;
                    bar.style.height = 3;
                    bar.style.backgroundColor = new Color(1f, 1f, 1f, 0.22f);
                }
                else
                {
                    // Uses the same 0.05..1 clamp as the pattern builder, so the row bar matches
                    // the length of the painted tick.
                    float frac = st == 2 ? 1f : Mathf.Clamp(d.tickShort, 0.05f, 1f);
                    bar.style.width  = Length.Percent(frac * 100f);
                    bar.style.height = st == 2 ? 4 : 3;
                    bar.style.backgroundColor = accent;
                }
            }
        }
    }

    // The feature on/off button: lit when on, dormant when off.
    void SetLit(Button b, bool on)
    {
        if (b == null) return;
        if (on)
        {
            b.AddToClassList("accent-fill"); b.AddToClassList("accent-fg");
            if (theme != null) { b.style.backgroundColor = theme.GetAccentFill(); b.style.color = theme.GetAccentVivid(); }
        }
        else
        {
            b.RemoveFromClassList("accent-fill"); b.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null clears the inline colors so the class stylesheet applies again.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color           = StyleKeyword.Null;
        }
    }
}
