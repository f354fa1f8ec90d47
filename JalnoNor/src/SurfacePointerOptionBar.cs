/*
 * Builds a row of selection actions on first demand inside the UI document and hands each click to
 * the pointer tool. SetVisible drives it: EnsureBar creates the elements hidden, the display is
 * then switched, and SyncFromTool refreshes the label and dims buttons from the tool's selection
 * and clipboard. Dimming only lowers opacity, so the buttons stay clickable and each click handler
 * checks the tool for null itself. A static helper also supplies the tool icon, either loaded from
 * Resources or drawn once as a white arrow and cached.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// The floating options bar the Pointer shows while something is selected
public class SurfacePointerOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public SurfacePointerTool tool;
    /// <summary>
    /// Stays null until EnsureBar finds a document root; every other member reads null here as "not
    /// built yet".
    /// </summary>
    private VisualElement barRoot;
    private VisualElement panel;
    private Label countLabel;
    private Button editBtn;
    private Button dupBtn;
    private Button copyBtn;
    private Button pasteBtn;
    private Button delBtn;

    /// Show or hide the bar, building it the first time it is shown
    public void SetVisible(bool on)
    {
        // EnsureBar can still leave barRoot null when the document has no root yet, which is why
        // the next line checks again.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on) SyncFromTool();
    }

    /// Grey what does not fit what is selected, and say what the selection is
    public void SyncFromTool()
    {
        if (barRoot == null || tool == null) return;
        int n = tool.selection.Count;
        // With no selection this shows "Nothing selected", with one the object's own label through
        // Cap, and with three "3 objects".
        countLabel.text = n == 0 ? "Nothing selected" : n == 1 ? Cap(tool.selection[0].Label()) : n + " objects";
        SetDim(editBtn, n == 0);
        SetDim(dupBtn, n == 0);
        SetDim(copyBtn, n == 0);
        SetDim(delBtn, n == 0);
        // Paste follows the clipboard, not the selection, so it stays at full opacity with nothing
        // selected once something has been copied.
        SetDim(pasteBtn, tool.clipboard.Count == 0);
    }

    private static string Cap(string s)
    {
        // Only reached for a single selection, so an empty or null label falls back to "1 object".
        if (string.IsNullOrEmpty(s)) return "1 object";
        // A 40-character label keeps its first 28 characters plus "...", 31 in all, before its
        // first letter is capitalised.
        if (s.Length > 28) s = s.Substring(0, 28) + "...";
        return char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    private static void SetDim(Button b, bool dim)
    {
        if (b != null) b.style.opacity = dim ? 0.45f : 1f;
    }

    /// Build the panel once, the first time it is shown, so it costs nothing until then
    private void EnsureBar()
    {
        // Makes construction one-time; later calls only return.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Passing true lets the search include inactive objects.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        var home = root.Q("central-tool-settings");
        // Falls back from the tool-settings slot to the viewport overlay, then the app element,
        // then the document root itself.
        if (home == null) home = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "surface-pointer-options";
        // The full-width row lets pointer events through, while the panel and its buttons keep
        // their default picking and still take clicks.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 10f; panel.style.paddingRight = 8f;
        panel.style.paddingTop = 5f; panel.style.paddingBottom = 5f;
        panel.style.height = 48f;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = 10f; panel.style.borderTopRightRadius = 10f;
        panel.style.borderBottomLeftRadius = 10f; panel.style.borderBottomRightRadius = 10f;
        var edge = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = 1f; panel.style.borderBottomWidth = 1f;
        panel.style.borderLeftWidth = 1f; panel.style.borderRightWidth = 1f;
        panel.style.borderTopColor = edge; panel.style.borderBottomColor = edge;
        panel.style.borderLeftColor = edge; panel.style.borderRightColor = edge;

        // Starts with the same text SyncFromTool gives an empty selection.
        countLabel = new Label("Nothing selected");
        countLabel.pickingMode = PickingMode.Ignore;
        countLabel.style.minWidth = 120f;
        countLabel.style.marginRight = 10f;
        countLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        countLabel.style.color = new Color(0.10f, 0.90f, 1.00f, 1f);
        panel.Add(countLabel);
        panel.Add(MakeDivider());

        editBtn = MakeButton("Edit", "Open the selected object in its own tool, selected (same as double-clicking it). Esc there comes back to the Pointer.");
        // The handler reads tool at click time, so a tool assigned after the bar is built is still
        // used.
        editBtn.clicked += () => { if (tool != null) tool.EditSelected(); };
        panel.Add(editBtn);
        dupBtn = MakeButton("Duplicate", "Copy the selection in place, stepped a little down and right, and select the copies (Ctrl+D)");
        dupBtn.clicked += () => { if (tool != null) tool.DuplicateSelection(); };
        panel.Add(dupBtn);
        copyBtn = MakeButton("Copy", "Remember the selection for Paste (Ctrl+C)");
        copyBtn.clicked += () => { if (tool != null) tool.CopySelection(); };
        panel.Add(copyBtn);
        pasteBtn = MakeButton("Paste", "Put a copy of what you copied back on the model, stepped down and right each time (Ctrl+V)");
        pasteBtn.clicked += () => { if (tool != null) tool.Paste(); };
        panel.Add(pasteBtn);
        delBtn = MakeButton("Delete", "Remove the selected objects (Delete). Objects with layers of their own ask first.");
        delBtn.clicked += () => { if (tool != null) tool.DeleteSelection(); };
        panel.Add(delBtn);

        panel.Add(MakeDivider());
        // Kept local and never passed to SetDim, so Done is never dimmed.
        var done = MakeButton("Done", "Put the Pointer away and go back to the Brush");
        done.clicked += () => { if (tool != null) tool.Done(); };
        panel.Add(done);

        barRoot.Add(panel);
        home.Add(barRoot);
        // Built hidden; SetVisible switches the display once this returns.
        barRoot.style.display = DisplayStyle.None;
    }

    private static Button MakeButton(string label, string tooltip)
    {
        var b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        // These class names leave the look to the stylesheet; the inline height and margins below
        // override it per button.
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 28f;
        b.style.marginLeft = 0f; b.style.marginRight = 6f;
        b.style.marginTop = 0f; b.style.marginBottom = 0f;
        return b;
    }

    private static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                width = 1f,
                height = 22f,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                marginLeft = 2f, marginRight = 8f
            }
        };
    }

    /// The tool's icon: the drawn arrow from Resources, or one generated so the bar can still show it
    public static Texture2D PointerIcon()
    {
        // The asset is tried on every call, and the generated texture is built only while it is
        // missing.
        var icon = Resources.Load<Texture2D>("Icons/pointer");
        if (icon != null) return icon;
        if (iconFallback != null) return iconFallback;
        // 64×64 canvas; the arrow's triangle corners are written with y counting down from the
        // top, and each pixel is tested at its centre.
        int n = 64;
        var px = new Color32[n * n];
        var fill = new Color32(255, 255, 255, 255);
        var a = new Vector2(16f, 8f);
        var b = new Vector2(16f, 46f);
        var c = new Vector2(44f, 36f);
        // SetPixels32 takes the bottom row first, so row y is stored at (n-1-y)*n to keep y
        // measured from the top.
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                if (InTri(new Vector2(x + 0.5f, y + 0.5f), a, b, c))
                    px[(n - 1 - y) * n + x] = fill;
        // Tail from (28,36) to (40,56), stamped with a 7×7 square brush because the half-width is
        // 3.
        Line(px, n, 28, 36, 40, 56, 3);
        // No mipmaps; pixels neither the triangle nor the tail touched stay at the default
        // transparent black.
        iconFallback = new Texture2D(n, n, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }

    private static bool InTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        // The three cross products give which side of each edge p lies on, and p counts as inside
        // when no two signs disagree, so either winding works and points on an edge count as
        // inside.
        float s1 = SurfacePointerGeometry.Cross(b - a, p - a);
        float s2 = SurfacePointerGeometry.Cross(c - b, p - b);
        float s3 = SurfacePointerGeometry.Cross(a - c, p - c);
        bool neg = s1 < 0 || s2 < 0 || s3 < 0, pos = s1 > 0 || s2 > 0 || s3 > 0;
        return !(neg && pos);
    }

    private static void Line(Color32[] px, int size, int x0, int y0, int x1, int y1, int halfW)
    {
        // Steps follow the longer axis: (28,36) to (40,56) gives 20 steps, so 21 centres with
        // integer positions.
        int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
        for (int i = 0; i <= steps; i++)
        {
            // Max(1, steps) avoids dividing by zero when both ends are the same point.
            int cx = x0 + (x1 - x0) * i / Mathf.Max(1, steps);
            int cy = y0 + (y1 - y0) * i / Mathf.Max(1, steps);
            for (int oy = -halfW; oy <= halfW; oy++)
                for (int ox = -halfW; ox <= halfW; ox++)
                {
                    int x = cx + ox, y = cy + oy;
                    // Brush pixels that fall off the canvas are skipped.
                    if (x < 0 || x >= size || y < 0 || y >= size) continue;
                    px[(size - 1 - y) * size + x] = new Color32(255, 255, 255, 255);
                }
        }
    }

    /// <summary>
    /// Shared by every instance, so the arrow is drawn at most once while it stays cached.
    /// </summary>
    private static Texture2D iconFallback;

    private void OnDestroy()
    {
        // Detaches the bar so a destroyed component leaves nothing in the visual tree.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
