using UnityEngine;
using UnityEngine.UIElements;

// Setup: welding a pressed group, model resolution, weld distance, and the UI-blocking pointer test.

public partial class RetopoToolController
{
    /// <summary>
    /// Welds every point the press picked up into one and returns the survivor.
    /// </summary>
    int WeldHoverGroup()
    {
        if (builder == null || hoverGroup.Count == 0) return hoverVertex;
        // A single point needs no weld and gets no history step.
        if (hoverGroup.Count == 1) return hoverGroup[0];

        PushHistory("weld");

        int eligible = hoverGroup.Count;
        int merged = builder.MergeVertices(hoverGroup);
        Vector3 mergedPosition = merged >= 0 && merged < builder.VertexCount
            ? builder.vertices[merged].basePosition
            : Vector3.zero;
        int stranded = builder.RemoveStranded();
        // Removing stranded points can renumber the cage, so find the survivor again.
        if (stranded > 0) merged = builder.FindNear(mergedPosition);

        hoverGroup.Clear();
        if (merged >= 0) hoverGroup.Add(merged);
        hoverVertex = merged;

        if (overlay != null) overlay.Invalidate();

        Say(stranded > 0
            ? "Retopo: welded " + eligible + " points into one, and removed " + stranded + (stranded == 1 ? " stranded point." : " stranded points.")
            : "Retopo: welded " + eligible + " points into one.");
        return merged;
    }

    void ResolveModelRoot()
    {
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        var model = modelImporter != null ? modelImporter.currentModel : null;
        var root = model != null ? model.transform : null;
        if (root == modelRoot) return;

        bool hadModel = modelRoot != null;
        modelRoot = root;
        if (overlay != null) overlay.modelRoot = modelRoot;
        // Steps recorded on another model no longer apply.
        if (hadModel && history != null) history.Clear();
    }

    void EnsureOverlay()
    {
        if (overlay == null)
        {
            overlay = GetComponent<RetopoOverlay>();
            if (overlay == null) overlay = gameObject.AddComponent<RetopoOverlay>();
        }
        overlay.modelRoot = modelRoot;
        overlay.viewCamera = viewCamera;
    }

    /// <summary>
    /// Derives the model's local bounding radius and the weld distance from its renderers.
    /// </summary>
    void SetWeldDistanceFromModel()
    {
        if (builder == null || modelRoot == null) return;
        var renderers = modelRoot.GetComponentsInChildren<Renderer>(false);
        if (renderers == null || renderers.Length == 0) return;

        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);

        // Half-diagonal of the combined world bounds. Example: a 2×2×2 box has radius √3 ≈ 1.73.
        float worldRadius = bounds.extents.magnitude;
        // Uses the x scale only, assuming uniform scale; floored so a zero scale cannot divide by
        // zero.
        float scale = Mathf.Max(1e-6f, modelRoot.lossyScale.x);
        float localRadius = worldRadius / scale;
        if (localRadius <= 0f) return;

        modelLocalRadius = localRadius;
        // Floored at 1e-5 so welding never has a zero radius.
        builder.weldDistance = Mathf.Max(1e-5f, localRadius * weldFraction);
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Panel coordinates run top-down, screen coordinates bottom-up.
        var panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    void OnDisable()
    {
        ReleaseCursor();
    }

    void OnDestroy()
    {
        // Only resets the blocker flag this tool set while active.
        if (paintInputBlocker != null && active) paintInputBlocker.retopoToolActive = false;
        ReleaseCursor();
    }
}
