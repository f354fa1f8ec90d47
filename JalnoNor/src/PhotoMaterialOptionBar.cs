/*
 * Builds a row of controls for turning a photo into a material and keeps it matched to the window
 * controller. EnsureBar builds the bar once, on the first SetVisible(true), and mounts it hidden
 * in the document's tree. Each button forwards to the controller or the tool and then calls
 * SyncFromController, which reads the controller again for the thumbnail, name, Surface/Object
 * highlight and Apply state. Update polls each frame, only while the bar is visible, for changes
 * made outside the bar. Toggle highlighting combines class names with inline colours taken from
 * the theme.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The second settings strip for the PhotoPBR tool, mounted under <c>central-tool-settings</c>.
///
/// <para>Everything about getting the material from a photo lives here: choose the photo, pick Surface or
/// Object, Apply. Every tweak lives in <c>PhotoParamSidebarController</c> (the right sidebar, opened through
/// <c>PhotoMaterialTool</c> with More...), so this bar carries no sliders at all.</para>
/// </summary>
public class PhotoMaterialOptionBar : MonoBehaviour
{
    /// <summary>
    /// The root of this document is searched for the mount point. Without it, EnsureBar returns
    /// early and the bar is never built.
    /// </summary>
    public UIDocument uiDocument;
    public UIThemeController theme;
    public PhotoMaterialTool tool;
    public PhotoMaterialWindowController controller;

    /// <summary>
    /// Null until EnsureBar succeeds. SyncFromController and SetVisible check this to tell whether
    /// the bar exists.
    /// </summary>
    VisualElement barRoot;
    VisualElement thumb;                          // the loaded photo, scaled down
    Label nameLabel;
    Button surfaceBtn, objectBtn, applyBtn, moreBtn;

    /// <summary>
    /// Set by SetVisible. Update does nothing while it is false.
    /// </summary>
    bool visible;
    bool lastOpen;
    /// <summary>
    /// Cached so that Update calls SetEnabled only when the controller's answer changes.
    /// SyncFromController overwrites it on every show.
    /// </summary>
    bool lastCanApply = true;

    /// <summary>Called by <c>PhotoMaterialTool.SetActive</c>: builds the bar on first use and shows or hides it.</summary>
    public void SetVisible(bool on)
    {
        visible = on;
        if (on) EnsureBar();
        // If EnsureBar could not build (no document root), barRoot stays null, so this line and
        // the sync below do nothing.
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // A hidden bar skips syncing. Its state is read again the next time it is shown.
        if (!on) return;
        SyncFromController();
    }

    /// <summary>The thumbnail, the name, the Object/Surface toggle and the Apply state all mirror the controller.</summary>
    public void SyncFromController()
    {
        if (barRoot == null) return;   // EnsureBar has not run

        PhotoMaterialWindowController c = controller;
        if (c == null) return;

        Texture2D photo = c.LoadedPhoto();
        if (thumb != null)
        {
            // StyleKeyword.None clears the image, so an earlier photo's thumbnail does not stay
            // once the controller has no photo.
            if (photo != null) thumb.style.backgroundImage = new StyleBackground(photo);
            else thumb.style.backgroundImage = StyleKeyword.None;
        }
        if (nameLabel != null)
        {
            // The visible text is the texture's name, cut off with an ellipsis at 120 px. The
            // tooltip shows the controller's PhotoName on hover.
            nameLabel.text = photo != null ? photo.name : "No photo";
            nameLabel.tooltip = c.PhotoName();
        }

        // Exactly one of Surface and Object is highlighted, chosen by the controller's mode.
        bool obj = c.IsObjectMode();
        SyncToggle(surfaceBtn, !obj);
        SyncToggle(objectBtn, obj);

        bool canApply = c.CanApply();
        lastCanApply = canApply;
        if (applyBtn != null) applyBtn.SetEnabled(canApply);

        lastOpen = tool != null && tool.MoreOpen();
        SyncToggle(moreBtn, false);
    }

    // Per frame: the sidebar can close itself, and the controller can arm CanApply once a photo has loaded.
    void Update()
    {
        // Each frame, while visible, Update polls the sidebar's open state and CanApply. Either
        // can change without a click on this bar, for example once a photo finishes loading.
        if (!visible || controller == null) return;
        bool open = tool != null && tool.MoreOpen();
        if (open != lastOpen) { lastOpen = open; SyncToggle(moreBtn, false); }
        bool canApply = controller.CanApply();
        if (canApply != lastCanApply) { lastCanApply = canApply; if (applyBtn != null) applyBtn.SetEnabled(canApply); }
    }

    void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The true argument lets the search include inactive objects.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Fallback chain: central-tool-settings, then viewport-overlay, then app, and finally the
        // document root itself, so the parent is never null.
        VisualElement parent = root.Q<VisualElement>("central-tool-settings");
        if (parent == null)
            parent = root.Q<VisualElement>("viewport-overlay") ?? root.Q<VisualElement>("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "photomaterial-options";
        // The full-width row ignores picking, so clicks on the empty space beside the centred
        // panel reach elements underneath. The panel and its buttons still receive clicks.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        // A nearly opaque dark panel; alpha 0.92 lets a little of the viewport show through.
        VisualElement panel = MakePanel(0.92f);
        panel.style.height = 48;

        thumb = new VisualElement();
        thumb.AddToClassList("stamp-thumb");
        thumb.pickingMode = PickingMode.Ignore;
        thumb.style.width = 34;
        thumb.style.height = 34;
        thumb.style.marginRight = 6;
        panel.Add(thumb);

        nameLabel = new Label("No photo");
        nameLabel.pickingMode = PickingMode.Ignore;
        nameLabel.style.fontSize = 11;
        nameLabel.style.maxWidth = 120;
        nameLabel.style.overflow = Overflow.Hidden;
        nameLabel.style.textOverflow = TextOverflow.Ellipsis;
        nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
        nameLabel.style.marginRight = 8;
        nameLabel.style.color = new Color(1f, 1f, 1f, 0.75f);
        panel.Add(nameLabel);

        Button pickBtn = MakeButton("Choose Photo...",
            "Pick the photograph that becomes the material: a flat material shot (brick, fabric, bark) or an " +
            "object against a backdrop. It becomes color, normal, roughness, metallic, AO and height.");
        // Every click handler syncs after calling the controller, because choosing a photo,
        // switching mode or applying can change the photo, the mode or CanApply.
        pickBtn.clicked += () =>
        {
            if (controller != null) controller.ChoosePhoto();
            SyncFromController();
        };
        panel.Add(pickBtn);

        panel.Add(MakeDivider());

        surfaceBtn = MakeButton("Surface",
            "A flat material shot straight on under even light - brick, fabric, stone, bark. This is what " +
            "the defaults are tuned for.");
        surfaceBtn.clicked += () =>
        {
            if (controller != null) controller.SetObjectMode(false);
            SyncFromController();
        };
        panel.Add(surfaceBtn);

        objectBtn = MakeButton("Object",
            "A statue, a rock, a prop against a backdrop. Keeps the object's bulk and solves carved detail " +
            "as shape rather than edges. More... shows whether the depth model is loaded.");
        objectBtn.clicked += () =>
        {
            if (controller != null) controller.SetObjectMode(true);
            SyncFromController();
        };
        panel.Add(objectBtn);

        panel.Add(MakeDivider());

        applyBtn = MakeButton("Apply",
            "Turn the photo into a full material on the CURRENT layer at full quality. Add a new layer first " +
            "if you want to keep what is under it; Undo takes it back.");
        applyBtn.AddToClassList("btn-green");
        applyBtn.clicked += () =>
        {
            if (controller != null) controller.ApplyNow();
            SyncFromController();
        };
        panel.Add(applyBtn);

        moreBtn = MakeButton("More...",
            "Every setting, in the right sidebar: normal strength, height, roughness, metallic, AO, the depth " +
            "model readout, the depth model download, and a live preview that re-runs on each slider release.");
        moreBtn.clicked += () =>
        {
            // This handler does not sync. Update notices when MoreOpen changes on a later frame.
            if (tool != null) tool.OpenMore();
        };
        panel.Add(moreBtn);

        barRoot.Add(panel);
        parent.Add(barRoot);
        // The bar starts hidden. SetVisible sets the real display straight after EnsureBar
        // returns.
        barRoot.style.display = DisplayStyle.None;
    }

    // ---------- toggles ----------

    void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // The theme is fetched lazily. With no theme, only the class names mark the button as on.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        if (on)
        {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            if (theme != null)
            {
                b.style.backgroundColor = theme.GetAccentFill();
                b.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            b.RemoveFromClassList("accent-fill");
            b.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null removes the inline value, so the stylesheet's colours apply again.
            // StyleKeyword.None would mean something different.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    /// <summary>
    /// Syncing again runs SyncToggle, which reads fresh accent colours from the theme for the
    /// highlighted button.
    /// </summary>
    public void RefreshTheme()
    {
        SyncFromController();
    }

    // ---------------- helpers ----------------

    static VisualElement MakePanel(float alpha)
    {
        VisualElement p = new VisualElement();
        p.style.flexDirection = FlexDirection.Row;
        p.style.alignItems = Align.Center;
        p.style.paddingLeft = 8; p.style.paddingRight = 8;
        p.style.paddingTop = 5; p.style.paddingBottom = 5;
        p.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        // A chained assignment gives all four corners a radius of 10.
        p.style.borderTopLeftRadius = p.style.borderTopRightRadius =
        p.style.borderBottomLeftRadius = p.style.borderBottomRightRadius = 10;
        Color edge = new Color(1f, 1f, 1f, 0.14f);
        p.style.borderTopWidth = p.style.borderBottomWidth =
        p.style.borderLeftWidth = p.style.borderRightWidth = 1;
        p.style.borderTopColor = p.style.borderBottomColor =
        p.style.borderLeftColor = p.style.borderRightColor = edge;
        return p;
    }

    static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 28;
        b.style.marginLeft = 0;
        b.style.marginRight = 6;
        b.style.marginTop = 0;
        b.style.marginBottom = 0;
        return b;
    }

    static VisualElement MakeDivider()
    {
        VisualElement d = new VisualElement();
        d.pickingMode = PickingMode.Ignore;
        d.style.width = 1;
        d.style.height = 22;
        d.style.marginLeft = 8;
        d.style.marginRight = 8;
        d.style.backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        return d;
    }

    void OnDestroy()
    {
        // The bar lives in the UIDocument's tree, not under this component, so it must be detached
        // by hand when the component is destroyed.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

}
