using UnityEngine.UIElements;

/// <summary>
/// The viewport's scene layer: one full-size, click-through element at the bottom of the
/// "viewport-overlay", so drawings tied to the 3D scene (outlines, guides, cursors) sit under
/// the viewport's buttons and bars. Made on first request.
/// </summary>
public static class ViewportLayers
{
    public const string SceneLayerName = "viewport-scene-layer";

    /// <summary>The scene layer of the document's viewport; null when it has no "viewport-overlay".</summary>
    public static VisualElement SceneLayer(VisualElement root)
    {
        if (root == null) return null;
        return ForOverlay(root.Q("viewport-overlay"));
    }

    /// <summary>The scene layer inside overlay, created as its first child when missing.</summary>
    public static VisualElement ForOverlay(VisualElement overlay)
    {
        if (overlay == null) return null;
        for (int i = 0; i < overlay.childCount; i++)
            if (overlay[i].name == SceneLayerName) return overlay[i];

        VisualElement layer = new VisualElement();
        layer.name = SceneLayerName;
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0;
        layer.style.top = 0;
        layer.style.right = 0;
        layer.style.bottom = 0;
        overlay.Insert(0, layer);
        return layer;
    }
}
