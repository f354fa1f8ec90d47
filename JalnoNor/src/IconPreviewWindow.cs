/*
 * Builds a floating panel with one enlarged image and two real-size images, all showing the same
 * texture from the controller's RenderIcon. Initialize must run first to create the elements;
 * until then SetOpen only records the flag and Refresh returns early. While the window is open,
 * Update calls Refresh once every refreshSeconds of unscaled time. Each Refresh replaces the
 * previous texture and destroys it, so the window destroys every texture it has been handed.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A small floating window showing the icon as it will export: at its real size and blown up
/// with hard pixel edges, over black and over white, refreshed while open.
/// </summary>
public class IconPreviewWindow : MonoBehaviour
{
    /// <summary>
    /// Supplies RenderIcon and ModeLabel; when it is null the window still opens but its images are
    /// never filled.
    /// </summary>
    public IconBuilderController controller;
    public IconSurfaceBuilder builder;
    public OrbitCamera orbitCamera;
    /// <summary>
    /// Unscaled time is used, so a paused or slowed Time.timeScale does not stop the refreshes.
    /// </summary>
    public float refreshSeconds = 1f;
    /// <summary>
    /// Width and height in panel pixels of the enlarged image; read once in Initialize, so changing
    /// it later does not resize the image.
    /// </summary>
    public float zoomedSide = 192f;

    VisualElement window;
    Image actualOnBlack, zoomed, actualOnWhite;
    Label caption;
    /// <summary>
    /// Kept so that the next Refresh or OnDestroy can destroy this texture.
    /// </summary>
    Texture2D current;
    float nextRefresh;

    public bool IsOpen { get; private set; }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        window = new VisualElement { name = "icon-preview-window" };
        window.style.position = Position.Absolute;
        window.style.right = 16f;
        window.style.bottom = 80f;
        window.style.paddingLeft = 8f; window.style.paddingRight = 8f; window.style.paddingTop = 6f; window.style.paddingBottom = 8f;
        window.style.backgroundColor = new Color(0.12f, 0.12f, 0.14f, 0.96f);
        // Starts hidden; SetOpen switches between Flex and None.
        window.style.display = DisplayStyle.None;
        var header = new VisualElement { style = { flexDirection = FlexDirection.Row, justifyContent = Justify.SpaceBetween } };
        caption = new Label("Icon preview") { style = { unityFontStyleAndWeight = FontStyle.Bold } };
        header.Add(caption);
        header.Add(new Button(() => SetOpen(false)) { text = "X" });
        window.Add(header);
        // ScaleToFit stretches a small icon to fill the box, so a 32 px icon fills the full
        // zoomedSide square.
        zoomed = MakeImage(Color.black);
        zoomed.style.width = zoomedSide; zoomed.style.height = zoomedSide;
        window.Add(zoomed);
        var row = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 6f } };
        actualOnBlack = MakeImage(Color.black);
        actualOnWhite = MakeImage(Color.white);
        actualOnWhite.style.marginLeft = 6f;
        row.Add(actualOnBlack);
        row.Add(actualOnWhite);
        window.Add(row);
        doc.rootVisualElement.Add(window);
    }

    static Image MakeImage(Color back)
    {
        var img = new Image { scaleMode = ScaleMode.ScaleToFit };
        img.style.backgroundColor = back;
        return img;
    }

    public void SetOpen(bool on)
    {
        IsOpen = on;
        if (window != null) window.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Opening renders at once instead of waiting up to refreshSeconds for Update.
        if (on) Refresh();
    }

    public void Toggle() { SetOpen(!IsOpen); }

    void Update()
    {
        if (!IsOpen || Time.unscaledTime < nextRefresh) return;
        Refresh();
    }

    void Refresh()
    {
        // Set before the null checks, so a missing controller still limits retries to one per
        // interval.
        nextRefresh = Time.unscaledTime + refreshSeconds;
        if (controller == null || window == null) return;
        Texture2D tex = controller.RenderIcon();
        // The old texture is destroyed even when RenderIcon returns null, which leaves all three
        // images empty.
        if (current != null) Destroy(current);
        current = tex;
        zoomed.image = tex;
        actualOnBlack.image = tex;
        actualOnWhite.image = tex;
        if (tex == null) { caption.text = "Icon preview (no icon loaded)"; return; }
        // Real size up to 128 px; bigger icons are shown at 128 beside the zoomed view.
        float side = Mathf.Min(128f, tex.width);
        // The real-size side is clamped to 128, so a 48 px icon shows at 48 while a 512 px icon
        // shows at 128.
        actualOnBlack.style.width = side; actualOnBlack.style.height = side;
        actualOnWhite.style.width = side; actualOnWhite.style.height = side;
        caption.text = "Icon preview - " + tex.width + " x " + tex.height + ", " + controller.ModeLabel();
    }

    void OnDestroy()
    {
        // Frees the last rendered texture, which nothing else releases.
        if (current != null) Destroy(current);
    }
}
