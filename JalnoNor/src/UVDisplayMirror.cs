using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

/// <summary>
/// Shows the UV viewer's texture and wireframe inside the UV panel as UI Toolkit layers.
/// The viewer's RawImages are kept for their RectTransform and uvRect but made invisible;
/// <see cref="Sync"/> places a clipping box over the RawImage's on-screen rect and sizes
/// the layers inside it so the visible part of the texture matches the RawImage's uvRect.
/// </summary>
public class UVDisplayMirror : MonoBehaviour
{
    [Tooltip("The #app root, used to convert the RawImage's screen rect to panel space.")]
    public VisualElement root;
    [Tooltip("The panel's background element the mirror layers are added to.")]
    public VisualElement uvDisplay;
    [Tooltip("The viewer's texture image. Its rect and uvRect are mirrored.")]
    public RawImage textureDisplay;
    [Tooltip("The viewer's wireframe layer.")]
    public RawImage wireframeOverlay;
    [Tooltip("The clip box's rect in uvDisplay's local space, set by Sync.")]
    public Rect clipRectLocal;

    [Tooltip("The uvRect copied by the last Sync.")]
    public Rect lastUvRect;
    public bool built;

    private VisualElement clipBox, texEl, wireEl;
    private Texture shownTex, shownWire;

    public void Build()
    {
        // Build runs once; without uvDisplay it stays unbuilt and Sync tries again next call.
        if (built || uvDisplay == null) return;

        // An absolutely-placed box that clips, with absolutely-placed layers inside it.
        clipBox = new VisualElement();
        clipBox.name = "uv-mirror-clip";
        // Ignored picking lets pointer input pass through the mirror to the viewer beneath.
        clipBox.pickingMode = PickingMode.Ignore;
        clipBox.style.position = Position.Absolute;
        // Hidden overflow crops layers that are larger than the box when the uvRect is zoomed in.
        clipBox.style.overflow = Overflow.Hidden;

        texEl  = MakeLayer("uv-mirror-texture");
        wireEl = MakeLayer("uv-mirror-wire");
        clipBox.Add(texEl);
        clipBox.Add(wireEl);
        uvDisplay.Add(clipBox);

        // Hides the RawImages' own drawing by zeroing alpha, while keeping their
        // RectTransform and uvRect, which Sync reads.
        HideRawImage(textureDisplay);
        HideRawImage(wireframeOverlay);

        built = true;
    }

    private VisualElement MakeLayer(string n)
    {
        return new VisualElement {
            name = n,
            pickingMode = PickingMode.Ignore,
            style = {
                position = Position.Absolute,
                backgroundSize = new StyleBackgroundSize(new BackgroundSize(
                    Length.Percent(100), Length.Percent(100)))
            }
        };
    }

    private void HideRawImage(RawImage img)
    {
        if (img == null) return;
        // Only alpha is zeroed, so the RawImage keeps its layout and uvRect.
        Color c = img.color; c.a = 0f; img.color = c;
    }

    // -------------------------------------------------------------------------

    private readonly Vector3[] corners = new Vector3[4];

    public void Sync(bool visible)
    {
        if (!built) Build();
        // Stops here if Build could not run because uvDisplay is missing.
        if (!built) return;

        clipBox.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        if (!visible || textureDisplay == null || root == null) return;

        // The panel's scale is the screen's pixel size over the root's layout size.
        Rect sb = root.worldBound;
        // A zero-sized root would divide by zero in the scale, so syncing is skipped until layout
        // exists.
        if (sb.width <= 0f || sb.height <= 0f) return;
        float sx = Screen.width  / sb.width;
        float sy = Screen.height / sb.height;

        // The texture's footprint comes straight from the RawImage's RectTransform.
        // GetWorldCorners is bottom-left, top-left, top-right, bottom-right.
        textureDisplay.rectTransform.GetWorldCorners(corners);
        // Corner 1 is top-left and corner 3 bottom-right; screen y is flipped to a top-down origin
        // and then divided by the scale.
        Vector2 lo = new Vector2(corners[1].x / sx, (Screen.height - corners[1].y) / sy);
        Vector2 hi = new Vector2(corners[3].x / sx, (Screen.height - corners[3].y) / sy);

        // Adding the root's position turns root-relative points into panel world space before
        // converting to uvDisplay's space.
        lo = uvDisplay.WorldToLocal(lo + sb.position);
        hi = uvDisplay.WorldToLocal(hi + sb.position);
        // A floor of 1 keeps the box from collapsing to zero or going negative.
        float w = Mathf.Max(1f, hi.x - lo.x);
        float h = Mathf.Max(1f, hi.y - lo.y);
        clipRectLocal = new Rect(lo.x, lo.y, w, h);

        clipBox.style.left = lo.x; clipBox.style.top = lo.y;
        clipBox.style.width = w;   clipBox.style.height = h;

        // UV vertical is world-up, the panel's top-down origin is the opposite. A v of
        // 1 is the panel's top edge; a v of 0 is its bottom edge.
        Rect  uv = textureDisplay.uvRect;
        lastUvRect = uv;
        // The small floor avoids dividing by zero when a uvRect has no width or height.
        float iw = Mathf.Max(0.0001f, uv.width), ih = Mathf.Max(0.0001f, uv.height);
        float layerW = w / iw, layerH = h / ih;
        // Example: a uvRect with x 0.25 and width 0.5 over a 200px box gives a 400px layer shifted
        // left by 100px.
        float layerL = -uv.x / iw * w;
        // The top offset is measured from the uvRect's top edge, uv.y + height, flipped into
        // top-down space.
        float layerT = -(1f - (uv.y + uv.height)) / ih * h;

        PlaceLayer(texEl,  layerL, layerT, layerW, layerH);
        PlaceLayer(wireEl, layerL, layerT, layerW, layerH);

        SetImage(texEl, textureDisplay.texture, ref shownTex);
        bool wireOn = wireframeOverlay != null && wireframeOverlay.enabled
                      && wireframeOverlay.texture != null;
        wireEl.style.display = wireOn ? DisplayStyle.Flex : DisplayStyle.None;
        if (wireOn) SetImage(wireEl, wireframeOverlay.texture, ref shownWire);

        // Repaint is requested each call because a RenderTexture's content can change without the
        // background being reset.
        texEl.MarkDirtyRepaint();
        if (wireOn) wireEl.MarkDirtyRepaint();
    }

    private void PlaceLayer(VisualElement e, float left, float top, float w, float h)
    {
        e.style.left = left; e.style.top = top;
        e.style.width = w;   e.style.height = h;
    }

    /// <summary>
    /// Sets the layer's background to the texture, only when it changed. A RenderTexture
    /// is used as a live background, so painting into it shows without copying.
    /// </summary>
    private void SetImage(VisualElement e, Texture tex, ref Texture shown)
    {
        // Skipping an unchanged texture avoids building a new background each frame.
        if (tex == shown) return;
        shown = tex;

        if (tex == null) { e.style.backgroundImage = StyleKeyword.None; return; }

        if (tex is RenderTexture rt)
            e.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
        else if (tex is Texture2D t2)
            e.style.backgroundImage = new StyleBackground(t2);
        else
            e.style.backgroundImage = StyleKeyword.None;
    }
}
