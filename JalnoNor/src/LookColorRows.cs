using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Core;
using XDPaint.Tools.Image.Base;

/// <summary>
/// Builds the color rows of a look drawer: the Tint / Custom choice, the regolith presets, the
/// crater-ground, pick-from-model and brush-color buttons, and a live swatch of the chosen color.
/// </summary>
public static class LookColorRows
{
    // The Tint / Custom choice. Values, not display words, travel through the segmented control.
    public const string ValTint = "tint";
    public const string ValCustom = "custom";

    /// <summary>
    /// Tint-vs-custom choice, the common REGOLITH picks, a regolith swatch picker, "use the brush
    /// color", and a live swatch of the registered color. Appends its rows to 'parent' and the
    /// segmented controls to 'segments'. Returns the swatch so the caller can update it.
    /// </summary>
    public static VisualElement Build(VisualElement parent, UIThemeController theme,
        List<SidebarSegmentRow.Handle> segments, string thing,
        Func<bool> getCustom, Action<bool> setCustom, Func<Color> getColor, Action<Color> setColor,
        Action changed, Action<string> status, Action<string> regolithPicked = null)
    {
        var colorOpts = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = ValTint, label = "Tint",
                tooltip = "The " + thing + "'s own color, set by the Tint slider." },
            new SegmentedControl.Option { value = ValCustom, label = "Custom",
                tooltip = "Your own color: a Regolith preset, the crater ground, or the brush color." },
        };
        // The segmented control speaks only in ValTint and ValCustom. This getter and setter map
        // those values to and from the bool, and changed runs after the bool is stored.
        segments.Add(SidebarSegmentRow.Build(parent, theme, "Color", colorOpts,
            () => getCustom() ? ValCustom : ValTint,
            v => { setCustom(v == ValCustom); if (changed != null) changed(); },
            "Tint = the " + thing + "'s natural color from the Tint slider. Custom = the color below, e.g. gray regolith for a Crater scene."));

        var regOpts = new List<SegmentedControl.Option>();
        for (int i = 0; i < RegolithColors.Count; i++)
            regOpts.Add(new SegmentedControl.Option { value = RegolithColors.Names[i],
                label = RegolithColors.Names[i],
                tooltip = RegolithColors.Names[i] + " regolith: the matching Crater ground color." });

        // Regolith swatch picker.
        segments.Add(SidebarSegmentRow.Build(parent, theme, "Regolith", regOpts,
            () => getCustom() ? RegolithColors.NameOf(getColor()) : "",
            v =>
            {
                // The picked value is matched by name against RegolithColors.Names, so option
                // values must stay equal to those names.
                for (int i = 0; i < RegolithColors.Count; i++)
                    if (RegolithColors.Names[i] == v)
                    {
                        // The colour is stored before Custom is switched on, and changed and
                        // status run only after both. A listener therefore sees the preset colour
                        // together with Custom.
                        setColor(RegolithColors.Get(i));
                        setCustom(true);
                        // 'regolithPicked' lets the caller record the picked preset name; it is
                        // optional.
                        if (regolithPicked != null) regolithPicked(v);
                        if (changed != null) changed();
                        if (status != null) status.Invoke("The " + thing + " is " + v + " regolith colored now.");
                    }
            },
            "Loose crater soil colors - the same tones as the Crater tool's Moon, Mars, Desert and Battlefield grounds. Picking one switches Color to Custom."));

        // Match the crater ground · pick from model (one-shot) · use the brush color.
        var matchBtn = new Button
        {
            text = "Match Crater Ground",
            tooltip = "Color the " + thing + " like the Crater tool's current ground look.",
        };
        matchBtn.AddToClassList("tbtn");
        matchBtn.style.height = 28f;
        matchBtn.style.marginTop = 6;
        matchBtn.clicked += delegate
        {
            Color gc; string name;
            // The returned colour is applied even when ok is false. Only the status wording tells
            // the user that no Crater tool was found.
            bool ok = RegolithColors.CraterGround(out gc, out name);
            setColor(gc);
            setCustom(true);
            if (changed != null) changed();
            if (status != null) status.Invoke(ok
                ? "The " + thing + " matches the " + name + " crater ground now."
                : "No Crater tool found - the " + thing + " is Moon regolith colored.");
        };
        parent.Add(matchBtn);
        var pickBtn = new Button { text = "Pick From Model", tooltip = "Then click the model: the " + thing + " takes the average color of the ground around the click." };
        pickBtn.AddToClassList("tbtn");
        pickBtn.style.height = 28f;
        pickBtn.style.marginTop = 4;
        pickBtn.clicked += delegate
        {
            // Arming only waits for the next click on the model. The colour arrives later through
            // the callback, which stores it, turns Custom on and raises changed in the same order
            // as the other buttons.
            LookColorPicker.Get().Arm(thing, c =>
            {
                setColor(c);
                setCustom(true);
                if (changed != null) changed();
            }, status);
        };
        parent.Add(pickBtn);
        var brushBtn = new Button { text = "Use Brush Color", tooltip = "Color the " + thing + " with the current paint brush color." };
        brushBtn.AddToClassList("tbtn");
        brushBtn.style.height = 28f;
        brushBtn.style.marginTop = 4;
        brushBtn.clicked += delegate
        {
            // Passing true lets inactive PaintEngine objects be found too. With no engine at all,
            // the colour falls back to gray.
            var eng = UnityEngine.Object.FindObjectOfType<PaintEngine>(true);
            Color c = eng != null ? eng.brushColor : Color.gray;
            // The alpha is forced to 1 so that a translucent brush colour is stored as opaque.
            c.a = 1f;
            setColor(c);
            setCustom(true);
            if (changed != null) changed();
            if (status != null) status.Invoke("The " + thing + " uses the brush color now.");
        };
        parent.Add(brushBtn);
        // Accent hover on the action buttons.
        AccentHoverButton.AttachAll(theme, matchBtn, pickBtn, brushBtn);

        // A live swatch of the registered color, so the pick above is visible the instant it lands.
        var nowRow = new VisualElement();
        nowRow.style.flexDirection = FlexDirection.Row;
        nowRow.style.alignItems = Align.Center;
        nowRow.style.marginTop = 6;
        var swatch = new VisualElement { name = "look-color-swatch" };
        swatch.style.width = 28;
        swatch.style.height = 16;
        swatch.style.marginRight = 6;
        swatch.style.borderTopWidth = swatch.style.borderBottomWidth =
            swatch.style.borderLeftWidth = swatch.style.borderRightWidth = 1;
        Color edge = new Color(0f, 0f, 0f, 0.6f);
        swatch.style.borderTopColor = swatch.style.borderBottomColor =
            swatch.style.borderLeftColor = swatch.style.borderRightColor = edge;
        nowRow.Add(swatch);
        var sWhy = new Label("The Custom color. Exports carry it in the " + thing + "'s base color map.");
        sWhy.AddToClassList("tint-note");
        // flexShrink 1 lets the note wrap beside the swatch instead of overflowing the row.
        sWhy.style.flexShrink = 1f;
        sWhy.style.whiteSpace = WhiteSpace.Normal;
        nowRow.Add(sWhy);
        parent.Add(nowRow);
        // The swatch starts with the colour at build time. The caller must call SetSwatch with the
        // returned element after later changes.
        SetSwatch(swatch, getColor());
        return swatch;
    }

    public static void SetSwatch(VisualElement swatch, Color c)
    {
        if (swatch == null) return;
        // The alpha is forced to opaque so that a colour with low alpha still shows as a visible
        // swatch.
        c.a = 1f;
        swatch.style.backgroundColor = c;
    }
}

/// <summary>
/// The Paint Materials fab and its behaviour (PBR paint).
///
/// The fab sits beside the color fab and shows which material is armed: the material's own
/// base-color map fills the button, with a ring while the material brush is active. Clicking it
/// opens the Paint Materials window.
///
/// This class is VIEW ONLY: it reads the material brush's state and never writes a brush type.
/// The fab is built at runtime by Initialize() rather than authored in the UXML.
/// </summary>
public class MaterialBrushIndicator : MonoBehaviour
{
    public MaterialBrushController materialBrush;
    // The Paint Materials window, opened by the fab.
    public OnlineMaterialWindowController materialsWindow;
    public UIThemeController theme;
    public StatusBarController statusBar;

    VisualElement root;
    Button fab;
    VisualElement colorFab;
    Texture2D globeIcon;             // Resources/Icons/globe, shown when no material is loaded
    OnlineMaterialSet lastSet;

    public void Initialize(UIDocument doc, MaterialBrushController brush)
    {
        if (brush != null) materialBrush = brush;
        // Without a document root, nothing is built and no event is subscribed, so Refresh and
        // OnDestroy do nothing.
        if (doc == null || doc.rootVisualElement == null) return;
        root = doc.rootVisualElement;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        globeIcon = Resources.Load<Texture2D>("Icons/globe");

        colorFab = root.Q<Button>("color-fab");
        // This falls back to any element with that name, in case the colour fab is not a Button.
        if (colorFab == null) colorFab = root.Q<VisualElement>("color-fab");

        // Build must run before Refresh so the fab exists when Refresh first paints it.
        Build();
        // OnDestroy removes this handler once. Each extra Initialize call with a brush adds
        // another subscription.
        if (materialBrush != null) materialBrush.OnActiveMaterialChanged += Refresh;
        Refresh();
    }

    public void OnDestroy()
    {
        if (materialBrush != null) materialBrush.OnActiveMaterialChanged -= Refresh;
    }

    void Build()
    {
        // The fab is inserted into the colour fab's parent, so it cannot be placed without one. In
        // that case fab stays null and Refresh touches only the colour fab.
        if (colorFab == null || colorFab.parent == null)
        {
            Debug.LogWarning("[MaterialBrushIndicator] No #color-fab to sit beside, so the armed-material fab was not built. Renamed in the UXML?");
            return;
        }

        fab = new Button { name = "material-fab" };
        // The shared color-fab class gives this fab the same look and ring rules as the colour
        // fab.
        fab.AddToClassList("color-fab");        // kept for the shared active-fab ring below
        fab.AddToClassList("material-fab");
        fab.clicked += OnFabClicked;

        // Sit it beside the colour fab, not on top of it.
        VisualElement parent = colorFab.parent;
        // Inserting at the colour fab's index puts the new fab just before it in the same parent.
        // Add is the fallback if the index is not found.
        int at = parent.IndexOf(colorFab);
        if (at >= 0) parent.Insert(at, fab);
        else parent.Add(fab);
    }

    /// <summary>
    /// Open the Paint Materials window; if it is not wired, say so on the status bar.
    /// </summary>
    void OnFabClicked()
    {
        if (materialsWindow != null) { materialsWindow.SetOpen(true); return; }
        if (statusBar != null) statusBar.SetStatus("PBR Materials is not wired, so it could not be opened.");
    }

    /// <summary>Returns the set when it has a color map to show, otherwise null.</summary>
    OnlineMaterialSet UsableSet(OnlineMaterialSet set)
    {
        if (set == null) return null;
        return set.Map(JalnoNor.PBR.PaintChannel.Albedo) != null ? set : null;
    }

    // ---------------------------------------------------------------- tick

    public void Refresh()
    {
        bool armed = materialBrush != null && materialBrush.activeSet != null;
        bool on = materialBrush != null && materialBrush.IsActive;

        // The fab still shows what you last held once nothing is armed.
        if (armed) lastSet = materialBrush.activeSet;

        if (fab != null)
        {
            // An armed set is shown as it is, even without a colour map. A remembered set is shown
            // only if it still has one.
            OnlineMaterialSet shown = armed ? materialBrush.activeSet : UsableSet(lastSet);
            Texture2D albedo = shown != null ? shown.Map(JalnoNor.PBR.PaintChannel.Albedo) : null;
            fab.EnableInClassList("material-fab-empty", albedo == null);

            if (albedo != null)
            {
                fab.style.backgroundImage = new StyleBackground(albedo);
                // A white tint shows the map in its own colors.
                fab.style.unityBackgroundImageTintColor = Color.white;
                fab.style.backgroundColor = new Color(0.10f, 0.11f, 0.13f, 1f);
                // The armed wording names the active material. The unarmed wording uses NameOf,
                // which falls back to "that material" when there is no title.
                fab.tooltip = armed
                    ? "The brush is holding " + materialBrush.ActiveMaterialName + ". Every stroke lays down its color, bumps, roughness, metal and occlusion together. Click to open PBR Materials and pick another - or pick a color, a texture, an overlay or the clone stamp and the brush puts this one down."
                    : "Last material: " + NameOf(shown) + ". Click to open PBR Materials and pick one to paint with.";
            }
            else
            {
                fab.style.backgroundColor = Color.black;
                // The globe icon, half transparent.
                fab.style.backgroundImage = globeIcon != null ? new StyleBackground(globeIcon) : default;
                fab.style.unityBackgroundImageTintColor = new Color(1f, 1f, 1f, .5f);
                // This is reached when a set is armed but has no colour map, so the brush's
                // ArmRefusal text explains why.
                fab.tooltip = armed
                    ? materialBrush.ArmRefusal + " Click to open PBR Materials and pick a different one."
                    : "No material loaded. Click to open PBR Materials and pick one; it will appear here, and painting with it lays down its color, bumps, roughness, metal and occlusion together.";
            }
        }

        // The ring follows IsActive, not whether a set is armed. A set can be armed while another
        // brush is in use.
        RefreshActiveRing(on);
    }

    string NameOf(OnlineMaterialSet set)
    {
        if (set == null || set.asset == null) return "that material";
        if (!string.IsNullOrEmpty(set.asset.title)) return set.asset.title;
        return "that material";
    }

    // --------------------------------------------------- shared active ring
    //
    // While the material brush is active its fab carries the accent RING; otherwise the colour
    // fab does. The ring is set as inline border colours.

    void RefreshActiveRing(bool armed)
    {
        SetRing(fab, armed);
        // The colour fab carries the ring whenever the material brush does not.
        SetRing(colorFab, !armed);
        // Refreshing forces the colour fab to be opaque and displayed each time, whichever fab
        // carries the ring.
        if (colorFab != null)
        {
            colorFab.style.opacity = 1f;
            colorFab.style.display = DisplayStyle.Flex;
        }
    }

    void SetRing(VisualElement e, bool active)
    {
        if (e == null) return;
        if (active)
        {
            e.AddToClassList("fab-active");
            // Without a theme, only the fab-active class is toggled and no inline accent border is
            // set.
            if (theme != null)
            {
                Color hot = theme.GetAccentVivid();
                e.style.borderTopColor = hot;
                e.style.borderRightColor = hot;
                e.style.borderBottomColor = hot;
                e.style.borderLeftColor = hot;
            }
        }
        else
        {
            e.RemoveFromClassList("fab-active");
            // StyleKeyword.Null removes the inline border colours, so the stylesheet's borders
            // apply again.
            e.style.borderTopColor = StyleKeyword.Null;
            e.style.borderRightColor = StyleKeyword.Null;
            e.style.borderBottomColor = StyleKeyword.Null;
            e.style.borderLeftColor = StyleKeyword.Null;
        }
    }
}

/// <summary>
/// What a material swatch does when clicked (PBR paint).
///
/// Two actions are deliberately NOT one. Loading the material (the swatch body) arms the brush but
/// leaves the window open. Revealing the asset is a separate affordance that opens the window on
/// that asset's page and does NOT touch the brush.
/// </summary>
public class MaterialSwatchActions : MonoBehaviour
{
    public MaterialBrushController materialBrush;
    public OnlineMaterialWindowController window;
    public OnlineMaterialPanel panel;
    public StatusBarController statusBar;

    public void Initialize(MaterialBrushController brush, OnlineMaterialWindowController win,
                           OnlineMaterialPanel pan, StatusBarController bar)
    {
        materialBrush = brush;
        window = win;
        panel = pan;
        statusBar = bar;
    }

    /// <summary>Load the material into the brush. The window stays open.</summary>
    public void Use(OnlineMaterialSet set)
    {
        if (set == null) return;

        // A missing brush says so instead of a button that does nothing at all.
        if (materialBrush == null)
        {
            if (statusBar != null) statusBar.SetStatus("The material brush is not wired, so that swatch could not be loaded.");
            return;
        }

        materialBrush.ArmMaterial(set);
        // An empty ArmRefusal after ArmMaterial is taken as success. Any other text is shown as
        // the reason the set was not armed.
        string why = materialBrush.ArmRefusal;
        // The brush is armed even when there is no status bar; only the message is skipped.
        if (statusBar == null) return;
        statusBar.SetStatus(string.IsNullOrEmpty(why)
            ? "The brush is loaded with " + materialBrush.ActiveMaterialName + ". Paint anywhere and all of its channels go down together."
            : why);
    }

    /// <summary>Open the window on this material's page. Leaves the brush untouched.</summary>
    public void Reveal(OnlineAsset asset)
    {
        // A null asset is treated as a folder import and reported, not opened.
        if (asset == null)
        {
            // A folder import has no source page.
            if (statusBar != null) statusBar.SetStatus("That material was imported from a folder, so there is no source page to open.");
            return;
        }
        if (window == null || panel == null)
        {
            if (statusBar != null) statusBar.SetStatus("PBR Materials is not wired, so it could not be opened.");
            return;
        }

        // The window is opened first and then asked to reveal the asset's page. The brush is never
        // touched here.
        window.SetOpen(true);
        panel.RevealAsset(asset);
    }
}
