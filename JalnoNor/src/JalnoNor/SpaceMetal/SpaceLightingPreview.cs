/*
 * Switches the model preview to a space look and back again. Apply finds any unset collaborators
 * and refuses while a panorama flat view is applied. On the first application it snapshots the
 * lighting panel, skybox, backdrop, clay mode and camera clear settings. It then forces clay off,
 * environment light, skybox background and gradient backdrop off, ambient off, a sun-coloured
 * shadowed key light, a solid-colour camera clear and a global shader flag. Restore clears that
 * flag and, only while applied, writes the snapshot back. Both fire OnAppliedChanged after a
 * completed change.
 */
using System;
using JalnoNor.AssetForge;
using UnityEngine;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// The space-lit model PREVIEW: a black sky with one sun, no ambient light and no environment light.
    /// It changes ONLY the preview, and Restore() puts back exactly what was there from a snapshot taken
    /// when it was applied.
    /// </summary>
    public class SpaceLightingPreview : MonoBehaviour
    {
        /// <summary>
        /// Collaborators left unset are looked up by Resolve, which also finds inactive objects and
        /// never replaces a reference already set.
        /// </summary>
        public LightingPanel lightingPanel;
        public GradientBackdropController gradientBackdrop;
        public SkyboxBackgroundController skyboxBackground;
        public ClayPreviewController clayPreview;
        public OrbitCamera orbitCamera;

        /// <summary>
        /// Pushed into the key light on each Apply; the intensity also appears in the report with
        /// one decimal, so 2.5 shows as "2.5".
        /// </summary>
        public float sunIntensity = 2.5f;
        public Color sunColor = new Color(1f, 0.98f, 0.95f, 1f);
        public Color spaceColor = Color.black;

        /// <summary>
        /// True from a completed Apply until Restore; it decides whether Apply takes a new snapshot
        /// and whether Restore does anything beyond clearing the shader flag.
        /// </summary>
        public bool applied;
        public string lastReport = "";

        /// <summary>Fires after applied is set - the Lighting panel checkbox uses it to keep its checkmark in step.</summary>
        public event Action OnAppliedChanged;

        public void Resolve()
        {
            if (lightingPanel == null) lightingPanel = FindObjectOfType<LightingPanel>(true);
            if (gradientBackdrop == null) gradientBackdrop = FindObjectOfType<GradientBackdropController>(true);
            if (skyboxBackground == null) skyboxBackground = FindObjectOfType<SkyboxBackgroundController>(true);
            if (clayPreview == null) clayPreview = FindObjectOfType<ClayPreviewController>(true);
            if (orbitCamera == null) orbitCamera = FindObjectOfType<OrbitCamera>(true);
        }

        /// <summary>
        /// Prefers the orbit camera's own Camera and falls back to Camera.main, so the result can
        /// be null and every caller checks it.
        /// </summary>
        private Camera Cam()
        {
            return orbitCamera != null ? orbitCamera.GetComponent<Camera>() : Camera.main;
        }

        /// <summary>
        /// A single entry point for a checkbox-style toggle: true runs Apply, false runs Restore.
        /// </summary>
        public void SetApplied(bool on)
        {
            if (on) Apply();
            else Restore();
        }

        public void Apply()
        {
            Resolve();

            // A panorama has its own interior treatment, and Space Lighting is for models only.
            var panorama = FindObjectOfType<JalnoNor.SpherePainter.PanoramaFlatView>(true);
            // Refusing here leaves applied, the snapshot and every component untouched and fires
            // no OnAppliedChanged.
            if (panorama != null && panorama.applied)
            {
                lastReport = "Space Lighting is for models - close the panorama first.";
                Debug.Log("[SpaceLighting] " + lastReport);
                return;
            }

            // Snapshotting only when not yet applied means a second Apply cannot record the space
            // state itself; otherwise Restore would bring back the black sky.
            if (!applied) TakeSnapshot();
            applied = true;

            // Suspend the clay preview.
            if (clayPreview != null && clayPreview.mode != ClayPreviewController.Mode.ForcedOff)
                clayPreview.SetMode(ClayPreviewController.Mode.ForcedOff);

            // Turn off the environment light and the skybox background.
            if (skyboxBackground != null)
            {
                skyboxBackground.SetLightFromEnvironment(false);
                skyboxBackground.SetBackgroundVisible(false);   // the camera clear color below becomes the sky
            }

            // The sky should be open space, not the gradient backdrop.
            if (gradientBackdrop != null && gradientBackdrop.backdropEnabled) gradientBackdrop.SetEnabled(false);

            if (lightingPanel != null)
            {
                lightingPanel.SetAmbientVisible(false);            // no ambient, period
                lightingPanel.SetKeyColor(sunColor);
                lightingPanel.SetKeyStrength(sunIntensity);
                lightingPanel.SetKeyVisible(true);
                lightingPanel.SetShadowsOn(true);
                lightingPanel.UpdateEnvironmentUI();
            }

            // Deep space behind the model, not the studio backdrop.
            var cam = Cam();
            if (cam != null)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = spaceColor;
            }

            // Set to 1 for the length of the preview; Restore and OnDisable put it back to 0.
            Shader.SetGlobalFloat("_SMSpacePreview", 1f);

            lastReport = $"Space Lighting on: black sky, one sun at {sunIntensity:0.0}, no ambient, no environment. Drag in Lighting mode to move the sun.";
            Debug.Log("[SpaceLighting] " + lastReport);
            if (OnAppliedChanged != null) OnAppliedChanged();
        }

        public void Restore()
        {
            // Cleared before the applied check, so even a Restore with nothing to undo leaves the
            // flag at 0.
            Shader.SetGlobalFloat("_SMSpacePreview", 0f);
            if (!applied) return;
            applied = false;

            Resolve();

            // Each setter runs only when the current value differs from the snapshot, avoiding
            // redundant mode or enable changes.
            if (clayPreview != null && clayPreview.mode != snapClayMode) clayPreview.SetMode(snapClayMode);
            if (gradientBackdrop != null && gradientBackdrop.backdropEnabled != snapGradient) gradientBackdrop.SetEnabled(snapGradient);

            // Environment + background first, then the camera clear color from our snapshot.
            if (skyboxBackground != null)
            {
                // The skybox is restored before the camera, so its active state is current when
                // the clear-flags decision below is made.
                skyboxBackground.SetBackgroundVisible(snapEnvBackground);
                skyboxBackground.SetLightFromEnvironment(snapEnvLight);
            }

            var cam = Cam();
            if (cam != null)
            {
                cam.backgroundColor = snapCamColor;
                // A live skybox keeps its own clear flags.
                if (skyboxBackground == null || !skyboxBackground.active) cam.clearFlags = snapClearFlags;
            }

            if (lightingPanel != null)
            {
                lightingPanel.SetShadowsOn(snapShadows);
                lightingPanel.SetKeyColor(snapKeyColor);
                lightingPanel.SetKeyStrength(snapKeyStrength);
                lightingPanel.SetKeyVisible(snapKeyVisible);
                // Only restore the ambient values when an environment light isn't feeding it.
                if (!(skyboxBackground != null && skyboxBackground.active && skyboxBackground.EnvironmentLightsModel()))
                {
                    lightingPanel.SetAmbientColor(snapAmbientColor);
                    lightingPanel.SetAmbientStrength(snapAmbientStrength);
                }
                // Ambient visibility is always restored from the snapshot, even when the colour
                // and strength were skipped because environment light feeds them.
                lightingPanel.SetAmbientVisible(snapAmbientVisible);
                lightingPanel.UpdateEnvironmentUI();
            }

            lastReport = "Space Lighting off: the room is back as it was.";
            Debug.Log("[SpaceLighting] " + lastReport);
            if (OnAppliedChanged != null) OnAppliedChanged();
        }

        /// <summary>
        /// Filled by TakeSnapshot. If lightingPanel was null at snapshot time, the panel fields
        /// keep whatever values they already held.
        /// </summary>
        private bool snapKeyVisible;
        private float snapKeyStrength;
        private Color snapKeyColor;
        private bool snapShadows;
        private Color snapAmbientColor;
        private float snapAmbientStrength;
        private bool snapAmbientVisible;
        private bool snapEnvLight;
        private bool snapEnvBackground;
        private bool snapGradient;
        private ClayPreviewController.Mode snapClayMode;
        private CameraClearFlags snapClearFlags;
        private Color snapCamColor;

        private void TakeSnapshot()
        {
            if (lightingPanel != null)
            {
                snapKeyVisible = lightingPanel.GetKeyVisible();
                snapKeyStrength = lightingPanel.GetKeyStrength();
                snapKeyColor = lightingPanel.GetKeyColor();
                snapShadows = lightingPanel.GetShadowsOn();
                snapAmbientColor = lightingPanel.GetAmbientColor();
                snapAmbientStrength = lightingPanel.GetAmbientStrength();
                snapAmbientVisible = lightingPanel.GetAmbientVisible();
            }
            // A missing component snapshots as true; Restore reads these values only when that
            // component exists.
            snapEnvLight = skyboxBackground == null || skyboxBackground.lightFromEnvironment;
            snapEnvBackground = skyboxBackground == null || skyboxBackground.backgroundVisible;
            snapGradient = gradientBackdrop == null || gradientBackdrop.backdropEnabled;
            // With no clay preview, the enum's default is stored, and Restore ignores it while
            // clayPreview is null.
            snapClayMode = clayPreview != null ? clayPreview.mode : default(ClayPreviewController.Mode);
            var cam = Cam();
            if (cam != null)
            {
                snapClearFlags = cam.clearFlags;
                snapCamColor = cam.backgroundColor;
            }
        }

        /// <summary>
        /// Only the global shader flag is reset here; applied and the snapshot stay as they were,
        /// so a later Restore still puts the room back.
        /// </summary>
        private void OnDisable()
        {
            Shader.SetGlobalFloat("_SMSpacePreview", 0f);
        }
    }
}
