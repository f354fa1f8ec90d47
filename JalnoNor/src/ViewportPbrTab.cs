/*
 * Builds a narrow vertical button with the letters P, B and R stacked in it, and keeps its border
 * and letters teal while the PBR mode is on. Clicking toggles the mode and shows or hides the base
 * material panel. The engine's SMP PBR display event can also switch the mode from outside. Build
 * must get a host before Refresh has anything to color. Update subscribes to that event once both
 * references are set. displayWasOn carries over whether the panel should reappear the next time
 * the mode turns on.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// PBR tab on the left edge of the viewport. Reads the mode vertically: P on top, B, R on
/// bottom. Click toggles PBR mode. Off: color and opacity chips only. On: every material
/// channel. Follows external PBR display changes.
/// </summary>
public class ViewportPbrTab : MonoBehaviour
{
    public PbrPaintMode pbrMode;
    public BaseMaterialPanel baseMaterialPanel;
    public PaintEngine paintEngine;

    readonly Color plate = new Color(0.078431375f, 0.09019608f, 0.10980392f, 0.85f);
    readonly Color plateHover = new Color(0.13333334f, 0.15686275f, 0.19607843f, 0.92f);
    readonly Color edge = new Color(1f, 1f, 1f, 0.18f);
    readonly Color letterOff = new Color(0.7607843f, 0.78039217f, 0.8156863f, 1f);
    readonly Color letterOn = new Color(0.25f, 0.88f, 0.75f, 1f);

    public Button tab;
    public bool displayWasOn = true;
    public float tabWidth = 18f;

    Label[] letters;
    public bool followPbrDisplay = true;
    bool displayHooked;

    /// <summary>Creates the tab with its letters and adds it to the host.</summary>
    public void Build(VisualElement host)
    {
        // Guards against a null host and against a second Build, which would otherwise add a
        // duplicate tab.
        if (host == null || tab != null) return;
        tab = new Button(OnClick);
        tab.name = "vpch-pbr-tab";
        tab.text = "";
        tab.tooltip = "PBR mode. On: paint every material channel (show all chips). Off: color and opacity only.";
        IStyle s = tab.style;
        s.width = tabWidth;
        s.flexShrink = 0f;
        s.alignSelf = Align.Stretch;
        s.marginLeft = 3f;
        s.marginRight = 0f;
        s.marginTop = 0f;
        s.marginBottom = 0f;
        s.paddingLeft = 0f;
        s.paddingRight = 0f;
        s.paddingTop = 0f;
        s.paddingBottom = 0f;
        s.flexDirection = FlexDirection.Column;
        s.justifyContent = Justify.Center;
        s.alignItems = Align.Center;
        s.backgroundColor = plate;
        s.borderTopLeftRadius = 6f;
        s.borderBottomLeftRadius = 6f;
        s.borderTopRightRadius = 6f;
        s.borderBottomRightRadius = 6f;
        s.borderLeftWidth = 1f;
        s.borderTopWidth = 1f;
        s.borderRightWidth = 1f;
        s.borderBottomWidth = 1f;
        SetEdge(edge);
        letters = new Label[] { MakeLetter("P"), MakeLetter("B"), MakeLetter("R") };
        for (var i = 0; i < letters.Length; i++) tab.Add(letters[i]);
        tab.RegisterCallback<MouseEnterEvent>(_ => tab.style.backgroundColor = plateHover);
        tab.RegisterCallback<MouseLeaveEvent>(_ => tab.style.backgroundColor = plate);
        // Stops the press on the tab from bubbling to its ancestors.
        tab.RegisterCallback<PointerDownEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
        host.Add(tab);
        // Colors the new tab to match the mode's current state, because the letters start in the
        // off color.
        Refresh();
    }

    Label MakeLetter(string letter)
    {
        // Letters ignore picking so that clicks on them land on the button itself.
        var l = new Label(letter) { pickingMode = PickingMode.Ignore };
        IStyle s = l.style;
        s.fontSize = 11f;
        s.unityFontStyleAndWeight = FontStyle.Bold;
        s.unityTextAlign = TextAnchor.MiddleCenter;
        s.color = letterOff;
        s.marginLeft = 0f;
        s.marginRight = 0f;
        s.marginTop = 0f;
        s.marginBottom = 0f;
        s.paddingLeft = 0f;
        s.paddingRight = 0f;
        s.paddingTop = 0f;
        s.paddingBottom = 0f;
        s.height = 14f;
        return l;
    }

    void Update()
    {
        // Subscription waits until both references are assigned. After it hooks once, it syncs
        // immediately so the tab matches the current display state.
        if (displayHooked || paintEngine == null || pbrMode == null) return;
        paintEngine.OnSmpPbrDisplayChanged += OnDisplayChanged;
        displayHooked = true;
        OnDisplayChanged();
    }

    void OnDestroy()
    {
        // Unsubscribes only if Update actually hooked the event.
        if (displayHooked && paintEngine != null) paintEngine.OnSmpPbrDisplayChanged -= OnDisplayChanged;
    }

    /// <summary>Tracks SMP pbr display changes from outside. Syncs SetOn then Refresh.</summary>
    public void OnDisplayChanged()
    {
        // Does nothing while followPbrDisplay is false or either reference is missing. If the
        // display already matches the mode, the call only refreshes the colors.
        if (!followPbrDisplay || pbrMode == null || paintEngine == null) return;
        var wantOn = paintEngine.useSmpPbrDisplay;
        if (wantOn == pbrMode.on) { Refresh(); return; }
        // When the display is switched off externally, the flag is reset so that the next click
        // turning the mode on reopens the panel.
        if (!wantOn) displayWasOn = true;
        pbrMode.SetOn(wantOn);
        Refresh();
    }

    void SetEdge(Color c)
    {
        IStyle s = tab.style;
        s.borderTopColor = c;
        s.borderRightColor = c;
        s.borderBottomColor = c;
        s.borderLeftColor = c;
    }

    public void OnClick()
    {
        if (pbrMode == null) { Refresh(); return; }
        var wasOn = pbrMode.on;
        // Captures the display state before turning the mode off. For example, with the mode on
        // and useSmpPbrDisplay false, displayWasOn becomes false. The click hides the panel, and
        // the next click turns the mode on without showing it.
        if (wasOn && paintEngine != null) displayWasOn = paintEngine.useSmpPbrDisplay;
        pbrMode.Toggle();
        if (baseMaterialPanel != null)
        {
            if (wasOn) baseMaterialPanel.SetDisplay(false);
            else if (displayWasOn) baseMaterialPanel.SetDisplay(true);
        }
        Refresh();
    }

    public void Refresh()
    {
        // Before Build there is no tab, so this returns silently.
        if (tab == null) return;
        var on = pbrMode != null && pbrMode.on;
        SetEdge(on ? letterOn : edge);
        if (letters != null)
            for (var i = 0; i < letters.Length; i++) letters[i].style.color = on ? letterOn : letterOff;
    }
}
