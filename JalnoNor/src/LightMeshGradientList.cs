using System.Collections.Generic;
using JalnoNor.PBR;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The LightMesh's gradient picker: every gradient the library knows, your own first.
/// Clicking one paints the height with it straight away. The applied gradient's row gets
/// the accent ring.
/// </summary>
public class LightMeshGradientList : MonoBehaviour
{
    public LightMeshTool tool;
    public LightMeshOptionsPanel panel;
    public UIThemeController theme;

    public VisualElement root;
    public VisualElement rows;
    public Button reverseBtn;

    /// <summary>Gradient preview width.</summary>
    public const int SwatchWidth = 96;

    /// <summary>Gradient preview height.</summary>
    public const int SwatchHeight = 14;

    /// <summary>
    /// Which library index each row is, so a click's known what to pick. The headers are not
    /// in this list.
    /// </summary>
    public List<int> rowIndex = new List<int>();
    public List<VisualElement> rowElements = new List<VisualElement>();

    private List<Texture2D> swatches = new List<Texture2D>();
    private bool subscribed;

    /// <summary>
    /// Null whenever no tool is set; every path that touches the builder checks this first, so the
    /// list can be built and shown before a tool exists.
    /// </summary>
    GrayscaleHeightmapBuilder B => tool != null ? tool.builder : null;

    public void Build(VisualElement parent, LightMeshTool t, LightMeshOptionsPanel owner, UIThemeController th)
    {
        tool = t;
        panel = owner;
        theme = th;
        // Inactive objects are searched too, so a theme controller on a disabled panel is still
        // found.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        root = new VisualElement();
        root.style.flexDirection = FlexDirection.Column;
        root.style.marginTop = 6;
        parent.Add(root);

        reverseBtn = new Button();
        reverseBtn.text = "Reverse";
        reverseBtn.tooltip =
            "Off: low ground takes the left end of the gradient, high ground the right. On: the other way round.";
        reverseBtn.AddToClassList("tbtn");
        reverseBtn.AddToClassList("tbtn-edged");
        reverseBtn.style.marginTop = 4;
        // Flips the builder's own flag and then re-reads it in Sync, so the switch always shows
        // the builder's state rather than a local copy.
        reverseBtn.clicked += () =>
        {
            if (B == null) return;
            B.SetGradientReverse(!B.gradientReverse);
            Sync();
        };
        root.Add(reverseBtn);

        rows = new VisualElement();
        rows.style.flexDirection = FlexDirection.Column;
        rows.style.marginTop = 8;
        root.Add(rows);

        var hint = new Label("Click a gradient to paint the height with it. Make your own in the Gradient window; they sit at the top.");
        hint.AddToClassList("tint-note");
        hint.style.marginTop = 4;
        hint.style.whiteSpace = WhiteSpace.Normal;
        root.Add(hint);

        // Build can run more than once on the same component; the flag keeps Rebuild from being
        // added to the static event twice, which would rebuild the list twice per change.
        if (!subscribed)
        {
            GradientPresetLibrary.UserGradientsChanged += Rebuild;
            subscribed = true;
        }
        Rebuild();
    }

    void OnDestroy()
    {
        // The event is static and outlives this component, so the handler must come off here or it
        // would call Rebuild on a destroyed object.
        if (subscribed) GradientPresetLibrary.UserGradientsChanged -= Rebuild;
        subscribed = false;
        // Swatch textures are created at runtime and are not freed with the UI elements, so they
        // are destroyed explicitly.
        FreeSwatches();
    }

    /// <summary>
    /// Where the names live. The live Gradient window's library is asked first; otherwise
    /// the first library found in the scene.
    /// </summary>
    public GradientPresetLibrary Library()
    {
        GradientManager gm = GradientManager.FindLive();
        if (gm != null)
        {
            // StopsText is called only for its side effect of filling presets; its result is not
            // used, and presets is checked again afterwards.
            if (gm.presets == null) gm.StopsText();
            if (gm.presets != null) return gm.presets;
        }
        return FindObjectOfType<GradientPresetLibrary>(true);
    }

    /// <param name="shown">Whether this drawer is the open one.</param>
    public void SetShown(bool shown)
    {
        if (root == null) return;
        root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        // Opening the drawer with no gradient chosen applies the first row at once, which paints
        // the height without a click.
        if (shown) EnsurePicked();
    }

    /// <summary>
    /// Picks the first row's gradient when the drawer opens with nothing picked yet.
    /// A no-op once something's picked.
    /// </summary>
    public void EnsurePicked()
    {
        if (B == null) return;
        // Checks the stops text, not the name, so a builder holding stops under an empty name
        // still counts as picked.
        if (!string.IsNullOrEmpty(B.gradientStops)) return; // something's already picked
        // Nothing is picked when every preset failed to load or there is no library.
        if (rowIndex.Count == 0) return;
        Pick(rowIndex[0]);
    }

    public void Rebuild()
    {
        if (rows == null) return;
        rows.Clear();
        rowIndex.Clear();
        rowElements.Clear();
        // Old swatches are freed only after their rows are cleared, so no row is left pointing at
        // a destroyed texture.
        FreeSwatches();

        GradientPresetLibrary lib = Library();
        if (lib == null)
        {
            rows.Add(Header("NO GRADIENTS FOUND"));
            return;
        }

        // Your own first, under their own heading, when there are any: otherwise
        // they sit hundreds of rows down past every built-in.
        int total = lib.Count;
        if (total > lib.BuiltInCount)
        {
            rows.Add(Header("MY GRADIENTS"));
            // User gradients are taken to sit after the built-ins in the library's index order,
            // from BuiltInCount up to Count - 1.
            for (int i = lib.BuiltInCount; i < total; i++) AddRow(lib, i, true);
        }
        rows.Add(Header("PRESETS"));
        for (int i = 0; i < lib.BuiltInCount; i++) AddRow(lib, i, false);
        // Rings the applied row again, since every row was just recreated without a border colour.
        Sync();
    }

    private void AddRow(GradientPresetLibrary lib, int index, bool mine)
    {
        Color[] cols;
        float[] locs;
        // A preset that can't be read gets no row and no rowIndex entry, so row positions and
        // library indices can drift apart; that is why rowIndex exists.
        if (!lib.GetPreset(index, out cols, out locs)) return;

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.height = 26;
        row.style.paddingLeft = 4;
        row.style.paddingRight = 4;
        row.style.marginBottom = 2;
        // Transparent rather than none, so selecting one can put the accent ring
        // on it without the whole list shifting under the cursor.
        SetBorder(row, 1f, new Color(0f, 0f, 0f, 0f));
        row.style.borderTopLeftRadius = 4;
        row.style.borderTopRightRadius = 4;
        row.style.borderBottomLeftRadius = 4;
        row.style.borderBottomRightRadius = 4;
        row.tooltip = lib.NameOf(index);

        var tex = new Texture2D(SwatchWidth, 1, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.name = "LightMesh Gradient Swatch";
        var pixels = new Color[SwatchWidth];
        for (int x = 0; x < SwatchWidth; x++)
            pixels[x] = GradientRamp.EvaluateStops(cols, locs, x / (float)(SwatchWidth - 1));
        tex.SetPixels(pixels);
        // Mipmaps are not rebuilt; the texture was created without them.
        tex.Apply(false);
        swatches.Add(tex);

        var sw = new VisualElement();
        // Click the whole row, not just the picture: the name label's the bigger target.
        sw.pickingMode = PickingMode.Ignore;
        sw.style.width = SwatchWidth;
        sw.style.height = SwatchHeight;
        sw.style.flexShrink = 0;
        sw.style.backgroundImage = new StyleBackground(tex);
        sw.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
        SetBorder(sw, 1, mine ? TfWidgets.TextDim : TfWidgets.LineStrong);
        row.Add(sw);

        var nameLabel = new Label(lib.NameOf(index));
        nameLabel.pickingMode = PickingMode.Ignore;
        nameLabel.style.marginLeft = 8;
        nameLabel.style.flexShrink = 1;
        nameLabel.style.overflow = Overflow.Hidden;
        nameLabel.style.textOverflow = TextOverflow.Ellipsis;
        nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
        nameLabel.style.color = TfWidgets.Text;
        row.Add(nameLabel);

        // Copied into a local so each click handler keeps its own index.
        int captured = index;
        // Clicks reach the row because the swatch and the label ignore picking.
        row.RegisterCallback<ClickEvent>(e => Pick(captured));

        rows.Add(row);
        rowIndex.Add(index);
        rowElements.Add(row);
    }

    /// <summary>Chooses a gradient by its library index: records it and repaints.</summary>
    public void Pick(int index)
    {
        GradientPresetLibrary lib = Library();
        if (lib == null || B == null) return;
        // The builder is given the name and stops text; Sync later matches rows by that name.
        B.SetGradient(lib.NameOf(index), lib.StopsTextOf(index));
        Sync();
    }

    /// <summary>Rings the applied gradient's row and takes the Reverse state from the builder.</summary>
    public void Sync()
    {
        if (rows == null) return;
        GradientPresetLibrary lib = Library();
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Falls back to the default orange when nothing themed is found, because a
        // selected row with no ring at all reads as "nothing is selected".
        Color ring = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        string applied = B != null ? B.gradientName : "";
        for (int i = 0; i < rowElements.Count; i++)
        {
            // Matched by name, so every row sharing the applied name gets the ring, including a
            // user gradient that shares a preset's name.
            bool on = lib != null && applied.Length > 0 && lib.NameOf(rowIndex[i]) == applied;
            SetBorder(rowElements[i], 1f, on ? ring : new Color(0, 0, 0, 0));
        }

        // Skipped when no panel was handed in, in which case the switch keeps its last look.
        if (panel != null && B != null) panel.SetSwitch(reverseBtn, B.gradientReverse);
    }

    private static Label Header(string text)
    {
        var l = new Label(text);
        l.AddToClassList("tint-note");
        l.style.marginTop = 6;
        l.style.marginBottom = 2;
        return l;
    }

    private static void SetBorder(VisualElement v, float width, Color c)
    {
        v.style.borderTopWidth = width;
        v.style.borderRightWidth = width;
        v.style.borderBottomWidth = width;
        v.style.borderLeftWidth = width;
        v.style.borderTopColor = c;
        v.style.borderRightColor = c;
        v.style.borderBottomColor = c;
        v.style.borderLeftColor = c;
    }

    void FreeSwatches()
    {
        // Null entries are skipped, as the textures may already be gone during teardown.
        for (int i = 0; i < swatches.Count; i++)
            if (swatches[i] != null) Destroy(swatches[i]);
        swatches.Clear();
    }
}
