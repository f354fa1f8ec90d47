/*
 * Builds palettes from a list of PaletteGenerator objects, each made of named slider parameters
 * plus a generate function. That function is fed the current values and a CraterRng made from
 * seed. Initialize fills the list, builds the controls inside palette-lab-window and selects a
 * generator. SelectGenerator resets the values to the parameter defaults, rebuilds one slider per
 * parameter and calls Generate. Every slider move, seed roll or generator switch regenerates
 * palette, and ShowSwatches redraws the chips through the CVD preview without changing palette.
 * Swatch clicks, the favorites button and the .gpl export all read palette.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The body of the Palette Lab window: pick a generator (chaos maps from PaletteGenChaos, a
/// blackbody ramp, an Oklch hue wheel), set its sliders and seed, and the palette is generated at
/// once. Click a swatch to paint with it; send the whole palette to the favorites strip or save it
/// as a GIMP .gpl file. A color-blindness preview shows the swatches as a CVD viewer sees them.
/// </summary>
public class PaletteLabPanel : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ColorFavoritesController colorFavorites;
    public UIThemeController theme;
    public StatusBarController statusBar;

    public List<PaletteGenerator> generators = new List<PaletteGenerator>();
    public List<Color> palette = new List<Color>();
    public int generatorIndex;
    public int seed = 1;
    /// <summary>-1 shows true colors; otherwise the PaletteColorMath.CvdType simulated.</summary>
    public int cvdPreview = -1;

    /// <summary>
    /// Current parameter values keyed by parameter id: filled with defaults by SelectGenerator and
    /// updated by the sliders.
    /// </summary>
    readonly Dictionary<string, float> values = new Dictionary<string, float>();
    VisualElement body, sliderHost, swatchRow;
    DarkDropdown generatorDrop, cvdDrop;
    Label descriptionLabel;

    public void Initialize(UIDocument doc, PaintEngine engine, ColorFavoritesController favorites)
    {
        paintEngine = engine;
        colorFavorites = favorites;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        // Generators are built before the document lookup, so the list exists even when the window
        // is missing.
        BuildGenerators();
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement window = doc.rootVisualElement.Q("palette-lab-window");
        if (window == null) return;
        body = new VisualElement { name = "palette-lab-body" };
        body.style.flexGrow = 1f;
        body.style.paddingLeft = body.style.paddingRight = 8f;
        window.Add(body);

        generatorDrop = new DarkDropdown();
        generatorDrop.theme = theme;
        generatorDrop.valuePrefix = "Generator: ";
        List<string> names = new List<string>();
        List<string> tips = new List<string>();
        foreach (PaletteGenerator g in generators) { names.Add(g.category + " - " + g.name); tips.Add(g.description); }
        generatorDrop.SetChoices(names);
        generatorDrop.SetRowTooltips(tips);
        generatorDrop.onIndexChanged += SelectGenerator;
        body.Add(generatorDrop);

        descriptionLabel = new Label();
        descriptionLabel.style.whiteSpace = WhiteSpace.Normal;
        body.Add(descriptionLabel);
        sliderHost = new VisualElement();
        body.Add(sliderHost);

        VisualElement seedRow = Row(body);
        seedRow.Add(MakeButton("New Seed", "Roll the random seed and generate again.", () => { seed++; Generate(); }));
        cvdDrop = new DarkDropdown();
        cvdDrop.theme = theme;
        cvdDrop.valuePrefix = "View: ";
        cvdDrop.SetChoices(new List<string> { "True colors", "Deuteranopia", "Protanopia", "Tritanopia" });
        // "True colors" at index 0 becomes -1, meaning no simulation. The other entries become 0,
        // 1 and 2, which ShowSwatches casts to PaletteColorMath.CvdType. Only the chips are
        // redrawn; nothing is regenerated.
        cvdDrop.onIndexChanged += i => { cvdPreview = i - 1; ShowSwatches(); };
        cvdDrop.style.marginLeft = 8f;
        seedRow.Add(cvdDrop);

        swatchRow = new VisualElement();
        swatchRow.style.flexDirection = FlexDirection.Row;
        swatchRow.style.flexWrap = Wrap.Wrap;
        swatchRow.style.marginTop = 6f;
        body.Add(swatchRow);

        VisualElement actions = Row(body);
        actions.Add(MakeButton("To Favorites", "Add every color of this palette to the favorites strip.", SendToFavorites));
        actions.Add(MakeButton("Save .gpl...", "Save this palette as a GIMP / Krita palette file.", SaveGplDialog));

        cvdDrop.SetIndex(0);
        // A stored generatorIndex is clamped into range. With an empty list it becomes 0, which
        // SelectGenerator rejects, so no palette is made.
        SelectGenerator(Mathf.Clamp(generatorIndex, 0, Mathf.Max(0, generators.Count - 1)));
    }

    void BuildGenerators()
    {
        // A list that is already filled is left as is, so repeated Initialize calls add no
        // duplicate generators.
        if (generators.Count > 0) return;
        PaletteGenChaos.Register(generators);
        PaletteGenerator blackbody = new PaletteGenerator("blackbody", "Blackbody ramp", "Physics",
            "The colors of a glowing body from cool to hot, as the Planck curve gives them.");
        blackbody.Param("from", "From (K)", 1000f, 12000f, 100f, 1500f).Param("to", "To (K)", 1000f, 12000f, 100f, 9000f).Param("count", "Colors", 2f, 24f, 1f, 8f);
        blackbody.generate = (p, rng) =>
        {
            List<Color> list = new List<Color>();
            int n = Mathf.RoundToInt(p["count"]);
            // Temperatures are spaced evenly from "from" to "to" inclusive. With 1500, 9000 and 8
            // colors, each step is 7500 / 7, about 1071 K. A single color uses "from".
            for (int i = 0; i < n; i++) list.Add(PaletteColorMath.Blackbody(Mathf.Lerp(p["from"], p["to"], n > 1 ? i / (float)(n - 1) : 0f)));
            return list;
        };
        generators.Add(blackbody);
        PaletteGenerator wheel = new PaletteGenerator("oklchwheel", "Even hue wheel", "Screen math",
            "Hues spaced evenly around the Oklch wheel at one lightness and chroma, so every color looks equally bright.");
        wheel.Param("light", "Lightness", 0.2f, 0.95f, 0.01f, 0.72f).Param("chroma", "Chroma", 0f, 0.3f, 0.005f, 0.13f).Param("count", "Colors", 2f, 24f, 1f, 6f);
        wheel.generate = (p, rng) =>
        {
            List<Color> list = new List<Color>();
            int n = Mathf.RoundToInt(p["count"]);
            // Only the starting hue draws on the seeded rng, so New Seed turns the wheel while the
            // spacing stays 360 / n degrees; for example, 6 colors sit 60 degrees apart.
            float start = rng.Next() * 360f;
            for (int i = 0; i < n; i++) list.Add(PaletteColorMath.Oklch(p["light"], p["chroma"], start + 360f * i / n));
            return list;
        };
        generators.Add(wheel);
    }

    void SelectGenerator(int index)
    {
        if (index < 0 || index >= generators.Count) return;
        generatorIndex = index;
        PaletteGenerator g = generators[index];
        // Keeps the dropdown in step when the call comes from Initialize rather than from the
        // dropdown itself.
        if (generatorDrop != null) generatorDrop.SetIndex(index);
        if (descriptionLabel != null) descriptionLabel.text = g.description;
        // Values are rebuilt from defaults, so switching generators drops the previous slider
        // settings.
        values.Clear();
        if (sliderHost != null) sliderHost.Clear();
        foreach (PaletteGenerator.Parameter p in g.parameters)
        {
            values[p.id] = p.defaultValue;
            if (sliderHost == null) continue;
            // A copy for the lambda, so each slider captures its own parameter.
            PaletteGenerator.Parameter param = p;
            Slider s = new Slider(p.label, p.min, p.max);
            s.SetValueWithoutNotify(p.defaultValue);
            s.RegisterValueChangedCallback(e =>
            {
                // Snaps to the parameter's step: with step 100, a drag to 1549 stores 1500, while
                // the slider keeps its unsnapped position. A step of 0 or less stores the raw
                // value.
                float v = param.step > 0f ? Mathf.Round(e.newValue / param.step) * param.step : e.newValue;
                values[param.id] = v;
                Generate();
            });
            sliderHost.Add(s);
        }
        Generate();
    }

    public void Generate()
    {
        if (generatorIndex < 0 || generatorIndex >= generators.Count) return;
        PaletteGenerator g = generators[generatorIndex];
        // The generator gets a copy of values, so it cannot change the stored settings. It also
        // gets a fresh CraterRng built from seed on every call. A generator with no function gives
        // an empty palette.
        palette = g.generate != null ? g.generate(new Dictionary<string, float>(values), new CraterRng(seed)) : new List<Color>();
        ShowSwatches();
    }

    void ShowSwatches()
    {
        if (swatchRow == null) return;
        swatchRow.Clear();
        foreach (Color c in palette)
        {
            // The chip is drawn in the simulated color, but the click and tooltip use the true
            // color, so the preview never changes what gets painted.
            Color shown = cvdPreview >= 0 ? PaletteColorMath.SimulateCvd(c, (PaletteColorMath.CvdType)cvdPreview) : c;
            Color picked = c;
            Button chip = new Button(() => PaintWith(picked)) { tooltip = PaletteColorMath.ToHex(c) };
            chip.style.width = 28f;
            chip.style.height = 28f;
            chip.style.marginRight = 3f;
            chip.style.marginBottom = 3f;
            chip.style.backgroundColor = shown;
            swatchRow.Add(chip);
        }
    }

    public void PaintWith(Color c)
    {
        // Alpha is forced to 1 so the brush stays opaque.
        if (paintEngine != null) paintEngine.SetBrushColor(new Color(c.r, c.g, c.b, 1f));
        Say("Palette Lab: painting with " + PaletteColorMath.ToHex(c) + ".");
    }

    public void SendToFavorites()
    {
        if (colorFavorites == null || palette.Count == 0) return;
        foreach (Color c in palette) colorFavorites.AddAuto(c);
        Say("Palette Lab: " + palette.Count + " colors added to the favorites.");
    }

    void SaveGplDialog()
    {
        if (palette.Count == 0) return;
        // The generator name plus the seed, for example "Blackbody ramp 3", becomes both the
        // suggested file name and the palette's Name header.
        string name = generators.Count > 0 ? generators[generatorIndex].name : "Palette";
        ItemWithStream item = NativeDialogs.SaveFilePanel("Save Palette", "", name + " " + seed, "gpl");
        if (item == null || !item.HasData) return;
        // The .gpl extension is ensured on the chosen name before writing.
        string path = SaveFileExtension.Ensure(item.Name, "gpl");
        File.WriteAllText(path, ToGpl(name + " " + seed, palette));
        Say("Palette Lab: saved " + Path.GetFileName(path) + ".");
    }

    /// <summary>The palette as a GIMP palette file: header, then "R G B<tab>#hex" per color.</summary>
    public static string ToGpl(string name, IList<Color> colors)
    {
        StringBuilder sb = new StringBuilder();
        // Columns is capped at 16: 24 colors give "Columns: 16", and 6 give 6.
        sb.Append("GIMP Palette\nName: ").Append(name).Append("\nColumns: ").Append(Mathf.Min(colors.Count, 16)).Append("\n#\n");
        foreach (Color c in colors)
        {
            // Converting to Color32 gives 0 to 255 bytes. PadLeft(3) right-aligns them, so (255,
            // 64, 0) is written as "255  64   0".
            Color32 k = c;
            sb.Append(k.r.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append(' ')
              .Append(k.g.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append(' ')
              .Append(k.b.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append('\t')
              .Append(PaletteColorMath.ToHex(c)).Append('\n');
        }
        return sb.ToString();
    }

    public void OnWindowOpened()
    {
        // A palette is generated only when none exists, so reopening the window keeps the last
        // one.
        if (palette.Count == 0) Generate();
    }

    public void OnWindowClosed()
    {
        // Any open dropdown popup is closed so it does not stay on screen after the window closes.
        if (generatorDrop != null) generatorDrop.ClosePopup();
        if (cvdDrop != null) cvdDrop.ClosePopup();
    }

    static VisualElement Row(VisualElement parent)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 6f;
        parent.Add(row);
        return row;
    }

    Button MakeButton(string text, string tip, System.Action onClick)
    {
        Button b = new Button(onClick) { text = text, tooltip = tip };
        b.AddToClassList("tbtn");
        b.style.marginRight = 6f;
        AccentHoverButton.AttachAll(theme, b);
        return b;
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
