/*
 * Builds the ride bar on first show and keeps it in step with the TerrainRoadRide it points at.
 * The ride calls SetVisible to show or hide it. While it is shown, Update clears focus from its
 * controls and refreshes the labels from the ride's state on a timer. Its controls call back into
 * the ride: the direction switch calls SetDirection, the height chip reads EyeFactor and writes
 * SetEyeFactor, and Exit Ride calls End.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The ride bar: shown only while riding a road.
//
// It sits at the top of the viewport and is hidden as soon as the ride ends.
// It holds direction, the on-road height slider and popup, speed, progress,
// and Exit Ride.
public class TerrainRoadRideBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public TerrainRoadRide ride;

    /// <summary>
    /// Seconds of unscaled time between label refreshes; at 0.1 the text updates about ten times a
    /// second.
    /// </summary>
    public float refreshInterval = 0.1f;
    public const float TopGap = 6f;

    VisualElement bar;
    Label nameLabel;
    SegmentedControl dirSeg;
    Label speedLabel;
    Label progressLabel;
    Button exitBtn;
    PopupChipBar chipBar;

    bool visible;
    float nextRefresh;

    /// <summary>
    /// The bar is built on the first show. If there is no UI document yet, the bar stays null and
    /// Update does nothing, so a later show can retry the build.
    /// </summary>
    public void SetVisible(bool on)
    {
        visible = on;
        if (on) EnsureBar();
        if (bar != null) bar.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Closing the popup on hide stops a height popup from staying on screen after the ride
        // ends.
        if (!on && chipBar != null) chipBar.ClosePopup();
        // Pull the real values now rather than whenever a frame next lands
        // on the right side of nextRefresh.
        if (on)
        {
            if (chipBar != null) chipBar.RefreshValues();
            Refresh();
        }
    }

    void Update()
    {
        if (!visible || bar == null) return;
        if (chipBar != null) chipBar.Tick(bar);
        // Drop any focus sitting on a bar control, so the keys keep driving.
        FocusController fc = bar.focusController;
        if (fc != null)
        {
            VisualElement fe = fc.focusedElement as VisualElement;
            // Only focus inside the bar is dropped. A text field elsewhere keeps its focus, and
            // the ride's Keys already ignores the keyboard while a text field has focus.
            if (fe != null && bar.Contains(fe)) fe.Blur();
        }
        // This throttles Refresh to refreshInterval. SetVisible calls Refresh directly, so showing
        // the bar does not wait for the timer.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + refreshInterval;
        Refresh();
    }

    public void Refresh()
    {
        if (ride == null || bar == null) return;
        if (nameLabel != null) nameLabel.text = "Riding " + (ride.road != null ? ride.road.roadName : "");
        if (dirSeg != null)
        {
            string v = ride.direction == TerrainRoadRide.DirForward ? "forward" : "backward";
            // The direction is pushed only when it differs from what the control shows, so an
            // unchanged value is not set again on every refresh.
            if (dirSeg.Value != v) dirSeg.SetValue(v);
        }
        // At the end of an open road the ride's speed is already 0, so the text says that instead
        // of showing a speed.
        if (speedLabel != null) speedLabel.text = ride.atEnd ? "End of road" : ride.SpeedText();
        if (progressLabel != null) progressLabel.text = ride.ProgressText();
    }

    // --- build --------------------------------------------------------------

    void EnsureBar()
    {
        if (bar != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Sit on the viewport overlay if there is one, else the app, else the
        // document root.
        VisualElement host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        bar = new VisualElement();
        bar.name = "terrain-road-ride";
        // The outer bar spans the full width but ignores picking, so clicks beside the box fall
        // through to the viewport. The inner box still picks, so the ride's PointerOverUI treats
        // it as UI and a click on it does not start a look drag.
        bar.pickingMode = PickingMode.Ignore;
        bar.style.position = Position.Absolute;
        bar.style.left = 0f;
        bar.style.right = 0f;
        bar.style.top = TopGap;
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.justifyContent = Justify.Center;
        bar.style.alignItems = Align.Center;

        VisualElement barInner = new VisualElement();
        barInner.style.flexDirection = FlexDirection.Row;
        barInner.style.alignItems = Align.Center;
        barInner.style.paddingLeft = 10f;
        barInner.style.paddingRight = 10f;
        barInner.style.paddingTop = 4f;
        barInner.style.paddingBottom = 4f;
        barInner.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.96f);
        barInner.style.borderTopLeftRadius = 10f;
        barInner.style.borderTopRightRadius = 10f;
        barInner.style.borderBottomLeftRadius = 10f;
        barInner.style.borderBottomRightRadius = 10f;
        // A dark one-pixel edge.
        Color shadowCol = new Color(0f, 0f, 0f, 0.9f);
        barInner.style.borderTopWidth = 1f;
        barInner.style.borderBottomWidth = 1f;
        barInner.style.borderLeftWidth = 1f;
        barInner.style.borderRightWidth = 1f;
        barInner.style.borderTopColor = shadowCol;
        barInner.style.borderBottomColor = shadowCol;
        barInner.style.borderLeftColor = shadowCol;
        barInner.style.borderRightColor = shadowCol;

        nameLabel = MakeLabel("Riding", 0.92f);
        nameLabel.style.marginRight = 8f;
        barInner.Add(nameLabel);
        barInner.Add(MakeDivider());

        dirSeg = new SegmentedControl(theme);
        dirSeg.autoWidth = true;
        dirSeg.onChange = delegate (string v)
        {
            // Any value other than "backward" counts as forward.
            if (ride != null) ride.SetDirection(v == "backward" ? TerrainRoadRide.DirBackward : TerrainRoadRide.DirForward);
            Refresh();
        };
        List<SegmentedControl.Option> opts = new List<SegmentedControl.Option>();
        opts.Add(new SegmentedControl.Option { value = "forward", label = "Forward", tooltip = "FORWARD: drive the road the way it was drawn, from the first dot toward the last." });
        opts.Add(new SegmentedControl.Option { value = "backward", label = "Backward", tooltip = "BACKWARD: drive it the other way, from the last dot toward the first. Switching turns the car around where it is." });
        barInner.Add(dirSeg.Build(opts, "forward"));
        barInner.Add(MakeDivider());

        // The on-road height slider and its popup.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 124f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        // The 0 to 1 range matches the Clamp01 in SetEyeFactor. The 0.08 fallback in the getter is
        // the same as the ride's default eyeHeightFactor.
        VisualElement heightChip = chipBar.BuildChip(
            "Height", 0f, 1f,
            delegate ()
            {
                return ride != null ? ride.EyeFactor() : 0.08f;
            },
            delegate (float v) { if (ride != null) ride.SetEyeFactor(v); },
            // The number is the camera's height over the road, which depends
            // on the road's width, so it is asked of the road.
            delegate (float v)
            {
                // With no road being ridden, EyeMetersFor assumes an 8 m width. At a factor of
                // 0.08 that gives Lerp(0.3, 8, 0.08) = 0.3 + 7.7 × 0.08 ≈ 0.92 m. The value is
                // multiplied by 1000 before formatting, as ProgressText does for its lengths.
                float m = ride != null ? ride.EyeMetersFor(ride.road, v) : 0.3f;
                return UnitDisplay.Format(m * 1000f);
            },
            "Height: how high the camera rides over the road - from just above the pavement (0.3 m) up to the road's full width. A car driver's eye is about 1.1 m.");
        barInner.Add(heightChip);
        chipBar.EnsurePopup();

        barInner.Add(MakeDivider());

        // This placeholder is only seen before the first refresh, and SetVisible(true) runs
        // Refresh right after building.
        speedLabel = MakeLabel("0 mph", 0.95f);
        speedLabel.style.minWidth = 84f;
        speedLabel.style.unityTextAlign = TextAnchor.MiddleRight;
        speedLabel.tooltip = "Speed. Hold Up arrow to go faster, Down arrow to slow down (all the way to a stop). Shift with either changes it three times as fast.";
        barInner.Add(speedLabel);
        Label holdHint = MakeLabel("Up / Down: faster / slower", 0.6f);
        holdHint.style.marginLeft = 8f;
        holdHint.style.fontSize = 11f;
        barInner.Add(holdHint);

        barInner.Add(MakeDivider());
        progressLabel = MakeLabel("", 0.8f);
        progressLabel.style.minWidth = 110f;
        progressLabel.tooltip = "How far along the road you are, counted from the end this direction starts at.";
        barInner.Add(progressLabel);

        barInner.Add(MakeDivider());
        exitBtn = new Button();
        exitBtn.text = "Exit Ride";
        exitBtn.tooltip = "Leave the ride and put the camera back exactly where it was. Esc does the same.";
        exitBtn.AddToClassList("tbtn");
        exitBtn.AddToClassList("tbtn-edged");
        exitBtn.style.height = 28f;
        exitBtn.style.marginLeft = 0f;
        exitBtn.style.marginRight = 0f;
        exitBtn.style.marginTop = 0f;
        exitBtn.style.marginBottom = 0f;
        exitBtn.clicked += delegate ()
        {
            // End(true) also hides this bar through the ride's own call to SetVisible(false), and
            // it announces that the camera is back.
            if (ride != null) ride.End(true);
        };
        barInner.Add(exitBtn);

        bar.Add(barInner);
        host.Add(bar);
        // The bar is built hidden. SetVisible sets the real display value straight after EnsureBar
        // returns.
        bar.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// The base colour is scaled by bright, and the +0.05 keeps a floor. For example, bright 0.6
    /// gives about (0.57, 0.59, 0.61), and bright 1 gives about (0.91, 0.95, 0.98).
    /// </summary>
    static Label MakeLabel(string text, float bright)
    {
        Label l = new Label(text);
        l.pickingMode = PickingMode.Ignore;
        l.style.color = new Color(0.86f * bright + 0.05f, 0.9f * bright + 0.05f, 0.93f * bright + 0.05f, 1f);
        l.style.marginLeft = 2f;
        l.style.marginRight = 2f;
        return l;
    }

    /// <summary>
    /// A thin vertical rule between groups that ignores picking, so it never takes a click.
    /// </summary>
    static VisualElement MakeDivider()
    {
        VisualElement v = new VisualElement();
        v.pickingMode = PickingMode.Ignore;
        v.style.width = 1f;
        v.style.height = 22f;
        v.style.marginLeft = 8f;
        v.style.marginRight = 8f;
        v.style.backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        return v;
    }

    void OnDestroy()
    {
        // This takes the bar out of its host so it does not stay in the UI document after the
        // component is destroyed.
        if (bar != null && bar.parent != null) bar.parent.Remove(bar);
    }
}
