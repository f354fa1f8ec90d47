using UnityEngine;

/// <summary>
/// What is under the pointer: the part and submesh hit, whether that submesh is hidden, locked,
/// restricted, see-through or cut out, the surface angle to the view and whether the brush angle
/// cutoff would accept it, and the hit distance and UV. Probed each frame while
/// <see cref="probing"/> is on; <see cref="Describe"/> turns the result into lines of text.
/// </summary>
public class HoverInfoProbe : MonoBehaviour
{
    public SubmeshVisibilityController submeshVisibility;
    public SubmeshSelectionController submeshSelection;
    public ModelOpacityController modelOpacity;
    public DecalSettings brushSettings;
    public BrushAngleCutoff brushAngle;
    public Camera viewCamera;

    public bool probing = true;

    public bool hasHit;
    public string partName = "";
    public int submesh = -1;
    public bool hidden;
    public bool locked;
    public bool restricted;
    public bool transparent;
    public bool cutout;
    public float angleDegrees;
    public bool angleAccepted = true;
    public float distance;
    public Vector2 uv;
    public Vector3 point;

    void Update()
    {
        if (probing && PointerInput.HasDevice()) Probe(PointerInput.Position());
    }

    /// <summary>Raycasts at a screen point and fills the fields; false when nothing is hit.</summary>
    public bool Probe(Vector2 screen)
    {
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        hasHit = false;
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screen);
        RaycastHit hit;
        if (!Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) return false;
        hasHit = true;
        partName = hit.collider.gameObject.name;
        point = hit.point;
        distance = hit.distance;
        uv = hit.textureCoord;
        submesh = submeshVisibility != null ? submeshVisibility.ResolveSubmeshIndex(hit) : -1;
        hidden = submeshVisibility != null && submeshVisibility.IsHitOnHiddenSubmesh(hit);
        locked = submeshVisibility != null && submesh >= 0 && submeshVisibility.IsSubmeshLocked(submesh);
        restricted = submesh >= 0 && ((submeshVisibility != null && submeshVisibility.IsSubmeshRestricted(submesh))
            || (submeshSelection != null && submeshSelection.IsIndexRestricted(submesh)));
        transparent = modelOpacity != null && submesh >= 0 && modelOpacity.IsSubmeshTransparent(submesh);
        cutout = modelOpacity != null && submesh >= 0 && modelOpacity.IsSubmeshCutout(submesh);
        angleDegrees = Vector3.Angle(hit.normal, -ray.direction);
        angleAccepted = brushAngle == null || !brushAngle.cutoffEnabled || brushAngle.Accepts(hit.normal);
        return true;
    }

    /// <summary>The last probe as text, one fact a line.</summary>
    public string Describe()
    {
        if (!hasHit) return "Nothing under the pointer.";
        var sb = new System.Text.StringBuilder();
        sb.Append(partName);
        if (submesh >= 0) sb.Append("  (part ").Append(submesh).Append(')');
        sb.Append("\nSurface angle ").Append(angleDegrees.ToString("0")).Append("\u00b0");
        if (!angleAccepted) sb.Append(" - beyond the brush angle cutoff");
        sb.Append("\nDistance ").Append(distance.ToString("0.###")).Append("   UV ").Append(uv.x.ToString("0.###")).Append(", ").Append(uv.y.ToString("0.###"));
        if (brushSettings != null) sb.Append("\nBrush radius ").Append(brushSettings.radius.ToString("0.###"));
        if (hidden) sb.Append("\nHidden part");
        if (locked) sb.Append("\nLocked part");
        if (restricted) sb.Append("\nOutside the selected parts");
        if (transparent) sb.Append("\nSee-through");
        if (cutout) sb.Append("\nCut out");
        return sb.ToString();
    }
}
