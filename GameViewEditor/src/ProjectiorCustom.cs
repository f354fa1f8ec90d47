using UnityEngine;

/// <summary>
/// Copies a camera's projection and view matrices into a material every frame.
/// </summary>
[ExecuteInEditMode]
public class ProjectiorCustom : MonoBehaviour
{
    public Camera cam;          // The specific camera being captured
    public Material mat;        // The material to update

    /// <summary>
    /// Runs in edit mode too, so the material follows the camera while the scene is edited.
    /// </summary>
    void Update()
    {
        mat.SetMatrix("_ProjectionMatrix", cam.projectionMatrix);
        mat.SetMatrix("_WorldToCameraMatrix", cam.worldToCameraMatrix);
    }
}
