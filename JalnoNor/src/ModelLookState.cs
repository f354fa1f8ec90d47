using System.Collections;
using UnityEngine;

/// <summary>
/// Keeps how the model was being looked at across a canvas teardown and rebuild (mesh delete,
/// merge, split, combine, canvas resize): the orbit camera's view, and the view camera's
/// background. Restore puts it back; RestoreNowAndLater does so again a few frames on, after a
/// re-attached model has framed itself.
/// </summary>
public class ModelLookState : MonoBehaviour
{
    public bool captured;
    public string reason = "";

    public int laterFrames = 3;

    OrbitCamera orbit;
    bool hasView;
    Vector3 offset;
    float distance, yaw, pitch;
    Camera viewCamera;
    Color background;
    CameraClearFlags clearFlags;

    public void Capture(PaintEngine paintEngine, bool forView = false, string why = "")
    {
        reason = why ?? "";
        orbit = FindObjectOfType<OrbitCamera>(true);
        hasView = orbit != null && orbit.GetViewState(out offset, out distance, out yaw, out pitch);
        viewCamera = orbit != null ? orbit.GetComponent<Camera>() : null;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera != null)
        {
            background = viewCamera.backgroundColor;
            clearFlags = viewCamera.clearFlags;
        }
        captured = true;
    }

    public void Restore()
    {
        if (!captured) return;
        if (hasView && orbit != null) orbit.SetViewState(offset, distance, yaw, pitch);
        if (viewCamera != null)
        {
            viewCamera.backgroundColor = background;
            viewCamera.clearFlags = clearFlags;
        }
    }

    public void RestoreNowAndLater()
    {
        Restore();
        if (captured && isActiveAndEnabled) StartCoroutine(RestoreLater());
    }

    IEnumerator RestoreLater()
    {
        for (int i = 0; i < Mathf.Max(1, laterFrames); i++) yield return null;
        Restore();
    }
}
