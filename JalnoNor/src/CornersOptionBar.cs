/*
 * Builds the Corners tool's options bar in UI Toolkit the first time it is shown, then shows or
 * hides it. The bar holds two chips (Edge Grab and Spread) and a Floor checkbox. The chips read
 * and write the tool through closures that turn its fractions into whole percentages, and the
 * checkbox forwards its value to the tool's ground setting. Update ticks the chip bar only while
 * the bar is shown. A static helper returns the tool's palette icon, drawing and caching a
 * fallback when no resource exists.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The Corners options bar - built in code. Shown while the Corners tool is picked;
// a chip per setting plus a floor toggle, added to the central tool settings area.
public class CornersOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public CornersTool tool;

    private static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f);

    private VisualElement barRoot;
    private VisualElement panel;
    private Toggle floorToggle;
    private PopupChipBar chipBar;
    private bool shown;

    private static Texture2D iconFallback;

    /// <summary>
    /// If EnsureBar cannot build the bar (no document or root yet), barRoot stays null, so shown
    /// stays false and Update does nothing; hiding the bar also closes any open chip popup.
    /// </summary>
    public void SetVisible(bool on)
    {
        if (on)
        {
            EnsureBar();
        }
        shown = on && barRoot != null;
        if (barRoot != null)
        {
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (on)
        {
            SyncFromTool();
            if (chipBar != null)
            {
                chipBar.RefreshTheme();
                chipBar.RefreshValues();
            }
        }
        else if (chipBar != null)
        {
            chipBar.ClosePopup();
        }
    }

    /// <summary>
    /// The chip bar is ticked only while the bar is built and visible, so a hidden bar does no
    /// per-frame work.
    /// </summary>
    private void Update()
    {
        if (shown && chipBar != null)
        {
            chipBar.Tick(barRoot);
        }
    }

    /// <summary>
    /// Pushes the tool's current floor setting and chip values into the controls; does nothing when
    /// no tool is assigned.
    /// </summary>
    public void SyncFromTool()
    {
        if (tool == null)
        {
            return;
        }
        CheckboxToggle.Set(floorToggle, tool.useGround, theme);
        if (chipBar != null)
        {
            chipBar.RefreshValues();
        }
    }

    /// <summary>
    /// Builds the bar once; later calls return at once because barRoot is already set.
    /// </summary>
    private void EnsureBar()
    {
        if (barRoot != null)
        {
            return;
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }
        if (theme == null)
        {
            theme = Object.FindObjectOfType<UIThemeController>(true);
        }

        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q("central-tool-settings");
        // When the named settings area is absent, the bar is placed in the viewport overlay, then
        // the app element, and finally the document root.
        if (host == null)
        {
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? (VisualElement)root;
        }

        barRoot = new VisualElement();
        barRoot.name = "corners-options";
        // With picking ignored, the empty parts of the column do not take pointer events; the
        // panel and its controls still can.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Column;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.FlexStart;
        panel = SculptBarPanel.Build();

        Label head = new Label("Corners");
        head.pickingMode = PickingMode.Ignore;
        head.style.color = BarText;
        head.style.unityFontStyleAndWeight = FontStyle.Bold;
        head.style.unityTextAlign = TextAnchor.MiddleLeft;
        head.style.marginLeft = 2;
        head.style.marginRight = 4;
        panel.Add(head);

        chipBar = new PopupChipBar(uiDocument, theme);
		chipBar.compactChip = true;
		chipBar.useValueBar = true;
		chipBar.compactPaddingLeft = 6f;
		chipBar.compactPaddingRight = 7f;
        // The tool stores Edge Grab as a fraction of the brush size, while the chip works in
        // percent. For example, 0.2 shows as 20, and a dragged value of 23.6 is rounded to 24 and
        // sent as 0.24. With no tool, the range falls back to 2–60.
        float gLo = tool != null ? tool.minEdgeGrab * 100f : 2f;
        float gHi = tool != null ? tool.maxEdgeGrab * 100f : 60f;
        var chipGrab = chipBar.BuildChip("Edge Grab:", gLo, gHi,
            () => tool != null ? tool.edgeGrab * 100f : 20f,
            v => { if (tool != null) tool.SetEdgeGrab(Mathf.Round(v) / 100f); },
            v => Mathf.RoundToInt(v).ToString() + "%",
            "Edge Grab: points that land this close to the edge (as a share of the brush size) are put exactly ON the edge line, so a rounded or chewed scan edge becomes one crisp straight line. Raise it for very rounded edges; lower it if the walls near the edge get pinched. Remembered.");
        chipBar.SetChipSnapStep(chipGrab, 1f);
        chipGrab.style.marginLeft = 12f;
        panel.Add(chipGrab);
        // Spread uses the same percent conversion. With no tool, the range falls back to 0–150 and
        // the shown value to 100.
        float spLo = tool != null ? tool.minSpread * 100f : 0f;
        float spHi = tool != null ? tool.maxSpread * 100f : 150f;
        var chipSpread = chipBar.BuildChip("Spread:", spLo, spHi,
            () => tool != null ? tool.spread * 100f : 100f,
            v => { if (tool != null) tool.SetSpread(Mathf.Round(v) / 100f); },
            v => Mathf.RoundToInt(v).ToString() + "%",
            "Spread: how far from the edge (as a share of the brush size) the polygons slide toward the new edge line. The ones right at the edge go onto the line; the ones further out move a little less each row, so the texture is shared out instead of one row of polygons stretching across the gap. 0% = only the Edge Grab points move to the line. Remembered.");
        chipBar.SetChipSnapStep(chipSpread, 1f);
        chipSpread.style.marginLeft = 8f;
        panel.Add(chipSpread);

        floorToggle = new Toggle();
        floorToggle.text = "Floor";
        floorToggle.tooltip = "Floor: when the brush also covers a flat floor (facing up), the corner where the two walls meet the floor is squared too - all three meet at one point, and the wall bottoms sit exactly on the floor. Untick to leave floors alone.";
        floorToggle.style.marginLeft = 14;
        floorToggle.style.color = BarText;
        CheckboxToggle.Attach(floorToggle, theme);
        // Ticking or unticking the checkbox only reaches the tool when one is assigned; otherwise
        // the change has no effect.
        floorToggle.RegisterValueChangedCallback(evt =>
        {
            if (tool != null) tool.SetUseGround(evt.newValue);
        });
        panel.Add(floorToggle);

        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        // The bar is built hidden; SetVisible(true) switches it to Flex after building.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Closes the popup and detaches the bar from its host so nothing is left in the document after
    /// this component is gone.
    /// </summary>
    private void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        if (barRoot != null && barRoot.parent != null)
        {
            barRoot.parent.Remove(barRoot);
        }
    }

    // The tool's palette icon: loaded from Resources, or drawn once as a fallback
    // (an outline, a small right-angle mark and a handle)
    public static Texture2D CornersIcon()
    {
        // A texture found in Resources always wins; the drawn fallback is made once and then
        // reused from the static field.
        Texture2D tex = Resources.Load<Texture2D>("Icons/corners");
        if (tex != null)
        {
            return tex;
        }
        if (iconFallback != null)
        {
            return iconFallback;
        }
        // The fallback is drawn into a 64×64 buffer (4096 pixels) and finished into a texture by
        // the painter.
        Color32[] pix = new Color32[64 * 64];
        float[] px = { 6f, 7f, 9f, 13f, 18f, 26f };
        float[] py = { 54f, 34f, 24f, 18f, 15f, 14f };
        SculptIconPainter.Poly(pix, px, py, 1.2f);
        // the right-angle mark
        SculptIconPainter.Line(pix, 26f, 34f, 34f, 34f, 1.1f);
        SculptIconPainter.Line(pix, 31f, 37f, 34f, 34f, 1.1f);
        SculptIconPainter.Line(pix, 31f, 31f, 34f, 34f, 1.1f);
        // the handle
        SculptIconPainter.Line(pix, 38f, 54f, 38f, 14f, 1.6f);
        SculptIconPainter.Line(pix, 38f, 14f, 60f, 14f, 1.6f);
        SculptIconPainter.Disc(pix, 38f, 14f, 3f);
        iconFallback = SculptIconPainter.Finish(pix);
        return iconFallback;
    }
}
