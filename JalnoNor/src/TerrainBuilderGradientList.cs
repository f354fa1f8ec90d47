/*
 * Builds, under a parent element, a Reverse switch, a list of gradient rows and a hint, with one
 * row for each preset in a GradientPresetLibrary. User gradients, at indices from BuiltInCount up,
 * come first under "MY GRADIENTS", and built-ins follow under "PRESETS". Each row bakes its stops
 * into a 96×1 texture held in swatches, which Rebuild and OnDestroy destroy. Clicking a row runs
 * Pick, which hands the preset's name and stops text to TerrainBuilderColor. Sync then outlines
 * the row whose name equals color.gradientName in the theme accent and sets the Reverse switch.
 */
using System.Collections.Generic;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;

// The gradient list on the Color section: one 1D swatch texture per row,
// baked from the preset's colours and positions.
//
// Clicking a row says which gradient the terrain coloring follows.
public class TerrainBuilderGradientList : MonoBehaviour
{
    /// <summary>
    /// Pixels are evaluated at x/95, which equals x/(SwatchWidth-1), so the first pixel samples t=0
    /// and the last samples t=1.
    /// </summary>
    public const int SwatchWidth = 96;
    /// <summary>
    /// This is only the displayed height; the texture is one pixel tall and stretched to fill it.
    /// </summary>
    public const int SwatchHeight = 14;

    public TerrainBuilderColor color;
    public TerrainBuilderColorSection section;
    public UIThemeController theme;

    public VisualElement root;
    public VisualElement rows;
    public Button reverseBtn;

    /// <summary>
    /// This guard keeps repeated Build calls from adding Rebuild to UserGradientsChanged more than
    /// once.
    /// </summary>
    bool subscribed;

    // Preset index of each row, for the selection highlight.
    public List<int> rowIndex = new List<int>();
    /// <summary>
    /// This list runs parallel to rowIndex, entry for entry, and Sync walks the two together.
    /// </summary>
    public List<VisualElement> rowElements = new List<VisualElement>();
    /// <summary>
    /// This component owns these textures, and FreeSwatches destroys them.
    /// </summary>
    readonly List<Texture2D> swatches = new List<Texture2D>();

    public void Build(VisualElement parent, TerrainBuilderColor c,
                      TerrainBuilderColorSection owner, UIThemeController th)
    {
        color = c;
        section = owner;
        theme = th;
        // Passing true lets the search also find a controller on an inactive object.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        root = new VisualElement();
        root.style.flexDirection = FlexDirection.Column;
        root.style.marginTop = 6f;
        parent.Add(root);

        reverseBtn = new Button();
        reverseBtn.text = "Reverse";
        reverseBtn.tooltip =
            "Off: low (or flat) ground takes the left end of the gradient, "
          + "high (or steep) ground the right. On: the other way round.";
        reverseBtn.AddToClassList("tbtn");
        reverseBtn.AddToClassList("tbtn-edged");
        reverseBtn.style.marginTop = 4f;
        reverseBtn.clicked += delegate
        {
            if (color == null) return;
            // Sync runs after the toggle so the switch shows the new state straight away.
            color.SetGradientReverse(!color.gradientReverse);
            Sync();
        };
        root.Add(reverseBtn);

        rows = new VisualElement();
        rows.style.flexDirection = FlexDirection.Column;
        rows.style.marginTop = 8f;
        root.Add(rows);

        Label hint = new Label("Click a gradient to color the terrain with it. "
            + "Make your own in the Gradient window; they sit at the top.");
        hint.AddToClassList("tint-note");
        hint.style.marginTop = 4f;
        hint.style.whiteSpace = WhiteSpace.Normal;
        root.Add(hint);

        if (!subscribed)
        {
            GradientPresetLibrary.UserGradientsChanged += Rebuild;
            subscribed = true;
        }
        Rebuild();
    }

    void OnDestroy()
    {
        if (subscribed) GradientPresetLibrary.UserGradientsChanged -= Rebuild;
        subscribed = false;
        FreeSwatches();
    }

    public GradientPresetLibrary Library()
    {
        // Prefer the live gradient manager's library, building it if it is not
        // there yet; otherwise any library in the scene.
        GradientManager gm = GradientManager.FindLive();
        if (gm != null)
        {
            if (gm.presets == null) gm.StopsText();
            if (gm.presets != null) return gm.presets;
        }
        return FindObjectOfType<GradientPresetLibrary>(true);
    }

    public void SetShown(bool shown)
    {
        if (root == null) return;
        root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void Rebuild()
    {
        if (rows == null) return;
        // The previous swatch textures are destroyed along with the rows, so repeated rebuilds do
        // not keep old textures alive.
        rows.Clear();
        rowIndex.Clear();
        rowElements.Clear();
        FreeSwatches();

        GradientPresetLibrary lib = Library();
        if (lib == null)
        {
            // Without a library, only the header is shown. The row lists stay empty and Sync is
            // skipped.
            rows.Add(Header("NO GRADIENTS FOUND"));
            return;
        }

        int n = lib.Count;
        // With BuiltInCount 12 and Count 15, indices 12 to 14 are listed first as the user's own,
        // then 0 to 11 as presets.
        if (n > lib.BuiltInCount)
        {
            rows.Add(Header("MY GRADIENTS"));
            for (int i = lib.BuiltInCount; i < n; i++) AddRow(lib, i, true);
        }
        rows.Add(Header("PRESETS"));
        for (int i = 0; i < lib.BuiltInCount; i++) AddRow(lib, i, false);

        Sync();
    }

    void AddRow(GradientPresetLibrary lib, int index, bool mine)
    {
        Color[] cols;
        float[] pos;
        // A preset that fails to load gets no row, so rowIndex holds only the indices that are
        // actually listed.
        if (!lib.GetPreset(index, out cols, out pos)) return;

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.height = 26f;
        row.style.paddingLeft = 4f;
        row.style.paddingRight = 4f;
        row.style.marginBottom = 2f;
        // A transparent 1-pixel border keeps a plain row the same size as a highlighted one.
        SetBorder(row, 1f, new Color(0f, 0f, 0f, 0));
        row.style.borderTopLeftRadius = row.style.borderTopRightRadius =
            row.style.borderBottomLeftRadius = row.style.borderBottomRightRadius = 4f;
        row.tooltip = lib.NameOf(index);

        // Bake the stops into a one-row swatch texture.
        Texture2D tex = new Texture2D(SwatchWidth, 1, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.name = "Terrain Gradient Swatch";
        Color[] px = new Color[SwatchWidth];
        for (int x = 0; x < SwatchWidth; x++)
            px[x] = GradientRamp.EvaluateStops(cols, pos, x / 95f);
        tex.SetPixels(px);
        tex.Apply(false);
        swatches.Add(tex);

        VisualElement sw = new VisualElement();
        // The swatch and the label ignore picking, so a click anywhere on the row reaches the
        // row's ClickEvent.
        sw.pickingMode = PickingMode.Ignore;
        sw.style.width = SwatchWidth;
        sw.style.height = SwatchHeight;
        sw.style.flexShrink = 0f;
        sw.style.backgroundImage = new StyleBackground(tex);
        sw.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
        SetBorder(sw, 1f, mine ? TfWidgets.TextDim : TfWidgets.LineStrong);
        row.Add(sw);

        Label name = new Label(lib.NameOf(index));
        name.pickingMode = PickingMode.Ignore;
        name.style.marginLeft = 8f;
        name.style.flexShrink = 1f;
        name.style.overflow = Overflow.Hidden;
        name.style.textOverflow = TextOverflow.Ellipsis;
        name.style.whiteSpace = WhiteSpace.NoWrap;
        name.style.color = TfWidgets.Text;
        row.Add(name);

        // The index is copied into a local so each click handler keeps its own row's value.
        int captured = index;
        row.RegisterCallback<ClickEvent>(delegate { Pick(captured); });

        rows.Add(row);
        rowIndex.Add(index);
        rowElements.Add(row);
    }

    public void Pick(int index)
    {
        GradientPresetLibrary lib = Library();
        if (lib == null || color == null) return;
        color.SetGradient(lib.NameOf(index), lib.StopsTextOf(index));
        // When a section is set, its Sync is called instead; otherwise only this list is
        // refreshed.
        if (section != null) section.Sync(); else Sync();
    }

    public void Sync()
    {
        if (rows == null) return;
        GradientPresetLibrary lib = Library();
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Without a theme controller, a fixed orange-like colour serves as the accent.
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        string sel = color != null ? color.gradientName : "";
        for (int i = 0; i < rowElements.Count; i++)
        {
            // Rows are matched by name, so every row sharing the selected name is outlined, and an
            // empty name outlines none.
            bool on = lib != null && !string.IsNullOrEmpty(sel)
                      && lib.NameOf(rowIndex[i]) == sel;
            SetBorder(rowElements[i], 1f, on ? accent : new Color(0f, 0f, 0f, 0));
        }
        // The Reverse button is drawn as a switch by the section from color.gradientReverse.
        if (section != null && color != null) section.SetSwitch(reverseBtn, color.gradientReverse);
    }

    static Label Header(string text)
    {
        Label l = new Label(text);
        l.AddToClassList("tint-note");
        l.style.marginTop = 6f;
        l.style.marginBottom = 2f;
        return l;
    }

    static void SetBorder(VisualElement v, float width, Color c)
    {
        v.style.borderTopWidth = v.style.borderRightWidth =
            v.style.borderBottomWidth = v.style.borderLeftWidth = width;
        v.style.borderTopColor = v.style.borderRightColor =
            v.style.borderBottomColor = v.style.borderLeftColor = c;
    }

    void FreeSwatches()
    {
        // Entries that are already destroyed compare equal to null and are skipped.
        for (int i = 0; i < swatches.Count; i++)
            if (swatches[i] != null) Destroy(swatches[i]);
        swatches.Clear();
    }
}
