using UnityEngine;

namespace JalnoNor.SpherePainter
{
    /// <summary>What the viewport is fed while a panorama is open, so that what is drawn is the
    /// panorama and nothing else.
    ///
    /// PBR mode, the PBR display, Enhanced PBR, the clay preview, the environment light and
    /// background, the gradient backdrop, the key light and shadows are switched off, and the ambient
    /// light is set to white, so the photograph is shown flat.
    ///
    /// Every switch is saved when the panorama is applied, and put back as it was when the panorama is
    /// taken away.</summary>
    public class PanoramaFlatView : MonoBehaviour
    {
        [Range(0f, 2f)] public float ambientStrength = 1f;
        public bool restoreOnExit = true;

        public LightingPanel       lightingPanel;
        public PaintEngine         paintEngine;
        public BaseMaterialPanel   baseMaterialPanel;
        public PbrPaintMode        pbrPaintMode;
        public GradientBackdropController gradientBackdrop;
        public SkyboxBackgroundController skyboxBackground;
        public ClayPreviewController      clayPreview;
        public PbrDisplayDefault          pbrDisplayDefault;

        public bool   applied;
        public string lastReport = "";

        bool snapPbrMode, snapSmpPbrDisplay, snapThreeIbl, snapGradient, snapEnvLight, snapEnvBackground;
        ClayPreviewController.Mode snapClayMode;
        bool snapKeyVisible, snapShadows;
        Color snapAmbientColor;
        float snapAmbientStrength;
        bool  snapAmbientVisible;

        /// <summary>
        /// Fills only references left empty, searching inactive objects too; any that are still
        /// null are skipped by Apply, Restore and TakeSnapshot.
        /// </summary>
        public void Resolve()
        {
            if (lightingPanel       == null) lightingPanel       = FindObjectOfType<LightingPanel>(true);
            if (paintEngine         == null) paintEngine         = FindObjectOfType<PaintEngine>(true);
            if (baseMaterialPanel   == null) baseMaterialPanel   = FindObjectOfType<BaseMaterialPanel>(true);
            if (pbrPaintMode        == null) pbrPaintMode        = FindObjectOfType<PbrPaintMode>(true);
            if (gradientBackdrop    == null) gradientBackdrop    = FindObjectOfType<GradientBackdropController>(true);
            if (skyboxBackground    == null) skyboxBackground    = FindObjectOfType<SkyboxBackgroundController>(true);
            if (clayPreview         == null) clayPreview         = FindObjectOfType<ClayPreviewController>(true);
            if (pbrDisplayDefault   == null) pbrDisplayDefault   = FindObjectOfType<PbrDisplayDefault>(true);
        }

        /// <summary>Drop every switch that would draw something other than your panorama, remembering
        /// how each was set so that it can be put back.</summary>
        public void Apply()
        {
            Resolve();
            // Only the first Apply snapshots; a second Apply while applied would otherwise record
            // the flat settings and Restore would put those back.
            if (!applied) TakeSnapshot();
            applied = true;

            // First, so that the PBR display default does not turn itself back on for this model.
            if (pbrDisplayDefault != null)
            {
                pbrDisplayDefault.suppressed = true;
                pbrDisplayDefault.decidedForThisModel = true;
            }

            // The order below matters: the PBR display default is already suppressed, so switching
            // these off does not trigger it again.
            if (pbrPaintMode != null) pbrPaintMode.SetOn(false);

            if (paintEngine != null)
            {
                // Toggled only when on, so a setting already off is not set again.
                if (paintEngine.useSmpPbrDisplay) paintEngine.SetSmpPbrDisplay(false);
                if (paintEngine.threeIBL) paintEngine.SetThreeIBL(false);
            }

            if (baseMaterialPanel != null)
            {
                // Panels are refreshed after the engine changes so their buttons show the new
                // state.
                baseMaterialPanel.Refresh();
                baseMaterialPanel.RefreshThreeIblButton();
            }

            if (clayPreview != null && clayPreview.mode != ClayPreviewController.Mode.ForcedOff)
                clayPreview.SetMode(ClayPreviewController.Mode.ForcedOff);

            if (skyboxBackground != null)
            {
                skyboxBackground.SetLightFromEnvironment(false);
                skyboxBackground.SetBackgroundVisible(false);
            }

            if (gradientBackdrop != null && gradientBackdrop.backdropEnabled)
                gradientBackdrop.SetEnabled(false);

            if (lightingPanel != null)
            {
                lightingPanel.SetKeyVisible(false);
                lightingPanel.SetShadowsOn(false);
                // White ambient at ambientStrength (0 to 2) is the only light left, so the photo's
                // colours come through unchanged at the default 1.
                lightingPanel.SetAmbientColor(Color.white);
                lightingPanel.SetAmbientVisible(true);
                lightingPanel.SetAmbientStrength(ambientStrength);
                lightingPanel.UpdateEnvironmentUI();
            }

            lastReport = "[PanoramaFlatView] Flat photo view: PBR mode off, PBR display off, Enhanced " +
                $"PBR off, clay off, environment light off, background off, gradient off, key light " +
                $"off, shadows off, ambient white {ambientStrength:0.00}.";
        }

        public void Restore()
        {
            // Without a prior Apply there is no snapshot, so nothing is restored; applied is
            // cleared first so a second Restore is a no-op.
            if (!applied) return;
            applied = false;
            Resolve();

            // Back first, so that what is put back below sees a normal model rather than this one.
            if (pbrDisplayDefault != null) pbrDisplayDefault.suppressed = false;

            // With restoreOnExit off, only the suppression is lifted and the flat view stays in
            // place.
            if (!restoreOnExit) return;

            if (pbrPaintMode != null) pbrPaintMode.SetOn(snapPbrMode);
            if (paintEngine != null && paintEngine.useSmpPbrDisplay != snapSmpPbrDisplay)
                paintEngine.SetSmpPbrDisplay(snapSmpPbrDisplay);
            if (paintEngine != null && paintEngine.threeIBL != snapThreeIbl)
                paintEngine.SetThreeIBL(snapThreeIbl);
            if (baseMaterialPanel != null)
            {
                baseMaterialPanel.Refresh();
                baseMaterialPanel.RefreshThreeIblButton();
            }
            if (clayPreview != null && clayPreview.mode != snapClayMode)
                clayPreview.SetMode(snapClayMode);
            if (gradientBackdrop != null && gradientBackdrop.backdropEnabled != snapGradient)
                gradientBackdrop.SetEnabled(snapGradient);

            if (skyboxBackground != null)
            {
                // Background before environment light, the reverse of Apply.
                skyboxBackground.SetBackgroundVisible(snapEnvBackground);
                skyboxBackground.SetLightFromEnvironment(snapEnvLight);
            }

            if (lightingPanel != null)
            {
                lightingPanel.SetShadowsOn(snapShadows);
                lightingPanel.SetKeyVisible(snapKeyVisible);

                // The saved ambient is put back only when the environment is not lighting the
                // model, so it never overrides that light.
                bool envConfirmed = skyboxBackground != null &&
                                    skyboxBackground.active && skyboxBackground.EnvironmentLightsModel();
                if (!envConfirmed)
                {
                    lightingPanel.SetAmbientColor(snapAmbientColor);
                    lightingPanel.SetAmbientVisible(snapAmbientVisible);
                    lightingPanel.SetAmbientStrength(snapAmbientStrength);
                }

                lightingPanel.UpdateEnvironmentUI();
            }

            Debug.Log("[PanoramaFlatView] Restored the view settings from before the panorama.");
        }

        void TakeSnapshot()
        {
            snapPbrMode   = pbrPaintMode != null && pbrPaintMode.on;
            snapSmpPbrDisplay = paintEngine != null && paintEngine.useSmpPbrDisplay;
            snapThreeIbl  = paintEngine != null && paintEngine.threeIBL;
            // A missing controller counts as on for these three (and for lighting below), while
            // PBR mode, PBR display and Enhanced PBR count as off; Restore skips missing controllers
            // anyway.
            snapGradient  = gradientBackdrop == null || gradientBackdrop.backdropEnabled;
            snapEnvLight  = skyboxBackground == null || skyboxBackground.lightFromEnvironment;
            snapEnvBackground = skyboxBackground == null || skyboxBackground.backgroundVisible;
            snapClayMode  = clayPreview != null ? clayPreview.mode : ClayPreviewController.Mode.Off;

            if (lightingPanel != null)
            {
                snapKeyVisible     = lightingPanel.GetKeyVisible();
                snapShadows        = lightingPanel.GetShadowsOn();
                snapAmbientColor   = lightingPanel.GetAmbientColor();
                snapAmbientStrength = lightingPanel.GetAmbientStrength();
                snapAmbientVisible = lightingPanel.GetAmbientVisible();
            }
            else
            {
                snapKeyVisible = true;
                snapShadows = true;
                snapAmbientColor = Color.white;
                snapAmbientStrength = 1f;
                snapAmbientVisible = true;
            }
        }
    }
}
