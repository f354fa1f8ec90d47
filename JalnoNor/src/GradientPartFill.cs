using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gradient tool fill: one sub-mesh at a time, the way Bucket works. The gradient is laid
/// across the part's own on-screen bounding box.
/// </summary>
public class GradientPartFill : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public GradientManager gradientManager;
    public ModelOpacityController modelOpacity;
    public SubmeshSelectionController submeshSelection;
    public SubmeshVisibilityController submeshVisibility;
    public DecalSettings decalSettings;     // Fill Layer's target alpha
    public Camera viewCamera;

    /// <summary>Why the last fill refused, for the dock to show instead of doing nothing.</summary>
    public string lastRefusal = "";

    /// <summary>The sub-mesh the last fill was aimed at.</summary>
    public int lastPart = -1;

    /// <summary>
    /// Fills the selected part with the gradient, the endpoints and mode the Gradient dock holds.
    /// Returns how many texels were painted; 0 leaves lastRefusal saying why.
    /// </summary>
    public int FillSelectedPart()
    {
        lastRefusal = "";
        if (paintEngine == null || layerManager == null || gradientManager == null)
        {
            lastRefusal = "Fill Layer is not wired.";
            return 0;
        }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null)
        {
            lastRefusal = "There is no camera to lay the gradient out from.";
            return 0;
        }

        int parts = paintEngine.activePaintManagers.Count;
        if (parts == 0) { lastRefusal = "Load a model first."; return 0; }

        // An out-of-range selection falls back to part 0 rather than refusing.
        int selected = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
        if (selected < 0 || selected >= parts) selected = 0;
        lastPart = selected;

        if (submeshVisibility != null &&
            (submeshVisibility.IsSubmeshHidden(selected) || submeshVisibility.IsSubmeshLocked(selected)))
        {
            lastRefusal = "The selected part is hidden or locked.";
            return 0;
        }

        var part = paintEngine.activePaintManagers[selected];
        if (part == null || !part.Initialized)
        {
            lastRefusal = "The selected part is not ready to paint.";
            return 0;
        }

        var renderer = part.gameObject.GetComponent<Renderer>();
        Mesh mesh = null;
        var filter = part.gameObject.GetComponent<MeshFilter>();
        if (filter != null) mesh = filter.sharedMesh;
        // Skinned parts have no MeshFilter, so their mesh comes from the renderer.
        if (mesh == null && renderer is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
        // GetTriangles and vertices need a readable mesh, so unreadable ones are refused here.
        if (renderer == null || mesh == null || !mesh.isReadable)
        {
            lastRefusal = "The selected part's mesh cannot be read.";
            return 0;
        }

        int subMesh = part.SubMesh;
        if (subMesh < 0 || subMesh >= mesh.subMeshCount)
        { lastRefusal = "The selected part has no triangles."; return 0; }

        int[] tris = mesh.GetTriangles(subMesh);
        if (tris == null || tris.Length < 3)
        { lastRefusal = "The selected part has no triangles."; return 0; }

        // One sub-mesh's triangles are a drawable part; the rest of the list stays empty.
        var subMeshTris = new List<int>[mesh.subMeshCount];
        for (int i = 0; i < subMeshTris.Length; i++) subMeshTris[i] = new List<int>();
        subMeshTris[subMesh].AddRange(tris);

        // The part's on-screen bounding box is the gradient frame. Vertices only, and only
        // those in front of the camera.
        var verts = mesh.vertices;
        var toWorld = renderer.transform.localToWorldMatrix;
        Vector2 mn = new Vector2(float.MaxValue, float.MaxValue), mx = new Vector2(float.MinValue, float.MinValue);
        var screenUVs = new List<Vector2>();   // screen position of every vertex in front of the camera
        var counted = new HashSet<int>();
        for (int i = 0; i < tris.Length; i++)
        {
            int vi = tris[i];
            // Shared vertices appear in several triangles; each is projected once.
            if (!counted.Add(vi)) continue;
            if (vi < 0 || vi >= verts.Length) continue;
            var c = viewCamera.WorldToScreenPoint(toWorld.MultiplyPoint3x4(verts[vi]));
            // Points behind the camera project mirrored, so they would stretch the box the wrong
            // way.
            if (c.z <= 0f) continue;
            var s = new Vector2(c.x, c.y);
            screenUVs.Add(s);
            mn = Vector2.Min(mn, s);
            mx = Vector2.Max(mx, s);
        }
        if (screenUVs.Count == 0) { lastRefusal = "The selected part is not in view."; return 0; }

        // The radial centre is the bounding-box centre.
        float radialR = 0f;
        var c2 = (mn + mx) * 0.5f;
        bool linear = gradientManager.fillMode != GradientManager.FillMode.Radial;
        Vector2 gs, ge;
        if (!linear)
        {
            for (int i = 0; i < screenUVs.Count; i++)
                radialR = Mathf.Max(radialR, Vector2.Distance(c2, screenUVs[i]));
            // At least 1 pixel, so a part that projects to one point does not give a zero radius.
            radialR = Mathf.Max(1f, radialR);
            // Radial ignores the line entirely, but the engine still takes two points.
            gs = c2; ge = c2;
        }
        else
        {
            // Linear runs left to right across the bounding box at its centre height.
            gs = new Vector2(mn.x, c2.y);
            // A width of at least 1 pixel keeps start and end apart when the part is a vertical
            // sliver; mn.x 200 and mx.x 200 give an end at 201.
            ge = new Vector2(Mathf.Max(mx.x, mn.x + 1f), c2.y);
        }

        bool autoSeamFix = UserPreferences.GetAutoSeamFix(true);

        // Fill Layer's target, so the two tools agree about what a tap lays down.
        float targetAlpha = decalSettings != null ? Mathf.Clamp01(decalSettings.targetAlpha) : 1f;

        // The world-to-clip matrix of the camera used above.
        Matrix4x4 ndcFromScreen =
            viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;

        int painted = 0;
        // The fill is one undo step; finally closes the group even if the fill throws.
        paintEngine.BeginUndoGroup(true);
        try
        {
            painted = layerManager.FillComponentGradient(
                renderer, mesh, subMeshTris,
                gradientManager.startColor, gradientManager.endColor,
                linear ? 0 : 1, ndcFromScreen, viewCamera.pixelRect,
                gs, ge, radialR,
                modelOpacity, targetAlpha, autoSeamFix);
        }
        finally { paintEngine.EndUndoGroup(true); }

        // Zero texels is reported as a refusal so the dock can say why nothing changed.
        if (painted == 0) lastRefusal = "Nothing filled - the part may be locked or the layer hidden.";
        return painted;
    }

}
