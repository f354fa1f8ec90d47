// The project's shared projection helpers: model-local <-> world points, and world points onto a UI Toolkit overlay layer.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Path and note points are kept in the model root's local space so they follow the model; the
/// overlays draw them in a VisualElement's local space. A null root means world space.
/// </summary>
public static class NotesProjection
{
    public static Vector3 ModelLocalToWorld(Transform root, Vector3 local)
    {
        return root != null ? root.TransformPoint(local) : local;
    }

    public static Vector3 WorldToModelLocal(Transform root, Vector3 world)
    {
        return root != null ? root.InverseTransformPoint(world) : world;
    }

    /// <summary>
    /// Projects a world point into <paramref name="layer"/>'s local coordinates. False when the
    /// point is behind the camera or the layer is not in a panel.
    /// </summary>
    public static bool WorldToLayer(Camera cam, VisualElement layer, Vector3 world, out Vector2 local)
    {
        local = Vector2.zero;
        if (cam == null || layer == null || layer.panel == null) return false;
        Vector3 sp = cam.WorldToScreenPoint(world);
        if (sp.z <= 0f) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(layer.panel, new Vector2(sp.x, Screen.height - sp.y));
        local = layer.WorldToLocal(panelPos);
        return true;
    }
}
