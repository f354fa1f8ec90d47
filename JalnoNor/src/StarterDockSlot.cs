using UnityEngine;
using UnityEngine.UIElements;

// "Starting point" badge in the LEFT tool dock. Press() goes through StarterBadge.Press(), so the
// go-back-to-starting-point behavior is the badge's own; nothing is re-implemented here. Only the
// PLACEMENT and VISUALS are new: it is a copy of an ordinary dock Button (same .seg-btn/.seg-icon
// USS classes so it renders like the other tools, with an accent tint when it is the active tool),
// inserted at index 0 so it sits at the top of the dock. The tooltip spells out that it is a
// starting point, per the product owner's request.
public class StarterDockSlot : MonoBehaviour
{
    public StarterBadge starterBadge;
    public ToolsPanel toolsPanel;
    public UIThemeController theme;

    private VisualElement root;
    private Button cell;
    private VisualElement icon;
    private VisualElement placedIn;        // which dock container we currently live in (detect panel rebuilds)
    public StarterBadgeKind kind;
    public bool shown;                     // we deliberately show/hide cell.style.display, never the component itself
    public bool selected;                  // the current tool is this starting point's tool
    public bool hovered;
    public bool originalsHidden;           // state of our non-destructive dock filter

    public Color restFill = new Color(0f, 0f, 0f, 1f);
    public Color restBorder = new Color(0.45f, 0.47f, 0.52f, 1f);
    public Color restIcon = new Color(0.62f, 0.64f, 0.68f, 1f);
    public Color hoverIcon = new Color(0.85f, 0.87f, 0.9f, 1f);
    public Color selectedIcon = new Color(0.18f, 0.9019608f, 0.7882353f, 1f);
    private bool painted;
    private Color lastFill, lastBorder, lastIcon;

    public float gapBelow = 12f;

    // Name of the Photo Mesh dock button, hidden together with the Terrain/Light Mesh presets.
    public string photoMeshButtonName = "photomesh-dock-btn";

    public string toolValue = "";

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        root = doc.rootVisualElement;
        BuildCell();
    }

    void BuildCell()
    {
        // Same .seg-btn/.seg-icon USS classes as the ordinary tool buttons, so it picks up the
        // existing dock palette.
        cell = new Button(Press);
        cell.name = "starter-dock-cell";
        cell.text = string.Empty;
        cell.AddToClassList("seg-btn");
        // Inline styles: a 1px border and a gap below the starter cell so it is clearly separate
        // from the tools docked under it.
        cell.style.borderTopWidth = 1f;
        cell.style.borderRightWidth = 1f;
        cell.style.borderBottomWidth = 1f;
        cell.style.borderLeftWidth = 1f;
        cell.style.marginBottom = gapBelow;
        cell.style.display = DisplayStyle.None;   // hidden until Update finds an owning tool

        icon = new VisualElement();
        icon.AddToClassList("seg-icon");
        icon.pickingMode = PickingMode.Ignore;
        cell.Add(icon);

        cell.RegisterCallback<PointerEnterEvent>((_) => { hovered = true; Paint(true); });
        cell.RegisterCallback<PointerLeaveEvent>((_) => { hovered = false; Paint(true); });
        cell.RegisterCallback<PointerCaptureOutEvent>((_) => { hovered = false; Paint(true); });
    }

    public static string ToolFor(StarterBadgeKind k)
    {
        switch (k)
        {
            case StarterBadgeKind.Terrain: return "terrain";
            case StarterBadgeKind.LightMesh: return "lightmesh";
            case StarterBadgeKind.PhotoMesh: return "photomesh";
            case StarterBadgeKind.Polytoria: return "polytoria";
            // Unknown kinds fall through to null, which Update turns into an empty toolValue so
            // the cell stays hidden.
            default: return null; // no owning tool — always hidden
        }
    }

    void Update()
    {
        if (cell == null) return;   // Initialize() never ran

        if (starterBadge == null)
            starterBadge = FindObjectOfType<StarterBadge>(true);
        if (toolsPanel == null)
            toolsPanel = FindObjectOfType<ToolsPanel>(true);
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
        if (starterBadge == null || toolsPanel == null) return;

        // 1) Lives in whatever dock container currently exists — the container can be rebuilt,
        //    which would orphan our cell, so we always follow the live container.
        VisualElement dock = toolsPanel.GetToolDockContainer();
        if (dock == null) return;
        // Either the dock was rebuilt (new container) or something detached the cell; both cases
        // reattach it at index 0 of the live container.
        if (placedIn != dock || cell.parent != dock)
        {
            // Detach first so the cell never has two parents; Insert on a new container would
            // otherwise leave a stale reference in the old one.
            if (cell.parent != null) cell.parent.Remove(cell);
            dock.Insert(0, cell); // top of the dock
            placedIn = dock;
        }
        else if (dock.IndexOf(cell) != 0)
        {
            dock.Remove(cell);
            dock.Insert(0, cell);
        }

        // 2) Which kind / which owning tool (if any) right now
        StarterBadgeKind now = starterBadge.DetectKind();
        // Icon and tooltip are only rebuilt when the detected kind changes, not every frame.
        if (now != kind)
        {
            kind = now;
            toolValue = ToolFor(kind) ?? "";
            SetIconAndTooltip();
        }

        // The tools panel can be rebuilt at any time, so apply the filter from the live badge
        // state every frame.
        SetOriginalsHidden(kind != StarterBadgeKind.None && kind != StarterBadgeKind.Crater);

        bool wantShow = !string.IsNullOrEmpty(toolValue);
        if (wantShow != shown)
        {
            shown = wantShow;
            cell.style.display = wantShow ? DisplayStyle.Flex : DisplayStyle.None;
        }
        // While hidden, selection and paint are left untouched, so they may be stale until the
        // cell shows again.
        if (!shown) return;

        // Selected means the panel's current tool string equals this cell's toolValue exactly.
        bool nowSelected = toolsPanel.CurrentTool == toolValue;
        bool changed = nowSelected != selected;
        selected = nowSelected;
        // Paint is called every frame but only forces a restyle when selection flips; otherwise
        // its own colour cache skips redundant writes.
        Paint(changed);
    }

    void SetIconAndTooltip()
    {
        // Also guards the icon lookup, since GetToolIconTexture would be asked for an empty tool
        // name.
        if (string.IsNullOrEmpty(toolValue)) return;   // no owning tool, nothing to show

        // Photo Mesh and Polytoria have their own dock icons; every other kind uses the
        // matching tool's icon.
        Texture2D icon;
        if (kind == StarterBadgeKind.PhotoMesh) icon = PhotoMeshDockIcon.Get();
        else if (kind == StarterBadgeKind.Polytoria) icon = PolytoriaDockIcon.Get();
        else icon = toolsPanel.GetToolIconTexture(toolValue);
        // A missing texture clears the background rather than keeping the previous kind's icon.
        this.icon.style.backgroundImage = icon != null
            ? new StyleBackground(icon)
            : new StyleBackground(StyleKeyword.None);
        string display = StarterBadge.DisplayName(kind);
        this.cell.tooltip = display + " (STARTING POINT - this scene started from " + display +
                            ". Press to go back to the " + display + " tool and its More... sidebar; press again to put the sidebar away)";
    }

    // Non-destructive dock filter: while a starting point other than the crater owns the scene,
    // the Terrain/Light Mesh/Photo Mesh dock buttons are hidden. Display:none only — nothing is
    // unregistered, so restoring them later is a plain display flip.
    public void SetOriginalsHidden(bool hide)
    {
        // Early return keeps the per-frame call from rewriting styles when nothing changed and
        // nothing is hidden; while hidden, rebuilt buttons must be styled again.
        if (hide == originalsHidden && !hide) return;
        originalsHidden = hide;
        StyleEnum<DisplayStyle> ds = hide
            ? new StyleEnum<DisplayStyle>(DisplayStyle.None)
            : new StyleEnum<DisplayStyle>(StyleKeyword.Null);
        VisualElement terrainBtn = toolsPanel.GetToolButton("terrain");
        VisualElement lightBtn = toolsPanel.GetToolButton("lightmesh");
        // Photo Mesh is looked up by element name in the document, not through the tools panel.
        VisualElement photoBtn = (root != null) ? root.Q<Button>(photoMeshButtonName) : null;
        if (terrainBtn != null) terrainBtn.style.display = ds;
        if (lightBtn != null) lightBtn.style.display = ds;
        if (photoBtn != null) photoBtn.style.display = ds;
    }

    // Press = exactly what the badge does when pressed; the behavior lives in StarterBadge.Press.
    public void Press()
    {
        if (starterBadge == null) return;
        starterBadge.Press();
        // Forced repaint so the press shows immediately; selection itself is still updated in the
        // next Update.
        Paint(true);   // don't wait a frame for the next Update tick
    }

    // Selected: accent colors from the theme (cyan fallback without one); otherwise the resting
    // colors with a brighter icon on hover.
    public void Paint(bool force)
    {
        if (cell == null) return;
        Color fill, border, iconColor;
        // With a theme, the fill and border come from its accent; only the icon keeps the fixed
        // selectedIcon colour.
        if (selected && theme != null)
        {
            fill = theme.GetAccentFillBright();
            border = theme.GetAccentVivid();
            iconColor = selectedIcon;
        }
        else if (selected)
        {
            Color cyan = new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);
            // Same cyan as selectedIcon at 25% alpha, e.g. (0.18, 0.90, 0.79, 0.25), so the fill
            // is a soft tint.
            fill = new Color(cyan.r, cyan.g, cyan.b, 0.25f);
            border = selectedIcon;
            iconColor = selectedIcon;
        }
        else
        {
            fill = restFill;
            border = restBorder;
            iconColor = hovered ? hoverIcon : restIcon;
        }
        // Skips the style writes when the colours equal the last painted ones; the first call
        // always paints because painted starts false.
        if (!force && painted && fill == lastFill && border == lastBorder && iconColor == lastIcon) return;
        painted = true;
        lastFill = fill; lastBorder = border; lastIcon = iconColor;
        cell.style.backgroundColor = fill;
        cell.style.borderTopColor = border;
        cell.style.borderRightColor = border;
        cell.style.borderBottomColor = border;
        cell.style.borderLeftColor = border;
        icon.style.unityBackgroundImageTintColor = iconColor;
    }
}
