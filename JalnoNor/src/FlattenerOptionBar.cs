/*
 * Builds, once and lazily, a centered row for the flattener tool with a caption and a
 * push-direction dropdown, placed in the first host element found. SetVisible shows or hides the
 * row and syncs the dropdown from the tool; choosing a row calls the tool's SetPushDirection. It
 * also supplies the tool icon, from resources or from a 64 by 64 fallback painted once and cached.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class FlattenerOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public FlattenerTool tool;

    VisualElement barRoot;
    VisualElement panel;
    DarkDropdown pushDrop;
    bool shown;

    /// <summary>
    /// Row tooltips are paired with FlattenerTool.PushNames by position, so both lists must keep
    /// the same order.
    /// </summary>
    public static readonly string[] PushTips = new string[]
    {
        "Left: a tall box with its bright line on the LEFT. Click and everything in the box is pushed left until it reaches the line - squares off a left-hand edge.",
        "Right: a tall box with its bright line on the RIGHT. Click and everything in the box is pushed right until it reaches the line - squares off a right-hand edge.",
        "Up: a wide box with its bright line on TOP. Click and everything in the box is pushed up until it reaches the line - squares off an underside.",
        "Down: a wide box with its bright line on the BOTTOM. Click and everything in the box is pushed down until it reaches the line - squares off a top edge."
    };

    /// <summary>
    /// shown stays false when the bar could not be built; hiding also closes an open dropdown
    /// popup.
    /// </summary>
    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        shown = on && barRoot != null;
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on) SyncFromTool();
        else if (pushDrop != null) pushDrop.ClosePopup();
    }

    public void SyncFromTool()
    {
        if (tool == null) return;
        if (pushDrop != null) pushDrop.SetIndex(tool.pushDirection);
    }

    void EnsureBar()
    {
        // Builds nothing until a UI root exists, so a later SetVisible retries; once built it
        // returns at once.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q("central-tool-settings");
        // Falls back through the overlay, the app element and finally the root when the central
        // settings host is absent.
        if (host == null) host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "flattener-options";
        // The row itself ignores picking so it catches no pointer events; the panel and dropdown
        // inside keep their own.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = SculptBarPanel.Build();

        Label capLabel = new Label("Flattener");
        capLabel.pickingMode = PickingMode.Ignore;
        capLabel.style.color = BarText;
        capLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        capLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        capLabel.style.marginLeft = 2f;
        capLabel.style.marginRight = 10f;
        panel.Add(capLabel);

        pushDrop = new DarkDropdown();
        pushDrop.name = "flattener-push-dropdown";
        pushDrop.theme = theme;
        pushDrop.valuePrefix = "Push: ";
        pushDrop.SetChoices(new List<string>(FlattenerTool.PushNames));
        pushDrop.SetRowTooltips(new List<string>(PushTips));
        // Without a tool the dropdown starts on index 3.
        pushDrop.SetIndex(tool != null ? tool.pushDirection : 3);
        pushDrop.tooltip = "Push: which way the box pushes. The bright edge of the box is on that side - it is where the pushed polygons stop.";
        pushDrop.style.width = 120f;
        pushDrop.style.flexShrink = 0f;
        pushDrop.onIndexChanged += (i) => { if (tool != null) tool.SetPushDirection(i); };
        panel.Add(pushDrop);

        barRoot.Add(panel);
        host.Add(barRoot);
        // Starts hidden; only SetVisible(true) shows it.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Closes the popup and detaches the row so no element outlives this component.
    /// </summary>
    void OnDestroy()
    {
        if (pushDrop != null) pushDrop.ClosePopup();
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);
    static UnityEngine.Texture2D iconFallback;

    /// <summary>A box with its bright line on the bottom - the flattener icon in the left panel.</summary>
    public static UnityEngine.Texture2D FlattenerIcon()
    {
        // A resource icon always wins; otherwise the painted fallback is made on first use and
        // reused after that.
        Texture2D loaded = Resources.Load<Texture2D>("Icons/flattener");
        if (loaded != null) return loaded;
        if (iconFallback != null) return iconFallback;
        Color32[] px = new Color32[64 * 64];
        float[] vx = new float[] { 6f, 10f, 14f, 18f, 22f, 26f };
        float[] vy = new float[] { 26f, 36f, 22f, 38f, 24f, 30f };
        SculptIconPainter.Poly(px, vx, vy, 1.4f);          // the mesh
        SculptIconPainter.Line(px, 26f, 30f, 58f, 30f, 1.6f);  // the bright stop line
        SculptIconPainter.Line(px, 28f, 36f, 58f, 36f, 1f);    // push box
        SculptIconPainter.Line(px, 28f, 46f, 58f, 46f, 1f);
        SculptIconPainter.Line(px, 28f, 36f, 28f, 46f, 1f);
        SculptIconPainter.Line(px, 58f, 36f, 58f, 46f, 1f);
        SculptIconPainter.Line(px, 43f, 56f, 43f, 48f, 1.2f);
        SculptIconPainter.Line(px, 39f, 52f, 43f, 48f, 1.2f);
        SculptIconPainter.Line(px, 47f, 52f, 43f, 48f, 1.2f);
        SculptIconPainter.Line(px, 6f, 12f, 58f, 12f, 1.1f); // flat above
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
