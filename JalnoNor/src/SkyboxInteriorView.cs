// The project's inside-the-cube view for the Skybox Maker.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Puts the orbit camera at the centre of the skybox cube looking out (with the saved zoom
/// field of view), hides the origin grid and shows the radial floor grid; leaving puts back
/// the orbit view and the grid as they were.
/// </summary>
public class SkyboxInteriorView : MonoBehaviour
{
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public Renderer gridRenderer;
    public ProjectionController projectionController;
    public SkyboxRadialGrid radialGrid;
    public ViewportOverlayToggles overlayToggles;

    public bool inside;
    private bool gridWasOn;

    public void Enter(Vector3 center)
    {
        if (orbitCamera == null) return;
        if (!inside)
        {
            gridWasOn = gridRenderer != null && gridRenderer.enabled;
        }
        inside = true;
        if (gridRenderer != null) gridRenderer.enabled = false;
        orbitCamera.EnterInterior(center);
        orbitCamera.SetInteriorFov(UserPreferences.GetSkyboxZoomFov(JalnoNor.Skybox.SkyboxMap.DefaultZoomFov));
        if (radialGrid != null) radialGrid.SetVisible(true);
    }

    public void Exit()
    {
        if (!inside) return;
        inside = false;
        if (orbitCamera != null) orbitCamera.ExitInterior();
        if (gridRenderer != null) gridRenderer.enabled = overlayToggles != null ? overlayToggles.IsGridOn() : gridWasOn;
        if (radialGrid != null) radialGrid.SetVisible(false);
    }

    /// <summary>Zooms the inside view and keeps the choice.</summary>
    public void SetZoomFov(float degrees)
    {
        float fov = Mathf.Clamp(degrees, JalnoNor.Skybox.SkyboxMap.MinZoomFov, JalnoNor.Skybox.SkyboxMap.MaxZoomFov);
        UserPreferences.SaveSkyboxZoomFov(fov);
        if (inside && orbitCamera != null) orbitCamera.SetInteriorFov(fov);
    }
}
